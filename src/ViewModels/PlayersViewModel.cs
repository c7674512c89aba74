/*
 * Holds the player rows and two count texts for a players view; the constructor registers Players
 * with WPF collection synchronization under _playersLock and seeds three sample rows.
 */
using System.Collections.ObjectModel;
using System.Windows.Data;

namespace GarteRo.ViewModels
{
    public class PlayersViewModel : ViewModelBase
    {
        private readonly object _playersLock = new();
        public ObservableCollection<PlayerInfo> Players { get; }
        /// <summary>
        /// Counts are kept as text and set only through their properties; nothing here derives them
        /// from Players.
        /// </summary>
        private string _currentPlayerCount = "0";
        private string _maxPlayerCount = "32";

        public string CurrentPlayerCount
        {
            get => _currentPlayerCount;
            set { _currentPlayerCount = value; RaisePropertyChanged(nameof(CurrentPlayerCount)); }
        }

        public string MaxPlayerCount
        {
            get => _maxPlayerCount;
            set { _maxPlayerCount = value; RaisePropertyChanged(nameof(MaxPlayerCount)); }
        }

        public PlayersViewModel()
        {
            Players = new ObservableCollection<PlayerInfo>();
            // Code that changes Players off the UI thread must hold _playersLock, so WPF's bound
            // views can read the collection under the same lock.
            BindingOperations.EnableCollectionSynchronization(Players, _playersLock);
            LoadSamplePlayers();
        }

        private void LoadSamplePlayers()
        {
            Players.Add(new PlayerInfo { Name = "PlayerOne", Id = 1, Ping = 45, Status = "In-Game" });
            Players.Add(new PlayerInfo { Name = "PlayerTwo", Id = 2, Ping = 67, Status = "In-Game" });
            Players.Add(new PlayerInfo { Name = "Spectator123", Id = 3, Ping = 23, Status = "Spectating" });
        }
    }

    public class PlayerInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Ping { get; set; }
        public string Status { get; set; }
    }
}
