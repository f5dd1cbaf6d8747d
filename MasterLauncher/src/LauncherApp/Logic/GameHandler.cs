/*
 * Keeps the list of per-game version information, fetched from a backend connection or read back
 * from an offline file, and uses it to rate the status of each installed game.
 * RequestGameInformation fills GameData and the per-game index _loadedDataByGame, writes backend
 * data to disk, then hands the data to the caller; the offline path reads that same file back.
 * GetGameStatus, GetRelativeVersionState and GetVersionValidity read that index, so they depend on
 * a completed load. GameData sits behind a recursive read-write lock, and each new list raises
 * GameDataLoadedAction.
 */
using ZalvaNor.Belvora.Session;
using ZalvaNor.Serialization;
using ZalvaNor.LauncherCore.Logic;
using static ZalvaNor.LauncherCore.Logic.Game;
using ZalvaNor.LauncherCore.Util;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;

namespace LauncherApp.Logic
{
    public class GameHandler : GameHandlerCore
    {
        private const string _versionFileKey = "GameVersion:";

        private PathFinder _pathFinder;

        private LicenseHandler _licenseHandler;

        /// <summary>
        /// Fetched once here and passed in the same order both to the list serializer in
        /// SaveGameInformation and to the reader in LoadGameInformationFromFile, so writing and
        /// reading the offline file use the same set.
        /// </summary>
        private Serializer<ushort> _ushortSerializer;
        private Serializer<SerializableVersion> _versionSerializer;
        private Serializer<DateTime> _dateTimeSerializer;
        private Serializer<Dictionary<SerializableVersion, List<Language>>> _languagesByVersionSerializer;
        private Serializer<bool> _boolSerializer; 

        public bool HasGameData
        {
            get
            {
                // True once a load stored at least one entry. An empty backend reply is never
                // stored, because that path loads the file instead.
                return _gameDataLock.ExecuteWithReadLock(() =>
                {
                    return GameData.Count != 0;
                });
            }
        }
        private List<VersionInformation> _gameDataInternal = new List<VersionInformation>();
        public List<VersionInformation> GameData
        {
            get
            {
                return _gameDataLock.ExecuteWithReadLock(() =>
                {
                    // Returns a copy, so callers can iterate or change the list without holding
                    // the lock and without seeing a later replacement.
                    return new List<VersionInformation>(_gameDataInternal);
                });
            }
            private set
            {
                _gameDataLock.ExecuteWithWriteLock(() =>
                {
                    _gameDataInternal = value;
                });
                // Raised only after the write lock is released, so a listener that reads GameData
                // gets the new list.
                GameDataLoadedAction.BeginInvoke();
            }
        }
        public bool HasAnyGameBeenStarted { get; private set; }

        public RegistrableAction GameDataLoadedAction { get; } = new RegistrableAction();

        private Dictionary<GameType, Process> _processByGame = new Dictionary<GameType, Process>();

