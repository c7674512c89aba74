/*
 * Runs an external server executable as a hidden child process and mirrors its console in the
 * bindable ConsoleLines collection. StartServerAsync finds the executable under the roaming
 * application data folder and starts it with no redirected streams. It then starts a background
 * loop that polls Helpers.MtaConsoleHelper every 100 ms for new console text and adds each line
 * through the UI dispatcher. Typed commands, and the shutdown sent by StopServerAsync, go through
 * the same helper by process id. IsServerRunning is the shared state that gates the commands;
 * start, stop, the process Exited event and the error paths all set it. Dispose stops a running
 * server and releases the Process.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GarteRo.Commands;

namespace GarteRo.ViewModels
{
    /// <summary>
    /// ViewModel for MTA server console with real-time output streaming
    /// </summary>
    public class ConsoleViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Holds the running server from a successful start until stop, a failed start or the next
        /// start; the polling loop re-reads this field on every pass.
        /// </summary>
        private Process? _serverProcess;
        /// <summary>
        /// Backing field only; writes go through IsServerRunning so the commands' CanExecute is
        /// re-queried.
        /// </summary>
        private bool _isServerRunning;
        /// <summary>
        /// Set once by Dispose(bool), so a second Dispose or the finalizer does nothing further.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Lines from the background polling loop reach this collection through Dispatcher.Invoke,
        /// so it is only changed on the UI thread.
        /// </summary>
        public ObservableCollection<string> ConsoleLines { get; } = new();
        public ICommand StartServerCommand { get; }
        public ICommand StopServerCommand { get; }
        public ICommand SendCommandCommand { get; }
        public ICommand ClearConsoleCommand { get; }

        private string _serverDirectoryPath = string.Empty;
        public string ServerDirectoryPath
        {
            get => _serverDirectoryPath;
            set
            {
                _serverDirectoryPath = value;
                RaisePropertyChanged(nameof(ServerDirectoryPath));
            }
        }

        private string _statusText = "Server: Stopped";
        public string StatusText
        {
            get => _statusText;
            set
            {
                _statusText = value;
                RaisePropertyChanged(nameof(StatusText));
            }
        }

        private string _commandText = string.Empty;
        public string CommandText
        {
            get => _commandText;
            set
            {
                if (_commandText == value)
                    return;

                // New text can enable or disable SendCommandCommand, which needs non-blank text,
                // so its CanExecute is re-queried after the change notification.
                _commandText = value;
                RaisePropertyChanged(nameof(CommandText));
                (SendCommandCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public bool IsServerRunning
        {
            get => _isServerRunning;
            private set
            {
                if (_isServerRunning == value)
                    return;

                // All three commands depend on this flag, so all are refreshed together; the
                // equality check above keeps repeated writes from re-raising anything.
                _isServerRunning = value;
                RaisePropertyChanged(nameof(IsServerRunning));
                (StartServerCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (StopServerCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (SendCommandCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public ConsoleViewModel(string? serverDirectoryPath = null)
        {
            // A null path is stored as an empty string.
            _serverDirectoryPath = serverDirectoryPath ?? string.Empty;

            // Start is enabled only while stopped, Stop only while running, and Send only while
            // running with non-blank CommandText; Clear is always enabled.
            StartServerCommand = new RelayCommand(async () => await StartServerAsync(), () => !IsServerRunning);
            StopServerCommand = new RelayCommand(async () => await StopServerAsync(), () => IsServerRunning);
            SendCommandCommand = new RelayCommand(async () => await SendCommandAsync(), () => IsServerRunning && !string.IsNullOrWhiteSpace(CommandText));
            ClearConsoleCommand = new RelayCommand(ClearConsole);
        }

        public async Task StartServerAsync()
        {
            // Guards direct calls that bypass the command's CanExecute.
            if (IsServerRunning)
                return;

            try
            {
                StatusText = "Server: Starting...";
                ConsoleLines.Add("[SYS] Initializing server process...");

                // Find the server executable in the default location
                string serverPath;
                // The server is expected in a GarteRo\Server folder under the current user's
                // roaming application data folder.
                string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                // Try primary name first, then alternative
                serverPath = Path.Combine(baseDir, "GarteRo", "Server", "MTA Server.exe");
                // Falls back to a second executable name when the first is absent.
                if (!File.Exists(serverPath))
                {
                    serverPath = Path.Combine(baseDir, "GarteRo", "Server", "mta-server.exe");
                }

                // The exception carries the folder searched and the second candidate as its file
                // name; the catch below turns it into a status line.
                if (!File.Exists(serverPath))
                    throw new FileNotFoundException($"Server executable not found. Expected in: {Path.Combine(baseDir, "GarteRo", "Server")}", serverPath);

                // GetDirectoryName returns null only for a root path, in which case the expected
                // server folder is used as the working directory.
                string workingDir = Path.GetDirectoryName(serverPath) ?? Path.Combine(baseDir, "GarteRo", "Server");
                // A server that exited on its own is still held here; it is released before the
                // field is replaced.
                try { _serverProcess?.Dispose(); } catch { }
                // EnableRaisingEvents is required for Exited to fire; without redirection, output
                // is obtained from the process's console by the helper.
                _serverProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = serverPath,
                        WorkingDirectory = workingDir,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = false, // The console buffer is read natively instead of through pipes.
                        RedirectStandardError = false,
                        RedirectStandardInput = false
                    },
                    EnableRaisingEvents = true
                };

                // Exited is raised off the UI thread, so the state changes are marshalled to the
                // dispatcher; if Application.Current is null they are skipped.
                _serverProcess.Exited += (s, e) =>
                {
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        ConsoleLines.Add("[SYS] Server process exited.");
                        IsServerRunning = false;
                        StatusText = "Server: Stopped";
                    });
                };

                // A false return is turned into an exception so it takes the same error path as a
                // missing executable.
                if (!_serverProcess.Start())
                    throw new InvalidOperationException("Failed to start server process.");

                // Poll the server console in the background
                int lastRow = 0;
                // lastRow is captured by the loop and passed by reference, so each poll can
                // continue from the position the previous one reached; read errors are swallowed
                // so one failed poll does not end the loop.
                _ = Task.Run(async () =>
                {
                    // The loop ends once the field is cleared by stop or a failed start, or once
                    // the process has exited.
                    while (_serverProcess != null && !_serverProcess.HasExited)
                    {
                        try
                        {
                            string output = Helpers.MtaConsoleHelper.ReadNewConsoleLines((uint)_serverProcess.Id, ref lastRow);
                            if (!string.IsNullOrEmpty(output))
                            {
                                // Blank lines are dropped; for example "a", NewLine, NewLine, "b"
                                // yields just "a" and "b".
                                string[] lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var line in lines)
                                {
                                    // Each line is added with a blocking Invoke, so lines appear
                                    // in the order they were read.
                                    Application.Current?.Dispatcher.Invoke(() =>
                                    {
                                        ConsoleLines.Add(line);
                                    });
                                }
                            }
                        }
                        catch { }
                        await Task.Delay(100);
                    }
                });

                IsServerRunning = true;
                StatusText = "Server: Running";
                // After this the method waits on a worker thread until the server exits, so the
                // task it returns completes only when the server stops.
                ConsoleLines.Add("[SYS] Server started successfully (console scraping active).");

                // Wait for the process to exit in the background
                await Task.Run(() => _serverProcess.WaitForExit());
            }
            catch (Exception ex)
            {
                // Any start failure resets the running state and releases and clears the process,
                // so Start becomes available again.
                StatusText = $"Server: Error - {ex.Message}";
                ConsoleLines.Add($"[ERROR] Failed to start server: {ex.Message}");
                IsServerRunning = false;
                try { _serverProcess?.Dispose(); } catch { }
                _serverProcess = null;
            }
        }



        public async Task StopServerAsync()
        {
            // Nothing to stop when no server is running or no process is held.
            if (!IsServerRunning || _serverProcess == null)
                return;

            try
            {
                StatusText = "Server: Stopping...";
                ConsoleLines.Add("[SYS] Sending shutdown signal...");

                // Send the shutdown command natively to the server console
                try
                {
                    // Shutdown is requested through the same console helper used for typed
                    // commands; a failure is only logged and the timed wait below still runs.
                    Helpers.MtaConsoleHelper.SendConsoleCommand((uint)_serverProcess.Id, "shutdown");
                    ConsoleLines.Add("[SYS] Sent native shutdown command.");
                }
                catch (Exception ex)
                {
                    ConsoleLines.Add($"[WARNING] Failed to send shutdown command: {ex.Message}");
                }

                // Wait for the server process to exit naturally; the waits run off the UI thread so
                // the window stays responsive.
                if (!await Task.Run(() => _serverProcess.WaitForExit(5000)))
                {
                    // Reached when the process is still alive 5 seconds after the shutdown
                    // request; the whole process tree is killed, then up to 2 more seconds are
                    // allowed for it to exit.
                    ConsoleLines.Add("[SYS] Graceful shutdown timeout. Forcing process termination...");
                    try
                    {
                        _serverProcess.Kill(entireProcessTree: true);
                        await Task.Run(() => _serverProcess.WaitForExit(2000));
                    }
                    catch (Exception ex)
                    {
                        ConsoleLines.Add($"[ERROR] Force kill failed: {ex.Message}");
                    }
                }

                // Reached whether the server exited on its own or the kill succeeded or failed;
                // the Exited handler may already have set the same state.
                IsServerRunning = false;
                StatusText = "Server: Stopped";
                ConsoleLines.Add("[SYS] Server stopped.");
                try { _serverProcess?.Dispose(); } catch { }
                _serverProcess = null;
            }
            catch (Exception ex)
            {
                // Any other failure still clears the running flag so Start is enabled again.
                StatusText = $"Server: Error - {ex.Message}";
                ConsoleLines.Add($"[ERROR] Failed to stop server: {ex.Message}");
                IsServerRunning = false;
            }
        }

        private async Task SendCommandAsync()
        {
            // Repeats the command's CanExecute conditions for callers that invoke this directly.
            if (!IsServerRunning || _serverProcess == null || string.IsNullOrWhiteSpace(CommandText))
                return;

            try
            {
                // The command is echoed to the console before it is sent.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    ConsoleLines.Add($"[CMD] > {CommandText}");
                });

                // The id and text are copied to locals before the worker thread runs, so later
                // edits to CommandText do not change what is sent.
                uint processId = (uint)_serverProcess.Id;
                string command = CommandText;
                await Task.Run(() => Helpers.MtaConsoleHelper.SendConsoleCommand(processId, command));
                // Cleared only after a successful send; on failure the text stays for a retry.
                CommandText = string.Empty;
            }
            catch (Exception ex)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    ConsoleLines.Add($"[ERROR] Failed to send command: {ex.Message}");
                });
            }
        }

        private void ClearConsole()
        {
            // Leaves a single marker line so the console is never blank after clearing.
            ConsoleLines.Clear();
            ConsoleLines.Add("[SYS] Console cleared.");
        }

        public void Dispose()
        {
            // The finalizer has no work left once managed cleanup has run.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false, as from the finalizer, no managed objects are touched and only the
        /// flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                // Stop server if running
                if (IsServerRunning && _serverProcess != null)
                {
                    try
                    {
                        // Blocks the caller for at most 5 seconds waiting on the stop sequence;
                        // any exception from it is ignored.
                        StopServerAsync().Wait(5000);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                // Clean up process resources
                if (_serverProcess != null)
                {
                    // Releases the Process whether or not the stop above completed.
                    try
                    {
                        _serverProcess?.Dispose();
                    }
                    catch
                    {
                        // ignore
                    }
                    _serverProcess = null;
                }
            }

            _disposed = true;
        }

        /// <summary>
        /// Only marks the instance disposed; managed cleanup needs an explicit Dispose.
        /// </summary>
        ~ConsoleViewModel()
        {
            Dispose(disposing: false);
        }
    }
}
