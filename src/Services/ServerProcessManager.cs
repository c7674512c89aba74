/*
 * Runs mta-server.exe from a chosen folder as a hidden child process with all three standard
 * streams redirected, forwarding each non-empty output or error line and the exit notice to
 * OnConsoleLogProduced subscribers. The _process field holds the one tracked process, and _sync
 * guards its reads and replacements. StopServerAsync writes shutdown to stdin, waits for exit up
 * to a timeout, then kills the process tree; Dispose runs that stop synchronously with a
 * two-second timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GarteRo.Services
{
    public class ServerProcessManager : IDisposable
    {
        private readonly object _sync = new object();
        private Process _process;
        public event Action<string> OnConsoleLogProduced;
        /// <summary>
        /// False before any start and after a stop has cleared the field.
        /// </summary>
        public bool IsRunning => _process != null && !_process.HasExited;

        public Task StartServerAsync(string targetPath, int serverPort, CancellationToken cancellationToken = default)
        {
            // A whitespace-only path is rejected the same way as a null or empty one.
            if (string.IsNullOrWhiteSpace(targetPath)) throw new ArgumentNullException(nameof(targetPath));
            string exe = Path.Combine(targetPath, "mta-server.exe");
            if (!File.Exists(exe)) throw new FileNotFoundException("mta-server.exe not found in target path", exe);

            lock (_sync)
            {
                // An exited process left in the field is released and replaced, so a restart after
                // a crash needs no stop call first.
                if (_process != null && !_process.HasExited) throw new InvalidOperationException("Server is already running.");
                _process?.Dispose();

                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = targetPath,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    Arguments = $"--port {serverPort}"
                };

                // EnableRaisingEvents must be set for the Exited event to fire at all.
                _process = new Process { StartInfo = psi, EnableRaisingEvents = true };
                // A null Data arrives when a stream ends and is dropped along with empty lines;
                // these handlers run on background threads, not the caller's.
                _process.OutputDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) OnConsoleLogProduced?.Invoke(e.Data); };
                _process.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) OnConsoleLogProduced?.Invoke(e.Data); };
                // Reads the exited process itself, not the field, which may already hold a newer one.
                _process.Exited += (s, e) => OnConsoleLogProduced?.Invoke($"Process exited with code {(s as Process)?.ExitCode}");

                try
                {
                    if (!_process.Start()) throw new InvalidOperationException("Failed to start mta-server process.");
                }
                catch
                {
                    // An unstarted process would make IsRunning and the next start throw.
                    _process.Dispose();
                    _process = null;
                    throw;
                }

                // Asynchronous reading may only begin after Start succeeds, and it keeps the
                // redirected pipes drained.
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            // All work is synchronous, so the returned task is already complete and failures
            // arrive as exceptions thrown before it is returned.
            return Task.CompletedTask;
        }

        public async Task StopServerAsync(int timeoutMs = 8000)
        {
            Process p;
            // The field is copied under the lock and the rest runs outside it, since an await
            // cannot sit inside a lock block.
            lock (_sync) p = _process;
            if (p == null) return;

            try
            {
                if (p.HasExited) return;

                // Graceful: 'shutdown' command to stdin
                try
                {
                    // Disposing the writer closes stdin once the command has been sent.
                    using (var sw = p.StandardInput)
                    {
                        if (sw != null && sw.BaseStream.CanWrite)
                        {
                            sw.WriteLine("shutdown");
                        }
                    }
                }
                catch { }

                // wait a short while for exit
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                p.Exited += (s, e) => tcs.TrySetResult(true);
                // Checking again after subscribing covers an exit that happened between the first
                // check and the subscription.
                if (p.HasExited) tcs.TrySetResult(true);

                var timeoutTask = Task.Delay(timeoutMs);
                var completed = await Task.WhenAny(tcs.Task, timeoutTask).ConfigureAwait(false);

                // With the default 8000 ms, a server still alive eight seconds after the command
                // is killed together with its child processes.
                if (completed == timeoutTask && !p.HasExited)
                {
                    // force kill
                    try { p.Kill(entireProcessTree: true); } catch { }
                }
            }
            finally
            {
                // Disposes the snapshot and clears the field only while it still holds it, so a
                // process started during the wait stays tracked.
                lock (_sync)
                {
                    try { p.Dispose(); } catch { }
                    if (_process == p) _process = null;
                }
            }
        }

        public void Dispose()
        {
            try
            {
                // Blocks the caller for up to two seconds, plus any time the kill takes.
                StopServerAsync(2000).GetAwaiter().GetResult();
            }
            catch
            {
            }
        }
    }
}
