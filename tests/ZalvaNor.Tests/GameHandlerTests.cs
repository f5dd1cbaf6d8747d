using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZalvaNor.Belvora;
using ZalvaNor.Belvora.Session;
using ZalvaNor.LauncherCore.Logic;
using ZalvaNor.LauncherCore.Networking;
using ZalvaNor.LauncherCore.Util;
using ZalvaNor.Math;
using ZalvaNor.Serialization;
using ZalvaNor.YggBifrost.Networking;
using static ZalvaNor.LauncherCore.Networking.UkiyoBifrostHandlerCore;

namespace ZalvaNor.Tests
{
    /// <summary>
    /// GameHandlerCore starts the stand-in game (stubs/Game) from Data/Games/&lt;Game&gt;/ of a temporary launcher
    /// folder; it links back to the launcher's UkiyoBifrostHandlerCore. The game is PretendGameForTests, for which
    /// the firewall check has no rule names and lets the start go on without asking.
    /// </summary>
    [Collection("LauncherCore games")]
    public class GameHandlerTests : IDisposable
    {
        private const GameType Game = GameType.PretendGameForTests;
        /// <summary>
        /// Every wait in this class uses this limit, in milliseconds.
        /// </summary>
        private const int Timeout = 20000;

        private readonly string _directory = Directory.CreateTempSubdirectory("ZalvaNorGames_").FullName;
        private readonly PathFinder _pathFinder;
        private readonly GameHandlerCore _gameHandler;
        private readonly BelvoraTracker _tracker = BelvoraTracker.GenerateNonInstanceBelvoraTracker();
        private readonly UkiyoBifrostHandlerCore _ukiyo;
        /// <summary>
        /// The network thread adds states and the tests take them in order with TryTake.
        /// </summary>
        private readonly BlockingCollection<GameNetworkState> _states = new BlockingCollection<GameNetworkState>();
        private readonly List<string> _errors = new List<string>();
        private readonly ushort _ukiyoPort;

        public GameHandlerTests()
        {
            // The game's log goes to MyDocuments/ZalvaNor/<Game>/DebugLogs/; there is no Documents folder here
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", StandInGame.Documents);
            // Creates the folder the variable now points to, so the game can write its log there.
            Directory.CreateDirectory(StandInGame.Documents);
            _pathFinder = new PathFinder(33533, _directory);
            StandInGame.Install(_pathFinder, Game);
            _gameHandler = new GameHandlerCore(_pathFinder, new SerializerManager());

            var settings = new SettingsManager(_pathFinder);
            // The game log must later show these values as "Difficulty=2;Seat=3" and "Offset: 1.5
            // 0 -2".
            settings.RegisterSettingsAndOffset(new List<string> { "Difficulty=2", "Seat=3" }, new Vector3(1.5f, 0f, -2f));
            _ukiyo = new UkiyoBifrostHandlerCore("Launcher", _pathFinder, Game, new SerializableVersion(1, 0, 0), settings, _tracker);
            _ukiyo.GameNetworkStateChangedAction.Listener.RegisterMasterListener(state => _states.Add(state));
            var running = new ManualResetEventSlim();
            ushort port = 0;
            // The callback gets the bound port; the event makes the constructor block up to
            // Timeout and fail if the server never runs.
            _ukiyo.StartServer((game, boundPort) =>
            {
                port = boundPort;
                running.Set();
            });
            Assert.True(running.Wait(Timeout));
            _ukiyoPort = port;
        }

