/*
 * Runs the launcher's game-session page: the game master picks an installed game and assigns
 * connected client PCs through an AssignmentControl, then creates the session. Creating it starts
 * the game on those PCs and adds one placeholder player per client; the session can then be
 * started, restored, restarted, cancelled or stopped. Connected computers are kept as ClientData
 * rows in ClientGrid, guarded by _gridLock, and players as PlayerData rows in AllPlayerGrid, found
 * again through dictionaries keyed by their buttons and text boxes. At start the session data goes
 * into MasterLauncherApp.BelvoraTracker and is saved through SessionSaver, then again every minute
 * by a background thread while _hasSessionBeenStarted holds, and a last time on stop.
 * CheckIfSessionCanBeCreated and CheckIfSessionCanBeStarted recompute which buttons are usable,
 * launcher Tick events count down temporary disables, and a TimeoutManager warns and then stops
 * the session by itself.
 */
using System;
using ZalvaNor.Belvora;
using ZalvaNor.Belvora.Client;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.User;
using LauncherApp.Views.MainViewControls.GameSessionViews;
using MasterLauncher.Views.MainViewControls.GameSessionViews;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LauncherApp.Logic;
using ZalvaNor.Util;
using MasterLauncher.Logic;
using MasterLauncher.Views.MainViewControls.GameSessionViews.Windows;
using static ZalvaNor.LauncherCore.Logic.Game;
using ZalvaNor.Serialization;
using ZalvaNor.YggBifrost.Networking;
using LauncherApp.Utils;

namespace LauncherApp.Views.MainViewControls
{
    public partial class GameSessionView : UserControl
    {
        /// <summary>
        /// Placeholder first item of both GameComboBox and LanguageComboBox. The fill methods never
        /// put it into _gameByDropdownLabel or _languageByDropdownLabel, so a selection equal to it
        /// fails the game lookup in UpdateCurrentGame and CheckIfSessionCanBeCreated and is
        /// rejected by CheckIfSessionCanBeStarted.
        /// </summary>
        public const String LANGUAGE_CHOOSE_STRING = "CHOOSE";

        /// <summary>
        /// Static, so every GameSessionView in the process shares it and nothing here resets it:
        /// player IDs keep counting up across sessions, starting at 1. AddNewPlayerToGrid reads it
        /// and then increments it.
        /// </summary>
        private static ulong _nextFreeUserId = 1;

        #region Variables
        
        #region Client data
        
        /// <summary>
        /// Bundles one connected Computer with the ContentControl that places its row in ClientGrid
        /// and the ClientListEntry shown in it. The same instance is the value in
        /// _clientDataByComputer and _clientDataByListEntry and the element in AllConnectedClients,
        /// so reference comparison works across all three.
        /// </summary>
        public class ClientData
        {
            public Computer Client;

            public ContentControl ClientControl;

            public ClientListEntry ListEntry;
        }

        private ClientData _lastSelectedClientDataInternal;

        /// <summary>
        /// The setter unhighlights the previous entry, enables the assignment control's add-client
        /// button only when a value is given, then highlights the new entry. Assigning null just
        /// clears the selection. Setting the same entry again unhighlights and then re-highlights
        /// it.
        /// </summary>
        public ClientData LastSelectedClientData
        {
            get
            {
                return _lastSelectedClientDataInternal;
            }
            set
            {
                if (_lastSelectedClientDataInternal != null)
                {
                    _lastSelectedClientDataInternal.ListEntry?.SetSelectionState(false);
                }
                _lastSelectedClientDataInternal = value;
                _assignmentControl?.SetAddClientButtonActivity(value != null);
                _lastSelectedClientDataInternal?.ListEntry?.SetSelectionState(true);
            }
        }
        
        /// <summary>
        /// Contains all clients which are still in the ArtemisServer's connectedPCs list.
        /// As soon as some client disconnects it gets removed from this list in the
        /// <see cref="HandleClientDisconnect"/> function.
        /// </summary>
        public List<ClientData> AllConnectedClients { get; private set; } = new List<ClientData>();

        /// <summary>
        /// Maps a <see cref="Computer"/> to its client data.
        /// </summary>
        private Dictionary<Computer, ClientData> _clientDataByComputer = new Dictionary<Computer, ClientData>();

        /// <summary>
        /// Gets the client data by its row in the client area grid.
        /// </summary>
        private Dictionary<ClientListEntry, ClientData> _clientDataByListEntry = new Dictionary<ClientListEntry, ClientData>();

        /// <summary>
        /// Guards AllConnectedClients, the client lookups and the ClientGrid rows. It is created
        /// with SupportsRecursion because GenerateClientInformation calls UpdateClientStateLabels,
        /// which enters ExecuteWithWriteLock again from inside its own locked block.
        /// </summary>
        private readonly SmartReadWriteLock _gridLock = new SmartReadWriteLock(System.Threading.LockRecursionPolicy.SupportsRecursion);
        
        #endregion

        #region Player data

        /// <summary>
        /// Links a BelvoraUser to the PlayerDetails row that shows it and to that row's controls.
        /// Those controls are the keys in _playerDataByButton and _playerDataByPlayerBox.
        /// </summary>
        public class PlayerData
        {
            public BelvoraUser Player;

            public Button PlayerSelectButton;

            public TextBox PlayerNameBox;

            public TextBox PlayerMailBox { get; set; }

            public Button DeletePlayerButton { get; set; }
            public PlayerDetails GuiElements;

            //the computed ID of the client this player played on the last time he was assigned
            public UInt16 LastAssignedClientId;
        }
        
        /// <summary>
        /// Read from GmNameTextBox when the session is created and shown in GmNameTextBlock from
        /// then on.
        /// </summary>
        private string _gmName = "";

        /// <summary>
        /// Maps each game label in GameComboBox back to its GameType. FillGameDropdown rebuilds it,
        /// so its keys are exactly the games currently offered, and they decide whether a selection
        /// counts as a real game.
        /// </summary>
        private Dictionary<String, GameType> _gameByDropdownLabel = new Dictionary<string, GameType>();
        /// <summary>
        /// Language labels to Language values. It is only ever added to, never cleared, so labels
        /// from games chosen earlier stay resolvable.
        /// </summary>
        private Dictionary<string, Language> _languageByDropdownLabel = new Dictionary<string, Language>();
        
        /// <summary>
        /// Maps the select and delete buttons of the players to their player data.
        /// </summary>
        private Dictionary<Button, PlayerData> _playerDataByButton = new Dictionary<Button, PlayerData>();
        /// <summary>
        /// Every PlayerData not yet deleted. DeletePlayer removes from it, which is why
        /// ClearAllPlayers iterates a copy.
        /// </summary>
        private List<PlayerData> _allCreatedPlayers = new List<PlayerData>();
        /// <summary>
        /// Each player is stored twice, once under its name box and once under its mail box.
        /// </summary>
        private Dictionary<TextBox, PlayerData> _playerDataByPlayerBox = new Dictionary<TextBox, PlayerData>();
        private PlayerData _lastSelectedPlayerInternal;
        /// <summary>
        /// Works like LastSelectedClientData: unhighlight the old player row, toggle the add-player
        /// button by whether a player is now selected, then highlight the new one. Setting null is
        /// how DeletePlayer, ResetGuiElements and DeselectPlayer drop the selection.
        /// </summary>
        private PlayerData _lastSelectedPlayer
        {
            get
            {
                return _lastSelectedPlayerInternal;
            }
            set
            {
                if(_lastSelectedPlayerInternal != null)
                {
                    _lastSelectedPlayerInternal.GuiElements?.SetSelectionState(false);
                }
                _lastSelectedPlayerInternal = value;
                _assignmentControl?.SetAddPlayerButtonActivity(value != null);
                _lastSelectedPlayerInternal?.GuiElements?.SetSelectionState(true);
            }
        }

        #endregion
        
        #region Actions

        public RegistrableAction<GameType, List<Computer>> SessionCreatedAction =
            new RegistrableAction<GameType, List<Computer>>();

        public RegistrableAction<GameType> SessionClosedAction = new RegistrableAction<GameType>();

        #endregion

        /// <summary>
        /// Both brushes get their image and Stretch.Fill in LoadGuiImages and are handed to
        /// AssignmentControl in the constructor, which is why LoadGuiImages runs before that
        /// control is built.
        /// </summary>
        private ImageBrush _clientButtonSelectedBrush = new ImageBrush();
        private ImageBrush _clientButtonNotSelectedBrush = new ImageBrush();

        /// <summary>
        /// Contains all loaded version infos from the internet.
        /// Should be only assigned in the constructor.
        /// Is passed to the <see cref="_assignmentControl"/> which can handle the version
        /// information.
        /// </summary>
        private List<VersionInformation> _loadedData;
        /// <summary>
        /// The encapsulated area for selecting the player to
        /// client mapping.
        /// </summary>
        private AssignmentControl _assignmentControl;
        /// <summary>
        /// Contains all PCs which have been started when starting the session.</summary>
        private List<Computer> _clientsToStartTheGameOn;
        /// <summary>
        /// Whether the game is currently being stopped on the clients.
        /// </summary>
        private bool _isGameStopping;
        /// <summary>
        /// Backing field of CurrentGame. It keeps its default GameType value until a real game
        /// label is chosen, and GenerateClientInformation in the constructor already passes it when
        /// requesting client versions.
        /// </summary>
        private GameType _currentGame;
        /// <summary>
        /// Whether this session has been started.
        /// </summary>
        private bool _hasSessionBeenStarted;

        /// <summary>
        /// Resolved once in LoadGuiImages; the enabledness and hover methods wrap one of these in a
        /// new Image each time they change a button's content.
        /// </summary>
        private ImageSource _createSessionButtonSource;
        private ImageSource _createSessionButtonHoverSource;
        private ImageSource _createSessionButtonDisabledSource;
        private ImageSource _startSessionSource;
        private ImageSource _startSessionHoverSource;
        private ImageSource _startSessionDisabledSource;
        private ImageSource _installImageSource;
        private ImageSource _updateRequiredImageSource;
        private ImageSource _clientReadyImageSource;
        private ImageSource _noLicenseImageSource;
        private ImageSource _updatingImageSource;

        /// <summary>
        /// Whether we are clearing the lists from events executed when changin a dropdown selection.
        /// </summary>
        private bool _refillingGamesDropDown;

        /// <summary>
        /// Saves the sessions periodically to disk.
        /// </summary>
        private Thread _sessionSavingThread;

        #region Button Images

        private ImageSource _stopSessionSource;
        private ImageSource _stopSessionHoverSource;
        private ImageSource _stopSessionDisabledSource;
        private ImageSource _cancelSessionButtonSource;
        private ImageSource _cancelSessionButtonHoverSource;
        private ImageSource _cancelSessionButtonDisabledSource;
        private ImageSource _restoreGameButtonSource;
        private ImageSource _restoreGameButtonHoverSource;
        private ImageSource _restoreGameButtonDisabledSource;
        private ImageSource _addPlayerButtonSource;
        private ImageSource _addPlayerButtonHoverSource;
        private ImageSource _assignClientButtonSource;
        private ImageSource _assignClientButtonHoverSource;

        #endregion
        
