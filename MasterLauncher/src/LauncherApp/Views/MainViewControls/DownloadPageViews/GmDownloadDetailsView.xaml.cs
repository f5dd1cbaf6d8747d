/*
 * Builds the gamemaster's download section: one GameBanner per game, each in its own grid column,
 * where a hidden game is added only when the license covers it. Download progress from the
 * download manager and finished downloads reported by the caller are routed to the banner of that
 * game. A successful download starts installation through GameInstaller, and the result is raised
 * on GmDetailStateUpdate, whose GameInstalled listener refreshes the session view's game list and
 * all banner states on the main thread. When the master launcher is outdated, an update button
 * replaces the status text; it becomes usable once the new version is ready and, after the user
 * confirms, starts the installation.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalvaNor.Belvora.License;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;
using LauncherApp.Logic;
using LauncherApp.Utils;
using MasterLauncher.Views.MainViewControls.DownloadPageViews;
using Application = System.Windows.Application;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using FontFamily = System.Windows.Media.FontFamily;

namespace LauncherApp.Views.MainViewControls.DownloadPageViews
{
	/// <summary>
	/// Interaction logic to setup the gamemaster window for downloads and the respective gamemaster detail views
	/// </summary>
	public partial class GmDownloadDetailsView
	{
		
		//============ FIELDS ================
		#region private fields.

		//============ DATA SOURCES ================
		private readonly List<VersionInformation> _gameData;
		private readonly GameInstaller _installer;
		
		private readonly GameSessionView _sessionView;
	
		/// <summary>
		/// Maps each shown game to its banner for the progress and finish handlers; a game skipped
		/// in ShowGmDetails has no entry.
		/// </summary>
		private readonly Dictionary<GameType, GameBanner> _bannerByGame = new Dictionary<GameType, GameBanner>();
		
		private readonly ImageSource _installImageSource;
		private readonly ImageSource _updateRequiredImageSource;
		private readonly ImageSource _upToDateImageSource;
		private readonly ImageSource _noLicenseImageSource;

		/// <summary>
		/// Not readonly because LoadGuiImages sets them after the constructor; the as cast leaves
		/// null for a resource that is not an ImageSource.
		/// </summary>
		private ImageSource _updateLauncherButtonSource;
		private ImageSource _updateLauncherButtonHoverSource;
		private ImageSource _updateLauncherButtonDisabledSource;
		
		/// <summary>
		/// Holds the same banners as _bannerByGame, in column order, for UpdateGameStates.
		/// </summary>
		private readonly List<GameBanner> _gameBanners = new List<GameBanner>();

		private readonly DownloadPage _parentView;

		#endregion

		//============ PROPERTIES ================
		#region public fields + properties.

		//============ EVENTS ================

		public enum InternalSignalling {GameInstalled, DownloadFailed, InstallationFailed}
		/// <summary>
		/// Listeners for GameInstalled run on the main thread; this class registers no listener for
		/// the two failure signals.
		/// </summary>
		public RegistrableAction<InternalSignalling> GmDetailStateUpdate = new RegistrableAction<InternalSignalling>();
		
		#endregion

		//============ CONSTRUCTORS ================
		#region constructors
		public GmDownloadDetailsView(DownloadPage parentView, List<VersionInformation> gameData, GameInstaller installer, GameSessionView sessionView, 
			ImageSource installImageSource, ImageSource updateRequiredImageSource, ImageSource upToDateImageSource, ImageSource noLicenseImageSource)
		{
			_parentView = parentView;
			_gameData = gameData;
			_installer = installer;
			_sessionView = sessionView;
			_installImageSource = installImageSource;
			_updateRequiredImageSource = updateRequiredImageSource;
			_upToDateImageSource = upToDateImageSource;
			_noLicenseImageSource = noLicenseImageSource;
			
			// Creates the named controls (UpdateButton, GamesGrid and the labels) that every later
			// constructor step uses.
			InitializeComponent();

			// The image fields are loaded first, because SetUpUpdateButton may already build the
			// button content from them.
			LoadGuiImages();
			SetUpUpdateButton();
			
			GmDetailStateUpdate.ListenerOnMainThread.RegisterListener(InternalSignalling.GameInstalled, () =>
			{
				_sessionView.FillGameDropdown();
				UpdateGameStates();
			});

			// Progress handling looks up a banner per game, and ShowGmDetails creates those
			// banners right after this registration.
			MasterLauncherApp.DownloadManager.UpdateDownloadProgressFromWebAction.ListenerOnMainThread.RegisterMasterListener(HandleDownloadProgressUpdate);
			
			ShowGmDetails();
		}

		private void LoadGuiImages()
		{
			_updateLauncherButtonSource = Application.Current.FindResource("Btn_UpdateLauncher_UpdatedDrawingImage") as
				ImageSource;
			_updateLauncherButtonHoverSource = Application.Current.FindResource("Btn_UpdateLauncher_Clicked_UpdatedDrawingImage") as
				ImageSource;
			_updateLauncherButtonDisabledSource = Application.Current.FindResource(
				"Btn_UpdateLauncher_Disabled_UpdatedDrawingImage") as
				ImageSource;
		}

		#endregion

		//============ PRIVATE METHODS ================
		#region private methods.

		private void SetUpUpdateButton()
		{
			// When the launcher is current nothing changes, so the status text and the label stay
			// visible and the update button keeps its XAML state.
			if (MasterLauncherApp.MasterLauncherUpToDate)
				return;

			ClientStateTextBlock.Visibility = Visibility.Hidden;//crude hack to clear the space to show the update button
			LauncherStateLabel.Visibility = Visibility.Hidden;
			UpdateButton.Visibility = Visibility.Visible;

			if (MasterLauncherApp.MasterLauncherReadyForInstallation)
				ChangeUpdateLauncherButtonEnabledness(true);
			else
			{
				// If the new version is not ready yet, a single-use listener enables the button
				// once the download manager reports readiness; until then the button is shown
				// disabled.
				MasterLauncherApp.DownloadManager.MasterLauncherReadyForInstallationAction.Listener.RegisterSingleUseMasterListener(() =>
				{
					Log.LogInfo("[GmDownloadDetailsView] The new master launcher version is ready for installation!");
					ChangeUpdateLauncherButtonEnabledness(true);
				});
				ChangeUpdateLauncherButtonEnabledness(false);
			}
		}

		private void ChangeUpdateLauncherButtonEnabledness(bool isEnabled)
		{
			// Invoke runs the change on the button's UI thread and waits for it, because the
			// readiness listener is registered on Listener rather than ListenerOnMainThread.
			this.UpdateButton.Dispatcher.Invoke(() =>
			{
				UpdateButton.IsEnabled = isEnabled;
				if (isEnabled)
					UpdateButton.Content = new Image { Source = _updateLauncherButtonSource };
				else
					UpdateButton.Content = new Image { Source = _updateLauncherButtonDisabledSource };
			});
		}


		#endregion

		//============ EVENTS ================
		#region event handlers
		private void HandleDownloadProgressUpdate(GameType downloadingGame, float progress)
		{
			if (downloadingGame == GameType.MasterLauncher)
				return;

			// Progress arrives as a fraction and the banner takes a percentage, so 0.42 becomes
			// 42. The game must have a banner, or the dictionary indexer throws
			// KeyNotFoundException.
			_bannerByGame[downloadingGame].HandleDownloadProgressUpdateFromWeb(progress * 100);
		}

		private void OnUpdateLauncherButtonPressed(object sender, RoutedEventArgs e)
		{
			Log.LogInfo("[GmDownloadDetailsView] User requested to update the launcher");

			// Repeats the conditions from SetUpUpdateButton, so a click that arrives too early
			// changes nothing.
			if (MasterLauncherApp.MasterLauncherUpToDate)
			{
				Log.LogInfo("[GmDownloadDetailsView] But the launcher is up-to-date?!");
				return;
			}

			if (!MasterLauncherApp.MasterLauncherReadyForInstallation)
			{
				Log.LogInfo("[GmDownloadDetailsView] But the launcher is not ready for installation!");
				return;
			}

			// Cancel is the preselected result, and choosing it aborts before anything is disabled
			// or installed.
			var result = System.Windows.MessageBox.Show(UserMessages_eng.UpdateLauncherManuallyQuestion, UserMessages_eng.UpdateLauncherManuallyQuestion_Caption, MessageBoxButton.OKCancel, MessageBoxImage.None, MessageBoxResult.Cancel);

			if (result == MessageBoxResult.Cancel)
			{
				Log.LogInfo("[GmDownloadDetailsView] But the user did cancel the process.");
				return;
			}

			// Disabled first so that the button cannot start a second installation while this one
			// runs.
			ChangeUpdateLauncherButtonEnabledness(false);

			Log.LogInfo("[GmDownloadDetailsView] Starting to install master launcher now");
			MasterLauncherApp.DownloadManager.InstallNewMasterLauncher();
		}
		
		#endregion

		//============ PUBLIC METHODS ================
		#region public methods
		private void ShowGmDetails()
		{
			for (int i = 0; i < _gameData.Count; i++)
			{
				VersionInformation version = _gameData[i];
				// A hidden game is listed only if the license validates for it against a version
				// of ushort.MaxValue in all three parts; a game that is not hidden is always
				// listed.
				if (version.IsHidden &&
				    LicenseManager.ValidateGameLicense(MasterLauncherApp.SerializerManager, MasterLauncherApp.LicenseHandler.GetLicense(), version.Game, 
					    new SerializableVersion(ushort.MaxValue, ushort.MaxValue, ushort.MaxValue, true)) !=
				    LicenseManager.LicenseStatus.LicenseValid)
					continue;

				var gmDownloadColumnDefinition = new ColumnDefinition { Width = GridLength.Auto };
				GamesGrid.ColumnDefinitions.Add(gmDownloadColumnDefinition);

				// Each banner goes into the column just added, so the banners appear left to right
				// in the order of _gameData.
				int targetColumn = GamesGrid.ColumnDefinitions.Count - 1;
				var newBanner = new GameBanner(version, this, _installImageSource, _updateRequiredImageSource, _upToDateImageSource, _noLicenseImageSource);
				ContentControl newBannerContainer = new ContentControl {Content = newBanner};

				Grid.SetColumn(newBannerContainer, targetColumn);
				GamesGrid.Children.Add(newBannerContainer);
				
				// Add throws if _gameData lists the same game twice.
				_bannerByGame.Add(version.Game, newBanner);
				_gameBanners.Add(newBanner);
			}

			UpdateGameStates();
		}

		private void UpdateGameStates()
		{
			foreach (GameBanner banner in _gameBanners)
				banner.UpdateGmGameState();
		}

		public void HandleSessionCreated(GameType runningGame)
		{
		}

		/// <summary>
		/// The banner shows the download result first; only a successful download goes on to
		/// installation.
		/// </summary>
		public void HandleDownloadFinished(GameType downloadedGame, bool downloadSuccess, WebDownloadManager.DownloadInformation additionalInformation)
		{
			GameBanner banner = _bannerByGame[downloadedGame];
			banner.HandleDownloadFinished(downloadSuccess);

			if (downloadSuccess)
			{
				// The callback receives whether installation succeeded. It updates the banner and
				// raises the matching signal, and GameInstalled leads to the main-thread refresh
				// registered in the constructor.
				_installer.InstallGame(downloadedGame, installed =>
				{
					banner.HandleInstallationFinished(installed);

					if (installed)
					{
						Log.LogInfo($"finished installing {downloadedGame}");
						GmDetailStateUpdate.Invoke(InternalSignalling.GameInstalled);
					}
					else
					{
						Log.LogInfo($"failed to install {downloadedGame}");
						banner.HandleInstallationFailure($"Installing {downloadedGame} on this PC failed! " +
						                          "This may be caused by insufficient disc space.", "Installation Error!");
						GmDetailStateUpdate.Invoke(InternalSignalling.InstallationFailed);
					}
				});
			}
			else
			{
				Log.LogInfo($"failed to download {downloadedGame}, because of {additionalInformation}");
				GmDetailStateUpdate.Invoke(InternalSignalling.DownloadFailed);
				
				
				//this is in case the download from S3 fails, so that gamemaster can press the update/download button again
				banner.UpdateButton.Dispatcher?.Invoke(() => {banner.UpdateButton.IsEnabled = true;});
			}
		}

		/// <summary>
		/// Hover shows the clicked image and leaving restores the normal image, both only while the
		/// button is enabled, so the disabled image set by ChangeUpdateLauncherButtonEnabledness
		/// stays in place.
		/// </summary>
		private void UpdateButton_OnMouseEnter(object sender, MouseEventArgs e)
		{
			if (!UpdateButton.IsEnabled)
				return;
			
			UpdateButton.Content = new Image { Source = _updateLauncherButtonHoverSource };
		}

		private void UpdateButton_OnMouseLeave(object sender, MouseEventArgs e)
		{
			if (!UpdateButton.IsEnabled)
				return;
			
			UpdateButton.Content = new Image {Source = _updateLauncherButtonSource};
		}

		/// <summary>
		/// Rejects a null list here, then hands the list and the game to the parent download page,
		/// which does the deactivation.
		/// </summary>
		public void DeactivateUpdateButtons(List<Computer> pcsToDeactivateButton, GameType game) {
			if (pcsToDeactivateButton == null)
				throw new ArgumentNullException(nameof(pcsToDeactivateButton));
			
			_parentView.DeactivateUpdateButtons(pcsToDeactivateButton, game);
		}
		
		
		#endregion
	}
}
