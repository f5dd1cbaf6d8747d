// STAND-IN for the VR game (Huxley1, Huxley2, Huxmanji, ...), a host program that cannot be had here.
// It is started the way GameHandlerCore starts a game, from Data/Games/<Game>/<Game>.exe (a copy of
// this program's apphost with its dlls beside it); the file name tells it which GameType it plays:
//   <Game>.exe -l 127.0.0.1:<launcherPort> (-c <gmIp>:<gmPort> | -s <port>) -logFile "<path>" -id <n> [-r <userId>] [-t]
// It connects as a UkiyoBifrostWorld client to the launcher's port (-s: to the master launcher, -c: to the
// client launcher), shakes hands (ClientGameHandShake), takes the settings and offset it is sent, and
// answers StopGame with StopGameResponse (done by UkiyoBifrost's SessionAndGame) and then exits. When the launcher
// sends it a session (UpdateBelvoraSession or StartSession) it streams a score and a movement for each
// player in it. It ends when the link to the launcher drops; a launcher it cannot reach leaves it running
// until it is ended. What it gets and does is written to the console and to the -logFile file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UkiyoBifrost;
using ZalvaNor.Belvora.GameEvents;
using ZalvaNor.Belvora.Score;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Bifrost;
using ZalvaNor.Math;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.GameStandIn
{
    public static class GameStandIn
    {
        private static readonly object _logLock = new object();
        private static string _logFile;
        private static readonly ManualResetEvent _exit = new ManualResetEvent(false);
        private static UkiyoBifrostWorld _world;

        public static int Main(string[] args)
        {
            string launcher = null, gm = null, server = null, id = null, restoreUser = null;
            bool teleport = false;
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "-l": launcher = next; i++; break;
                    case "-c": gm = next; i++; break;
                    case "-s": server = next; i++; break;
                    case "-logFile": _logFile = next; i++; break;
                    case "-id": id = next; i++; break;
                    case "-r": restoreUser = next; i++; break;
                    case "-t": teleport = true; break;
                }
            }

            Log.InfoOutput = Write;
            Log.WarningOutput = Write;
            Log.ErrorOutput = Write;

            var game = GetGameType();
            Write($"[GameStandIn] {game} started with: {string.Join(" ", args)}");
            Write($"[GameStandIn] launcher {launcher}, game server {(gm != null ? "at " + gm : "on port " + server)}, id {id}, teleport {teleport}"
                  + (restoreUser != null ? $", restoring user {restoreUser}" : ""));
            if (launcher == null || !launcher.Contains(":"))
            {
                Write("[GameStandIn] No -l <ip>:<port> given, nothing to connect to.");
                return 1;
            }

            _world = new UkiyoBifrostWorld("GameStandIn", game, ReadVersion());
            bool toMasterLauncher = gm == null;
            _world.HandShaker.GameSettingsAndOffsetAction.Listener.RegisterMasterListener(OnSettingsAndOffset);
            _world.SessionAndGame.StopGameAction.Listener.RegisterMasterListener(OnStopGame);
            _world.BelvoraStream.UpdateBelvoraSessionAction.Listener.RegisterMasterListener(StreamForSession);
            _world.SessionAndGame.StartSessionAction.Listener.RegisterMasterListener((session, playTutorial) => StreamForSession(session));
            _world.ConnectToClientLauncherAction.Listener.RegisterMasterListener(OnConnected);
            _world.ConnectToMasterLauncherAction.Listener.RegisterMasterListener(OnConnected);

            var split = launcher.LastIndexOf(':');
            try
            {
                _world.ConnectToLauncher(launcher.Substring(0, split), ushort.Parse(launcher.Substring(split + 1)), toMasterLauncher);
            }
            catch (Exception e)
            {
                Write($"[GameStandIn] Could not connect to the launcher at {launcher}: {e.Message}");
            }

            _exit.WaitOne();
            Write("[GameStandIn] Exiting");
            _world.CloseWorld();
            return 0;
        }

        private static void OnConnected()
        {
            Write("[GameStandIn] Connected to the launcher, starting the handshake");
            _world.Network.MasterClient.ConnectionStateChangedEvents.Listener.RegisterMasterListener((status, client) =>
            {
                if (status >= BifrostClient.ConnectionStatus.Disconnected)
                {
                    Write("[GameStandIn] The link to the launcher closed");
                    _exit.Set();
                }
            });
            _world.HandShaker.ClientGameHandShake();
        }

        private static void OnSettingsAndOffset(List<string> settings, Vector3 offset)
        {
            Write($"[GameStandIn] Settings: {string.Join(";", settings)}");
            Write(FormattableString.Invariant($"[GameStandIn] Offset: {offset.X} {offset.Y} {offset.Z}"));
        }

        private static void OnStopGame()
        {
            // UkiyoBifrost has already sent StopGameResponse; a moment lets it go out before the world closes.
            Write("[GameStandIn] Stop requested, answered");
            Thread.Sleep(200);
            _exit.Set();
        }

        private static void StreamForSession(BelvoraSession session)
        {
            foreach (var player in session.Players)
            {
                if (player.User == null) continue;
                var userId = player.User.UserID;
                _world.BelvoraStream.StreamPlayerScore(userId, new BelvoraScore
                {
                    ScoreType = ScoreType.Huxley1_BowShooting, ScorePoints = 100, ScoreTime = DateTime.UtcNow
                });
                _world.BelvoraStream.StreamMovement(userId, new Movement
                {
                    WorldPositions = new List<Vector3> { Vector3.Zero, new Vector3(1, 0, 2) },
                    HeadRotation = new List<Vector3> { Vector3.Up, Vector3.Up },
                    Distance = 2.2f, TimeSpan = TimeSpan.FromSeconds(1), TimeStamp = DateTime.UtcNow
                });
                Write($"[GameStandIn] Streamed a score and a movement for user {userId}");
            }
        }

        /// <summary>
        /// The exe is copied as Data/Games/&lt;Game&gt;/&lt;Game&gt;.exe, so its name is the game.
        /// </summary>
        private static GameType GetGameType()
        {
            var name = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
            return Enum.TryParse(name, out GameType game) ? game : GameType.Unknown;
        }

        /// <summary>
        /// Reads "GameVersion: a.b.c" from Version.txt in the game folder (the working directory).
        /// </summary>
        private static SerializableVersion ReadVersion()
        {
            try
            {
                foreach (var line in File.ReadAllLines("Version.txt"))
                {
                    var parts = line.Split(':');
                    if (parts.Length == 2 && parts[0].Trim() == "GameVersion")
                    {
                        var numbers = parts[1].Trim().Split('.');
                        return new SerializableVersion(ushort.Parse(numbers[0]), ushort.Parse(numbers[1]), ushort.Parse(numbers[2]));
                    }
                }
            }
            catch (Exception)
            {
                // No or unreadable Version.txt: the standard version below.
            }
            return SerializableVersion.STANDARD_VERSION;
        }

        private static void Write(string line)
        {
            lock (_logLock)
            {
                Console.WriteLine(line);
                if (string.IsNullOrEmpty(_logFile)) return;
                try
                {
                    File.AppendAllText(_logFile, line + Environment.NewLine);
                }
                catch (Exception)
                {
                    // The log file is only a copy of the console.
                }
            }
        }
    }
}
