using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarteRo.Services;
using Xunit;

namespace GarteRo.Tests
{
    /// <summary>
    /// Runs against the stand-in server in stubs/mta-server.
    /// </summary>
    public class ServerProcessManagerTests
    {
        private static string StubFolder()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "stubs", "mta-server");
                if (Directory.Exists(candidate)) return candidate;
            }
            throw new DirectoryNotFoundException("stubs/mta-server");
        }

        private static async Task<bool> ArrivesAsync(ConcurrentQueue<string> lines, string expected)
        {
            for (int i = 0; i < 100 && !lines.Contains(expected); i++) await Task.Delay(100);
            return lines.Contains(expected);
        }

        [Fact]
        public async Task StartsPassesOutputOnAndStopsTheServer()
        {
            var lines = new ConcurrentQueue<string>();
            using var manager = new ServerProcessManager();
            manager.OnConsoleLogProduced += lines.Enqueue;

            await manager.StartServerAsync(StubFolder(), 22555);

            Assert.True(await ArrivesAsync(lines, "Server started on port 22555"));
            Assert.True(manager.IsRunning);
            await Assert.ThrowsAsync<InvalidOperationException>(() => manager.StartServerAsync(StubFolder(), 22556));

            await manager.StopServerAsync();

            Assert.True(await ArrivesAsync(lines, "Process exited with code 0"));
            Assert.False(manager.IsRunning);
        }

        [Fact]
        public async Task AFolderWithoutTheServerIsRefused()
        {
            using var manager = new ServerProcessManager();
            string empty = Directory.CreateTempSubdirectory("gartero-empty-").FullName;

            await Assert.ThrowsAsync<FileNotFoundException>(() => manager.StartServerAsync(empty, 22555));

            Directory.Delete(empty);
        }
    }
}
