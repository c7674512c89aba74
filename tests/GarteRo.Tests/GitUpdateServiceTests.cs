using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using GarteRo.Services;
using Xunit;

namespace GarteRo.Tests
{
    public class GitUpdateServiceTests : IDisposable
    {
        private readonly string _root = Directory.CreateTempSubdirectory("gartero-git-").FullName;

        public void Dispose() => Directory.Delete(_root, recursive: true);

        private static string Git(string dir, params string[] args)
        {
            var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { "-c", "user.name=Test", "-c", "user.email=test@example.invalid" }) psi.ArgumentList.Add(arg);
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            using var git = Process.Start(psi)!;
            var errors = git.StandardError.ReadToEndAsync();
            string output = git.StandardOutput.ReadToEnd();
            git.WaitForExit();
            Assert.True(git.ExitCode == 0, errors.Result);
            return output.Trim();
        }

        [Fact]
        public async Task AFolderThatIsNoCheckoutIsLeftAlone()
        {
            File.WriteAllText(Path.Combine(_root, "App.csproj"), "");

            Assert.False(await GitUpdateService.TryUpdateAndRebuildAsync(_root));
        }

        [Fact]
        public async Task OnlyACloneBehindOriginIsPulledAndRestarted()
        {
            Git(_root, "init", "--bare", "origin.git");
            Git(_root, "clone", "origin.git", "seed");
            string seed = Path.Combine(_root, "seed");
            // An empty project file makes the started `dotnet run` fail at once.
            File.WriteAllText(Path.Combine(seed, "App.csproj"), "");
            Git(seed, "add", ".");
            Git(seed, "commit", "-m", "first");
            Git(seed, "push", "origin", "HEAD");
            Git(_root, "clone", "origin.git", "app");
            string app = Path.Combine(_root, "app");

            Assert.False(await GitUpdateService.TryUpdateAndRebuildAsync(app));

            File.WriteAllText(Path.Combine(seed, "change.txt"), "new");
            Git(seed, "add", ".");
            Git(seed, "commit", "-m", "second");
            Git(seed, "push", "origin", "HEAD");

            Assert.True(await GitUpdateService.TryUpdateAndRebuildAsync(app));
            Assert.Equal(Git(Path.Combine(_root, "origin.git"), "rev-parse", "HEAD"), Git(app, "rev-parse", "HEAD"));
        }
    }
}
