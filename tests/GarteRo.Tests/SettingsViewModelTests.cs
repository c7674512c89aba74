using System;
using System.IO;
using GarteRo.ViewModels;
using Xunit;

namespace GarteRo.Tests
{
    /// <summary>
    /// On Linux ApplicationData follows XDG_CONFIG_HOME, so each test gets its own roaming folder.
    /// </summary>
    [Collection("AppData")]
    public class SettingsViewModelTests : IDisposable
    {
        private readonly string _appData = Directory.CreateTempSubdirectory("gartero-appdata-").FullName;

        public SettingsViewModelTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);

        public void Dispose() => Directory.Delete(_appData, recursive: true);

        private string WriteConfig(string serverFolder, string port, string name)
        {
            string path = Path.Combine(_appData, "GarteRo", "Server", serverFolder, "mods", "deathmatch", "mtaserver.conf");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, $"<config><servername>{name}</servername><serverport>{port}</serverport><maxplayers>40</maxplayers></config>");
            return path;
        }

        [Fact]
        public void AConfigFoundDeeperInTheServerFolderIsTheOneShown()
        {
            string path = WriteConfig("server", "22100", "Deep");

            var vm = new SettingsViewModel();

            Assert.Equal(path, vm.MtaConfigPath);
            Assert.Equal("22100", vm.ServerPort);
            Assert.Equal("40", vm.MaxPlayers);
            Assert.False(vm.IsDirty);
        }

        [Fact]
        public void ResetDropsTheUnsavedEditsWithAndWithoutAServerFolder()
        {
            var fresh = new SettingsViewModel();
            fresh.ServerPort = "23000";
            Assert.True(fresh.IsDirty);

            fresh.ResetSettingsCommand.Execute(null);

            Assert.Equal("22003", fresh.ServerPort);
            Assert.False(fresh.IsDirty);

            WriteConfig("", "22100", "Mine");
            var loaded = new SettingsViewModel();
            loaded.TargetServerName = "Other";

            loaded.ResetSettingsCommand.Execute(null);

            Assert.Equal("Mine", loaded.TargetServerName);
            Assert.False(loaded.IsDirty);
        }
    }
}
