/*
 * Shows one game's install and update state as a WPF banner in one of two modes chosen by the
 * constructor. In client mode it tracks that game on one client computer and pushes the master
 * launcher's version to it. In master mode it tracks the master launcher's own copy, drives the
 * web download with pause, resume and cancel, and offers an update-all-clients button once its own
 * copy is current and a connected PC is behind. Events from the shared app objects call
 * UpdateGmGameState or UpdateClientGameState, which redraw on the UI thread under _versionLock.
 * After a successful client download, a deadline is started that installation progress messages
 * push back; the Tick handler checks it and reports a failure when it passes.
 */
using ZalvaNor.Belvora.Session;
using ZalvaNor.LauncherCore.Logic;
using static ZalvaNor.LauncherCore.Logic.Game;
using LauncherApp;
using LauncherApp.Logic;
using LauncherApp.Utils;
using LauncherApp.Views.MainViewControls.DownloadPageViews;
using System.Globalization;

namespace MasterLauncher.Views.MainViewControls.DownloadPageViews
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using ZalvaNor.Serialization;
    using ZalvaNor.YggBifrost.Networking;
    using ZalvaNor.Util;
    using System.Collections.Generic;
    using static LauncherApp.MasterLauncher;
    using System.Windows;
    using System.Windows.Input;
    using ZalvaNor.Bifrost;
    using static LauncherApp.Logic.ComputerManager;
    using static LauncherApp.Logic.WebDownloadManager;
    using static ZalvaNor.LauncherCore.Logic.Game.GameStates;
    using static LauncherApp.MasterLauncherApp;

    /// <summary>
    /// Interaction logic for GameBanner.xaml
    /// </summary>
    public partial class GameBanner : UserControl
    {
        /// <summary>
        /// The one game this banner shows; handlers that receive events for another game log them
        /// or ignore them.
        /// </summary>
        private readonly GameType _game;
        /// <summary>
        /// Passed in by both constructors; LoadGuiImages fills the hover and disabled variants
        /// below from application resources.
        /// </summary>
        private ImageSource _installButtonSource;
        private ImageSource _installButtonHoverSource;
        private ImageSource _installGameDisabledSource;

        /// <summary>
        /// The first three are passed in by the constructors; the hover and disabled update images
        /// come from LoadGuiImages.
        /// </summary>
        private ImageSource _upToDateImageSource;
        private ImageSource _noLicenseImageSource;
        private ImageSource _updateRequiredSource;
        private ImageSource _updateRequiredHoverSource;
        private ImageSource _updateRequiredDisabledImageSource;

        /// <summary>
        /// Images for UpdateAllClientsButton, which only UpdateGmGameState ever makes visible.
        /// </summary>
        private ImageSource _updateAllClientsSource;
        private ImageSource _updateAllClientsHoverSource;
        private ImageSource _updateAllClientsDisabledSource;

        /// <summary>
        /// Set only by the master constructor and null in client mode. Its HandleDownloadFinished
        /// is the completion callback for web downloads, and its DeactivateUpdateButtons is called
        /// after a push to all clients.
        /// </summary>
        private GmDownloadDetailsView _gmDetailsView;

        /// <summary>
        /// Set only by the client constructor and null in master mode, which is why
        /// HandleInstallationFinished uses ?. on it.
        /// </summary>
        private LauncherApp.Logic.Computer _client;
        /// <summary>
        /// True selects master mode and false selects client mode. It decides which redraw, which
        /// button image set and which hover state source is used.
        /// </summary>
        private bool _showGmInfo = true;
        /// <summary>
        /// Set when a download completes successfully so that late progress callbacks cannot
        /// overwrite "INSTALLING". It is cleared when a client update is requested and when
        /// installation finishes.
        /// </summary>
        private bool _downloadFinished = false;
        /// <summary>
        /// When true, the master redraw hides the update button and state text for the CanBeUpdated
        /// and MustBeUpdated states.
        /// </summary>
        private bool _hideUpdateInfo = false;
        /// <summary>
        /// Recursion is needed because UpdateGmGameState holds the write lock while
        /// CanTheGameBeUpdatedOnClients takes the read lock on the same thread.
        /// </summary>
        private SmartReadWriteLock _versionLock = new SmartReadWriteLock(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// True while a master web download is active: set on start and resume, cleared on pause,
        /// cancel, finish and UpToDate. While it is true, redraws leave the progress text and
        /// button alone, progress updates are shown, and reconnect notices appear.
        /// </summary>
        private bool _downloadFromWebRunning = false;

        /// <summary>
        /// UTC moment by which the client must send installation progress. MaxValue means no
        /// deadline has been set yet.
        /// </summary>
        private DateTime _installTimeoutThreshold = DateTime.MaxValue;
        /// <summary>
        /// Guards _installTimeoutThreshold and _waitingForInstallationToFinish between the Tick
        /// handler and the callbacks. It is non-recursive, so no code that holds it may take it
        /// again.
        /// </summary>
        private SmartReadWriteLock _timeOutLock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Length of the installation window. Each accepted progress message restarts it, so a
        /// message at time T moves the deadline to T plus 60 seconds.
        /// </summary>
        private int _secondsToWaitForInstallationUpdate = 60;
        /// <summary>
        /// True from a successful client download until installation finishes, fails or times out;
        /// HandleTimePassed only checks the deadline while this is set.
        /// </summary>
        private bool _waitingForInstallationToFinish = false;

        /// <summary>
        /// This constructor is called for clients
        /// </summary>
        /// <param name="data"></param>
        /// <param name="client"></param>
        /// <param name="installButtonSource"></param>
        /// <param name="updateRequiredSource"></param>
        /// <param name="upToDateImageSource"></param>
        /// <param name="noLicenseImageSource"></param>
        public GameBanner(VersionInformation data, LauncherApp.Logic.Computer client, ImageSource installButtonSource, ImageSource updateRequiredSource, ImageSource upToDateImageSource, ImageSource noLicenseImageSource)
        {
            // _game must be set before FinishSetUp, which loads the images and the validity text
            // for it. InitializeComponent must run first so that the named controls FinishSetUp
            // touches exist.
            this._client = client;
            // Selects client mode for every later mode-dependent branch.
            this._showGmInfo = false;
            this._installButtonSource = installButtonSource;
            this._updateRequiredSource = updateRequiredSource;
            this._upToDateImageSource = upToDateImageSource;
            this._noLicenseImageSource = noLicenseImageSource;
            this._game = data.Game;
            this.InitializeComponent();
            this.FinishSetUp(_game);

            // In client mode, pressing the button sends the master's version of the game to this
            // client.
            this.UpdateButton.Click += OnUpdateClientGameButtonPressed;
            // Redraws whenever this client's computer reports a game version update; it is
            // registered as a master listener rather than keyed by game.
            this._client.GameVersionUpdateAction.ListenerOnMainThread.RegisterMasterListener(UpdateClientGameState);

            // Timeout notices are keyed by the client connection, so every banner of that client
            // receives them and HandleDownloadTimeout filters by game.
            MasterLauncherApp.ClientLauncherUploader.DownloadTimeoutAction.ListenerOnMainThread.RegisterListener(
                _client.Client, HandleDownloadTimeout);

            // Placeholder text. If the client has the wrong launcher version or lacks version
            // information, UpdateClientGameState only disables the button, so this text stays.
            this.GameStateTextBlock.Text = "CHECKING";
            this.UpdateClientGameState();
        }

        /// <summary>
        /// Handles an upload to a client launcher that timed out. It checks both the connection and
        /// the game, shows the message, marks the download as failed and re-enables the button so
        /// the user can retry.
        /// </summary>
        private void HandleDownloadTimeout(BifrostClient client, GameType game, string timeOutErrorMessage)
        {
            if (client != _client.Client)
            {
                Log.WarningOutput(
                    $"[GameBanner.xaml.cs] Banner for {_game} of {_client.ComputerName} received update event for {client}! " +
                    "This should not happen.");
                return;
            }
            if (game != _game)
            {
                // We are not the right banner! Nothing to do here
                return;
            }

            MessageBox.Show(timeOutErrorMessage, UserMessages_eng.DownloadTimeoutMessage_Header);
            this.GameStateTextBlock.Text = "DOWNLOAD FAILED";
            ChangeUpdateButtonEnabledness(true);
        }

        /// <summary>
        /// This constructor is called for the master launcher
        /// </summary>
        /// <param name="data"></param>
        /// <param name="gmDetailsView"></param>
        /// <param name="installButtonSource"></param>
        /// <param name="updateRequiredSource"></param>
        /// <param name="upToDateImageSource"></param>
        /// <param name="noLicenseImageSource"></param>
        public GameBanner(VersionInformation data, GmDownloadDetailsView gmDetailsView, ImageSource installButtonSource, ImageSource updateRequiredSource, ImageSource upToDateImageSource, ImageSource noLicenseImageSource)
        {
            // The master constructor leaves _showGmInfo at its default of true and _client null.
            this._gmDetailsView = gmDetailsView;
            this._installButtonSource = installButtonSource;
            this._updateRequiredSource = updateRequiredSource;
            this._upToDateImageSource = upToDateImageSource;
            this._noLicenseImageSource = noLicenseImageSource;
            this._game = data.Game;
            this.InitializeComponent();
            this.FinishSetUp(_game);

            // In master mode, pressing the button starts the web download into the master
            // launcher.
            this.UpdateButton.Click += OnUpdateGmGameButtonPressed;
            // Only the master constructor sets the name label. An unknown game type throws here.
            SetGameName();

            // Any app change triggers a full master redraw. The second listener on the same event,
            // at the end of this block, only toggles the download control buttons.
            MasterLauncherApp.LauncherWindow.AppChanges.ListenerOnMainThread.RegisterMasterListener(UpdateGmGameState);
            // Newly added PCs get the per-game listener and may make the update-all offer
            // possible.
            MasterLauncherApp.ComputerManager.NewComputerAddedAction.ListenerOnMainThread.RegisterMasterListener(
                HandleClientConnected);
            // A removed PC may leave no outdated PC, so HandlePcRemoved may disable the update-all
            // button.
            MasterLauncherApp.ComputerManager.ComputerManagerEventTriggered.ListenerOnMainThread.RegisterListener(
                ComputerManagerEvents.ComputerRemoved,
                HandlePcRemoved);
            MasterLauncherApp.LauncherWindow.AppChanges.ListenerOnMainThread.RegisterMasterListener(HandleBackendConnectionChange);
            
            // PCs that are already connected get their per-game listener here; later ones get it
            // in HandleClientConnected.
            foreach (var pc in MasterLauncherApp.ComputerManager.GetConnectedPcs())
            {
                pc.GameVersionUpdateAction.ListenerOnMainThread.RegisterListener(
                    _game, HandleGameUpdatedOnClientLauncher);
            }
            // Registered on Listener rather than ListenerOnMainThread, so the handler marshals to
            // the UI thread itself through the Dispatcher.
            MasterLauncherApp.DownloadManager.ChunkDownloadErrorAction.Listener.RegisterListener(
                _game, InformUserAboutTemporaryDownloadProblem);

            // Initial draw once every listener is in place.
            UpdateGmGameState();
        }

        /// <summary>
        /// Reacts only to losing or regaining the backend connection; UpdateGmGameState handles all
        /// changes, including these.
        /// </summary>
        private void HandleBackendConnectionChange(AppUpdates connectionChange)
        {
            if (connectionChange == AppUpdates.LostBackendConnection)
            {
                ResumeDownloadButton.IsEnabled = false;
                PauseDownloadButton.IsEnabled = false;
                CancelDownloadButton.IsEnabled = false;
            }
            else if (connectionChange == AppUpdates.ConnectedToBackend)
            {
                ResumeDownloadButton.IsEnabled = true;
                PauseDownloadButton.IsEnabled = true;
                CancelDownloadButton.IsEnabled = true;
                // After a reconnect, Resume is shown instead of Pause, so the user has to press
                // Resume, which calls DownloadGameFromWeb again.
                this.PauseDownloadButton.Visibility = Visibility.Collapsed;
                this.ResumeDownloadButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Shared setup for both modes. LoadGuiImages must run before the button is given
        /// _installGameDisabledSource. The button starts disabled until the first redraw decides
        /// its state.
        /// </summary>
        private void FinishSetUp(GameType game)
        {
            LoadGuiImages();
            LoadBackgroundImage();
            LoadGameImages();
            this.UpdateButton.IsEnabled = false;
            this.UpdateButton.Content = new Image
            {
                Source = _installGameDisabledSource
            };
            ValidityTextBlock.Text = GetValidityString(game);
            // The validity text is computed here but hidden; the master redraw shows it for states
            // that have a version.
            ValidityTextBlock.Visibility = Visibility.Hidden;

            // Registered in both modes, but HandleTimePassed only acts once
            // _waitingForInstallationToFinish is set, which only happens in client mode.
            MasterLauncherApp.LauncherWindow.Tick.ListenerOnMainThread.RegisterMasterListener(
                HandleTimePassed);
        }

        /// <summary>
        /// Called for each newly added computer. It throws on null before registering anything.
        /// </summary>
        public void HandleClientConnected(LauncherApp.Logic.Computer pc)
        {
            if (pc == null)
            {
                throw new ArgumentNullException(nameof(pc));
            }
            pc.GameVersionUpdateAction.ListenerOnMainThread.RegisterListener(
                _game, HandleGameUpdatedOnClientLauncher);
            // A new PC can make the push to all clients possible; UpdateGmGameState then shows
            // the offer. Removing a PC is handled separately in HandlePcRemoved.
            if (DoesUpdateAllClientsButtonNeedToBeActivated(pc))
            {
                UpdateGmGameState();
            }
        }

        /// <summary>
        /// Returns true only when the master's own copy is UpToDate and the given PC's relative
        /// state is not. For example, master UpToDate and PC WrongVersion gives true, while master
        /// MustBeUpdated gives false whatever the PC has. The write lock is released before the
        /// caller's UpdateGmGameState takes it again.
        /// </summary>
        private bool DoesUpdateAllClientsButtonNeedToBeActivated(LauncherApp.Logic.Computer relevantPc)
        {
            if (relevantPc == null)
            {
                throw new ArgumentNullException(nameof(relevantPc));
            }
            return _versionLock.ExecuteWithWriteLock(delegate
            {
                var gameHandler = MasterLauncherApp.GameHandler;
                if (gameHandler.GetGameStatus(_game)!= UpToDate)
                {
                    return false;
                }

                return gameHandler.GetRelativeVersionState(_game, relevantPc) != UpToDate;
            });
        }

        /// <summary>
        /// Per-game version update from one client. It redraws only when that PC makes the
        /// update-all offer apply.
        /// </summary>
        private void HandleGameUpdatedOnClientLauncher(GameType updatedGame, LauncherApp.Logic.Computer updatedPc)
        {
            if (updatedPc == null)
            {
                throw new ArgumentNullException(nameof(updatedPc));
            }
            if (updatedGame != _game)
            {
                Log.WarningOutput($"[GameBanner.xaml.cs] Banner for {_game} received update event for {updatedGame}! This should not happen.");
                return;
            }

            if (DoesUpdateAllClientsButtonNeedToBeActivated(updatedPc))
            {
                UpdateGmGameState();
            }
        }

        /// <summary>
        /// Only ever disables the update-all button. Enabling it again is left to
        /// UpdateGmGameState.
        /// </summary>
        private void HandlePcRemoved()
        {
            if (!CanTheGameBeUpdatedOnClients())
            {
                ChangeUpdateAllClientButtonEnabledness(false);
            }
        }

        /// <summary>
        /// True only if every connected PC reports version information for the game and at least
        /// one is not UpToDate. For example, PCs A UpToDate and B WrongVersion give true, but
        /// adding C without information gives false. With no connected PCs it gives false, because
        /// oneHasOutdatedGame stays false.
        /// </summary>
        private bool CanTheGameBeUpdatedOnClients()
        {
            return _versionLock.ExecuteWithReadLock(delegate
            {
                var pcs = MasterLauncherApp.ComputerManager.GetConnectedPcs();
                bool allHaveGameInfo = true;
                bool oneHasOutdatedGame = false;
                foreach (var pc in pcs)
                {
                    if (!pc.HasVersionInformation(_game))
                    {
                        Log.LogWarning($"[GameBanner.xaml.cs] {pc.ComputerName} lacks version information for" +
                                       $"{_game}! The UpdateAllClientLaunchersButton will not be activated!");
                        allHaveGameInfo = false;
                        // A PC without information makes the result false, but the loop continues
                        // so each missing PC is logged.
                        continue;
                    }
                    if (MasterLauncherApp.GameHandler.GetRelativeVersionState(_game, pc) != UpToDate)
                    {
                        oneHasOutdatedGame = true;
                    }
                }
                
                return allHaveGameInfo && oneHasOutdatedGame;
            });
        }

        /// <summary>
        /// FindResource throws if a key is missing; the as cast yields null if a resource is not an
        /// ImageSource.
        /// </summary>
        private void LoadGuiImages()
        {
            _installGameDisabledSource = Application.Current.FindResource("Btn_Install_Game_DisabledDrawingImage") as ImageSource;
            _installButtonHoverSource = Application.Current.FindResource("Btn_Install_Game_HoverDrawingImage") as ImageSource;

            _updateRequiredDisabledImageSource = Application.Current.FindResource("Btn_Update_Game_DisabledDrawingImage") as ImageSource;
            _updateRequiredHoverSource = Application.Current.FindResource("Btn_Update_Game_HoverDrawingImage") as ImageSource;

            _updateAllClientsSource = Application.Current.FindResource("Btn_Update_AllClientsDrawingImage") as ImageSource;
            _updateAllClientsHoverSource = Application.Current.FindResource("Btn_Update_AllClients_HoverDrawingImage") as ImageSource;
            _updateAllClientsDisabledSource = Application.Current.FindResource("Btn_Update_AllClients_DisabledDrawingImage") as ImageSource;
        }

        /// <summary>
        /// If the path is null or the file is missing, GameImage keeps its XAML content and only a
        /// warning is logged.
        /// </summary>
        private void LoadGameImages()
        {
            var imagePath = MasterLauncherApp.PathFinder.GetImagePath(_game);
            if (imagePath == null || !File.Exists(imagePath))
            {
                Log.LogWarning($"Could not find image for {_game}: {imagePath}");
                return;
            }

            // GetFullPath turns a relative path into the absolute file path that the Uri
            // constructor needs.
            ImageSource imageSource = new BitmapImage(new System.Uri(Path.GetFullPath(imagePath)));
            GameImage.Source = imageSource;
        }

        /// <summary>
        /// Starts from the test-game background. Huxley3, PretendGameForTests and any other type
        /// not listed keep it.
        /// </summary>
        private void LoadBackgroundImage()
        {
            ImageSource backgroundImageSource = new BitmapImage(
                new Uri("pack://application:,,,/images/ClientsUpdates_Testspiel.png", UriKind.Absolute));

            switch (_game)
            {
                case GameType.Huxley1:
                    backgroundImageSource = new BitmapImage(
                        new Uri("pack://application:,,,/images/ClientsUpdates_HUX_I.png", UriKind.Absolute));
                    break;
                case GameType.Huxley2:
                    backgroundImageSource = new BitmapImage(
                        new Uri("pack://application:,,,/images/ClientsUpdates_HUX_II.png", UriKind.Absolute));
                    break;
                case GameType.Huxmanji:
                    backgroundImageSource = new BitmapImage(
                        new Uri("pack://application:,,,/images/ClientsUpdates_HUXMANJI.png", UriKind.Absolute));
                    break;
            }

            GameGrid.Background = new ImageBrush
            {
                ImageSource = backgroundImageSource
            };
        }

        /// <summary>
        /// Every GameType shown on a master banner needs a case here, or construction throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void SetGameName()
        {
            string gameName;
            switch (_game)
            {
                case GameType.Huxley1:
                    gameName = "HUXLEY I";
                    break;
                case GameType.Huxley2:
                    gameName = "HUXLEY II";
                    break;
                case GameType.Huxley3:
                    gameName = "HUXLEY III";
                    break;
                case GameType.Huxmanji:
                    gameName = "HUXMANJI";
                    break;
                case GameType.PretendGameForTests:
                    gameName = "TEST GAME";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            GameNameLabel.Content = gameName;
        }

        /// <summary>
        /// Mode-dependent redraw used after a failed download, a finished installation and a
        /// cancel.
        /// </summary>
        private void UpdateGameState()
        {
            if (_showGmInfo)
            {
                UpdateGmGameState();
            }
            else
            {
                UpdateClientGameState();
            }
        }

        /// <summary>
        /// Redraws a client banner. Dispatcher.Invoke runs it synchronously on the UI thread from
        /// any caller, and the whole decision runs under the write lock. The checks go in order:
        /// wrong client launcher version, missing version information, the master's own status,
        /// then the client's state relative to the master.
        /// </summary>
        public void UpdateClientGameState()
        {
            VersionInformationTextBlock.Dispatcher.Invoke(delegate
            {
                _versionLock.ExecuteWithWriteLock(delegate
                {
                    // Hidden by default; only the UpToDate and WrongVersion branches show the
                    // version again.
                    VersionInformationTextBlock.Visibility = Visibility.Hidden;
                    if (_client.HasWrongClientVersion())
                    {
                        ChangeUpdateButtonEnabledness(false);
                        return;
                    }

                    if (_client.HasVersionInformation(_game))
                    {
                        var relativeState = MasterLauncherApp.GameHandler.GetRelativeVersionState(_game, _client);
                        var gameState = MasterLauncherApp.GameHandler.GetGameStatus(_game);
                        // The master's own status comes first: a game the master does not own or
                        // has not installed cannot be offered to a client. Both cases show the
                        // no-license image with the button disabled.
                        if (gameState == NotOwned)
                        {
                            GameStateTextBlock.Text = "NO LICENSE";
                            var image = new System.Windows.Controls.Image
                            {
                                Source = _noLicenseImageSource
                            };
                            UpdateButton.Content = image;
                            UpdateButton.IsEnabled = false;
                            return;
                        }
                        if (gameState == NotInstalled)
                        {
                            GameStateTextBlock.Text = "NOT INSTALLED";
                            var image = new System.Windows.Controls.Image
                            {
                                Source = _noLicenseImageSource
                            };
                            UpdateButton.Content = image;
                            UpdateButton.IsEnabled = false;
                            return;
                        }

                        // Relative states other than these three throw
                        // ArgumentOutOfRangeException.
                        switch (relativeState)
                        {
                            case NotInstalled:
                                GameStateTextBlock.Text = "INSTALL";
                                var installImage = new System.Windows.Controls.Image
                                {
                                    Source = _installButtonSource
                                };
                                UpdateButton.Content = installImage;
                                UpdateButton.IsEnabled = true;
                                break;
                            case UpToDate:
                                GameStateTextBlock.Text = "INSTALLED";
                                var image = new System.Windows.Controls.Image
                                {
                                    Source = _upToDateImageSource
                                };
                                UpdateButton.Content = image;
                                UpdateButton.IsEnabled = false;
                                VersionInformationTextBlock.Text = GetGameVersionString(_client.GetVersionInformation(_game));
                                VersionInformationTextBlock.Visibility = Visibility.Visible;

                                // Reaching UpToDate ends any pending installation wait, so the
                                // Tick handler will not later report a timeout for it.
                                _downloadFromWebRunning = false;
                                _timeOutLock.ExecuteWithWriteLock(
                                    () => _waitingForInstallationToFinish = false);
                                break;
                            case WrongVersion:
                                GameStateTextBlock.Text = "UPDATE";
                                var updateImage = new System.Windows.Controls.Image
                                {
                                    Source = _updateRequiredSource
                                };
                                UpdateButton.Content = updateImage;
                                UpdateButton.IsEnabled = true;
                                VersionInformationTextBlock.Text = GetGameVersionString(_client.GetVersionInformation(_game));
                                VersionInformationTextBlock.Visibility = Visibility.Visible;
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    else
                    {
                        // The state text is left as it was, for example "CHECKING" from the
                        // constructor.
                        Log.LogInfo($"But the version information for {_game} are unknown!");
                        ChangeUpdateButtonEnabledness(false);
                    }
                });
            });
        }

        /// <summary>
        /// This method is called by the master launcher in order to update the graphical 
        /// representation of the game state.
        /// </summary>
        public void UpdateGmGameState()
        {
            // Runs synchronously on the UI thread with the whole redraw under the write lock, so
            // redraws from listeners and callbacks cannot interleave. Each pass first shows
            // UpdateButton and hides UpdateAllClientsButton; the tail may swap them.
            ValidityTextBlock.Dispatcher.Invoke(delegate
            {
                _versionLock.ExecuteWithWriteLock(delegate
                {
                    ValidityTextBlock.Text = GetValidityString(_game);
                    GameStates gameState = LauncherApp.MasterLauncherApp.GameHandler.GetGameStatus(_game);
                    UpdateButton.Visibility = Visibility.Visible;
                    UpdateAllClientsButton.Visibility = Visibility.Hidden;

                    // Every state except the default jumps to WrongVersion with goto, so the
                    // client-update check and the backend check run last for all of them.
                    switch (gameState)
                    {
                        // game e.g. not installed on MasterLauncher
                        case NotInstalled:
                            // While a web download runs, the progress text and the disabled button
                            // are left in place.
                            if (!_downloadFromWebRunning)
                            {
                                GameStateTextBlock.Text = "INSTALL";
                                UpdateButton.Content = new Image() {Source = _installButtonSource};
                                UpdateButton.IsEnabled = true;
                            }

                            ValidityTextBlock.Visibility = Visibility.Hidden;
                            VersionInformationTextBlock.Visibility = Visibility.Hidden;
                            goto case WrongVersion;

                        // If server connection is broken, try circumventing the update button
                        case CanBeUpdated:
                        case MustBeUpdated:
                            if (!_downloadFromWebRunning)
                            {
                                GameStateTextBlock.Text = "UPDATE";
                                var updateImage = new System.Windows.Controls.Image
                                {
                                    Source = _updateRequiredSource
                                };
                                UpdateButton.Content = updateImage;
                                UpdateButton.IsEnabled = true;
                            }
                            if (_hideUpdateInfo)
                            {
                                UpdateButton.Visibility = Visibility.Hidden;
                                GameStateTextBlock.Visibility = Visibility.Hidden;
                            }
                            
                            ValidityTextBlock.Visibility = Visibility.Visible;
                            VersionInformationTextBlock.Visibility = Visibility.Visible;
                            // Shows the master's installed version, for example 2.1.0 as "V
                            // 2.1.0".
                            var version = MasterLauncherApp.GameHandler.GetGameVersion(_game);
                            VersionInformationTextBlock.Text = GetGameVersionString(version);
                            goto case WrongVersion;

                        case UpToDate:
                            GameStateTextBlock.Text = "INSTALLED";
                            UpdateButton.Content = new System.Windows.Controls.Image
                            {
                                Source = _upToDateImageSource
                            };
                            UpdateButton.IsEnabled = false;
                            ValidityTextBlock.Visibility = Visibility.Visible;
                            VersionInformationTextBlock.Visibility = Visibility.Visible;
                            VersionInformationTextBlock.Text = GetGameVersionString(MasterLauncherApp.GameHandler.GetGameVersion(_game));
                            // An UpToDate master means any web download is over.
                            _downloadFromWebRunning = false;
                            goto case WrongVersion;

                        case NotOwned:
                            GameStateTextBlock.Text = "NO LICENSE";
                            UpdateButton.Content = new System.Windows.Controls.Image
                            {
                                Source = _noLicenseImageSource
                            };
                            UpdateButton.IsEnabled = false;
                            ValidityTextBlock.Visibility = Visibility.Hidden;
                            VersionInformationTextBlock.Visibility = Visibility.Hidden;
                            goto case WrongVersion;

                        default:
                            throw new ArgumentOutOfRangeException();

                        // Shared tail. A WrongVersion status from GetGameStatus lands here
                        // directly and draws nothing of its own.
                        case WrongVersion:
                            // When offline, every state except UpToDate ends with a disabled
                            // install image, including update and no-license states.
                            if (!MasterLauncherApp.IsConnectedToBackend)
                            {
                                Log.LogInfo($"[GameBanner] GM Game {_game} no connection to backend!");
                                if (gameState != UpToDate)
                                {
                                    // We don't want to restart the game, so we shouldn't be able
                                    // to install it, either...
                                    UpdateButton.IsEnabled = false;
                                    UpdateButton.Content = new Image() { Source = _installGameDisabledSource };
                                }
                            }

                            // Only an UpToDate master goes on to check whether clients can be
                            // updated.
                            if (gameState != UpToDate)
                            {
                                return;
                            }

                            // For example, master UpToDate with two reporting PCs, one of them
                            // WrongVersion: the state becomes "UPDATE CLIENTS" and the update-all
                            // button replaces the update button.
                            if (CanTheGameBeUpdatedOnClients())
                            {
                                GameStateTextBlock.Text = "UPDATE CLIENTS";
                                UpdateButton.Visibility = Visibility.Hidden;
                                UpdateAllClientsButton.Visibility = Visibility.Visible;
                                ChangeUpdateAllClientButtonEnabledness(true);
                                VersionInformationTextBlock.Visibility = Visibility.Visible;
                                VersionInformationTextBlock.Text = GetGameVersionString(MasterLauncherApp.GameHandler.GetGameVersion(_game));
                                ValidityTextBlock.Visibility = Visibility.Visible;
                            }

                            return;
                    }
                });
            });
        }

        /// <summary>
        /// Invoked on the Dispatcher so that callback threads can call it. The mode picks which
        /// image set matches the new enabled state.
        /// </summary>
        private void ChangeUpdateButtonEnabledness(bool isEnabled)
        {
            UpdateButton.Dispatcher.Invoke(delegate
            {
                UpdateButton.IsEnabled = isEnabled;
                if (_showGmInfo)
                {
                    ChangeUpdateButtonImageForMasterLauncher(isEnabled);
                }
                else
                {
                    ChangeUpdateButtonImageForClientLaunchers(isEnabled);
                }
            });
        }

        /// <summary>
        /// Uses the master's own status. UpToDate and NotOwned leave the button content unchanged.
        /// </summary>
        private void ChangeUpdateButtonImageForMasterLauncher(bool isEnabled)
        {
            var state = MasterLauncherApp.GameHandler.GetGameStatus(_game);
            if (state == NotInstalled)
            {
                if (isEnabled)
                {
                    UpdateButton.Content = new Image() { Source = _installButtonSource };
                }
                else
                {
                    UpdateButton.Content = new Image() { Source = _installGameDisabledSource };
                }
            }
            else if (state == CanBeUpdated || state == MustBeUpdated)
            {
                if (isEnabled)
                {
                    UpdateButton.Content = new Image() { Source = _updateRequiredSource };
                }
                else
                {
                    UpdateButton.Content = new Image() { Source = _updateRequiredDisabledImageSource };
                }
            }
        }

        private void ChangeUpdateButtonImageForClientLaunchers(bool isEnabled)
        {
            // Without version information the client is treated as NotInstalled, so it gets the
            // install images.
            GameStates state = NotInstalled;
            if (_client.HasVersionInformation(_game))
            {
                state = MasterLauncherApp.GameHandler.GetRelativeVersionState(_game, _client);
            }

            // Client updates reuse the install image for WrongVersion, unlike the hover
            // handlers, which show the update hover image.
            if (state == NotInstalled || state == WrongVersion)
            {
                if (isEnabled)
                {
                    UpdateButton.Content = new Image() { Source = _installButtonSource };
                }
                else
                {
                    UpdateButton.Content = new Image() { Source = _installGameDisabledSource };
                }
            }
            else if (state == CanBeUpdated || state == MustBeUpdated)
            {
                if (isEnabled)
                {
                    UpdateButton.Content = new Image() { Source = _updateRequiredSource };
                }
                else
                {
                    UpdateButton.Content = new Image() { Source = _updateRequiredDisabledImageSource };
                }
            }
        }

        /// <summary>
        /// Prints Major.Minor.Patch; for example 1.4.2 becomes "V 1.4.2".
        /// </summary>
        private string GetGameVersionString(SerializableVersion gameVersion)
        {
            return $"V {gameVersion.Major}.{gameVersion.Minor}.{gameVersion.Patch}";
        }

        /// <summary>
        /// Null gives the error text and MaxValue gives an empty string. Any other value prints
        /// day.month.year without zero padding, so day 5 of month 3 starts "Valid until: 5.3.".
        /// </summary>
        private string GetValidityString(GameType relevantGame)
        {
            var date = MasterLauncherApp.GameHandler.GetVersionValidity(relevantGame);
            if (!date.HasValue)
            {
                return "Unable to determine validity!";
            }
            if (date.Value == DateTime.MaxValue)
            {
                return "";
            }
            return $"Valid until: {date.Value.Day}.{date.Value.Month}.{date.Value.Year}";
        }

        /// <summary>
        /// This method is called, when the user presses the "update" button in the MasterLauncher.
        /// It will issue the update command for the selected game to the selected client.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnUpdateClientGameButtonPressed(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            if (button == null)
            {
                Log.LogInfo("Problem with parsing the button!");
                return;
            }

            // Sends the master's current version. Clearing _downloadFinished lets progress updates
            // for this push be shown. The button stays disabled until a timeout, a failure or a
            // redraw changes it.
            var version = MasterLauncherApp.GameHandler.GetGameVersion(_game);
            Log.LogInfo($"Requested downloading {_game} {version} from master launcher");
            _downloadFinished = false;
            MasterLauncherApp.ClientLauncherUploader.UpdateGameOnClient(_client, _game, version);
            ChangeUpdateButtonEnabledness(false);
        }

        /// <summary>
        /// This method is called, when the user presses the "update" button in the MasterLauncher.
        /// It will start downloading the selected game from the web.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnUpdateGmGameButtonPressed(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            if (button == null)
            {
                Log.LogInfo("Problem with parsing the button!");
                return;
            }

            Log.LogInfo($"Requested downloading {_game}");
            // Completion is reported to the details view's HandleDownloadFinished, not straight to
            // this banner.
            MasterLauncherApp.DownloadManager.DownloadGameFromWeb(_game, _gmDetailsView.HandleDownloadFinished);
            ChangeUpdateButtonEnabledness(false);
            this.DownloadButtonGrid.Visibility = Visibility.Visible;
            this.PauseDownloadButton.Visibility = Visibility.Visible;
            this.ResumeDownloadButton.Visibility = Visibility.Collapsed;
            this.VersionInformationTextBlock.Visibility = Visibility.Hidden;
            // Set last. Master-mode progress updates that arrive before this line are ignored.
            _downloadFromWebRunning = true;
        }

        private void OnUpdateAllClientsButtonPressed(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            if (button == null)
            {
                Log.LogInfo("Problem with parsing the button!");
                return;
            }

            Log.LogInfo($"Requested updating {_game} on all clients");
            var version = MasterLauncherApp.GameHandler.GetGameVersion(_game);
            var connectedPcs = MasterLauncherApp.ComputerManager.GetConnectedPcs();
            var outdatedPcs = new List<LauncherApp.Logic.Computer>();
            // A PC is skipped only if it reports a version equal to the master's. PCs without
            // version information are included: PC A on the same version is skipped, while PC B
            // without information is updated.
            foreach (var connectedPc in connectedPcs)
            {
                if (connectedPc.HasVersionInformation(_game))
                {
                    var pcVersion = connectedPc.GetVersionInformation(_game);
                    if (pcVersion.Equals(version))
                    {
                        continue;
                    }
                }
                outdatedPcs.Add(connectedPc);
            }

            // After the push the button is disabled and the details view disables the per-PC
            // buttons of exactly the PCs that were sent the update.
            MasterLauncherApp.ClientLauncherUploader.UpdateGameOnClients(outdatedPcs, _game, version);
            ChangeUpdateAllClientButtonEnabledness(false);
            _gmDetailsView.DeactivateUpdateButtons(outdatedPcs, _game);
        }

        /// <summary>
        /// The image follows the enabled state, and the hover handlers check IsEnabled before
        /// swapping images.
        /// </summary>
        private void ChangeUpdateAllClientButtonEnabledness(bool isEnabled)
        {
            UpdateAllClientsButton.IsEnabled = isEnabled;
            if (isEnabled)
            {
                this.UpdateAllClientsButton.Content =
                    new System.Windows.Controls.Image { Source = _updateAllClientsSource };
            }
            else
            {
                this.UpdateAllClientsButton.Content = 
                    new System.Windows.Controls.Image { Source = _updateAllClientsDisabledSource };
            }
        }

        /// <summary>
        /// Progress of a download. In master mode it is ignored unless a web download is running,
        /// for example after a pause. Each update disables the button.
        /// </summary>
        public void HandleDownloadProgressUpdateFromWeb(float progress)
        {
            if (_downloadFinished)
            {
                return;
            }

            if (_showGmInfo && !_downloadFromWebRunning)
            {
                return;
            }

            ChangeUpdateButtonEnabledness(false);
            
            GameStateTextBlock.Dispatcher.Invoke(delegate
            {
                // Checked again on the UI thread because a finish can arrive between the first
                // check and this dispatch.
                if (_downloadFinished)
                {
                    return;
                }
                // Two decimals, culture-invariant, so 42.5 shows as "42.50 %" on any system
                // locale.
                GameStateTextBlock.Text = progress.ToString("F2", CultureInfo.InvariantCulture) + " %";
            });
        }

        /// <summary>
        /// Progress of a push to this client. Each update is also passed on to the client's
        /// computer object; the button is not touched.
        /// </summary>
        public void HandleClientDownloadProgressUpdate(float progress)
        {
            if (_downloadFinished)
            {
                return;
            }

            _client.NotifyAboutUpdateProgress(_game);

            GameStateTextBlock.Dispatcher.Invoke(delegate
            {
                if (_downloadFinished)
                {
                    return;
                }

                GameStateTextBlock.Text = progress.ToString("F2", CultureInfo.InvariantCulture) + " %";
            });
        }

        public void HandleDownloadFinished(bool downloadedSuccessfully)
        {
            // Cleared before the dispatch so that progress updates already queued are ignored in
            // master mode.
            _downloadFromWebRunning = false;

            GameStateTextBlock.Dispatcher.Invoke(delegate
            {
                DownloadButtonGrid.Visibility = Visibility.Collapsed;

                // We give the client approx. one additional minute to install the package
                if (downloadedSuccessfully)
                {
                    // Blocks late progress text from replacing "INSTALLING" until
                    // HandleInstallationFinished clears it.
                    _downloadFinished = true;
                    GameStateTextBlock.Text = "INSTALLING";

                    // For GmBanners we return early, but we need this for client
                    // installation timeout
                    if (_showGmInfo)
                    {
                        return;
                    }

                    // Client mode starts the installation wait, and the next line sets the
                    // deadline to now plus _secondsToWaitForInstallationUpdate.
                    _timeOutLock.ExecuteWithWriteLock(delegate
                    {
                        _waitingForInstallationToFinish = true;
                        return true;
                    });
                    UpdateInstallationTimeOutThreshold();
                }
                else
                {
                    if (_showGmInfo)
                    {
                        MessageBox.Show($"Downloading {_game} failed.", "Download failed", MessageBoxButton.OK);
                    }
                    else
                    {
                        MessageBox.Show($"Downloading {_game} to {_client.ComputerName} failed.", "Download failed", MessageBoxButton.OK);
                    }
                    // After a failure, a redraw restores the button for another try.
                    UpdateGameState();
                }
            });
        }

        private void UpdateInstallationTimeOutThreshold()
        {
            _timeOutLock.ExecuteWithWriteLock(delegate
            {
                // For example, a call at time T with the default 60 gives a deadline of T plus 60
                // seconds, checked by HandleTimePassed on each Tick.
                _installTimeoutThreshold = DateTime.UtcNow.AddSeconds(_secondsToWaitForInstallationUpdate);
            });
        }

        /// <summary>
        /// Clears _downloadFinished so later progress is shown again, reports a failed install in a
        /// message box, then redraws. _waitingForInstallationToFinish is not cleared here; the
        /// client redraw's UpToDate branch clears it.
        /// </summary>
        public void HandleInstallationFinished(bool installed)
        {
            _downloadFinished = false;
            GameStateTextBlock.Dispatcher.Invoke(delegate
            {
                if (!installed)
                {
                    if (_showGmInfo)
                    {
                        MessageBox.Show($"Installing {_game} failed.", "Download failed", MessageBoxButton.OK);
                    }
                    else
                    {
                        MessageBox.Show($"Installing {_game} on {_client.ComputerName} failed.", "Download failed", MessageBoxButton.OK);
                    }
                }

                // _client is null in master mode, so the notice is skipped there.
                _client?.NotifyAboutUpdateFinish(_game);
                UpdateGameState();
            });
        }

        /// <summary>
        /// Clearing the running flag makes later progress updates be ignored and lets redraws draw
        /// again.
        /// </summary>
        private void PauseDownloadButton_OnClick(object sender, RoutedEventArgs e)
        {
            Log.LogInfo(nameof(PauseDownloadButton_OnClick));
            _downloadFromWebRunning = false;
            MasterLauncherApp.DownloadManager.StopDownload(_game);
            PauseDownloadButton.Visibility = Visibility.Collapsed;
            ResumeDownloadButton.Visibility = Visibility.Visible;
            this.GameStateTextBlock.Dispatcher.Invoke(delegate
            {
                this.GameStateTextBlock.Text = "PAUSED";
            });
        }

        private void ResumeDownloadButton_OnClick(object sender, RoutedEventArgs e)
        {
            Log.LogInfo(nameof(ResumeDownloadButton_OnClick));
            _downloadFromWebRunning = true;
            // Restarts with the same completion callback as the first start; "..." stands until
            // the next progress update.
            MasterLauncherApp.DownloadManager.DownloadGameFromWeb(_game, _gmDetailsView.HandleDownloadFinished);
            PauseDownloadButton.Visibility = Visibility.Visible;
            ResumeDownloadButton.Visibility = Visibility.Collapsed;
            this.GameStateTextBlock.Dispatcher.Invoke(delegate
            {
                this.GameStateTextBlock.Text = "...";
            });
        }

        private void CancelDownloadButton_OnClick(object sender, RoutedEventArgs e)
        {
            Log.LogInfo(nameof(CancelDownloadButton_OnClick));
            _downloadFromWebRunning = false;
            MasterLauncherApp.DownloadManager.StopDownload(_game);
            // Hides the pause, resume and cancel controls before the redraw shows the game's
            // state.
            DownloadButtonGrid.Visibility = Visibility.Collapsed;
            UpdateGameState();
        }

        private void HandleTimePassed()
        {
            // The timeout lock is created with NoRecursion, and the failure path takes it again,
            // so HandleInstallationTimeout runs after this write lock is released.
            bool timedOut = _timeOutLock.ExecuteWithWriteLock<bool>(delegate
            {
                if(!_waitingForInstallationToFinish)
                {
                    return false;
                }

                // Strictly later than the deadline. Clearing the flag inside the lock means each
                // wait is reported as a timeout at most once.
                if (DateTime.UtcNow > _installTimeoutThreshold)
                {
                    _waitingForInstallationToFinish = false;
                    return true;
                }
                return false;
            });

            if (timedOut)
            {
                HandleInstallationTimeout();
            }
        }

        /// <summary>
        /// Only reachable in client mode, since only that mode sets
        /// _waitingForInstallationToFinish, so _client is set here.
        /// </summary>
        private void HandleInstallationTimeout()
        {
            Log.LogError($"[GameBanner.xaml.cs] There was an installation timeout for {_game} and {_client.ComputerName}!");
            var errorString = UserMessages_eng.GetInstallationTimeoutMessage(_game, _client, _secondsToWaitForInstallationUpdate);
            HandleInstallationFailure(errorString, UserMessages_eng.InstallationTimeoutMessage_Header);
        }

        /// <summary>
        /// Hover only applies when enabled. Master mode uses the master's own status and client
        /// mode uses the relative state; states without a hover image keep the current content.
        /// </summary>
        private void UpdateButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            if (!UpdateButton.IsEnabled)
            {
                return;
            }

            ImageSource newImage = null;
            if (_showGmInfo)
            {
                var state = MasterLauncherApp.GameHandler.GetGameStatus(_game);
                if (state == NotInstalled)
                {
                    newImage = _installButtonHoverSource;
                }
                
                if (state == CanBeUpdated || state == MustBeUpdated)
                {
                    newImage = _updateRequiredHoverSource;
                }
            }
            else
            {
                var state = MasterLauncherApp.GameHandler.GetRelativeVersionState(_game, _client);
                if (state == NotInstalled)
                {
                    newImage = _installButtonHoverSource;
                }

                if (state == CanBeUpdated || state == MustBeUpdated || state == WrongVersion)
                {
                    newImage = _updateRequiredHoverSource;
                }
            }
            if (newImage != null)
            {
                UpdateButton.Content = new Image() { Source = newImage };
            }
        }

        /// <summary>
        /// Restores the normal image for the same states that got a hover image on enter.
        /// </summary>
        private void UpdateButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (!UpdateButton.IsEnabled)
            {
                return;
            }
            

            ImageSource newImage = null;
            if (_showGmInfo)
            {
                var state = MasterLauncherApp.GameHandler.GetGameStatus(_game);
                if (state == NotInstalled)
                {
                    newImage = _installButtonSource;
                }

                if (state == CanBeUpdated || state == MustBeUpdated)
                {
                    newImage = _updateRequiredSource;
                }
            }
            else
            {
                var state = MasterLauncherApp.GameHandler.GetRelativeVersionState(_game, _client);
                if (state == NotInstalled)
                {
                    newImage = _installButtonSource;
                }

                if (state == CanBeUpdated || state == MustBeUpdated || state == WrongVersion)
                {
                    newImage = _updateRequiredSource;
                }
            }
            if (newImage != null)
            {
                UpdateButton.Content = new Image() { Source = newImage };
            }
        }

        /// <summary>
        /// No hover image when disabled, so the disabled image stays.
        /// </summary>
        private void UpdateAllClientsButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            if (!UpdateAllClientsButton.IsEnabled)
            {
                return;
            }

            UpdateAllClientsButton.Content = new Image() { Source = _updateAllClientsHoverSource };
        }

        /// <summary>
        /// Returns to the normal image only when enabled, mirroring the enter handler.
        /// </summary>
        private void UpdateAllClientsButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (!UpdateAllClientsButton.IsEnabled)
            {
                return;
            }

            UpdateAllClientsButton.Content = new Image() { Source = _updateAllClientsSource };
        }

        /// <summary>
        /// Client mode only; a master banner throws InvalidOperationException. installedPercent is
        /// not read, because any accepted message only extends the deadline.
        /// </summary>
        public void HandleClientInstallationProgressUpdate(GameType game, float installedPercent)
        {
            if (_showGmInfo)
            {
                throw new InvalidOperationException(
                    "[GameBanner.xaml.cs] HandleClientInstallationProgressUpdate cannot be called for GM banners!");
            }

            if (game != _game)
            {
                Log.LogWarning($"[GameBanner.xaml.cs] HandleClientInstallationProgressUpdate was called with {game} " +
                               $"while this is only responsible for {_game}. This should not happen! Aborting.");
                return;
            }

            // We do not know what the client is doing right now, but we
            // are expecting no installation progress update!
            bool waitingForProgressUpdate = _timeOutLock.ExecuteWithReadLock(
                () => _waitingForInstallationToFinish);
            // Messages outside a pending installation are logged and leave the deadline unchanged.
            if (!waitingForProgressUpdate)
            {
                Log.LogWarning(
                    "[GameBanner.xaml.cs] ML received an installation progress message from " +
                    $"{_client.ComputerName} for {_game} even though no installation progress is active right now!");
                return;
            }

            // This was a valid update, let's reset the timeout threshold
            this.UpdateInstallationTimeOutThreshold();
        }

        /// <summary>
        /// Public entry for callers that need to block this banner's update button, using the
        /// mode's disabled image.
        /// </summary>
        public void DeactivateUpdateButton()
        {
            ChangeUpdateButtonEnabledness(false);
        }

        /// <summary>
        /// Wraps the client's error text with the game and computer name, then takes the shared
        /// failure path.
        /// </summary>
        public void HandleInstallationFailed(string errorMessage)
        {
            errorMessage =
                $"Installing {_game} on {_client.ComputerName} failed due to the error '{errorMessage}'. " +
                $"This may be caused by insufficient disc space on {_client.ComputerName}.";
            HandleInstallationFailure(errorMessage, "Installation Error");
        }

        public void HandleInstallationFailure(string errorMessage, string errorMessageHeader)
        {
            // Cleared first so that the Tick handler cannot also report a timeout for the same
            // installation.
            _timeOutLock.ExecuteWithWriteLock(()
                => _waitingForInstallationToFinish = false);

            // The message box is modal inside a synchronous Invoke, so the text and the re-enabled
            // button appear after the user closes it.
            this.GameStateTextBlock.Dispatcher.Invoke(delegate
            {
                MessageBox.Show(errorMessage, errorMessageHeader);
                GameStateTextBlock.Text = "INSTALLATION FAILED";
                ChangeUpdateButtonEnabledness(true);
            });
        }

        /// <summary>
        /// Runs on the download manager's thread and only shows the notice while a web download is
        /// running.
        /// </summary>
        private void InformUserAboutTemporaryDownloadProblem()
        {
            if (_downloadFromWebRunning)
            {
                this.GameStateTextBlock.Dispatcher.Invoke(delegate
                {
                    GameStateTextBlock.Text = "RECONNECTING";
                });
            }
        }
    }
}
