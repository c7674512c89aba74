using System;
using System.IO;
using GarteRo.Services;
using Xunit;

namespace GarteRo.Tests
{
    [Collection("AppData")]
    public class SettingsStoreTests
    {
        [Fact]
        public void KeepsBothPathsAndReadsACorruptFileAsNull()
        {
            // On Linux ApplicationData follows XDG_CONFIG_HOME; SettingsStore reads it once.
            string appData = Directory.CreateTempSubdirectory("gartero-settings-").FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);

            SettingsStore.SaveInstallationPath("/srv/mta");
            SettingsStore.SaveCustomConfigPath("/srv/mta/mods/deathmatch/mtaserver.conf");

            Assert.Equal("/srv/mta", SettingsStore.GetInstallationPath());
            Assert.Equal("/srv/mta/mods/deathmatch/mtaserver.conf", SettingsStore.GetCustomConfigPath());

            File.WriteAllText(Path.Combine(appData, "GarteRo", "launcher_settings.json"), "{ not json");

            Assert.Null(SettingsStore.GetInstallationPath());
            Assert.Null(SettingsStore.GetCustomConfigPath());
            Directory.Delete(appData, recursive: true);
        }
    }
}
