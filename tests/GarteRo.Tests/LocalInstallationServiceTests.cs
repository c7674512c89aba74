using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using GarteRo.Models;
using GarteRo.Services;
using Xunit;

namespace GarteRo.Tests
{
    public class LocalInstallationServiceTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("gartero-install-").FullName;

        public void Dispose() => Directory.Delete(_dir, recursive: true);

        /// <summary>
        /// Serves the given paths on 127.0.0.1 and answers 404 to any other; HEAD gets an empty 200.
        /// </summary>
        private sealed class ZipServer : IDisposable
        {
            private readonly HttpListener _listener = new();
            private readonly Dictionary<string, byte[]> _files;
            public string Url { get; }
            public ConcurrentQueue<string> Requests { get; } = new();

            public ZipServer(Dictionary<string, byte[]> files)
            {
                _files = files;
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = $"http://127.0.0.1:{port}/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                _ = Task.Run(ServeAsync);
            }

            private async Task ServeAsync()
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                    Requests.Enqueue($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}");
                    if (context.Request.HttpMethod == "GET" && _files.TryGetValue(context.Request.Url.AbsolutePath, out var body))
                    {
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body);
                    }
                    else if (context.Request.HttpMethod != "HEAD")
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }

            public void Dispose() => _listener.Close();
        }

        private sealed class ProgressLog : IProgress<(int percent, string message)>
        {
            public ConcurrentQueue<(int percent, string message)> Reports { get; } = new();
            public void Report((int percent, string message) value) => Reports.Enqueue(value);
        }

        private static byte[] Zip(string entryName, string content)
        {
            using var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
            {
                writer.Write(content);
            }
            return buffer.ToArray();
        }

        private static ServerInstallationConfig PointAt(ZipServer server, string installationPath)
        {
            Environment.SetEnvironmentVariable("GARTERO_CORE_SERVER_URL", server.Url + "core.zip");
            Environment.SetEnvironmentVariable("GARTERO_RESOURCES_URL", server.Url + "resources.zip");
            return new ServerInstallationConfig { InstallationPath = installationPath, SelectedBuildUrl = server.Url + "core.zip" };
        }

        [Fact]
        public async Task InstallsCoreResourcesAndConfiguration()
        {
            using var server = new ZipServer(new Dictionary<string, byte[]>
            {
                ["/core.zip"] = Zip("server/mta-server.exe", "core"),
                ["/resources.zip"] = Zip("admin/meta.xml", "<meta />"),
            });
            var config = PointAt(server, _dir);
            config.DownloadDefaultResources = true;
            config.ServerName = "Test Server";
            config.ServerPort = 22100;
            config.MaxPlayers = 10;
            config.HttpPort = 22101;
            var progress = new ProgressLog();

            await new LocalInstallationService().InstallAsync(config, progress, CancellationToken.None);

            Assert.Equal("core", File.ReadAllText(Path.Combine(_dir, "server", "mta-server.exe")));
            Assert.True(File.Exists(Path.Combine(_dir, "mods", "deathmatch", "resources", "admin", "meta.xml")));
            var conf = XDocument.Load(Path.Combine(_dir, "mods", "deathmatch", "mtaserver.conf")).Root!;
            Assert.Equal("Test Server", conf.Element("servername")!.Value);
            Assert.Equal("22100", conf.Element("serverport")!.Value);
            Assert.Equal("10", conf.Element("maxplayers")!.Value);
            Assert.Equal("22101", conf.Element("httpport")!.Value);
            var acl = XDocument.Load(Path.Combine(_dir, "mods", "deathmatch", "acl.xml")).Root!;
            Assert.Contains(acl.Elements("group"), g => (string?)g.Attribute("name") == "admins");
            Assert.Equal(100, progress.Reports.Last().percent);
        }

        [Fact]
        public async Task LeavesAnExistingInstallationAlone()
        {
            using var server = new ZipServer(new Dictionary<string, byte[]> { ["/core.zip"] = Zip("server/mta-server.exe", "core") });
            Directory.CreateDirectory(Path.Combine(_dir, "server"));
            File.WriteAllText(Path.Combine(_dir, "server", "mta-server.exe"), "old");
            string confPath = Path.Combine(_dir, "mods", "deathmatch", "mtaserver.conf");
            Directory.CreateDirectory(Path.GetDirectoryName(confPath)!);
            File.WriteAllText(confPath, "<config><servername>mine</servername></config>");
            var progress = new ProgressLog();

            await new LocalInstallationService().InstallAsync(PointAt(server, _dir), progress, CancellationToken.None);

            Assert.DoesNotContain(server.Requests, r => r.StartsWith("GET"));
            Assert.Equal("old", File.ReadAllText(Path.Combine(_dir, "server", "mta-server.exe")));
            Assert.Equal("<config><servername>mine</servername></config>", File.ReadAllText(confPath));
            Assert.Equal(100, progress.Reports.Last().percent);
        }

        [Fact]
        public async Task TheChosenBuildIsUsedWhileTheFallbackMirrorIsDown()
        {
            using var server = new ZipServer(new Dictionary<string, byte[]> { ["/core.zip"] = Zip("server/mta-server.exe", "core") });
            var config = PointAt(server, _dir);
            // Nothing listens on port 1, so the fallback mirror refuses every connection.
            Environment.SetEnvironmentVariable("GARTERO_CORE_SERVER_URL", "http://127.0.0.1:1/core.zip");

            await new LocalInstallationService().InstallAsync(config, new ProgressLog(), CancellationToken.None);

            Assert.Equal("core", File.ReadAllText(Path.Combine(_dir, "server", "mta-server.exe")));
        }

        [Fact]
        public async Task AMissingCorePackageFailsTheInstallation()
        {
            using var server = new ZipServer(new Dictionary<string, byte[]>());
            var progress = new ProgressLog();

            await Assert.ThrowsAsync<HttpRequestException>(
                () => new LocalInstallationService().InstallAsync(PointAt(server, _dir), progress, CancellationToken.None));

            Assert.StartsWith("Installation failed", progress.Reports.Last().message);
            Assert.False(File.Exists(Path.Combine(_dir, "mods", "deathmatch", "mtaserver.conf")));
        }
    }
}
