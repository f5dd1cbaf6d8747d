/*
 * Builds both ends of the launcher link inside one test process. MasterSide runs a Bifrost server
 * and an HTTP file server. ClientSide connects to it and wires up the client launcher's network,
 * download and game handlers. Each side turns what it receives into short text lines in its own
 * Heard, so tests drive the master through its LauncherConnector and wait on those lines instead
 * of on events. ClientSide builds its master logic only once the connection is up, and a
 * disconnect creates a new connector that repeats the handshake. StandInGame copies a game
 * executable into the launcher's game folder and finds the running process through /proc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LauncherApp.Logic;
using ZalvaNor.Belvora;
using ZalvaNor.Belvora.Serialization;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Bifrost;
using ZalvaNor.Bifrost.Handshake;
using ZalvaNor.ClientLauncher.Networking;
using ZalvaNor.LauncherCore.Logic;
using ZalvaNor.LauncherCore.Networking;
using ZalvaNor.LauncherCore.Util;
using ZalvaNor.Serialization;
using ZalvaNor.YggBifrost.Networking;

namespace Launchers.Tests
{
    /// <summary>Thread-safe list of what one side heard, with waits that time out.</summary>
    internal sealed class Heard
    {
        /// <summary>
        /// Written by network and game threads and read by the test thread; the list is also the
        /// lock and monitor object, so every access goes through lock(_items).
        /// </summary>
        private readonly List<string> _items = new List<string>();

        public void Add(string item)
        {
            // PulseAll wakes every waiter so each one rechecks its own prefix; a waiter whose
            // prefix still has no match simply sleeps again.
            lock (_items) { _items.Add(item); Monitor.PulseAll(_items); }
        }

        public int Count(string prefix)
        {
            // Matches by prefix, so "finished" also counts "finished Huxley1". Items are never
            // removed, so counts only grow.
            lock (_items) { return _items.Count(i => i.StartsWith(prefix)); }
        }

        public string[] All()
        {
            // Returns a copy, so a caller can enumerate it outside the lock, for example to build
            // a failure message.
            lock (_items) { return _items.ToArray(); }
        }

        /// <summary>Waits until an item starting with <paramref name="prefix"/> was heard; returns it or null.</summary>
        public string Wait(string prefix, int timeoutMs = 10000)
        {
            // The deadline is fixed once, so repeated wakeups never extend the total wait beyond
            // timeoutMs.
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_items)
            {
                while (true)
                {
                    // Existing items are checked first, so a line added before Wait was called is
                    // found at once; the earliest match is returned, not the newest.
                    string found = _items.FirstOrDefault(i => i.StartsWith(prefix));
                    if (found != null) return found;
                    // Recomputed after every wakeup: with 10000 ms and a wakeup after 3000 ms, the
                    // next Monitor.Wait gets about 7000 ms.
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) return null;
                    // Monitor.Wait releases the lock while sleeping, which lets Add take it and
                    // pulse; on a pulse or a timeout the loop rechecks.
                    Monitor.Wait(_items, left);
                }
            }
        }

        /// <summary>
        /// Formats as Major.Minor.Patch, for example "2.3.4", or "invalid" when IsValid is false;
        /// tests compare against these exact strings.
        /// </summary>
        public static string V(SerializableVersion v) => v.IsValid() ? $"{v.Major}.{v.Minor}.{v.Patch}" : "invalid";
    }

    internal static class FreePort
    {
        /// <summary>
        /// Binding to port 0 lets the OS pick an unused loopback port; the listener is stopped
        /// right away so the caller can bind that port itself.
        /// </summary>
        public static ushort Get()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// Master launcher side: a Bifrost server with ZalvaNor.LauncherCore's LauncherConnector, answering the handshake
    /// as MasterLauncher's ClientLauncherConnectionManager does (success message with the client id), and the
    /// master's file server (MasterLauncher's SimpleHttpServer) for its download folder.
    /// </summary>
    internal sealed class MasterSide : IDisposable
    {
        public readonly BifrostWorld World;
        public readonly LauncherConnector Connector = new LauncherConnector();
        public readonly Heard Heard = new Heard();
        public readonly ushort Port;
        public readonly ushort HttpPort = FreePort.Get();
        public readonly PathFinder PathFinder;
        /// <summary>
        /// Set by the handshake listener to the connection that handshook; tests pass it to every
        /// Send call, so it is null until a handshake has been heard.
        /// </summary>
        public BifrostClient Client;
        /// <summary>
        /// The same handshaker instance is given to the world and completed in the handshake
        /// listener, which moves the connection out of its handshake state.
        /// </summary>
        private readonly BifrostBaseHandshaker _handshaker = new BifrostBaseHandshaker();
        private readonly SimpleHttpServer _fileServer;

        public MasterSide(ushort port, ushort clientId, string localPath)
        {
            Port = port;
            // ClientSide receives this HttpPort for its own PathFinder, which is how the client's
            // downloads reach this file server.
            PathFinder = new PathFinder(HttpPort, localPath);
            _fileServer = new SimpleHttpServer(PathFinder.LocalDownloadDirectoryPrefix, HttpPort,
                "http://*:" + HttpPort + "/ZalvaNor/Downloads/", PathFinder);
            // Both worlds use LauncherConnector.LAUNCHER_BIFROST_VERSION, so master and client
            // announce the same protocol version.
            World = new BifrostWorld("Master", LauncherConnector.LAUNCHER_BIFROST_VERSION, new List<IShakeHands> { _handshaker });
            World.Network.UseKeepaliveForIncommingConnections = true;
            // Serializers and RPCs are set up before StartServer, so the first incoming messages
            // can already be decoded and dispatched.
            BelvoraSerializer.HookupSerializers(World.SerializerManager);
            Connector.RegisterRPCs(World.Network);
            // Order on the client's handshake request: remember the connection, send the success
            // message carrying clientId, complete the handshake, and only then add the Heard line.
            // A test that sees that line can therefore already use Client.
            Connector.StartHandshakeReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, SerializableVersion version, string name) =>
            {
                Client = sender;
                Connector.SendHandshakeSuccessMessage(sender, clientId);
                _handshaker.CompleteHandshake(sender, true);
                Heard.Add($"handshake {Heard.V(version)} {name}");
            });
            // Each remaining listener turns one kind of client message into a Heard line, such as
            // "progress Huxley1 40", that tests wait on or count.
            Connector.GameVersionReceivedAction.Listener.RegisterMasterListener((BifrostClient c, GameType g, SerializableVersion v) => Heard.Add($"version {g} {Heard.V(v)}"));
            Connector.DownloadProgressReceivedAction.Listener.RegisterMasterListener((BifrostClient c, GameType g, int p) => Heard.Add($"progress {g} {p}"));
            Connector.DownloadFinishedReceivedAction.Listener.RegisterMasterListener((BifrostClient c, GameType g) => Heard.Add($"finished {g}"));
            Connector.ClientLauncherDownloadFinishedAction.Listener.RegisterMasterListener((BifrostClient c) => Heard.Add("clientlauncher finished"));
            Connector.DownloadFailureReceivedAction.Listener.RegisterMasterListener((BifrostClient c, GameType g) => Heard.Add($"failed {g}"));
            Connector.InstallationFailureReceivedAction.Listener.RegisterMasterListener((BifrostClient c, GameType g, string e) => Heard.Add($"installfailed {g} {e}"));
            Connector.ClientErrorReceivedAction.Listener.RegisterMasterListener((BifrostClient c, string e) => Heard.Add($"error {e}"));
            Connector.GameStartingReceivedAction.Listener.RegisterMasterListener((BifrostClient c, GameType g) => Heard.Add($"starting {g}"));
            Connector.GameStoppedOnClientAction.Listener.RegisterMasterListener((BifrostClient c, GameType g) => Heard.Add($"stopped {g}"));
            Connector.GameCrashReceivedAction.Listener.RegisterMasterListener((BifrostClient c, GameType g) => Heard.Add($"crashed {g}"));
            // Started after every listener is registered, so no message arrives unhandled.
            World.StartServer(port, false);
        }

        public void Dispose()
        {
            // Closing the world drops the client's connection, which is what makes ClientSide hear
            // "master gone" in the reconnect test.
            World.CloseWorld();
            _fileServer.Stop();
        }
    }

    /// <summary>
    /// Client launcher side, joined as ClientLauncherApp joins it (constructor, ConnectToGM,
    /// OnMasterLauncherConnected and the game handlers), without the window.
    /// </summary>
    internal sealed class ClientSide : IDisposable
    {
        public const string PcName = "TestPC";
        public readonly string LocalPath;
        public readonly PathFinder PathFinder;
        /// <summary>
        /// Separate from the world's serializer manager; used by the game handler and by the master
        /// connection logic.
        /// </summary>
        public readonly SerializerManager SerializerManager = new SerializerManager();
        public readonly GameHandlerCore GameHandler;
        public readonly SettingsManager SettingsManager;
        public readonly UkiyoBifrostHandlerCore Ukiyo;
        public readonly Heard Heard = new Heard();
        /// <summary>
        /// Assigned only in the connection callback, so it is null before then;
        /// HandleGameConnectionClosed guards it with ?..
        /// </summary>
        public ConnectionToMasterLauncher NetworkLogic;
        public LauncherDownloadManager DownloadManager;
        private readonly BifrostWorld _world;
        private readonly BifrostBaseHandshaker _handshaker = new BifrostBaseHandshaker();
        private readonly string _host;
        private readonly ushort _masterPort;
        private MasterClientConnector _connector;
        /// <summary>
        /// Cleared by Dispose, so a disconnect caused by shutting down does not start a reconnect.
        /// </summary>
        private bool _autoReconnectEnabled = true;
        /// <summary>
        /// Port of the game-facing server, stored by the StartServer callback and passed to the
        /// game on start and restore.
        /// </summary>
        private ushort _samsaraPort;
        /// <summary>
        /// Game last started or restored; Unknown means none, and it decides whether losing the
        /// master sends a stop message.
        /// </summary>
        private GameType _currentGame = GameType.Unknown;
        /// <summary>
        /// True from a stop request until the stop response, so the game connection closing during
        /// a requested stop is not reported as a crash.
        /// </summary>
        private bool _isGameClosing;

        public ClientSide(string localPath, ushort masterPort, ushort httpPort, string host = "127.0.0.1")
        {
            LocalPath = localPath;
            _host = host;
            _masterPort = masterPort;
            PathFinder = new PathFinder(httpPort, localPath);
            BelvoraSerializer.HookupSerializers(SerializerManager);
            GameHandler = new GameHandlerCore(PathFinder, SerializerManager);
            SettingsManager = new SettingsManager(PathFinder);
            Ukiyo = new UkiyoBifrostHandlerCore("ClientLauncherWorld", PathFinder, GameType.Unknown,
                SerializableVersion.STANDARD_VERSION, SettingsManager, BelvoraTracker.Instance);
            // Registered for the ConnectionToGameClosed state only, while the master listener
            // below records every state, such as "game HandshakeSuccess".
            Ukiyo.GameNetworkStateChangedAction.Listener.RegisterListener(UkiyoBifrostHandlerCore.GameNetworkState.ConnectionToGameClosed, HandleGameConnectionClosed);
            Ukiyo.GameNetworkStateChangedAction.Listener.RegisterMasterListener((UkiyoBifrostHandlerCore.GameNetworkState state) => Heard.Add($"game {state}"));
            Ukiyo.StartServer((GameType game, ushort port) => _samsaraPort = port);

            _world = new BifrostWorld("World To " + host, LauncherConnector.LAUNCHER_BIFROST_VERSION, new List<IShakeHands> { _handshaker });
            BelvoraSerializer.HookupSerializers(_world.SerializerManager);
            // Creating the connector starts connecting to host:masterPort; the callback runs once
            // the connection is up.
            _connector = new MasterClientConnector(host, masterPort, _world, () => OnMasterLauncherConnected(_world, host));
        }

        private void OnMasterLauncherConnected(BifrostWorld world, string host)
        {
            // A new download manager is created for each connection, aimed at the master's host.
            DownloadManager = new LauncherDownloadManager(host, PathFinder);
            DownloadManager.DownloadManagerStateChangeAction.Listener.RegisterListener(DownloadManagerCore.DownloadManagerState.CloseSoftwareForInstallation, () => Heard.Add("close for installation"));
            // Announces version 1.1.0, which is the version MasterSide writes into its handshake
            // line.
            ConnectionToMasterLauncher networkLogic = new ConnectionToMasterLauncher(GameHandler, PathFinder,
                new SerializableVersion(1, 1, 0, true), DownloadManager, SerializerManager);
            networkLogic.StartGameAction.Listener.RegisterMasterListener((ConnectionToMasterLauncher.GameStartInformation info) => HandleGameStartRequest(info, networkLogic));
            networkLogic.GameStopReceivedAction.Listener.RegisterMasterListener(() => HandleGameStopRequest());
            networkLogic.RestoreGameAction.Listener.RegisterMasterListener((ConnectionToMasterLauncher.GameStartInformation info) => HandleGameRestoreRequest(info, networkLogic));
            // Mirrors MasterSide: the master's success message completes the client's own
            // handshaker.
            networkLogic.HandshakeSuccessAction.Listener.RegisterMasterListener((BifrostClient client) =>
            {
                _handshaker.CompleteHandshake(client, true);
                Heard.Add("handshake success");
            });
            networkLogic.UpdateSessionOnClientsAction.Listener.RegisterMasterListener((BelvoraSession session) =>
            {
                Heard.Add($"session {session.TeamName}");
                // Forwards the received session to the running game through Ukiyo.
                Ukiyo.SendBelvoraSessionToGame(session);
            });
            Ukiyo.StopGameResponseReceivedAction.Listener.RegisterMasterListener((GameType game, ushort timeout) => HandleGameStopResponse(game, timeout, networkLogic));
            // RPCs are registered before StartHandshake so the master's reply to the handshake can
            // be handled.
            networkLogic.RegisterRpcs(world.Network);
            networkLogic.StartHandshake(PcName);
            NetworkLogic = networkLogic;
            // The handler is queued to the thread pool, so the network's disconnect callback
            // returns before a new connector is created.
            world.Network.ClientDisconnectedAction.Listener.RegisterMasterListener((BifrostClient client) =>
                ThreadPool.QueueUserWorkItem(callback => HandleConnectionToMasterLauncherClosed(world, host, networkLogic)));
        }

        private void HandleConnectionToMasterLauncherClosed(BifrostWorld world, string host, ConnectionToMasterLauncher networkLogic)
        {
            // Returns at once after Dispose, so shutting down a test never reconnects.
            if (!_autoReconnectEnabled) return;
            Heard.Add("master gone");
            if (_currentGame != GameType.Unknown)
            {
                // A game that is running is told to stop when the master is lost.
                Ukiyo.SendStopMessage(_currentGame);
            }
            // Reuses the same world and networkLogic, whose RPCs stay registered, so on reconnect
            // only the handshake is repeated; the new master records it as a fresh "handshake"
            // line.
            _connector = new MasterClientConnector(host, _masterPort, world, () =>
            {
                Heard.Add("reconnected");
                networkLogic.StartHandshake(PcName);
            });
        }

        private void HandleGameStartRequest(ConnectionToMasterLauncher.GameStartInformation info, ConnectionToMasterLauncher logic)
        {
            // Settings and offset are registered before the game starts so the game can pick them
            // up; the settings are copied into a new list.
            SettingsManager.RegisterSettingsAndOffset(new List<string>(info.Settings), info.Offset);
            _currentGame = info.GameToStart;
            // Start errors, such as a missing exe, go back to the master through SendClientError.
            GameHandler.StartGame(info.GameToStart, true, _samsaraPort, info.GameServerIp, info.GameServerPort, info.ClientId, info.UseTeleportMode, logic.SendClientError);
        }

        private void HandleGameRestoreRequest(ConnectionToMasterLauncher.GameStartInformation info, ConnectionToMasterLauncher logic)
        {
            SettingsManager.RegisterSettingsAndOffset(new List<string>(info.Settings), info.Offset);
            _currentGame = info.GameToStart;
            // Unlike a start, a restore also passes info.UserId.
            GameHandler.RestoreGame(info.GameToStart, true, _samsaraPort, info.GameServerIp, info.GameServerPort, info.UserId, info.ClientId, info.UseTeleportMode, logic.SendClientError);
        }

        private void HandleGameStopRequest()
        {
            _isGameClosing = true;
            // Only asks the game to stop; the process itself is stopped in HandleGameStopResponse
            // once the game answers.
            Ukiyo.SendStopMessage(_currentGame);
        }

        private void HandleGameStopResponse(GameType gameToStop, ushort stopTimeout, ConnectionToMasterLauncher logic)
        {
            // Cleared before stopping, so a later master disconnect sends no stop message for this
            // game.
            _currentGame = GameType.Unknown;
            bool success = GameHandler.StopGame(gameToStop, stopTimeout, out string errorMessage);
            // Reset only after StopGame returns, so a connection close during the stop still
            // counts as requested.
            _isGameClosing = false;
            // On failure the master gets the error text and no stopped message.
            if (!success)
            {
                logic.SendClientError(gameToStop, errorMessage);
                return;
            }
            logic.SendGameStoppedMessage(gameToStop);
        }

        private void HandleGameConnectionClosed()
        {
            // Any close outside a requested stop counts as a crash: the master is told first, then
            // the game handler deals with it.
            if (_isGameClosing) return;
            NetworkLogic?.SendGameCrashedMessage(_currentGame);
            GameHandler.HandleCrashedGame(_currentGame);
        }

        public void Dispose()
        {
            // Stops the test game with timeout 1 in case a test left it running; the result is
            // ignored.
            GameHandler.StopGame(StandInGame.Game, 1, out _);
            // Disabled before the connections close, so the disconnect handler returns at once.
            _autoReconnectEnabled = false;
            _world.Network.CloseAllConnections();
            _connector.Close();
            Ukiyo.Close();
        }
    }

    /// <summary>
    /// The stand-in game (stubs/Game) built beside the tests, put into the client launcher's folder as
    /// Data/Games/&lt;Game&gt;/&lt;Game&gt;.exe. The game is PretendGameForTests: the firewall check has
    /// no rules for it and lets the start go on without asking.
    /// </summary>
    internal static class StandInGame
    {
        public const GameType Game = GameType.PretendGameForTests;
        private const string Name = "ZalvaNor.GameStandIn";

        public static void Install(PathFinder pathFinder)
        {
            // The game folder comes from the PathFinder, the same place the launcher looks when
            // starting the game.
            string directory = pathFinder.GetPathToGame(Game);
            Directory.CreateDirectory(directory);
            // Copies the game assembly, its runtime files and the libraries it loads from the test
            // output folder, overwriting earlier copies.
            foreach (string file in new[] { Name + ".dll", Name + ".deps.json", Name + ".runtimeconfig.json", "UkiyoBifrost.dll",
                "ZalvaNor.Bifrost.dll", "ZalvaNor.Belvora.dll", "ZalvaNor.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(directory, file), true);
            // The executable is Name.exe on Windows and Name with no extension elsewhere. Either
            // way it lands on the launcher's exe path, which Find matches against.
            File.Copy(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? Name + ".exe" : Name),
                pathFinder.GetPathToGameExe(Game), true);
        }

        /// <summary>The running game started from the launcher folder, with its arguments (from /proc).</summary>
        public static (Process Process, string[] Args) Find(PathFinder pathFinder)
        {
            string exe = pathFinder.GetPathToGameExe(Game);
            // Scans /proc, so this only works where procfs exists, such as on Linux.
            foreach (string directory in Directory.GetDirectories("/proc"))
            {
                // Only entries with a numeric name are processes.
                if (!int.TryParse(Path.GetFileName(directory), out int pid)) continue;
                string[] commandLine;
                // cmdline holds NUL-separated arguments. A process may exit between listing and
                // reading, or be unreadable, so IO and permission errors just skip that entry.
                try { commandLine = File.ReadAllText(Path.Combine(directory, "cmdline")).Split('\0', StringSplitOptions.RemoveEmptyEntries); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                // argv[0] must equal the exe path; the remaining entries are the launcher's
                // arguments, which tests index into.
                if (commandLine.Length > 0 && commandLine[0] == exe)
                    return (Process.GetProcessById(pid), commandLine.Skip(1).ToArray());
            }
            throw new InvalidOperationException("game not running: " + exe);
        }
    }
}
