namespace GarteRo.Models
{
    /// <summary>
    /// What LocalInstallationService installs and writes into mtaserver.conf; the defaults match
    /// the ones SettingsViewModel shows.
    /// </summary>
    public class ServerInstallationConfig
    {
        public string InstallationPath { get; set; } = "";
        public string? SelectedBuildUrl { get; set; }
        public bool DownloadDefaultResources { get; set; }
        public string ServerName { get; set; } = "GarteRo Development Server";
        public int ServerPort { get; set; } = 22003;
        public int MaxPlayers { get; set; } = 32;
        public int HttpPort { get; set; } = 22005;
    }
}
