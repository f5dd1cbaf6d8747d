/*
 * Holds the English texts shown to the user in dialogs and labels. Most are fixed static strings,
 * and many come as a message plus a matching _Caption string that a caller passes to a message box
 * together, as GmDownloadDetailsView does for the update question. The methods build texts from
 * runtime values such as counts, dates, computer names and license status codes.
 * GetLicenseGenerationProblemText maps each license generation error to one of the caption and
 * message pairs below. No member keeps state, and GetAutoStopText also reads the clock.
 */
using System;
using ZalvaNor.Belvora.License;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;
using LauncherApp;
using LauncherApp.Logic;

namespace LauncherApp.Utils
{
    /// <summary>
    /// Static class: the field strings are built once at type initialization, while the methods
    /// build a new string on every call.
    /// </summary>
    public static class UserMessages_eng
    {
        /// <summary>
        /// Public static fields rather than constants, so values that concatenate
        /// Environment.NewLine take the line break of the running platform when the type is
        /// initialized.
        /// </summary>
        public static string InvalidMailPasswordMessage = "Login failed: Invalid e-mail/password combination.";

        /// <summary>
        /// Builds three parts joined by Environment.NewLine: the count comparison, the hint on
        /// freeing a client slot, and the final confirmation. Both counts are inserted as given, so
        /// 3 and 4 read "less clients selected (3) than the number of players in the session (4)".
        /// The method does not compare the two values itself.
        /// </summary>
        public static string GetRestoreGameNotEnoughClientsQuestion(int selectedPcs, int playersInSession)
        {
            return $"You currently have less clients selected ({selectedPcs}) than" +
                   $" the number of players in the session ({playersInSession}) you are about to restore." +
                   Environment.NewLine +
                   $"You may consider assigning a new client before restoring the session " +
                   $"(click on the bin icon on the client with the red monitor to be able to assign a new client to the slot)." +
                   Environment.NewLine + "Are you sure you want to restore now?";
        }

        /// <summary>
        /// License state messages without placeholders; the two NoNetwork variants ask for an
        /// internet connection so the license can be refreshed.
        /// </summary>
        public static string LicenseNotValidYetMessage = "Your license is not yet valid.";
        public static string LicenseNoLongerValidNoNetworkMessage = "Your license is no longer valid. Please connect to the internet to update the license.";
        public static string LicenseProblemNoNetworkMessage = "License Error. Please connect to the internet to update the license.";
        public static string ConnectToTheInternet_Message = "Please connect this PC to the internet soon.";
        public static string ConnectToTheInternet_Caption = "Remember to connect to the internet";

        /// <summary>
        /// The pattern d MMM yyyy gives the day without a leading zero, the abbreviated month name
        /// of the current culture and a four-digit year, and it drops the time part.
        /// </summary>
        public static string RemainingValidityMessage(DateTime displayedValidity)
        {
            return $"Your license will only be valid until {displayedValidity:d MMM yyyy}. Please consider renewing your license as soon as possible!";
        }

        /// <summary>
        /// Each license generation problem has a caption that carries its error code and a body
        /// text. The four pairs below are the ones returned by GetLicenseGenerationProblemText.
        /// </summary>
        public static string LicenseProblem_LicenseeNotFound_Caption = "License Error 1337 occured";
        public static string LicenseProblem_LicenseeNotFound = "Some information are missing in the database. Please contact our Account Management Team: accounting@vendor.example";

        public static string LicenseProblem_ContractExpired_Caption = "License Error 1339 occured";
        public static string LicenseProblem_ContractExpired = "Your contract is no longer valid. Please contact the support.";
        
        public static string LicenseProblem_TooManyLaunchersActive_Caption = "License Error 1338 occured";
        public static string LicenseProblem_TooManyLaunchersActive = "You activated too many launchers. Please deactivate unused launchers.";

        public static string LicenseProblem_InternalBackendError_Caption = "License Error 4224 occured";
        public static string LicenseProblem_InternalBackendError = "Generating a new license failed. Please contact our Account Management Team: accounting@vendor.example";
        
        /// <summary>
        /// Session upload failure text asking for the DebugLogs; a second pair with a different
        /// code further down asks for the SessionLogs.
        /// </summary>
        public static string ProblemWithSessionUpload_LN_Caption = "System Error 4158 occured";
        public static string ProblemWithSessionUpload_LN = "Uploading your session data failed. " +
                                                                "Please contact our Account Management Team and add the DebugLogs to your e-mail. " +
                                                                "The logs are saved in the directory where you installed the ZalvaNor Launcher on your gamemaster PC. accounting@vendor.example";

