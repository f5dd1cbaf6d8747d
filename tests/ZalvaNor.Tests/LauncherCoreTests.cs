/*
 * Two tests of the launcher core. The first runs the separate self-test executable from the output
 * folder and checks its exit code and the first and last lines of its standard output. The second
 * connects two BifrostWorld instances over loopback and drives LauncherConnector through a
 * handshake and a game start request. Listener callbacks push what they receive into
 * BlockingCollections, and the test thread takes from these with a 20 s timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using ZalvaNor.Belvora.Serialization;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Bifrost;
using ZalvaNor.LauncherCore.Networking;
using ZalvaNor.Math;
using ZalvaNor.Serialization;

namespace ZalvaNor.Tests
{
    /// <summary>
    /// The launcher core's own self-test program, and LauncherConnector between a master and a client world.
    /// </summary>
    [Collection("LauncherCore games")]
    public class LauncherCoreTests
    {
        /// <summary>
        /// The timeout is in milliseconds and is used by every TryTake wait in the connector test.
        /// </summary>
        private const int Timeout = 20000;

        [Fact]
        public async Task SelfTestProgramRunsToTheEnd()
        {
            // fixed loopback ports 11001/11002 and fixed waits for the connection (1 s + 3 s); its first waits
            // have no timeout, so on a busy machine it can hang: it is ended then and run once more
            string text = "";
            // There are at most two runs. A run that is killed after 30 s moves on to the next,
            // and a run that exits checks its results and returns.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory,
                    OperatingSystem.IsWindows() ? "ZalvaNor.LauncherCoreSelfTest.exe" : "ZalvaNor.LauncherCoreSelfTest"))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(startInfo))
                {
                    // Reading of standard output starts before the wait, so the child cannot stall
                    // on a full output pipe while the test waits for it to exit.
                    var output = process.StandardOutput.ReadToEndAsync();
                    bool exited = process.WaitForExit(30000);
                    if (!exited)
                        process.Kill();
                    // The output is awaited even after a kill, so the last output is available for
                    // the failure message.
                    text = await output;
                    if (!exited)
                        continue;
                    Assert.Equal(0, process.ExitCode);
                    Assert.StartsWith("Starting tests", text);
                    Assert.EndsWith("All tests done", text.TrimEnd());
                    return;
                }
            }
            // Only the last 3000 characters of the output go into the message.
            Assert.Fail("the self-test did not end: " + text.Substring(System.Math.Max(0, text.Length - 3000)));
        }

        [Fact]
        public void ClientHandshakeIsAnsweredWithItsIdAndAStartRequestArrivesWithItsValues()
        {
            var masterWorld = new BifrostWorld("master", LauncherConnector.LAUNCHER_BIFROST_VERSION);
            var clientWorld = new BifrostWorld("client", LauncherConnector.LAUNCHER_BIFROST_VERSION);
            try
            {
                var master = new LauncherConnector();
                var client = new LauncherConnector();
                // Both serializer managers get the Belvora serializers, and both connectors
                // register their RPCs, before the server starts or the client connects.
                BelvoraSerializer.HookupSerializers(masterWorld.SerializerManager);
                BelvoraSerializer.HookupSerializers(clientWorld.SerializerManager);
                master.RegisterRPCs(masterWorld.Network);
                client.RegisterRPCs(clientWorld.Network);
                var handshakes = new BlockingCollection<string>();
                var ids = new BlockingCollection<ushort>();
                var starts = new BlockingCollection<(GameType, ushort, bool, List<string>, Vector3)>();
                // The master answers each handshake itself with client id 5, which the client side
                // is then expected to report.
                master.StartHandshakeReceivedAction.Listener.RegisterMasterListener((sender, version, name) =>
                {
                    handshakes.Add(name);
                    master.SendHandshakeSuccessMessage(sender, 5);
                });
                client.HandshakeSuccessReceivedAction.Listener.RegisterMasterListener((sender, id) => ids.Add(id));
                client.GameStartRequestReceivedAction.Listener.RegisterMasterListener((sender, game, gmPort, teleport, settings, offset) =>
                    starts.Add((game, gmPort, teleport, settings, offset)));
                var connected = new BlockingCollection<BifrostClient>();
                masterWorld.Network.ClientConnectedAction.Listener.RegisterMasterListener(connected.Add);

                masterWorld.StartServer(BifrostTests.FreePort(), true);
                clientWorld.ConnectAsClient("127.0.0.1", masterWorld.Network.Server.LocalTcpPort, BifrostTests.FreePort(), false, true);
                // The master-side client object captured here is later the target of the start
                // request.
                Assert.True(connected.TryTake(out var clientOnMaster, Timeout));
                client.SendStartHandshake(new SerializableVersion(1, 1, 0), "PC-7");

                Assert.True(handshakes.TryTake(out var pcName, Timeout));
                Assert.Equal("PC-7", pcName);
                Assert.True(ids.TryTake(out var clientId, Timeout));
                Assert.Equal(5, clientId);

                master.SendStartGameRequest(clientOnMaster, GameType.Huxley2, 4000, true,
                    new List<string> { "Difficulty=2" }, new Vector3(1f, 0f, -2f));

                Assert.True(starts.TryTake(out var start, Timeout));
                // The three values are compared as one tuple, so a mismatch shows all three
                // together.
                Assert.Equal((GameType.Huxley2, (ushort)4000, true), (start.Item1, start.Item2, start.Item3));
                Assert.Equal(new[] { "Difficulty=2" }, start.Item4);
                Assert.Equal(new Vector3(1f, 0f, -2f), start.Item5);
            }
            finally
            {
                clientWorld.CloseWorld();
                masterWorld.CloseWorld();
            }
        }
    }
}
