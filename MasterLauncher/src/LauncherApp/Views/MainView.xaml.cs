/*
 * Loads the launcher's main screen in three steps: it fetches game version data from the backend
 * on a worker thread, loads saved play areas from disk, and once the data arrives builds the
 * session and download views and enables the window's configuration controls. The GameDataLoaded
 * event joins the background request to the view setup, and _loadedData carries the result between
 * them. A window tick listener regularly asks the computer manager for lost connections and passes
 * the disconnected PCs to both views once they exist. Legacy play area files are converted to the
 * current format on first load.
 */
using LauncherApp;
using LauncherApp.Logic;
using LauncherApp.Views.MainViewControls;
using MasterLauncher.Views.PlayAreaViews;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;
using System.Threading;
using System.IO;
using ZalvaNor.Serialization;

namespace LauncherApp.Views
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Events used internally to sequence setup; GameDataLoaded is raised by the request
        /// callback and consumed by SetUpViews.
        /// </summary>
        private enum MainViewEvent
        {
            GameDataLoaded
        }

        /// <summary>
        /// Filled by the LoadGameData callback and read by SetUpViews, so it is null until the
        /// backend has answered.
        /// </summary>
        private List<VersionInformation> _loadedData;
        private RegistrableAction<MainViewEvent> _mainViewEventFired = new RegistrableAction<MainViewEvent>();
        private GameSessionView _sessionView;
        private DownloadPage _downloadView;

        /// <summary>
        /// Starts at 0, so the first tick already runs a disconnect check.
        /// </summary>
        private int _ticksUntilNextDisconnectedClientCheck;
        /// <summary>
        /// Integer division; for example, a TickLength of 50 gives 1000 / 50 = 20 ticks between
        /// checks.
        /// </summary>
        private int _ticksBetweenDisconnectedClientChecks = (1000 / MasterLauncher.TickLength);
        
        public MainView()
        {
            MasterLauncherApp.ReachedMainView = true;
            InitializeComponent();

            MasterLauncherApp.LauncherWindow.Tick.ListenerOnMainThread.RegisterMasterListener(HandleTimePassed);

            // Registered before LoadGameData starts the request, so a listener is already in place
            // when the callback raises GameDataLoaded.
            _mainViewEventFired.ListenerOnMainThread.RegisterSingleUseListener(MainViewEvent.GameDataLoaded, SetUpViews);

            LoadGameData();
            LoadPlayAreasFromDisc();
        }

        /// <summary>
        /// Counts ticks down and, when the counter reaches zero, refreshes closed connections,
        /// notifies the views about disconnected PCs and resets the counter.
        /// </summary>
        private void HandleTimePassed()
        {
            _ticksUntilNextDisconnectedClientCheck--;
            if (_ticksUntilNextDisconnectedClientCheck <= 0)
            {
                MasterLauncherApp.ComputerManager.DetermineClosedConnections();
                List<Computer> disconnectedPcs = MasterLauncherApp.ComputerManager.GetDisconnectedPcs();
                if (disconnectedPcs.Count > 0)
                {
                    // The views are null until SetUpViews has run, so checks before the game data
                    // arrives are ignored. The list is read and cleared here, so both views get it.
                    _sessionView?.HandleClientDisconnect(disconnectedPcs);
                    _downloadView?.HandleClientDisconnect(disconnectedPcs);
                }
                
                _ticksUntilNextDisconnectedClientCheck = _ticksBetweenDisconnectedClientChecks;
            }
        }

        /// <summary>
        /// Chooses between three cases: a current-format file is deserialized; a legacy file alone
        /// is migrated; with neither, a single default play area is added to the existing
        /// SavedPlayAreas list instead of replacing it.
        /// </summary>
        private void LoadPlayAreasFromDisc()
        {
            var savePath = MasterLauncherApp.PathFinder.PlayAreaFilePath;
            if (!File.Exists(savePath))
            {
                var oldSavePath = MasterLauncherApp.PathFinder.OldPlayAreaFilePath;
                if (File.Exists(oldSavePath))
                {
                    Log.LogInfo("I did not find current play areas, but I found a file containing legacy play area definitions.");
                    LoadOldPlayAreasFromDisc();
                    return;
                }
                var defaultArea = new PlayArea("Playarea", 2, true);
                MasterLauncherApp.SavedPlayAreas.Add(defaultArea);
                return;
            }
            
            // If we have a valid file we will load the playareas
            byte[] savedBytes;
            using (FileStream fileStream = new FileStream(savePath, FileMode.Open, FileAccess.Read))
            {
                savedBytes = new byte[fileStream.Length];
                fileStream.Read(savedBytes, 0, savedBytes.Length);
                fileStream.Close();
            }
            
            // The current format needs string, byte and bool serializers, one more than the legacy
            // reader uses.
            MasterLauncherApp.SavedPlayAreas = PlayArea.GetPlayAreaListFromBytes(savedBytes, 
                MasterLauncherApp.SerializerManager.GetSerializer<string>(), 
                MasterLauncherApp.SerializerManager.GetSerializer<byte>(), 
                MasterLauncherApp.SerializerManager.GetSerializer<bool>()
                );
        }

        /// <summary>
        /// Reads the legacy file with only string and byte serializers, then writes the result back
        /// in the current format, so the next start takes the current-file path.
        /// </summary>
        private void LoadOldPlayAreasFromDisc()
        {
            byte[] savedBytes;
            using (FileStream fileStream = new FileStream(MasterLauncherApp.PathFinder.OldPlayAreaFilePath, FileMode.Open, FileAccess.Read))
            {
                savedBytes = new byte[fileStream.Length];
                fileStream.Read(savedBytes, 0, savedBytes.Length);
                fileStream.Close();
            }

            var loadedAreas = PlayArea.GetOldPlayAreaListFromBytes(savedBytes,
                MasterLauncherApp.SerializerManager.GetSerializer<string>(),
                MasterLauncherApp.SerializerManager.GetSerializer<byte>());
            MasterLauncherApp.SavedPlayAreas = loadedAreas;

            var newBytes = PlayArea.SerializePlayAreaList(loadedAreas,
                MasterLauncherApp.SerializerManager.GetSerializer<string>(),
                MasterLauncherApp.SerializerManager.GetSerializer<byte>(),
                MasterLauncherApp.SerializerManager.GetSerializer<bool>());
            // FileMode.Create overwrites any existing current-format file.
            using (FileStream fileStream = new FileStream(MasterLauncherApp.PathFinder.PlayAreaFilePath, FileMode.Create, FileAccess.Write))
            {
                fileStream.Write(newBytes, 0, newBytes.Length);
                fileStream.Close();
            }
        }


        /// <summary>
        /// Registered in SetUpViews for ComputerRemoved events, so both views exist whenever this
        /// runs.
        /// </summary>
        private void HandleClientDisconnect()
        {
            List<Computer> disconnectedPcs = MasterLauncherApp.ComputerManager.GetDisconnectedPcs();
            _sessionView.HandleClientDisconnect(disconnectedPcs);
            _downloadView.HandleClientDisconnect(disconnectedPcs);
        }

        private void LoadGameData()
        {
            Log.LogInfo("[MainView] Requesting the game data from the backend.");
            // The request runs on a thread pool thread; the callback only stores the data and
            // raises the event.
            ThreadPool.QueueUserWorkItem(callback =>
            {
                MasterLauncherApp.GameHandler.RequestGameInformation(MasterLauncherApp.BackendConnectionManager, MasterLauncherApp.LicenseHandler.GetBackendToken(), gameData =>
                {
                    Log.LogInfo($"[MainView] Received/Loaded {gameData.Count} information packages about games.");
                    _loadedData = new List<VersionInformation>(gameData);
                    Log.LogInfo("[MainView] The game data has been loaded, we ca now go on loading the remaining content.");
                    _mainViewEventFired.Invoke(MainViewEvent.GameDataLoaded);
                });
            });
        }

        /// <summary>
        /// Runs once, after the game data has arrived, because the views need _loadedData to be
        /// built.
        /// </summary>
        private void SetUpViews()
        {
            MasterLauncherApp.ComputerManager.ComputerManagerEventTriggered.ListenerOnMainThread.RegisterListener(LauncherApp.Logic.ComputerManager.ComputerManagerEvents.ComputerRemoved, HandleClientDisconnect);
            
            _sessionView = new GameSessionView(_loadedData);
			// Session creation is forwarded to the download page through HandleSessionCreated.
			_sessionView.SessionCreatedAction.ListenerOnMainThread.RegisterMasterListener(HandleSessionCreated);

			_downloadView = new DownloadPage(_sessionView, _loadedData);
            
			// The download page is the first content shown; it gets the session view so it can
			// work with it.
			MainViewControl.Content = _downloadView;

            MasterLauncherApp.LauncherWindow.RegisterMainViewElements(MainViewControl, _sessionView, _downloadView);
            
            var connectedPcs = MasterLauncherApp.ComputerManager.GetConnectedPcs();
            var handler = MasterLauncherApp.LauncherBifrost;
            // Asks every connected PC for the version of every game it has no information about;
            // for example, 3 games and 2 PCs lacking all of them produce 6 requests.
            foreach (var versionInformation in _loadedData)
            {
                var game = versionInformation.Game;
                foreach (var pc in connectedPcs)
                {
                    if (!pc.HasVersionInformation(game))
                    {
                        handler.RequestGameVersion(pc, game);
                    }
                }
            }
            
            MasterLauncherApp.LauncherWindow.ActivatePlayAreaConfig(true, _loadedData);
            MasterLauncherApp.LauncherWindow.ActivateShowSettings(true);
            MasterLauncherApp.LauncherWindow.RevealSettingsConfigButton();
        }

        private void HandleSessionCreated(GameType runningGame, List<Computer> clientsTheGameIsRunOn)
        {
            _downloadView.HandleSessionCreated(runningGame, clientsTheGameIsRunOn);
        }
    }
}
