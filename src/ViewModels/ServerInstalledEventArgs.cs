/*
 * Event data that carries one ServerInstallationConfig, stored by the constructor and exposed
 * read-only as Config.
 */
using System;
using GarteRo.Models;

namespace GarteRo.ViewModels
{
    public class ServerInstalledEventArgs : EventArgs
    {
        public ServerInstalledEventArgs(ServerInstallationConfig config)
        {
            Config = config;
        }

        public ServerInstallationConfig Config { get; }
    }
}
