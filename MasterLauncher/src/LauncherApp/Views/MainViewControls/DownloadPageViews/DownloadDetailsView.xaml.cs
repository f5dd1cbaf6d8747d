/*
 * Shows one client computer's state as a header for its client launcher plus a row of GameBanner
 * controls, one per listed game. The constructor stores the data and image sources, builds the UI,
 * and registers main-thread listeners. These cover game-installed signals from the GM view and
 * download progress, download finished, installation progress and installation failure from the
 * launcher messaging. Incoming events are routed by GameType through _bannerByGame. The
 * ClientLauncher type has no banner and updates the header instead. A flag stops launcher progress
 * from overwriting the header once its download has finished.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalvaNor.Bifrost;
using ZalvaNor.Belvora.Session;
using static ZalvaNor.LauncherCore.Logic.Game;
using ZalvaNor.YggBifrost;
using ZalvaNor.YggBifrost.Networking;
using LauncherApp.Logic;
using MasterLauncher.Views.MainViewControls.DownloadPageViews;
using static LauncherApp.MasterLauncherApp;
using Util = ZalvaNor.Util.Log;

namespace LauncherApp.Views.MainViewControls.DownloadPageViews
{
    public partial class DownloadDetailsView : UserControl
    {
        private List<VersionInformation> _gameData;
        private Computer _client;
        
        /// <summary>
        /// Both collections are filled together in ShowClientDetails. The dictionary routes events
        /// to a banner, and the list keeps creation order for UpdateGameState. A game repeated in
        /// gameData makes the dictionary Add throw.
        /// </summary>
        private Dictionary<GameType, GameBanner> _bannerByGame = new Dictionary<GameType, GameBanner>();
        private List<GameBanner> _gameBanners = new List<GameBanner>();
        
        private ImageSource _installImageSource;
        private ImageSource _updateRequiredImageSource;
        private ImageSource _upToDateImageSource;
        private ImageSource _noLicenseImageSource;
        private ImageSource _clientNeedsUpdateSource;
        private ImageSource _clientUpdatingSource;

        /// <summary>
        /// Set once by HandleClientDownloadFinished and never cleared. After that, launcher
        /// progress updates are ignored.
        /// </summary>
        private bool _clientLauncherDownloadFinished;
        
        public DownloadDetailsView(List<VersionInformation> gameData, Computer client, GmDownloadDetailsView gmView, ImageSource installImageSource,
            ImageSource updateRequiredImageSource, ImageSource upToDateImageSource, ImageSource noLicenseImageSource)
        {
            _gameData = gameData;
            _client = client;

            _installImageSource = installImageSource;
            _updateRequiredImageSource = updateRequiredImageSource;
            _upToDateImageSource = upToDateImageSource;
            _noLicenseImageSource = noLicenseImageSource;

            // InitializeComponent must precede any use of the named controls. LoadGuiImages must
            // precede ShowClientDetails, whose header code needs _clientNeedsUpdateSource.
            InitializeComponent();
            LoadGuiImages();
            
            HeaderTextBlock.Text = client.ComputerName;
            gmView.GmDetailStateUpdate.ListenerOnMainThread.RegisterListener(GmDownloadDetailsView.InternalSignalling.GameInstalled, UpdateGameState);
            // This listener is not keyed to this client, so HandleClientDownloadProgress filters
            // by client itself. The other Bifrost listeners are registered for _client.Client
            // only.
            MasterLauncherApp.LauncherBifrost.DownloadProgressUpdateReceivedAction.ListenerOnMainThread.RegisterMasterListener(HandleClientDownloadProgress);
            MasterLauncherApp.LauncherBifrost.DownloadFinishedOnClientAction.ListenerOnMainThread.RegisterListener(_client.Client, HandleDownloadFinished);
            // The lambda drops the sender argument, so HandleClientInstallationProgress does no
            // client check.
            MasterLauncherApp.LauncherBifrost.InstallationProgressUpdateReceivedAction.ListenerOnMainThread.RegisterListener(_client.Client,
                (sender, game, progress) => { HandleClientInstallationProgress(game, progress); });
            MasterLauncherApp.LauncherBifrost.InstallationFailedAction.ListenerOnMainThread.RegisterListener(_client.Client, HandleInstallationFailed);
            ShowClientDetails();
        }

        private void HandleInstallationFailed(BifrostClient client, GameType game, string errorMessage)
        {
            // A failure for a different client is logged as a warning and ignored.
            if (!client.Equals(_client.Client))
            {
                Util.LogWarning($"[{nameof(DownloadDetailsView)}.xaml.cs] Received installation failed event for {game} " +
                                $"and {client}. However it is responsible for handling {_client.Client}! Aborting.");
                return;
            }

            // Games without a banner, such as hidden games that are not owned, are silently
            // ignored here.
            if (_bannerByGame.TryGetValue(game, out var gameBanner))
            {
                gameBanner.HandleInstallationFailed(errorMessage);
            }
        }

        private void HandleClientInstallationProgress(GameType game, float installedPercent)
        {
            if (_bannerByGame.TryGetValue(game, out var gameBanner))
            {
                gameBanner.HandleClientInstallationProgressUpdate(game, installedPercent);
            }
        }


        private void LoadGuiImages()
        {
            _clientNeedsUpdateSource = Application.Current.FindResource("Icon_UpdateRequiredDrawingImage") as ImageSource;
            _clientUpdatingSource = Application.Current.FindResource("Icon_Client_DownloadingDrawingImage") as ImageSource;
        }
        

        private void HandleDownloadFinished(BifrostClient client, GameType downloadedGame)
        {
            // The null check comes first so Equals is never called on null.
            if (client == null || !client.Equals(_client.Client))
            {
                Util.LogError($"[{nameof(DownloadDetailsView)}] HandleDownloadFinished has been called with an unexpected client" +
                              $" {client}. We expected {_client.Client}. Aborting!");
                return;
            }
            
            // The client launcher has no banner; its completion is shown in the header instead.
            if (downloadedGame == GameType.ClientLauncher)
            {
                HandleClientDownloadFinished();
                return;
            }

            if (_bannerByGame.TryGetValue(downloadedGame, out var gameBanner))
            {
                gameBanner.HandleDownloadFinished(true);
            }
            else
            {
                Util.LogError($"[{nameof(DownloadDetailsView)}] Received download finished message for a game without a game banner that is not a client launcher update!");
            }
        }

        private void HandleClientDownloadFinished()
        {
            // Dispatcher.Invoke runs the body on the UI thread, so the flag and header are only
            // touched there.
            Dispatcher.Invoke(() =>
            {
                // A second finish event only logs a warning and leaves the header as it is.
                if (_clientLauncherDownloadFinished)
                {
                    Util.LogWarning($"[{nameof(DownloadDetailsView)}.xaml.cs] {nameof(HandleClientDownloadFinished)} was called for a client that already is in the 'downloadFinished' state!");
                    return;
                }
                _clientLauncherDownloadFinished = true;
                
                ClientStateTextBlock.Text = $"Installing update";
                LauncherStateLabel.Content = new Image
                {
                    Source = _clientUpdatingSource
                };
            });
        }

        private void HandleClientDownloadProgress(BifrostClient client, GameType updatedGame, int percentageDone)
        {
            if (!client.Equals(_client.Client))
                return;
            
            // A banner is tried first. Only a game without a banner is then checked for being the
            // client launcher, and anything else is logged as an error.
            if (_bannerByGame.ContainsKey(updatedGame))
            {
                _bannerByGame[updatedGame].HandleClientDownloadProgressUpdate(percentageDone);
            }
            else
            {
                if (updatedGame == GameType.ClientLauncher)
                    HandleClientLauncherDownloadProgress(percentageDone);
                else
                {
                    Util.LogError($"[{nameof(DownloadDetailsView)}] Received download progress message for a game without a game banner that is not a client launcher update!");
                }
            }
        }

        /// <summary>
        /// The int percentage arrives as a float and is shown with two decimals in invariant
        /// culture. For example, 42 becomes "Updating client launcher: 42.00 %".
        /// </summary>
        private void HandleClientLauncherDownloadProgress(float progress)
        {
            // The flag is checked again inside Invoke. A progress event queued before the finish
            // event therefore cannot replace the "Installing update" text.
            if (_clientLauncherDownloadFinished)
                return;

            // The client object is notified before the header text is changed.
            _client.NotifyAboutUpdateProgress(GameType.ClientLauncher);
            Dispatcher.Invoke(() =>
            {
                if (_clientLauncherDownloadFinished)
                    return;

                ClientStateTextBlock.Text = $"Updating client launcher: {progress.ToString("F2", CultureInfo.InvariantCulture)} %";
                LauncherStateLabel.Content = new Image
                {
                    Source = _clientUpdatingSource
                };
            });
        }

        private void SetUpHeader()
        {
            // The header only changes when the client version is wrong; otherwise the state text
            // and label keep their XAML defaults.
            if (_client.HasWrongClientVersion())
            {
                ClientStateTextBlock.Text =  "Client launcher needs update!";
                LauncherStateLabel.Content = new Image
                {
                    Source = _clientNeedsUpdateSource
                };
            }
        }

        private void OnUpdateLauncherButtonPressed(object sender, RoutedEventArgs e)
        {
            Util.LogInfo("Update!");
        }

        private void ShowClientDetails()
        {
            SetUpHeader();
            
            for (int i = 0; i < _gameData.Count; i++)
            {
                VersionInformation gameData = _gameData[i];
                
                // Hidden games that are not owned get no column and no banner. Later events for
                // them fall into the no-banner paths.
                if (gameData.IsHidden && MasterLauncherApp.GameHandler.GetGameStatus(gameData.Game) == GameStates.NotOwned)
                {
                    continue;
                }
                
                //Create the column for this element
                var column = new ColumnDefinition
                {
                    Width = GridLength.Auto
                };

                // Each kept game adds a new Auto-width column, and its index is the current column
                // count minus one. Banners therefore line up left to right in gameData order; for
                // example, the third kept game goes in column 2.
                GamesGrid.ColumnDefinitions.Add(column);

                //Get the column that we put it in
                var columnIndex = GamesGrid.ColumnDefinitions.Count - 1;

                GameBanner gameBanner = new GameBanner(gameData, _client, _installImageSource, _updateRequiredImageSource,
                    _upToDateImageSource, _noLicenseImageSource);

                // The banner is wrapped in a ContentControl, and the grid column is set on that
                // wrapper.
                ContentControl placeholder = new ContentControl();
                placeholder.Content = gameBanner;
                Grid.SetColumn(placeholder, columnIndex);
                GamesGrid.Children.Add(placeholder);
                
                _gameBanners.Add(gameBanner);
                _bannerByGame.Add(gameData.Game, gameBanner);
            }

            // The initial state refresh runs only after all banners exist. The same method runs
            // again on each GameInstalled signal from the GM view.
            UpdateGameState();
        }

        private void UpdateGameState()
        {
            foreach (GameBanner gameBanner in _gameBanners)
            {
                gameBanner.UpdateClientGameState();
            }
        }

        public void HandleSessionCreated(GameType runningGame)
        {
        }

        public void DeactivateUpdateButtonFor(GameType game)
        {
            // A game without a banner is left unchanged.
            if (_bannerByGame.TryGetValue(game, out var gameBanner))
            {
                gameBanner.DeactivateUpdateButton();
            }
        }
    }
}
