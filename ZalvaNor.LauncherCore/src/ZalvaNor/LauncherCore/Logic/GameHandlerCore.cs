/*
 * Manages locally installed games. It reads each game's version file, decides whether an
 * installation is valid using cached integrity-check flag files, and launches, restores, stops and
 * forgets game processes. Starting runs as an asynchronous chain from StartGame to CheckFirewall
 * to OnFirewallCheckedForUsability to OnFirewallChecked, and the process is launched at the end of
 * that chain whatever the firewall outcome. Launched processes are tracked in _processByGame, one
 * per GameType; starting, restoring and crash handling change it inside _gameLock's
 * ExecuteWithWriteLock. Before every start or restore, KillAllRunningGames ends processes named
 * after the listed game types and empties that map.
 */
using ZalvaNor.Firewall.FirewallHelper;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Serialization;
using ZalvaNor.YggBifrost.Networking;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ZalvaNor.Util;

namespace ZalvaNor.LauncherCore.Logic
{
    public class GameHandlerCore
    {
        #region fields

        /// <summary>
        /// Marker searched for in the version file; the text between the first colon and the next
        /// colon (or line end) is taken as the version.
        /// </summary>
        private const string VERSION_FILE_KEY = "GameVersion:";

        private PathFinder _pathFinder;
        private SerializerManager _serializerManager;
        /// <summary>
        /// Used by IsInstallationValid to decide whether hashes exist for a version, to load them
        /// and to compare them with the files on disk.
        /// </summary>
        protected InstallationIntegrityChecker _IntegrityChecker = new InstallationIntegrityChecker();