        /// <summary>
        /// Makes the check-and-create in StartSessionSavingThread atomic, so two concurrent starts
        /// cannot both see no saving thread and each start one.
        /// </summary>
        private SmartReadWriteLock _startSavingThreadLock = new SmartReadWriteLock(System.Threading.LockRecursionPolicy.NoRecursion);
        
        /// <summary>
        /// True while a button is disabled and counting down in HandleTimePassed. The
        /// Change...Enabledness(true) methods clear these flags, so enabling a button early also
        /// ends its countdown.
        /// </summary>
        private bool _waitingToEnableCancelButton;
        private bool _waitingToEnableStopButton;
        private bool _waitingToEnableRestoreButton;
        /// <summary>
        /// Makes LanguageComboBox_OnSelectionChanged return early while the language items are
        /// cleared or refilled, so programmatic changes neither trigger start checks nor send a
        /// language to running games.
        /// </summary>
        private bool _refillingLanguagesDropDown;

        /// <summary>
        /// Default duration for the temporary disables of Cancel, Stop and Restore; the
        /// Disable...Button methods divide it by MasterLauncher.TickLength to get a number of Tick
        /// events.
        /// </summary>
        private const int _emergencyButtonReenableWaitTime = 20000;

        /// <summary>
        /// -1 means no countdown is pending; HandleTimePassed decrements these only while the
        /// matching waiting flag is true.
        /// </summary>
        private int _ticksUntilReenablingTheCancelButton = -1;
        private int _ticksUntilReenablingTheStopButton = -1;
        private int _ticksUntilReenablingTheRestoreButton = -1;

        #endregion

        /// <summary>
        /// Drives the automatic stop: its soft timeout opens the warning window and its hard
        /// timeout calls HandleSessionTimeout. StartSession sets the deadline 90 minutes ahead, an
        /// extension moves it to 60 minutes from the moment of extending, and StopSession clears
        /// it.
        /// </summary>
        private TimeoutManager _gameTimeoutManager = new TimeoutManager(new TimeSpan(0,10,0), 60_000);
        /// <summary>
        /// At most one warning window is kept here; DisplayAutoCloseWarning closes the previous one
        /// before showing a new one.
        /// </summary>
        private AutocloseWarningWindow _warningWindow;

        /// <summary>
        /// The order of steps matters: images are loaded before AssignmentControl receives the
        /// brushes, and that control exists before FillGameDropdown and GenerateClientInformation
        /// use it. gameData is kept as _loadedData and read again each time the dropdowns are
        /// filled.
        /// </summary>
        public GameSessionView(List<VersionInformation> gameData)
        {
            _loadedData = gameData;
            InitializeComponent();
            LoadGuiImages();
            RegisterListeners();
            _assignmentControl = new AssignmentControl(this, _clientButtonNotSelectedBrush, _clientButtonSelectedBrush);
            AssignmentControlContent.Content = _assignmentControl;
            // The same licence check later decides whether the analytics checkbox is offered and
            // whether a start or stop takes the Belvora path.
            Log.LogInfo($"[GameSessionView] The LN has a hux1 belvora license: {MasterLauncherApp.LicenseHandler.HasBelvoraLicenseFor(GameType.Huxley1)}");
            // FillGameDropdown ends on the CHOOSE entry with its refilling flag set, so no game
            // becomes current during construction.
            FillGameDropdown();
            GenerateClientInformation();
        }

        /// <summary>
        /// Hooks this view to application-wide events: new computers trigger a client rescan,
        /// crashes and the all-stopped signal feed the session state, window ticks drive the button
        /// countdowns, the timeout manager drives the auto-stop, and application close tears the
        /// timeout handling down. GameStoppedOnAllClientsAction and ClosingApplicationAction are
        /// subscribed through Listener rather than ListenerOnMainThread; the stop handler reaches
        /// the UI only inside CheckIfSessionCanBeCreated's Dispatcher.Invoke.
        /// </summary>
        private void RegisterListeners()
        {
            MasterLauncherApp.ComputerManager.NewComputerAddedAction.ListenerOnMainThread
                .RegisterMasterListener(GenerateClientInformation);
            MasterLauncherApp.LauncherBifrost.GameCrashedOnPcAction.ListenerOnMainThread
                .RegisterMasterListener(HandleGameCrash);
            var runningGamesManager = MasterLauncherApp.RunningGamesManager;
            runningGamesManager.GameStoppedOnAllClientsAction.Listener.RegisterMasterListener(HandleGameStoppedOnAllClients);
            runningGamesManager.RestoringCompleteAction.ListenerOnMainThread.RegisterMasterListener(HandleRestoringComplete);
            
            MasterLauncherApp.LauncherWindow.Tick.ListenerOnMainThread.RegisterMasterListener(HandleTimePassed);
            
            _gameTimeoutManager.SoftTimeoutReachedAction.ListenerOnMainThread.RegisterMasterListener(DisplayAutoCloseWarning);
            _gameTimeoutManager.HardTimeoutReachedAction.ListenerOnMainThread.RegisterMasterListener(HandleSessionTimeout);
            MasterLauncherApp.LauncherWindow.ClosingApplicationAction.Listener.RegisterMasterListener(OnApplicationClose);
        }

        /// <summary>
        /// Deregisters both timeout handlers before deactivating the manager so neither fires
        /// during shutdown, then closes any open warning window.
        /// </summary>
        private void OnApplicationClose()
        {
            _gameTimeoutManager.SoftTimeoutReachedAction.ListenerOnMainThread.DeregisterMasterListener(DisplayAutoCloseWarning);
            _gameTimeoutManager.HardTimeoutReachedAction.ListenerOnMainThread.DeregisterMasterListener(HandleSessionTimeout);
            _gameTimeoutManager.DeactivateTimeoutManager();
            _warningWindow?.Close();
        }

        /// <summary>
        /// The hard-timeout path takes the same steps as a confirmed Stop click, without asking the
        /// user.
        /// </summary>
        private void HandleSessionTimeout()
        {
            Log.LogInfo("[GameSessionView] Session stopped due to timeout!");
            StopSession();
        }

        /// <summary>
        /// Closes any earlier warning so only one is open, then builds a new window whose extend
        /// action leads to OnSessionTimeoutExtended. Activate brings it to the front.
        /// </summary>
        private void DisplayAutoCloseWarning()
        {
            Log.LogInfo("[GameSessionView] Warning the user about auto close!");
            _warningWindow?.Close();
            _warningWindow = new AutocloseWarningWindow();
            _warningWindow.Title = UserMessages_eng.AutoStop_Caption;
            _warningWindow.MessageText.Text = UserMessages_eng.GetAutoStopText();

            _warningWindow.UserExtendedSessionAction.ListenerOnMainThread.RegisterMasterListener(OnSessionTimeoutExtended);
            _warningWindow.Show();
            _warningWindow.Activate();
        }

        /// <summary>
        /// The new deadline is 60 minutes from now in UTC, not 60 minutes past the old deadline.
        /// For example, extending five minutes before the deadline leaves 60 minutes, not 65.
        /// </summary>
        private void OnSessionTimeoutExtended()
        {
            double extensionTimeInMinutes = 60.0;
            Log.LogInfo($"[GameSessionView] Session timeout extended by {extensionTimeInMinutes} minutes!");
            _gameTimeoutManager.SetTimeout(DateTime.UtcNow.AddMinutes(extensionTimeInMinutes));
            _warningWindow?.Close();
        }

        /// <summary>
        /// Runs when RunningGamesManager reports that restoring is complete. It re-enables Stop and
        /// Restore, which also ends their countdowns from RestoreGameButton_OnClick, then sends the
        /// tracker's session prepared for restoring to the clients.
        /// </summary>
        private void HandleRestoringComplete()
        {
            ChangeStopSessionButtonEnabledness(true);
            ChangeRestoreSessionButtonEnabledness(true);
            MasterLauncherApp.RunningGamesManager.SendSessionToClients(MasterLauncherApp.BelvoraTracker.GetSerializedSessionForRestoring());
        }

        /// <summary>
        /// executed when a game crash is reported
        /// </summary>
        /// <param name="pcWithCrash"></param>
        private void HandleGameCrash(Computer pcWithCrash)
        {
            // Only logs and forwards the crashed PC; this view keeps no crash state of its own.
            Log.LogInfo("[GameSessionView] Game crashed on PC "+pcWithCrash.ComputerName);
            _assignmentControl.HandleGameCrash( pcWithCrash);
        }
        
        /// <summary>
        /// executed when the game is changed in the gui
        /// </summary>
        /// <param name="gameString"></param>
        private void UpdateCurrentGame(String gameString)
        {
            //the dropdown has been cleared
            if (String.IsNullOrEmpty(gameString))
            {
                // An empty label arrives when the combo box has been cleared; nothing changes in
                // that case.
                return;
            }
            
            //the dropdown contains item without our mapping
            if (!_gameByDropdownLabel.ContainsKey(gameString))
            {
                // Labels outside the map, such as the CHOOSE placeholder, leave the current game
                // untouched.
                return;
            }

            // Setting SelectedValue keeps the combo box showing this game when the change comes
            // through the CurrentGame setter rather than from the user.
            _currentGame = _gameByDropdownLabel[gameString];
            GameComboBox.SelectedValue = gameString;
            // Languages depend on the game and its version, so the language list is rebuilt before
            // the client labels are refreshed for the new game.
            FillLanguageDropdown();
            
            Log.LogInfo($"CurrentGame changed to {CurrentGame}");
            UpdateAllClientStateLabels();
        }

        /// <summary>
        /// The setter goes through the dropdown labels: value.ToString() must match a key in
        /// _gameByDropdownLabel, otherwise the assignment is silently ignored.
        /// </summary>
        public GameType CurrentGame
        {
            get
            {
                return _currentGame;
            }
            set
            {
                UpdateCurrentGame(value.ToString());
            }
        }

        /// <summary>
        /// fills the language dropdown with the languages available for the installed version of the current game
        /// </summary>
        private void FillLanguageDropdown()
        {
            // Takes the first VersionInformation in _loadedData for the current game, then the
            // language list for the version GameHandler reports. If either lookup fails, a message
            // box is shown and the old items stay in place.
            VersionInformation versionInformation = new VersionInformation();
            
            bool foundData = false;

            foreach (VersionInformation loadedVersionInformation in _loadedData)
            {
                if (loadedVersionInformation.Game == _currentGame)
                {
                    versionInformation = loadedVersionInformation;
                    foundData = true;
                    break;
                }
            }

            if (!foundData)
            {
                Log.LogInfo("Could not find the game data for the current game!!!");
                MessageBox.Show(UserMessages_eng.NoGameDataFound, 
                    UserMessages_eng.LauncherExceptionHeader);
                return;
            }

            SerializableVersion gameVersion = MasterLauncherApp.GameHandler.GetGameVersion(_currentGame);

            if(!versionInformation.AvailableLanguagesByVersion.ContainsKey(gameVersion))
            {
                Log.LogInfo("Could not find the available languages for the current game!!!");
                MessageBox.Show(UserMessages_eng.NoLanguageDataFound, 
                    UserMessages_eng.LauncherExceptionHeader);
                return;
            }

            var languages = versionInformation.AvailableLanguagesByVersion[gameVersion];
            // The flag stays set from Clear through the final reselection, so none of these
            // programmatic changes reaches the selection handler.
            _refillingLanguagesDropDown = true;
            LanguageComboBox.Items.Clear();
            
            // Item 0 is the CHOOSE placeholder and is reselected at the end, so after each refill
            // CheckIfSessionCanBeStarted keeps Start disabled until a real language is picked.
            LanguageComboBox.Items.Add(LANGUAGE_CHOOSE_STRING);
            foreach (var language in languages)
            {
                String languageString = language.ToString();
                LanguageComboBox.Items.Add(languageString);
                // Each label is stored only once, so a label shared by several games keeps the
                // Language value that was stored first.
                if (!_languageByDropdownLabel.ContainsKey(languageString))
                {
                    _languageByDropdownLabel.Add(languageString, language);
                }
            }

            LanguageComboBox.SelectedValue = LanguageComboBox.Items[0];
            _refillingLanguagesDropDown = false;
        }

