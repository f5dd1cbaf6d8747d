/*
 * Runs the launcher's main window. The constructor sets up logging, command-line overrides, the
 * local directory, GUI images, listeners, the download file server, a tick clock and the launcher
 * network server, then shows the start view. A background clock thread fires Tick every TickLength
 * milliseconds. It then runs the shared MainThreadDispatcher on the UI thread, so queued work
 * reaches the window there. OnBackendConnected and OnBackendDisconnected keep reconnecting to the
 * backend unless DisableBackendReconnect is set, and UpdateConnectionStatus picks the status icon.
 * Overlay views save the window background in _oldBackground, RestoreMainView puts it back, and
 * closing the window stops the clock, notifies the backend, closes connections and kills the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalvaNor.Bifrost;
using ZalvaNor.Crypto;
using ZalvaNor.Belvora.Session;
using ZalvaNor.LauncherCore.Networking;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;
using LauncherApp;
using LauncherApp.Utils;
using LauncherApp.Views;
using LauncherApp.Views.MainViewControls;
using MasterLauncher.Views.GameSettings;
using MasterLauncher.Views.PlayAreaViews;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LauncherApp.Logic;

namespace LauncherApp
{
    /// <summary>
    /// Interaction logic for MasterLauncher.xaml
    /// </summary>
    public partial class MasterLauncher : Window
    {
        /// <summary>
        /// Serves the local download directory over HTTP. It is created in SetUpFileServer and
        /// stopped in the Closed handler, whose null-conditional call allows for a close before it
        /// exists.
        /// </summary>
        private SimpleHttpServer _httpServer;

        /// <summary>
        /// Clock period in milliseconds. ClockThread sleeps this long before each tick, so ticks
        /// come at most about ten times a second.
        /// </summary>
        public static readonly int TickLength = 100;
        /// <summary>
        /// Backend state changes. SetUpListeners maps each value to its handler.
        /// </summary>
        public enum AppUpdates { ConnectedToBackend, LostBackendConnection }
        /// <summary>
        /// Requests to the window that reach Close and OnNewLocationName through the
        /// ListenerOnMainThread registrations in SetUpListeners, rather than by calling those
        /// methods directly.
        /// </summary>
        private enum Signals { CloseWindow, UpdateLocation }

        /// <summary>
        /// Shared dispatcher. It must be assigned before StartClock, because the clock thread calls
        /// DispatchOnMainThread on it every tick.
        /// </summary>
        private MainThreadDispatcher _dispatcher;
        private Thread _clockThread;

        /// <summary>
        /// Set together with YggClientForHandshake when a handshake start arrives. Both can be read
        /// from outside the window.
        /// </summary>
        public bool HandshakeRequestReceived { get; private set; }
        /// <summary>
        /// Client of the latest handshake start. The login callback in
        /// HandleYggHandshakeStartReceived reads this property when it runs, not the client
        /// parameter it was started with.
        /// </summary>
        public BifrostClient YggClientForHandshake { get; private set; }

        /// <summary>
        /// Raised with ConnectedToBackend or LostBackendConnection to switch the deactivate button
        /// and the status icon.
        /// </summary>
        public RegistrableAction<AppUpdates> AppChanges = new RegistrableAction<AppUpdates>();
        private RegistrableAction<Signals> _windowSignals = new RegistrableAction<Signals>();
        public RegistrableAction ClosingApplicationAction { get; } = new RegistrableAction();

        /// <summary>
        /// Invoked once per tick on the clock thread, not the UI thread. Listeners that touch
        /// controls must go through a dispatcher.
        /// </summary>
        public RegistrableAction Tick = new RegistrableAction();
        public RegistrableAction HandshakeStartReceivedAction = new RegistrableAction();

        /// <summary>
        /// Cleared by the Closed handler. It is volatile so the clock thread sees the change at its
        /// next loop check.
        /// </summary>
        private volatile bool _runThread = true;

        /// <summary>
        /// Name shown in LocationNameTextBlock and written to the location file. UpdateLocationName
        /// sets it before signalling OnNewLocationName.
        /// </summary>
        private string _locationName;
        private string _pathToLocationNameFile;

        // Loaded GUI Images
        private ImageSource _deactivateLauncherButtonSource, _deactivateLauncherButtonHoverSource;
        /// <summary>
        /// Icons for the five states that UpdateConnectionStatus can show.
        /// </summary>
        private ImageSource _backendIconOnlineSource, _backendIconUploadingSessionsSource, _backendIconUploadFailedSource, _backendIconOfflineSource, _backendIconUploadNeededSource;
        
        // Play area config
        private PlayAreaView _playAreaView;

        // Client settings
        private GameSettingsView _gameSettingsView;
        /// <summary>
        /// True while the settings view fills the window. It stops a second settings click from
        /// saving the settings background as _oldBackground.
        /// </summary>
        private bool _currentlyShowingGameSettings=false;

        public MasterLauncher()
        {
            // LogToFile starts out waiting for a file path, and every branch of
            // DetermineLocalDirectory releases it. Log calls made before then, such as those in
            // ParseCommandLineArguments, already have their outputs set.
            SetUpLogging();
            // Runs before RPC registration, DetermineTitle and SetUpPhantomServer, which read
            // YggIP and ServerPort.
            ParseCommandLineArguments();
            MasterLauncherApp.LauncherBifrost.RegisterRpcs(MasterLauncherApp.LauncherWorld.Network);

            MasterLauncherApp.ComputerManager.RegisterLauncherWorld(MasterLauncherApp.LauncherWorld);
            // Runs before the location file path is read, since it may replace
            // PathFinder.LocalPath.
            DetermineLocalDirectory();
            _pathToLocationNameFile = MasterLauncherApp.PathFinder.PathToLocationNameFile;

            // Named controls exist only after this call, so every later step that touches a
            // control must come after it.
            InitializeComponent();
            DetermineTitle();
            LoadGuiImages();

            // Hidden at start; OnConnectedToBackend enables and shows it.
            ChangeDeactivateLauncherActivity(false);
            SetUpListeners();
            LoadLocationName();

            MasterLauncherApp.LauncherWindow = this;
            UpdateDisplayedLicenseInformation();

            // Assigned before StartClock, so the first tick never finds the dispatcher null.
            _dispatcher = MainThreadDispatcher.Instance;
            SetUpFileServer();

            StartClock();

            // Opens the launcher network on MasterLauncherSettings.ServerPort, which a -p argument
            // may have changed.
            SetUpPhantomServer();
            MasterLauncherApp.IsConnectedToBackend = false;
            MasterLauncherApp.LauncherContentControl = ContentControl;
            DisplayHostNameAndIP();
            ContentControl.Content = new StartView();
        }

        private void DetermineTitle()
        {
            // Example: a version of 2.3.1 makes the title end in (v 2.3.1).
            Title = $"ZALVANOR Launcher (v {MasterLauncherApp.MasterLauncherVersion.Major}.{MasterLauncherApp.MasterLauncherVersion.Minor}.{MasterLauncherApp.MasterLauncherVersion.Patch})";
            // When rerouted, the title also names the redirected YggIP.
            if (MasterLauncherApp.IsYggReRouted)
            {
                Title += " REROUTED FOR TESTING TO: " + MasterLauncherApp.YggIP;
            }
        }


        private void DetermineLocalDirectory()
        {
            // An empty or whitespace value means no directory is stored. Every branch below clears
            // WaitingForFilePath.
            string localDir = MasterLauncherApp.PathFinder.ReadMasterLauncherLocalDirectoryFromRegistry();
            // A working directory path containing both bin and Debug, such as one ending in
            // bin\Debug\, counts as a debug run and keeps the default directory. The test is
            // case-sensitive.
            bool isInDebug = Path.GetFullPath("./").Contains("bin") && Path.GetFullPath("./").Contains("Debug");
            if (String.IsNullOrWhiteSpace(localDir))
            {
                LogToFile.WaitingForFilePath = false;
                Log.LogInfo("[MasterLauncher] No local directory path in registry found!");
            }
            else
            {
                if (isInDebug)
                {
                    LogToFile.WaitingForFilePath = false;
                    Log.LogInfo("[MasterLauncher] Found local directory in registry, but I don't change it because I think I am currently debugged!");
                }
                else
                {
                    // Log files, crypto files and PathFinder all switch to the registry directory
                    // together.
                    LogToFile.LOCAL_DIRECTORY = localDir;
                    CryptoUtil.LOCAL_DIRECTORY = localDir;
                    LogToFile.WaitingForFilePath = false;
                    Log.LogInfo("[MasterLauncher] Local directory path in registry found " + localDir + "!");

                    MasterLauncherApp.PathFinder.LocalPath = localDir;
                }
            }

            // Logs one resolved game path as a visible check of which directory is now in use.
            Log.LogInfo("So e.g. Hux1 should be located at " + MasterLauncherApp.PathFinder.GetPathToGame(GameType.Huxley1));
        }

        private void DisplayHostNameAndIP()
        {
            // Cleared first, so a failure below leaves the block empty rather than showing stale
            // text.
            HostNameTextBlock.Text = "";

            try
            {
                string hostname = Dns.GetHostName();
                string ipAddress = "";

                IPAddress[] adrList = Dns.GetHostAddresses(hostname);
                foreach (IPAddress address in adrList)
                {
                    // Only the first IPv4 address is shown. With none, the text ends in empty
                    // parentheses, as in Hostname: NAME ().
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipAddress = address.ToString();
                        break;
                    }
                }

                HostNameTextBlock.Text = $"Hostname: {hostname} ({ipAddress})";
            }
            catch (Exception e)
            {
                Log.LogError(
                    "[MasterLauncher.xaml.cs] There was an error when trying to set the " +
                    $"displayed Hostname and IP: {e}");
            }
        }


        private void StartClock()
        {
            // The clock runs on its own thread until _runThread is cleared or the process is
            // killed.
            _clockThread = new Thread(ClockThread);
            _clockThread.Start();
        }


        /// <summary>
        /// The "*" host prefix listens on every interface of the download port, so game PCs on the
        /// LAN can fetch from /ZalvaNor/Downloads/.
        /// </summary>
        private void SetUpFileServer()
        {
            var prefixUrl = "http://*:" + MasterLauncherApp.PortForDownloadServer + "/ZalvaNor/Downloads/";
            // Serves files from LocalDownloadDirectoryPrefix on the same port that is used in the
            // prefix.
            _httpServer = new SimpleHttpServer(MasterLauncherApp.PathFinder.LocalDownloadDirectoryPrefix, MasterLauncherApp.PortForDownloadServer, prefixUrl,
                MasterLauncherApp.PathFinder);
        }


        private void LoadLocationName()
        {
            // Without a location file, the name block keeps the state it has from XAML.
            if (!File.Exists(_pathToLocationNameFile))
            {
                return;
            }

            StreamReader file = new StreamReader(_pathToLocationNameFile);
            // Only the first line counts as the name. An empty file gives null, because ReadLine
            // returns null at the end of the stream.
            _locationName = file.ReadLine();
            file.Close();

            SetLocationName(_locationName);
        }

        private void SetUpListeners()
        {
            // Close and OnNewLocationName are registered on ListenerOnMainThread, so code that
            // raises these signals never calls them directly.
            _windowSignals.ListenerOnMainThread.RegisterListener(Signals.CloseWindow, Close);
            _windowSignals.ListenerOnMainThread.RegisterListener(Signals.UpdateLocation, OnNewLocationName);

            AppChanges.ListenerOnMainThread.RegisterListener(AppUpdates.LostBackendConnection, OnLostBackendConnection);
            AppChanges.ListenerOnMainThread.RegisterListener(AppUpdates.ConnectedToBackend, OnConnectedToBackend);

            // A new computer without version data starts a round of version requests. A client
            // launcher with a wrong version starts an update.
            MasterLauncherApp.ComputerManager.NewComputerWithoutVersionInformationAction.Listener.RegisterMasterListener(
                CollectDataFromNewClients);
            MasterLauncherApp.ComputerManager.NewClientWithWrongVersionAction.Listener.RegisterMasterListener(StartClientLauncherUpdate);
            // Client connection errors are shown in one message box each time this event is
            // raised.
            MasterLauncherApp.LauncherBifrost.ClientErrorReceivedAction.ListenerOnMainThread.RegisterMasterListener(HandleClientErrors);
            MasterLauncherApp.YggHandshaker.StartHandshakeAction.Listener.RegisterMasterListener(HandleYggHandshakeStartReceived);
        }

        private void StartClientLauncherUpdate(Computer pcWithIncorrectClientLauncherVersion)
        {
            // Pushes the expected client launcher version to the computer that reported a
            // different one.
            MasterLauncherApp.ClientLauncherUploader.UpdateGameOnClient(pcWithIncorrectClientLauncherVersion, GameType.ClientLauncher ,MasterLauncherApp.ExpectedClientLauncherVersion);
        }

        private void ParseCommandLineArguments()
        {
            // args[0] is the program path, so only later entries can match a flag.
            string[] args = Environment.GetCommandLineArgs();

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // Each flag uses the next entry as its value, and the bounds check ignores a flag
                // given last. For example, -y followed by a host sets YggIP to that host. The
                // value entry is not skipped, so it is also compared against the flags.
                if (arg == "-y" && i + 1 < args.Length)
                {
                    string newIp = args[i + 1];
                    Log.LogInfo("[MasterLauncher.xaml.cs] The launcher has been started with a redirected ygg IP: " + newIp);
                    MasterLauncherApp.YggIP= newIp;
                }

                if (arg == "-yPort" && i + 1 < args.Length)
                {
                    // ushort.Parse throws for text that is not a whole number from 0 to 65535, for
                    // example -yPort 70000.
                    var newPort = ushort.Parse(args[i + 1]);
                    Log.LogInfo($"[MasterLauncher.xaml.cs] The launcher has been started with a redirected ygg Port: {newPort}");
                    MasterLauncherApp.YggPort = newPort;
                }

                if (arg == "-p" && i + 1 < args.Length)
                {
                    var newPort = ushort.Parse(args[i + 1]);
                    Log.LogInfo("[MasterLauncher.xaml.cs] The launcher has been started with a" +
                                $" non-default launcher port: {newPort}");
                    // SetUpPhantomServer reads this later in the constructor when it starts the
                    // server.
                    MasterLauncherSettings.ServerPort = newPort;
                }
            }
        }

        private void SetUpLogging()
        {
            LogToFile.WaitingForFilePath = true;
            // Info, warning and error messages all go to both the log file and the console.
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

        private void HandleYggHandshakeStartReceived(BifrostClient client)
        {
            Log.LogInfo("[ML] Handshake start received");
            // Stored before any check, so the client is kept even when the login step below is
            // skipped.
            YggClientForHandshake = client;
            HandshakeRequestReceived = true;

            // Before the main view is reached, the handshake is only recorded here. Past it, the
            // stored licence token is checked at once.
            if (MasterLauncherApp.ReachedMainView)
            {
                Log.LogInfo("[ML] The user is already beyond the log-in page. Try to log in with the license token and show errors if something goes wrong");
                var token = MasterLauncherApp.LicenseHandler.GetBackendToken();
                // Login callback with two results: whether the token is valid, and the launcher
                // version the backend expects.
                void OnLoginSuccess(bool isValid, SerializableVersion expectedVersion)
                {
                    Log.LogInfo($"[ML] Login with token success: {isValid}");
                    if (isValid)
                    {
                        // A valid token with a matching version completes the handshake with
                        // success and reports it to the backend.
                        if (MasterLauncherApp.MasterLauncherVersion.Equals(expectedVersion)) //so everything is fine
                        {
                            MasterLauncherApp.YggHandshaker.CompleteHandshake(YggClientForHandshake, true);
                            MasterLauncherApp.BackendConnectionManager.SendHandshakeSuccess();
                        }
                        else //so the token is valid but we need a new client because version update
                        {
                            Log.LogInfo($"[ML] The token is valid but the version is not up-to-date");
                            // Set before the connections close, so OnBackendDisconnected does not
                            // start a new connector.
                            MasterLauncherApp.DisableBackendReconnect = true;
                            MasterLauncherApp.YggHandshaker.CompleteHandshake(YggClientForHandshake, false);
                            // MessageBox.Show blocks until the user closes it, so the backend link
                            // is dropped only after that.
                            MessageBox.Show(UserMessages_eng.MasterLauncherOldVersionRestart,
                                UserMessages_eng.MasterLauncherOldVersionRestart_Caption);
                            MasterLauncherApp.BackendWorld.Network.CloseAllConnections();
                            MasterLauncherApp.IsConnectedToBackend = false;
                        }
                    }
                    else //so the token is not valid and we need to delete the token
                    {
                        // An invalid token stops reconnects, fails the handshake, drops the
                        // backend link, and deletes the local licence, so the next start goes back
                        // to activation.
                        MasterLauncherApp.DisableBackendReconnect = true;
                        MasterLauncherApp.YggHandshaker.CompleteHandshake(YggClientForHandshake, false);
                        MessageBox.Show(UserMessages_eng.LicenseSuddenlyInvalid,
                            UserMessages_eng.LicenseSuddenlyInvalid_Caption);
                        MasterLauncherApp.BackendWorld.Network.CloseAllConnections();
                        MasterLauncherApp.IsConnectedToBackend = false;
                        MasterLauncherApp.LicenseHandler.DeleteLicense();
                    }
                }

                // The result reaches OnLoginSuccess with the validity flag and the expected
                // version.
                MasterLauncherApp.Validator.LoginWithToken(token, OnLoginSuccess);
            }
            // Raised for every handshake start, whether or not the login step ran.
            HandshakeStartReceivedAction.BeginInvoke();
        }

        private void SetLocationName(string locationName)
        {
            // Made visible whenever a name is set, because the block may start hidden when no
            // location file exists.
            LocationNameTextBlock.Visibility = Visibility.Visible;
            LocationNameTextBlock.Text = locationName;
        }

        private void OnConnectedToBackend()
        {
            // The status icon is updated first, then the deactivate button is enabled and shown.
            UpdateConnectionStatus(true);

            DeactivateLauncherButton.IsEnabled = true;
            DeactivateLauncherButton.Visibility = Visibility.Visible;
        }

        private void OnLostBackendConnection()
        {
            UpdateConnectionStatus(false);

            // Collapsed removes the button from layout, unlike the Hidden state set by
            // ChangeDeactivateLauncherActivity(false).
            DeactivateLauncherButton.Visibility = Visibility.Collapsed;
        }

        private void CollectDataFromNewClients()
        {
            var gameHandler = MasterLauncherApp.GameHandler;
            // If game data is not loaded yet, this method reruns once when GameDataLoadedAction
            // fires, and stops here for now.
            if (!gameHandler.HasGameData)
            {
                gameHandler.GameDataLoadedAction.Listener.RegisterSingleUseMasterListener(CollectDataFromNewClients);
                return;
            }

            var expectedVersions = gameHandler.GameData;

            ClientLauncherConnectionManager launcherBifrost = MasterLauncherApp.LauncherBifrost;
            // Every game type in the loaded data counts as supported. Duplicate entries in the
            // data would repeat here.
            List<GameType> supportedGameTypes = new List<GameType>();
            foreach (var expectedVersion in expectedVersions)
            {
                GameType gameType = expectedVersion.Game;
                supportedGameTypes.Add(gameType);
            }

            // Each PC without version data gets the supported games registered, then one request
            // for each game it has no version for. Example: with types A and B and a PC that
            // already knows A, only B is requested.
            foreach (var pc in MasterLauncherApp.ComputerManager.GetPcsWithoutVersionData())
            {
                Log.LogInfo("[MasterLauncher.xaml.cs] Requesting the game data for " + pc.ComputerName);
                pc.RegisterGames(supportedGameTypes);
                foreach (var gameType in supportedGameTypes)
                {
                    if (!pc.HasVersionInformation(gameType))
                    {
                        launcherBifrost.RequestGameVersion(pc, gameType);
                    }
                }
            }
        }

        private void HandleClientErrors()
        {
            // All logged errors go into one message, one per line after the heading.
            string message = "At least one error occured when trying to connect a client:" + Environment.NewLine;
            foreach (string error in MasterLauncherApp.LauncherBifrost.GetErrorLog())
            {
                message += error + Environment.NewLine;
            }

            MessageBox.Show(message, "An error occured when connecting a client");
        }

        private void SetUpPhantomServer()
        {
            MasterLauncherApp.LauncherWorld.StartServer(MasterLauncherSettings.ServerPort, false);
        }

        private void ClockThread()
        {
            // Each loop sleeps first. The first tick comes one TickLength after start, and later
            // ticks are spaced by TickLength plus the time the tick and dispatch take.
            while (_runThread)
            {
                Thread.Sleep(TickLength);

                // Tick listeners run on this background thread.
                Tick.Invoke();

                // Rechecked after the sleep and the tick, so no dispatch is started once closing
                // has begun.
                if (_runThread)
                {
                    // Dispatcher.Invoke blocks this thread until the UI thread has run the pending
                    // main-thread work.
                    ContentControl.Dispatcher?.Invoke(MainThreadDispatching);
                }
            }
        }

        private void MainThreadDispatching()
        {
            _dispatcher.DispatchOnMainThread();
        }

        private void MasterLauncher_Closed(object sender, EventArgs e)
        {
            Log.LogInfo("[MasterLauncher] Closing the MasterLauncher window");
            // Stops the clock loop before any teardown.
            _runThread = false;

            // Token and login mail are read first and sent with the closing message. The
            // null-conditional accesses allow for services that were never created.
            var token = MasterLauncherApp.LicenseHandler?.GetBackendToken();
            var user = MasterLauncherApp.Validator?.GetLoginMail();
            // Running games are stopped before the backend is told that the client is closing.
            MasterLauncherApp.GameHandler.KillAllRunningGames();
            MasterLauncherApp.BackendConnectionManager?.SendClientClosingMessage(token, user);

            // The file server and both networks are shut down after the closing message has been
            // handed to the backend manager.
            _httpServer?.Stop();

            MasterLauncherApp.LauncherWorld.Network.CloseAllConnections();
            MasterLauncherApp.BackendWorld.Network.CloseAllConnections();

            // Waits 1.5 seconds, then ends the process outright, which also ends the clock thread
            // and every other thread.
            Thread.Sleep(1500);
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        private void LoadGuiImages()
        {
            // load all image resources
            _deactivateLauncherButtonSource =
                Application.Current.FindResource("Btn_DisableLauncherDrawingImage") as ImageSource;
            _deactivateLauncherButtonHoverSource =
                Application.Current.FindResource("Btn_DisableLauncher_HoverDrawingImage") as ImageSource;
            _playAreaConfigSource = Application.Current.FindResource("Btn_PlayareaConfigDrawingImage") as ImageSource;
            _playAreaConfigHoverSource =
                Application.Current.FindResource("Btn_PlayareaConfig_ClickedDrawingImage") as ImageSource;
            _playAreaConfigDisabledSource =
                Application.Current.FindResource("Btn_PlayareaConfig_DisabledDrawingImage") as ImageSource;

            // FindResource throws if a key is missing. The as cast yields null for a resource that
            // is not an ImageSource.
            _backendIconOnlineSource = Application.Current.FindResource("Icon_OnlineDrawingImage") as ImageSource;
            _backendIconUploadFailedSource =
                Application.Current.FindResource("Icon_Launcher_UploadFailedDrawingImage") as ImageSource;
            _backendIconUploadingSessionsSource =
                Application.Current.FindResource("Icon_Launcher_UploadingDrawingImage") as ImageSource;
            _backendIconOfflineSource =
                Application.Current.FindResource("Icon_LauncherOfflineDrawingImage") as ImageSource;
            _backendIconUploadNeededSource =
                Application.Current.FindResource("Icon_Launcher_OfflineUploadRequiredDrawingImage") as
                    ImageSource;

            // Selected and unselected images for the two main-view tabs, swapped by the tab click
            // handlers.
            _updateViewSelectedSource =
                Application.Current.FindResource("Btn_Tab_ClientsUpdates_SelectedDrawingImage") as ImageSource;
            _updateViewNotSelectedSource =
                Application.Current.FindResource("Btn_Tab_ClientsUpdates_NotSelectedDrawingImage") as ImageSource;
            _sessionViewSelectedSource =
                Application.Current.FindResource("Btn_Tab_GameSession_SelectedDrawingImage") as ImageSource;
            _sessionViewNotSelectedSource =
                Application.Current.FindResource("Btn_Tab_GameSession_NotSelectedDrawingImage") as ImageSource;

            _settingsConfigButtonSource =
                Application.Current.FindResource("Icon_Settings_DrawingImage") as ImageSource;
            _settingsConfigButtonHoverSource =
                Application.Current.FindResource("Icon_settings_hoverDrawingImage") as ImageSource;
        }

        private void DeactivateLauncherButton_Click(object sender, RoutedEventArgs e)
        {
            Log.LogInfo("Trying to deactivate the launcher");
            // Checks run in order: backend link, pending session uploads, token, then user
            // confirmation. Any failure returns before a request is sent.
            if (!(MasterLauncherApp.IsConnectedToBackend))
            {
                Log.LogInfo("No backend connection");
                MessageBox.Show("Lost the connection to the backend. Please reconnect and try again!");
                // Without a link, the button is hidden again.
                ChangeDeactivateLauncherActivity(false);
                return;
            }
            // Sessions still listed in the registry must be uploaded before deactivation.
            if (!string.IsNullOrWhiteSpace(MasterLauncherApp.PathFinder.GetSessionsFromRegistry()))
            {
                Log.LogInfo("Cannot deactivate the launcher because there are still sessions that" +
                                        " need to be uploaded first");
                MessageBox.Show(UserMessages_eng.UploadSessionsBeforeDeactivation,
                    UserMessages_eng.UploadSessionsBeforeDeactivation_Caption);
                return;
            }

            byte[] token = MasterLauncherApp.LicenseHandler.GetBackendToken();
            if (token == null)
            {
                Log.LogInfo("No token");
                MessageBox.Show("Error i908!");
                ChangeDeactivateLauncherActivity(false);
                return;
            }

            // No is the default result, so pressing Enter without choosing does not deactivate.
            MessageBoxResult result = MessageBox.Show(UserMessages_eng.LauncherDeactivationQuestion,
                UserMessages_eng.LauncherDeactivationQuestion_Caption,
                MessageBoxButton.YesNo, MessageBoxImage.None,
                MessageBoxResult.No);
            if (result == MessageBoxResult.No)
            {
                return;
            }

            // On success, the local licence is deleted and the window is closed through
            // CloseWindow. The Closed handler then ends the process. On failure, only a message is
            // shown.
            void OnDeactivatedResponse(bool isDeactivated)
            {
                Log.LogInfo($"Deactivation response {isDeactivated}");
                if (isDeactivated)
                {
                    MasterLauncherApp.LicenseHandler.DeleteLicense();
                    MessageBox.Show(UserMessages_eng.LauncherDeactivatedSuccess);
                    _windowSignals.Invoke(Signals.CloseWindow);
                }
                else
                {
                    MessageBox.Show(UserMessages_eng.LauncherDeactivatedFail);
                }
            }

            // Sends the backend token with the request; the answer arrives in
            // OnDeactivatedResponse.
            MasterLauncherApp.BackendConnectionManager.DeactivateClient(token, OnDeactivatedResponse);
        }

        public void UpdateDisplayedLicenseInformation()
        {
            Log.LogInfo("Updating the License information");
            // Runs on the text block's dispatcher, so the method can be called from any thread.
            LicenseValidTextBlock.Dispatcher?.Invoke(()  =>
            {
                var licenseValidity = MasterLauncherApp.LicenseHandler.GetLicenseValidity();
                // With no stored validity, the text and colour stay unchanged.
                if (licenseValidity == null) { return; }

                var validityDateTime = (DateTime) licenseValidity;
                validityDateTime = validityDateTime.AddDays(-1); //for the user the license becomes invalid on the end of the previous day
                LicenseValidTextBlock.Text = "License valid until: " + validityDateTime.ToString("d MMM yyyy");

                // Example: a stored date 8 days ahead becomes 7 after the shift, which is not
                // below 7, so the colour stays. At 6.5 days the text turns red. Below 4 days, a
                // warning box also appears on each call.
                double daysTillLicenseValidity = (validityDateTime - DateTime.UtcNow).TotalDays;
                if (daysTillLicenseValidity < 7.0)
                {
                    LicenseValidTextBlock.Foreground = Brushes.Red;
                }

                if (daysTillLicenseValidity < 4.0)
                {
                    MessageBox.Show(UserMessages_eng.RemainingValidityMessage(validityDateTime), UserMessages_eng.RemainingValidityMessage_Caption);
                }
            });
        }

        public void UpdateLocationName(string locationName)
        {
            Log.LogInfo("[MasterLauncher.xaml.cs] Updating the Location name");
            // Null or empty names are ignored, so this path never clears a saved name.
            if (String.IsNullOrEmpty(locationName))
            {
                Log.LogInfo("[MasterLauncher.xaml.cs] Skipped because the location name was empty!");
                return;
            }
            // Stored first, because OnNewLocationName reads the field instead of receiving the
            // name.
            _locationName = locationName;
            _windowSignals.Invoke(Signals.UpdateLocation);
            Log.LogInfo("[MasterLauncher.xaml.cs] UpdateLocationName - FIN");
        }

        private void OnNewLocationName()
        {
            SetLocationName(_locationName);
            // Overwrites the location file with the new name, so LoadLocationName shows it at the
            // next start.
            StreamWriter file = new StreamWriter(_pathToLocationNameFile);
            file.WriteLine(_locationName);
            file.Close();
        }

        public void UpdateConnectionStatus(bool hasBackendConnection, bool sessionUploadFailed = false, bool isUploading = false)
        {
            Log.LogInfo("[MasterLauncher.xaml.cs] Updating the connection status");
            // Icon priority with a link: uploading beats upload failed, which beats online.
            // Without a link, pending sessions in the registry beat plain offline. Example: true,
            // true, true shows the uploading icon.
            if (hasBackendConnection)
            {
                if (isUploading)
                {
                    Log.LogInfo("[MasterLauncher] The launcher is currently uploading sessions -> show as icon");
                    // Every branch sets the label through its dispatcher, so callers may be on any
                    // thread.
                    BackendConnectionLabel.Dispatcher.Invoke(() =>
                    {
                        BackendConnectionLabel.Content = new Image()
                        { Source = _backendIconUploadingSessionsSource }; 
                    });
                }
                else if (sessionUploadFailed)
                {
                    Log.LogInfo("[MasterLauncher] The uploading sessions failed -> show as icon");
                    BackendConnectionLabel.Dispatcher.Invoke(() =>
                    {
                        BackendConnectionLabel.Content = new Image() { Source = _backendIconUploadFailedSource };
                    }); 
                }
                else
                {
                    Log.LogInfo("[MasterLauncher] The launcher is online -> show as icon");
                    BackendConnectionLabel.Dispatcher.Invoke(() =>
                    {
                        BackendConnectionLabel.Content = new Image() { Source = _backendIconOnlineSource };
                    });
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(MasterLauncherApp.PathFinder.GetSessionsFromRegistry()))
                {
                    Log.LogInfo("[MasterLauncher] The launcher is offline but needs to upload session data -> show as icon");
                    BackendConnectionLabel.Dispatcher.Invoke(() =>
                    {
                        BackendConnectionLabel.Content = new Image() { Source = _backendIconUploadNeededSource };
                    });
                }
                else
                {
                    Log.LogInfo("[MasterLauncher] The launcher is offline -> show as icon");
                    BackendConnectionLabel.Dispatcher.Invoke(() =>
                    {
                        BackendConnectionLabel.Content = new Image() { Source = _backendIconOfflineSource };
                    });
                }
            }
        }

        /// <summary>
        /// Normal, hover and disabled images for the play area button.
        /// </summary>
        private ImageSource _playAreaConfigSource, _playAreaConfigHoverSource, _playAreaConfigDisabledSource;

        private void PlayAreaConfigButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Does nothing until the main view exists.
            if (MasterLauncherApp.MainView == null) { return; }
            ContentControl.Content = _playAreaView;
            // Saves the current background for RestoreMainView before switching to the gray-area
            // background.
            _oldBackground = MasterLauncherApp.LauncherWindow.Background;
            ChangeWindowBackground(true);
            ChangeTabButtonVisibility(Visibility.Hidden);
            // Enables the back button, which leads to RestoreMainView.
            LastViewButton.IsEnabled = true;
        }

        public void ActivatePlayAreaConfig(bool isActive, List<VersionInformation> loadedGameData = null)
        {
            // The view is created only on the first activation; later loadedGameData values are
            // not used.
            if (isActive && _playAreaView == null)
            {
                _playAreaView = new PlayAreaView(loadedGameData);
            }
            PlayAreaConfigButton.IsEnabled = isActive;

            if (isActive)
            {
                PlayAreaConfigButton.Content = new Image() {Source = _playAreaConfigSource};
            }
            else
            {
                PlayAreaConfigButton.Content = new Image() {Source = _playAreaConfigDisabledSource};
            }
        }

        public void ActivateShowSettings(bool isActive)
        {
            ShowSettingsButton.IsEnabled = isActive;
        }


        public void OnBackendConnected()
        {
            // On a first connection, or with a manager that is not initialized, this builds the
            // backend manager, registers its RPCs and hooks the installation-ready flag. On later
            // reconnects it only marks the link as up.
            if (MasterLauncherApp.BackendConnectionManager == null || !(MasterLauncherApp.BackendConnectionManager.IsInitialized))
            {
                BackendConnectionManager backendBifrost =
                    new BackendConnectionManager(MasterLauncherApp.SerializerManager);
                backendBifrost.RegisterRPCs(MasterLauncherApp.BackendWorld.Network,
                    MasterLauncherApp.BackendWorld.Network.MasterClient);
                MasterLauncherApp.RegisterBackendConnection(backendBifrost);

                // Sets MasterLauncherReadyForInstallation when the download manager reports the
                // launcher ready.
                MasterLauncherApp.DownloadManager.MasterLauncherReadyForInstallationAction.Listener
                    .RegisterMasterListener(() => { MasterLauncherApp.MasterLauncherReadyForInstallation = true; });
            }
            else
            {
                MasterLauncherApp.IsConnectedToBackend = true;
            }

            // A fresh single-use listener for each connection. Each disconnect calls
            // OnBackendDisconnected once, and the next connection registers again.
            MasterLauncherApp.BackendWorld.Network.MasterClient.ConnectionStateChangedEvents.Listener
                .RegisterSingleUseListener(
                    BifrostClient.ConnectionStatus.Disconnected, OnBackendDisconnected);
        }

        public void OnBackendDisconnected()
        {
            MasterLauncherApp.IsConnectedToBackend = false;

            // The handshake callback sets this flag when the token or the version is rejected,
            // which ends the reconnect loop.
            if (MasterLauncherApp.DisableBackendReconnect)
            {
                Log.LogInfo("Backend disconnected, but no new connection attempts will be made because DisableBackendReconnect is set.");
            }
            else
            {
                // The connector calls OnBackendConnected when it succeeds, which closes the
                // connect, disconnect and reconnect loop.
                _backendConnector = new MasterClientConnector(MasterLauncherApp.YggIP, MasterLauncherApp.YggPort,
                    MasterLauncherApp.BackendWorld, OnBackendConnected, 0f, 60000);
            }
        }

        /// <summary>
        /// Latest connector; each disconnect that reconnects replaces it.
        /// </summary>
        private MasterClientConnector _backendConnector;

        public void ChangeTabButtonVisibility(Visibility targetVisibility)
        {
            TabButtonGrid.Visibility = targetVisibility;
        }

        /// <summary>
        /// Main-view parts set by RegisterMainViewElements. The tab handlers dereference them, so
        /// that call must come first.
        /// </summary>
        private ContentControl _mainViewContentControl;
        private GameSessionView _sessionView;
        private DownloadPage _downloadView;

        public void RegisterMainViewElements(ContentControl mainViewContentControl, GameSessionView sessionView,
            DownloadPage downloadView)
        {
            this._mainViewContentControl = mainViewContentControl;
            this._sessionView = sessionView;
            this._downloadView = downloadView;
        }

        ImageSource _updateViewSelectedSource, _updateViewNotSelectedSource, _sessionViewSelectedSource, 
            _sessionViewNotSelectedSource;

        private void ShowUpdateViewButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The chosen tab's button is disabled and shows its selected image; the other button
            // is enabled with its unselected image.
            _mainViewContentControl.Content = _downloadView;
            ChangeWindowBackground(true);
            ShowUpdateViewButton.IsEnabled = false;
            ShowUpdateViewButton.Content = new Image(){ Source= _updateViewSelectedSource };

            ShowSessionViewButton.IsEnabled = true;
            ShowSessionViewButton.Content = new Image(){ Source= _sessionViewNotSelectedSource };
        }

        private void ShowSessionViewButton_OnClick(object sender, RoutedEventArgs e)
        {
            _mainViewContentControl.Content = _sessionView;
            ChangeWindowBackground(false);
            ShowSessionViewButton.IsEnabled = false;
            ShowSessionViewButton.Content = new Image(){ Source= _sessionViewSelectedSource };

            ShowUpdateViewButton.IsEnabled = true;
            ShowUpdateViewButton.Content = new Image(){ Source = _updateViewNotSelectedSource };
        }

        private Brush _oldBackground;

        public void ChangeWindowBackground(bool showBackgroundWithGrayArea)
        {
            // true shows the client-updates background and false the sessions background. Each
            // call loads a new image from the application resources.
            if (showBackgroundWithGrayArea)
            {
                this.Background = new ImageBrush()
                {
                    ImageSource = new BitmapImage(new Uri($@"pack://application:,,,/images/Background_ClientUpdates.png", UriKind.Absolute))
                };
            }
            else
            {
                this.Background = new ImageBrush()
                {
                    ImageSource = new BitmapImage(new Uri($@"pack://application:,,,/images/Background_Sessions.png", UriKind.Absolute))
                };
            }
        }

        public void ChangeDeactivateLauncherActivity(bool isEnabled)
        {
            DeactivateLauncherButton.IsEnabled = isEnabled;
            // Only the enabled state sets the image; a disabled button keeps whatever content it
            // had.
            if (isEnabled)
            {
                DeactivateLauncherButton.Visibility = Visibility.Visible;
                DeactivateLauncherButton.Content = new Image() { Source = _deactivateLauncherButtonSource };
            }
            else
            {
                DeactivateLauncherButton.Visibility = Visibility.Hidden;
            }
        }


        public void RestoreMainView()
        {
            // Restores the background saved on entering the play area or settings view.
            // LauncherWindow is this window, set in the constructor.
            MasterLauncherApp.LauncherWindow.Background = _oldBackground;
            MasterLauncherApp.LauncherWindow.ChangeTabButtonVisibility(Visibility.Visible);
            MasterLauncherApp.LauncherWindow.ContentControl.Content = MasterLauncherApp.MainView;
            LastViewButton.IsEnabled = false;
            // Cleared so the settings button works again.
            _currentlyShowingGameSettings = false;
        }

        private void LastViewButton_OnClick(object sender, RoutedEventArgs e)
        {
            RestoreMainView();
        }

        private void PlayAreaConfigButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // The hover image is swapped in on enter and back out on leave.
            PlayAreaConfigButton.Content = new Image() { Source = _playAreaConfigHoverSource };
        }

        private void PlayAreaConfigButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            PlayAreaConfigButton.Content = new Image(){Source = _playAreaConfigSource};
        }

        private void DeactivateLauncherButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            DeactivateLauncherButton.Content = new Image() { Source = _deactivateLauncherButtonHoverSource };
        }

        private void DeactivateLauncherButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            DeactivateLauncherButton.Content = new Image(){Source = _deactivateLauncherButtonSource};
        }

        private void ShowManualButton_OnClick(object sender, RoutedEventArgs e)
        {
            string manualPath = MasterLauncherApp.PathFinder.ManualPath;
            // A missing file is reported, and nothing is started.
            if (!File.Exists(manualPath))
            {
                MessageBox.Show("The manual PDF could not be found.", "Manual error");
                return;
            }

            try
            {
                // Passes an absolute path to explorer. Errors from starting the process land in
                // the catch.
                OpenWithDefaultProgram(Path.GetFullPath(manualPath));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"The manual PDF could not be opened with the internet explorer because of the following error: {ex}",
                    "Manual error");
            }
        }

        private void OpenWithDefaultProgram(string path)
        {
            Process fileopener = new Process();

            // explorer opens the file with the program associated with its type. The quotes keep a
            // path with spaces as one argument.
            fileopener.StartInfo.FileName = "explorer";
            fileopener.StartInfo.Arguments = "\"" + path + "\"";
            fileopener.Start();
        }

        private void ShowSettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Three guards: no main view yet, no settings view yet (see
            // RevealSettingsConfigButton), or settings already shown.
            if (MasterLauncherApp.MainView == null) { return; }
            if (_gameSettingsView == null) { return; }
            if(_currentlyShowingGameSettings) { return; }
            ContentControl.Content = _gameSettingsView;
            _gameSettingsView.HandleDisplayedToUser();
            // Saved before switching, so RestoreMainView can go back. The guard above keeps a
            // second click from saving the settings background instead.
            _oldBackground = MasterLauncherApp.LauncherWindow.Background;
            ChangeWindowBackground(false);
            ChangeTabButtonVisibility(Visibility.Hidden);
            LastViewButton.IsEnabled = true;
            _currentlyShowingGameSettings = true;
        }

        public void RevealSettingsConfigButton()
        {
            // Created only once. Until this runs, the settings button click returns early.
            if (_gameSettingsView == null)
            {
                _gameSettingsView = new GameSettingsView();
            }
            ShowSettingsButton.Visibility = Visibility.Visible;
        }

        private void ShowSettingsButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            ShowSettingsButton.Content = new Image() {Source = _settingsConfigButtonHoverSource};
        }

        private void ShowSettingsButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            ShowSettingsButton.Content = new Image() { Source = _settingsConfigButtonSource };
        }

        /// <summary>
        /// Normal and hover images for the settings button.
        /// </summary>
        private ImageSource _settingsConfigButtonSource, _settingsConfigButtonHoverSource;
    }
}
