/*
 * Installs games one at a time from downloaded zip archives. InstallGame queues a game with its
 * completion callback and starts a worker thread when none is running. The worker clears the game
 * folder, extracts the archive, runs GameHandler's installation check and reports true or false.
 * When the worker ends, OnThreadDone drops the finished game from the queue and starts a new
 * thread for the next one. The queue, the callbacks and the thread field are changed under one
 * recursive write lock.
 */
using ZalvaNor.Belvora.Session;
using ZalvaNor.LauncherCore.Logic;
using ZalvaNor.LauncherCore.Util;
using ZalvaNor.Util;
using ZalvaNor.YggBifrost.Networking;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace LauncherApp.Logic
{
    public class GameInstaller
    {
        public enum GameInstallerState
        {
            Ready,
            Installing,
            InstallFailed,
            InstallComplete
        }

        public RegistrableAction<GameInstallerState> GameInstallerStateChange = new RegistrableAction<GameInstallerState>();
        /// <summary>
        /// Holds the latest callback per game. Queueing a game again replaces its callback, and the
        /// game then appears twice in _installQueue.
        /// </summary>
        private Dictionary<GameType, Action<bool>> _finishedInstallActionByGame = new Dictionary<GameType, Action<bool>>();
        /// <summary>
        /// The first entry is the game being installed. Each OnThreadDone run removes one
        /// occurrence of the finished game.
        /// </summary>
        private List<GameType> _installQueue = new List<GameType>();

        private SmartReadWriteLock _lock = new SmartReadWriteLock(System.Threading.LockRecursionPolicy.SupportsRecursion);

        private PathFinder _pathFinder;

        /// <summary>
        /// Callback and game of the running install, read by the worker without the lock. They are
        /// set each time a new worker thread is prepared.
        /// </summary>
        private Action<bool> _callOnInstallComplete;
        private Action _callOnThreadDone;

        private GameType _currentlyInstalledGame;
        private Thread _installThread;

        private GameHandler _gameHandler;

        public GameInstaller(PathFinder pathFinder, GameHandler gameHandler)
        {
            _pathFinder = pathFinder;
            _gameHandler = gameHandler;

            _callOnThreadDone = new Action(OnThreadDone);
        }

        /// <summary>
        /// Runs on the install thread once each install finishes. It starts the next queued game on
        /// a new thread once this one is done with it, so installs never overlap.
        /// </summary>
        private void OnThreadDone()
        {
            _lock.ExecuteWithWriteLock(() =>
            {
                _installQueue.Remove(_currentlyInstalledGame);
                if (_installQueue.Count > 0)
                {
                    _currentlyInstalledGame = _installQueue[0];
                    _callOnInstallComplete = _finishedInstallActionByGame[_currentlyInstalledGame];
                    _installThread = new Thread(InstallGameThread);
                    _installThread.Start();
                    return;
                }
                // Clearing the field makes the next InstallGame call create and start a thread
                // itself.
                _installThread = null;
            });
        }

        /// <summary>
        /// The lambda returns true when a worker already exists, and the game then just waits in
        /// the queue. Otherwise it prepares the thread, which is started after the lock is
        /// released.
        /// </summary>
        public void InstallGame(GameType game, Action<bool> callOnInstallComplete)
        {
            if (_lock.ExecuteWithWriteLock(() =>
            {
                _installQueue.Add(game);
                _finishedInstallActionByGame[game] = callOnInstallComplete;
                if (_installThread is null)
                {
                    _currentlyInstalledGame = game;
                    _callOnInstallComplete = _finishedInstallActionByGame[game];
                    _installThread = new Thread(InstallGameThread);
                    return false;
                }
                return true;
            })) return;
            _currentlyInstalledGame = game;
            _installThread.Start();
        }

        private void InstallGameThread()
        {
            // The archive path joins the download directory and the file name by plain
            // concatenation.
            string inputPath = _pathFinder.GetDownloadTargetDirectoryFor(_currentlyInstalledGame) + _pathFinder.GetDownloadFileName(_currentlyInstalledGame);
            if (!File.Exists(inputPath))
            {
                _callOnInstallComplete(false);
                _callOnThreadDone();
                return;
            }

            string outputPath = _pathFinder.GetPathToGame(_currentlyInstalledGame);
            try
            {
                if (Directory.Exists(outputPath))
                {
                    // Only top-level files are deleted and subfolders stay. The extraction below
                    // overwrites files of the same name inside them.
                    string[] files = Directory.GetFiles(outputPath);
                    foreach(string file in files)
                    {
                        File.Delete(file);
                    }
                }
                else
                {
                    Directory.CreateDirectory(outputPath);
                }

                ZipFile.ExtractToDirectory(inputPath, outputPath, true);
                Log.LogInfo($"[GameInstaller.cs] Finished extracting {_currentlyInstalledGame}." +
                    "Starting the integrity check.");

                if(!_gameHandler.IsInstallationValid(_currentlyInstalledGame))
                {
                    Log.LogInfo($"[GameInstaller.cs] The installation of {_currentlyInstalledGame} failed the integrity check!");
                    _callOnInstallComplete(false);
                    _callOnThreadDone();
                    return;
                }
                else
                {
                    Log.LogInfo($"[GameInstaller.cs] Integrity check for {_currentlyInstalledGame} successful.");
                }
            }
            catch(Exception e)
            {
                Log.LogError($"There was a problem with unzipping the game or checking its integrity! {e}");
                _callOnInstallComplete(false);
                _callOnThreadDone();
                return;
            }
            // The archive is deleted only after the check passes, so a failed install leaves it in
            // place.
            if(File.Exists(inputPath))
            {
                File.Delete(inputPath);
            }
            // Callbacks run on the worker thread. The result callback runs before
            // _callOnThreadDone switches the current game and callback to the next queued one.
            _callOnInstallComplete(true);
            _callOnThreadDone();
        }

    }
}
