/*
 * Holds one player's id, name, IP address, ping and join time as plain settable properties.
 */
using System;

namespace GarteRo.Models
{
    public class PlayerModel
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public int Ping { get; set; }
        public DateTime JoinTime { get; set; }

        public PlayerModel() { }

        public PlayerModel(int id, string name, string ipAddress, int ping)
        {
            Id = id;
            Name = name;
            IpAddress = ipAddress;
            Ping = ping;
            // Only this constructor stamps the local join time; the parameterless one leaves
            // JoinTime at its default value.
            JoinTime = DateTime.Now;
        }
    }
}
