/*
 * Runs the launcher's startup sequence and reports each stage through the StatusText and
 * ProgressValue bindings. It fetches a JSON configuration, may download and start a newer launcher
 * build and then exit, and checks the per-user server folder against the remote version and a list
 * of critical files. When something is missing it downloads and extracts a server archive. A
 * failed fetch or parse leaves the configuration null, and the same steps then run offline with
 * the built-in file list. InitializeLauncherAsync is the only entry point; it ends by exiting the
 * process, by returning with an error status, or by opening the dashboard and raising
 * ReadyToLaunch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Reflection;
using GarteRo.Views;

namespace GarteRo.ViewModels
{
    public class UpdaterViewModel : ViewModelBase
    {
        // Raised when the updater flow completes successfully and the UI
        // should be switched to the launcher dashboard.
        public event EventHandler ReadyToLaunch;
        // Display version shown visibly in MainDashboardWindow
        private string _displayVersion = string.Empty;
        public string DisplayVersion
        {
            get => _displayVersion;
            // Null is stored as an empty string, and the equality check runs before that, so
            // assigning null while the value is already empty still raises a notification.
            set { if (_displayVersion == value) return; _displayVersion = value ?? string.Empty; RaisePropertyChanged(nameof(DisplayVersion)); }
        }

        /// <summary>
        /// One client is shared by every instance and request, with a five-minute timeout; when the
        /// config fetch times out, the TaskCanceledException is caught and the flow goes offline.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        private const string RemoteConfigUrl = "https://cdn.launcher.example/servers.json";

        /// <summary>
        /// Stays null when the parameterless constructor is used.
        /// </summary>
        private readonly UpdaterWindow _owner;

        public UpdaterViewModel()
        {
            // Initial UI state while sequence boots
            StatusText = "Waiting to initialize...";
            // The field already starts at 0 and the setter ignores changes under 0.01, so this
            // assignment raises no notification.
            ProgressValue = 0;

            // Start with an empty display version
            DisplayVersion = string.Empty;
        }

        public UpdaterViewModel(UpdaterWindow owner) : this()
        {
            _owner = owner;
        }

        #region Models
        /// <summary>
        /// Matches the remote JSON case-insensitively, and any property the JSON omits keeps its
        /// empty default. CriticalFiles is an empty list unless the JSON explicitly sets it to
        /// null.
        /// </summary>
        public class RemoteConfig
        {
            public string LauncherVersion { get; set; } = string.Empty;
            public string LauncherDownloadUrl { get; set; } = string.Empty;
            public string ServerFilesVersion { get; set; } = string.Empty;
            public string ServerPackUrl { get; set; } = string.Empty;
            public List<string> CriticalFiles { get; set; } = new List<string>();
            // Version string shown visibly in MainDashboardWindow
            public string DisplayVersionText { get; set; } = string.Empty;
        }
        #endregion

        #region Bindings
        private string _statusText = "Starting...";

        public string StatusText
        {
            get => _statusText;
            set
            {
                if (_statusText == value) return;
                _statusText = value ?? string.Empty;
                RaisePropertyChanged(nameof(StatusText));
            }
        }

        private double _progressValue;
        public double ProgressValue
        {
            get => _progressValue;
            set
            {
                // Changes smaller than 0.01 are dropped to cut notifications during the download
                // loop. For example, moving from 50.004 to 50.01 raises nothing and the stored
                // value stays 50.004.
                if (Math.Abs(_progressValue - value) < 0.01) return;
                _progressValue = value;
                RaisePropertyChanged(nameof(ProgressValue));
            }
        }
        #endregion

        // Check Internet & Fetch Remote Config + Auto-Update Launcher
        public async Task InitializeLauncherAsync()
        {
            StatusText = "Checking for updates...";
            ProgressValue = 5;

            // Stays null on any fetch or parse failure, and every later read uses null-conditional
            // access so the offline path runs the same steps.
            RemoteConfig? config = null;
            try
            {
                try
                {
                    // With ConfigureAwait(false), the rest of the method may continue off the UI
                    // thread. Window work is therefore pushed through the dispatcher later, not
                    // done directly.
                    using var resp = await _httpClient.GetAsync(RemoteConfigUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode)
                    {
                        string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        try
                        {
                            // Returns null when the body is the literal null, which leads to the
                            // branch below; invalid JSON throws JsonException instead.
                            config = JsonSerializer.Deserialize<RemoteConfig>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                            if (config == null)
                            {
                                StatusText = "Malformed configuration. Working in offline mode...";
                                ProgressValue = 10;
                                // The pause keeps the offline message visible before the next step
                                // overwrites it.
                                await Task.Delay(700).ConfigureAwait(false);
                            }
                        }
                        catch (JsonException)
                        {
                            StatusText = "Malformed configuration. Working in offline mode...";
                            ProgressValue = 10;
                            await Task.Delay(700).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        StatusText = "Server unreachable. Working in offline mode...";
                        ProgressValue = 10;
                        await Task.Delay(700).ConfigureAwait(false);
                    }
                }
                catch (HttpRequestException)
                {
                    StatusText = "Server unreachable. Working in offline mode...";
                    ProgressValue = 10;
                    await Task.Delay(700).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    StatusText = "Server unreachable (timeout). Working in offline mode...";
                    ProgressValue = 10;
                    await Task.Delay(700).ConfigureAwait(false);
                }

                // Save the version for the dashboard
                DisplayVersion = config?.DisplayVersionText ?? string.Empty;

                // Attempt to update the Launcher (self-update) if version provided and different
                if (!string.IsNullOrWhiteSpace(config?.LauncherVersion))
                {
                    try
                    {
                        var remoteVer = config.LauncherVersion;
                        var local = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(remoteVer) && Version.TryParse(remoteVer, out var rv) && Version.TryParse(local, out var lv))
                        {
                            if (rv > lv)
                            {
                                StatusText = "App update available. Downloading...";
                                ProgressValue = 2;

                                // A new GUID in the name gives each download its own temp file.
                                string tmpUpdate = Path.Combine(Path.GetTempPath(), $"launcher_update_{Guid.NewGuid()}.exe");
                                try
                                {
                                    using var resp = await _httpClient.GetAsync(config.LauncherDownloadUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                                    resp.EnsureSuccessStatusCode();
                                    // When the response has no length, -1 turns off the percentage
                                    // updates in the loop and the bar keeps its last value.
                                    long total = resp.Content.Headers.ContentLength ?? -1L;
                                    using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                    using (var dst = new FileStream(tmpUpdate, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                                    {
                                        var buffer = new byte[81920];
                                        long readTotal = 0;
                                        int read;
                                        while ((read = await src.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                                        {
                                            await dst.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                                            readTotal += read;
                                            if (total > 0)
                                            {
                                                // Maps the downloaded fraction onto 5 to 95; for
                                                // example, 40 MB of 80 MB gives 5 + 0.5 × 90 = 50.
                                                ProgressValue = 5 + (readTotal / (double)total) * 90;
                                            }
                                        }
                                    }

                                    StatusText = "Update downloaded. Starting it...";
                                    ProgressValue = 100;
                                    // The downloaded update takes over and this launcher exits, as
                                    // after a git self-update; a restart of this one would not apply it.
                                    Process.Start(new ProcessStartInfo(tmpUpdate) { UseShellExecute = true })?.Dispose();
                                    // Exit ends the process at once, so no dashboard opens and the
                                    // return is not reached.
                                    Environment.Exit(0);
                                    return;
                                }
                                catch (Exception ex)
                                {
                                    // Download failed; continue with normal flow
                                    StatusText = "Failed to download launcher update. Continuing...";
                                    // Reached when downloading, writing or starting the update
                                    // throws; the flow then moves on to the server check.
                                    ProgressValue = 15;
                                    await Task.Delay(800).ConfigureAwait(false);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // ignore parse errors
                    }
                }

                // Check Local Server Files
                StatusText = "Checking core server files...";
                ProgressValue = 20;

                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Every server path below hangs off this per-user root. The mods subfolder is a
                // second place where a critical file may be found.
                string serverRoot = Path.Combine(appData, "GarteRo", "Server");
                string mods = Path.Combine(serverRoot, "mods", "deathmatch");
                var versionFile = Path.Combine(serverRoot, "version.txt");
                var serverExe = Path.Combine(serverRoot, "MTA Server.exe");

                // Quick check: if local server exe exists AND version file matches the remote DisplayVersionText, skip to dashboard
                try
                {
                    // The quick path needs the executable under its spaced name, the version file
                    // and a remote version. An offline run, where config is null, always falls
                    // through to the full check.
                    if (File.Exists(serverExe) && File.Exists(versionFile))
                    {
                        if (!string.IsNullOrWhiteSpace(config?.DisplayVersionText))
                        {
                            var localVer = File.ReadAllText(versionFile).Trim();
                            // Only the local text is trimmed and the comparison is exact, so "1.4
                            // " on disk matches "1.4" remotely, but "1.4" and "1.4.0" do not
                            // match.
                            if (string.Equals(localVer, config.DisplayVersionText ?? string.Empty, StringComparison.Ordinal))
                            {
                                StatusText = "Server is up to date!";
                                ProgressValue = 100;
                                // Invoke blocks until the dashboard is built on the UI thread, so
                                // ReadyToLaunch fires after the updater windows have closed.
                                // Exceptions thrown by its handlers are swallowed.
                                Application.Current?.Dispatcher.Invoke(ShowDashboard);
                                try { ReadyToLaunch?.Invoke(this, EventArgs.Empty); } catch { }
                                return;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // If any check fails, continue with normal verification flow
                }

                // Define critical components with fallbacks in case remote config omits them
                var criticalList = (config?.CriticalFiles != null && config.CriticalFiles.Count > 0)
                    ? config.CriticalFiles
                    : new List<string> { "mtaserver.conf", "MTA Server.exe", "mta-server.exe", "libmysql.dll" };
                // The server executable goes by either of these names, so one of them is enough.
                var exeNames = new[] { "MTA Server.exe", "mta-server.exe" };

                // Reaching this point with a remote version means the quick check above found the
                // executable or version file missing, or another version, so the pack is installed
                // even when every critical file is present.
                bool needsInstall = !string.IsNullOrWhiteSpace(config?.DisplayVersionText) && !string.IsNullOrWhiteSpace(config?.ServerPackUrl);
                int idx = 0;
                foreach (var componentDisplayName in criticalList)
                {
                    idx++;
                    string modsPath = Path.Combine(mods, componentDisplayName);
                    string serverPath = Path.Combine(serverRoot, componentDisplayName);

                    // A file counts as present in either the mods folder or the server root, and
                    // for the executable names any one of them in the root is enough. With only
                    // mta-server.exe installed, the entry "MTA Server.exe" does not set
                    // needsInstall.
                    if (!File.Exists(modsPath) && !File.Exists(serverPath)
                        && !(exeNames.Contains(componentDisplayName) && exeNames.Any(name => File.Exists(Path.Combine(serverRoot, name)))))
                    {
                        needsInstall = true;
                    }

                    double pctStart = 20;
                    double pctEnd = 60;
                    // Spreads 20 to 60 evenly over the list, with a 200 ms pause per entry; the
                    // four default entries give 30, 40, 50 and 60.
                    ProgressValue = pctStart + ((pctEnd - pctStart) / Math.Max(1, criticalList.Count)) * idx;
                    await Task.Delay(200).ConfigureAwait(false);
                }

                if (needsInstall)
                {
                    // Download and Install missing components from the remote pack
                    string packUrl = string.IsNullOrWhiteSpace(config?.ServerPackUrl) ? null : config.ServerPackUrl;
                    // Happens only when a critical file is missing and no pack URL is known, such
                    // as offline with an incomplete folder. The method then returns without
                    // opening the dashboard or raising ReadyToLaunch.
                    if (packUrl == null)
                    {
                        StatusText = "No server package configured. Cannot install components.";
                        ProgressValue = 0;
                        return;
                    }

                    StatusText = "Preparing server folder...";
                    // The bar restarts low for the install phase and jumps to 100 after
                    // extraction, since the archive copy reports no progress.
                    ProgressValue = 5;

                    // Make sure the target server folder exists
                    string effectiveInstallRoot = Path.GetFullPath(serverRoot);
                    // CreateDirectory also creates any missing parent folders.
                    if (!Directory.Exists(effectiveInstallRoot)) Directory.CreateDirectory(effectiveInstallRoot);

                    // Download archive to Temp then extract into effectiveInstallRoot
                    string tempZipPath = Path.Combine(Path.GetTempPath(), "mta_server_temp.zip");
                    // The temp name is fixed and shared between runs, so a leftover from an
                    // earlier run is removed first. A failed delete is ignored, because
                    // FileMode.Create below truncates the file anyway.
                    try { if (File.Exists(tempZipPath)) File.Delete(tempZipPath); } catch { /* ignore */ }

                    try
                    {
                        // EnsureSuccessStatusCode throws HttpRequestException on a non-success
                        // status, and the outer catch turns that into "Download failed: …".
                        using (var resp = (await _httpClient.GetAsync(packUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false)).EnsureSuccessStatusCode())
                        using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var dst = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await src.CopyToAsync(dst).ConfigureAwait(false);
                            await dst.FlushAsync().ConfigureAwait(false);
                        }

                        // The streams were disposed at the end of the block above, so the archive
                        // is fully written and closed before ZipFile opens it.
                        await Task.Delay(500).ConfigureAwait(false);

                        // Extract
                        try
                        {
                            StatusText = "Extracting server components...";
                            // Existing files with the same names are replaced and files not in the
                            // archive are kept. Entries land relative to the server root, so the
                            // checks above find them only if the archive holds the files at its
                            // top level.
                            System.IO.Compression.ZipFile.ExtractToDirectory(tempZipPath, effectiveInstallRoot, overwriteFiles: true);
                            ProgressValue = 100;
                            StatusText = "Installation complete.";
                            // After successful install, write version file
                            try
                            {
                                var verWritePath = Path.Combine(effectiveInstallRoot, "version.txt");
                                if (!string.IsNullOrWhiteSpace(config?.DisplayVersionText))
                                {
                                    // The quick check compares this file on the next start, so if
                                    // the write fails the next start runs the full check and
                                    // install again.
                                    File.WriteAllText(verWritePath, config.DisplayVersionText ?? string.Empty);
                                }
                            }
                            catch (Exception)
                            {
                                // Non-fatal
                            }
                            try { if (File.Exists(tempZipPath)) File.Delete(tempZipPath); } catch { }
                        }
                        catch (Exception exEx)
                        {
                            // Returns without opening the dashboard, and ProgressValue keeps its
                            // current value.
                            StatusText = "Extraction failed: " + exEx.Message;
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        StatusText = "Download failed: " + ex.Message;
                        ProgressValue = 0;
                        return;
                    }
                }

                // Ready
                StatusText = "Finalizing...";
                // Reached after a successful install or when nothing was missing.
                ProgressValue = 95;
                await Task.Delay(500).ConfigureAwait(false);

                ProgressValue = 100;
                StatusText = "Ready!";
                await Task.Delay(600).ConfigureAwait(false);

                // Switch to dashboard: create main window, set its DataContext and close updater windows
                Application.Current?.Dispatcher.Invoke(ShowDashboard);
                // Same order as the quick path: the dashboard opens first, then ReadyToLaunch
                // fires.
                try { ReadyToLaunch?.Invoke(this, EventArgs.Empty); } catch { }
            }
            catch (Exception ex)
            {
                // Catches anything not handled above, such as an I/O error while creating the
                // server folder. The updater window stays open showing the message.
                StatusText = "Updater failed: " + (ex?.Message ?? string.Empty);
                ProgressValue = 0;
            }
        }

        // Kept for compatibility; actual download/extract is performed inline above.
        private async Task<bool> DownloadServerComponentsAsync(string serverRoot)
        {
            await Task.CompletedTask;
            return false;
        }

        /// <summary>
        /// Runs on the UI thread through Dispatcher.Invoke. It builds the dashboard with a view
        /// model created from null and copies DisplayVersion into it. It then shows the dashboard
        /// as the main window before closing the updaters, so under the default
        /// shutdown-on-last-window rule the application keeps running. Any exception is swallowed,
        /// and the updater then stays open with its last status.
        /// </summary>
        private void ShowDashboard()
        {
            try
            {
                var main = new MainDashboardWindow();
                var mainVm = new MainDashboardViewModel(null);
                main.DataContext = mainVm;
                if (mainVm != null) mainVm.DisplayVersion = DisplayVersion ?? string.Empty;

                Application.Current.MainWindow = main;
                main.Show();

                // Copied to a list first, because closing a window changes Application.Windows
                // while it is being iterated.
                var updaters = Application.Current?.Windows?.OfType<UpdaterWindow>()?.ToList() ?? new List<UpdaterWindow>();
                foreach (var w in updaters)
                {
                    try { w.Close(); } catch { }
                }
            }
            catch (Exception)
            {
                // ignore UI shutdown exceptions
            }
        }
    }
}
