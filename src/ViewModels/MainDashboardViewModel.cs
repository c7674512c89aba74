/*
 * Runs a game-server process from the user's roaming AppData folder and backs the dashboard that
 * controls it. It shows the server's console, CPU, memory and uptime, sends typed commands to its
 * console and switches between child views. StartServer launches the executable and starts a
 * one-second DispatcherTimer that samples the first process found by executable name. It also
 * starts a background loop that reads new console rows by pid into the shared capped log and
 * writes its own CPU and memory readings to the same display properties. StopServer kills the
 * process and every same-named process, stops the timer, rereads the server config XML and resets
 * the dashboard. The loop's exit resets the same state when the process ends on its own.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GarteRo.Commands;
using GarteRo.Models;
using GarteRo.Helpers;

namespace GarteRo.ViewModels
{
    public class MainDashboardViewModel : ViewModelBase
    {
        /// <summary>
        /// Written from the UI thread and from background tasks through Dispatcher.Invoke. Several
        /// writers trim it to the newest 1000 lines after adding, but the StopServer, config and
        /// remote-version messages are added without that check.
        /// </summary>
        public ObservableCollection<string> ConsoleLines { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Returns the same instance as ConsoleLines, so lines added under either name land in one
        /// list, and the 1000-line checks on LogLines count both.
        /// </summary>
        public ObservableCollection<string> LogLines => ConsoleLines; // Alias for XAML bindings

        public ObservableCollection<PlayerModel> Players { get; } = new ObservableCollection<PlayerModel>();

        private string _serverStatusText = "Offline";
        public string ServerStatusText
        {
            get => _serverStatusText;
            // A null value is stored as an empty string, and the change event fires only when the
            // stored text actually differs. Setting null while the field holds "" raises nothing.
            set { if (_serverStatusText != (value ?? string.Empty)) { _serverStatusText = value ?? string.Empty; RaisePropertyChanged(); } }
        }

        /// <summary>
        /// Shown until the config file is read. The constructor assigns the same value again, and
        /// the config readers replace it with "ip:port".
        /// </summary>
        private string _connectionAddress = "127.0.0.1:22003";
        public string ConnectionAddress
        {
            get => _connectionAddress;
            set { if (_connectionAddress != (value ?? string.Empty)) { _connectionAddress = value ?? string.Empty; RaisePropertyChanged(); } }
        }

        private int _currentPlayerCount = 0;
        public int CurrentPlayerCount
        {
            get => _currentPlayerCount;
            set { if (_currentPlayerCount != value) { _currentPlayerCount = value; RaisePropertyChanged(); } }
        }

        private int _maxPlayerCount = 32;
        public int MaxPlayerCount
        {
            get => _maxPlayerCount;
            set { if (_maxPlayerCount != value) { _maxPlayerCount = value; RaisePropertyChanged(); } }
        }

        private string _appVersionText = "v1.0.0 Alpha";
        public string AppVersionText
        {
            get => _appVersionText;
            set { if (_appVersionText != (value ?? string.Empty)) { _appVersionText = value ?? string.Empty; RaisePropertyChanged(); } }
        }

        // Dynamic Url for remote update tracking
        private const string ConfigUrl = "https://files.launcher-updates.example/servers.json";

        private string _installationPath = string.Empty;
        public string InstallationPath
        {
            get => _installationPath;
            // Unlike the neighbouring setters, null is stored as given. The child view models
            // received the path string when they were first created in the constructor, so later
            // changes here do not reach them.
            set { if (_installationPath != value) { _installationPath = value; RaisePropertyChanged(); } }
        }

        private string _serverRootPath = string.Empty;
        public string ServerRootPath
        {
            get => _serverRootPath;
            // Assigned only from InitializeServerPathsAndConfig, so it holds the roaming server
            // folder, not InstallationPath.
            private set { if (_serverRootPath != (value ?? string.Empty)) { _serverRootPath = value ?? string.Empty; RaisePropertyChanged(); } }
        }

        private bool _isServerRunning;
        public bool IsServerRunning
        {
            get => _isServerRunning;
            // The start, stop and send commands read this in their CanExecute. Setting it raises
            // only PropertyChanged, so every place that flips it also calls RaiseCanExecuteChanged
            // on the start and stop relays.
            private set { if (_isServerRunning != value) { _isServerRunning = value; RaisePropertyChanged(); } }
        }

        private string _commandText = string.Empty;
        public string CommandText
        {
            get => _commandText;
            set
            {
                if (_commandText != value)
                {
                    _commandText = value;
                    RaisePropertyChanged();
                }
            }
        }

        private string _commandInputText = string.Empty;
        /// <summary>
        /// Holds the text bound to the command input box used by SendCommand.
        /// </summary>
        public string CommandInputText
        {
            get => _commandInputText;
            set
            {
                // Equality is checked before null is mapped to empty. Assigning null while the
                // field is "" therefore passes the check, stores "" again and raises the change.
                if (_commandInputText == value) return;
                _commandInputText = value ?? string.Empty;
                // Writes CommandText's backing field directly, so both properties hold the same
                // text without a change event for CommandText.
                _commandText = _commandInputText; // keep legacy command text in sync
                RaisePropertyChanged();
                // SendCommand's CanExecute depends on this text being non-blank, so the button
                // state is re-evaluated on every edit. Before SendCommand is first read the relay
                // is null and this call is skipped.
                _sendCommand?.RaiseCanExecuteChanged();
            }
        }

        private RelayCommand? _sendCommand;
        /// <summary>
        /// Created on first read, usually by the binding. It sends CommandInputText, while
        /// SendCommandCommand sends CommandText.
        /// </summary>
        public ICommand SendCommand => _sendCommand ??= new RelayCommand(() => ExecuteSendCommand(), () => CanExecuteSendCommand());

        /// <summary>
        /// Reading HasExited can throw, for example when the Process object no longer refers to a
        /// live process. The catch turns any such exception into a disabled command instead of an
        /// error in the binding.
        /// </summary>
        private bool CanExecuteSendCommand()
        {
            try
            {
                return _serverProcess != null && !_serverProcess.HasExited && !string.IsNullOrWhiteSpace(CommandInputText) && IsServerRunning;
            }
            catch
            {
                return false;
            }
        }

        private void ExecuteSendCommand()
        {
            // Re-checked because Execute can be invoked without a preceding CanExecute query.
            if (!CanExecuteSendCommand()) return;

            try
            {
                // Surrounding whitespace is stripped before sending. A blank string was already
                // refused by CanExecuteSendCommand.
                var commandToSend = (CommandInputText ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(commandToSend)) return;

                // A pid of 0 means the process field was cleared between the check and here, so
                // nothing is sent.
                var pid = (uint)(_serverProcess?.Id ?? 0);
                if (pid == 0) return;

                GarteRo.Helpers.MtaConsoleHelper.SendConsoleCommand(pid, commandToSend);

                // Dispatcher.Invoke blocks until the UI thread has run the append. When
                // Application.Current is null the command is still sent but not echoed.
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    LogLines.Add($"[COMMAND] > {commandToSend}");
                    // Keeps a rolling window. Adding the 1001st line drops the oldest, leaving
                    // 1000.
                    if (LogLines.Count > 1000)
                    {
                        LogLines.RemoveAt(0);
                    }
                });

                // Cleared through the property so the input box empties and SendCommand is
                // re-evaluated, which disables it until new text is typed.
                CommandInputText = string.Empty;
            }
            catch (Exception ex)
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    LogLines.Add($"[SYSTEM ERROR]: Failed to route command. Details: {ex.Message}");
                });
            }
        }

        private PlayersViewModel? _playersViewModel;
        private SettingsViewModel? _settingsViewModel;
        private AclControlViewModel? _aclControlViewModel;
        private FileManagerViewModel? _fileManagerViewModel;

        /// <summary>
        /// Each child view model is created on its first read and then reused. The constructor
        /// reads all four so they exist before its event subscriptions.
        /// </summary>
        public PlayersViewModel PlayersViewModel => _playersViewModel ??= new PlayersViewModel();
        /// <summary>
        /// The path is the value InstallationPath has at first access, which is the constructor
        /// argument.
        /// </summary>
        public SettingsViewModel SettingsViewModel => _settingsViewModel ??= new SettingsViewModel(InstallationPath);
        public AclControlViewModel AclControlViewModel => _aclControlViewModel ??= new AclControlViewModel(InstallationPath);
        public FileManagerViewModel FileManagerViewModel => _fileManagerViewModel ??= new FileManagerViewModel(InstallationPath);

        private object? _currentViewModel;
        public object? CurrentViewModel
        {
            get => _currentViewModel;
            // Raises the change even when the same view model is assigned again.
            private set { _currentViewModel = value; RaisePropertyChanged(); }
        }

        public ICommand NavigateCommand { get; }
        public ICommand StartServerCommand { get; }
        public ICommand StopServerCommand { get; }
        public ICommand SendCommandCommand { get; }
        public ICommand ClearConsoleCommand { get; }
        public ICommand KickPlayerCommand { get; }
        public ICommand BanPlayerCommand { get; }
        public ICommand SaveSettingsCommand { get; }
        public ICommand ResetSettingsCommand { get; }

        private RelayCommand? _startServerRelay;
        private RelayCommand? _stopServerRelay;

        private Process? _serverProcess;
        /// <summary>
        /// Passed by ref to the console helper, which advances it past the rows it has returned.
        /// StartServer resets it to 0 for each new process.
        /// </summary>
        private int _lastReadConsoleRow = 0;

        private string _serverDir = string.Empty;
        private string _exePath = string.Empty;
        private string _configPath = string.Empty;
        private string _logPath = string.Empty;

        private string _activeTab = "Console";
        public string CurrentViewName { get; private set; } = "Console";

        public string DisplayVersion { get; set; } = string.Empty;

        private System.Windows.Threading.DispatcherTimer? _monitorTimer;
        /// <summary>
        /// CPU baseline for MonitorTimer_Tick. A tick computes usage only when its sampled pid
        /// equals this one and a previous snapshot time exists.
        /// </summary>
        private int _monitorLastPid = 0;
        private TimeSpan _lastCpuTimeSnapshot = TimeSpan.Zero;
        private DateTime _lastCpuSnapshotTime = DateTime.MinValue;
        /// <summary>
        /// Null until the first timer tick that sees IsServerRunning. Uptime is measured from that
        /// tick, not from the process launch.
        /// </summary>
        private DateTime? _serverStartTime;
        
        // Stopwatch started when the server launches
        private Stopwatch? _serverUptimeStopwatch = null;

        private bool _isVersionFetchOnline = false;
        /// <summary>
        /// True after a successful remote version fetch, false after a failed one.
        /// </summary>
        public bool IsVersionFetchOnline
        {
            get => _isVersionFetchOnline;
            set { if (_isVersionFetchOnline != value) { _isVersionFetchOnline = value; RaisePropertyChanged(); } }
        }

        // Properties for realtime CPU/Memory/Uptime values
        private double _cpuUsage = 0.0;
        /// <summary>
        /// Written only by MonitorTimer_Tick and the reset paths. The background console loop
        /// updates only CpuUsageDisplay.
        /// </summary>
        public double CpuUsage
        {
            get => _cpuUsage;
            set { if (_cpuUsage != value) { _cpuUsage = value; RaisePropertyChanged(); } }
        }

        private string _cpuUsageDisplay = "0%";
        public string CpuUsageDisplay
        {
            get => _cpuUsageDisplay;
            set { if (_cpuUsageDisplay != (value ?? string.Empty)) { _cpuUsageDisplay = value ?? string.Empty; RaisePropertyChanged(); } }
        }

        private double _memoryUsage = 0.0;
        public double MemoryUsage
        {
            get => _memoryUsage;
            set { if (_memoryUsage != value) { _memoryUsage = value; RaisePropertyChanged(); } }
        }

        private string _memoryUsageDisplay = "0 MB";
        /// <summary>
        /// Fed by two sources: the timer tick shows the working set, and the console loop shows
        /// private bytes. The text therefore reflects whichever wrote last.
        /// </summary>
        public string MemoryUsageDisplay
        {
            get => _memoryUsageDisplay;
            set { if (_memoryUsageDisplay != (value ?? string.Empty)) { _memoryUsageDisplay = value ?? string.Empty; RaisePropertyChanged(); } }
        }


        private string _uptimeDisplay = "00:00:00";
        public string UptimeDisplay
        {
            get => _uptimeDisplay;
            set { if (_uptimeDisplay != (value ?? string.Empty)) { _uptimeDisplay = value ?? string.Empty; RaisePropertyChanged(); } }
        }

        // ส่วน Constructor และ Initialization
        public MainDashboardViewModel(string? installationPath = null)
        {
            // Sync flags for WPF UI cross-thread updates
            BindingOperations.EnableCollectionSynchronization(ConsoleLines, new object());
            // The lock objects are not kept, so nothing here can take them. Writes from other
            // threads go through Dispatcher.Invoke instead.
            BindingOperations.EnableCollectionSynchronization(Players, new object());

            // Stored in the field without a change event. It must be set before the child view
            // models are first read, because they are constructed with this value.
            _installationPath = installationPath ?? string.Empty;

            // Locate server executable and mtaserver.conf paths
            InitializeServerPathsAndConfig();
            
            // Set initial default software values
            ServerStatusText = "Offline";
            // InitializeServerPathsAndConfig may already have filled the address and max players
            // from the config. These defaults overwrite them, and the LoadServerConfigIntoUI call
            // at the end of the constructor reads the file again.
            ConnectionAddress = "127.0.0.1:22003";
            CurrentPlayerCount = 0;
            MaxPlayerCount = 32;

            // Default realtime values
            CpuUsage = 0.0;
            CpuUsageDisplay = "0%";
            MemoryUsage = 0.0;
            MemoryUsageDisplay = "0 MB";
            UptimeDisplay = "00:00:00";

            // The parameter is the view name passed to Navigate, for example "Players".
            NavigateCommand = new RelayCommand<string>(viewName => Navigate(viewName));

            // Start and stop are mutually exclusive through IsServerRunning. Only these two relays
            // are kept in fields so they can be refreshed after state changes.
            _startServerRelay = new RelayCommand(
                () => StartServer(), 
                () => !IsServerRunning);
            
            _stopServerRelay = new RelayCommand(
                () => StopServer(), 
                () => IsServerRunning);

            StartServerCommand = _startServerRelay;
            StopServerCommand = _stopServerRelay;

            // The async lambda becomes a fire-and-forget delegate. SendCommandAsync catches its
            // own failures, so none escape to the dispatcher.
            SendCommandCommand = new RelayCommand(
                async () => await SendCommandAsync(CommandText),
                () => IsServerRunning && !string.IsNullOrWhiteSpace(CommandText));

            ClearConsoleCommand = new RelayCommand(
                () => ConsoleLines.Clear());

            KickPlayerCommand = new RelayCommand<int>(
                async id => await Task.CompletedTask,
                _ => IsServerRunning);

            BanPlayerCommand = new RelayCommand<int>(
                async id => await Task.CompletedTask,
                _ => IsServerRunning);

            SaveSettingsCommand = new RelayCommand(
                async () => await Task.CompletedTask);

            ResetSettingsCommand = new RelayCommand(
                () => { });

            // These discards force creation of all four child view models now.
            // FileManagerViewModel must exist before its events are subscribed just below.
            _ = PlayersViewModel;
            _ = SettingsViewModel;
            _ = AclControlViewModel;
            _ = FileManagerViewModel;

            // Opening a file swaps the current view to the file manager's editor. The swap is
            // marshalled to the UI thread because the event may be raised from elsewhere; unlike
            // other calls here, Application.Current is not null-checked.
            FileManagerViewModel.FileOpenRequested += (s, file) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CurrentViewName = "FileEditor";
                    CurrentViewModel = FileManagerViewModel.Editor;
                });
            };

            // Closing the editor returns to the file manager view, the reverse of the
            // FileOpenRequested handler.
            FileManagerViewModel.Editor.CloseRequested += (s, e) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CurrentViewName = "FileManager";
                    CurrentViewModel = FileManagerViewModel;
                });
            };

            // Initial existing data synchronization
            LoadServerConfigIntoUI();
            // Runs the version fetch on the thread pool without awaiting it. All its errors are
            // caught inside and shown in the console.
            _ = Task.Run(async () => await LoadRemoteVersionAsync());
            // Console is the start view, and its view model is this object itself.
            Navigate("Console");
        }

        /// <summary>
        /// Any exception leaves the path fields empty and is swallowed, so construction continues.
        /// </summary>
        private void InitializeServerPathsAndConfig()
        {
            try
            {
                // Resolve the server folder
                _serverDir = GetServerDirectory();

                // 1. Target location sync for the physical Executable
                _exePath = Path.Combine(_serverDir, "MTA Server.exe");

                // 2. Target location sync for the configuration file (mtaserver.conf)
                _configPath = Path.Combine(_serverDir, "mods", "deathmatch", "mtaserver.conf");

                // Set available binding for Views
                _logPath = Path.Combine(_serverDir, "mods", "deathmatch", "logs", "server.log");
                // The path fields above are stored, but StartServer and both config readers
                // rebuild their paths from GetServerDirectory instead of reading them.
                ServerRootPath = _serverDir;

                // Immediately read actual data from the system
                RefreshServerConfigData();
            }
            catch (Exception)
            {
                // Ignored or handle with debug log
            }
        }

        // Read properties data from mtaserver.conf only
        private void RefreshServerConfigData()
        {
            // Delegates to SyncConfigOnProperties, which reads only the config file.
            SyncConfigOnProperties();
        }

        // Server folder lives under the user's roaming application data
        private string GetServerDirectory()
        {
            var appDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            // Contains is case-sensitive and matches anywhere in the path. On a match, the roaming
            // path is rebuilt from USERPROFILE plus AppData\Roaming, or from the default profile
            // when that variable is missing.
            if (appDataPath.Contains("Administrator"))
            {
                appDataPath = System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("USERPROFILE") ?? @"C:\Users\Default", "AppData", "Roaming");
            }
            // All server paths resolve under <roaming>\GarteRo\Server. InstallationPath plays no
            // part in this.
            return System.IO.Path.Combine(appDataPath, "GarteRo", "Server");
        }

        private string GetServerConfigPath()
        {
            var serverDir = GetServerDirectory();
            // Builds the same config location that SyncConfigOnProperties assembles inline.
            return System.IO.Path.Combine(serverDir, "mods", "deathmatch", "mtaserver.conf");
        }

        /// <summary>
        /// Returns the first IPv4 address in the host's DNS entry, in the order the resolver lists
        /// them. The loopback address is used when lookup fails or no IPv4 address exists.
        /// </summary>
        private string GetLocalIPAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
            }
            catch
            {
                // Fallback
            }
            return "127.0.0.1";
        }

        // Load settings from mtaserver.conf on startup
        private void SyncConfigOnProperties()
        {
            // When the file is missing, nothing changes and the current address and max players
            // stay as they are.
            var serverDir = GetServerDirectory();
            var configPath = System.IO.Path.Combine(serverDir, "mods", "deathmatch", "mtaserver.conf");

            if (System.IO.File.Exists(configPath))
            {
                try
                {
                    var doc = System.Xml.Linq.XDocument.Load(configPath);
                    // Elements are read directly under the root without a namespace. A missing
                    // serverip gives null and falls through to the local address below.
                    var parsedIp = doc.Root?.Element("serverip")?.Value?.Trim();
                    // A missing serverport element yields "22003", and a missing maxplayers
                    // element yields "36".
                    var port = doc.Root?.Element("serverport")?.Value ?? "22003";
                    var maxPlayers = doc.Root?.Element("maxplayers")?.Value ?? "36";

                    var finalIp = "127.0.0.1";
                    if (!string.IsNullOrEmpty(parsedIp) && parsedIp != "auto" && parsedIp != "0.0.0.0")
                    {
                        finalIp = parsedIp;
                    }
                    else
                    {
                        finalIp = GetLocalIPAddress();
                    }

                    // Called from the UI thread, Invoke runs the update inline. Called from
                    // elsewhere, it waits for the UI thread to run it.
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        ConnectionAddress = $"{finalIp}:{port}";
                        // An empty or non-numeric element fails TryParse and falls back to 36. For
                        // example, <maxplayers></maxplayers> gives "" and then 36.
                        if (int.TryParse(maxPlayers, out int maxVal))
                        {
                            MaxPlayerCount = maxVal;
                        }
                        else
                        {
                            MaxPlayerCount = 36;
                        }
                    });
                }
                catch
                {
                    // Ignore parsing or IO errors
                }
            }
        }

        /// <summary>
        /// Same parsing as SyncConfigOnProperties, but load or parse errors are written to the
        /// console instead of being dropped.
        /// </summary>
        public void LoadServerConfigIntoUI()
        {
            var filePath = GetServerConfigPath();

            if (System.IO.File.Exists(filePath))
            {
                try
                {
                    var doc = System.Xml.Linq.XDocument.Load(filePath);
                    var parsedIp = doc.Root?.Element("serverip")?.Value?.Trim();
                    var port = doc.Root?.Element("serverport")?.Value ?? "22003";
                    var maxPlayers = doc.Root?.Element("maxplayers")?.Value ?? "36";

                    // Determine dynamic explicit IP: priority config > local machine
                    var finalIp = "127.0.0.1";
                    if (!string.IsNullOrEmpty(parsedIp) && parsedIp != "auto" && parsedIp != "0.0.0.0")
                    {
                        finalIp = parsedIp;
                    }
                    else
                    {
                        finalIp = GetLocalIPAddress();
                    }

                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        ConnectionAddress = $"{finalIp}:{port}";
                        if (int.TryParse(maxPlayers, out int maxVal))
                        {
                            MaxPlayerCount = maxVal;
                        }
                        else
                        {
                            MaxPlayerCount = 36;
                        }
                    });
                }
                catch (Exception ex)
                {
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        ConsoleLines.Add($"[SYSTEM ERROR]: Failed to load config: {ex.Message}");
                    });
                }
            }
        }

        /// <summary>
        /// Uses a new HttpClient with an 8-second timeout for each call. A non-object JSON root or
        /// a non-string version value throws inside TryGetProperty or GetString and lands in the
        /// catch.
        /// </summary>
        public async Task LoadRemoteVersionAsync()
        {
            try
            {
                using var httpClient = new System.Net.Http.HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(8);

                // ★ ดึงไฟล์ JSON เวอร์ชันจาก ConfigUrl
                var jsonString = await httpClient.GetStringAsync(ConfigUrl);
                using var jsonDoc = JsonDocument.Parse(jsonString);

                var root = jsonDoc.RootElement;

                // ★ ค้นหา Key: "DisplayVersionText" ภายในบล็อก JSON ของคุณโดยตรง
                if (root.TryGetProperty("DisplayVersionText", out var versionProp))
                {
                    // A missing, null or empty version leaves the text and the online flag
                    // unchanged and logs nothing.
                    var remoteVersion = versionProp.GetString() ?? string.Empty;
                    if (!string.IsNullOrEmpty(remoteVersion))
                    {
                        // Application.Current is dereferenced without a null check here, unlike in
                        // the catch block.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // ★ ใส่โลโก้และแสดงตัวเลขเวอร์ชันใหม่บน Sidebar ทันที
                            AppVersionText = remoteVersion;
                            IsVersionFetchOnline = true;

                            // พ่นขีดบันทึกการขอเวอร์ชันล่าสุดออกที่ Console
                            ConsoleLines.Add($"[{DateTime.Now:HH:mm:ss}] [LAUNCHER]: Remote version model synchronized automatically to {remoteVersion}.");
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including timeout, HTTP error or bad JSON, replaces the sidebar
                // version with the offline text and logs the exception message.
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    AppVersionText = "v1.0.0 (Offline Mode)";
                    IsVersionFetchOnline = false;
                    ConsoleLines.Add($"[{DateTime.Now:HH:mm:ss}] [LAUNCHER ERROR]: Remote version sync failed.");
                    ConsoleLines.Add($"[{DateTime.Now:HH:mm:ss}] [DIAGNOSTIC]: {ex.Message}");
                });
            }
        }

        /// <summary>
        /// Public entry point that rereads the config into the address and max-player properties.
        /// </summary>
        public void SynchronizeServerData()
        {
            RefreshServerConfigData();
        }

        // Starts the server process and begins monitoring it
        private void StartServer()
        {
            try
            {
                // When the executable is missing, the method returns without logging or changing
                // state.
                string serverDir = GetServerDirectory();
                string serverExe = System.IO.Path.Combine(serverDir, "MTA Server.exe");

                if (!System.IO.File.Exists(serverExe)) return;

                // Refreshes the address from the config before launch. The console is then
                // cleared, so earlier output is lost on each start.
                SyncConfigOnProperties();
                ConsoleLines.Clear();
                ConsoleLines.Add("[SYSTEM]: Starting MTA Server via Win32 console API...");

                // No stream is redirected. Console output is instead read and commands written
                // through the helper using the process id.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = serverExe,
                    WorkingDirectory = serverDir,

                    UseShellExecute = false,
                    CreateNoWindow = true,

                    // เพื่อไม่ให้ Broken pipe
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                    RedirectStandardInput = false
                };

                _serverProcess = new Process { StartInfo = startInfo };

                // When Start returns false, the status, buttons and monitoring are left untouched.
                if (_serverProcess.Start())
                {
                    ServerStatusText = "Running";
                    IsServerRunning = true;
                    // Re-evaluated by hand because IsServerRunning does not notify the commands
                    // itself.
                    _startServerRelay?.RaiseCanExecuteChanged();
                    _stopServerRelay?.RaiseCanExecuteChanged();
                    _lastReadConsoleRow = 0;
                    
                    // Start the monitoring timer right after launch
                    try 
                    {
                        // Seeds the CPU baseline with the launched process, so the first tick can
                        // compute a delta if its name lookup finds this same pid.
                        _monitorLastPid = _serverProcess?.Id ?? 0;
                        _lastCpuTimeSnapshot = _serverProcess?.TotalProcessorTime ?? TimeSpan.Zero;
                        _lastCpuSnapshotTime = DateTime.Now;
                        
                        _serverUptimeStopwatch = Stopwatch.StartNew();

                        // A new timer is created on each start. It runs on the UI thread's
                        // dispatcher, so its tick writes properties without Invoke. StopServer and
                        // ResetMonitoringDashboard stop it.
                        _monitorTimer = new System.Windows.Threading.DispatcherTimer();
                        _monitorTimer.Interval = System.TimeSpan.FromSeconds(1.0);
                        _monitorTimer.Tick += MonitorTimer_Tick;
                        _monitorTimer.Start();
                    }
                    catch { /* Ignore monitor init panics if app crashes early */ }

                    // The local copy lets the loop notice when StopServer clears the field or a
                    // restart replaces it.
                    var process = _serverProcess;
                    _ = Task.Run(async () =>
                    {
                        // The loop ends when the process exits, when StopServer sets the status
                        // to "Offline" and clears the field, or when a restart replaces the field
                        // with another process, which gets a loop of its own.
                        while (_serverProcess == process && !process.HasExited && ServerStatusText == "Running")
                        {
                            try
                            {
                                // The pid and CPU time are sampled before the one-second wait, so
                                // each pass measures CPU over roughly one second. A full pass
                                // takes about 1.2 s plus the helper's read time.
                                uint serverPid = (uint) (_serverProcess?.Id ?? 0);
                                TimeSpan startCpuTime = _serverProcess?.TotalProcessorTime ?? TimeSpan.Zero;
                                DateTime startTime = DateTime.Now;

                                await Task.Delay(1000); // รอ 1 วินาทีเก็บผล Performance counter ท่อไปนี้

                                // The helper advances _lastReadConsoleRow, so each pass returns
                                // only rows added since the previous read.
                                string consoleOutput = GarteRo.Helpers.MtaConsoleHelper.ReadNewConsoleLines(serverPid, ref _lastReadConsoleRow);
                                if (!string.IsNullOrEmpty(consoleOutput))
                                {
                                    // Blank lines are dropped, and each remaining line is appended
                                    // with the same 1000-line cap.
                                    var lines = consoleOutput.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                                    {
                                        foreach (var line in lines)
                                        {
                                            LogLines.Add(line);
                                            if (LogLines.Count > 1000) { LogLines.RemoveAt(0); }
                                        }
                                    });
                                }

                                // พ่นค่าต่อเนื่องทุก 1 วิ
                                try
                                {
                                    // Refresh drops cached values so TotalProcessorTime and
                                    // PrivateMemorySize64 are current. If StopServer cleared the
                                    // field during the wait, the null access is absorbed by the
                                    // empty catch.
                                    _serverProcess.Refresh();
                                    if (!_serverProcess.HasExited)
                                    {
                                        DateTime endTime = DateTime.Now;
                                        TimeSpan endCpuTime = _serverProcess.TotalProcessorTime;
                                        // Example: 500 ms of CPU over 1000 ms on 4 logical
                                        // processors gives 500 / 1000 × 100 / 4 = 12.5%.
                                        double cpuUsage = (endTime - startTime).TotalMilliseconds > 0
                                            ? (endCpuTime - startCpuTime).TotalMilliseconds / (endTime - startTime).TotalMilliseconds * 100.0 / Environment.ProcessorCount
                                            : 0.0;

                                        // Integer division truncates: 157286400 bytes / 1048576
                                        // gives 150 MB, and anything under 1 MB shows as 0 MB.
                                        long memoryMb = _serverProcess.PrivateMemorySize64 / (1024 * 1024);

                                        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                                        {
                                            // Clamped to the range 0 to 100 and rounded to one
                                            // decimal, so a computed 103.47 shows as 100%.
                                            CpuUsageDisplay = $"{Math.Round(Math.Max(0, Math.Min(100, cpuUsage)), 1)}%";
                                            MemoryUsageDisplay = memoryMb > 0 ? $"{memoryMb} MB" : "0 MB";
                                        });
                                    }
                                }
                                catch { }
                            }
                            catch (Exception ex)
                            {
                                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                                {
                                    LogLines.Add($"[{DateTime.Now:HH:mm:ss}] [MONITORING ERROR]: {ex.Message}");
                                });
                            }

                            await Task.Delay(200); // Polling loop 200ms
                        }

                        // This runs whenever the loop ends, whether the process exited on its own
                        // or after StopServer, but leaves a process started since then alone. A
                        // process that exited on its own still holds the field, so the running
                        // state, the buttons and the monitor are reset here as StopServer does.
                        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                        {
                            // A null field means StopServer already ran, and the reset below
                            // repeats its work harmlessly. A different non-null field means a
                            // newer process is running, so its state is left alone.
                            if (_serverProcess != process && _serverProcess != null) return;
                            ServerStatusText = "Offline";
                            CpuUsageDisplay = "0%";
                            MemoryUsageDisplay = "0 MB";
                            LogLines.Add($"[{DateTime.Now:HH:mm:ss}] [SYSTEM]: Server process terminated cleanly.");
                            IsServerRunning = false;
                            _startServerRelay?.RaiseCanExecuteChanged();
                            _stopServerRelay?.RaiseCanExecuteChanged();
                            ResetMonitoringDashboard();
                        });
                    });
                }
            }
            catch (Exception ex)
            {
                LogToConsole($"Failed to start the server: {ex.Message}");
            }
        }

        // ★ ฟังก์ชันหยุด Server พร้อมกวาดล้าง Process ที่ค้างอยู่ ★
        private void StopServer()
        {
            try
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    ConsoleLines.Add($"[{DateTime.Now:HH:mm:ss}] [SYSTEM]: Initiating MTA Server shutdown sequence...");
                });

                // Setting Offline first makes the console loop's condition fail on its next check.
                ServerStatusText = "Offline"; 

                // 1. สั่งปิด Process หลักที่ Launcher ถือครองอยู่ทันที
                if (_serverProcess != null)
                {
                    if (!_serverProcess.HasExited)
                    {
                        // Kill(true) ends the whole process tree, not only the launched process.
                        _serverProcess.Kill(true); // true = ปิด Process ลูกทั้งหมดด้วย
                    }
                    _serverProcess.Dispose();
                    // Clearing the field ends the console loop and tells its exit block that no
                    // newer process replaced this one.
                    _serverProcess = null;
                }

                // 2. เช็ควาดล้างค้างท่อตกค้าง
                int killedCount = 0;
                // Also ends any process with the same executable name, including ones this class
                // did not start. Failures such as access denied are ignored and not counted.
                foreach (var p in Process.GetProcessesByName("MTA Server"))
                {
                    try
                    {
                        p.Kill();
                        p.Dispose();
                        killedCount++;
                    }
                    catch { }
                }

                // Stop monitoring timer
                try
                {
                    _monitorTimer?.Stop();
                    _monitorTimer = null;
                }
                catch { }

                // หลังสั่งหยุด Server เสร็จ ให้โหลดไฟล์คอนฟิก mtaserver.conf เตรียมโชว์หน้าจอ
                SyncConfigOnProperties();
                // Both calls read the same file. The second also reports load errors to the
                // console.
                LoadServerConfigIntoUI();

                // Reset monitoring values (CPU, RAM, Uptime) to 0 on UI thread after server stops
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Runs after the kill, so the start button enables only once the process is
                    // gone.
                    IsServerRunning = false;
                    _startServerRelay?.RaiseCanExecuteChanged();
                    _stopServerRelay?.RaiseCanExecuteChanged();
                    ResetMonitoringDashboard();
                });

                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    ConsoleLines.Add($"[{DateTime.Now:HH:mm:ss}] [LAUNCHER]: MTA Server process terminated cleanly.");
                    if (killedCount > 0)
                    {
                        // Only reported when the name sweep actually ended at least one process.
                        ConsoleLines.Add($"[{DateTime.Now:HH:mm:ss}] [LAUNCHER]: Swept {killedCount} residual ghost server tasks from Windows Task Manager.");
                    }
                    ConsoleLines.Add($"[{DateTime.Now:HH:mm:ss}] [SYSTEM]: Server is now completely OFFLINE and resources are unlocked.");
                });
            }
            catch (Exception ex)
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    ConsoleLines.Add($"[{DateTime.Now:HH:mm:ss}] [SYSTEM ERROR]: Error during shutdown: {ex.Message}");
                });
            }
        }

        private void StartPerformanceMonitoring()
        {
            _ = Task.Run(async () =>
            {
                // ★ ให้รอประมาณ 1.5 วินาที พอให้เส้น mta-server.exe ปรากฏสถาณะ Running ใน Task Manager แน่นอน ★
                await Task.Delay(1500);

                while (ServerStatusText == "Running")
                {
                    try
                    {
                        var processes = Process.GetProcessesByName("mta-server");

                        if (processes.Length > 0)
                        {
                            var mtaProcess = processes[0];

                            if (!mtaProcess.HasExited)
                            {
                                TimeSpan startCpuTime = mtaProcess.TotalProcessorTime;
                                DateTime startTime = DateTime.Now;

                                await Task.Delay(1000);
                                mtaProcess.Refresh();

                                if (!mtaProcess.HasExited)
                                {
                                    TimeSpan endCpuTime = mtaProcess.TotalProcessorTime;
                                    DateTime endTime = DateTime.Now;

                                    double totalMsPassed = (endTime - startTime).TotalMilliseconds;
                                    double cpuDiff = (endCpuTime - startCpuTime).TotalMilliseconds;
                                    double calculatedCpu = totalMsPassed > 0
                                        ? (cpuDiff / totalMsPassed) * 100 / Environment.ProcessorCount
                                        : 0;

                                    long memoryMb = mtaProcess.PrivateMemorySize64 / (1024 * 1024);

                                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        // ★ แสดงผลตัวเลข CPU ที่วิ่งจริงได้บน UI ของหน้า Applications ★
                                        this.CpuUsageDisplay = Math.Round(Math.Max(0, Math.Min(100.0, calculatedCpu)), 1).ToString() + "%";
                                        this.MemoryUsageDisplay = memoryMb.ToString() + " MB";
                                    });
                                }
                            }
                        }
                        else
                        {
                            await Task.Delay(1000);
                        }
                    }
                    catch
                    {
                        await Task.Delay(1000);
                    }
                }

                // ล้างค่ากลับเป็น 0 เมื่อ Server ปิดตัว
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    this.CpuUsageDisplay = "0%";
                    this.MemoryUsageDisplay = "0 MB";
                });
            });
        }

        // Reset monitoring values (CPU, RAM, Uptime) to 0 after the server stops
        private void ResetMonitoringDashboard()
        {
            // Zeroes every reading and also stops the timer and uptime stopwatch, so the dashboard
            // stays idle until the next start.
            CpuUsage = 0;
            MemoryUsage = 0;
            CpuUsageDisplay = "0%";
            MemoryUsageDisplay = "0 MB";
            UptimeDisplay = "00:00:00";

            // Cleared so the next running tick starts uptime from zero again.
            _serverStartTime = null;

            // Stop timer and stopwatch
            try
            {
                _monitorTimer?.Stop();
                _monitorTimer = null;
            }
            catch { }

            try
            {
                _serverUptimeStopwatch?.Stop();
                _serverUptimeStopwatch = null;
            }
            catch { }
        }

        /// <summary>
        /// Runs once a second on the UI thread while the timer exists. Uptime comes from the
        /// running flag, while CPU and memory come from a process lookup by name.
        /// </summary>
        private void MonitorTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // Uptime measured from the first tick while the server is running
                if (IsServerRunning)
                {
                    if (_serverStartTime == null)
                    {
                        _serverStartTime = DateTime.Now;
                    }
                    // Example: 3725 seconds since the first tick shows 01:02:05.
                    TimeSpan uptime = DateTime.Now - _serverStartTime.Value;
                    // Hours are counted in full, so 25 hours of uptime shows as 25:00:00.
                    UptimeDisplay = $"{(int)uptime.TotalHours:00}:{uptime:mm\\:ss}";
                }
                else
                {
                    _serverStartTime = null;
                    UptimeDisplay = "00:00:00";
                }

                // 1. Find the MTA Server process that StartServer launched (MTA Server.exe)
                var processes = Process.GetProcessesByName("MTA Server");
                // No process with that name means the server is not running, so CPU and memory
                // read as zero.
                if (processes.Length == 0)
                {
                    // ถ้า Server ยังไม่เปิด หรือปิดไปแล้ว ให้รีเซ็ตค่า CPU และ RAM กลับเป็น 0% และ 0 MB
                    CpuUsage = 0.0;
                    CpuUsageDisplay = "0%";
                    MemoryUsage = 0.0;
                    MemoryUsageDisplay = "0 MB";
                    return;
                }

                // When several processes share the name, the first in the returned array is
                // sampled, which may not be the one started here.
                var mtaProcess = processes[0];
                if (mtaProcess.HasExited)
                {
                    CpuUsage = 0.0;
                    CpuUsageDisplay = "0%";
                    MemoryUsage = 0.0;
                    MemoryUsageDisplay = "0 MB";
                    return;
                }

                // 2. อัปเดตสถานะ Process
                mtaProcess.Refresh();

                int currentPid = mtaProcess.Id;

                // ใช้เวลา Total Processor Time วัดการใช้ CPU ตรงๆ
                DateTime now = DateTime.Now;
                TimeSpan currentCpuTime = mtaProcess.TotalProcessorTime;

                double calculatedCpu = 0.0;

                // ถ้าวนนับรอบที่ 2 เป็นต้นไป และเป็น Process ตัวเดิมติดต่อกัน
                if (_monitorLastPid == currentPid && _lastCpuSnapshotTime != DateTime.MinValue)
                {
                    // หาค่าความต่างของเวลาจริงที่ผ่านไป (ในหน่วยมิลลิวินาที)
                    double totalMsPassed = (now - _lastCpuSnapshotTime).TotalMilliseconds;
                    // หาค่าความต่างของเวลาประมวลผลของ CPU ที่ MTA กินไป (ในหน่วยมิลลิวินาที)
                    double cpuMsConsumed = (currentCpuTime - _lastCpuTimeSnapshot).TotalMilliseconds;

                    if (totalMsPassed > 0)
                    {
                        // สูตร: (เวลา CPU ครอง / เวลาจริงผ่านไป) * 100% / จำนวนคอร์ CPU ของเครื่อง
                        calculatedCpu = (cpuMsConsumed / totalMsPassed) * 100.0 / Environment.ProcessorCount;
                    }
                }

                // อัปเดตค่าติดตาม Process ปัจจุบันลงตัวแปร
                _monitorLastPid = currentPid;
                // Saved for the next tick, so each reading covers the interval since the previous
                // tick, about one second.
                _lastCpuTimeSnapshot = currentCpuTime;
                _lastCpuSnapshotTime = now;

                // 3. วัดค่า RAM การใช้งาน (Working Set) แปลง จาก ไบต์ เป็น เมกะไบต์ (MB)
                long memoryBytes = mtaProcess.WorkingSet64;
                // Working set, truncated to whole MB. For example, 104857600 bytes shows as 100
                // MB.
                long memoryMb = memoryBytes / (1024 * 1024);

                // 4. จัดรูปแบบค่าใส่ตัวแปรแบบจำกัดวงสมบูรณ์ (0% - 100%)
                double finalCpu = Math.Round(Math.Max(0, Math.Min(100.0, calculatedCpu)), 1);
                string cpuString = $"{finalCpu}%";

                double finalMem = Math.Max(0, memoryMb);
                string memString = memoryMb > 0 ? $"{memoryMb} MB" : "0 MB";

                // 5. อัปเดตค่าเข้า Property ที่ XAML ผูกไว้ทันที
                this.CpuUsage = finalCpu;
                this.CpuUsageDisplay = cpuString;
                this.MemoryUsage = finalMem;
                this.MemoryUsageDisplay = memString;
            }
            catch (Exception)
            {
                // Any failure, such as the process exiting mid-sample, zeroes the readings for
                // this tick. The next tick tries again.
                this.CpuUsage = 0.0;
                this.CpuUsageDisplay = "0%";
                this.MemoryUsage = 0.0;
                this.MemoryUsageDisplay = "0 MB";
            }
        }

        /// <summary>
        /// Adds a timestamped launcher line with the 1000-line cap. Any exception, including a
        /// missing dispatcher, is swallowed.
        /// </summary>
        public void LogToConsole(string message)
        {
            try
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    var timestamp = $"[{DateTime.Now:HH:mm:ss}]";
                    var logMessage = $"{timestamp} [LAUNCHER]: {message}";
                    ConsoleLines.Add(logMessage);
                    if (ConsoleLines.Count > 1000)
                    {
                        ConsoleLines.RemoveAt(0);
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Contains no await, so it runs to completion synchronously. Clearing CommandText here
        /// leaves CommandInputText untouched.
        /// </summary>
        private async Task SendCommandAsync(string command)
        {
            // A blank command or a missing or exited process makes this a silent no-op.
            if (!string.IsNullOrWhiteSpace(command)
                && _serverProcess != null
                && !_serverProcess.HasExited)
            {
                try
                {
                    uint pid = (uint)_serverProcess.Id;

                    // ★ ส่งคำสั่งเข้า Console ของ Server โดยตรง
                    GarteRo.Helpers.MtaConsoleHelper.SendConsoleCommand(pid, command);

                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        LogLines.Add($"[COMMAND] > {command}");
                        CommandText = string.Empty;
                    });
                }
                catch (Exception ex)
                {
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        LogLines.Add($"[LAUNCHER ERROR] Failed to send command: {ex.Message}");
                    });
                }
            }
        }

        /// <summary>
        /// Delegates to StopServer, so it also runs the name sweep and config reload even when no
        /// server was started.
        /// </summary>
        public void ShutdownServerOnExit()
        {
            StopServer();
        }

        /// <summary>
        /// Removes the matching entry from the players list on the UI thread and logs it. No
        /// command is sent to the server process here.
        /// </summary>
        public void KickPlayer(int playerId)
        {
            var player = PlayersViewModel.Players.FirstOrDefault(p => p.Id == playerId);
            if (player != null)
            {
                try
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => PlayersViewModel.Players.Remove(player));
                }
                catch { }
                // This append happens on the caller's thread, outside the Invoke, and is not
                // capped.
                ConsoleLines.Add($"Kicked player {player.Name} (Id: {playerId})");
            }
        }

        /// <summary>
        /// Same flow as KickPlayer: only the list entry is removed and a log line added.
        /// </summary>
        public void BanPlayer(int playerId)
        {
            var player = PlayersViewModel.Players.FirstOrDefault(p => p.Id == playerId);
            if (player != null)
            {
                try
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => PlayersViewModel.Players.Remove(player));
                }
                catch { }
                ConsoleLines.Add($"Banned player {player.Name} (Id: {playerId})");
            }
        }

        /// <summary>
        /// Matching ignores case, so "Players" and "players" both select the players view. An
        /// unknown name still updates CurrentViewName and _activeTab but keeps the current view
        /// model.
        /// </summary>
        public void Navigate(string viewName)
        {
            if (string.IsNullOrEmpty(viewName))
                return;

            CurrentViewName = viewName;
            _activeTab = viewName;

            switch (viewName.ToLower())
            {
                case "console":
                    CurrentViewModel = this;
                    break;
                case "players":
                    CurrentViewModel = PlayersViewModel;
                    break;
                case "settings":
                    CurrentViewModel = SettingsViewModel;
                    break;
                case "acl":
                    CurrentViewModel = AclControlViewModel;
                    break;
                case "filemanager":
                    CurrentViewModel = FileManagerViewModel;
                    break;
                case "fileeditor":
                    CurrentViewModel = FileManagerViewModel.Editor;
                    break;
            }
        }
    }
}
