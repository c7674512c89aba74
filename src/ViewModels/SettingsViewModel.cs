/*
 * Loads, edits and saves the server settings kept as XML in mtaserver.conf, exposing them as
 * string properties for a settings form. Setting InstallationPath or ServerDirectoryPath runs
 * ResolveAndLoadServerFiles, which finds the config under mods\deathmatch or in a subfolder and
 * has InitializeConfig read it; GetServerConfigPath then points load and save at that file, or at
 * the AppData default. Loads and saves copy port, HTTP port, max players and RCON password into
 * the _original fields, which EvaluateModifiedState compares against to set IsDirty. Commands wrap
 * browse dialogs, a running-process lookup, verify, save and reset.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using Microsoft.Win32;
using GarteRo.Commands;
using GarteRo.Services;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace GarteRo.ViewModels
{
    public class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Log lines for the view; every write in this class is queued through
        /// Application.Current's Dispatcher.BeginInvoke, so lines appear later on the UI thread,
        /// and nothing is logged when Application.Current is null.
        /// </summary>
        public ObservableCollection<string> ConsoleLines { get; set; } = new ObservableCollection<string>();

        private string _installationPath = string.Empty;
        private string _serverPort = "22003";
        /// <summary>
        /// Each _original field holds the value last loaded or saved; EvaluateModifiedState
        /// compares the live field with it, so typing the old value back clears IsDirty.
        /// </summary>
        private string _originalServerPort = "22003";
        private string _maxPlayers = "32";
        private string _originalMaxPlayers = "32";
        private string _rconPassword = string.Empty;
        private string _originalRconPassword = string.Empty;

        private string _httpPort = "22005";
        private string _originalHttpPort = "22005";
        private string _serverDirectory = string.Empty;
        private string _targetServerIP = "auto";
        private string _targetServerName = "GarteRo Development Server";
        private bool _isDirty;
        
        /// <summary>
        /// _serverDirectoryPath is the folder searched for a config, _mtaConfigPath the file found
        /// there or a not-found message, and _isConfigLoaded tells whether _mtaConfigPath names a
        /// real file that GetServerConfigPath may use.
        /// </summary>
        private string _serverDirectoryPath = string.Empty;
        private string _mtaConfigPath = string.Empty;
        private bool _isConfigLoaded;

        public ICommand SaveSettingsCommand { get; }
        public ICommand ResetSettingsCommand { get; }
        public ICommand BrowseInstallPathCommand { get; }
        public ICommand BrowseInstallFolderCommand { get; }
        public ICommand LocateConfigFolderCommand { get; }
        public ICommand VerifyConfigCommand { get; }
        /// <summary>
        /// Assigned from outside this class; SaveSettings invokes it only after a successful write,
        /// and a null value is skipped.
        /// </summary>
        public Action? SaveRequested { get; set; }

        /// <summary>
        /// initialInstallPath goes straight into the field, so the InstallationPath setter does not
        /// run: nothing is saved to SettingsStore and no search runs for it. LoadSettingsData then
        /// resolves the AppData default folder, and if a config is found there InitializeConfig
        /// replaces _installationPath with that folder.
        /// </summary>
        public SettingsViewModel(string? initialInstallPath = null)
        {
            _installationPath = initialInstallPath ?? string.Empty;

            SaveSettingsCommand = new RelayCommand(() => SaveSettings(), null);
            ResetSettingsCommand = new RelayCommand(() => ResetSettings(), null);
            BrowseInstallPathCommand = new RelayCommand(() => BrowseInstallPath(), null);
            BrowseInstallFolderCommand = new RelayCommand(() => BrowseInstallFolder(), null);
            LocateConfigFolderCommand = new RelayCommand(() => LocateConfigFolder(), null);
            VerifyConfigCommand = new RelayCommand(() => VerifyConfigInternal(), null);

            // Runs last, after the commands exist, and fills the form from the AppData default
            // location rather than from initialInstallPath.
            LoadSettingsData();
        }

        // Verify the MTA server config in the current InstallationPath and log results
        private void VerifyConfigInternal()
        {
            try
            {
                // Reads from InstallationPath, while load and save use the config that
                // ResolveAndLoadServerFiles found; the two differ when that config lies deeper.
                var cfg = Path.Combine(InstallationPath, "mods", "deathmatch", "mtaserver.conf");
                if (!File.Exists(cfg))
                {
                    (Application.Current)?.Dispatcher.BeginInvoke(new Action(() => { ConsoleLines.Add("[VERIFY] Config not found: " + cfg); }));
                    return;
                }

                // Missing files are reported above; a parse or IO error here falls to the catch
                // below and is logged with its message.
                var doc = XDocument.Load(cfg);
                var port = doc.Root?.Element("serverport")?.Value ?? "(missing)";
                var max = doc.Root?.Element("maxplayers")?.Value ?? "(missing)";
                // Accepts rcon_password first, then rconpassword; the load and save methods read
                // and write only rconpassword.
                var rcon = doc.Root?.Element("rcon_password")?.Value ?? doc.Root?.Element("rconpassword")?.Value ?? "(missing)";
                (Application.Current)?.Dispatcher.BeginInvoke(new Action(() => { ConsoleLines.Add($"[VERIFY] Config -> port: {port}, max: {max}, rcon: {rcon}"); }));
            }
            catch (Exception ex)
            {
                (Application.Current)?.Dispatcher.BeginInvoke(new Action(() => { ConsoleLines.Add("[VERIFY] Could not read config: " + ex.Message); }));
            }
        }


        private string GetServerConfigPath()
        {
            // The config that ResolveAndLoadServerFiles found, so load and save use the file shown
            if (IsConfigLoaded) return MtaConfigPath;
            // Otherwise the application's resolved default server directory
            string baseDir = GetDefaultServerDirectory();
            return Path.Combine(baseDir, "mods", "deathmatch", "mtaserver.conf");
        }

        private string GetDefaultServerDirectory()
        {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // When the roaming folder path contains Administrator, it is rebuilt as
            // USERPROFILE\AppData\Roaming, with C:\Users\Default standing in when USERPROFILE is
            // unset.
            if (appDataPath.Contains("Administrator"))
            {
                appDataPath = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? "C:\\Users\\Default", "AppData", "Roaming");
            }
            // Example: a roaming folder of C:\Users\Bob\AppData\Roaming gives
            // C:\Users\Bob\AppData\Roaming\GarteRo\Server.
            return Path.Combine(appDataPath, "GarteRo", "Server");
        }

        public void LoadSettingsData()
        {
            // On a later call with the same folder the ServerDirectoryPath setter sees no change,
            // so no new search runs and IsConfigLoaded and MtaConfigPath keep their last values.
            string defaultDir = GetDefaultServerDirectory();

            // Setting this runs ResolveAndLoadServerFiles, which may call InitializeConfig and
            // overwrite fields; the block below then reads the config it found again and wins.
            ServerDirectoryPath = defaultDir;
            // Either the config found under the default folder or the default mods\deathmatch
            // path; a missing file, unreadable XML or absent root all end in
            // ApplyDefaultSettingsFallback.
            string configPath = GetServerConfigPath();

            if (File.Exists(configPath))
            {
                try
                {
                    var doc = XDocument.Load(configPath);
                    var root = doc.Root;
                    if (root != null)
                    {
                        // IP and name go through their setters, which run EvaluateModifiedState
                        // before the snapshots below are refreshed; the IsDirty = false at the end
                        // clears whatever that left.
                        TargetServerIP = root.Element("serverip")?.Value?.Trim() ?? "auto";
                        // Port, HTTP port, max players and RCON password are written to the fields
                        // without their setters, so no notice is raised until the calls below;
                        // values are trimmed, and a missing element takes the literal on the
                        // right, 36 for max players.
                        _serverPort = root.Element("serverport")?.Value?.Trim() ?? "22003";
                        _httpPort = root.Element("httpport")?.Value?.Trim() ?? "22005";
                        _maxPlayers = root.Element("maxplayers")?.Value?.Trim() ?? "36";
                        TargetServerName = root.Element("servername")?.Value?.Trim() ?? "GarteRo Development Server";
                        _rconPassword = root.Element("rconpassword")?.Value?.Trim() ?? string.Empty;

                        // Snapshots now equal the loaded values, so the form starts unmodified.
                        _originalServerPort = _serverPort;
                        _originalHttpPort = _httpPort;
                        _originalMaxPlayers = _maxPlayers;
                        _originalRconPassword = _rconPassword;
                    }
                    else
                    {
                        ApplyDefaultSettingsFallback();
                    }
                }
                catch
                {
                    ApplyDefaultSettingsFallback();
                }
            }
            else
            {
                ApplyDefaultSettingsFallback();
            }

            // Needed because several fields above were assigned directly, bypassing their setters'
            // notices.
            RaisePropertyChanged(nameof(ServerDirectory));
            RaisePropertyChanged(nameof(TargetServerIP));
            RaisePropertyChanged(nameof(ServerPort));
            RaisePropertyChanged(nameof(HttpPort));
            RaisePropertyChanged(nameof(MaxPlayers));
            RaisePropertyChanged(nameof(TargetServerName));
            RaisePropertyChanged(nameof(RconPassword));
            
            IsDirty = false;
        }

        /// <summary>
        /// Applies built-in defaults and makes them the snapshots, so IsDirty stays false and a
        /// save right after writes these defaults; the caller raises the property notices.
        /// </summary>
        private void ApplyDefaultSettingsFallback()
        {
            TargetServerIP = "auto";
            _serverPort = "22003";
            _httpPort = "22005";
            _maxPlayers = "36";
            TargetServerName = "GarteRo Development Server";
            _rconPassword = string.Empty;

            _originalServerPort = _serverPort;
            _originalHttpPort = _httpPort;
            _originalMaxPlayers = _maxPlayers;
            _originalRconPassword = _rconPassword;
        }

        /// <summary>
        /// A changed value, with null stored as empty, is persisted through SettingsStore and
        /// copied to ServerDirectoryPath, which searches it for a config and reloads the fields.
        /// Exceptions from that search and reload are swallowed; the SettingsStore call sits
        /// outside the try, so an exception from it reaches the caller and the search does not run.
        /// </summary>
        public string InstallationPath
        {
            get => _installationPath ?? string.Empty;
            set
            {
                if (_installationPath == value) return;
                _installationPath = value ?? string.Empty;
                RaisePropertyChanged(nameof(InstallationPath));
                SettingsStore.SaveInstallationPath(_installationPath);
                try
                {
                    ServerDirectoryPath = _installationPath;
                }
                catch { }
            }
        }

        /// <summary>
        /// Compares before turning null into empty, so assigning null while the field is empty
        /// still counts as a change and starts a search; any change runs ResolveAndLoadServerFiles
        /// synchronously.
        /// </summary>
        public string ServerDirectoryPath
        {
            get => _serverDirectoryPath;
            set
            {
                if (_serverDirectoryPath != value)
                {
                    _serverDirectoryPath = value ?? string.Empty;
                    RaisePropertyChanged(nameof(ServerDirectoryPath));
                    ResolveAndLoadServerFiles();
                }
            }
        }

        /// <summary>
        /// Unlike ServerDirectoryPath, compares against the null-coerced value, so null over empty
        /// raises nothing.
        /// </summary>
        public string MtaConfigPath
        {
            get => _mtaConfigPath;
            set
            {
                if (_mtaConfigPath != (value ?? string.Empty))
                {
                    _mtaConfigPath = value ?? string.Empty;
                    RaisePropertyChanged(nameof(MtaConfigPath));
                }
            }
        }

        public bool IsConfigLoaded
        {
            get => _isConfigLoaded;
            set
            {
                if (_isConfigLoaded != value)
                {
                    _isConfigLoaded = value;
                    RaisePropertyChanged(nameof(IsConfigLoaded));
                }
            }
        }

        /// <summary>
        /// Checks the folder, then the standard path
        /// ServerDirectoryPath\mods\deathmatch\mtaserver.conf, then a recursive search using the
        /// first file returned. A blank or missing folder, or any exception from the search, leaves
        /// IsConfigLoaded false and MtaConfigPath empty. Example: a folder D:\srv holding only
        /// D:\srv\backup\mods\deathmatch\mtaserver.conf fails the first check and the search
        /// returns that file.
        /// </summary>
        public void ResolveAndLoadServerFiles()
        {
            if (string.IsNullOrWhiteSpace(ServerDirectoryPath) || !Directory.Exists(ServerDirectoryPath))
            {
                IsConfigLoaded = false;
                MtaConfigPath = "";
                return;
            }

            try
            {
                var expectedConf = Path.Combine(ServerDirectoryPath, "mods", "deathmatch", "mtaserver.conf");
                if (File.Exists(expectedConf))
                {
                    MtaConfigPath = expectedConf;
                    IsConfigLoaded = true;
                    // InitializeConfig handles its own read errors by applying defaults, so
                    // IsConfigLoaded stays true even when the fields end up as defaults.
                    try { InitializeConfig(ServerDirectoryPath); } catch { }
                    return;
                }

                // An inaccessible subfolder makes this throw; the catch below then treats the
                // folder as having no config.
                var files = Directory.GetFiles(ServerDirectoryPath, "mtaserver.conf", SearchOption.AllDirectories);
                if (files.Length > 0 && !string.IsNullOrEmpty(files[0]))
                {
                    MtaConfigPath = files[0];
                    IsConfigLoaded = true;
                    // InitializeConfig finds no config in the base folder and so falls back to
                    // GetServerConfigPath, which is files[0] now that IsConfigLoaded is set.
                    try { InitializeConfig(ServerDirectoryPath); } catch { }
                }
                else
                {
                    // Shown as text rather than a path; IsConfigLoaded false keeps
                    // GetServerConfigPath from using it.
                    MtaConfigPath = "mtaserver.conf not found!";
                    IsConfigLoaded = false;
                }
            }
            catch (Exception)
            {
                IsConfigLoaded = false;
                MtaConfigPath = "";
            }
        }

        /// <summary>
        /// Each edited setting follows this pattern: null becomes empty, the change is announced
        /// and EvaluateModifiedState recomputes IsDirty. Example: 22003 changed to 22004 sets
        /// IsDirty true, and typing 22003 back sets it false.
        /// </summary>
        public string ServerPort
        {
            get => _serverPort ?? string.Empty;
            set
            {
                if (_serverPort == value) return;
                _serverPort = value ?? string.Empty;
                RaisePropertyChanged(nameof(ServerPort));
                EvaluateModifiedState();
            }
        }

        public string HttpPort
        {
            get => _httpPort ?? string.Empty;
            set
            {
                if (_httpPort == value) return;
                _httpPort = value ?? string.Empty;
                RaisePropertyChanged(nameof(HttpPort));
                EvaluateModifiedState();
            }
        }

        public string MaxPlayers
        {
            get => _maxPlayers ?? string.Empty;
            set
            {
                if (_maxPlayers == value) return;
                _maxPlayers = value ?? string.Empty;
                RaisePropertyChanged(nameof(MaxPlayers));
                EvaluateModifiedState();
            }
        }

        public string ServerDirectory
        {
            get => _serverDirectory ?? string.Empty;
            set
            {
                if (_serverDirectory == value) return;
                _serverDirectory = value ?? string.Empty;
                RaisePropertyChanged(nameof(ServerDirectory));
            }
        }

        public string TargetServerIP
        {
            // Null reads and writes as auto; TargetServerName likewise falls back to its default
            // name.
            get => _targetServerIP ?? "auto";
            set
            {
                if (_targetServerIP == value) return;
                _targetServerIP = value ?? "auto";
                RaisePropertyChanged(nameof(TargetServerIP));
                EvaluateModifiedState();
            }
        }

        public string TargetServerName
        {
            get => _targetServerName ?? "GarteRo Development Server";
            set
            {
                if (_targetServerName == value) return;
                _targetServerName = value ?? "GarteRo Development Server";
                RaisePropertyChanged(nameof(TargetServerName));
                EvaluateModifiedState();
            }
        }

        public string RconPassword
        {
            get => _rconPassword ?? string.Empty;
            set
            {
                if (_rconPassword == value) return;
                _rconPassword = value ?? string.Empty;
                RaisePropertyChanged(nameof(RconPassword));
                EvaluateModifiedState();
            }
        }

        /// <summary>
        /// Setting it also raises IsModified, which only mirrors IsDirty.
        /// </summary>
        public bool IsDirty
        {
            get => _isDirty;
            private set
            {
                _isDirty = value;
                RaisePropertyChanged(nameof(IsDirty));
                RaisePropertyChanged(nameof(IsModified));
            }
        }

        public bool IsModified => IsDirty;
        public string ModificationStatusText => IsDirty ? "Yes" : "No";

        /// <summary>
        /// Reloads the six fields from verifiedBaseDirectory\mods\deathmatch\mtaserver.conf, else
        /// from GetServerConfigPath, else applies built-in defaults with max players 32; a read or
        /// parse error applies the same defaults. Snapshots are reset in every branch, and the
        /// finally block raises every notice and clears IsDirty so the form matches what was read.
        /// </summary>
        public void InitializeConfig(string verifiedBaseDirectory)
        {
            // Empty input returns before the try, so no notice is raised and IsDirty keeps its
            // value.
            if (string.IsNullOrEmpty(verifiedBaseDirectory)) return;

            // Assigns the field directly, so nothing is saved to SettingsStore and
            // ServerDirectoryPath is not changed here.
            _installationPath = verifiedBaseDirectory;
            string configPath = Path.Combine(verifiedBaseDirectory, "mods", "deathmatch", "mtaserver.conf");

            try
            {
                if (!File.Exists(configPath))
                {
                    configPath = GetServerConfigPath();
                }

                if (!File.Exists(configPath))
                {
                    _serverPort = "22003";
                    _originalServerPort = _serverPort;
                    _httpPort = "22005";
                    _originalHttpPort = _httpPort;
                    _targetServerIP = "auto";
                    _targetServerName = "GarteRo Development Server";
                    _maxPlayers = "32";
                    _originalMaxPlayers = _maxPlayers;
                    _rconPassword = string.Empty;
                    _originalRconPassword = string.Empty;
                    return;
                }

                // FileShare.ReadWrite lets the open succeed while another process holds the file
                // open for reading or writing.
                using var fs = new FileStream(configPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var doc = XDocument.Load(fs);

                // Values are not trimmed here; an element that is present but empty yields empty
                // text, not the default.
                _serverPort = doc.Root?.Element("serverport")?.Value ?? "22003";
                _originalServerPort = _serverPort;

                _httpPort = doc.Root?.Element("httpport")?.Value ?? "22005";
                _originalHttpPort = _httpPort;

                _maxPlayers = doc.Root?.Element("maxplayers")?.Value ?? "32";
                _originalMaxPlayers = _maxPlayers;

                _rconPassword = doc.Root?.Element("rconpassword")?.Value ?? string.Empty;
                _originalRconPassword = _rconPassword;

                _targetServerIP = doc.Root?.Element("serverip")?.Value ?? "auto";
                _targetServerName = doc.Root?.Element("servername")?.Value ?? "GarteRo Development Server";
            }
            catch (Exception)
            {
                _serverPort = "22003";
                _originalServerPort = _serverPort;
                _httpPort = "22005";
                _originalHttpPort = _httpPort;
                _targetServerIP = "auto";
                _targetServerName = "GarteRo Development Server";
                _maxPlayers = "32";
                _originalMaxPlayers = _maxPlayers;
                _rconPassword = string.Empty;
                _originalRconPassword = string.Empty;
            }
            finally
            {
                RaisePropertyChanged(nameof(ServerPort));
                RaisePropertyChanged(nameof(HttpPort));
                RaisePropertyChanged(nameof(MaxPlayers));
                RaisePropertyChanged(nameof(RconPassword));
                RaisePropertyChanged(nameof(TargetServerIP));
                RaisePropertyChanged(nameof(TargetServerName));
                IsDirty = false;
            }
        }

        private void EvaluateModifiedState()
        {
            // Port, HTTP port, RCON password and max players count; IP and name have no snapshot,
            // so edits to them leave IsDirty false.
            var changed = _serverPort != _originalServerPort ||
                          _httpPort != _originalHttpPort ||
                          _rconPassword != _originalRconPassword ||
                          _maxPlayers != _originalMaxPlayers;

            IsDirty = changed;
        }

        /// <summary>
        /// The outer catch absorbs the rethrow from SaveConfiguration, whose message box has
        /// already reported the failure, so SaveSettings itself never throws.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                SaveConfiguration();
                // Runs only when SaveConfiguration returns normally, which it does only after a
                // successful write; a fault in a handler is ignored.
                try { SaveRequested?.Invoke(); } catch { }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces the content of the first child with that name, or appends a new child at the
        /// end of root; other elements in the file are left untouched.
        /// </summary>
        private void UpdateOrCreateElement(XElement root, string elementName, string value)
        {
            var element = root.Element(elementName);
            if (element != null)
            {
                element.SetValue(value);
            }
            else
            {
                root.Add(new XElement(elementName, value));
            }
        }

        /// <summary>
        /// Loads the existing document when present so elements this class does not manage are
        /// kept, writes the six managed elements, rewrites the file and then makes the saved values
        /// the new snapshots. A missing folder is created first, and a missing file starts as a new
        /// document with a server root element. On any error a message box is shown and the
        /// exception is rethrown.
        /// </summary>
        public void SaveConfiguration()
        {
            // Writes the config the form loaded from; the AppData file when none was found.
            string configPath = GetServerConfigPath();

            try
            {
                string? configDir = Path.GetDirectoryName(configPath);
                if (!string.IsNullOrEmpty(configDir) && !Directory.Exists(configDir))
                {
                    Directory.CreateDirectory(configDir);
                }

                XDocument doc;
                if (File.Exists(configPath))
                {
                    using var fsLoad = new FileStream(configPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    doc = XDocument.Load(fsLoad);
                }
                else
                {
                    doc = new XDocument(new XElement("server"));
                }

                var root = doc.Root;
                if (root != null)
                {
                    UpdateOrCreateElement(root, "serverip", TargetServerIP);
                    UpdateOrCreateElement(root, "serverport", _serverPort);
                    UpdateOrCreateElement(root, "httpport", _httpPort);
                    UpdateOrCreateElement(root, "maxplayers", _maxPlayers);
                    UpdateOrCreateElement(root, "servername", TargetServerName);
                    UpdateOrCreateElement(root, "rconpassword", _rconPassword);
                }

                // Save with FileStream and Flush(true) to guarantee immediate disk physical write
                using (var fs = new FileStream(configPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    doc.Save(fs);
                    fs.Flush(true);
                }

                // Snapshots move only after the write succeeded, so a failed save leaves IsDirty
                // as it was.
                _originalServerPort = _serverPort;
                _originalHttpPort = _httpPort;
                _originalMaxPlayers = _maxPlayers;
                _originalRconPassword = _rconPassword;
                IsDirty = false;

                // Trigger UI console log and auto-reload in parent dashboard
                if (Application.Current?.MainWindow?.DataContext is MainDashboardViewModel mainVm)
                {
                    // Reached only when the main window's DataContext is a MainDashboardViewModel;
                    // it calls LoadServerConfigIntoUI and logs a line stamped with the local time
                    // in the G (general) format.
                    mainVm.LoadServerConfigIntoUI();
                    mainVm.LogToConsole($"'mtaserver.conf' successfully synchronized and saved at {DateTime.Now:G}.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to write configuration: {ex.Message}", "Configuration Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Passed on so that SaveSettings does not report the failed write as a save.
                throw;
            }
        }

        private void ResetSettings()
        {
            // Reloads from the file and drops unsaved edits; IsDirty is cleared here as well as in
            // InitializeConfig. With no installation path the form came from LoadSettingsData, so
            // that load runs again.
            if (string.IsNullOrEmpty(_installationPath)) LoadSettingsData();
            else InitializeConfig(_installationPath);
            IsDirty = false;
        }

        private void BrowseInstallPath()
        {
            try
            {
                // Starts in the current installation folder when it exists, else in the roaming
                // AppData folder.
                var dialog = new OpenFileDialog
                {
                    Title = "Select mtaserver.conf file",
                    Filter = "MTA Server Config|mtaserver.conf|All files|*.*",
                    InitialDirectory = (!string.IsNullOrEmpty(_installationPath) && Directory.Exists(_installationPath))
                        ? _installationPath
                        : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.FileName))
                {
                    string selectedDir = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
                    // A path containing mods\deathmatch (any case) is cut before its first
                    // occurrence and trailing separators removed, giving the server root; any
                    // other file gives its own folder. Example:
                    // D:\srv\mods\deathmatch\mtaserver.conf gives D:\srv, while
                    // D:\cfg\mtaserver.conf gives D:\cfg.
                    if (dialog.FileName.ToLower().Contains(Path.Combine("mods", "deathmatch").ToLower()))
                    {
                        int index = dialog.FileName.ToLower().IndexOf(Path.Combine("mods", "deathmatch").ToLower());
                        string parentDir = dialog.FileName.Substring(0, index).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        // The InstallationPath setter persists the path and, through
                        // ServerDirectoryPath, searches it and reloads the fields.
                        InstallationPath = parentDir;
                    }
                    else
                    {
                        InstallationPath = selectedDir;
                    }
                }
            }
            catch (Exception)
            {
                // Silently ignore dialog errors
            }
        }

        private void BrowseInstallFolder()
        {
            try
            {
                // Use OpenFileDialog as a folder chooser workaround
                try
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog()
                    {
                        Title = "Select mtaserver.conf file or any file inside the server folder",
                        Filter = "All files|*.*"
                    };

                    bool? res = dlg.ShowDialog();
                    if (res == true && !string.IsNullOrEmpty(dlg.FileName))
                    {
                        string selected = dlg.FileName;
                        // For a file ending in mtaserver.conf (any case), text before
                        // mods\deathmatch becomes the root only when found after the start (index
                        // > 0); found at index 0 or absent (-1), the file's folder is used. Any
                        // other selection gives its own path if it is a folder, else its folder.
                        if (File.Exists(selected) && selected.ToLower().EndsWith("mtaserver.conf"))
                        {
                            int index = selected.ToLower().IndexOf(Path.Combine("mods", "deathmatch").ToLower());
                            if (index > 0)
                            {
                                string parentDir = selected.Substring(0, index).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                                InstallationPath = parentDir;
                            }
                            else
                            {
                                InstallationPath = Path.GetDirectoryName(selected) ?? InstallationPath;
                            }
                        }
                        else if (Directory.Exists(selected))
                        {
                            InstallationPath = selected;
                        }
                        else
                        {
                            // If a file was selected that's not expected, use its directory
                            InstallationPath = Path.GetDirectoryName(selected) ?? InstallationPath;
                        }
                    }
                }
                catch { }
            }
            catch (Exception)
            {
                // Silently ignore dialog errors
            }
        }

        /// <summary>
        /// Finds a process named mta-server, else one named MTA Server, and inspects only the first
        /// one returned; its command line comes from CmdLineHelper, and a failure there leaves it
        /// empty and ends in the no-override message.
        /// </summary>
        private void LocateConfigFolder()
        {
            try
            {
                var processes = Process.GetProcessesByName("mta-server");
                if (processes.Length == 0) processes = Process.GetProcessesByName("MTA Server");
                if (processes.Length > 0)
                {
                    var p = processes[0];
                    // console log for diagnostics
                    string cmdLine = string.Empty;
                    try { cmdLine = GarteRo.Helpers.CmdLineHelper.GetCommandLine(p); } catch { }
                    (Application.Current)?.Dispatcher.BeginInvoke(new Action(() => { ConsoleLines.Add("[LOCATE] Running server CommandLine: " + cmdLine); }));

                    // Contains is case-sensitive while the token test below ignores case; a form
                    // such as --config=path passes this check but matches no token, so it ends in
                    // the no-override message.
                    if (!string.IsNullOrEmpty(cmdLine) && cmdLine.Contains("--config"))
                    {
                        try
                        {
                            // A quoted argument is one token, so a path that contains spaces stays
                            // whole; the quotes are trimmed below.
                            var tokens = Regex.Matches(cmdLine, "\"[^\"]*\"|\\S+").Select(m => m.Value).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
                            // Example: mta-server.exe --config "D:\My
                            // Server\mods\deathmatch\mtaserver.conf" yields three tokens, and the
                            // third, stripped of quotes, is tested with File.Exists.
                            for (int i = 0; i < tokens.Length; i++)
                            {
                                if (tokens[i].Equals("--config", StringComparison.OrdinalIgnoreCase) && i + 1 < tokens.Length)
                                {
                                    var configArg = tokens[i + 1].Trim('"');
                                    // A path that does not exist is skipped and the loop keeps
                                    // looking for a later --config.
                                    if (File.Exists(configArg))
                                    {
                                        var dir = Path.GetDirectoryName(configArg) ?? string.Empty;
                                        if (configArg.ToLower().Contains(Path.Combine("mods", "deathmatch").ToLower()))
                                        {
                                            // strip mods/deathmatch to get server root
                                            int index = configArg.ToLower().IndexOf(Path.Combine("mods", "deathmatch").ToLower());
                                            var parentDir = configArg.Substring(0, index).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                                            InstallationPath = parentDir;
                                        }
                                        else
                                        {
                                            // fallback: use parent directory
                                            var parent = Directory.GetParent(dir);
                                            // Example: D:\srv\conf\mtaserver.conf gives D:\srv; a
                                            // config directly in a drive root has no parent
                                            // folder, so that root itself is used.
                                            if (parent != null)
                                                InstallationPath = parent.FullName;
                                            else
                                                InstallationPath = dir;
                                        }
                                        // Set after InstallationPath, whose setter may already
                                        // have searched; the explicit call below searches
                                        // ServerDirectoryPath and may replace these two values
                                        // with the file it finds there.
                                        MtaConfigPath = configArg;
                                        IsConfigLoaded = true;
                                        try { ResolveAndLoadServerFiles(); } catch { }
                                        (Application.Current)?.Dispatcher.BeginInvoke(new Action(() => { ConsoleLines.Add("[LOCATE] Detected config path: " + configArg); }));
                                        return;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            (Application.Current)?.Dispatcher.BeginInvoke(new Action(() => { ConsoleLines.Add("[LOCATE] Failed to parse CommandLine: " + ex.Message); }));
                        }
                    }

                    (Application.Current)?.Dispatcher.BeginInvoke(new Action(() => { ConsoleLines.Add("[LOCATE] No --config override detected or could not parse path."); }));
                }
                else
                {
                    (Application.Current)?.Dispatcher.BeginInvoke(new Action(() => { ConsoleLines.Add("[LOCATE] No running MTA server process found."); }));
                }
            }
            catch (Exception ex)
            {
                (Application.Current)?.Dispatcher.BeginInvoke(new Action(() => { ConsoleLines.Add("[LOCATE] Error during locate: " + ex.Message); }));
            }
        }
    }
}