        public void Dispose()
        {
            _gameHandler.StopGame(Game, 1, out _);
            _ukiyo.DeregisterListeners();
            _ukiyo.Close();
            // Each folder is deleted on its own, so one failure does not skip the other.
            foreach (string directory in new[] { _directory, StandInGame.Documents })
            {
                try
                {
                    Directory.Delete(directory, true);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// States must arrive in the given order; an unexpected state taken first fails the Equal.
        /// </summary>
        private void AssertNextState(GameNetworkState expected)
        {
            Assert.True(_states.TryTake(out var state, Timeout), $"no {expected}");
            Assert.Equal(expected, state);
        }

        private Process StartGame(ushort ukiyoPort)
        {
            var started = new ManualResetEventSlim();
            // Adds a new master listener on each call; every test here starts the game once at
            // most.
            _gameHandler.GameStartedAction.Listener.RegisterMasterListener(game => started.Set());
            _gameHandler.StartGame(Game, true, ukiyoPort, "127.0.0.1", 4000, 3, true, (game, error) => _errors.Add(error));
            Assert.True(started.Wait(Timeout));
            // The Process is located through /proc by the game's exe path.
            return StandInGame.Find(_pathFinder, Game).Process;
        }

        [Fact]
        public void StartGameStartsTheGameWithItsArgumentsAndTheGameGetsSettingsAndOffset()
        {
            StartGame(_ukiyoPort);

            AssertNextState(GameNetworkState.HandshakeSuccess);
            var (process, args) = StandInGame.Find(_pathFinder, Game);
            // The first four arguments hold the launcher's Ukiyo address and the game server
            // address. args[4] and args[5] are skipped here; args[5] is the log file path read
            // below.
            Assert.Equal(new[] { "-l", $"127.0.0.1:{_ukiyoPort}", "-c", "127.0.0.1:4000" }, args.Take(4));
            Assert.Equal(new[] { "-id", "3", "-t" }, args.Skip(6));
            string log = File.ReadAllText(args[5]);
            Assert.Contains("Settings: Difficulty=2;Seat=3", log);
            Assert.Contains("Offset: 1.5 0 -2", log);
            Assert.False(process.HasExited);
            Assert.Empty(_errors);
        }

        [Fact]
        public void StopGameIsAnsweredTheGameExitsAndTheStopIsReported()
        {
            var process = StartGame(_ukiyoPort);
            AssertNextState(GameNetworkState.HandshakeSuccess);
            string logFile = StandInGame.Find(_pathFinder, Game).Args[5];
            var stopped = new BlockingCollection<(GameType, ushort, bool)>();
            // When the game's stop answer arrives, the game is stopped and the answer is recorded
            // along with StopGame's result.
            _ukiyo.StopGameResponseReceivedAction.Listener.RegisterMasterListener((game, stopTimeout) =>
                stopped.Add((game, stopTimeout, _gameHandler.StopGame(game, stopTimeout, out _))));

            _ukiyo.SendStopMessage(Game);

            Assert.True(stopped.TryTake(out var stop, Timeout));
            // An answering game reports a timeout of 5000, and StopGame returns true.
            Assert.Equal((Game, (ushort)5000, true), stop);
            Assert.True(process.WaitForExit(Timeout));
            // it ended on its own after answering, not killed
            Assert.Contains("[GameStandIn] Exiting", File.ReadAllText(logFile));
        }

        [Fact]
        public void GameThatDoesNotAnswerTheStopIsEndedAfterTheTimeout()
        {
            // the game gets a port no launcher listens on: it runs but never links up
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var deadPort = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var process = StartGame(deadPort);
            string logFile = StandInGame.Find(_pathFinder, Game).Args[5];
            var stopped = new BlockingCollection<ushort>();
            _ukiyo.StopGameResponseReceivedAction.Listener.RegisterMasterListener((game, stopTimeout) =>
            {
                _gameHandler.StopGame(game, stopTimeout, out _);
                stopped.Add(stopTimeout);
            });

            _ukiyo.SendStopMessage(Game);

            // reported after the 10 s wait as a stop with a 1 ms timeout
            Assert.True(stopped.TryTake(out var timeout, 15000));
            Assert.Equal(1, timeout);
            Assert.True(process.WaitForExit(Timeout));
            // The log has no exit line, so the process was ended from outside rather than exiting
            // by itself.
            Assert.DoesNotContain("[GameStandIn] Exiting", File.ReadAllText(logFile));
        }

        [Fact]
        public void RestoreGameStartsTheGameWithTheUserToRestore()
        {
            Assert.True(_gameHandler.RestoreGame(Game, true, _ukiyoPort, "127.0.0.1", 4000, 4711, 3, false,
                (game, error) => _errors.Add(error)));

            AssertNextState(GameNetworkState.HandshakeSuccess);
            var (_, args) = StandInGame.Find(_pathFinder, Game);
            // With restore, "-r 4711" takes positions 4 and 5, which pushes the log path from
            // index 5 to index 7.
            Assert.Equal(new[] { "-r", "4711" }, args.Skip(4).Take(2));
            Assert.Contains("restoring user 4711", File.ReadAllText(args[7]));
        }

        [Fact]
        public void GameThatDiesIsReportedAsClosed()
        {
            var process = StartGame(_ukiyoPort);
            AssertNextState(GameNetworkState.HandshakeSuccess);

            // Killing the process drops the link without a stop answer.
            process.Kill();

            AssertNextState(GameNetworkState.ConnectionToGameClosed);
        }

        [Fact]
        public void ScoreAndMovementTheGameStreamsReachTheTracker()
        {
            // The player is created before the session copy is taken, so the session sent to the
            // game includes them.
            var player = _tracker.CreateNewPlayer(77, "Player");
            StartGame(_ukiyoPort);
            AssertNextState(GameNetworkState.HandshakeSuccess);

            // the stand-in streams for each player of the session it is sent
            _ukiyo.SendBelvoraSessionToGame(_tracker.CopySession());

            // Exactly one score and one movement must arrive for the player.
            Assert.True(SpinWait.SpinUntil(() => player.Scores.Count == 1 && player.Movements.Count == 1, Timeout));
            Assert.Equal(100, player.Scores[0].ScorePoints);
            Assert.Equal(new Vector3(1, 0, 2), player.Movements[0].WorldPositions[1]);
        }

        [Fact]
        public void StartingAGameThatIsNotInstalledReportsAnError()
        {
            // Only PretendGameForTests is installed in the temporary folder, so Huxley1 has no
            // exe; Assert.Single demands exactly one error.
            _gameHandler.StartGame(GameType.Huxley1, true, _ukiyoPort, "127.0.0.1", 4000, 3, false, (game, error) => _errors.Add(error));

            Assert.Contains("Could not find exe to start", Assert.Single(_errors));
        }
    }

    /// <summary>
    /// The stand-in game built beside the tests, put into a launcher folder as Data/Games/&lt;Game&gt;/&lt;Game&gt;.exe.
    /// </summary>
    internal static class StandInGame
    {
        private const string Name = "ZalvaNor.GameStandIn";

        /// <summary>
        /// The process id makes the path unique to each test process.
        /// </summary>
        public static string Documents => Path.Combine(Path.GetTempPath(), "ZalvaNorTestDocuments_" + Environment.ProcessId);

        public static void Install(PathFinder pathFinder, GameType game)
        {
            string directory = pathFinder.GetPathToGame(game);
            Directory.CreateDirectory(directory);
            var files = new[] { Name + ".dll", Name + ".deps.json", Name + ".runtimeconfig.json", "UkiyoBifrost.dll",
                "ZalvaNor.Bifrost.dll", "ZalvaNor.Belvora.dll", "ZalvaNor.dll" };
            foreach (string file in files)
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(directory, file), true);
            File.Copy(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? Name + ".exe" : Name),
                pathFinder.GetPathToGameExe(game), true);
        }

        /// <summary>
        /// The running game started from the launcher folder, with its arguments (from /proc).
        /// </summary>
        public static (Process Process, string[] Args) Find(PathFinder pathFinder, GameType game)
        {
            string exe = pathFinder.GetPathToGameExe(game);
            // Each numeric /proc entry is a process; its cmdline is NUL-separated, and processes
            // that vanish or cannot be read are skipped.
            foreach (string directory in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(directory), out int pid))
                    continue;
                string[] commandLine;
                try
                {
                    commandLine = File.ReadAllText(Path.Combine(directory, "cmdline")).Split('\0', StringSplitOptions.RemoveEmptyEntries);
                }
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }
                // The first process whose first command-line entry exactly equals the exe path is
                // returned, with the remaining entries as its arguments.
                if (commandLine.Length > 0 && commandLine[0] == exe)
                    return (Process.GetProcessById(pid), commandLine.Skip(1).ToArray());
            }
            throw new InvalidOperationException("game not running: " + exe);
        }
    }
}