        /// <summary>
        /// Returns a caption and message tuple for a license generation error, ready to pass to a
        /// dialog.
        /// </summary>
        public static (string caption, string message) GetLicenseGenerationProblemText(LicenseGenerationError error)
        {
            switch (error)
            {
                // NoError maps to two empty strings rather than to a text pair.
                case LicenseGenerationError.NoError:
                    return ("", "");
                case LicenseGenerationError.LicenseeNotFound:
                    return (LicenseProblem_LicenseeNotFound_Caption, LicenseProblem_LicenseeNotFound);
                case LicenseGenerationError.ContractExpired:
                    return (LicenseProblem_ContractExpired_Caption, LicenseProblem_ContractExpired);
                case LicenseGenerationError.TooManyLaunchersActive:
                    return (LicenseProblem_TooManyLaunchersActive_Caption, LicenseProblem_TooManyLaunchersActive);
                case LicenseGenerationError.InternalBackendError:
                    return (LicenseProblem_InternalBackendError_Caption, LicenseProblem_InternalBackendError);
                // Any value not listed, for example an integer cast to the enum, throws
                // ArgumentOutOfRangeException instead of returning a default text.
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        public static string GetLicenseInvalidText(LicenseManager.LicenseStatus status)
        {
            // The status is shown as its numeric value cast to byte, not as the enum name.
            return $"License Error {(byte)status}. Please contact the support";
        }

        /// <summary>
        /// The nullable date is inserted in the current culture's default date and time format; a
        /// null value inserts nothing at that spot.
        /// </summary>
        public static string GetLauncherCanUpdateText(DateTime? licenseValidUntil)
        {
            return "Your launcher is no longer up-to-date. Please update the software by following the instructions in the latest update notification, you have received via e-mail. You can temporarily use the current version but will be restricted to the launcher's offline mode and need to update before " +
					   $"{licenseValidUntil} to get an update license for your launcher.";
        }

		
        /// <summary>
        /// Worded for an OK/Cancel dialog: OK updates now, and Cancel postpones the update.
        /// </summary>
        public static string GetLauncherCanUpdateTextV2(DateTime? licenseValidUntil)
        {
            // The deadline shown is one day before licenseValidUntil. For null, the ?. chain
            // yields null and no date is inserted.
            return
                "Your launcher is no longer up-to-date. You can either update the master launcher now by pressing the button labeled \"OK\" or postpone the update by pressing \"Cancel\"." +
                Environment.NewLine + 
                "If you postpone the update you can temporarily use the current version, but will be restricted to the launcher's offline mode and need to update before " +
                $"{licenseValidUntil?.AddDays(-1)} to get an updated license for your launcher.";
        }

        /// <summary>
        /// Fixed text for the case without a valid license on this PC; unlike the texts above, it
        /// offers no option to postpone.
        /// </summary>
        public static string GetLauncherMustUpdateText()
        {
            return "Your launcher is no longer up-to-date and you do not have a valid license on this PC. The launcher needs to be updated.";
        }
        
        public static string GetLauncherUpdateHeader()
        {
            return "Launcher update required.";
        }

        /// <summary>
        /// Throws ArgumentNullException for a null client before building any text, because the
        /// message reads client.ComputerName. The game is inserted through its ToString result, and
        /// the seconds value as given.
        /// </summary>
        public static string GetInstallationTimeoutMessage(GameType game, Computer client, int secondsToWaitForInstallationUpdate)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));
            
            return $"The installation of {game} on {client.ComputerName} failed. " +
                   $"It did not progress for {secondsToWaitForInstallationUpdate} " +
                   "seconds.";
        }

        /// <summary>
        /// Expression-bodied properties: each access returns the same literal, unlike the settable
        /// static fields around them.
        /// </summary>
        public static string InstallationTimeoutMessage_Header => "Installation on client launcher failed!";
        public static string DownloadTimeoutMessage_Header => "Download to client launcher failed!";

        /// <summary>
        /// downloadFailedWaitTime is treated as milliseconds and divided by 1000 with integer
        /// division, so 30000 shows as 30 and 1500 as 1.
        /// </summary>
        public static string GetDownloadTimeOutErrorMessage(GameType currentlyDownloadedGame, string remoteComputerName, int downloadFailedWaitTime)
        {
            return $"The Download of " +
                   $"{currentlyDownloadedGame} to {remoteComputerName} " +
                   $"showed no progress for {downloadFailedWaitTime / 1000} seconds. " +
                   "The download failed!";
        }
        
        /// <summary>
        /// Differs from the _LN pair above only in its error code and in asking for the SessionLogs
        /// rather than the DebugLogs.
        /// </summary>
        public static string ProblemWithSessionUpload_Regular_Caption = "System Error 8978 occured";
        public static string ProblemWithSessionUpload_Regular = "Uploading your session data failed. " +
                                                                "Please contact our Account Management Team and add the SessionLogs to your e-mail. " +
                                                                "The logs are saved in the directory where you installed the ZalvaNor Launcher on your gamemaster PC. accounting@vendor.example";