        /// <summary>
        /// executed when a client disconnects.
        /// All clients which shall get disconnected are
        /// deleted from the <see cref="AllConnectedClients"/> list
        /// and their visibility is set to Collapsed.
        /// </summary>
        /// <param name="disconnectedPCs"></param>
        public void HandleClientDisconnect(List<Computer> disconnectedPCs)
        {
            // The whole update runs under _gridLock, so row visibility, AllConnectedClients and
            // the start list change together. Each disconnected client is handed to the assignment
            // control, its row is collapsed and its state is set to Crashed; only then is it
            // dropped from the lists, so the collapsed row stays in ClientGrid.
            _gridLock.ExecuteWithWriteLock(() =>
            {

                //Go through all our _AllConnected lists
                foreach (var clientData in AllConnectedClients)
                {
                    //if the list contains the disconnected client, its button shall vanish.
                    if (disconnectedPCs.Contains(clientData.Client))
                    {
                        _assignmentControl.HandleClientDisconnected(clientData.Client);
                        clientData.ListEntry.ChangeVisibility(Visibility.Collapsed);
                        clientData.Client.UpdateGameState(Computer.GameStates.Crashed);
                    }

                }

                //remove all disconnected PCs from the bigger list of clients
                AllConnectedClients.RemoveAll((ClientData clientData) =>
                {
                    return disconnectedPCs.Contains(clientData.Client);
                });

                //removes from this list so as to make it possible to start the game directly.
                _clientsToStartTheGameOn?.RemoveAll((Computer pcToStartGameOn) =>
                {
                    return disconnectedPCs.Contains(pcToStartGameOn);
                });
                
                CheckIfSessionCanBeStarted();

            });
        }

        /// <summary>
        /// fill the game dropdown with all games that are installed and not installing/uninstalling.
        /// </summary>
        public void FillGameDropdown()
        {
            // An empty _loadedData leaves the dropdown and its map as they were and only logs an
            // error.
            if (_loadedData.Count == 0)
            {
                Log.LogError("Nothing to fill the game dropdown with!");
                return;
            }
            
            // With the flag set, GameComboBox_OnSelectionChanged ignores both the Clear and the
            // final reselection, so filling never changes CurrentGame.
            _refillingGamesDropDown = true;
            GameComboBox.Items.Clear();
            _gameByDropdownLabel.Clear();

            GameComboBox.Items.Add(LANGUAGE_CHOOSE_STRING);
            foreach (VersionInformation versionInfo in _loadedData)
            {
                var gameStatus = MasterLauncherApp.GameHandler.GetGameStatus(versionInfo.Game);

                //only games that are installed and not installing/uninstalling shall be shown
                switch (gameStatus)
                {
                    // Games that are not installed, or are being installed or uninstalled, are
                    // left out; every other status is offered.
                    case GameStates.NotInstalled:
                    case GameStates.Uninstalling:
                    case GameStates.Installing:
                    {
                        break;
                    }
                    default:
                    {
                        GameComboBox.Items.Add(versionInfo.Game.ToString());
                        // _loadedData has to hold one entry per game: the map was cleared above,
                        // so a second entry for the same game would make this Add throw.
                        _gameByDropdownLabel.Add(versionInfo.Game.ToString(), versionInfo.Game);
                        break;
                    }
                }
            }
            
            //Set the game version dropdown to showing the first item
            GameComboBox.SelectedValue = GameComboBox.Items[0];
            _refillingGamesDropDown = false;
        }

        /// <summary>
        /// Called at construction and on each NewComputerAddedAction. It scans all connected PCs,
        /// skips any whose client ID already appears in AllConnectedClients, and builds a row, a
        /// ClientData and an assignment-control entry for each new one. At the end it renumbers the
        /// rows so ClientGrid is sorted by computer name. Matching is by GetClientID, not by object
        /// identity.
        /// </summary>
        private void GenerateClientInformation()
        {

            _gridLock.ExecuteWithWriteLock(() =>
            {

                foreach (Computer pc in MasterLauncherApp.ComputerManager.GetConnectedPcs())
                {
                    Log.LogInfo($"[GameSessionView] checking if {pc.ComputerName} ID {pc.GetClientID()} is a new client");

                    bool isAlreadyAssigned = false;
                    foreach (var connectedClient in AllConnectedClients)
                    {
                        if (connectedClient.Client.GetClientID() == pc.GetClientID())
                        {
                            isAlreadyAssigned = true;
                            break;
                        }
                    }

                    if (isAlreadyAssigned)
                    {
                        Log.LogInfo($"[GameSessionView] {pc.ComputerName} is not new!");
                        continue;
                    }
                
                //=== the client is new==

                    pc.GameVersionUpdateAction.ListenerOnMainThread.RegisterMasterListener(
                        HandleClientLauncherGameStateUpdate);
                
                    // Version information is requested only when missing; its arrival later raises
                    // GameVersionUpdateAction, which refreshes this client's label through
                    // HandleClientLauncherGameStateUpdate.
                    if (!pc.HasVersionInformation(CurrentGame))
                    {
                        //Requesting the game version from the client
                        MasterLauncherApp.LauncherBifrost.RequestGameVersion(pc, CurrentGame);
                    }
                
                
                    //add row to the grid
                    RowDefinition rowDef = new RowDefinition();
                    rowDef.Height = GridLength.Auto;

                    // Each new client adds one Auto-height row. Rows are never removed, so the row
                    // count can exceed AllConnectedClients.Count after disconnects.
                    ClientGrid.RowDefinitions.Add(rowDef);



                    // The new entry first goes into the last row; the sort at the end moves it to
                    // its alphabetical place.
                    int rowForClient = ClientGrid.RowDefinitions.Count - 1;
                    //create the client select button
                    ClientListEntry listEntry = new ClientListEntry(this, pc.ComputerName, _assignClientButtonSource, _assignClientButtonHoverSource);

                    ContentControl content = new ContentControl();
                    content.Content = listEntry;
                    Grid.SetRow(content, rowForClient); //so as to show correctly when turned to visible

                    ClientGrid.Children.Add(content);

                    //saving all client data
                    ClientData clientData = new ClientData()
                    {
                        Client = pc,
                        ListEntry = listEntry,
                        ClientControl = content
                    };
                    _clientDataByListEntry.Add(listEntry, clientData);
                    AllConnectedClients.Add(clientData);

                    
                    _assignmentControl.HandleNewClientConnected(clientData, CurrentGame);
                    // _clientDataByComputer must be filled before UpdateClientStateLabels, which
                    // looks the PC up there and would throw otherwise.
                    _clientDataByComputer.Add(pc, clientData);

                    UpdateClientStateLabels(pc);
                }

                // Sorting by ComputerName and setting Grid.Row to 0..n-1 keeps live clients in
                // alphabetical order. For example, PCs named B and A end up with A in row 0 and B
                // in row 1, whatever order they connected in.
                var orderedClients = AllConnectedClients.OrderBy((client) =>
                {
                    return client.Client.ComputerName;
                }).ToList();

                for (int i = 0; i < orderedClients.Count; i++)
                {
                    Grid.SetRow(orderedClients[i].ClientControl, i);
                }
                
            });
        }
        
        /// <summary>
        /// update the buttons in the plus-column
        /// </summary>
        /// <param name="listEntry"></param>
        public void OnClientButtonClicked(ClientListEntry listEntry)
        {
            // Throws for an entry that GenerateClientInformation did not create; nothing here
            // removes entries from this map.
            LastSelectedClientData = _clientDataByListEntry[listEntry];
        }

        /// <summary>
        /// updates the label with the state of the client for game version update purposes
        /// </summary>
        private void UpdateAllClientStateLabels()
        {
            // Every client is refreshed after a game change, since install and version state are
            // judged per game.
            Log.LogInfo($"Checking all client states for Game {CurrentGame}");
            foreach (var clientData in AllConnectedClients)
            {
                UpdateClientStateLabels(clientData.Client);
            }
        }

        /// <summary>
        /// updates the label with the state of the client for session start purposes
        /// </summary>
        /// <param name="game"></param>
        /// <param name="updatedPc"></param>
        private void HandleClientLauncherGameStateUpdate(GameType game, Computer updatedPc)
        {
            // The game argument is not used; the label is always evaluated for CurrentGame.
            UpdateClientStateLabels(updatedPc);
        }

        /// <summary>
        /// updates the label with the state of the client for session start purposes
        /// </summary>
        /// <param name="updatedPc"></param>
        private void UpdateClientStateLabels(Computer updatedPc)
        {
            // Picks the status icon from the version state relative to CurrentGame. NotInstalled
            // and WrongVersion both deselect the client in the assignment control and collapse its
            // row; UpToDate shows the ready icon and reveals the row unless the PC is already
            // assigned. Any other state, or a PC without version information yet, leaves icon and
            // visibility as they were. The PC has to be in _clientDataByComputer, or the lookup
            // throws.
            Log.LogInfo($"Checking the client states for Game {CurrentGame}");


            _gridLock.ExecuteWithWriteLock(() =>
            {
                var clientData = _clientDataByComputer[updatedPc];
                Computer pc = clientData.Client;
                var gridRow = clientData.ListEntry;

                if (pc.HasVersionInformation(CurrentGame))
                {
                    var versionState = MasterLauncherApp.GameHandler.GetRelativeVersionState(CurrentGame, pc);

                    if (versionState == GameStates.NotInstalled)
                    {
                        clientData.ListEntry.ClientStatusImage.Source = _installImageSource;
                        _assignmentControl.TryDeselectClient(pc);
                        gridRow.ChangeVisibility(Visibility.Collapsed);
                    }
                    else if (versionState == GameStates.WrongVersion)
                    {
                        clientData.ListEntry.ClientStatusImage.Source = _updateRequiredImageSource;
                        _assignmentControl.TryDeselectClient(pc);
                        gridRow.ChangeVisibility(Visibility.Collapsed);
                    }
                    else if (versionState == GameStates.UpToDate)
                    {
                        clientData.ListEntry.ClientStatusImage.Source = _clientReadyImageSource;

                        // An already assigned PC keeps its list row as it is, so the ready state
                        // does not make it reappear in the list.
                        if (!_assignmentControl.WasPcAssigned(pc))
                        {
                            gridRow.ChangeVisibility(Visibility.Visible);
                        }
                    }
                }
            });
        }

        #region Setup

