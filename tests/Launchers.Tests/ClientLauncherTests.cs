/*
 * Runs the client launcher end to end against a master on loopback ports, with each test in its
 * own temporary folder holding CL and ML subfolders. Most tests use Connect, which returns only
 * after both sides report the handshake. They then drive the master's LauncherConnector and check
 * Heard lines, files under the client folder, or the game process's arguments. Zip builds the
 * archives the master's file server offers. StartGame installs the game and waits until it has
 * linked up with the launcher before returning the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;
using ZalvaNor.Belvora;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.User;
using ZalvaNor.Math;
using ZalvaNor.Serialization;

namespace Launchers.Tests
{
    /// <summary>
    /// The client launcher's jobs: the client side joined as ClientLauncherApp joins it, the
    /// master side ZalvaNor.LauncherCore's LauncherConnector and MasterLauncher's file server, on loopback with free ports.
    /// </summary>
    public class ClientLauncherTests : IDisposable
    {
        /// <summary>
        /// Sent in the master's handshake success and expected again after -id in the game's
        /// arguments.
        /// </summary>
        private const ushort ClientId = 7;
        private const GameType Game = StandInGame.Game;
        /// <summary>
        /// A new GUID per test instance, so tests never share folders.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ClientLauncherTests_" + Guid.NewGuid().ToString("N"));
        private readonly string _localPath;
        private readonly string _masterPath;

        public ClientLauncherTests()
        {
            // Ends in a slash because paths are built by concatenation, for example _localPath +
            // "Data/Games/Huxley1".
            _localPath = Path.Combine(_root, "CL") + "/";
            _masterPath = Path.Combine(_root, "ML") + "/";
            Directory.CreateDirectory(_localPath);
        }

        public void Dispose()
        {
            // Cleanup errors are swallowed, so a file still held open does not fail the test.
            try { Directory.Delete(_root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>Master on a free port and the client launcher connected to it, handshake done.</summary>
        private (MasterSide, ClientSide) Connect()
        {
            ushort port = FreePort.Get();
            MasterSide master = new MasterSide(port, ClientId, _masterPath);
            ClientSide client = new ClientSide(_localPath, port, master.HttpPort);
            AssertHandshake(master, client);
            return (master, client);
        }

        private static void AssertHandshake(MasterSide master, ClientSide client)
        {
            // The master must record version 1.1.0 from the client's ConnectionToMasterLauncher
            // together with the PC name.
            Assert.Equal($"handshake 1.1.0 {ClientSide.PcName}", master.Heard.Wait("handshake"));
            Assert.NotNull(client.Heard.Wait("handshake success"));
        }

        private static void WaitForCount(Heard heard, string prefix, int count)
        {
            // Polls the count for up to 20 s; on timeout the message lists every line heard, for
            // diagnosis.
            Assert.True(SpinWait.SpinUntil(() => heard.Count(prefix) >= count, 20000), $"{count} x {prefix}: {string.Join(" | ", heard.All())}");
        }

        private static void Zip(MasterSide master, string name, params (string Entry, string Text, bool Executable)[] files)
        {
            using ZipArchive zip = ZipFile.Open(Directory.CreateDirectory(master.PathFinder.LocalDownloadDirectory).FullName + name, ZipArchiveMode.Create);
            foreach ((string entry, string text, bool executable) in files)
            {
                ZipArchiveEntry zipEntry = zip.CreateEntry(entry);
                // The Unix mode sits in the upper 16 bits of a zip entry's external attributes;
                // the executable mode lets a script entry run after extraction.
                zipEntry.ExternalAttributes = (executable ? 0x1ED : 0x1A4) << 16; // rwxr-xr-x / rw-r--r--
                using StreamWriter writer = new StreamWriter(zipEntry.Open());
                writer.Write(text);
            }
        }

        /// <summary>Starts the stand-in game on the master's request and waits until it linked up.</summary>
        private (Process Process, string[] Args) StartGame(MasterSide master, ClientSide client, List<string> settings)
        {
            StandInGame.Install(client.PathFinder);
            // The 4000 in this request reappears as the port in the game's -c argument.
            master.Connector.SendStartGameRequest(master.Client, Game, 4000, true, settings, new Vector3(1.5f, 0f, -2f));
            Assert.NotNull(master.Heard.Wait($"starting {Game}"));
            // Waits until the game has linked to Ukiyo's server, so the process exists and
            // messages can reach it.
            Assert.NotNull(client.Heard.Wait("game HandshakeSuccess", 20000));
            return StandInGame.Find(client.PathFinder);
        }

        [Fact]
        public void ConnectsWithHandshakeAndReconnectsAfterMasterGoesAway()
        {
            ushort port = FreePort.Get();
            MasterSide master = new MasterSide(port, ClientId, _masterPath);
            using ClientSide client = new ClientSide(_localPath, port, master.HttpPort);
            try
            {
                AssertHandshake(master, client);

                // Disposing the master drops the connection and fires the client's disconnect
                // handler.
                master.Dispose();
                Assert.NotNull(client.Heard.Wait("master gone"));
                // Reuses the same port, so the client's new connector reaches the new master.
                master = new MasterSide(port, ClientId, _masterPath);
                Assert.NotNull(client.Heard.Wait("reconnected", 15000));
                Assert.Equal($"handshake 1.1.0 {ClientSide.PcName}", master.Heard.Wait("handshake", 15000));
            }
            finally
            {
                master.Dispose();
            }
        }

        [Fact]
        public void ReportsInstalledVersionOrInvalidWhenNotInstalled()
        {
            (MasterSide master, ClientSide client) = Connect();
            using (master)
            using (client)
            {
                // A Version.txt with a GameVersion line makes Huxley1 report 2.3.4; Huxley2 has no
                // folder and reports "invalid".
                Directory.CreateDirectory(_localPath + "Data/Games/Huxley1");
                File.WriteAllText(_localPath + "Data/Games/Huxley1/Version.txt", "Name: Huxley\nGameVersion: 2.3.4\n");

                master.Connector.SendGameVersionRequest(master.Client, GameType.Huxley1);
                master.Connector.SendGameVersionRequest(master.Client, GameType.Huxley2);

                Assert.Equal("version Huxley1 2.3.4", master.Heard.Wait("version Huxley1"));
                Assert.Equal("version Huxley2 invalid", master.Heard.Wait("version Huxley2"));
            }
        }

        [Fact]
        public void DownloadsAndInstallsOfferedGameReportingProgressEndAndVersion()
        {
            (MasterSide master, ClientSide client) = Connect();
            using (master)
            using (client)
            {
                // The 200000-byte entry gives the download something to report progress on.
                Zip(master, "Huxley1.zip", ("Version.txt", "GameVersion: 1.0.0\n", false), ("Huxley1_Data/level.dat", new string('x', 200000), false));
                Directory.CreateDirectory(_localPath + "Data/Games/Huxley1");
                // A leftover from an earlier install; it must be gone once the new one is
                // installed.
                File.WriteAllText(_localPath + "Data/Games/Huxley1/old.txt", "old installation");

                master.Connector.SendStartDownloadRequest(master.Client, GameType.Huxley1, new SerializableVersion(1, 0, 0));

                // The checks below expect progress, the finished message and the extracted files
                // to be in place once the version line has arrived.
                Assert.Equal("version Huxley1 1.0.0", master.Heard.Wait("version Huxley1"));
                Assert.True(master.Heard.Count("progress Huxley1") >= 1);
                Assert.Equal(1, master.Heard.Count("finished Huxley1"));
                Assert.True(File.Exists(_localPath + "Data/Games/Huxley1/Huxley1_Data/level.dat"));
                Assert.False(File.Exists(_localPath + "Data/Games/Huxley1/old.txt"));
                Assert.False(File.Exists(_localPath + "Data/Games/Huxley1/Huxley1.zip"));

                // the version it already has: finished and the version again, nothing downloaded
                File.WriteAllText(_localPath + "Data/Games/Huxley1/kept.txt", "kept");
                master.Connector.SendStartDownloadRequest(master.Client, GameType.Huxley1, new SerializableVersion(1, 0, 0));
                // Waits for a second version line rather than calling Wait, because Wait returns
                // the first match, which already exists.
                WaitForCount(master.Heard, "version Huxley1 1.0.0", 2);
                Assert.Equal(2, master.Heard.Count("finished Huxley1"));
                // kept.txt survives, showing that nothing was reinstalled.
                Assert.True(File.Exists(_localPath + "Data/Games/Huxley1/kept.txt"));
            }
        }

        [Fact]
        public void FailedDownloadIsReportedOnceAsFailed()
        {
            (MasterSide master, ClientSide client) = Connect();
            using (master)
            using (client)
            {
                // The master's download folder holds no Huxley2.zip, so this download fails.
                master.Connector.SendStartDownloadRequest(master.Client, GameType.Huxley2, new SerializableVersion(1, 0, 0));

                Assert.NotNull(master.Heard.Wait("failed Huxley2"));
                // A short pause gives a duplicate failure report time to arrive before counting.
                Thread.Sleep(300);
                Assert.Equal(1, master.Heard.Count("failed Huxley2"));
                Assert.Equal(0, master.Heard.Count("finished"));
            }
        }

        [Fact]
        public void ClientLauncherUpdateFetchesZipAndStartsUpdaterWithItsArguments()
        {
            (MasterSide master, ClientSide client) = Connect();
            using (master)
            using (client)
            {
                // Updater.exe in the zip only writes down the arguments it was started with
                Zip(master, "ClientLauncher.zip", ("Updater.exe", "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/updater-args.txt\"\n", true));

                // The master reports the update as finished and the download manager enters its
                // close-for-installation state; both lines are awaited below.
                master.Connector.SendClientLauncherUpdateRequest(master.Client);

                Assert.NotNull(master.Heard.Wait("clientlauncher finished"));
                Assert.NotNull(client.Heard.Wait("close for installation"));
                // Updater joins its arguments with spaces and splits on single quotes: 'installDir' 'exe'
                string[] parts = string.Join(" ", File.ReadAllLines(_localPath + "Software/ClientLauncher/updater-args.txt")).Split('\'');
                // Five parts: the text before the first quote, the install directory, the
                // separator, the exe path and the text after.
                Assert.Equal(5, parts.Length);
                Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, parts[1]);
                Assert.EndsWith(".exe", parts[3]);
                Assert.Equal(0, master.Heard.Count("installfailed"));
            }
        }

        [Fact]
        public void StartsAndStopsGameOnMastersRequest()
        {
            (MasterSide master, ClientSide client) = Connect();
            using (master)
            using (client)
            {
                (Process process, string[] args) = StartGame(master, client, new List<string> { "Difficulty=2" });

                // Indexes 2 and 3 hold the -c flag and the game server address with the requested
                // port 4000.
                Assert.Equal(new[] { "-c", "127.0.0.1:4000" }, args[2..4]);
                // From index 6 on: -id, the client id and -t.
                Assert.Equal(new[] { "-id", ClientId.ToString(), "-t" }, args[6..]);
                // args[5] names a file whose text includes the registered settings.
                Assert.Contains("Settings: Difficulty=2", File.ReadAllText(args[5]));

                master.Connector.SendStopGameRequest(master.Client, Game);

                Assert.NotNull(master.Heard.Wait($"stopped {Game}", 20000));
                Assert.True(process.WaitForExit(10000));
            }
        }

        [Fact]
        public void RestoresGameWithTheRestoreRequestsOwnSettings()
        {
            (MasterSide master, ClientSide client) = Connect();
            using (master)
            using (client)
            {
                StandInGame.Install(client.PathFinder);

                master.Connector.SendRestoreGameRequest(master.Client, Game, 4711, 4000, false, new List<string> { "Difficulty=5" }, Vector3.Zero);

                Assert.NotNull(master.Heard.Wait($"starting {Game}"));
                Assert.NotNull(client.Heard.Wait("game HandshakeSuccess", 20000));
                string[] args = StandInGame.Find(client.PathFinder).Args;
                // In a restore, -r and the user id 4711 sit at indexes 4 and 5, which pushes the
                // settings file to index 7.
                Assert.Equal(new[] { "-r", "4711" }, args[4..6]);
                Assert.Contains("Settings: Difficulty=5", File.ReadAllText(args[7]));
            }
        }

        [Fact]
        public void GameThatDiesIsReportedToMasterAsCrashed()
        {
            (MasterSide master, ClientSide client) = Connect();
            using (master)
            using (client)
            {
                Process process = StartGame(master, client, new List<string>()).Process;

                // Killing the process closes the game connection without a stop request, so
                // _isGameClosing is false and the client reports a crash.
                process.Kill();

                Assert.NotNull(master.Heard.Wait($"crashed {Game}"));
            }
        }

        [Fact]
        public void SessionFromMasterReachesTheRunningGame()
        {
            (MasterSide master, ClientSide client) = Connect();
            using (master)
            using (client)
            {
                StartGame(master, client, new List<string>());
                // Player 77 is added to the shared tracker, so the copied session contains that
                // player.
                PlayerInSession player = BelvoraTracker.Instance.CreateNewPlayer(77, "Player");
                BelvoraSession session = BelvoraTracker.Instance.CopySession();
                session.TeamName = "Team";
                ZalvaNor.Serialization.Serializer<BelvoraSession> serializer = master.World.SerializerManager.GetSerializer<BelvoraSession>();
                // The buffer is sized by the serializer first and then filled from offset 0.
                byte[] bytes = new byte[serializer.GetSerializedByteLengthWithNames(session)];
                serializer.SerializeValueWithNames(bytes, 0, session);

                master.Connector.SendSessionToClient(master.Client, bytes);

                Assert.NotNull(client.Heard.Wait("session Team"));
                // the stand-in game streams a score for each player of the session it gets
                Assert.True(SpinWait.SpinUntil(() => player.Scores.Count == 1, 20000));
                // The tracker is a shared static instance, so the session is cleared for the tests
                // that follow.
                BelvoraTracker.Instance.ClearSession();
            }
        }

        [Fact]
        public void MissingGameExeIsReportedToMasterAsError()
        {
            (MasterSide master, ClientSide client) = Connect();
            using (master)
            using (client)
            {
                // Huxmanji is never installed, so the master hears "starting" and then an error
                // from SendClientError about the missing exe.
                master.Connector.SendStartGameRequest(master.Client, GameType.Huxmanji, 4000, false, new List<string>(), Vector3.Zero);

                Assert.NotNull(master.Heard.Wait("starting Huxmanji"));
                Assert.Contains("Could not find exe to start", master.Heard.Wait("error"));
            }
        }
    }
}