        /// <summary>
        /// Recursion is allowed because HasGameData reads GameData, which takes the read lock again
        /// while it is already held.
        /// </summary>
        private SmartReadWriteLock _gameDataLock = new SmartReadWriteLock(System.Threading.LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Index from game to its version data, cleared and refilled by each load. Add throws
        /// ArgumentException if one load holds two entries for the same game.
        /// </summary>
        private Dictionary<GameType, VersionInformation> _loadedDataByGame = new Dictionary<GameType, VersionInformation>();


        public GameHandler(PathFinder pathFinder, LicenseHandler licenseHandler, SerializerManager serializerManager) : base(pathFinder, serializerManager)
        {
            _pathFinder = pathFinder;
            _licenseHandler = licenseHandler;

            _ushortSerializer = serializerManager.GetSerializer<ushort>();
            _versionSerializer = serializerManager.GetSerializer<SerializableVersion>();
            _dateTimeSerializer = serializerManager.GetSerializer<DateTime>();
            _languagesByVersionSerializer = serializerManager.GetSerializer<Dictionary<SerializableVersion, List<Language>>>();
            _boolSerializer = serializerManager.GetSerializer<bool>();
        }

        /// <summary>
        /// Without an initialized backend connection, the offline file is loaded at once and
        /// callOnDataReceived runs on the calling thread. Otherwise it runs from the backend's
        /// reply callback. In both cases the callback receives a fresh copy of GameData.
        /// </summary>
        public void RequestGameInformation(BackendConnectionManager backendConnectionManager, byte[] backendToken, Action<List<VersionInformation>> callOnDataReceived)
        {
            if (backendConnectionManager is null || !backendConnectionManager.IsInitialized)
            {
                Log.LogInfo("[GameHandler] There currently is no connection to the backend! Loading offline data.");
                // LoadGameInformationFromFile opens with FileMode.Open, which throws if no offline
                // file has been saved yet, and that exception reaches the caller.
                GameData = LoadGameInformationFromFile();
                callOnDataReceived(GameData);
                return;
            }

            Log.LogInfo("[GameHandler] Requesting the game data from the backend.");
            backendConnectionManager.RequestGameVersionData(backendToken, versionInformation =>
            {
                // An empty reply is treated as a backend error. Nothing is saved, so the last
                // stored offline file stays as it was.
                if (versionInformation.Count == 0)
                {
                    Log.LogWarning("[GameHandler] We received no game data. This is probably due to an error in the backend! Loading the offline data instead.");
                    GameData = LoadGameInformationFromFile();
                    callOnDataReceived(GameData);
                    return;
                }

                Log.LogInfo("[GameHandler] Game data received from backend, saving the response.");
                _loadedDataByGame.Clear();
                foreach (VersionInformation gameInfo in versionInformation)
                {
                    _loadedDataByGame.Add(gameInfo.Game, gameInfo);
                }
                // Stored before saving, because SaveGameInformation serializes GameData rather
                // than this reply.
                GameData = versionInformation;
                SaveGameInformation();
                callOnDataReceived(GameData);
            });
        }

        /// <summary>
        /// FileMode.Create replaces any earlier file as a whole, so the file holds only the latest
        /// saved reply.
        /// </summary>
        private void SaveGameInformation()
        {
            if(!Directory.Exists(_pathFinder.OfflineDataPath))
            {
                Directory.CreateDirectory(_pathFinder.OfflineDataPath);
            }

            Log.LogInfo("[GameHandler] Writing the new game data to disc for offline-use.");
            byte[] data = VersionInformation.SerializeVersionInformationList(GameData, _ushortSerializer, _versionSerializer, _dateTimeSerializer, _languagesByVersionSerializer, _boolSerializer);
            using (FileStream fs = new FileStream(_pathFinder.GameDataFilePath, FileMode.Create, FileAccess.Write))
            {
                fs.Write(data, 0, data.Length);
                fs.Close();
            }
        }
        public List<VersionInformation> LoadGameInformationFromFile()
        {
            // Cleared before the file is opened, so a failed open leaves the index empty.
            _loadedDataByGame.Clear();
            byte[] data;
            using (FileStream fs = new FileStream(_pathFinder.GameDataFilePath, FileMode.Open, FileAccess.Read))
            {
                data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);
                fs.Close();
            }
            List<VersionInformation> versionInfo = VersionInformation.GetVersionDataFromBytes(data, _ushortSerializer, _versionSerializer, _dateTimeSerializer, _languagesByVersionSerializer, _boolSerializer);
            for (int i = 0; i < versionInfo.Count; i++)
            {
                VersionInformation info = versionInfo[i];
                GameType game = info.Game;
                _loadedDataByGame.Add(game, info);
                // Marks every entry as file-loaded. Writing info back at index i keeps this change
                // even if VersionInformation is a value type and info is a copy.
                info.LoadedFromBackend = false;
                versionInfo[i] = info;
            }
            return versionInfo;
        }