        /// <summary>
        /// Fetches DrawingImage resources by key from the application resources. The as-cast yields
        /// null for a resource of another type, while FindResource throws for a key that does not
        /// exist. The add-player images are loaded from pack URIs as bitmaps instead.
        /// </summary>
        private void LoadGuiImages()
        {
            //Load session start button images
            _startSessionSource = Application.Current.FindResource("Btn_StartSessionDrawingImage") as ImageSource;
            _startSessionHoverSource = Application.Current.FindResource("Btn_StartSession_ClickedDrawingImage") as ImageSource;
            _startSessionDisabledSource = Application.Current.FindResource("Btn_StartSession_DisabledDrawingImage") as ImageSource;

            //Session create button images
            _createSessionButtonSource = Application.Current.FindResource("Btn_CreateSessionDrawingImage") as ImageSource;
            _createSessionButtonHoverSource = Application.Current.FindResource("Btn_CreateSession_ClickedDrawingImage") as ImageSource;
            _createSessionButtonDisabledSource = Application.Current.FindResource("Btn_CreateSession_DisabledDrawingImage") as ImageSource;

            //Session restore button images
            _restoreGameButtonSource = Application.Current.FindResource("Btn_RestoreGameDrawingImage") as ImageSource;
            _restoreGameButtonHoverSource = Application.Current.FindResource("Btn_RestoreGame_ClickedDrawingImage") as ImageSource;
            _restoreGameButtonDisabledSource = Application.Current.FindResource("Btn_RestoreGame_DisabledDrawingImage") as ImageSource;

            //Load client launcher icons
            _installImageSource = Application.Current.FindResource("Btn_Install_GameDrawingImage") as ImageSource;
            _updateRequiredImageSource = Application.Current.FindResource("Icon_UpdateRequiredDrawingImage") as ImageSource;
            _clientReadyImageSource = Application.Current.FindResource("Icon_GameSession_ClientOnline_UpdatedDrawingImage") as ImageSource;
            _noLicenseImageSource = Application.Current.FindResource("Icon_NoLicenseDrawingImage") as ImageSource;
            _updatingImageSource = Application.Current.FindResource("Icon_UpdatingDrawingImage") as ImageSource;
            
            //Load assignment button images
            _clientButtonSelectedBrush.ImageSource = Application.Current.FindResource("GameSession_Background_Client_NADrawingImage") as ImageSource;
            _clientButtonSelectedBrush.Stretch = Stretch.Fill;
            _clientButtonNotSelectedBrush.ImageSource = Application.Current.FindResource("GameSession_Background_ClientDrawingImage") as ImageSource;
            _clientButtonNotSelectedBrush.Stretch = Stretch.Fill;

            //Load session stop button images
            _stopSessionSource = Application.Current.FindResource("Btn_StopSessionDrawingImage") as ImageSource;
            _stopSessionDisabledSource = Application.Current.FindResource("Btn_StopSession_DisabledDrawingImage") as ImageSource;
            _stopSessionHoverSource = Application.Current.FindResource("Btn_StopSession_ClickedDrawingImage") as ImageSource;

            //Load session cancel button images
            _cancelSessionButtonSource = Application.Current.FindResource("Btn_CancelDrawingImage") as ImageSource;
            _cancelSessionButtonHoverSource = Application.Current.FindResource("Btn_Cancel_ClickedDrawingImage") as ImageSource;
            _cancelSessionButtonDisabledSource = Application.Current.FindResource("Btn_Cancel_DisabledDrawingImage") as ImageSource;

            //Load player creation/selection buttons
            _addPlayerButtonSource = new BitmapImage(new Uri($"pack://application:,,,/images/Btn_AddClient_NotSelected.png", UriKind.Absolute));
            _addPlayerButtonHoverSource = new BitmapImage(new Uri($"pack://application:,,,/images/Btn_AddClient_Selected.png", UriKind.Absolute));
            _assignClientButtonSource = Application.Current.FindResource("Btn_Asign_ClientDrawingImage") as ImageSource;
            _assignClientButtonHoverSource = Application.Current.FindResource("Btn_Asign_Client_ClickedDrawingImage") as ImageSource;
        }

        /// <summary>
        /// A new Image replaces whatever content the hover handlers set. Unlike the other
        /// Change...Enabledness methods, this one does not go through the dispatcher itself;
        /// CheckIfSessionCanBeCreated calls it inside Dispatcher.Invoke.
        /// </summary>
        private void ChangeCreateSessionButtonEnabledness(Boolean isEnabled)
        {
            CreateSessionButton.IsEnabled = isEnabled;

            if (isEnabled)
            {
                CreateSessionButton.Content = new Image()
                {
                    Source = _createSessionButtonSource,
                };

            }
            else
            {
                CreateSessionButton.Content = new Image()
                {
                    Source = _createSessionButtonDisabledSource,
                };
            }
        }

        /// <summary>
        /// changes the visibility of the row on the gamesession page
        /// </summary>
        /// <param name="data"></param>
        /// <param name="isVisible"></param>
        public void ChangeClientDataVisibility(ClientData data, Boolean isVisible)
        {
            // Hiding is always carried out, but showing is skipped for a ClientData that is no
            // longer in AllConnectedClients, so the row of a disconnected client is not revealed
            // again. The check compares references.
            Visibility visiblity = isVisible ? Visibility.Visible : Visibility.Collapsed;

            //only update the visibility if the ClientData has not left in the meantime
            if (isVisible)
            {
                var contains = false;
                foreach (var clientData in AllConnectedClients)
                {
                    if (clientData == data)
                    {
                        contains = true;
                        break;
                    }
                }
                if (!contains)
                {
                    return;
                }
            }


            data.ListEntry.ChangeVisibility(visiblity);
        }

        /// <summary>
        /// changes the visibility of the row with PlayerDetails on the gamesession page
        /// </summary>
        /// <param name="data"></param>
        /// <param name="isVisible"></param>
        public void ChangePlayerDataVisibility(PlayerData data, Boolean isVisible)
        {
            Visibility visiblity = isVisible ? Visibility.Visible : Visibility.Collapsed;

            // Before a row is shown, its text boxes are refilled from the BelvoraUser, so they
            // show the user object's current name and mail.
            if (isVisible)
            {
                data.PlayerNameBox.Text = data.Player.UserName;
                data.PlayerMailBox.Text = data.Player.UserEmailAddress;
            }
            
            data.GuiElements.ChangeVisibility(visiblity);
        }


        /// <summary>
        /// Checks the assignment for the game and a cap of four clients, then switches to the
        /// player view, locks the game choice and the surrounding screens, starts the game on the
        /// assigned clients and adds one player per client. For example, five assigned PCs show a
        /// message with the limit of 4 and nothing else changes.
        /// </summary>
        private void CreateSessionButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!_assignmentControl.IsClientAssignmentValid(CurrentGame))
            {
                MessageBox.Show(UserMessages_eng.Hux1WrongClientAssignment,
                    UserMessages_eng.Hux1WrongClientAssignment_Caption);
                return;
            }
            List<Computer> assignedClients = _assignmentControl.GetAssignedClients();
            ushort maxNrPlayers = 4;
            if (assignedClients.Count > maxNrPlayers)
            {
                MessageBox.Show($"{_currentGame} can only be played with up to {maxNrPlayers}. " +
                $"You are trying to start it on {assignedClients.Count}", $"Too many players", MessageBoxButton.OK);
                return;
            }

            // Clearing the selected client through the property also unhighlights it and disables
            // the add-client button.
            if(LastSelectedClientData != null)
            {
                LastSelectedClientData = null;
            }

            _gmName = GmNameTextBox.Text;

            GmNameTextBlock.Text = _gmName;
            ToggleClientPlayerView(true);

            _assignmentControl.HandleCreateSession(CurrentGame);

            GameComboBox.IsEnabled = false;
            MasterLauncherApp.LauncherWindow.ActivatePlayAreaConfig(false, null);
            MasterLauncherApp.LauncherWindow.ActivateShowSettings(false);

            // The language list only becomes visible now and still shows CHOOSE or is empty, so
            // this check leaves Start disabled; HandleClientConnectedToGame and the field handlers
            // check again later.
            CheckIfSessionCanBeStarted();

            // Cancel stays disabled for the default wait unless CheckIfSessionCanBeStarted finds
            // all clients connected first, which enables it early.
            DisableCancelButton();

            // The game is started on the assignment as it stands; AssignPlayersToClients then
            // rebuilds the player list to match it.
            StartGameSoftware();

