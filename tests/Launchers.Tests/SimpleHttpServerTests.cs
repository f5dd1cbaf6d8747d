/*
 * Runs the master launcher's file server on a free loopback port over a temporary download folder
 * and fetches files through the URLs PathFinder builds for client PCs. A stored game zip of random
 * bytes must come back byte for byte, and the URL of a game with no zip must answer 404. Dispose
 * removes the folder afterwards.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using LauncherApp.Logic;
using Xunit;
using ZalvaNor.Belvora.Session;
using ZalvaNor.YggBifrost.Networking;

namespace Launchers.Tests
{
    /// <summary>
    /// The master launcher's file server (MasterLauncher.SetUpFileServer): the game PCs fetch
    /// http://&lt;master&gt;:&lt;port&gt;/ZalvaNor/Downloads/&lt;file&gt; from ZippedGames/ZalvaNor/Downloads/, on loopback.
    /// </summary>
    public class SimpleHttpServerTests : IDisposable
    {
        private readonly string _localPath = Path.Combine(Path.GetTempPath(), "SimpleHttpServerTests_" + Guid.NewGuid().ToString("N")) + "/";

        public void Dispose()
        {
            // Deletion errors are swallowed so a leftover temporary folder never fails the test.
            try { Directory.Delete(_localPath, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        [Fact]
        public void ServesAGameZipAtTheUrlTheClientsAskFor()
        {
            // Binding port 0 lets the OS choose a free port, which is read and then released for
            // the server to take.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            PathFinder pathFinder = new PathFinder(port, _localPath);
            Directory.CreateDirectory(pathFinder.LocalDownloadDirectory);
            byte[] zip = new byte[300000];
            // A fixed seed gives the same bytes on every run, so a mismatch repeats.
            new Random(1).NextBytes(zip);
            File.WriteAllBytes(pathFinder.LocalDownloadDirectory + pathFinder.GetDownloadFileName(GameType.Huxley1), zip);

            SimpleHttpServer server = new SimpleHttpServer(pathFinder.LocalDownloadDirectoryPrefix, port,
                "http://*:" + port + "/ZalvaNor/Downloads/", pathFinder);
            try
            {
                using HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                Assert.Equal(zip, http.GetByteArrayAsync(pathFinder.GetDownloadUrl(GameType.Huxley1, "127.0.0.1")).Result);

                HttpResponseMessage missing = http.GetAsync(pathFinder.GetDownloadUrl(GameType.Huxley2, "127.0.0.1")).Result;
                Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion throws.
                server.Stop();
            }
        }
    }
}
