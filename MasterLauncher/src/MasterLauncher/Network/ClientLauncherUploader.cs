/*
 * Sends game updates from this launcher to client PCs, one client at a time. Each request becomes
 * an UploadTask that is stored both in a per-game dictionary and in an ordered list. A request for
 * a game that already has an open task merges its clients into that task. The first client of the
 * first task is the current target. StartUpdate hooks its connection and progress events, sends
 * the download request and arms a tick countdown. A finish, a disconnect or a timeout advances to
 * the next client through FindNextDownloadTaskWithoutLock; a reported failure resends the request
 * to the same client after a pause. All of this state is read and changed under _pcUpdateLock.
 */
using ZalvaNor.Bifrost;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using LauncherApp;
using LauncherApp.Logic;
using LauncherApp.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MasterLauncher.Network
{
    public class ClientLauncherUploader
    {
        /// <summary>
        /// Raised each time a client becomes the download target, including when the queue
        /// advances.
        /// </summary>
        public RegistrableAction<BifrostClient, GameType> DownloadStartedAction { get; } = new RegistrableAction<BifrostClient, GameType>();
        /// <summary>
        /// Raised when a target's countdown runs out; it carries a user-facing error message.
        /// </summary>
        public RegistrableAction<BifrostClient, GameType, string> DownloadTimeoutAction { get; } = new RegistrableAction<BifrostClient, GameType, string>();

        private ClientLauncherConnectionManager _connectionToCLs;
        /// <summary>
        /// Null when no upload is running. The tick, failure and progress handlers compare incoming
        /// events against it.
        /// </summary>
        private BifrostClient _currentDownloadTarget;
        /// <summary>
        /// Only meaningful while _currentDownloadTarget is set; it keys the running task in
        /// _openUploadTasksByGame.
        /// </summary>
        private GameType _currentlyDownloadedGame;
        /// <summary>
        /// Ticks left before the current target is treated as failed. It is decremented on each
        /// window tick and refilled on start and on every valid progress message.
        /// </summary>
        private int _ticksUntilDownloadTimeout;
        /// <summary>
        /// At most one open task per game; each value is the same object that is held in
        /// _allUploadTasks.
        /// </summary>
        private Dictionary<GameType, UploadTask> _openUploadTasksByGame = new Dictionary<GameType, UploadTask>();
        /// <summary>
        /// Holds tasks in request order; index 0 is the task being uploaded.
        /// </summary>
        private List<UploadTask> _allUploadTasks = new List<UploadTask>();
        private SmartReadWriteLock _pcUpdateLock = new SmartReadWriteLock(System.Threading.LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// 60 * 1000 = 60000 ms without a progress update before the target is given up.
        /// </summary>
        private const int _emergencyDownloadFailedWaitTime = 60 * 1000;

        /// <summary>
        /// Finish, failure and window-tick handlers are registered once for the object's lifetime.
        /// Connection and progress handlers are registered per target instead.
        /// </summary>
        public ClientLauncherUploader(ClientLauncherConnectionManager connectionToCLs)
        {
            _connectionToCLs = connectionToCLs;
            _connectionToCLs.DownloadFinishedOnClientAction.Listener.RegisterMasterListener(HandleDownloadFinished);
            _connectionToCLs.DownloadFailedOnClientAction.Listener.RegisterMasterListener(HandleDownloadFailed);
            MasterLauncherApp.LauncherWindow.Tick.Listener.RegisterMasterListener(HandleTimePassed);
        }

        private void HandleTimePassed()
        {
            _pcUpdateLock.ExecuteWithWriteLock(() =>
            {
                if (_currentDownloadTarget != null)
                {
                    // With a tick length of 100 ms, ResetDownloadTimeout gives 60000 / 100 = 600
                    // ticks, so the target times out after about 600 ticks with no progress.
                    _ticksUntilDownloadTimeout--;

                    if (_ticksUntilDownloadTimeout <= 0)
                    {
                        Log.LogError("[ClientLauncherUploader] The current download target did not send us a download "
                            + $"progress update for more than {_emergencyDownloadFailedWaitTime} ms." 
                            +"I assume the download failed!");                           
                        string errorMessage = UserMessages_eng.GetDownloadTimeOutErrorMessage(_currentlyDownloadedGame, _currentDownloadTarget.RemoteComputerName, _emergencyDownloadFailedWaitTime);
                        DownloadTimeoutAction.BeginInvoke(_currentDownloadTarget, _currentlyDownloadedGame, errorMessage);
                        // A timeout is handled like a finish: the target is dropped from its task
                        // and the next client or task starts.
                        FindNextDownloadTaskWithoutLock();
                    }
                }
            });
        }

        private void HandleDownloadFinished(BifrostClient updatedClient, GameType game)
        {
            _pcUpdateLock.ExecuteWithWriteLock(() =>
            {
                // Messages that fail any of the three checks are logged and ignored, so late
                // messages from an earlier target cannot advance the queue.
                if (!_openUploadTasksByGame.ContainsKey(game))
                {
                    Log.LogError($"[ClientLauncherUpdater] Received download response for {game} that should not be downloading!");
                    return;
                }

                if (!updatedClient.Equals(_currentDownloadTarget))
                {
                    Log.LogError($"[ClientLauncherUpdater] {updatedClient} told us it finished downloading {game}, but we are currently downloading to {_currentDownloadTarget}");
                    return;
                }

                if (_currentlyDownloadedGame != game)
                {
                    Log.LogError($"[ClientLauncherUpdater] {updatedClient} told us it finished downloading {game}, but we are currently downloading {_currentlyDownloadedGame}");
                    return;
                }

                Log.LogInfo($"[ClientLauncherUploader] Finished to upload {game} to {updatedClient}!");
                FindNextDownloadTaskWithoutLock();
            });
        }

        /// <summary>
        /// Progress only refreshes the countdown; the progress value itself is not used here.
        /// </summary>
        private void HandleClientDownloadProgress(BifrostClient updatedClient, GameType game, int progress)
        {          
            _pcUpdateLock.ExecuteWithWriteLock(() =>
            {
                if (!_openUploadTasksByGame.ContainsKey(game))
                {
                    Log.LogError($"[ClientLauncherUpdater] Received download update for a game that should not be downloading!");
                    return;
                }

                if (!updatedClient.Equals(_currentDownloadTarget))
                {
                    Log.LogError($"[ClientLauncherUpdater] {updatedClient} told us its download progress for {game}, but we are currently downloading to {_currentDownloadTarget}");
                    return;
                }

                if (_currentlyDownloadedGame != game)
                {
                    Log.LogError($"[ClientLauncherUpdater] {updatedClient} told us its download progress for {game}, but we are currently downloading {_currentlyDownloadedGame}");
                    return;
                }

                ResetDownloadTimeout();
            });  
        }

        public void UpdateGameOnClient(Computer pcToDownloadTo, GameType game, SerializableVersion installedGameVersion)
        {
            UpdateGameOnClients(new List<Computer> { pcToDownloadTo }, game, installedGameVersion);
        }

        public void UpdateGameOnClients(List<Computer> pcsToDownloadTo, GameType game, SerializableVersion installedGameVersion)
        {
            Log.LogInfo($"[ClientLauncherUploader] User requested to update {game} to version {installedGameVersion} on {pcsToDownloadTo.Count} Pcs");
            if (pcsToDownloadTo.Count == 0) return;
            // The task is built outside the lock. A new task keeps the PC list as given, while a
            // merge below skips clients that are already queued.
            var gameUpdateTask = new UploadTask { Game = game, ClientsToUpdate = new List<BifrostClient>(pcsToDownloadTo.Select(pc => pc.Client)), GameVersion = installedGameVersion };

            var startUpload = _pcUpdateLock.ExecuteWithWriteLock(() =>
            {
                if (_openUploadTasksByGame.ContainsKey(game))
                {
                    UploadTask runningTask = _openUploadTasksByGame[game];
                    // Merged clients get the version of the running task; the installedGameVersion
                    // passed with this request is not used for them.
                    runningTask.ClientsToUpdate.AddRange(pcsToDownloadTo.Select(pc => pc.Client).Where(client => !runningTask.ClientsToUpdate.Contains(client)));
                    return false;
                }
                else
                {
                    _allUploadTasks.Add(gameUpdateTask);
                    _openUploadTasksByGame.Add(game, gameUpdateTask);
                    // True only when this is the sole task, meaning nothing was uploading;
                    // otherwise the task waits behind earlier ones in the list.
                    return (_allUploadTasks.Count == 1);
                }
            });

            // A second lock section acts on the decision made in the first one; the first PC of
            // this request becomes the target, matching ClientsToUpdate[0].
            _pcUpdateLock.ExecuteWithWriteLock(() =>
            {
                if (startUpload)
                {
                    RemoveListenersForOldTarget();
                    _currentDownloadTarget = pcsToDownloadTo[0].Client;
                    _currentlyDownloadedGame = game;
                    StartUpdate(_currentDownloadTarget, game, installedGameVersion);
                }
                else
                {
                    Log.LogInfo($"[ClientLauncherUploader] No download started for this request, because download to {_currentDownloadTarget} already running.");
                }               
            });
        }

        /// <summary>
        /// Callers hold _pcUpdateLock. Listeners are registered before the request is sent, so
        /// early progress from the client is not missed.
        /// </summary>
        private void StartUpdate(BifrostClient targetClient, GameType game, SerializableVersion installedGameVersion)
        {
            Log.LogInfo($"[ClientLauncherUploader] Starting upload of {game} to {targetClient}");
            SetUpListenersForNewTarget(targetClient);
            DownloadStartedAction.BeginInvoke(targetClient, game);
            _connectionToCLs.SendDownloadRequest(targetClient, game, installedGameVersion);
            ResetDownloadTimeout();
        }

        private void ResetDownloadTimeout()
        {
            // Integer division, so the countdown is rounded down to whole ticks.
            _ticksUntilDownloadTimeout = _emergencyDownloadFailedWaitTime / LauncherApp.MasterLauncher.TickLength;
        }

        private void HandleDisconnectedClient(BifrostClient.ConnectionStatus newState, BifrostClient client)
        {
            _pcUpdateLock.ExecuteWithWriteLock(() =>
            {
                // Only the current target matters; events from a client that is no longer the
                // target are ignored.
                if (!client.Equals(_currentDownloadTarget))
                {
                    return;
                }

                // Any state other than Connected counts as a lost target, and the queue moves on.
                if (newState != BifrostClient.ConnectionStatus.Connected)
                {
                    Log.LogWarning($"[ClientLauncherUploader] {_currentDownloadTarget} to which we uploaded {_currentlyDownloadedGame} disconnected!");
                    FindNextDownloadTaskWithoutLock();
                }
            });
        }

        /// <summary>
        /// Requires _pcUpdateLock to be held, a non-null target, and an open task for
        /// _currentlyDownloadedGame, because the dictionary lookup below throws if that task is
        /// missing.
        /// </summary>
        private void FindNextDownloadTaskWithoutLock()
        {
            // Listeners are removed while _currentDownloadTarget still names the old client,
            // because RemoveListenersForOldTarget reads that field.
            RemoveListenersForOldTarget();
            UploadTask runningTask = _openUploadTasksByGame[_currentlyDownloadedGame];
            // The finished, timed-out or disconnected client leaves its task whatever the outcome,
            // so it is not tried again by this task.
            runningTask.ClientsToUpdate.Remove(_currentDownloadTarget);

            if (runningTask.ClientsToUpdate.Count > 0)
            {
                // Remaining clients of the same game come before any other task.
                _currentDownloadTarget = runningTask.ClientsToUpdate[0];
                _currentlyDownloadedGame = runningTask.Game;
                StartUpdate(_currentDownloadTarget, runningTask.Game, runningTask.GameVersion); // If multiple downloads in a row for the same game are requested, we might want to change the version update to not update to the same version multiple times
            }
            else
            {
                // An emptied task is removed from both collections, so a later request for that
                // game creates a new task.
                _openUploadTasksByGame.Remove(runningTask.Game);
                _allUploadTasks.Remove(runningTask);

                if (_allUploadTasks.Count > 0)
                {
                    var nextUpdateTask = _allUploadTasks[0];
                    _currentDownloadTarget = nextUpdateTask.ClientsToUpdate[0];
                    _currentlyDownloadedGame = nextUpdateTask.Game;
                    StartUpdate(_currentDownloadTarget, nextUpdateTask.Game, nextUpdateTask.GameVersion);
                }
                else
                {
                    // With no target set, ticks stop counting down and stray finish, failure or
                    // progress messages are ignored.
                    _currentDownloadTarget = null;
                }
            }
        }

        private void SetUpListenersForNewTarget(BifrostClient targetClient)
        {
            targetClient.ConnectionStateChangedEvents.Listener.RegisterMasterListener(HandleDisconnectedClient);
            // The progress listener is keyed by client, so only this target's progress messages
            // reach HandleClientDownloadProgress.
            MasterLauncherApp.LauncherBifrost.DownloadProgressUpdateReceivedAction.Listener.RegisterListener(targetClient, HandleClientDownloadProgress);
        }

        private void RemoveListenersForOldTarget()
        {
            if (_currentDownloadTarget != null)
            {
                _currentDownloadTarget.ConnectionStateChangedEvents.Listener.DeregisterMasterListener(HandleDisconnectedClient);
                MasterLauncherApp.LauncherBifrost.DownloadProgressUpdateReceivedAction.Listener.DeregisterListener(_currentDownloadTarget, HandleClientDownloadProgress);
            }
        }

        private void HandleDownloadFailed(BifrostClient failedClient, GameType game)
        {
            Log.LogInfo($"[ClientLauncherUploader] Received notification about failed download of {game} by {failedClient}");
            // The second before a retry is waited before the write lock is taken, so progress,
            // tick and request handling go on meanwhile.
            System.Threading.Thread.Sleep(1000);
            _pcUpdateLock.ExecuteWithWriteLock(() =>
            {
                if (_currentDownloadTarget == null) return;
                if (!failedClient.Equals(_currentDownloadTarget)) return;
                if (game != _currentlyDownloadedGame) return;
                if (!_openUploadTasksByGame.ContainsKey(game)) return;

                Log.LogInfo($"[ClientLauncherUploader] Retry download!");
                UploadTask runningTask = _openUploadTasksByGame[_currentlyDownloadedGame];
                // Resends the request to the same client without resetting the countdown. Repeated
                // failures with no progress in between still end in a timeout.
                _connectionToCLs.SendDownloadRequest(_currentDownloadTarget, runningTask.Game, runningTask.GameVersion);

            });
        }

        /// <summary>
        /// Mutable and shared by both collections; while the task runs, ClientsToUpdate[0] is the
        /// current target.
        /// </summary>
        public class UploadTask
        {
            public List<BifrostClient> ClientsToUpdate;
            public SerializableVersion GameVersion;
            public GameType Game;
        }
    }
}
