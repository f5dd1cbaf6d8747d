/*
 * Runs the launcher's login screen. Without a backend connection it only checks the stored
 * license. With one, it waits for the handshake, tries the stored backend token and lets the user
 * log in with mail and password. A successful login creates a log upload manager and starts the
 * session upload. It completes the handshake when the launcher version matches the one the backend
 * expects, then checks or renews the license. The steps are chained through LoginChecking:
 * LogInSuccessful runs OnLoginSuccess, LauncherNotUpToDate runs the update prompt, UploadDone runs
 * CheckLicense only when UploadData registered it, and AllDone opens the main view.
 * ExpectedLauncherVersion is set by the login callbacks before LogInSuccessful is raised, and
 * later steps read it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalvaNor.Belvora.License;
using ZalvaNor.Belvora.Session;
using ZalvaNor.LauncherCore.Networking;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;
using LauncherApp.Utils;
using static LauncherApp.MasterLauncher;
using YggdrasilBivrost.Util;

namespace LauncherApp.Views
{
    /// <summary>
    /// Interaction logic for LoginView.xaml
    /// </summary>
    public partial class LoginView : UserControl
    {
        /// <summary>
        /// Steps of the login sequence, raised through LoginChecking. The constructor subscribes
        /// AllDone, LogInSuccessful and LauncherNotUpToDate as single-use main-thread listeners.
        /// UploadDone gets its CheckLicense listener only inside UploadData, when the upload has to
        /// finish before the license is judged.
        /// </summary>
        public enum LoginCheck
        {
            LogInSuccessful,
            LauncherNotUpToDate,
            UploadDone,
            AllDone
        }

        /// <summary>
        /// Normal and hover images of the login button, swapped by the mouse enter and leave
        /// handlers; the "as" casts leave them null if a resource is not an ImageSource.
        /// </summary>
        private ImageSource _loginButtonSource;
        private ImageSource _loginButtonHoverSource;
        /// <summary>
        /// Window background that was in place before this view replaced it; GoToNextView puts it
        /// back.
        /// </summary>
        private Brush _oldImageBrush;
        /// <summary>
        /// Set once a foreground launcher download has been requested and cleared when it finishes;
        /// progress text is shown only while it is true, and the lock below guards the flag
        /// together with the label text.
        /// </summary>
        private bool _isMasterLauncherDownloading;
        private SmartReadWriteLock _masterLauncherDownloadLock = new SmartReadWriteLock();
        private LogUploadManager _logUploadManager;

        /// <summary>
        /// Event hub for the LoginCheck steps; listeners go through ListenerOnMainThread so that
        /// steps raised from backend callbacks can touch the UI.
        /// </summary>
        public RegistrableAction<LoginCheck> LoginChecking = new RegistrableAction<LoginCheck>();
        /// <summary>
        /// Launcher version the backend reports with a successful login; until then it stays
        /// INVALID_VERSION, so any version comparison made earlier reports the launcher as not up
        /// to date.
        /// </summary>
        public SerializableVersion ExpectedLauncherVersion = SerializableVersion.INVALID_VERSION;


        public LoginView()
        {
            Log.LogInfo("Login View started");
            InitializeComponent();
            LoadImages();
            // The current brush is saved before being overwritten so that GoToNextView can restore
            // it together with the hidden header.
            _oldImageBrush = MasterLauncherApp.LauncherWindow.Background;
            MasterLauncherApp.LauncherWindow.Background = (Brush) new BrushConverter().ConvertFrom("#82B2AA");
            MasterLauncherApp.LauncherWindow.HeaderGrid.Visibility = Visibility.Hidden;

            // All listeners are registered before any branch below can raise a step, because
            // CheckLicense may raise AllDone straight away.
            LoginChecking.ListenerOnMainThread.RegisterSingleUseListener(LoginCheck.AllDone, GoToNextView);
            LoginChecking.ListenerOnMainThread.RegisterSingleUseListener(LoginCheck.LogInSuccessful,
                OnLoginSuccess);
            LoginChecking.ListenerOnMainThread.RegisterSingleUseListener(LoginCheck.LauncherNotUpToDate,
                HandleLauncherNeedsUpdate);

            // With no backend, only the local license decides: a valid one leads directly to the
            // main view, any other status leaves a message on the label.
            if (!MasterLauncherApp.IsConnectedToBackend)
            {
                CheckLicense();
            }
            else
            {
                // If the connection drops during login, the view falls back to the offline license
                // check; CheckLicense removes this listener again so it runs at most through that
                // path.
                MasterLauncherApp.LauncherWindow.AppChanges.Listener.RegisterListener(AppUpdates.LostBackendConnection,
                    HandleConnectionLossDuringLogin);
                
                // The handshake may have arrived before this view was created. A token login is
                // attempted only when the stored license is valid; otherwise the user has to log
                // in manually.
                if (MasterLauncherApp.LauncherWindow.HandshakeRequestReceived)
                {
                    Log.LogInfo("[LoginView] Already received the handshake request!");

                    if (MasterLauncherApp.LicenseHandler.CheckLicense() == LicenseManager.LicenseStatus.LicenseValid)
                    {
                        TryLoginWithToken();
                    }
                }
                else
                {
                    Log.LogInfo("[LoginView] Waiting for start of handshake!");
                    MasterLauncherApp.LauncherWindow.HandshakeStartReceivedAction.ListenerOnMainThread.RegisterSingleUseMasterListener(OnHandshakeRequestReceived);
                    // Manual login stays locked until the handshake starts;
                    // OnHandshakeRequestReceived enables the button again.
                    LoginButton.IsEnabled = false;
                }
            }
        }


        #region UI-Related Login Functions


        private void HandleConnectionLossDuringLogin()
        {
            Log.LogInfo("[LoginView.xaml.cs] Lost backend connection during login process -> reverting to offline behaviour");
            CheckLicense();
        }

        /// <summary>
        /// Loads the images for the Login Button
        /// </summary>
        private void LoadImages()
        {
            _loginButtonSource = Application.Current.FindResource("Btn_LoginDrawingImage") as ImageSource;
            _loginButtonHoverSource = Application.Current.FindResource("Btn_Login_ClickedDrawingImage") as ImageSource;
        }

        /// <summary>
        /// Runs on the main thread once the handshake starts and repeats the constructor's
        /// already-received branch: it unlocks the button and tries the token if the license is
        /// valid.
        /// </summary>
        private void OnHandshakeRequestReceived()
        {
            Log.LogInfo("[LoginView] Received handshake!");
            LoginButton.IsEnabled = true;
            if (MasterLauncherApp.LicenseHandler.CheckLicense() == LicenseManager.LicenseStatus.LicenseValid)
            {
                TryLoginWithToken();
            }
        }

        /// <summary>
        /// Requests with an empty or whitespace-only mail or password are dropped without a
        /// message. The mail is trimmed but the password is sent as typed. The button stays
        /// disabled after a success and is re-enabled only by OnLoginFailure.
        /// </summary>
        private void HandleManualLoginAttempt()
        {
            if (string.IsNullOrWhiteSpace(PasswordBox.Password) || string.IsNullOrWhiteSpace(MailTextBox.Text))
            {
                return;
            }

            ChangeLoginButtonEnabledness(false);

            MasterLauncherApp.Validator.LoginWithMailAndPwd(MailTextBox.Text.Trim(), PasswordBox.Password,
                (loginSuccessful, expectedVersion) =>
                {
                    if (loginSuccessful)
                    {
                        // The version is stored before the step is raised so that UploadData,
                        // reached through OnLoginSuccess, compares against the backend's value.
                        ExpectedLauncherVersion = expectedVersion;
                        LoginChecking.Invoke(LoginCheck.LogInSuccessful);
                    }
                    else
                    {
                        OnLoginFailure();
                    }
                }
            );
        }

        /// <summary>
        /// Builds the log upload manager from the backend token, login mail and collected log
        /// directories, and subscribes to its results. This has to happen before UploadData,
        /// because the session upload callback calls StartLogHandling, which uses
        /// _logUploadManager. The location name request runs alongside and updates the window
        /// whenever its answer arrives.
        /// </summary>
        private void OnLoginSuccess()
        {
            Log.LogInfo("[LoginView] The log-in at the backend was successful!");
            List<string> dirs = MasterLauncherApp.PathFinder.GetCollectedLogDirectories();
            _logUploadManager = new LogUploadManager(MasterLauncherApp.BackendConnectionManager, MasterLauncherApp.LicenseHandler.GetBackendToken(),
                MasterLauncherApp.Validator.GetLoginMail(), dirs);

            _logUploadManager.ReceivedLogUploadResponseFromBackendAction.Listener.RegisterMasterListener(HandleLogUploadResponse);
            _logUploadManager.AllLogsUploadedAction.Listener.RegisterMasterListener(HandleAllLogsUploaded);
            _logUploadManager.LogUploadFailedAction.Listener.RegisterMasterListener(HandleLogUploadFailed);

            UploadData();

            byte[] backendToken = MasterLauncherApp.LicenseHandler.GetBackendToken();
            MasterLauncherApp.BackendConnectionManager.GetLocationName(backendToken, locationName =>
            {
                MasterLauncherApp.LauncherWindow.UpdateLocationName(locationName);
            });
            MasterLauncherApp.LauncherWindow.ChangeDeactivateLauncherActivity(true);
        }

        private void OnLoginFailure()
        {
            // Both updates are marshalled through dispatchers because this runs inside the backend
            // login callback.
            ChangeLoginButtonEnabledness(true);
            ErrorLabel.Dispatcher?.Invoke(() =>
            {
                ErrorLabel.Content = UserMessages_eng.InvalidMailPasswordMessage;
            });
        }

        private void ChangeLoginButtonEnabledness(bool isEnabled)
        {
            // Invoke runs the change on the button's UI thread, so this can be called from backend
            // callbacks.
            LoginButton.Dispatcher.Invoke(() =>
            {
                LoginButton.IsEnabled = isEnabled;
            });
        }

        #endregion


        #region Login Sequence Functions


        /// <summary>
        /// Removes the connection-loss listener first, so a later disconnect does not run this
        /// check again. It then checks the license against the current launcher version. Only
        /// LicenseValid moves on, through AllDone to GoToNextView. Every other listed status shows
        /// a message and leaves the user on this screen, and an unlisted status throws.
        /// </summary>
        private void CheckLicense()
        {
            Log.LogInfo("Checking the license!");
            MasterLauncherApp.LauncherWindow.AppChanges.Listener.DeregisterListener(AppUpdates.LostBackendConnection,
                HandleConnectionLossDuringLogin);
            LicenseManager.LicenseStatus licenseStatus =
                MasterLauncherApp.LicenseHandler.CheckLicenseWithLauncherVersion(
                    MasterLauncherApp.MasterLauncherVersion);
            Log.LogInfo($@"Result: {licenseStatus}");
            switch (licenseStatus)
            {
                case LicenseManager.LicenseStatus.LicenseValid:
                    LoginChecking.Invoke(LoginCheck.AllDone);
                    break;
                case LicenseManager.LicenseStatus.LicenseNotValidYet:
                    ErrorLabel.Dispatcher?.Invoke(() => { ErrorLabel.Content = UserMessages_eng.LicenseNotValidYetMessage; });
                    break;
                case LicenseManager.LicenseStatus.LicenseNoLongerValid:
                    ErrorLabel.Dispatcher?.Invoke(() => { ErrorLabel.Content = UserMessages_eng.LicenseNoLongerValidNoNetworkMessage; });
                    break;
                case LicenseManager.LicenseStatus.LicenseNotFound:
                case LicenseManager.LicenseStatus.HardwareIDDoesNotMatch:
                case LicenseManager.LicenseStatus.noEthernetAdapter:
                case LicenseManager.LicenseStatus.LicenseSignatureInvalid:
                case LicenseManager.LicenseStatus.BivrostNotUpToDate:
                case LicenseManager.LicenseStatus.BivrostNotFound:
                case LicenseManager.LicenseStatus.RequiredServiceNotStarted:
                case LicenseManager.LicenseStatus.InsufficientSoftwareVersion:
                case LicenseManager.LicenseStatus.InsufficientLauncherVersion:
                    // For these statuses the message depends on the connection: online it names
                    // the specific license problem, offline it shows the generic no-network text.
                    ErrorLabel.Dispatcher?.Invoke(() =>
                    {
                        if (MasterLauncherApp.IsConnectedToBackend)
                        {
                            ErrorLabel.Content = UserMessages_eng.GetLicenseInvalidText(licenseStatus);
                        }
                        else
                        {
                            ErrorLabel.Content = UserMessages_eng.LicenseProblemNoNetworkMessage;
                        }
                    });
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Undoes the constructor's window changes, background and header, then replaces the
        /// content with a new MainView and records it in MasterLauncherApp.MainView.
        /// </summary>
        private void GoToNextView()
        {
            MasterLauncherApp.LauncherWindow.Background = _oldImageBrush;
            MasterLauncherApp.LauncherWindow.HeaderGrid.Visibility = Visibility.Visible;
            MainView mainView = new MainView();
            MasterLauncherApp.MainView = mainView;
            MasterLauncherApp.LauncherContentControl.Content = mainView;
        }

        /// <summary>
        /// Logs in with the stored backend token. On acceptance it follows the same path as a
        /// manual login. On rejection it deletes the local license, so only mail and password login
        /// remain.
        /// </summary>
        private void TryLoginWithToken()
        {
            byte[] backendToken = MasterLauncherApp.LicenseHandler.GetBackendToken();
            MasterLauncherApp.Validator.LoginWithToken(backendToken, (isValid, expectedVersion) =>
            {
                Log.LogInfo($"Login with token success: {isValid}");
                if (isValid)
                {
                    Log.LogInfo("Invoke log in successful");
                    ExpectedLauncherVersion = expectedVersion;
                    LoginChecking.Invoke(LoginCheck.LogInSuccessful);
                }
                else
                {
                    MasterLauncherApp.LicenseHandler.DeleteLicense();
                }
            });
        }

        /// <summary>
        /// Both conditions are read before the upload starts. Case one: license valid and version
        /// equal. The handshake is completed, the upload runs in the background and CheckLicense
        /// runs at once, reaching AllDone. Case two: either condition false. CheckLicense waits for
        /// UploadDone, which HandleNewLicense or a postponed update raises. The handshake is
        /// completed only when the versions match.
        /// </summary>
        private void UploadData()
        {
            Log.LogInfo("Start data upload!");

            bool licenseAfterUpload = MasterLauncherApp.LicenseHandler.CheckLicenseWithLauncherVersion(MasterLauncherApp.MasterLauncherVersion) == LicenseManager.LicenseStatus.LicenseValid;
            bool isLauncherUpToDate = MasterLauncherApp.MasterLauncherVersion.Equals(ExpectedLauncherVersion);

            Log.LogInfo($"[LoginView] Can the handshake be completed successfully? isLauncherUpToDate: {isLauncherUpToDate}");
            if (isLauncherUpToDate)
            {
                MasterLauncherApp.YggHandshaker.CompleteHandshake(MasterLauncherApp.LauncherWindow.YggClientForHandshake, true);
                MasterLauncherApp.BackendConnectionManager.SendHandshakeSuccess();
            }

            // This listener is what makes the upload blocking: without it nothing would move past
            // the login screen after an outdated launcher or an invalid license.
            if (!licenseAfterUpload || !isLauncherUpToDate)
            {
                Log.LogInfo(
                    $"The current license is no longer valid (it is {MasterLauncherApp.LicenseHandler.CheckLicense()}) or the " +
                    $"launcher's version ({MasterLauncherApp.MasterLauncherVersion}) did not match the required version ({ExpectedLauncherVersion})." +
                    $"The session upload and subsequent data request should be performed blockingly.");
                LoginChecking.ListenerOnMainThread.RegisterListener(LoginCheck.UploadDone, CheckLicense);
            }

            ErrorLabel.Content = "Uploading data.";
            MasterLauncherApp.UploadManager.UploadData(HandleSessionUploadFinished, false);

            if (licenseAfterUpload && isLauncherUpToDate)
            {
                Log.LogInfo("[LoginView] The launcher is up-to-date and the license should be valid -> we do not need to wait for the upload\n" +
                            "to finish before going on :)");
                CheckLicense();
            }
        }

        /// <summary>
        /// When notTampered is false, a message is shown and the method stops. Logs are then not
        /// handled, the version is not checked and UploadDone is not raised here. Otherwise log
        /// handling starts whether or not the upload succeeded. A successful upload then checks the
        /// launcher version and, if it matches, renews the license when needed. A failed upload
        /// only shows a message.
        /// </summary>
        private void HandleSessionUploadFinished(bool isSuccessful, int numberOfUploads, bool notTampered)
        {
            Log.LogInfo(
                $"[LoginView] Upload of {numberOfUploads} sessions done: Successful {isSuccessful}");

            if (!notTampered)
            {
                ErrorLabel.Dispatcher?.Invoke(() =>
                {
                    MessageBox.Show(UserMessages_eng.ProblemWithSessionUpload_LN, UserMessages_eng.ProblemWithSessionUpload_LN_Caption, MessageBoxButton.OK);
                });
                return;
            }

            StartLogHandling();
            
            if (isSuccessful)
            {
                bool isLauncherUpToDate = MasterLauncherApp.MasterLauncherVersion.Equals(ExpectedLauncherVersion);
                Log.LogInfo($"[LoginView] No tampering found");

                if (!isLauncherUpToDate)
                {
                    Log.LogInfo($"[LoginView] calling main thread to handle not up-to-date launcher");
                    // The update prompt is raised on the main thread, so no license renewal
                    // happens for an outdated launcher here.
                    LoginChecking.Invoke(LoginCheck.LauncherNotUpToDate);
                    return;
                }
                
                // If no new license is needed nothing more happens here; in the non-blocking case
                // CheckLicense has already run from UploadData.
                if (MasterLauncherApp.LicenseHandler.DoWeNeedANewLicense())
                {
                    ErrorLabel.Dispatcher?.Invoke(() =>
                    {
                        ErrorLabel.Content = "Updating license.";
                    });
                    GetNewLicense();
                }
            }
            else
            {
                ErrorLabel.Dispatcher?.Invoke(() =>
                {
                    MessageBox.Show(UserMessages_eng.ProblemWithSessionUpload_Regular, UserMessages_eng.ProblemWithSessionUpload_Regular_Caption, MessageBoxButton.OK);
                });
            }
        }

        /// <summary>
        /// Requests a new license for this machine. The stored token is sent only if the random
        /// launcher ids match; otherwise null is sent, leaving the machine name and login mail to
        /// identify the request. The answer goes to HandleNewLicense.
        /// </summary>
        private void GetNewLicense()
        {
            LicenseHandler licenseHandler = MasterLauncherApp.LicenseHandler;
            byte[] backendToken = licenseHandler.GetBackendToken();

            if(backendToken != null && !licenseHandler.DoTheRandomLauncherIdsMatch())
            {
                backendToken = null;
            }

            string loginMail = MasterLauncherApp.Validator.GetLoginMail();

            MasterLauncherApp.BackendConnectionManager.GetNewLicense(Environment.MachineName, backendToken, loginMail,
                HandleNewLicense);
        }

        #endregion


        #region Launcher Update Functions


        /// <summary>
        /// Marks the launcher outdated, stops the offline fallback and locks manual login. With a
        /// valid license the user may update now or postpone. Postponing downloads the update
        /// without installing it, disables reconnects, treats the launcher as offline and raises
        /// UploadDone, so CheckLicense decides whether the main view opens. With an invalid license
        /// the only choices are updating or exiting the process with code 0.
        /// </summary>
        private void HandleLauncherNeedsUpdate()
        {
            Log.LogInfo($"There is a launcher update available");
            MasterLauncherApp.MasterLauncherUpToDate = false;
            MasterLauncherApp.LauncherWindow.AppChanges.Listener.DeregisterListener(
                AppUpdates.LostBackendConnection, HandleConnectionLossDuringLogin);
            LoginButton.IsEnabled = false;

            bool licenseValid = MasterLauncherApp.LicenseHandler.CheckLicenseWithLauncherVersion(MasterLauncherApp.MasterLauncherVersion) ==
                                LicenseManager.LicenseStatus.LicenseValid;
            Log.LogInfo($"Current license is {licenseValid}");
            if (licenseValid)
            {
                // The optional update defaults to Cancel, while the mandatory one below defaults
                // to OK.
                MessageBoxResult messageResult = MessageBox.Show(
                    UserMessages_eng.GetLauncherCanUpdateTextV2(MasterLauncherApp.LicenseHandler.GetLicenseValidity()), 
                    UserMessages_eng.GetLauncherUpdateHeader(), MessageBoxButton.OKCancel,
                    MessageBoxImage.None, MessageBoxResult.Cancel);

                if (messageResult == MessageBoxResult.OK)
                {
                    Log.LogInfo("The user requested to update the launcher now");
                    DownloadAndInstallMasterLauncher();
                }
                else
                {
                    Log.LogInfo($"The user requested to postpone the update. The new zip will be downloaded but the installation will not be triggered!");
                    MasterLauncherApp.DownloadManager.DownloadMasterLauncher(false);
                    MasterLauncherApp.DisableBackendReconnect = true;
                    MasterLauncherApp.IsConnectedToBackend = false;
                    LoginChecking.Invoke(LoginCheck.UploadDone);
                }
            }
            else
            {
                MessageBoxResult result = MessageBox.Show(UserMessages_eng.GetLauncherMustUpdateText(),
                    UserMessages_eng.GetLauncherUpdateHeader(),
                    MessageBoxButton.OKCancel, MessageBoxImage.None, MessageBoxResult.OK);
                if (result == MessageBoxResult.OK)
                {
                    DownloadAndInstallMasterLauncher();
                }
                else
                {
                    Environment.Exit(0);
                }
            }
        }

        /// <summary>
        /// Subscribes to progress for GameType.MasterLauncher, to a one-time failure message and to
        /// the one-time completion handler, then starts the download with installation enabled.
        /// Progress text appears only after the flag is set at the end.
        /// </summary>
        private void DownloadAndInstallMasterLauncher()
        {
            ErrorLabel.Content = "Downloading master launcher update ...";
            MasterLauncherApp.DownloadManager.UpdateDownloadProgressFromWebAction.ListenerOnMainThread.RegisterListener(GameType.MasterLauncher,
                HandleMasterLauncherDownloadProgressUpdate);
            MasterLauncherApp.DownloadManager.DownloadManagerStateChangeAction.ListenerOnMainThread
                .RegisterSingleUseListener(DownloadManagerCore.DownloadManagerState.DownloadingMasterLauncherFailed,
                    () =>
                    {
                        MessageBox.Show(UserMessages_eng.MasterLauncherDownloadFailed,
                            UserMessages_eng.MasterLauncherDownloadFailed_Caption);
                    });
            MasterLauncherApp.DownloadManager.MasterLauncherDownloadedAction.ListenerOnMainThread
                .RegisterSingleUseMasterListener(HandleMasterLauncherDownloaded);
            MasterLauncherApp.DownloadManager.DownloadMasterLauncher(true);

            _isMasterLauncherDownloading = true;
        }

        private void HandleMasterLauncherDownloaded()
        {
            // The write lock keeps the flag change and the label change from interleaving with a
            // progress update. Afterwards, later progress events are ignored and the installing
            // text remains.
            _masterLauncherDownloadLock.ExecuteWithWriteLock(() =>
            {
                _isMasterLauncherDownloading = false;
                ErrorLabel.Content = "Installing master launcher ...";
            });
        }

        /// <summary>
        /// For example, progress 0.4567 gives "Downloading master launcher: 45.67 %". The invariant
        /// culture keeps a dot as the decimal separator whatever the system locale.
        /// </summary>
        private void HandleMasterLauncherDownloadProgressUpdate(GameType game, float progress)
        {
            _masterLauncherDownloadLock.ExecuteWithReadLock(() =>
            {
                if (!_isMasterLauncherDownloading)
                {
                    return;
                }

                ErrorLabel.Content = "Downloading master launcher: " +
                                     (progress * 100).ToString("F2", CultureInfo.InvariantCulture) + " %";
            });
        }


        #endregion


        #region License Functions


        /// <summary>
        /// NoError stores the license and refreshes the window's license display. Any other error
        /// shows a desktop-level message box and closes the launcher window. Both paths raise
        /// UploadDone, which runs CheckLicense if UploadData registered it.
        /// </summary>
        private void HandleNewLicense(LauncherLicense license, LicenseGenerationError error)
        {
            if (error == LicenseGenerationError.NoError)
            {
                Log.LogInfo("[LoginView.xaml.cs] license response without error");
                MasterLauncherApp.LicenseHandler.SetNewLicense(license);
                MasterLauncherApp.LauncherWindow.UpdateDisplayedLicenseInformation();
            }
            else
            {
                Log.LogError($"[LoginView.xaml.cs] license response with error {error} received!");
                var (messageBoxCaption, messageBoxText) = UserMessages_eng.GetLicenseGenerationProblemText(error);
                MessageBox.Show(messageBoxText, messageBoxCaption, MessageBoxButton.OK, MessageBoxImage.Error,
                    MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                MasterLauncherApp.LauncherWindow.Dispatcher.Invoke(() => { MasterLauncherApp.LauncherWindow.Close(); });
            }

            LoginChecking.Invoke(LoginCheck.UploadDone);
        }


        #endregion


        #region Event Handlers


        /// <summary>
        /// The placeholder image behind the mail field is hidden while the field has focus and
        /// shown again on leaving only if the field is blank.
        /// </summary>
        private void MailTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            MailBoxBackground.Visibility = Visibility.Hidden;
        }

        private void MailTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(MailTextBox.Text))
            {
                MailBoxBackground.Visibility = Visibility.Visible;
            }
        }


        /// <summary>
        /// The same placeholder rule applies to the password field: shown again only when the
        /// password is blank.
        /// </summary>
        private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(PasswordBox.Password))
            {
                PasswordBoxBackground.Visibility = Visibility.Visible;
            }
        }

        private void PasswordBox_GotFocus(object sender, RoutedEventArgs e)
        {
            PasswordBoxBackground.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Without a backend the click only writes a warning to the log; the user sees no message.
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            if (!MasterLauncherApp.IsConnectedToBackend)
            {
                Log.LogWarning(
                    "[LoginView] User tried to login via e-mail & password without connection to backend.");
            }
            else
            {
                HandleManualLoginAttempt();
            }
        }

        private void MailTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the mail field moves focus to the password field instead of logging in.
            if (e.Key == Key.Return)
            {
                PasswordBox.Focus();
            }
        }

        /// <summary>
        /// Connection and button state are checked before the key, so while offline or locked every
        /// key press writes a warning, not just Return.
        /// </summary>
        private void PasswordBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (!MasterLauncherApp.IsConnectedToBackend)
            {
                Log.LogWarning(
                    "[LoginView] User tried to login via e-mail & password without connection to backend.");
            }
            else if (!LoginButton.IsEnabled)
            {
                Log.LogWarning(
                    "[LoginView] User tried to login via e-mail & password even though the login button was locked.");
            }
            else if (e.Key == Key.Return)
            {
                HandleManualLoginAttempt();
            }
        }

        private void LoginButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // A new Image is created on each hover change, swapping between the two sources loaded
            // by LoadImages.
            LoginButton.Content = new Image {Source = _loginButtonHoverSource};
        }

        private void LoginButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            LoginButton.Content = new Image {Source = _loginButtonSource};
        }


        #endregion


        /// <summary>
        /// Log files are left alone once any game has been started, so the log upload manager is
        /// not used in that case. The zipped listener is registered before zipping starts. If no
        /// zip operation starts, OnLogsZipped is called directly with false, which logs the warning
        /// and still runs the upload check.
        /// </summary>
        private void StartLogHandling()
        {
            if (MasterLauncherApp.GameHandler.HasAnyGameBeenStarted)
            {
                Log.LogInfo(
                    $"[LoginView] Detected that a game may be running currently, so the log files will not be touched!");
                return;
            }

            Log.LogInfo($"[LoginView] Start zipping collected logs");

            _logUploadManager.AllLogFolderZipped.Listener.RegisterSingleUseMasterListener(OnLogsZipped);

            if (!_logUploadManager.StartZippingLogFolders()) // if no zip operation was started, trigger check to go check if logs need to be uploaded
            {
                OnLogsZipped(false);
            }
        }

        /// <summary>
        /// When no logs need uploading, old zips are deleted and the sequence ends. Otherwise the
        /// backend is asked for permission, and its answer arrives in HandleLogUploadResponse.
        /// </summary>
        private void OnLogsZipped(bool zippingSuccessful)
        {
            if (!zippingSuccessful)
            {
                Log.LogWarning(
                    $"[LoginView] Not all logs could be zipped successfully, trying to upload nevertheless");
            }

            Log.LogInfo($"[LoginView] Asking backend if collected logs can be uploaded");
            if (!_logUploadManager.CheckIfLogsNeedToBeUploaded())
            {
                // if there are no logs to upload, clean up all the old log folders
                Log.LogInfo($"[LoginView] No logs to upload, checking if there are old logs that need to be cleaned up");
                _logUploadManager.DeleteOldZips();
                return;
            }

            Log.LogInfo($"[LoginView] There are logs to upload, asking the backend if they can be uploaded");
            _logUploadManager.SendLogsReadyForUploadMessage();
        }

        /// <summary>
        /// Logs are sent only with the backend's permission. The outcome arrives in
        /// HandleAllLogsUploaded and HandleLogUploadFailed, which only write to the log and do not
        /// affect the login steps.
        /// </summary>
        private void HandleLogUploadResponse(bool isAllowedToUploadLogs)
        {
            if (!isAllowedToUploadLogs)
            {
                Log.LogInfo($"[LoginView] The Logs will not be uploaded, because the backend did not allow it");
            }
            else
            {
                Log.LogInfo($"[LoginView] Starting to upload logs to backend");
                _logUploadManager.SendLogsToBackend();
            }
        }

        private void HandleLogUploadFailed(string logFilePath)
        {
            Log.LogWarning($"[LoginView] Failed to upload log " + logFilePath);
        }

        private void HandleAllLogsUploaded(bool uploadSuccess)
        {
            Log.LogInfo($"[LoginView] The backend received all logs and the upload was " +
                        (uploadSuccess ? "successful" : "not successful"));
        }
    }
}
