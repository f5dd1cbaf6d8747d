/*
 * Builds the file-system paths, registry locations, download URLs and game command lines the
 * launcher uses, nearly all derived from the shared LocalPath base. Path properties recompute on
 * every access, so a later change to LocalPath moves every path built from it. A comma-separated
 * list of session file names is kept in one registry value under the 64-bit local-machine hive:
 * AddSessionToRegistry appends to it, RemoveSessionFromRegistry filters it,
 * GetSessionsFromRegistry reads it and ClearSessionsInRegistry empties it. Launcher install
 * folders are read from the current-user hive. Some path getters create missing log directories as
 * a side effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.User;
using ZalvaNor.Util;
using Microsoft.Win32;

namespace ZalvaNor.YggBifrost.Networking
{
    public class PathFinder
    {
        /// <summary>
        /// Resolved once, when the instance is created, against the process's current working
        /// directory, and it ends in a separator. The constructor may replace it.
        /// </summary>
        public string LocalPath = Path.GetFullPath("./");
        public   string SessionFileEnding = ".session";
        public   string SessionFileTempSuffix = "_UpdateTemp";
        public   string RegistryKeyForSessions = "Software\\ZalvaNor\\Sessions";
        public   string RegistryValueNameForSessions = "SessionsToUpload";
        public   string RegistryKeyForMasterLauncherPath = @"Software\Microsoft\Windows\CurrentVersion\App Paths\ZalvaNorLauncher";
        public   string RegistryKeyForClientLauncherPath = @"Software\Microsoft\Windows\CurrentVersion\App Paths\ZalvaNorClientLauncher";
        public    string RegistryValueForMasterLauncherLocalPath = "InstallDir";
        public    string RegistryValueForClientLauncherLocalPath = "InstallDirCL";
        
        private string _installerSubDirectory = "ClientLauncherInstaller/";

        /// <summary>
        /// The -1 is always replaced by the constructor. The value is the port put into every
        /// download URL built here.
        /// </summary>
        protected int _PortForMasterLauncherDownloadServer = -1;
        
        // CONSTRUCTOR -------------------------------------------------------
        public PathFinder(int portForMasterLauncherDownloadServer = 33533, string localPath = "")
        {
            // A null or empty argument keeps the working-directory default. Otherwise a separator
            // is appended when missing, so that concatenations such as LocalPath + "Plotting/"
            // give a subfolder: "D:/ZN" becomes "D:/ZN/" and PathToPlottingData becomes
            // "D:/ZN/Plotting/".
            if (!string.IsNullOrEmpty(localPath))
            {
                LocalPath = localPath;
                if(!LocalPath.EndsWith("/") && !LocalPath.EndsWith("\\"))
                    LocalPath += "/";
            }

            _PortForMasterLauncherDownloadServer = portForMasterLauncherDownloadServer;
        }

        // PATHS -------------------------------------------------------------
        public string PathToPlottingData => LocalPath+"Plotting/";
        public string ManualPath => LocalPath+"PDFs/ZalvaNor_Launcher_Manual.pdf";
        public string OfflineDataPath => LocalPath+"OfflineData/";
        public string GameDataFilePath => OfflineDataPath + "GameData.dat";
        /// <summary>
        /// Only a bare file name; ClientHostNameFilePath joins it to LocalPath.
        /// </summary>
        public string ClientHostFileName => "GM_Host_Names.txt";
        public string ClientHostNameFilePath => LocalPath+ClientHostFileName;
        public string PcNameFilePath => LocalPath+"MyName.txt";
        public string ConsoleOutputPath => LocalPath+"ConsoleOut.txt";
        public string LicensePath => LocalPath+ "ZalvaNor_License.lcs";
        
        public string SessionDirectory => LocalPath+"Sessions/";
        public string SessionArchive => SessionDirectory + "Archive/";
        /// <summary>
        /// The tag file lives inside SessionDirectory, next to the session files themselves.
        /// </summary>
        public string SessionSaveActiveTag => SessionDirectory + "SessionIsSaving.tag";

        // Downloads & Updates

        public string DownloadVersionFileName => "DownloadingVersion.info";
        public string HashtableFileName => "HashTable.dat";
        public string DownloadTargetDirectory => LocalPath + "Downloads/";
        public string SettingsDirectory => LocalPath + "Settings/";

        public char SessionNameDelimiter => '_';
        public  string VersionFileName => "Version.txt";
        public  string UpdaterExeName => "Updater.exe";
        /// <summary>
        /// The old and V2 play-area files sit side by side in LocalPath under different names.
        /// </summary>
        public  string OldPlayAreaFilePath => LocalPath + "PlayAreas.dat";
        public  string PlayAreaFilePath => LocalPath + "PlayAreas_V2.dat";
        public  string PathToLocationNameFile => LocalPath + "LocationName.dat";
        public  string PathToLauncherNetshRunner => LocalPath + "ZALVANOR_FirewallCleaner.exe";

        public string IntegrityCheckSuccessFlag => "IntegrityCheckSuccessful.flg";
        public string IntegrityCheckFailedFlag => "IntegrityCheckFailed.flg";

        public string LocalDownloadDirectoryPrefix =>
            Path.GetFullPath(LocalPath + "ZippedGames/");

        /// <summary>
        /// The prefix already ends in a separator from GetFullPath, so this yields a doubled
        /// separator, which Windows path handling tolerates. The "ZalvaNor/Downloads/" part matches
        /// the path used in the download URLs.
        /// </summary>
        public string LocalDownloadDirectory =>
            LocalDownloadDirectoryPrefix + "/ZalvaNor/Downloads/";

        /// <summary>
        /// The same "ClientLauncherInstaller/" segment is inserted into the URL built by
        /// GetUrlForClientLauncherInitialInstaller, so the local folder under Downloads mirrors the
        /// URL path.
        /// </summary>
        public string ClientLauncherInstallerPath => LocalDownloadDirectory+_installerSubDirectory;

        /// <summary>
        /// Private; reached only through GetUriToNeedsUpdateOverlay, which makes it absolute.
        /// </summary>
        private string NeedsUpdatePath
        {
            get
            {
                return LocalPath + "Data/Images/UpdateSymbol.png";
            }
        }

        private string NotOwnedPath
        {
            get
            {
                return LocalPath + "Data/Images/BuySymbol.png";
            }
        }


        /// <summary>
        /// GetFullPath turns a relative LocalPath into an absolute one, so these two values do not
        /// depend on how LocalPath was written.
        /// </summary>
        public string UnzippedMasterLauncherDirectory => Path.GetFullPath(LocalPath+"Software/MasterLauncher/");
        public string UnzippedClientLauncherDirectory => Path.GetFullPath(LocalPath+"Software/ClientLauncher/");

        public string IntegrityFileName => "IntegrityCheckData.dat";



        public string GetImagePath(GameType game)
        {
            switch (game)
            {
                case GameType.Huxley1:
                    return LocalPath+"Images/HUXLEY_VR_hux1_512x512.jpg";
                case GameType.Huxley2:
                    return LocalPath + "Images/HUXLEY_VR_hux2_512x512.jpg";
                case GameType.HuxleyTutorial:
                    return null;
                case GameType.Huxmanji:
                    return LocalPath + "Images/HUXLEY_VR_huxmanji_512x512.jpg";
                case GameType.Unknown:
                    return null;
                default:
                    // Unlisted enum values throw, so a new GameType must be added here. The
                    // tutorial and Unknown have no image and return null.
                    throw new ArgumentOutOfRangeException(nameof(game), game, null);
            }
        }

        public string GetUriToNeedsUpdateOverlay()
        {
            string path = Path.GetFullPath(NeedsUpdatePath);
            return "file://"+path;
        }

        public string GetUriToNotOwnedOverlay()
        {
            string path = Path.GetFullPath(NotOwnedPath);
            return "file://"+path;
        }

        
        // GAME TYPE SPECIFIC

        public string GetPathToGame(GameType game)
        {
            // The enum name is used as the folder, for example LocalPath + "Data/Games/Huxley1/".
            // Renaming an enum member moves its install path.
            return Path.GetFullPath(LocalPath+"Data/Games/"+game+"/");
        }

        
        // GET/SET REGISTRY VALUES
        
        /// <summary>
        /// Get the filename of each session in SessionsToUpload registry key. Empty if none exist.
        /// </summary>
        /// <returns>Session file names</returns>
        public string GetSessionsFromRegistry()
        {
            string sessionsToUpload = "";
            // The 64-bit registry view is forced, so the same key is read whatever the bitness of
            // the process.
            using (RegistryKey hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm64.OpenSubKey(RegistryKeyForSessions))
            {
                // A missing key or a missing value gives the empty string, not null.
                if (key == null)
                    return sessionsToUpload;

                object value = key.GetValue(RegistryValueNameForSessions);
                if (value == null)
                    return sessionsToUpload;

                // The value comes back as one raw comma-separated string, such as
                // "a.session,b.session", and callers must split it. A stored value that is not a
                // string makes this cast throw.
                sessionsToUpload = (string) value;
            }

            return sessionsToUpload;
        }

        public void ClearSessionsInRegistry()
        {
            // Opened writable, but not created: if the key does not exist there is nothing to
            // clear.
            using (RegistryKey hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm64.OpenSubKey(RegistryKeyForSessions, true))
            {
                if (key == null)
                    return;

                // The value is emptied rather than deleted, so GetSessionsFromRegistry then
                // returns "" through the cast path.
                key.SetValue(RegistryValueNameForSessions, "");
            }
        }
        
        /// <summary>
        /// Adds a session file to the SessionsToUpload registry value.
        /// </summary>
        /// <param name="sessionFileName"> Name and extension of the file.</param>
        /// <returns>True if the session was added.</returns>
        public bool AddSessionToRegistry(string sessionFileName)
        {
            // Names without the ".session" ending are refused before the registry is touched. The
            // check is case-sensitive.
            if (!sessionFileName.EndsWith(SessionFileEnding))
                return false;

            // CreateSubKey makes the key on first use. Registry exceptions are not caught here and
            // reach the caller.
            using (RegistryKey hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm64.CreateSubKey(RegistryKeyForSessions, true))
            {
                if (key == null)
                    return false;

                string sessionsToUpload = "";

                if (key.GetValue(RegistryValueNameForSessions) is string sessionsToUploadValue)
                    sessionsToUpload = sessionsToUploadValue;

                // Appending then trimming commas handles an empty list: "" becomes ",a.session"
                // and then "a.session", while "a.session" becomes "a.session,b.session". Existing
                // entries are not checked, so the same name can be stored twice.
                sessionsToUpload += "," + sessionFileName;
                sessionsToUpload = sessionsToUpload.Trim(',');

                key.SetValue(RegistryValueNameForSessions, sessionsToUpload);

                return true;
            }
        }

        public bool RemoveSessionFromRegistry(string sessionFileToRemove)
        {
            // Uses the same ending check as AddSessionToRegistry.
            if (!sessionFileToRemove.EndsWith(SessionFileEnding))
                return false;

            // Like AddSessionToRegistry, this creates the key when it is missing.
            using (RegistryKey hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm64.CreateSubKey(RegistryKeyForSessions, true))
            {
                if (key == null)
                    return false;

                string sessionsToUpload = "";

                if (key.GetValue(RegistryValueNameForSessions) is string sessionsToUploadValue)
                    sessionsToUpload = sessionsToUploadValue;

                string newSessionsList = "";

                string[] sessions = sessionsToUpload.Split(',');
                
                foreach (string s in sessions)
                {
                    // Every entry equal to the name is dropped, duplicates included. For example,
                    // "a.session,b.session,a.session" minus a.session gives "b.session," and then
                    // "b.session". An empty stored value splits into one empty entry, which
                    // becomes "," and trims to "".
                    if(s != sessionFileToRemove)
                        newSessionsList += s+",";
                }


                newSessionsList = newSessionsList.Trim(',');

                key.SetValue(RegistryValueNameForSessions, newSessionsList);
            }

            // True is returned even when the name was not in the list.
            return true;
        }

        public string ReadMasterLauncherLocalDirectoryFromRegistry()
        {
            string localPath = "";


            try
            {
                // Reads from the current-user hive, unlike the session list, which lives in the
                // local-machine hive.
                using (RegistryKey hkcu64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                using (RegistryKey key = hkcu64.OpenSubKey(RegistryKeyForMasterLauncherPath))
                {
               
                    // These early returns skip the separator step below, so a missing key or value
                    // gives "". An exception falls through and gives "/".
                    if (key == null)
                        return localPath;

                    object value = key.GetValue(RegistryValueForMasterLauncherLocalPath);
                    if (value == null)
                        return localPath;

                    localPath = (string) value;
                }
            }
            catch (Exception e)
            {
                
                Log.LogError("There was an exception when trying to read the local directory from the registry: "+e);
            }
            
            // Ensure path ends on sub directory 
            if (!localPath.EndsWith("/") && !localPath.EndsWith("\\"))
                localPath += "/";

            return localPath;

        }
        
        /// <summary>
        /// Mirrors ReadMasterLauncherLocalDirectoryFromRegistry, with the client launcher key and
        /// value name. The return values for a missing key or an exception are the same as there.
        /// </summary>
        public string ReadClientLauncherLocalDirectoryFromRegistry()
        {
            string localPath = "";

            try
            {

                using (RegistryKey hkcu64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                using (RegistryKey key = hkcu64.OpenSubKey(RegistryKeyForClientLauncherPath))
                {
               
                    if (key == null)
                        return localPath;

                    object value = key.GetValue(RegistryValueForClientLauncherLocalPath);
                    if (value == null)
                        return localPath;

                    localPath = (string) value;
                }
            }
            catch (Exception e)
            {
                Log.LogError("There was an exception when trying to read the local directory from the registry: "+e);
            }

            // Ensure path ends on sub directory 
            if (!localPath.EndsWith("/") && !localPath.EndsWith("\\"))
                localPath += "/";

            return localPath;

        }
        
        // Get/Set game specific paths

        public string GetDownloadTargetDirectoryFor(GameType game)
        {
            // The enum name becomes the folder, so Huxley1 gives LocalPath + "Downloads/Huxley1/".
            return string.Format("{0}{1}/", DownloadTargetDirectory, game);
        }

        public string GetDownloadFileName(GameType game)
        {
            return string.Format("{0}.zip", game);
        }
        
        public virtual string GetDownloadUrl(GameType game, string masterClientConnectionString)
        {
            return string.Format("http://{0}:{1}/ZalvaNor/Downloads/{2}", masterClientConnectionString,
                                 _PortForMasterLauncherDownloadServer, GetDownloadFileName(game));
        }
        
        // Client Launcher
        
        public string GetPathToClientLauncherInstaller()
        {
            string installerPath = null;
            // Returns null both when the folder is missing and when it holds no file ending in
            // ".exe", which is matched case-sensitively.
            if (!Directory.Exists(ClientLauncherInstallerPath))
            {
                Log.LogError("[PathManager] Could not find path to CL installer exe!");
                return null;
            }

            foreach (string file in Directory.GetFiles(ClientLauncherInstallerPath))
            {
                if (file.EndsWith(".exe"))
                {
                    // When several executables exist, the first one returned by Directory.GetFiles
                    // is kept and each later one is only logged. That order is not guaranteed by
                    // the file system.
                    if (!string.IsNullOrWhiteSpace(installerPath))
                    {
                        Log.LogError($"[PathManager] Found multiple potential installer exes in {ClientLauncherInstallerPath}: {installerPath} and {file}");
                        continue;
                    }

                    installerPath = file;
                }
            }

            return installerPath;
        }
        
        public string GetUrlForClientLauncherInitialInstaller(string masterClientIp)
        {
            string initialInstallerPath = GetPathToClientLauncherInstaller();
            if (string.IsNullOrWhiteSpace(initialInstallerPath))
            {
                // Callers get this fixed text instead of a URL or null, so they must compare
                // against it before using the result as a link.
                return "UNABLE TO FIND INSTALLER.";
            }

            string fileName = Utils.ParseFileName(initialInstallerPath);
            
            return $"http://{masterClientIp}:{_PortForMasterLauncherDownloadServer}/ZalvaNor/Downloads/{_installerSubDirectory}{fileName}";
        }
        
        public string GetPathToGameExe(GameType gameToStart)
        {
            // For example, Huxmanji gives LocalPath + "Data/Games/Huxmanji/Huxmanji.exe" in
            // absolute form.
            return Path.GetFullPath(GetPathToGame(gameToStart) + GetExeName(gameToStart));
        }

        public string GetExeName(GameType game)
        {
            return $"{game}.exe";
        }
        
        public string GetStartArguments(GameType game, ushort samsaraPort, 
            string gmIp, in ushort gmPort, 
            bool isClient, ushort clientId, bool startWithTeleport)
        {

            // Each call creates the dated log folder and picks a new timestamped file, so the path
            // belongs to this launch only.
            string logPath = GetLogFilePathAsSingleToken(game);
            string arguments;
            if(isClient)
                arguments = $"-l 127.0.0.1:{samsaraPort} -c {gmIp}:{gmPort} -logFile {logPath} -id {clientId}";
            else
                arguments = $"-l 127.0.0.1:{samsaraPort} -s 11001 -logFile {logPath} -id {clientId}";

            if (startWithTeleport)
                arguments += " -t";

            return  arguments;
        }
        
        /// <summary>
        /// Same layout as GetStartArguments plus "-r userId". Note the parameter order differs: the
        /// teleport flag and isClient come last here.
        /// </summary>
        public string GetRestoreArguments(GameType game, ushort samsaraPort, 
            string gmIp, ushort gmPort,
            ulong userId,
            ushort clientId,bool useTeleportMode, bool isClient)
        {
            string logPath = GetLogFilePathAsSingleToken(game);

            string restoreArguments;
            if (isClient)
                restoreArguments = $"-l 127.0.0.1:{samsaraPort} -c {gmIp}:{gmPort} -r {userId} -logFile {logPath} -id {clientId}";
            else
                restoreArguments = $"-l 127.0.0.1:{samsaraPort} -s 11001 -r {userId} -logFile {logPath} -id {clientId}";
            
            if (useTeleportMode)
                restoreArguments += " -t";

            return restoreArguments;
        }

        
        // LOGS and OUTPUT-MANAGMENT
        public string GetLogFilePathForLauncher()
        {
            // A relative LOG_DIRECTORY resolves against the working directory, not against
            // LocalPath. The directory is created if missing.
            string launcherPath =  Path.GetFullPath(LogToFile.LOG_DIRECTORY);
            if (!launcherPath.EndsWith("/") && !launcherPath.EndsWith("\\"))
                launcherPath += "/";
            
            if (!Directory.Exists(launcherPath))
                Directory.CreateDirectory(launcherPath);

            return launcherPath;
        }

        
        public string GetLogFilePathForGame(GameType game)
        {
            // Game logs go under the user's Documents folder, in ZalvaNor/<game>/DebugLogs/,
            // rather than under LocalPath.
            string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!documentsPath.EndsWith("/") && !documentsPath.EndsWith("\\"))
                documentsPath += "/";

            string gameLogDirectory = $"{documentsPath}ZalvaNor/{game}/DebugLogs/";

            if (!Directory.Exists(gameLogDirectory))
                Directory.CreateDirectory(gameLogDirectory);

            return gameLogDirectory;
        }

        private string GetLogFilePathAsSingleToken(GameType game)
        {
            string gamePath = GetLogFilePathForGame(game);

            // One UTC reading feeds both the day folder and the file name, so they agree even when
            // a call falls across midnight. Two calls for the same game within one second get the
            // same file.
            DateTime now = DateTime.UtcNow;
            
            string directory = now.ToString("yyyy-MM-dd");
            string path = gamePath + directory+"/";
            
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            
            string file = now.ToString("yyyy-MM-dd_HH.mm.ss")+".txt";
            
            string completeFilePath  = Path.GetFullPath(path) + file;

            // The quotes keep the path as one command-line token, because a Documents folder can
            // contain spaces. Example: "C:\Users\A
            // B\Documents\ZalvaNor\Huxley\DebugLogs\2024-05-01\2024-05-01_13.07.09.txt" stays one
            // argument after -logFile.
            return '\"'+completeFilePath+'\"';
        }
        
       
        
        // SETTINGS
        
        public string GetPathToSettingsFile()
        {
            return SettingsDirectory + "GameSettings.ini";
        }
        
        
        // BELVORA

        public (string,string) GetTargetDirectoryAndFileNameForBelvoraPDF(DateTime sessionStartTime, 
            PlayerInSession player)
        {
            // Characters invalid in file names are replaced, so user 42 named "Ann/Lee" becomes
            // "42_Ann_Lee".
            string playerNames = $"{player.User.UserID}_{player.User.UserName}";
            foreach (char forbiddenCharacter in Path.GetInvalidFileNameChars())
                playerNames = playerNames.Replace(forbiddenCharacter, '_');
            
            
            // The start time is formatted in whatever DateTimeKind it carries; it is not
            // converted. The result looks like yyyy-MM-dd_HH-mm_player42_Ann_Lee.pdf.
            string fileName = sessionStartTime.ToString("yyyy-MM-dd") + 
                              "_"+ sessionStartTime.ToString("HH-mm") +
                              "_player" + playerNames+".pdf";

            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            
            // When the Desktop folder is missing or not writable, PDFs fall back to the working
            // directory.
            if (!Directory.Exists(desktopPath))
            {
                Log.LogWarning("[PathFinder] The special folder desktop directory does not exists! " +
                               "-> Generate PDFs in local directory");
                desktopPath = "./";
            }

            if (!Utils.HasFolderPermission(desktopPath))
            {
                Log.LogWarning("[PathFinder] The program has no rights to write to special folder desktop directory! " +
                               "-> Generate PDFs in local directory");
                desktopPath = "./";
            }

            if (!desktopPath.EndsWith("/") || !desktopPath.EndsWith("\\"))
                desktopPath += "/";
            
            // There is one folder per session start minute, so sessions starting in the same
            // minute share a folder. The directory is returned but not created; the file name is
            // returned separately.
            string directory = "ZALVANOR_BELVORA/" + 
                               sessionStartTime.ToString("yyyy-MM-dd") + 
                              "_"+ sessionStartTime.ToString("HH-mm") +"/";
            
            return (Path.GetFullPath(desktopPath + directory),fileName);
        }

        public List<string> GetCollectedLogDirectories()
        {
            // Only these games are scanned. HuxleyTutorial and Unknown are left out.
            List<GameType> activeClientGameTypes = new List<GameType>
            {
                GameType.Huxley1,
                GameType.Huxley2,
                GameType.Huxmanji
            };

            List<string> logDirs = new List<string>();
            foreach (GameType game in activeClientGameTypes)
            {
                // Each game's CollectedLogs folder sits inside its install folder from
                // GetPathToGame.
                string logDir = GetPathToGame(game) + "CollectedLogs/";

                // Only folders that exist are listed, so the result can be empty but never null.
                if(Directory.Exists(logDir))
                    logDirs.Add(logDir);
            }

            return logDirs;
        }
    }
    
}
