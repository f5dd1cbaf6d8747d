using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LauncherApp.Logic;
using MasterLauncher.Logic;
using MasterLauncher.Logic.Plotting;
using PuppeteerSharp;
using Xunit;
using ZalvaNor.Belvora.GameEvents;
using ZalvaNor.Belvora.Serialization;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.User;
using ZalvaNor.LauncherCore.Logic;
using ZalvaNor.Serialization;
using ZalvaNor.YggBifrost.Networking;

namespace Launchers.Tests
{
    /// <summary>
    /// The master launcher's jobs, run through its classes below the windows, joined as
    /// MasterLauncherApp joins them (its static getters build GameHandler, GameInstaller, ... from
    /// one PathFinder and one SerializerManager with the Belvora serializers hooked up).
    ///
    /// WPF can't load here (it is not on this machine, and the Windows runtime pack's assemblies are
    /// precompiled Windows images this runtime refuses), and a method that names a WPF type fails as a whole
    /// when it is compiled. That includes every method naming MasterLauncherApp (an Application) or
    /// a view. These jobs stop at such a method and are followed through the code instead:
    /// - backend connect, mail/password login, licence refused, staying on the login screen:
    ///   StartView/LoginView (views); WebDownloadManager.GetUrls reads MasterLauncherApp.
    /// - client PCs: ClientLauncherConnectionManager.HandleStartHandshakeMessage checks the launcher
    ///   version against MasterLauncherApp.ExpectedClientLauncherVersion, ComputerManager's
    ///   HandleAllGameInfosForPcPresent sends the UTC time through MasterLauncherApp.LauncherBifrost,
    ///   and the wrong-version update runs MasterLauncher.StartClientLauncherUpdate and
    ///   ClientLauncherUploader, whose constructor hooks MasterLauncherApp.LauncherWindow.Tick. The
    ///   client side of these talks (ClientLauncher with ZalvaNor.LauncherCore's LauncherConnector, the file server's game zip
    ///   and ClientLauncher.zip) is run in ClientLauncherTests and SimpleHttpServerTests.
    /// - download from the backend's URL, pause/resume/cancel: WebDownloadManager.GetUrls and
    ///   HandleUrlAndVersionResponse read MasterLauncherApp; pushing to one/all PCs is
    ///   ClientLauncherUploader (above) and GameBanner (view).
    /// - play areas: PlayArea's constructor sets TempPlayAreaName, which names its PlayAreaControlRow
    ///   (a UserControl); loading/migrating PlayAreas(_V2).dat is in MainView, saving in PlayAreaView.
    /// - game settings: GameSettingsView (view) over ZalvaNor's GameSettingsUpdater and ZalvaNor.LauncherCore's
    ///   SettingsManager, which ZalvaNor.Tests covers.
    /// - sessions: UkiyoBifrostHandler's and RunningGamesManager's constructors read
    ///   MasterLauncherApp (BelvoraTracker, GameHandler); assignment, start, save, stop and upload
    ///   run from GameSessionView/AssignmentControl (views) and ZalvaNor.YggBifrost's SessionSaver; the session's
    ///   auto-stop (TimeoutManager) is tested below.
    /// - result PDFs: BelvoraGameAnalyzer.GenerateHux1Plot reads MasterLauncherApp.PathFinder, so the
    ///   test below runs its steps for each player (Huxley1PlotBuilder over HtmlPlotter, then
    ///   the same PuppeteerSharp print with the installed browser).
    /// - closing: MasterLauncher_Closed (window) calls GameHandler.KillAllRunningGames (ZalvaNor.LauncherCore, which kills
    ///   processes by a fixed list of names) and the backend's closing message, then kills itself.
    /// </summary>
    public class MasterLauncherTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "MasterLauncherTests_" + Guid.NewGuid().ToString("N")) + "/";

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static SerializerManager NewSerializerManager()
        {
            SerializerManager serializerManager = new SerializerManager();
            BelvoraSerializer.HookupSerializers(serializerManager);
            return serializerManager;
        }

        /// <summary>A downloaded game zip in the master's download folder, with the hash table the integrity check reads.</summary>
        private static void WriteGameZip(PathFinder pathFinder, SerializerManager serializerManager, GameType game, string version, string level, string hashedLevel)
        {
            Dictionary<string, byte[]> hashes = new Dictionary<string, byte[]>
            {
                { "Data/level.dat", SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(hashedLevel)) }
            };
            Serializer<Dictionary<string, byte[]>> serializer = serializerManager.GetSerializer<Dictionary<string, byte[]>>();
            byte[] hashTable = new byte[serializer.GetSerializedByteLength(hashes)];
            serializer.SerializeValue(hashTable, 0, hashes);

            Directory.CreateDirectory(pathFinder.GetDownloadTargetDirectoryFor(game));
            using ZipArchive zip = ZipFile.Open(pathFinder.GetDownloadTargetDirectoryFor(game) + pathFinder.GetDownloadFileName(game), ZipArchiveMode.Create);
            foreach ((string entry, byte[] bytes) in new[] { (pathFinder.VersionFileName, System.Text.Encoding.UTF8.GetBytes("GameVersion: " + version + "\n")),
                         ("Data/level.dat", System.Text.Encoding.UTF8.GetBytes(level)), (pathFinder.IntegrityFileName, hashTable) })
            {
                using Stream stream = zip.CreateEntry(entry).Open();
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        [Fact]
        public void DownloadedGamesAreInstalledOneAfterAnotherAndCheckedAgainstTheirHashes()
        {
            PathFinder pathFinder = new PathFinder(33533, _root);
            SerializerManager serializerManager = NewSerializerManager();
            GameHandler gameHandler = new GameHandler(pathFinder, new LicenseHandler(pathFinder, serializerManager), serializerManager);
            GameInstaller installer = new GameInstaller(pathFinder, gameHandler);
            WriteGameZip(pathFinder, serializerManager, GameType.VrEyes, "1.3.3", "level", "level");
            WriteGameZip(pathFinder, serializerManager, GameType.ZalvaNor_Core, "1.9.4", "tampered", "level");
            Directory.CreateDirectory(pathFinder.GetPathToGame(GameType.VrEyes));
            File.WriteAllText(pathFinder.GetPathToGame(GameType.VrEyes) + "old.txt", "old installation");

            List<string> results = new List<string>();
            using CountdownEvent done = new CountdownEvent(2);
            installer.InstallGame(GameType.VrEyes, ok => { lock (results) results.Add($"VrEyes {ok}"); done.Signal(); });
            installer.InstallGame(GameType.ZalvaNor_Core, ok => { lock (results) results.Add($"ZalvaNor_Core {ok}"); done.Signal(); });
            Assert.True(done.Wait(20000));

            Assert.Equal(new[] { "VrEyes True", "ZalvaNor_Core False" }, results);
            string installed = pathFinder.GetPathToGame(GameType.VrEyes);
            Assert.Equal("level", File.ReadAllText(installed + "Data/level.dat"));
            Assert.False(File.Exists(installed + "old.txt"));
            Assert.True(File.Exists(installed + pathFinder.IntegrityCheckSuccessFlag));
            Assert.False(File.Exists(pathFinder.GetDownloadTargetDirectoryFor(GameType.VrEyes) + "VrEyes.zip"));
            Assert.Equal(new SerializableVersion(1, 3, 3), gameHandler.GetGameVersion(GameType.VrEyes));
            // A game (GM game, client PC) with the installed version is the one UkiyoBifrostHandler and the session view accept.
            Assert.Equal(Game.GameStates.UpToDate, gameHandler.GetRelativeVersionState(GameType.VrEyes, new SerializableVersion(1, 3, 3)));
            Assert.Equal(Game.GameStates.WrongVersion, gameHandler.GetRelativeVersionState(GameType.VrEyes, new SerializableVersion(1, 3, 2)));
            // The tampered one fails its check and keeps its zip for another try.
            Assert.True(File.Exists(pathFinder.GetPathToGame(GameType.ZalvaNor_Core) + pathFinder.IntegrityCheckFailedFlag));
            Assert.True(File.Exists(pathFinder.GetDownloadTargetDirectoryFor(GameType.ZalvaNor_Core) + "ZalvaNor_Core.zip"));
            // Licence checks stay in force: without a licence the master owns no game.
            Assert.Equal(Game.GameStates.NotOwned, gameHandler.GetGameStatus(GameType.VrEyes));
        }

        [Fact]
        public async Task Huxley1AnalyticsSessionGivesOnePdfPerPlayer()
        {
            // CI installs Debian's chromium; the analyzer takes it from this variable instead of downloading one.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PUPPETEER_EXECUTABLE_PATH")) && File.Exists("/usr/bin/chromium"))
            {
                Environment.SetEnvironmentVariable("PUPPETEER_EXECUTABLE_PATH", "/usr/bin/chromium");
            }
            PathFinder pathFinder = new PathFinder(33533, AppContext.BaseDirectory);
            DateTime start = new DateTime(2026, 3, 1, 14, 30, 0);
            BelvoraSession session = new BelvoraSession { Game = GameType.Huxley1_Belvora, SessionTimings = new SessionTimings { SessionStartTime = start } };
            foreach ((Huxley1Scenes scene, double minutesLeft) in new[] { (Huxley1Scenes.Space_Station, 44.0), (Huxley1Scenes.Planet_Surface, 40.0), (Huxley1Scenes.Maze, 30.0), (Huxley1Scenes.Brain, 20.0) })
            {
                session.SessionTimings.LoggedSceneTimes.Add(new LoggedSceneTime { Scene = (byte)scene, RemainingTimeAtStartOfScene = TimeSpan.FromMinutes(minutesLeft) });
            }
            for (int i = 0; i < 2; i++)
            {
                PlayerInSession player = new PlayerInSession { User = new BelvoraUser { UserID = (ulong)(10 + i), UserName = i == 0 ? "Anna" : "Ben" } };
                for (int minute = 1; minute <= 3; minute++)
                {
                    player.SpeechEvents.Add(new SpeechEvent { SpeakShare = 20 + 10 * i, TimeStamp = start.AddMinutes(minute) });
                    player.Movements.Add(new Movement { Distance = 1.5f + i, TimeStamp = start.AddMinutes(minute) });
                }
                player.InteractionEvents.Add(new InteractionEvent { Riddle = (byte)Huxley1Riddles.Mirrors, Score = 3 + i, TimeStamp = start.AddMinutes(2) });
                session.Players.Add(player);
            }
            session.CalculatePlayerPersonalities();

            // BelvoraGameAnalyzer.GeneratePDFsForHuxley1, for each player: the HTML, then the print.
            LaunchOptions options = new LaunchOptions { Headless = true };
            string installedBrowser = Environment.GetEnvironmentVariable("PUPPETEER_EXECUTABLE_PATH");
            if (!string.IsNullOrEmpty(installedBrowser))
            {
                options.ExecutablePath = installedBrowser;
                options.Args = new[] { "--no-sandbox" };
            }
            Directory.CreateDirectory(_root);
            foreach (PlayerInSession player in session.Players)
            {
                string htmlPath = _root + "BelvoraGameAnalysis.html";
                new Huxley1PlotBuilder(player, session, pathFinder.PathToPlottingData).WriteHtmlToPath(htmlPath);
                Assert.Contains(player.User.UserName, File.ReadAllText(htmlPath));
                await using IBrowser browser = await Puppeteer.LaunchAsync(options);
                await using IPage page = await browser.NewPageAsync();
                await page.SetViewportAsync(new ViewPortOptions { Width = 794, Height = 1122, IsLandscape = true });
                await page.SetContentAsync(File.ReadAllText(htmlPath));
                (string directory, string fileName) = pathFinder.GetTargetDirectoryAndFileNameForBelvoraPDF(start, player);
                Assert.EndsWith("2026-03-01_14-30" + Path.DirectorySeparatorChar, directory);
                await page.PdfAsync(_root + fileName, new PdfOptions { Format = PuppeteerSharp.Media.PaperFormat.A4, Landscape = true, PrintBackground = true, PageRanges = "1-7" });
            }

            Assert.Equal(new[] { "2026-03-01_14-30_player10_Anna.pdf", "2026-03-01_14-30_player11_Ben.pdf" },
                Array.ConvertAll(Directory.GetFiles(_root, "*.pdf"), Path.GetFileName).Order());
            foreach (string pdf in Directory.GetFiles(_root, "*.pdf"))
            {
                Assert.StartsWith("%PDF", File.ReadAllText(pdf).Substring(0, 4));
            }
        }

        [Fact]
        public void Huxley1SceneTimeCountsForASceneReachedAfterPlayersWentBack()
        {
            // The players go back to the planet surface before the maze (4); the maze's 10 minutes still count.
            PathFinder pathFinder = new PathFinder(33533, AppContext.BaseDirectory);
            DateTime start = new DateTime(2026, 3, 1, 14, 30, 0);
            BelvoraSession session = new BelvoraSession { Game = GameType.Huxley1_Belvora, SessionTimings = new SessionTimings { SessionStartTime = start } };
            foreach ((Huxley1Scenes scene, double minutesLeft) in new[] { (Huxley1Scenes.Planet_Surface, 40.0), (Huxley1Scenes.Huxley_Present, 35.0),
                         (Huxley1Scenes.Planet_Surface, 33.0), (Huxley1Scenes.Maze, 30.0), (Huxley1Scenes.Brain, 20.0) })
            {
                session.SessionTimings.LoggedSceneTimes.Add(new LoggedSceneTime { Scene = (byte)scene, RemainingTimeAtStartOfScene = TimeSpan.FromMinutes(minutesLeft) });
            }
            PlayerInSession player = new PlayerInSession { User = new BelvoraUser { UserID = 10, UserName = "Anna" } };
            player.SpeechEvents.Add(new SpeechEvent { SpeakShare = 20, TimeStamp = start.AddMinutes(1) });
            player.Movements.Add(new Movement { Distance = 1.5f, TimeStamp = start.AddMinutes(1) });
            session.Players.Add(player);
            session.CalculatePlayerPersonalities();
            Directory.CreateDirectory(_root);

            new Huxley1PlotBuilder(player, session, pathFinder.PathToPlottingData).WriteHtmlToPath(_root + "BelvoraGameAnalysis.html");

            Assert.Contains("your time: 10 min", File.ReadAllText(_root + "BelvoraGameAnalysis.html"));
        }

        [Fact]
        public void QueuedSessionsAreAnalysedOneAfterAnotherAndTheAnalyzerIsFreeAgainAfterwards()
        {
            // HandleSessionDone used to go on to the next queued session while still holding the
            // non-reentrant thread lock, and the next HandleSessionDone threw on the PDF thread.
            SerializerManager serializerManager = NewSerializerManager();
            BelvoraGameAnalyzer analyzer = new BelvoraGameAnalyzer(serializerManager);
            byte[] notHuxley = serializerManager.GetSerializer<BelvoraSession>().SerializeValueWithNames(
                new BelvoraSession { Game = GameType.Huxley2, SessionTimings = new SessionTimings() });
            Heard heard = new Heard();
            Action<string> errorOutput = ZalvaNor.Util.Log.ErrorOutput;
            ZalvaNor.Util.Log.ErrorOutput = message =>
            {
                errorOutput?.Invoke(message);
                if (message.Contains("[BelvoraGameAnalyzer]")) heard.Add(message.Contains("unexpected game type found: Huxley2") ? "analysed"
                    : message.Contains("Unable to analyse empty session") ? "empty" : "other " + message);
            };
            try
            {
                for (int i = 0; i < 20; i++)
                {
                    analyzer.GeneratePDFs(notHuxley);
                }
                Assert.True(SpinWait.SpinUntil(() => heard.Count("analysed") == 20, 10000), string.Join(" | ", heard.All()));
                analyzer.GeneratePDFs(new byte[0]);
                Assert.NotNull(heard.Wait("empty"));
                Assert.Equal(0, heard.Count("other"));
            }
            finally
            {
                ZalvaNor.Util.Log.ErrorOutput = errorOutput;
            }
        }

        [Fact]
        public void PcWithWrongLauncherVersionIsHeldApartAndReportedOnceWhenItDisconnects()
        {
            // The master side of the link is ZalvaNor.LauncherCore's LauncherConnector as ClientLauncherConnectionManager
            // answers a handshake (MasterSide); what that handler then does for a wrong launcher version
            // is done here: the PC is marked not up to date and handed to the ComputerManager.
            ushort port = FreePort.Get();
            using MasterSide master = new MasterSide(port, 2, _root + "ML/");
            ClientSide client = new ClientSide(_root + "CL/", port, master.HttpPort);
            bool clientClosed = false;
            try
            {
                Assert.NotNull(master.Heard.Wait("handshake"));
                ComputerManager computerManager = new ComputerManager();
                computerManager.RegisterLauncherWorld(master.World);
                Heard heard = new Heard();
                computerManager.NewClientWithWrongVersionAction.Listener.RegisterMasterListener((Computer pc) => heard.Add("wrong version " + pc.ComputerName));
                computerManager.ComputerManagerEventTriggered.Listener.RegisterMasterListener((ComputerManager.ComputerManagerEvents e) => heard.Add(e.ToString()));
                Computer computer = new Computer(master.Client, ClientSide.PcName, 2);
                computer.MarkAsNotUpToDate();
                computerManager.AddComputer(computer);

                Assert.NotNull(heard.Wait("wrong version " + ClientSide.PcName));
                Assert.Same(computer, Assert.Single(computerManager.GetPcsWithWrongClientVersion()));
                Assert.Empty(computerManager.GetConnectedPcs());
                Assert.Same(computer, computerManager.GetComputerByClient(master.Client));

                client.Dispose();
                clientClosed = true;
                Assert.NotNull(heard.Wait("ComputerRemoved"));
                Assert.Same(computer, Assert.Single(computerManager.GetDisconnectedPcs()));
                Assert.Empty(computerManager.GetDisconnectedPcs());
                Assert.Empty(computerManager.GetPcsWithWrongClientVersion());
                Assert.Equal(Computer.GameStates.Crashed, computer.CurrentGameState);
            }
            finally
            {
                if (!clientClosed) client.Dispose();
            }
        }

        [Fact]
        public void PcStillReportingItsGameVersionsIsReportedOnceWhenItDisconnects()
        {
            // ComputerManager.AddComputer for a PC with the right launcher whose game versions are not all in yet.
            ushort port = FreePort.Get();
            using MasterSide master = new MasterSide(port, 2, _root + "ML/");
            ClientSide client = new ClientSide(_root + "CL/", port, master.HttpPort);
            bool clientClosed = false;
            try
            {
                Assert.NotNull(master.Heard.Wait("handshake"));
                ComputerManager computerManager = new ComputerManager();
                computerManager.RegisterLauncherWorld(master.World);
                Heard heard = new Heard();
                computerManager.ComputerManagerEventTriggered.Listener.RegisterMasterListener((ComputerManager.ComputerManagerEvents e) => heard.Add(e.ToString()));
                Computer computer = new Computer(master.Client, ClientSide.PcName, 2);
                computerManager.AddComputer(computer);
                Assert.Same(computer, computerManager.GetComputerByClient(master.Client));

                client.Dispose();
                clientClosed = true;
                Assert.NotNull(heard.Wait("ComputerRemoved"));
                Assert.Same(computer, Assert.Single(computerManager.GetDisconnectedPcs()));
                Assert.Null(computerManager.GetComputerByClient(master.Client));
            }
            finally
            {
                if (!clientClosed) client.Dispose();
            }
        }

        [Fact]
        public void SessionAutoStopWarnsThenStopsAndAnExtensionOrAStopPutsItOff()
        {
            // GameSessionView: a started session times out after 90 min (warning), the stop follows
            // 10 min later; "extend" sets a new timeout, stopping the session clears it. Here in ms.
            TimeoutManager timeouts = new TimeoutManager(TimeSpan.FromMilliseconds(800), 20);
            Heard heard = new Heard();
            timeouts.SoftTimeoutReachedAction.Listener.RegisterMasterListener(() => heard.Add("warning"));
            timeouts.HardTimeoutReachedAction.Listener.RegisterMasterListener(() => heard.Add("stop"));
            try
            {
                timeouts.SetTimeout(TimeSpan.FromMilliseconds(50));
                Assert.NotNull(heard.Wait("warning", 5000));
                timeouts.SetTimeout(TimeSpan.FromMilliseconds(100));
                Thread.Sleep(300);
                Assert.Equal(0, heard.Count("stop"));
                Assert.NotNull(heard.Wait("stop", 5000));
                Assert.Equal(2, heard.Count("warning"));

                timeouts.SetTimeout(TimeSpan.FromMilliseconds(300));
                timeouts.ClearTimeout();
                Thread.Sleep(500);
                Assert.Equal(new[] { "warning", "warning", "stop" }, heard.All());
            }
            finally
            {
                timeouts.DeactivateTimeoutManager();
            }
        }
    }
}