        public static string LauncherDeactivatedSuccess = "The launcher has been deactivated and will close now. You can reactivate the launcher by starting the application again and logging in with your e-mail password combination.";
        public static string LauncherDeactivationQuestion = "Proceeding will deactivate this launcher. Are you sure you want to do this?";
        public static string LauncherDeactivationQuestion_Caption = "Deactivate launcher";
        /// <summary>
        /// Built once at type initialization; the Environment.NewLine separates the question from
        /// the note on where the clients are sent.
        /// </summary>
        public static string RestoreGameQuestion = "Do you want to restore this game session? " + Environment.NewLine +
                                                   " All clients will be transfered to the Lobby(HUXMANJI) / start position of the last played scene(HUXLEY I + II).";
        public static string RestoreGameQuestion_Caption = "RESTORE GAME SESSION";
        public static string RestoreGameNotEnoughClientsQuestion_Caption = "NOT ENOUGH CLIENTS CONNECTED";

        public static string StartWithTutorialsQuestion = "Do you really want to start the session with tutorials?";
        public static string StartWithTutorialsQuestion_Caption = "Start session with tutorials";

        public static string StartAsBelvoraSessionQuestion = "Do you really want to launch a HUXLEY I session incl. the BELVORA Game Analysis?";
        public static string StartAsBelvoraSessionQuestion_Caption = "Start with BELVORA Game Analysis";

        public static string LauncherDeactivatedFail = "The launcher has not been deactivated. Please contact the support.";

        public static string LauncherExceptionHeader = "Launcher Error";

        public static string NoGameDataFound = "Launcher Error 8648. Please contact the support.";

        public static string NoLanguageDataFound = "Launcher Error 8649. Please contact the support.";

        public static string ClientLauncherInstallerNotFound = "Unable to determine path to client launcher installer.";
        public static string ClientLauncherInstallerNotFound_Caption = $"Client launcher installer not found.";

        /// <summary>
        /// Shown when the running launcher is outdated; its caption holds a launcher error code in
        /// place of a title.
        /// </summary>
        public static string MasterLauncherOldVersionRestart = "A new version of the ZALVANOR Launcher is now available. Your launcher switched to the offline mode and disabled the connection to the backend. Please restart the launcher to get the latest update.";
        public static string MasterLauncherOldVersionRestart_Caption = $"Launcher Error 080312.";

        public static string LicenseSuddenlyInvalid = "The license for your ZALVANOR Launcher has expired. Please contact our Account Management Team to renew your license: accounting@vendor.example";
        public static string LicenseSuddenlyInvalid_Caption = $"Launcher Error 061188.";
        
        public static string StopSessionQuestion = "Do you really want to stop the session? If you stop the session now, you will not be able to restore it.";
        public static string StopSessionQuestion_Caption = "Stop session";

        public static string ClearAllPlayersQuestion = "Do you really want to delete all players and reset the team name?";
        public static string ClearAllPlayersQuestion_Caption = "Delete all players";

        public static string Hux1WrongClientAssignment = "Too many clients on a single play area. For Huxley I only up to two clients per play area are allowed.";
        public static string Hux1WrongClientAssignment_Caption = "Too many clients";

        /// <summary>
        /// GmDownloadDetailsView uses this as the OK/Cancel confirmation before it starts
        /// installing the master launcher.
        /// </summary>
        public static string UpdateLauncherManuallyQuestion = $"Updating the master launcher may take some minutes.{Environment.NewLine}" +
                                                              "Please press \"OK\" to proceed.";
        public static string UpdateLauncherManuallyQuestion_Caption = "Update master launcher";

        /// <summary>
        /// The text tells the user that restarting while online triggers the pending session
        /// upload.
        /// </summary>
        public static string UploadSessionsBeforeDeactivation = "Currently there are sessions that have not been uploaded to the backend. Please try again after they have been uploaded (to trigger a session upload, you can restart your launcher " +
                                                                "while it is connected to the internet)!";
        public static string UploadSessionsBeforeDeactivation_Caption = "Session upload needed";

        /// <summary>
        /// The deadline is computed on each call as local time nine minutes after the call and
        /// formatted in the current culture, so building the text later gives a later time.
        /// </summary>
        public static string GetAutoStopText()
        {
	        return "The current session seems to be quite long. If you want to continue the session, please click 'yes' before " +
	               $"{DateTime.Now.AddMinutes(9)} local time.";
        }
		
        /// <summary>
        /// Caption paired with the GetAutoStopText question.
        /// </summary>
        public static string AutoStop_Caption => "CONTINUE SESSION?";

        public static string MasterLauncherDownloadFailed = "Unable to download the new master launcher version. Please restart the master launcher to try again.";
        public static string MasterLauncherDownloadFailed_Caption = "Downloading the master launcher failed";

        public static string RemainingValidityMessage_Caption = "License will expire soon";
    }
}
