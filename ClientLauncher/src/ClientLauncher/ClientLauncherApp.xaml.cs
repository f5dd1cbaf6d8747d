/*
 * Runs the client side of the launcher as a WPF window: it sets up logging, reads a port override,
 * resolves the local directory, checks the firewall, starts the Ukiyo handler's server for talking
 * to the game, and then opens one Bifrost world and connector per master launcher host. Each
 * master connection that comes up gets a ConnectionToMasterLauncher, whose start, restore and stop
 * actions drive GameHandlerCore. Stopping takes two steps: a stop request forwards a stop message
 * to the game, and the game's stop response then stops it and answers the master that asked.
 * _hosts and _connectors are parallel lists matched by index, and _currentGame and _isGameClosing
 * track the one game that can run at a time. Host names and the PC name are kept in files, and
 * changing them tears down and rebuilds every master connection.
 */
using ZalvaNor.Bifrost;
using ZalvaNor.Bifrost.Handshake;
using ZalvaNor.Firewall.FirewallHelper;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.Serialization;
using ZalvaNor.LauncherCore.Logic;
using ZalvaNor.LauncherCore.Networking;
using ZalvaNor.LauncherCore.Util;
using ZalvaNor.ClientLauncher.Networking;
using ZalvaNor.YggBifrost.Networking;
using ZalvaNor.Math;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ClientLauncher
{
    /// <summary>
    /// Interaction logic for ClientLauncherApp.xaml
    /// </summary>
    public partial class ClientLauncherApp : Window
    {
        /// <summary>
        /// These three parts are combined into _clientLauncherVersion in the constructor, and that
        /// version is handed to every ConnectionToMasterLauncher.
        /// </summary>
        public const ushort MAJOR_VERSION = 1;
        public const ushort MINOR_VERSION = 1;
        public const ushort PATCH_VERSION = 0;

        private bool _ipChangeVisibility = false;
        /// <summary>
        /// This flag becomes true only at the end of the constructor. The text-changed handlers
        /// check it, so the boxes filled during construction do not enable the update button, and
        /// ConnectToGM writes GmHostBox only while it is still false.
        /// </summary>
        private bool _isLoaded = false;
        private SerializableVersion _clientLauncherVersion = SerializableVersion.INVALID_VERSION;

        /// <summary>
        /// This list is used when no host file exists. It must stay index-aligned with _connectors,
        /// because UpdateText and the reconnect path pair them by position.
        /// </summary>
        private List<string> _hosts = new List<string>() { "localhost" };
        /// <summary>
        /// This name is sent with every handshake, both on the first connect and on reconnect.
        /// </summary>
        private string? _chosenPcName = "";

        private PathFinder _pathFinder;
        private GameHandlerCore _gameHandler;
        /// <summary>
        /// Holds one world per host, in the same order as _hosts when built. _networkLogics instead
        /// grows as connections succeed, so its order follows the order in which connections
        /// complete.
        /// </summary>
        private List<BifrostWorld> _worlds = new List<BifrostWorld>();
        private List<MasterClientConnector> _connectors = new List<MasterClientConnector>();
        private List<ConnectionToMasterLauncher> _networkLogics = new List<ConnectionToMasterLauncher>();
        /// <summary>
        /// This stays false while the lists are being rebuilt, and UpdateText does nothing until it
        /// is true, so it never pairs half-filled lists.
        /// </summary>
        private bool _allConnectorsCreated = false;

        private SerializerManager _serializerManager = new SerializerManager();

        /// <summary>
        /// The port reported by the Ukiyo server callback, passed to the game on start and restore.
        /// </summary>
        private ushort _samsaraPort;
        private List<string> _settings;
        private bool _samsaraRunning = false;

        private UkiyoBifrostHandlerCore _ukiyoBifrostHandler;

        /// <summary>
        /// The master connection whose stop request was sent last; the stop response is answered
        /// through it.
        /// </summary>
        private ConnectionToMasterLauncher _stopRequestingLogic;

        /// <summary>
        /// Defaults to the shared master launcher port; a "-p" argument replaces it.
        /// </summary>
        private ushort _masterLauncherServerPort = MasterLauncherSettings.ServerPort;

        /// <summary>
        /// Unknown means no game is believed to be running. Start and restore set it, a stop
        /// response resets it, and the reconnect and crash paths read it.
        /// </summary>
        private GameType _currentGame = GameType.Unknown;

        private SettingsManager _settingsManager;

        /// <summary>
        /// These stream fields are kept so HandleCloseForInstallation can dispose them before
        /// closing.
        /// </summary>
        private StreamWriter? _pcNameWriter;
        private StreamReader? _hostReader;
        private StreamReader? _nameReader;
        private StreamWriter? _hostWriter;

        /// <summary>
        /// Static, so one handshaker is shared by every host world. HandleHandshakeSuccess
        /// completes handshakes on it.
        /// </summary>
        private static BifrostBaseHandshaker _handshaker = new BifrostBaseHandshaker();

        /// <summary>
        /// Set to false during teardown, both in ConnectToGM and on window closing, so disconnects
        /// caused by closing connections are not rebuilt.
        /// </summary>
        private bool _autoReconnectEnabled = true;
        private bool _isGameClosing = false;
        /// <summary>
        /// Guards _isGameClosing between the stop-request and stop-response handlers.
        /// </summary>
        private SmartReadWriteLock _gameClosingLock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);

        public ClientLauncherApp()
        {
            // Registered first so every later log call, including the ones from argument parsing,
            // reaches both the file and the console.
            RegisterLogger();
            ParseCommandLineArguments();

            _clientLauncherVersion = new SerializableVersion(MAJOR_VERSION, MINOR_VERSION, PATCH_VERSION, true);
            _pathFinder = new PathFinder(33533, "");
            string pathInRegistry = _pathFinder.ReadClientLauncherLocalDirectoryFromRegistry();
            // Treats the process as debugged when the full working directory contains both "bin"
            // and "Debug", for example a path ending in bin\Debug\; in that case the registry path
            // is ignored.
            bool debugged = Path.GetFullPath("./").Contains("bin") && Path.GetFullPath("./").Contains("Debug");

            if (string.IsNullOrWhiteSpace(pathInRegistry))
            {
                Log.LogInfo("[MasterLauncher] No local directory path in registry found!");
            }
            else if (debugged)
            {
                Log.LogInfo("[MasterLauncher] Found local directory in registry, but I don't change it because I think I am currently debugged!");
            }
            else
            {
                // Points the log file and the path finder at the same directory found in the
                // registry.
                LogToFile.LOCAL_DIRECTORY = pathInRegistry;
                Log.LogInfo($"[MasterLauncher] Local directory path in registry found {pathInRegistry}!");
                _pathFinder.LocalPath = pathInRegistry;
            }
            Log.LogInfo("So e.g. Hux1 should be located at " + _pathFinder.GetPathToGame(GameType.Huxley1));

            // Serializers are hooked into the shared manager before GameHandlerCore and each
            // ConnectionToMasterLauncher receive it.
            BelvoraSerializer.HookupSerializers(_serializerManager);

            // Runs before any network setup and can block on a message box until the user answers.
            CheckFullFirewall();

            _gameHandler = new GameHandlerCore(_pathFinder, _serializerManager);
            _settingsManager = new SettingsManager(_pathFinder);

            _ukiyoBifrostHandler = new UkiyoBifrostHandlerCore("ClientLauncherWorld", _pathFinder, GameType.Unknown, 
                ZalvaNor.Serialization.SerializableVersion.STANDARD_VERSION, _settingsManager, ZalvaNor.Belvora.BelvoraTracker.Instance);
            // A closed game link is routed to HandleGameConnectionClosed, which separates a
            // requested stop from a crash.
            _ukiyoBifrostHandler.GameNetworkStateChangedAction.Listener.RegisterListener(UkiyoBifrostHandlerCore.GameNetworkState.ConnectionToGameClosed, HandleGameConnectionClosed);
            // Registered once, so each stop response stops the game once, whatever the number of
            // master connections.
            _ukiyoBifrostHandler.StopGameResponseReceivedAction.Listener.RegisterMasterListener((GameType gameToStop, ushort timeout) => HandleGameStopResponse(gameToStop, timeout, _stopRequestingLogic));
            // OnBifrostSamsaraRunning records the port once the server reports it is running; the
            // start and restore handlers expect this to have happened.
            _ukiyoBifrostHandler.StartServer(OnBifrostSamsaraRunning);

            Log.LogInfo(Path.GetFullPath(_pathFinder.LocalPath));

            // InitializeComponent must come before any access to UpdateSettingsButton, PcNameBox,
            // RunStateLabel or GmHostBox, and ConnectToGM uses the last two.
            InitializeComponent();
            UpdateSettingsButton.IsEnabled = false;

            // Runs while _isLoaded is still false, so GmHostBox is filled from the host list
            // without enabling the update button.
            ConnectToGM();

            // The PC name is the first line of the name file, or the machine name when that file
            // does not exist.
            if (!File.Exists(_pathFinder.PcNameFilePath))
            {
                _chosenPcName = Environment.MachineName;
            }
            else
            {
                _nameReader = new StreamReader(_pathFinder.PcNameFilePath);
                _chosenPcName = _nameReader.ReadLine();
                _nameReader.Close();
            }

            // ReadLine returns null on an empty name file, and then this throws and construction
            // fails.
            PcNameBox.Text = _chosenPcName ?? throw new InvalidOperationException();

            _isLoaded = true;

        }

        private void CheckFullFirewall()
        {
           
            // I know this one is difficult to work with, because it does not allow launching without firewall rules set.
            // Therefore, the user has to decide here to set up the firewall or at least to cancel first.

            // On my test PCs it was unclear what is going right / wrong when the inital firewall update is going on.
            // So the user needs some feedback that then the Game can be launched

            #region Firewallupdate

            FullFirewallChecker firewallChecker = new FullFirewallChecker(_pathFinder.LocalPath, false);

            // When rules are missing the user is asked once. OK runs SetUpFirewall; Cancel only
            // logs a warning, and construction continues.
            if (!firewallChecker.IsFirewallUpToDate() )
            {
               // The box is shown with DefaultDesktopOnly and no owner, because the window's
               // components are not initialized yet at this point.
               if(MessageBox.Show("In order to use the software, it needs to be allowed access through the firewall. Admin rights are requested once to add those rules for the Windows firewall. Press OK to continue or Cancel to abort.", "FIREWALL SETUP", MessageBoxButton.OKCancel, MessageBoxImage.None, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.OK)
                {
                    firewallChecker.SetUpFirewall();
                } else
                {
                    Log.LogWarning("[ClientLauncherApp] The user refused to update the firewall!");
                }
            }
            #endregion
        }

        private void ParseCommandLineArguments()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Scans every argument for "-p" followed by a value. A trailing "-p" with no value is
            // ignored, and if "-p" appears more than once the last one wins.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-p" && i + 1 < args.Length)
                {
                    // ushort.Parse throws on non-numeric text or values above 65535, and the
                    // exception escapes the constructor. For example, "-p 40000" sets the port to
                    // 40000.
                    ushort port = ushort.Parse(args[i + 1]);
                    Log.LogInfo("[ClientLauncherApp.xaml.cs] The client launcher has been started with " +
                        $"a redirected masterlauncher default port: {port}");
                    _masterLauncherServerPort = port;
                }
            }
        }

        private void RegisterLogger()
        {
            // All three log levels share the same output: the log file plus the console.
            Log.InfoOutput = (string message) =>
            {
                LogToFile.WriteToLogFile(message);
                Console.WriteLine(message);
            };
            Log.WarningOutput = (string message) =>
            {
                LogToFile.WriteToLogFile(message);
                Console.WriteLine(message);
            };
            Log.ErrorOutput = (string message) =>
            {
                LogToFile.WriteToLogFile(message);
                Console.WriteLine(message);
            };
        }

        /// <summary>
        /// The game argument is ignored; only the port and the running flag are kept.
        /// </summary>
        private void OnBifrostSamsaraRunning(GameType game, ushort ukiyoPort)
        {
            _samsaraPort = ukiyoPort;
            _samsaraRunning = true;
        }

        private void GmIpBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only user edits made after construction enable the update button.
            if (_isLoaded)
            {
                UpdateSettingsButton.IsEnabled = true;
            }
        }

        private void UpdateSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateSettings();
        }

        private void UpdateSettings()
        {
            string strHosts = GmHostBox.Text;
            Log.LogInfo("Change Host list to " + strHosts);
            // Splits on commas without trimming, so "a, b" stores the hosts "a" and " b". An empty
            // box yields one empty host.
            string[] saHosts = strHosts.Split(',');

            // Rewrites the host file with one host per line, and ConnectToGM reads it back right
            // after.
            _hostWriter = new StreamWriter(_pathFinder.ClientHostNameFilePath);
            foreach (string host in saHosts)
            {
                _hostWriter.WriteLine(host);
            }
            _hostWriter.Close();

            // Stored before reconnecting so the new handshakes carry the edited name.
            _chosenPcName = PcNameBox.Text;
            _pcNameWriter = new StreamWriter(_pathFinder.PcNameFilePath);
            _pcNameWriter.WriteLine(PcNameBox.Text);
            _pcNameWriter.Close();

            UpdateSettingsButton.IsEnabled = false;

            ConnectToGM();
        }

        private void ConnectToGM()
        {
            // Tears down every world and connector before rebuilding from the host file.
            _allConnectorsCreated = false;
            // While this is false, HandleConnectionToMasterLauncherClosed returns at once for the
            // connections being closed here.
            _autoReconnectEnabled = false;
            foreach(MasterClientConnector connector in _connectors)
            {
                connector.Close();
            }
            foreach(BifrostWorld world in _worlds)
            {
                world.Network.CloseAllConnections();
            }
            _connectors.Clear();
            _worlds.Clear();
            _networkLogics.Clear();
            // With no requester left, a later stop response stops the game but sends no reply,
            // because of the null-conditional calls in HandleGameStopResponse.
            _stopRequestingLogic = null;
            // Blocks the calling thread, which is the UI thread when called from the button or key
            // handlers, for a second before reconnect handling is enabled again. Disconnect
            // callbacks run on the thread pool, and those that run within this window see the flag
            // off.
            Thread.Sleep(1000);
            _autoReconnectEnabled = true;

            // When the host file is missing, _hosts keeps its previous contents, which is
            // initially just "localhost".
            if (File.Exists(_pathFinder.ClientHostNameFilePath))
            {
                _hosts.Clear();
                _hostReader = new StreamReader(_pathFinder.ClientHostNameFilePath);
                while (!_hostReader.EndOfStream)
                {
                    // Every line becomes a host, empty lines included.
                    _hosts.Add(_hostReader.ReadLine());
                }
                Log.LogInfo("Read hosts " + ToCsv(_hosts));
                _hostReader.Close();
            }

            RunStateLabel.Content = "Connecting to " + ToCsv(_hosts);
            // The host box is filled only during construction, so an edit the user is typing is
            // never overwritten.
            if(!_isLoaded) GmHostBox.Text = ToCsv(_hosts) ?? "";

            foreach(string host in _hosts)
            {
                // Each host gets its own world, using the launcher Bifrost version and the shared
                // handshaker, plus its own serializer hookup.
                BifrostWorld hostWorld = new BifrostWorld("World To " + host, LauncherConnector.LAUNCHER_BIFROST_VERSION, new List<IShakeHands>() { _handshaker });
                _worlds.Add(hostWorld);
                BelvoraSerializer.HookupSerializers(hostWorld.SerializerManager);
                // The callback captures this iteration's world and host, so each connection builds
                // the logic that belongs to it.
                MasterClientConnector hostConnector = new MasterClientConnector(host, _masterLauncherServerPort,
                    hostWorld, () => OnMasterLauncherConnected(hostWorld, host));
                _connectors.Add(hostConnector);
            }
            _allConnectorsCreated = true;
        }

        private void OnMasterLauncherConnected(BifrostWorld world, string host)
        {
            Log.LogInfo("Connected");
            try
            {
                // Each master connection gets its own download manager for that host.
                LauncherDownloadManager downloadManager = new LauncherDownloadManager(host, _pathFinder);
                downloadManager.DownloadManagerStateChangeAction.Listener.RegisterListener(DownloadManagerCore.DownloadManagerState.CloseSoftwareForInstallation, HandleCloseForInstallation);
                downloadManager.UpdateDownloadProgressAction.Listener.RegisterListener(GameType.ClientLauncher, HandleClientLauncherDownloadUpdate);

                ConnectionToMasterLauncher networkLogic = new ConnectionToMasterLauncher(_gameHandler, _pathFinder, _clientLauncherVersion, downloadManager, _serializerManager);
                // Each listener captures its own networkLogic, so start, stop and restore replies
                // go back to the master that sent the request.
                networkLogic.StartGameAction.Listener.RegisterMasterListener((ConnectionToMasterLauncher.GameStartInformation gameInformation) => HandleGameStartRequest(gameInformation, networkLogic));
                networkLogic.GameStopReceivedAction.Listener.RegisterMasterListener(() => HandleGameStopRequest(networkLogic));
                networkLogic.RestoreGameAction.Listener.RegisterMasterListener((ConnectionToMasterLauncher.GameStartInformation gameInformation) => HandleGameRestoreRequest(gameInformation, networkLogic));
                networkLogic.HandshakeSuccessAction.Listener.RegisterMasterListener((BifrostClient client) => HandleHandshakeSuccess(client));
                networkLogic.UpdateSessionOnClientsAction.Listener.RegisterMasterListener((BelvoraSession updatedSession) => HandleSessionUpdateReceived(updatedSession));
                // RPCs are registered on the host world before the handshake starts.
                networkLogic.RegisterRpcs(world.Network);
                // Dispatcher.Invoke runs UpdateText on the label's UI thread, which WPF requires
                // when setting Content from a network callback.
                RunStateLabel.Dispatcher?.Invoke(UpdateText);
                networkLogic.StartHandshake(_chosenPcName);
                _networkLogics.Add(networkLogic);
                // The disconnect handling is queued on the thread pool, so reconnect work runs off
                // the network callback's thread.
                world.Network.ClientDisconnectedAction.Listener.RegisterMasterListener((BifrostClient client) =>
                {
                    ThreadPool.QueueUserWorkItem((callback) =>
                    {
                        HandleConnectionToMasterLauncherClosed(world, host, networkLogic);
                    });
                });
            }
            catch (Exception e)
            {
                // Any failure here leaves that host connected but without a
                // ConnectionToMasterLauncher; the error is only logged.
                Log.LogError("There was an exception when building up the infrastructure for communicating with " +
                    $"{host}: {e}");
            }

        }

        private void HandleClientLauncherDownloadUpdate(GameType clientLauncherGameType, int downloadProgress)
        {
            try
            {
                // For example, a progress value of 42 shows "Downloading update: 42 %".
                RunStateLabel.Dispatcher.Invoke(() => RunStateLabel.Content = $"Downloading update: {downloadProgress} %");
            }
            catch (Exception e)
            {
                Log.LogError("[ClientLauncherApp] There was a problem when updating the" +
                    $" download progress display: {e}");
            }
        }

        private void HandleSessionUpdateReceived(BelvoraSession updatedSession)
        {
            // Forwards a session received from any master to the game through the Ukiyo handler.
            _ukiyoBifrostHandler.SendBelvoraSessionToGame(updatedSession);
        }

        private void HandleHandshakeSuccess(BifrostClient client)
        {
            // Completes the handshake on the shared static handshaker and marks it as successful.
            _handshaker.CompleteHandshake(client, true);
        }

        private void HandleConnectionToMasterLauncherClosed(BifrostWorld world, string disconnectedHost, ConnectionToMasterLauncher connectionToMasterLauncher)
        {
            if (!_autoReconnectEnabled)
            {
                return;
            }
            Log.LogWarning($"Connection to master launcher {disconnectedHost} closed! Trying to reconnect");
            // FindIndex returns -1 when the host is no longer listed, for example after
            // ConnectToGM cleared the lists; that old connection is not rebuilt.
            int indexOfDisconnected = _hosts.FindIndex((string hostName) => hostName == disconnectedHost);
            if (indexOfDisconnected < 0)
            {
                return;
            }
            // Removes the host and the connector at the same index, which keeps the two lists
            // aligned. The host is then appended at the end, so for hosts [a,b,c], a drop of b
            // leaves [a,c,b].
            _hosts.RemoveAt(indexOfDisconnected);
            _connectors.RemoveAt(indexOfDisconnected);
            // If any master drops while a game is running, the game is sent a stop message.
            if (_currentGame != GameType.Unknown)
            {
                _ukiyoBifrostHandler.SendStopMessage(_currentGame);
            }
            // Reuses the same world and the same ConnectionToMasterLauncher, so a reconnect only
            // restarts the handshake.
            MasterClientConnector hostConnector = new MasterClientConnector(disconnectedHost, _masterLauncherServerPort,
                    world, () => HandleReconnectedToMasterLauncher(disconnectedHost, connectionToMasterLauncher));
            _connectors.Add(hostConnector);
            _hosts.Add(disconnectedHost);
            RunStateLabel.Dispatcher?.Invoke(UpdateText);
        }

        private void HandleReconnectedToMasterLauncher(string host, ConnectionToMasterLauncher connectionToMasterLauncher)
        {
            Log.LogInfo("Reconnected to master launcher " + host);
            RunStateLabel.Dispatcher?.Invoke(UpdateText);
            // Uses the current PC name, including one changed since the first connect.
            connectionToMasterLauncher.StartHandshake(_chosenPcName);
        }

        /// <summary>
        /// The settings are kept in _settings; a restore request replaces them with its own.
        /// </summary>
        private void HandleGameStartRequest(ConnectionToMasterLauncher.GameStartInformation gameInfo, ConnectionToMasterLauncher logic)
        {
            // _samsaraPort is only valid once OnBifrostSamsaraRunning has run.
            Log.AssertInfo(_samsaraRunning, "Ukiyo Bifrost is not running");
            string host = gameInfo.GameServerIp;
            Log.LogInfo("Received request to start game that will connect to " + host);
            ushort port = gameInfo.GameServerPort;
            GameType game = gameInfo.GameToStart;
            _settings = new List<string>(gameInfo.Settings);
            Vector3 offset = gameInfo.Offset;
            ushort clientId = gameInfo.ClientId;
            bool useTeleportMode = gameInfo.UseTeleportMode;
            _settingsManager.RegisterSettingsAndOffset(_settings, offset);

            // A second start while a game is recorded as running is only logged, and the recorded
            // game is then overwritten.
            if (_currentGame != GameType.Unknown)
            {
                Log.LogInfo($"Trying to start {game}, but {_currentGame} should still be running.");
            }
            _currentGame = game;

            Log.LogInfo($"MasterLauncher requested to start game {game}");

            // Errors raised while starting are reported back through the requesting master's
            // SendClientError.
            _gameHandler.StartGame(game, true, _samsaraPort, host, port, clientId, useTeleportMode, logic.SendClientError);
        }

        /// <summary>
        /// Fires whenever the game's Bifrost link closes (ConnectionToGameClosed). _isGameClosing
        /// separates a stop this launcher requested from a crash, and only a crash is reported to
        /// every connected master.
        /// </summary>
        private void HandleGameConnectionClosed()
        {
            // if another game is already closing, it was requested by us. No need
            if (_isGameClosing) return;

            Log.LogInfo($"The connection to the game has been closed unexpectedly!");
            // A crash is reported to every connected master, not only to the one that started the
            // game.
            foreach (ConnectionToMasterLauncher networkLogic in _networkLogics)
            {
                networkLogic.SendGameCrashedMessage(_currentGame);
            }
            _gameHandler.HandleCrashedGame(_currentGame);
        }

        private void HandleGameRestoreRequest(ConnectionToMasterLauncher.GameStartInformation gameInfo, ConnectionToMasterLauncher connectionToMasterLauncher)
        {
            // Follows the same steps as a start request, but passes the user id on to RestoreGame.
            Log.AssertInfo(_samsaraRunning, "Ukiyo Bifrost is not running");
            string host = gameInfo.GameServerIp;
            ushort port = gameInfo.GameServerPort;
            GameType game = gameInfo.GameToStart;
            ulong userId = gameInfo.UserId;
            ushort clientId = gameInfo.ClientId;
            Vector3 offset = gameInfo.Offset;
            bool useTeleportMode = gameInfo.UseTeleportMode;
            _settings = new List<string>(gameInfo.Settings);
            _settingsManager.RegisterSettingsAndOffset(_settings, offset);

            if (_currentGame != GameType.Unknown)
            {
                Log.LogInfo($"Trying to restore {game}, but {_currentGame} should still be running.");
            }
            _currentGame = game;

            Log.LogInfo($"MasterLauncher requested to restore game {game} with user id {userId}");
            // Restore errors are reported back to the master that asked for the restore.
            _gameHandler.RestoreGame(game, true, _samsaraPort, host, port, userId, clientId, useTeleportMode, connectionToMasterLauncher.SendClientError);
        }

        private void HandleGameStopRequest(ConnectionToMasterLauncher logic)
        {
            // Under the write lock, the flag is set before the stop message is sent, so the game
            // link closing after it is not reported as a crash.
            _gameClosingLock.ExecuteWithWriteLock(() =>
            {
                Log.LogInfo("Received stop game request");
                _isGameClosing = true;
                // If several masters send a stop, the last one gets the reply.
                _stopRequestingLogic = logic;
                _ukiyoBifrostHandler.SendStopMessage(_currentGame);
            });
        }

        private void HandleGameStopResponse(GameType gameToStop, ushort stopTimeout, ConnectionToMasterLauncher logic)
        {
            Log.LogInfo($"Received stop response: {gameToStop} timeout {stopTimeout}");

            // A mismatch is only logged. _currentGame is cleared in any case, and the game named
            // in the response is the one stopped.
            if (_currentGame != gameToStop)
            {
                Log.LogWarning($"Trying to stop game {gameToStop}, but {_currentGame} is supposed to run currently");
            }
            _currentGame = GameType.Unknown;
            
            // no difference between write lock and normal lock, but if it ever is changed, two game closures will happen otherwise.
            _gameClosingLock.ExecuteWithWriteLock(() =>
            {
                string errorMessage;
                // The flag is cleared only after StopGame returns, so a link that closes during
                // the stop is still treated as requested.
                bool success = _gameHandler.StopGame(gameToStop, stopTimeout, out errorMessage);
                _isGameClosing = false;
                if (!success)
                {
                    // logic is null when no stop was requested since the last rebuild; in that
                    // case no reply is sent.
                    logic?.SendClientError(gameToStop, errorMessage);
                    return;
                }
                logic?.SendGameStoppedMessage(gameToStop);
            });
        }

        private void UpdateText()
        {
            // Builds "host: state" pairs by index. For hosts [a,b] the label reads "a: X, b: Y",
            // with the trailing ", " trimmed off.
            if (_allConnectorsCreated)
            {
                Log.AssertInfo(_connectors.Count == _hosts.Count, "_connectors.Count != _hosts.Count");
                string text = "";
                for(int i = 0; i < _connectors.Count; i++)
                {
                    MasterClientConnector connector = _connectors[i];
                    string host = _hosts[i];
                    text += $"{host}: {connector.CurrentState}, ";
                }
                text = text.TrimEnd().TrimEnd(',');
                RunStateLabel.Content = text;
            }
        }

        private void PcNameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            
            // Like the host box, this only enables the button after construction.
            if (_isLoaded)
            {
                UpdateSettingsButton.IsEnabled = true;
            }

        }

        private void ClientLauncher_Closing(object sender, EventArgs e)
        {
            Log.LogInfo("[ClientLauncher] Handling program closing");
            // Disabled first, so disconnects caused by closing below do not start reconnects.
            _autoReconnectEnabled = false;
            foreach(BifrostWorld world in _worlds)
            {
                world.Network.CloseAllConnections();
                Log.LogInfo("[ClientLauncher] Closed connection for world " + world.WorldName);
            }
            foreach(MasterClientConnector connector in _connectors)
            {
                connector.Close();
            }
            _ukiyoBifrostHandler.Close();
        }

        /// <summary>
        /// Never returns null. For example, ["a","b"] gives "a,b", and an empty list gives "".
        /// </summary>
        private string? ToCsv(List<string> list)
        {
            string text = "";
            foreach (string s in list)
            {
                text += s + ",";
            }
            text = text.TrimEnd(',');
            return text;
        }

        private void GmHostBox_OnKeyDown(object sender, KeyEventArgs e)
        {
           
            // Enter applies the settings at once, as the button does, even while the button is
            // disabled.
            if (e.Key == Key.Enter)
            {
                UpdateSettings();
            }

        }

        private void HandleCloseForInstallation( )
        {
           
            // Runs on the UI thread, disposes any held streams, and then closes the window.
            RunStateLabel.Dispatcher?.Invoke(() =>
            {
                Log.LogInfo("[ClientLauncher] Closing for install");
                _hostReader?.Dispose();
                _nameReader?.Dispose();
                _pcNameWriter?.Dispose();
                _hostWriter?.Dispose();
                Close();
            });
        }

        private void FixFirewallButton_Click(object sender, RoutedEventArgs e)
        {
            
           // Calls FixFirewall for the launcher executable and for each of the three game
           // executables in turn.
           string strPathToLauncherNetshRunner = _pathFinder.PathToLauncherNetshRunner;

            // Only the launcher path has its slashes changed to backslashes; the game paths are
            // passed as PathFinder returns them.
            string  fullPath = Path.Combine(_pathFinder.LocalPath, "ClientLauncher.exe").Replace("/", "\\");
            FirewallHelper helper = new FirewallHelper(GameType.ClientLauncher, fullPath, strPathToLauncherNetshRunner, false);
            helper.FixFirewall();

            fullPath = _pathFinder.GetPathToGameExe(GameType.Huxley1);
            helper = new FirewallHelper(GameType.Huxley1, fullPath, strPathToLauncherNetshRunner, false);
            helper.FixFirewall();

            fullPath = _pathFinder.GetPathToGameExe(GameType.Huxley2);
            helper = new FirewallHelper(GameType.Huxley2, fullPath, strPathToLauncherNetshRunner, false);
            helper.FixFirewall();

            fullPath = _pathFinder.GetPathToGameExe(GameType.Huxmanji);
            helper = new FirewallHelper(GameType.Huxmanji, fullPath, strPathToLauncherNetshRunner, false);
            helper.FixFirewall();

        }

        private void LauncherLogButton_Click(object sender, RoutedEventArgs e)
        {
            string fullPath = _pathFinder.GetLogFilePathForLauncher().Replace("/", "\\");
            // The path is converted to backslashes and opened with explorer.exe.
            Process.Start("explorer.exe", fullPath);
        }

        private void Huxley1LogButton_Click(object sender, RoutedEventArgs e)
        {
            string fullPath =  _pathFinder.GetLogFilePathForGame(GameType.Huxley1).Replace("/", "\\");
            Process.Start("explorer.exe", fullPath);
        }

        private void Huxley2LogButton_Click(object sender, RoutedEventArgs e)
        {
            string fullPath = _pathFinder.GetLogFilePathForGame(GameType.Huxley2).Replace("/", "\\");
            Process.Start("explorer.exe", fullPath);
        }

        private void HuxmanjiLogButton_Click(object sender, RoutedEventArgs e)
        {
            string fullPath = _pathFinder.GetLogFilePathForGame(GameType.Huxmanji).Replace("/", "\\");
            Process.Start("explorer.exe", fullPath);
        }
    }
}