        /// <summary>
        /// Checks run in a fixed order: license, game folder, version file, readable version,
        /// installation check, then the loaded version list. Throws InvalidOperationException when
        /// there is no license handler, and KeyNotFoundException when no version data for the game
        /// has been loaded.
        /// </summary>
        public Game.GameStates GetGameStatus(GameType game)
        {
            if (_licenseHandler == null)
            {
                throw new InvalidOperationException();
            }
            if (!_licenseHandler.HasGameLicense(game))
            {
                return Game.GameStates.NotOwned;
            }

            string pathToGame = _pathFinder.GetPathToGame(game);
            if (!Directory.Exists(pathToGame))
            {
                return Game.GameStates.NotInstalled;
            }

            // The path is built by plain concatenation, so either GetPathToGame must end with a
            // separator or VersionFileName must start with one.
            if (!File.Exists(pathToGame + _pathFinder.VersionFileName))
            {
                return Game.GameStates.NotInstalled;
            }

            SerializableVersion currentGameVersion = GetGameVersion(game);
            if (!currentGameVersion.IsValid())
            {
                return Game.GameStates.NotInstalled;
            }

            if (!IsInstallationValid(game))
            {
                return Game.GameStates.NotInstalled;
            }

            if (!_loadedDataByGame.ContainsKey(game))
            {
                throw new KeyNotFoundException();
            }

            List<(SerializableVersion, DateTime)> gameData = _loadedDataByGame[game].ValidGameVersionsWithValidityLimits;
            // Tuples sort by version first, then by date, and the last entry is taken as the
            // latest. An empty list makes Last throw InvalidOperationException. Example: the list
            // holds (1.0, A), (1.1, B), (1.2, C). With 1.2 installed the result is UpToDate. With
            // 1.1 installed and B still after the current UTC time, the result is CanBeUpdated.
            gameData.Sort();
            SerializableVersion latestGameVersion = gameData.Last().Item1;

            if (latestGameVersion.Equals(currentGameVersion))
            {
                return Game.GameStates.UpToDate;
            }

            // A version absent from the valid list is never marked as still valid, so it ends up
            // as MustBeUpdated. The same happens to a listed version whose limit is not
            // later than the current UTC time.
            bool foundOutdatedStillValidVersion = false;
            foreach ((SerializableVersion, DateTime) versionsAndValidity in gameData)
            {
                if (currentGameVersion.Equals(versionsAndValidity.Item1))
                {
                    if (versionsAndValidity.Item2 > DateTime.UtcNow)
                    {
                        foundOutdatedStillValidVersion = true;
                    }
                    break;
                }
            }
            if (foundOutdatedStillValidVersion)
            {
                return Game.GameStates.CanBeUpdated;
            }
            return Game.GameStates.MustBeUpdated;
        }
        /// <summary>
        /// Compares another computer's installed version of the game with this machine's. A null
        /// computer throws ArgumentNullException.
        /// </summary>
        public Game.GameStates GetRelativeVersionState(GameType game, Computer otherPc)
        {
            if (otherPc is null)
            {
                throw new ArgumentNullException(nameof(otherPc));
            }
            return GetRelativeVersionState(game, otherPc.GetVersionInformation(game));
        }
        /// <summary>
        /// Local checks come first. An invalid given version or local installation gives
        /// NotInstalled, and a local copy that must be updated gives WrongVersion whatever the
        /// given version is. After that, only an exact match with the local version counts as
        /// UpToDate. Example: the local copy is 1.1 and still valid; a given 1.1 gives UpToDate,
        /// and a given 1.2 gives WrongVersion.
        /// </summary>
        public Game.GameStates GetRelativeVersionState(GameType game, SerializableVersion gameVersionToCheck)
        {
            if (!gameVersionToCheck.IsValid())
            {
                return Game.GameStates.NotInstalled;
            }

            if (!IsInstallationValid(game))
            {
                return Game.GameStates.NotInstalled;
            }

            // Exceptions thrown by GetGameStatus pass through to the caller here.
            if (GetGameStatus(game) == Game.GameStates.MustBeUpdated)
            {
                return Game.GameStates.WrongVersion;
            }

            if (!(gameVersionToCheck).Equals(GetGameVersion(game)))
            {
                return Game.GameStates.WrongVersion;
            }
            return Game.GameStates.UpToDate;
        }

        public void StartGMGame(GameType gameToStart, ushort samsaraPort, ushort clientId, bool startWithTeleport, Action<GameType, string> callOnError)
        {
            // Set before the start request, so it stays true even if StartGame then reports an
            // error through callOnError.
            HasAnyGameBeenStarted = true;
            StartGame(gameToStart, false, samsaraPort, "", 0, clientId, startWithTeleport, callOnError);
        }
        /// <summary>
        /// Like StartGMGame, it marks a game as started first, then returns whatever RestoreGame
        /// reports.
        /// </summary>
        public bool RestoreGMGame(GameType gameToRestore, ushort samsaraPort, ushort clientId, bool useTeleportMode, Action<GameType, string> callOnError)
        {
            HasAnyGameBeenStarted = true;
            return RestoreGame(gameToRestore, false, samsaraPort, "", 0, 0, clientId, useTeleportMode, callOnError);
        }

        /// <summary>
        /// Gives the validity limit of the installed version, or null when no data is loaded for
        /// the game, the installation check fails, or the installed version is not in the valid
        /// list. If a version is listed twice, the first matching entry is used.
        /// </summary>
        public DateTime? GetVersionValidity(GameType relevantGame)
        {
            if (!_loadedDataByGame.ContainsKey(relevantGame))
            {
                return null;
            }
            SerializableVersion currentVersion = GetGameVersion(relevantGame);
            if(!IsInstallationValid(relevantGame))
            {
                return null;
            }
            foreach ((SerializableVersion, DateTime) versionCandidate in _loadedDataByGame[relevantGame].ValidGameVersionsWithValidityLimits)
            {
                if(currentVersion.Equals(versionCandidate.Item1))
                {
                    return versionCandidate.Item2;
                }
            }
            return null;
        }
    }
}