            AssignPlayersToClients();
            
            
        }

        /// <summary>
        /// assigns each client a player with name "Player<Number>"
        /// to give some initial playerdata.
        /// Replaces all current assignments
        /// </summary>
        private void AssignPlayersToClients()
        {
            // Deletes the visible players, then creates one per assigned client named Player1,
            // Player2 and so on in GetAssignedClients order, and passes the mapping to the
            // assignment control. For example, three clients get Player1 to Player3, with user IDs
            // continuing from _nextFreeUserId.
            ClearAllPlayers();
            
            List<Computer> clients = _assignmentControl.GetAssignedClients();
            Dictionary<Computer, PlayerData> dictionary = new Dictionary<Computer, PlayerData>();
            for (int i = 0; i < clients.Count; i++)
            {
                var player = AddNewPlayerToGrid();
                player.Player.UserName = $"Player{i+1}";
                // Each PC is a dictionary key, so GetAssignedClients must not list the same PC
                // twice or this Add throws.
                dictionary.Add(clients[i], player);
            }
            _assignmentControl.AddPlayersToClients(dictionary);
        }

        /// <summary>
        /// Integer division turns the duration into a number of Tick events; if TickLength were
        /// 500, the default 20000 would give 40 ticks. HandleTimePassed counts that down and
        /// re-enables the button at zero.
        /// </summary>
        private void DisableCancelButton(int duration = _emergencyButtonReenableWaitTime)
        {
            _ticksUntilReenablingTheCancelButton = duration / MasterLauncher.TickLength;
            ChangeCancelButtonEnabledness(false);
            _waitingToEnableCancelButton = true;
        }
        
        /// <summary>
        /// Same countdown scheme as DisableCancelButton, applied to the Stop button.
        /// </summary>
        private void DisableStopSessionButton(int duration = _emergencyButtonReenableWaitTime)
        {
            _ticksUntilReenablingTheStopButton = duration / MasterLauncher.TickLength;
            ChangeStopSessionButtonEnabledness(false);
            _waitingToEnableStopButton = true;
        }

        /// <summary>
        /// Same countdown scheme as DisableCancelButton, applied to the Restore button.
        /// </summary>
        private void DisableRestoreSessionButton(int duration = _emergencyButtonReenableWaitTime)
        {
            _ticksUntilReenablingTheRestoreButton = duration / MasterLauncher.TickLength;
            ChangeRestoreSessionButtonEnabledness(false);
            _waitingToEnableRestoreButton = true;
        }

        /// <summary>
        /// Takes the assigned PCs as the new start list, subscribes to start errors and
        /// client-connected events, then asks RunningGamesManager to launch. The listeners are
        /// registered on every start or restart; StopGameSoftware deregisters both.
        /// </summary>
        private void StartGameSoftware()
        {
            _clientsToStartTheGameOn = _assignmentControl.GetAssignedClients();
            bool needsTeleport = _assignmentControl.DoWeNeedToTeleport();
            MasterLauncherApp.RunningGamesManager.GameStartEventDistributor.ListenerOnMainThread.RegisterListener(RunningGamesManager.GameStartEvents.AnErrorOccurred, HandleGameStartErrors);
            MasterLauncherApp.RunningGamesManager.GameStartEventDistributor.ListenerOnMainThread.RegisterListener(RunningGamesManager.GameStartEvents.ClientConnectedToGame, HandleClientConnectedToGame);
            MasterLauncherApp.RunningGamesManager.StartProgram(CurrentGame, _clientsToStartTheGameOn, needsTeleport);
        }

        private void HandleClientConnectedToGame()
        {
            Log.LogInfo("Client connected to game!");
            CheckIfSessionCanBeStarted();
        }

        private void HandleGameStartErrors()
        {
            // All entries of the manager's error log go into one message, one entry per line.
            String errorLog = $"At least one error occured when trying to start the game:{Environment.NewLine}";
            foreach (var error in MasterLauncherApp.RunningGamesManager.GetErrorLog())
            {
                errorLog += error + Environment.NewLine;
            }

            MessageBox.Show(errorLog, "An error occured on game start up");
        }

        #endregion


        private void GmNameTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // _contentLoaded is set by InitializeComponent; text changes raised while the XAML is
            // still loading are ignored, since _assignmentControl is only built after
            // InitializeComponent returns.
            if (!_contentLoaded)
            {
                return;
            }

            CheckIfSessionCanBeCreated();
        }

       
        #region CommonPlayerStuff

        public void OnDeletePlayerButtonClicked(object sender, RoutedEventArgs e)
        {
            Log.LogInfo("delete player button clicked");
            // The sender is expected to be a button registered in _playerDataByButton; a
            // registered-looking but unknown button makes the indexer below throw.
            var button = sender as Button;
            if (button == null)
            {
                Log.LogInfo("Problem with parsing the button!");
                return;
            }
            //get the desired player
            var player = _playerDataByButton[button];
            
            //delete
            DeletePlayer(player);
        }

        /// <summary>
        /// Removes both button keys and the list entry and collapses the row. The grid row and its
        /// ContentControl stay in AllPlayerGrid, and the selection is cleared if it pointed at this
        /// player.
        /// </summary>
        private void DeletePlayer(PlayerData playerToDelete)
        {
            _playerDataByButton.Remove(playerToDelete.DeletePlayerButton);
            _playerDataByButton.Remove(playerToDelete.PlayerSelectButton);
            _allCreatedPlayers.Remove(playerToDelete);
            playerToDelete.GuiElements.ChangeVisibility(Visibility.Collapsed);
            if (_lastSelectedPlayer == playerToDelete)
            {
                _lastSelectedPlayer = null;
            }
        }

        /// <summary>
        /// activate the speicific button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void HandlePlayerSelectButtonClicked(object sender, RoutedEventArgs e)
        {
            Log.LogInfo("player button clicked");
            var button = sender as Button;
            if (button == null)
            {
                Log.LogInfo("Problem with parsing the button!");
                return;
            }

            // Selecting a player enables the add-player button through the _lastSelectedPlayer
            // setter; OnAssignPlayerButtonClicked later hands this selection to the assignment
            // control.
            _lastSelectedPlayer = _playerDataByButton[button];
            Log.LogInfo("Selected Player " + _lastSelectedPlayer.Player);
        }

        #endregion

        /// <summary>
        /// reactivate the course grained settings, send a stop game request
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelSessionButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Backs out of a created but not started session without saving anything.
            // _isGameStopping is set before CheckIfSessionCanBeCreated, so Create stays disabled
            // until HandleGameStoppedOnAllClients clears the flag. The play-area and settings
            // screens are re-enabled before the game is stopped.
            Log.LogInfo($"[GameSessionView] The cancel button was clicked.");
            ResetGuiElements();
            
            _isGameStopping = true;
            CheckIfSessionCanBeCreated();
            MasterLauncherApp.LauncherWindow.ActivatePlayAreaConfig(true, null);
            MasterLauncherApp.LauncherWindow.ActivateShowSettings(true);
            
            StopGameSoftware();
        }

        private void StopSessionButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Only a Yes answer continues to StopSession; No returns without any change.
            if (MessageBox.Show(UserMessages_eng.StopSessionQuestion,
                    UserMessages_eng.StopSessionQuestion_Caption, 
                    MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No) == MessageBoxResult.No)
            {
                return;
            }
            Log.LogInfo($"StopSessionButton_OnClick");
            StopSession();
        }

        private void StopSession()
        {
            // The session is finalised and saved first, while the tracker still holds it.
            // ResetGuiElements then sets _hasSessionBeenStarted to false, which ends the periodic
            // saver at its next wake-up, and the game is stopped last.
            UpdateBelvoraSessionOnSessionStop();
            
            ResetGuiElements();
            
            CheckIfSessionCanBeCreated();
            _warningWindow?.Close();
            MasterLauncherApp.LauncherWindow.ActivatePlayAreaConfig(true, null);
            MasterLauncherApp.LauncherWindow.ActivateShowSettings(true);
            
            _gameTimeoutManager.ClearTimeout();

            StopGameSoftware();
        }

        private void UpdateBelvoraSessionOnSessionStop()
        {
            // The stop time and player personalities are set before serializing, so both are part
            // of the final save.
            var tracker = MasterLauncherApp.BelvoraTracker;
            tracker.SetSessionStopTime(DateTime.UtcNow);
            tracker.CalculatePlayerPersonalities();
            // Reprocessing is needed only when an analytics session is running for Hux1 and the
            // licence is still present; in that case the game stored in the session becomes
            // Huxley1_Belvora before it is serialized.
            bool needsBelvoraReprocessing = MasterLauncherApp.RunningGamesManager.IsBelvoraAnalyticsSessionRunning &&
                                           CurrentGame == GameType.Huxley1 &&
                                           MasterLauncherApp.LicenseHandler.HasBelvoraLicenseFor(GameType.Huxley1);
            if (needsBelvoraReprocessing)
            {
                tracker.SetGame(GameType.Huxley1_Belvora);
            }

            // Without a save ID the session is saved and uploaded as new and the returned ID
            // recorded. Otherwise the existing save is updated with true as the third argument,
            // where the periodic saver passes false.
            byte[] serializedSession = tracker.SerializeBelvoraSession();
            UInt16? sessionId = tracker.GetSessionSaveID();
            //just to make sure, trigger saving before erasing the session
            if (!sessionId.HasValue)
            {
                Log.LogWarning($"[GameSessionView] The stopped session has not been saved before?!");
                var id = MasterLauncherApp.SessionSaver.SaveBelvoraSessionAndUpload(serializedSession);
                tracker.UpdateSessionSaveID(id);
            }
            else
            {
                MasterLauncherApp.SessionSaver.UpdateSavedBelvoraSession(sessionId.Value, serializedSession, true);
            }

            if (needsBelvoraReprocessing)
            {
                // The PDFs are built from the same bytes that were just saved, which already carry
                // the Huxley1_Belvora game when reprocessing applies.
                MasterLauncherApp.BelvoraGameAnalyzer.GeneratePDFs(serializedSession);
            }
        }

        private void StopGameSoftware()
        {
            // Cleared again by HandleGameStoppedOnAllClients; while set,
            // CheckIfSessionCanBeCreated keeps Create disabled.
            _isGameStopping = true;
            
            var runningGamesManager = MasterLauncherApp.RunningGamesManager;
            // The start listeners are removed before the stop request, so connect or error events
            // from the stopping game no longer reach this view.
            runningGamesManager.GameStartEventDistributor.ListenerOnMainThread.DeregisterListener(RunningGamesManager.GameStartEvents.ClientConnectedToGame, HandleClientConnectedToGame);
            runningGamesManager.GameStartEventDistributor.ListenerOnMainThread.DeregisterListener(RunningGamesManager.GameStartEvents.AnErrorOccurred, HandleGameStartErrors);
            MasterLauncherApp.RunningGamesManager.StopGame(CurrentGame);
        }

        private void ResetGuiElements()
        {
            // Returns the page to its state before Create: clears assignments and pending
            // unassigned players, drops the selected player, and empties the language list without
            // triggering its handler. It then moves the game choice to CHOOSE, switches back to
            // the client view and resets the session buttons and the team box.
            _assignmentControl.ResetGuiElements();
            _unassignedPlayers.Clear();
            PlayerClientMetaMetaGrid.Visibility = Visibility.Visible;
            if (_lastSelectedPlayer != null)
            {
                _lastSelectedPlayer = null;
            }

            _refillingLanguagesDropDown = true;
            LanguageComboBox.Items.Clear();
            _refillingLanguagesDropDown = false;

            // The refilling flag is not set here, so the selection handler runs, but
            // UpdateCurrentGame ignores the CHOOSE label and CurrentGame stays as it was.
            GameComboBox.SelectedValue = GameComboBox.Items[0];
            
            ToggleClientPlayerView(false);
            GmNameTextBlock.Visibility = Visibility.Collapsed;
            GmNameTextBox.Visibility = Visibility.Visible;
            GameComboBox.IsEnabled = true;
            
            // _clientsToStartTheGameOn must already exist here; StartGameSoftware creates it
            // during Create.
            _clientsToStartTheGameOn.Clear();

            // Besides blocking FindPlayerForClientLauncher and ClientDeleted, clearing this lets
            // SaveSessionPeriodically exit at its next check.
            _hasSessionBeenStarted = false;

            StopSessionButton.Visibility = Visibility.Collapsed;
            StopSessionButton.IsEnabled = true;
            RestartGameButton.Visibility = Visibility.Hidden;
            RestoreGameButton.Visibility = Visibility.Collapsed;
            TeamNameBox.IsReadOnly = false;
            TeamNameBox.BorderThickness = new Thickness(1);
            StartAsBelvoraSessionCheckBox.IsEnabled = true;
        }

        private void HandleGameStoppedOnAllClients(GameType stoppedGame)
        {
            // Clearing the stopping flag and re-checking is what re-enables Create after a cancel
            // or stop.
            Log.LogInfo("Game stopped on all clients!");
            _isGameStopping = false;
            CheckIfSessionCanBeCreated();

        }
        
        
        /// <summary>
        /// Toggles all visibilities for when the game has been started and the clients have
        /// been assigned to players. This shows the player-client meta grid and the players.
        /// </summary>
        /// <param name="switchToPlayerView"></param>
        void ToggleClientPlayerView(bool switchToPlayerView)
        {
            // true shows the player view (Start, Cancel, GM name label, team name, language) and
            // hides the client list and Create; false does the reverse and also disables the
            // add-client button.
            Visibility clientVisibility = Visibility.Collapsed;
            Visibility playerVisibility = Visibility.Visible;

            if (!switchToPlayerView)
            {
                clientVisibility = Visibility.Visible;
                playerVisibility = Visibility.Collapsed;
                _assignmentControl.SetAddClientButtonActivity(false);
            }
            
            ClientGrid.Visibility = clientVisibility;
            CreateSessionButton.Visibility = clientVisibility;

            StartSessionButton.Visibility = playerVisibility;
            CancelSessionButton.Visibility = playerVisibility;
            GmNameTextBox.Visibility = clientVisibility;
            GmNameTextBlock.Visibility = playerVisibility;
            TeamNameIcon.Visibility = playerVisibility;
            TeamNameBox.Visibility = playerVisibility;
            LanguageIcon.Visibility = playerVisibility;
            LanguageComboBox.Visibility = playerVisibility;
            // The analytics checkbox is hidden in both directions and shown again only in the
            // player branch, when the game is Huxley1 and the licence is present.
            StartAsBelvoraSessionCheckBox.Visibility = Visibility.Collapsed;

            if (switchToPlayerView)
            {
                PlayerClientMetaMetaGrid.Visibility = Visibility.Collapsed;

                // The analytics checkbox is offered only for Hux1 with a Belvora licence, and it
                // starts unchecked in each new session.
                if (_currentGame == GameType.Huxley1 && MasterLauncherApp.LicenseHandler.HasBelvoraLicenseFor(GameType.Huxley1))
                {
                    StartAsBelvoraSessionCheckBox.Visibility = Visibility.Visible;
                    StartAsBelvoraSessionCheckBox.IsChecked = false;
                }
            }
            else
            {
                PlayerClientMetaMetaGrid.Visibility = Visibility.Visible;
                // The header text is set only when returning to the client view.
                GridHeaderTextBlock.Text = "CLIENTS";
            }
        }

        public void CheckIfSessionCanBeCreated()
        {
            // Dispatcher.Invoke runs the check synchronously on the UI thread, so it may be called
            // from event threads such as the all-stopped handler.
            var dispatch = GmNameTextBox.Dispatcher;
            dispatch?.Invoke(() =>
            {
                
                // Create is enabled only when the selected label maps to a game, the GM name is
                // non-empty, at least one client is assigned and no stop is in progress. For
                // example, a chosen game and a GM name with zero assigned clients leave Create
                // disabled.
                Boolean allFieldsHaveValue = true;

                string selectedItem = (string)GameComboBox.SelectedValue;
                if(!_gameByDropdownLabel.ContainsKey(selectedItem))
                {
                    allFieldsHaveValue = false;
                }

                bool hasGmNameAndClient = false;
                if (!String.IsNullOrEmpty(GmNameTextBox.Text)
                    && _assignmentControl.GetAssignedClients().Count > 0)
                {
                    hasGmNameAndClient = true;
                }

                if (_isGameStopping)
                {
                    allFieldsHaveValue = false;
                }

                allFieldsHaveValue &= hasGmNameAndClient;

                ChangeCreateSessionButtonEnabledness(allFieldsHaveValue);
            });

        }

        public void CheckIfSessionCanBeStarted()
        {
            var dispatch = StartSessionButton.Dispatcher;
            // The checks run in this order: a real language must be chosen, then the start list
            // must be non-empty. If every PC in it is ConnectedToMasterClient, Cancel, Stop and
            // Restore are enabled even when a later check fails. Then a team name is required, and
            // Start is enabled only when all clients are connected and each has a player.
            dispatch?.Invoke(() =>
            {
                Log.LogInfo($"[GameSessionView.xaml.cs] Checking if the Session can be started:");
                bool allFieldsHaveValue = true;

                if (LanguageComboBox.Items.Count == 0)
                {
                    allFieldsHaveValue = false;
                }
                else if ((string)LanguageComboBox.SelectedValue == LANGUAGE_CHOOSE_STRING)
                {
                    allFieldsHaveValue = false;
                }

                if (!allFieldsHaveValue)
                {
                    Log.LogInfo($"[GameSessionView.xaml.cs] The session cannot be started because the language needs to be set correctly");
                    ChangeStartButtonEnabledness(false);
                    return;
                }

                // A missing player does not return early, because the connection check below still
                // controls Cancel, Stop and Restore.
                bool everyClientHasAPlayer = _assignmentControl.DoesEveryClientHaveAPlayer();

                if (!everyClientHasAPlayer)
                {
                    Log.LogInfo($"[GameSessionView.xaml.cs] The session cannot be started because not all clients are have been assigned players");

                }
                else
                {
                    Log.LogInfo($"[GameSessionView.xaml.cs] All clients have players :)");
                }


                if (_clientsToStartTheGameOn == null || _clientsToStartTheGameOn.Count == 0)
                {
                    Log.LogInfo($"[GameSessionView.xaml.cs] The session cannot be started because there are no clients to start the game on");

                    ChangeStartButtonEnabledness(false);
                    return;
                }
                bool clientsAllowToRunGame = true;

                foreach (var pcToBeStartedOn in _clientsToStartTheGameOn)
                {
                    // For example, with two PCs of which one is still launching, the loop stops at
                    // that PC and Start stays disabled until HandleClientConnectedToGame checks
                    // again.
                    if (pcToBeStartedOn.CurrentGameState != Computer.GameStates.ConnectedToMasterClient)
                    {
                        clientsAllowToRunGame = false;
                        break;
                    }
                }

                if (clientsAllowToRunGame)
                {
                    ChangeCancelButtonEnabledness(true);
                    ChangeStopSessionButtonEnabledness(true);
                    ChangeRestoreSessionButtonEnabledness(true);
                }

                // The team name is checked only after the enabling step above, so a missing name
                // blocks Start but not Cancel, Stop or Restore.
                if(String.IsNullOrEmpty(TeamNameBox.Text))
                {
                    Log.LogInfo($"[GameSessionView.xaml.cs] The session cannot be started because the team name is missing");
                    ChangeStartButtonEnabledness(false);
                    return;
                }

                if (!clientsAllowToRunGame)
                {
                    Log.LogInfo($"[GameSessionView.xaml.cs] The session cannot be started because not all clients are connected");

                }
                ChangeStartButtonEnabledness(clientsAllowToRunGame && everyClientHasAPlayer);
            });
        }
        /// <summary>
        /// Runs on the UI thread. Enabling also ends any pending Restore countdown; disabling does
        /// not start one, which is what DisableRestoreSessionButton adds.
        /// </summary>
        private void ChangeRestoreSessionButtonEnabledness(Boolean isEnabled)
        {
            RestoreGameButton.Dispatcher.Invoke(() =>
            {
                RestoreGameButton.IsEnabled = isEnabled;

                if (isEnabled)
                {
                    _waitingToEnableRestoreButton = false;
                    RestoreGameButton.Content = new Image()
                    {
                        Source = _restoreGameButtonSource
                    };
                }
                else
                {
                    RestoreGameButton.Content = new Image()
                    {
                        Source = _restoreGameButtonDisabledSource
                    };
                }
            });
        }

        /// <summary>
        /// Sets IsEnabled and the matching image on the UI thread; Start has no countdown, so there
        /// is no waiting flag to clear.
        /// </summary>
        private void ChangeStartButtonEnabledness(Boolean isEnabled)
        {
            StartSessionButton.Dispatcher.Invoke(() =>
            {
                StartSessionButton.IsEnabled = isEnabled;

                if (isEnabled)
                {
                    StartSessionButton.Content = new Image()
                    {
                        Source = _startSessionSource
                    };
                }
                else
                {
                    StartSessionButton.Content = new Image()
                    {
                        Source = _startSessionDisabledSource
                    };
                }
            });
        }

        public void ClientDeleted(Computer pc, BelvoraUser user)
        {
            // Ignored before Start. Afterwards the PC leaves the start list and, when a user was
            // on it, the tracker marks that user's client as inactive.
            if (!_hasSessionBeenStarted)
            {
                return;
            }
            
            //Remove from the list with started clients
            if (_clientsToStartTheGameOn.Contains(pc))
            {
                _clientsToStartTheGameOn.Remove(pc);
            }

            if (user != null)
            {
                BelvoraClient client = MasterLauncherApp.BelvoraTracker.GetBelvoraClientByClientID(pc.GetClientID());
                MasterLauncherApp.BelvoraTracker.MarkClientAsInactive(user.UserID, client);
            }

        }

        //after a client has been restored, they are added to the _clientsToStartTheGameOn
        public void HandleReconnectedClient(Computer connectedPc)
        {
            // Puts a restored PC back so that the connection check in CheckIfSessionCanBeStarted
            // covers it again.
            _clientsToStartTheGameOn.Add(connectedPc);
        }

        #region Events

        //when game is selected, the version dropdowns need to be according to this type
        private void GameComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic clears and refills of the game list are ignored.
            if(_refillingGamesDropDown)
            {
                return;
            }
            //cast to handle all the dropdowns the same
            var combobox = (ComboBox)sender;
            // SelectedItem is null right after Items.Clear; in this view a clear only happens with
            // the refilling flag set, so that case returns above before reaching ToString.
            this.UpdateCurrentGame((combobox.SelectedItem).ToString());

            //== update start button ==

            CheckIfSessionCanBeCreated();
        }

        private void TeamNameBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            CheckIfSessionCanBeStarted();
        }

        private void StartSessionButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The checkbox must be visible, checked, and the game must be Hux1 with a Belvora
            // licence; IsChecked is a nullable bool, so null counts as not checked.
            var needsBelvoraBuild = StartAsBelvoraSessionCheckBox.Visibility == Visibility.Visible
                                   && StartAsBelvoraSessionCheckBox.IsChecked!= null
                                   && ((bool)StartAsBelvoraSessionCheckBox.IsChecked 
                                       && CurrentGame == GameType.Huxley1
                                       && MasterLauncherApp.LicenseHandler.HasBelvoraLicenseFor(GameType.Huxley1));
            // The confirmation dialog is shown only for a Belvora analytics session; answering No
            // cancels the start.
            if (needsBelvoraBuild && 
                MessageBox.Show(UserMessages_eng.StartAsBelvoraSessionQuestion,
                UserMessages_eng.StartAsBelvoraSessionQuestion_Caption,
                MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No) == MessageBoxResult.No)
            {
                return;
            }
            // The same analytics flag goes on to RunningGamesManager.StartSession.
            StartSession(needsBelvoraBuild);
        }

        private void StartSession(bool isBelvoraSession)
        {
            Log.LogInfo($"Start session clicked!");
            // Set first because the periodic saver, FindPlayerForClientLauncher, ClientDeleted and
            // the language handler all check this flag.
            _hasSessionBeenStarted = true;
            
            //=== update the gui ===
            try
            {
                // Each phase has its own try block. Failures in the GUI update, the tracker fill
                // or the first save are logged and end the start; a failure in the manager start
                // or the saving thread is logged and rethrown; a failing restart or restore check
                // is only logged.
                UpdateGuiStateForSessionStart();
            }
            catch (Exception ex)
            {
                Log.LogError($"There was an exception when trying to update the gui after the session start: {ex}");
                return;
            }

            var sessionTracker = MasterLauncherApp.BelvoraTracker;

            //=== update the belvora information ==
            
            try
            {
                AddSessionStartDataToSession(sessionTracker);
            }
            catch (Exception ex)
            {
                Log.LogError($"There was an exception when trying to update the belvora information: {ex}");
                return;
            }
            
            try
            {
                //=== tell runninggamesmanager ===
                
                byte[] serializedSession = sessionTracker.SerializeBelvoraSession();
                // The first save gives the session its save ID; SaveSessionPeriodically needs that
                // ID and exits at its first wake-up without it.
                var id = MasterLauncherApp.SessionSaver.SaveBelvoraSession(serializedSession);
                sessionTracker.UpdateSessionSaveID(id);
            }
            catch (Exception ex)
            {
                Log.LogError($"There was an exception when trying to trigger saving the session to disc: {ex}");
                return;
            }

            try
            {
                MasterLauncherApp.RunningGamesManager.StartSession(sessionTracker.BelvoraSession, isBelvoraSession);
                StartSessionSavingThread();
                // The auto-stop deadline starts 90 minutes from now; OnSessionTimeoutExtended can
                // move it later.
                _gameTimeoutManager.SetTimeout(DateTime.UtcNow.AddMinutes(90));
            }
            catch (Exception ex)
            {
                Log.LogError($"There was an exception when trying to start the session via the running games manager" +
                             $"or starting the perpetual session saving thread: {ex}");
                throw;
            }

            try
            {
                CheckIfGameCanBeRestartedOrRestored();
            }
            catch (Exception ex)
            {
                Log.LogError($"There was an exception when trying to determine if the game can be started/restored: {ex}");
            }
        }

        private void StartSessionSavingThread()
        {
            _startSavingThreadLock.ExecuteWithWriteLock(() =>
            {
                // Only one saver may run: while the field is still set, a warning is logged and no
                // new thread starts. IsBackground keeps the thread from holding the process open
                // at exit.
                if (_sessionSavingThread != null)
                {
                    Log.LogWarning($"[GameSessionView] trying to start new periodic save thread while the last is still running!");
                    return;
                }
                _sessionSavingThread = new Thread(SaveSessionPeriodically);
                _sessionSavingThread.IsBackground = true;
                _sessionSavingThread.Start();
            });
        }

        private void SaveSessionPeriodically()
        {
            // Wakes every 60 seconds; it exits when the session has ended or the tracker has no
            // save ID. Otherwise it stamps the modification time and updates the existing save
            // with false as the third argument. The first periodic save therefore comes a full
            // minute after the start.
            while (_hasSessionBeenStarted)
            {
                Thread.Sleep(60000); 
                
                var tracker = MasterLauncherApp.BelvoraTracker;
                var saveId = tracker.GetSessionSaveID();
                if (!saveId.HasValue || !_hasSessionBeenStarted)
                {
                    break;
                }
                
                tracker.SetSessionModifiedTime(DateTime.UtcNow);
                byte[] serializedSession = tracker.SerializeBelvoraSession();
                MasterLauncherApp.SessionSaver.UpdateSavedBelvoraSession(saveId.Value, serializedSession, false);
            }

            // Clearing the field lets StartSessionSavingThread create a new saver for the next
            // session.
            _sessionSavingThread = null;
        }

        private void UpdateGuiStateForSessionStart()
        {
            // Locks the team name, swaps Start and Cancel for Stop and Restore, and keeps Restart
            // hidden.
            _assignmentControl.HandleStartSession();

            TeamNameBox.IsReadOnly = true;
            TeamNameBox.BorderThickness = new Thickness(0);
            StartAsBelvoraSessionCheckBox.Visibility = Visibility.Hidden;
            StartSessionButton.Visibility = Visibility.Hidden;
            CancelSessionButton.Visibility = Visibility.Hidden;
            RestoreGameButton.Visibility = Visibility.Visible;
            RestartGameButton.Visibility = Visibility.Hidden;
            StopSessionButton.Visibility = Visibility.Visible;
            StopSessionButton.IsEnabled = true;
            PlayerClientMetaMetaGrid.Visibility = Visibility.Collapsed;
        }

        private void AddSessionStartDataToSession(BelvoraTracker sessionTracker)
        {
            //Create a session id for this session
            sessionTracker.ClearSession();

            //Aggregate all player data and the client data

            //set team name
            string currentTeamName = TeamNameBox.Text;
            sessionTracker.SetTeamName(currentTeamName);

            //assign the game master / test leader
            BelvoraUser gameMaster = new BelvoraUser()
            {
                UserName = GmNameTextBox.Text
            };
            sessionTracker.SetGameMaster(gameMaster);

            //Save all client data
            _assignmentControl.GetUserClients().ForEach(sessionTracker.AddClient);

            //Save all the player data to the session object
            _assignmentControl.GetInitialPlayerInSessionData()
                .ForEach(sessionTracker.AddPlayerInSession);

            //Set the launcher version for this session
            sessionTracker.SetLauncherVersion(MasterLauncherApp.MasterLauncherVersion);

            //Set the used game
            sessionTracker.SetGame(CurrentGame);

            //Set the used version for this game
            sessionTracker.SetGameVersion(MasterLauncherApp.GameHandler.GetGameVersion(CurrentGame));
            
            //Set the used language for this game
            Language language = _languageByDropdownLabel[(string)LanguageComboBox.SelectedValue];
            sessionTracker.SetLanguage(language);
            
            //Set the time when the session was started
            DateTime sessionBeginning = DateTime.UtcNow;
            sessionTracker.SetSessionStartTime(sessionBeginning);

            //Set the teleport state for this game
            bool needsTeleport = _assignmentControl.DoWeNeedToTeleport();
            sessionTracker.SetTeleportState(needsTeleport);
        }

        private void RestoreGameButton_OnClick(object sender, RoutedEventArgs e)
        {
            Log.LogInfo($"RestoreGameButton_OnClick");
            
            // After confirmation and the client-count check, a single-use listener for the
            // all-stopped event is registered, Stop and Restore are disabled for the default wait,
            // and the game is stopped. The restore itself continues in OnGamesStoppedForRestore.
            // The listener is in place before the stop is requested, so the event cannot arrive
            // unheard.
            if (MessageBox.Show(UserMessages_eng.RestoreGameQuestion,
                UserMessages_eng.RestoreGameQuestion_Caption,
                MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No) == MessageBoxResult.No)
            {
                return;
            }
            
            if (!CheckIfClientNumberMatchesExpectations())
            {
                return;
            }
            Log.LogInfo($"Start restoring all games");
            MasterLauncherApp.RunningGamesManager.GameStoppedOnAllClientsAction.Listener.RegisterSingleUseMasterListener(OnGamesStoppedForRestore);
            DisableStopSessionButton();
            DisableRestoreSessionButton();
            StopGameSoftware();
        }

        private bool CheckIfClientNumberMatchesExpectations()
        {
            // Compares the assigned PCs with the tracker's player count; fewer PCs ask the GM
            // whether to go on. For example, 2 PCs for a 3-player session prompt, while 3 or more
            // pass without a question.
            var selectedPcs = _assignmentControl.GetAssignedClients();
            int sessionPlayerCount = MasterLauncherApp.BelvoraTracker.GetPlayerCount();
            if (selectedPcs.Count < sessionPlayerCount)
            {
                Log.LogInfo($"[GameSessionView] The number of selected pcs ({selectedPcs.Count}) is smaller than" +
                            $"the number of clients in the session ({sessionPlayerCount})!");
                if(MessageBox.Show(UserMessages_eng.GetRestoreGameNotEnoughClientsQuestion(selectedPcs.Count, sessionPlayerCount),
                    UserMessages_eng.RestoreGameNotEnoughClientsQuestion_Caption,
                    MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No) == MessageBoxResult.No)
                {
                    Log.LogInfo($"[GameSessionView] The GM aborted restoring the session!");
                    return false;
                }
                else
                {
                    Log.LogInfo($"[GameSessionView] The GM decided to restore the session nevertheless!");
                }
            }

            return true;
        }

        private void OnGamesStoppedForRestore(GameType stoppedGame)
        {
            // Disables Stop again, which restarts its countdown, records the restore time and the
            // current client-user mapping in the tracker, fetches the assigned PCs again and
            // restores the game on them.
            Log.LogInfo($"All games stopped for restoring -> restarting now!");
            DisableStopSessionButton();

            var tracker = MasterLauncherApp.BelvoraTracker;
            tracker.AddSessionRestore(DateTime.UtcNow);
            var usedMapping = _assignmentControl.GetBelvoraClientUserMapping();
            tracker.UpdateClientUsage(usedMapping);
            
            //we need to get that list again since some clients may not have crashed
            _clientsToStartTheGameOn = _assignmentControl.GetAssignedClients();
            
            bool isTeleportNeeded = _assignmentControl.DoWeNeedToTeleport();
            // The checkbox is read inside Dispatcher.Invoke because this handler comes through
            // Listener rather than the main-thread listener; a null IsChecked counts as unchecked.
            StartAsBelvoraSessionCheckBox.Dispatcher.Invoke(() =>
            {
                bool startBelvoraSession = StartAsBelvoraSessionCheckBox.IsChecked != null 
                                          && (bool)StartAsBelvoraSessionCheckBox.IsChecked
                                          && CurrentGame == GameType.Huxley1
                                          && MasterLauncherApp.LicenseHandler.HasBelvoraLicenseFor(GameType.Huxley1);
                MasterLauncherApp.RunningGamesManager.RestoreGameOnAllPcs(stoppedGame, _clientsToStartTheGameOn, isTeleportNeeded, startBelvoraSession);
            });
        }

        //stops and restarts all games
        private void RestartGameButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Restart waits for the all-stopped event and then runs StartGameSoftware, which
            // fetches the start list again and re-registers the start listeners; unlike a restore,
            // nothing is recorded in the tracker.
            Log.LogInfo($"Restarting all games");
            MasterLauncherApp.RunningGamesManager.GameStoppedOnAllClientsAction.Listener.RegisterSingleUseMasterListener(OnGamesStoppedForRestart);
            StopGameSoftware();
        }

        private void OnGamesStoppedForRestart(GameType game)
        {
            Log.LogInfo($"All games stopped for restarting -> restarting now!");
            StartGameSoftware();
        }

        private void LanguageComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Before Start, a selection only re-evaluates whether Start can be enabled. After
            // Start, a valid label is sent to the running games and written to the tracker; CHOOSE
            // or an unknown label is ignored.
            if(_refillingLanguagesDropDown)
            {
                return;
            }
            
            if(!_hasSessionBeenStarted)
            {
                CheckIfSessionCanBeStarted();
                return;
            }
            string languageLabel = LanguageComboBox.SelectedValue as string;
            if (languageLabel == null || !_languageByDropdownLabel.TryGetValue(languageLabel, out Language language))
            {
                return;
            }
            MasterLauncherApp.RunningGamesManager.HandleLanguageChange(language);
            MasterLauncherApp.BelvoraTracker.SetLanguage(language);
        }

        /// <summary>
        /// checks if there are players assigned to all clients. only then are the games
        /// automatically restartable.
        /// </summary>
        public void CheckIfGameCanBeRestartedOrRestored()
        {
            bool everyClientHasPlayer = _assignmentControl.DoesEveryClientHaveAPlayer();
            // Restart's IsEnabled is set directly, while Restore goes through its helper for the
            // image and the countdown flag.
            RestartGameButton.IsEnabled = everyClientHasPlayer;
            ChangeRestoreSessionButtonEnabledness(everyClientHasPlayer);
        }

        #endregion
        
        #region Button graphics
        
        /// <summary>
        /// The Stop, Create, Cancel, Start and add-player hover handlers swap images without
        /// checking IsEnabled; only the Restore handlers check it first.
        /// </summary>
        private void StopSessionButton_OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            StopSessionButton.Content = new Image()
            {
                Source = _stopSessionHoverSource
            };
        }

        private void StopSessionButton_OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            StopSessionButton.Content = new Image()
            {
                Source = _stopSessionSource
            };
        }

        private void CreateSessionButton_OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            CreateSessionButton.Content = new Image()
            {
                Source = _createSessionButtonHoverSource
            };
        }

        private void CreateSessionButton_OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            CreateSessionButton.Content = new Image()
            {
                Source = _createSessionButtonSource
            };
        }

        #endregion

        #region Waiting

        private void HandleTimePassed()
        {
            // Called on each launcher Tick on the main thread. Each waiting button counts down one
            // tick and is re-enabled at zero or below; a counter of 2 re-enables on the second
            // tick, and a counter that started at 0 because the duration was below one tick
            // re-enables on the first.
            if (_waitingToEnableCancelButton)
            {
                _ticksUntilReenablingTheCancelButton -= 1;
                if (_ticksUntilReenablingTheCancelButton <= 0)
                {
                    ChangeCancelButtonEnabledness(true);
                    _waitingToEnableCancelButton = false;
                }
            }
            
            if (_waitingToEnableStopButton)
            {
                _ticksUntilReenablingTheStopButton -= 1;
                if (_ticksUntilReenablingTheStopButton <= 0)
                {
                    ChangeStopSessionButtonEnabledness(true);
                    _waitingToEnableStopButton = false;
                }
            }

            if (_waitingToEnableRestoreButton)
            {
                _ticksUntilReenablingTheRestoreButton -= 1;
                if (_ticksUntilReenablingTheRestoreButton <= 0)
                {
                    ChangeRestoreSessionButtonEnabledness(true);
                    _waitingToEnableRestoreButton = false;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. Enabling also clears the waiting flag, so a Cancel enabled early
        /// by CheckIfSessionCanBeStarted is not enabled again by a late countdown.
        /// </summary>
        private void ChangeCancelButtonEnabledness(Boolean isEnabled)
        {
            CancelSessionButton.Dispatcher.Invoke(() =>
            {
                CancelSessionButton.IsEnabled = isEnabled;

                if (isEnabled)
                {
                    _waitingToEnableCancelButton = false;
                    CancelSessionButton.Content = new Image()
                    {
                        Source = _cancelSessionButtonSource
                    };
                }
                else
                {
                    CancelSessionButton.Content = new Image()
                    {
                        Source = _cancelSessionButtonDisabledSource,
                    };
                }
            });
        }

        /// <summary>
        /// Same as ChangeCancelButtonEnabledness for Stop; enabling ends any countdown started by
        /// DisableStopSessionButton.
        /// </summary>
        private void ChangeStopSessionButtonEnabledness(Boolean isEnabled)
        {
            StopSessionButton.Dispatcher.Invoke(() =>
            {
                StopSessionButton.IsEnabled = isEnabled;

                if (isEnabled)
                {
                    _waitingToEnableStopButton = false;
                    StopSessionButton.Content = new Image()
                    {
                        Source = _stopSessionSource
                    };
                }
                else
                {
                    StopSessionButton.Content = new Image()
                    {
                        Source = _stopSessionDisabledSource,
                    };
                }
            });
        }

        #endregion

        #region GUIstuff
        
        private void CancelSessionButton_OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            CancelSessionButton.Content = new Image()
            {
                Source = _cancelSessionButtonHoverSource
            };
        }

        private void CancelSessionButton_OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            CancelSessionButton.Content = new Image()
            {
                Source = _cancelSessionButtonSource
            };
        }

        private void RestoreGameButton_OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Restore checks IsEnabled so that hovering cannot replace its disabled image.
            if (!RestoreGameButton.IsEnabled)
            {
                return;
            }
            RestoreGameButton.Content = new Image()
            {
                Source = _restoreGameButtonHoverSource
            };
        }

        private void RestoreGameButton_OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!RestoreGameButton.IsEnabled)
            {
                return;
            }
            RestoreGameButton.Content = new Image()
            {
                Source = _restoreGameButtonSource
            };
        }

        #endregion GUIstuff

        #region PlayerCreation

        void AddPlayerButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Creates an unnamed player row with the next user ID; unlike AssignPlayersToClients
            // it assigns no client.
            AddNewPlayerToGrid();
        }

        private PlayerData AddNewPlayerToGrid()
        {
            // Takes the next static user ID, appends an Auto row to AllPlayerGrid, wraps a new
            // PlayerDetails in a ContentControl and registers the PlayerData under both buttons,
            // both text boxes and in _allCreatedPlayers. Rows are only appended, so deleted
            // players leave collapsed rows behind.
            ulong playerId = _nextFreeUserId;
            _nextFreeUserId++;
            var player = new BelvoraUser()
            {
                UserID = playerId
            };
            //add new row
            RowDefinition rowDef = new RowDefinition();
            rowDef.Height = GridLength.Auto;
            AllPlayerGrid.RowDefinitions.Add(rowDef);
            int rowIndex = AllPlayerGrid.RowDefinitions.Count - 1;

            //initialize the controls for the player
            var playerDetails = new PlayerDetails(this, player);
            ContentControl content = new ContentControl();
            content.Content = playerDetails;
            Grid.SetRow(content, rowIndex);

            AllPlayerGrid.Children.Add(content);

            var playerData = new PlayerData()
            {
                Player = player,
                GuiElements = playerDetails,
                PlayerSelectButton = playerDetails.ChooseClientButton,
                DeletePlayerButton = playerDetails.DeletePlayerButton,
                PlayerNameBox = playerDetails.PlayerNameBox,
                PlayerMailBox = playerDetails.PlayerMailBox
            };
            _playerDataByButton.Add(playerDetails.ChooseClientButton, playerData);
            _playerDataByButton.Add(playerDetails.DeletePlayerButton, playerData);
            _playerDataByPlayerBox.Add(playerDetails.PlayerNameBox, playerData);
            _playerDataByPlayerBox.Add(playerDetails.PlayerMailBox, playerData);
            _allCreatedPlayers.Add(playerData);

            return playerData;
        }

        private void AddPlayerButton_OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            CreatePlayerButton.Content = new Image()
            {
                Source = _addPlayerButtonHoverSource
            };
        }

        private void AddPlayerButton_OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            CreatePlayerButton.Content = new Image()
            {
                Source = _addPlayerButtonSource
            };
        }
        
        
        private void StartSessionButton_OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            StartSessionButton.Content = new Image()
            {
                Source = _startSessionHoverSource
            };
        }

        private void StartSessionButton_OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            StartSessionButton.Content = new Image()
            {
                Source = _startSessionSource
            };
        }
        #endregion
        

        private void ClearAllPlayersButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Only Yes clears the visible players and the team name; No leaves both as they are.
            if (MessageBox.Show(UserMessages_eng.ClearAllPlayersQuestion,
                UserMessages_eng.ClearAllPlayersQuestion_Caption, 
                MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No) == MessageBoxResult.No)
            {
                return;
            }
            
            ClearAllPlayers();
            TeamNameBox.Text = "";
        }

        /// <summary>
        /// Deletes all players from the grid
        /// </summary>
        private void ClearAllPlayers()
        {
            // Iterates a copy because DeletePlayer removes from _allCreatedPlayers. Only visible
            // rows are deleted, so hidden players stay in the list.
            var allPlayersCopy = new List<PlayerData>(_allCreatedPlayers);
            foreach (var player in allPlayersCopy)
            {
                if (player.GuiElements.IsPlayerVisible())
                {
                    DeletePlayer(player);
                }
            }
        }
        
        /// <summary>
        /// Gets called from the client launchers on double click
        /// </summary>
        public void DeselectPlayer()
        {
            // Goes through the setter, so the highlight is removed and the add-player button
            // disabled.
            _lastSelectedPlayer = null;
        }
        
        public void OnAssignPlayerButtonClicked(object sender)
        {
            // The assignment control receives the current selection, which may be null.
            _assignmentControl.OnAssignPlayerButtonClicked(sender, _lastSelectedPlayer);
        }

        /// <summary>
        /// If the assignment control wants to reallocate a player to
        /// another client, the playerdata may be stored here temporarily.
        /// Such playerdata gets reallocated in the <see cref="FindPlayerForClientLauncher"/>
        /// method which is called for handling new client assignments.
        /// </summary>
        private List<PlayerData> _unassignedPlayers = new List<PlayerData>();
        
        /// <summary>
        /// This method stores player data which might be reassigned.
        /// Such player data can be retrieved with <see cref="FindPlayerForClientLauncher"/>
        /// from the <see cref="_unassignedPlayers"/> list.
        /// </summary>
        /// <param name="playerData"></param>
        public void HandleUnassignedPlayer(PlayerData playerData)
        {
            // Duplicates are ignored so that the same player cannot be handed out twice.
            if (!_unassignedPlayers.Contains(playerData))
            {
                _unassignedPlayers.Add(playerData);
            }
        }

        /// <summary>
        /// Searches for the correct player of the client launchers which get connected in the assignment
        /// control. If only one player is unassigned, it is taken; otherwise the player whose
        /// last assigned client ID matches the ID of the client is chosen.
        /// </summary>
        /// <param name="controlRow"></param>
        public void FindPlayerForClientLauncher(ControlRow controlRow)
        {
            // Nothing happens before Start, without client data, or with no pending players. With
            // exactly one pending player, that player goes to this row regardless of ID. With
            // several, only a player whose LastAssignedClientId equals the client's ID is taken,
            // and otherwise the row stays empty. For example, pending players last on IDs 3 and 5
            // and a client with ID 5 get the second one.
            if (!_hasSessionBeenStarted)
            {
                return;
            }
            
            ClientData clientData = controlRow.AssignedClientData;
            if (clientData == null)
            {
                return;
            }

            if (_unassignedPlayers.Count == 0)
            {
                return;
            }

            if (_unassignedPlayers.Count == 1)
            {
                var freePlayerData = _unassignedPlayers[0];
                _unassignedPlayers.Clear();
                _assignmentControl.AddPlayerDataToControl(controlRow, freePlayerData);
                return;
            }

            PlayerData freePlayer = null;
            var clientId = clientData.Client.GetClientID();
            foreach (var unassignedPlayer in _unassignedPlayers)
            {
                if (unassignedPlayer.LastAssignedClientId == clientId)
                {
                    freePlayer = unassignedPlayer;
                    break;
                }
            }

            if (freePlayer != null)
            {
                _unassignedPlayers.Remove(freePlayer);
                _assignmentControl.AddPlayerDataToControl(controlRow, freePlayer);
            }
        }
        
        /// <summary>
        /// gets the unassigned players from this control
        /// </summary>
        /// <returns></returns>
        public List<PlayerData> GetUnassignedPlayers()
        {
            // Returns a copy, so callers can iterate it while this view removes entries.
            return new List<PlayerData>(_unassignedPlayers);
        }

        /// <summary>
        /// Assigns the given player data which was unassigned from another control to a client
        /// </summary>
        public void AssignUnassignedPlayer(ControlRow controlRow, PlayerData playerDataToAssign)
        {
            // Removing first keeps FindPlayerForClientLauncher from also handing this player out;
            // Remove does nothing if the player was not pending.
            _unassignedPlayers.Remove(playerDataToAssign);
            _assignmentControl.AddPlayerDataToControl(controlRow, playerDataToAssign);
        }
    }
}
