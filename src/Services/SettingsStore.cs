/*
 * Keeps two paths, an installation path and a custom config path, in one JSON file under the
 * user's roaming application data folder. Each getter reads and parses the whole file, and each
 * saver rewrites the file with both values, reading the other one back from disk first so it
 * survives. Read failures give null and write failures are swallowed.
 */
using System;
using System.IO;
using System.Text.Json;

namespace GarteRo.Services
{
    public static class SettingsStore
    {
        /// <summary>
        /// Computed once when the class is first used, so the file location stays fixed for the
        /// life of the process.
        /// </summary>
        private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        private static readonly string SettingsDir = Path.Combine(AppData, "GarteRo");
        private static readonly string SettingsFile = Path.Combine(SettingsDir, "launcher_settings.json");

        private class SettingsDto
        {
            public string InstallationPath { get; set; }
            public string CustomConfigPath { get; set; }
        }

        public static string GetInstallationPath()
        {
            try
            {
                if (!File.Exists(SettingsFile)) return null;
                var txt = File.ReadAllText(SettingsFile);
                // A file holding the JSON literal null yields a null object, and the ?. turns that
                // into a null result.
                var dto = JsonSerializer.Deserialize<SettingsDto>(txt);
                return dto?.InstallationPath;
            }
            catch
            {
                return null;
            }
        }

        public static void SaveInstallationPath(string path)
        {
            try
            {
                if (!Directory.Exists(SettingsDir)) Directory.CreateDirectory(SettingsDir);
                // If the stored config path can't be read, it comes back null and is written out
                // as null.
                var dto = new SettingsDto { InstallationPath = path, CustomConfigPath = GetCustomConfigPath() };
                var txt = JsonSerializer.Serialize(dto);
                File.WriteAllText(SettingsFile, txt);
            }
            catch
            {
                // ignore errors silently
            }
        }

        public static string GetCustomConfigPath()
        {
            try
            {
                if (!File.Exists(SettingsFile)) return null;
                var txt = File.ReadAllText(SettingsFile);
                var dto = JsonSerializer.Deserialize<SettingsDto>(txt);
                return dto?.CustomConfigPath;
            }
            catch
            {
                return null;
            }
        }

        public static void SaveCustomConfigPath(string path)
        {
            try
            {
                if (!Directory.Exists(SettingsDir)) Directory.CreateDirectory(SettingsDir);
                var dto = new SettingsDto { InstallationPath = GetInstallationPath(), CustomConfigPath = path };
                var txt = JsonSerializer.Serialize(dto);
                File.WriteAllText(SettingsFile, txt);
            }
            catch
            {
                // ignore errors silently
            }
        }
    }
}