        /// <summary>
        /// Last process launched per game; KillAllRunningGames empties it, so it only holds
        /// processes started since the last start or restore.
        /// </summary>
        private Dictionary<GameType, Process> _processByGame = new Dictionary<GameType, Process>();
        private SmartReadWriteLock _gameLock = new SmartReadWriteLock(System.Threading.LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Game types whose processes KillAllRunningGames looks up by enum member name, e.g.
        /// GameType.Phantom matches processes named "Phantom".
        /// </summary>
        private readonly List<GameType> _potentiallyRunningGames = new List<GameType>()
        {
            GameType.Launcher,
            GameType.Phantom,
            GameType.Ferryman,
            GameType.Dispatcher,
            GameType.IkuyoGame
        };

        #endregion

        #region properties

        /// <summary>
        /// Raised with the game type right after a process is started through StartGame;
        /// RestoreGame does not raise it.
        /// </summary>
        public RegistrableAction<GameType> GameStartedAction { get; } = new RegistrableAction<GameType>();

        #endregion

        public GameHandlerCore(PathFinder pathFinder, SerializerManager serializerManager)
        {
            _pathFinder = pathFinder;
            _serializerManager = serializerManager;
        }

        /// <summary>
        /// Returns INVALID_VERSION when the game directory or version file is missing or reading
        /// fails; otherwise returns the version from the last well-formed "GameVersion:" line.
        /// </summary>
        public SerializableVersion GetGameVersion(GameType game)
        {
            var pathToGame = _pathFinder.GetPathToGame(game);
            if (!Directory.Exists(pathToGame))
            {
                Log.LogInfo($"[GameHandlerCore] No directory {pathToGame} present on this PC, so I assume that {game} "
                    + "is not installed!");

                return SerializableVersion.INVALID_VERSION;
            }

            // Plain concatenation, so the separator between folder and file name must come from
            // one of the two values.
            var pathToVersionFile = pathToGame + _pathFinder.VersionFileName;
            if (!File.Exists(pathToVersionFile))
            {
                Log.LogWarning($"[GameHandlerCore] Could not find {pathToVersionFile}, so I assume that {game} "
                    + "is not installed!");
                return SerializableVersion.INVALID_VERSION;
            }

            var versionStream = new StreamReader(pathToVersionFile);
            var readVersion = SerializableVersion.INVALID_VERSION;
            try
            {
                // Every line is scanned; a later matching line overwrites an earlier result, and a
                // match without exactly three dot-separated parts leaves the previous value.
                while (!versionStream.EndOfStream)
                {
                    var entryLine = versionStream.ReadLine();
                    if (entryLine.Contains(VERSION_FILE_KEY))
                    {
                        // Example: "GameVersion: 1.2.3" splits at ':' to " 1.2.3", trims to
                        // "1.2.3" and splits into "1", "2", "3", giving version 1.2.3.
                        var versionNumbers = entryLine.Split(':')[1].Trim().Split('.');
                        if (versionNumbers.Length == 3)
                        {
                            // A part that is not a number or exceeds 65535 makes ushort.Parse
                            // throw, which the catch below turns into INVALID_VERSION.
                            readVersion = new SerializableVersion(ushort.Parse(versionNumbers[0]),
                                ushort.Parse(versionNumbers[1]),
                            ushort.Parse(versionNumbers[2]));
                        }
                    }
                }
                versionStream.Close();
            }
            catch (Exception ex)
            {
                Log.LogInfo($"[GameHandlerCore] There was a problem with determining the version of game {game}: {ex.Message}");
                return SerializableVersion.INVALID_VERSION;
            }

            return readVersion;
        }

        /// <summary>
        /// Checks in order of cost: an invalid version fails, and a version the checker cannot
        /// check passes. An existing success or failure flag file then answers directly. Only when
        /// neither flag exists are the file hashes compared, and the result is stored as a flag
        /// file for later calls.
        /// </summary>
        public bool IsInstallationValid(GameType game)
        {
            var gameVersion = GetGameVersion(game);
            if (!gameVersion.IsValid())
            {
                return false;
            }

            var gamePathRoot = _pathFinder.GetPathToGame(game);
            // Built before the try so the catch can still write the failure flag.
            var integrityCheckFailedFlagFile = Path.Combine(gamePathRoot, _pathFinder.IntegrityCheckFailedFlag);

            try
            {
                // Without integrity data for this version, the installation counts as valid as
                // long as a version was read.
                if (!_IntegrityChecker.CanIntegrityBeChecked(game, gameVersion))
                {
                    return true;
                }

                var integrityCheckSuccessFlagFile = Path.Combine(gamePathRoot, _pathFinder.IntegrityCheckSuccessFlag);

                // The success flag is checked first, so if both flag files exist the installation
                // counts as valid.
                if (File.Exists(integrityCheckSuccessFlagFile))
                {
                    return true;
                }
                else
                {
                    if (File.Exists(integrityCheckFailedFlagFile))
                    {
                        return false;
                    }
                }

                var integrityFilePath = Path.Combine(gamePathRoot, _pathFinder.IntegrityFileName);
                // Full hash check, reached only when neither flag file exists, e.g. right after a
                // fresh install.
                var hashDictionary = _IntegrityChecker.LoadHashes(_serializerManager, integrityFilePath);
                if (_IntegrityChecker.ValidateIntegrity(gamePathRoot, hashDictionary))
                {
                    WriteIntoIntegrityCheckFlag(integrityCheckSuccessFlagFile, "Integrity Check successful!");
                    return true;
                }
                else
                {
                    WriteIntoIntegrityCheckFlag(integrityCheckFailedFlagFile, "Integrity Check Failed!");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any failure during checking, including loading the hashes, is treated as a
                // failed check and recorded. Later calls then return false straight from the flag
                // file without rechecking.
                Log.LogError($"[GameHandlerCore] There was a problem with checking the integrity for {game}: {ex}");
                try
                {
                    WriteIntoIntegrityCheckFlag(integrityCheckFailedFlagFile, "Integrity Check Failed!");
                }
                catch (Exception ex2)
                {
                    Log.LogError($"[GameHandlerCore] And I could not write the integrity check failed flag: {ex2}");
                }
                return false;
            }
        }

        /// <summary>
        /// A StreamWriter on a path creates the file or overwrites its contents;
        /// IsInstallationValid only checks that the file exists, not what it contains.
        /// </summary>
        private void WriteIntoIntegrityCheckFlag(string pathToFlag, string flagContent)
        {
            var outputStream = new StreamWriter(pathToFlag);
            outputStream.WriteLine(flagContent);
            outputStream.Close();
        }

        /// <summary>
        /// Bundles StartGame's parameters so they can be carried through the asynchronous firewall
        /// callbacks; as a struct, each handler receives its own copy.
        /// </summary>
        struct StartGameArguments
        {
            public GameType GameToStart;
            public bool IsClient;
            public ushort SamsaraPort;
            public string GmIp;
            public ushort GmPort;
            public ushort ClientId;
            public bool StartWithTeleport;
            public string PathToExe;
        }

        /// <summary>
        /// Reports through callOnError only when the exe is missing. Otherwise the launch happens
        /// later from a firewall callback, so returning does not mean the game is running.
        /// </summary>
        public void StartGame(GameType gameToStart, bool isClient, ushort samsaraPort, string gmIp, ushort gmPort, ushort clientId, 
            bool startWithTeleport, Action<GameType, string> callOnError)
        {
            var pathToExe = _pathFinder.GetPathToGameExe(gameToStart);

            if (!File.Exists(pathToExe))
            {
                var errorString = "Could not find exe to start: expected " + pathToExe;
                callOnError.Invoke(gameToStart, errorString);
                return;
            }

            StartGameArguments arguments = new StartGameArguments()
            {
                GameToStart = gameToStart,
                IsClient = isClient,
                SamsaraPort = samsaraPort,
                GmIp = gmIp,
                GmPort = gmPort,
                ClientId = clientId,
                StartWithTeleport = startWithTeleport,
                PathToExe = pathToExe
            };

            Log.LogInfo($"[GameHandlerCore] Starting Firewall check before running the game");
            CheckFirewall(arguments);
        }

        private void CheckFirewall(StartGameArguments arguments)
        {
            var firewallHelper = new FirewallHelper(arguments.GameToStart, arguments.PathToExe, _pathFinder.PathToLauncherNetshRunner, false);
            // Registered before CheckIfFirewallIsReady so a result reported during that call still
            // reaches OnFirewallCheckedForUsability; the helper is captured so the next step can
            // reuse it.
            firewallHelper.FirewallUsableAction.Listener.RegisterSingleUseMasterListener((bool isFirewallUsable) =>
            {
                OnFirewallCheckedForUsability(arguments, isFirewallUsable, firewallHelper);
            });
            firewallHelper.CheckIfFirewallIsReady();
        }

        /// <summary>
        /// If the firewall is already usable, the game starts at once. Otherwise the user is asked
        /// through an OK/Cancel box: OK triggers the firewall update, while Cancel starts the game
        /// with readiness false.
        /// </summary>
        private void OnFirewallCheckedForUsability(StartGameArguments arguments, bool isFirewallReadyToUse, FirewallHelper firewallHelper)
        {
            Log.LogInfo($"[GameHandlerCore] OnFirewallCheckedForUsability called with usability {isFirewallReadyToUse}");

            if (isFirewallReadyToUse)
            {
                OnFirewallChecked(true, arguments);
                return;
            }
            var messageBoxResult = MessageBoxWrapper.ShowOkCancel("In order to use the software, it needs to be allowed access through the firewall. " +
                "Admin rights are requested once to add those rules for the Windows firewall. Press OK to continue or Cancel to abort.", "FIREWALL SETUP");
            if (messageBoxResult == MessageBoxWrapperResult.Ok)
            {
                // Registered before CheckFirewall so the finished result is not missed;
                // OnFirewallChecked then runs with whatever readiness the helper reports.
                firewallHelper.FirewallCheckFinishedAction.Listener.RegisterMasterListener((bool isFirewallReady) =>
                {
                    OnFirewallChecked(isFirewallReady, arguments);
                });
                firewallHelper.CheckFirewall();
            }
            else
            {
                Log.LogWarning("[GameHandlerCore] The user refused to update the firewall!");
                OnFirewallChecked(false, arguments);
            }
        }

        /// <summary>
        /// Final step of the start chain: a false readiness is only logged, and the game is
        /// launched under the write lock either way.
        /// </summary>
        private void OnFirewallChecked(bool isFirewallReady, StartGameArguments arguments)
        {
            if (!isFirewallReady)
            {
                Log.LogWarning("[GameHandler] OnFirewallChecked: The firewall could not be changed to our liking, the game will be started nevertheless");
            }

            Log.LogInfo($"[GameHandlerCore] OnFirewallChecked called with readiness: {isFirewallReady}");

            var gameToStart = arguments.GameToStart;
            _gameLock.ExecuteWithWriteLock(() =>
            {
                // Ends all listed game processes and clears _processByGame before launching.
                KillAllRunningGames();

                string startArguments;
                // GmPort is passed by ref on this handler's own copy of the struct, so any value
                // GetStartArguments writes back affects only this launch.
                startArguments = _pathFinder.GetStartArguments(gameToStart, arguments.SamsaraPort, arguments.GmIp, ref arguments.GmPort,
                    arguments.IsClient, arguments.ClientId, arguments.StartWithTeleport);
                Log.LogInfo("[GameHandlerCore] Starting game with arguments: " + startArguments);
                Process newGameProcess;
                // Replaces a tracked process for the same game. An exited one is just dropped; a
                // live one is killed with up to 30 s of waiting and dropped even if killing
                // failed, so the Add below does not meet a duplicate key.
                if (_processByGame.ContainsKey(gameToStart))
                {
                    var currentProcess = _processByGame[gameToStart];
                    if (currentProcess.HasExited)
                    {
                        _processByGame.Remove(gameToStart);
                    }
                    else
                    {
                        try
                        {
                            currentProcess.Kill();
                            currentProcess.WaitForExit(30000);
                        }
                        catch (Exception ex)
                        {
                            Log.LogError($"[GameHandlerCore] There was a problem when killing an old version of {gameToStart}: {ex}");
                        }
                        _processByGame.Remove(gameToStart);
                    }
                }

                // With UseShellExecute false the exe is started directly, with the game folder as
                // working directory, so relative paths used by the game resolve against its
                // install folder.
                newGameProcess = System.Diagnostics.Process.Start(new ProcessStartInfo(arguments.PathToExe, startArguments)
                {
                    CreateNoWindow = false,
                    UseShellExecute = false,
                    WorkingDirectory = _pathFinder.GetPathToGame(gameToStart)
                });

                _processByGame.Add(gameToStart, newGameProcess);
                // Listeners are notified only after the new process is tracked.
                GameStartedAction.BeginInvoke(gameToStart);
            });
        }

        /// <summary>
        /// Kills every process whose name matches a listed GameType, waiting up to 30 s for each
        /// and logging and skipping failures, then forgets all tracked processes. Example: two
        /// "Ferryman" processes are killed in turn, taking up to 60 s in total.
        /// </summary>
        public void KillAllRunningGames()
        {
            Log.LogInfo($"[GameHandlerCore] Before starting/restoring a new game, I try to clean up any old games that still linger on this pc.");
            foreach (var gameType in _potentiallyRunningGames)
            {
                var processName = gameType.ToString();
                Log.LogInfo("[GameHandlerCore] Looking for old versions of " + processName + " to kill");
                var existingGameProcesses = System.Diagnostics.Process.GetProcessesByName(processName);
                if (existingGameProcesses.Length > 0)
                {
                    Log.LogInfo($"[GameHandlerCore] Found {existingGameProcesses.Length} processes for {gameType}, " +
                        $"start killing them");
                    foreach (var process in existingGameProcesses)
                    {
                        try
                        {
                            process.Kill();
                            process.WaitForExit(30000);
                        }
                        catch (Exception ex)
                        {
                            Log.LogError($"[GameHandlerCore] There was a problem when killing an old version of {gameType}: {ex}");
                        }
                    }
                }
            }
            // Cleared even if some kills failed, so processes that survived are no longer tracked.
            _processByGame.Clear();
        }

        /// <summary>
        /// Unlike StartGame, runs synchronously with no firewall check and uses restore arguments
        /// that include userId. Returns false only when the exe is missing, after reporting it
        /// through callOnError.
        /// </summary>
        public bool RestoreGame(GameType gameToRestore, bool isClient, ushort samsaraPort, string gmIp, ushort gmPort, ulong userId, ushort clientId, bool useTeleportMode, Action<GameType, string> callOnError)
        {
            var pathToExe = _pathFinder.GetPathToGameExe(gameToRestore);

            if (!File.Exists(pathToExe))
            {
                var errorString = "Could not find exe to start: expected " + pathToExe;
                callOnError.Invoke(gameToRestore, errorString);
                return false;
            }

            _gameLock.ExecuteWithWriteLock(() =>
            {
                KillAllRunningGames();
                string restoreArguments;
                restoreArguments = _pathFinder.GetRestoreArguments(gameToRestore, samsaraPort, gmIp, gmPort, userId,
                    clientId, useTeleportMode, isClient);
                Log.LogInfo("[GameHandlerCore] Restoring the game with arguments: " + restoreArguments);
                var newGameProcess = Process.Start(new ProcessStartInfo(pathToExe, restoreArguments)
                {
                    CreateNoWindow = false,
                    UseShellExecute = false,
                    WorkingDirectory = _pathFinder.GetPathToGame(gameToRestore),
                });
                // KillAllRunningGames has just emptied the map, so this Add finds no existing key
                // for the game.
                _processByGame.Add(gameToRestore, newGameProcess);
            });
            return true;
        }

        /// <summary>
        /// Returns true with an empty message when the game is not tracked or was stopped. Returns
        /// false with the exception text when closing fails, in which case the entry stays tracked.
        /// </summary>
        public bool StopGame(GameType gameToStop, ushort stopTimeout, out string errorMessage)
        {
            errorMessage = "";
            if (!_processByGame.ContainsKey(gameToStop))
            {
                errorMessage = "";
                return true;
            }

            var gameProcess = _processByGame[gameToStop];
            Log.LogInfo($"[GameHandlerCore] Closing {gameToStop}");
            try
            {
                // Asks the game to close through its main window first and waits up to stopTimeout
                // milliseconds. If it is still running, it is killed together with its child
                // processes.
                gameProcess.CloseMainWindow();
                gameProcess.WaitForExit(stopTimeout);
                if (!gameProcess.HasExited)
                {
                    Log.LogInfo($"[GameHandlerCore] {gameToStop} did not stop on its own, so we kill it");
                    gameProcess.Kill(true);
                }
            }
            catch (Exception ex)
            {
                errorMessage = "An exception occurred when closing the game: " + ex.Message;
                return false;
            }

            _processByGame.Remove(gameToStop);
            return true;
        }

        /// <summary>
        /// Only forgets the tracked process for the crashed game; nothing is killed or restarted.
        /// </summary>
        public void HandleCrashedGame(GameType crashedGame)
        {
            _gameLock.ExecuteWithWriteLock(() =>
            {
                if (_processByGame.ContainsKey(crashedGame))
                {
                    _processByGame.Remove(crashedGame);
                }
            });
        }
    }
}
