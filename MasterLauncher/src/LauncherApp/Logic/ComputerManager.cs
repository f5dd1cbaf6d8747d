using System;
using System.Collections.Generic;
using System.Threading;
using ZalvaNor.Bifrost;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Util;
using JetBrains.Annotations;

namespace LauncherApp.Logic {
    /// <summary>
    /// Responsible for managing the connected pcs and determining which ones are closed
    /// Also takes care of finding PCs with the wrong launcher version
    /// </summary>
    public class ComputerManager {
        
        ////////
        // Members
        ////////

        private List<Computer> _pcsWithoutCompleteData = new List<Computer>();
        private List<Computer> _pcsWithoutCorrectVersion = new List<Computer>();
        private List<Computer> _knownPCs = new List<Computer>();
        /// <summary>
        /// Names are the identity key: a second Computer with a name that is already known is
        /// ignored by AddComputer.
        /// </summary>
        private readonly HashSet<string> _pcNames = new HashSet<string>();
        private List<Computer> _disconnectedPCs = new List<Computer>();
        private List<Computer> _newPCs = new List<Computer>();
        private SmartReadWriteLock _pcLock = new SmartReadWriteLock(LockRecursionPolicy.SupportsRecursion);

        public enum ComputerManagerEvents {
            ComputerRemoved
        }

        public RegistrableAction<ComputerManagerEvents> ComputerManagerEventTriggered =
            new RegistrableAction<ComputerManagerEvents>();

        public RegistrableAction<Computer> NewComputerWithoutVersionInformationAction =
            new RegistrableAction<Computer>();

        public RegistrableAction<Computer> NewClientWithWrongVersionAction = new RegistrableAction<Computer>();
        
        public RegistrableAction<Computer> NewComputerAddedAction = new RegistrableAction<Computer>();


        ////////
        // Construction and destruction
        ////////
        
        /// <summary>
        /// Registers for client disconnects of the provided launcher world instance
        /// to determine closed connections
        /// </summary>
        public void RegisterLauncherWorld(BifrostWorld launcherWorld) {
            launcherWorld.Network.ClientDisconnectedAction.Listener.RegisterMasterListener(DetermineClosedConnections);
        }

        
        ////////
        // Computer managing
        ////////
        
        /// <summary>
        /// Adds a computer to the internal storage.
        /// This method also registers it for the listener that determines a closed connection
        /// </summary>
        public void AddComputer(Computer newPc) {
            // The name check and the later inserts use separate locks, so two concurrent adds of
            // the same name can both pass this check.
            if (_pcLock.ExecuteWithReadLock(() => !_pcNames.Contains(newPc.ComputerName))) {
                
                // This is needed to register for closed listeners
                newPc.Client.ConnectionStateChangedEvents.Listener.RegisterListener(
                    ZalvaNor.Bifrost.BifrostClient.ConnectionStatus.Disconnected,
                    DetermineClosedConnections);
                newPc.Client.ConnectionStateChangedEvents.Listener.RegisterListener(
                    ZalvaNor.Bifrost.BifrostClient.ConnectionStatus.ConnectionFailed,
                    DetermineClosedConnections);

                // Either this pc has a wrong version
                if (newPc.HasWrongClientVersion()) {
                    Log.LogInfo($"[ComputerManager] New computer {newPc.ComputerName} with wrong client version connected");
                    // A PC with a wrong launcher is marked known by name at once; a PC still
                    // collecting data only gets its name added once all versions are present.
                    _pcLock.ExecuteWithWriteLock(() => { _pcNames.Add(newPc.ComputerName); });
                    NewClientWithWrongVersionAction.BeginInvoke(newPc);
                    _pcLock.ExecuteWithWriteLock(() => _pcsWithoutCorrectVersion.Add(newPc));
                } else { // OR this pc lacks version information on some games
                    Log.LogInfo($"[ComputerManager] New computer {newPc.ComputerName} without complete game version information connected");
                    // The single-use listener is registered before the check, so a PC that already
                    // has complete data still reaches HandleAllGameInfosForPcPresent.
                    _pcLock.ExecuteWithWriteLock(() => _pcsWithoutCompleteData.Add(newPc));
                    newPc.AllVersionInformationPresentEvent.Listener.RegisterSingleUseMasterListener(HandleAllGameInfosForPcPresent);
                    newPc.CheckIfVersionInformationIsCompleteForFirstTime();
                    NewComputerWithoutVersionInformationAction.BeginInvoke(newPc);
                }
            }
        }

        private void HandleAllGameInfosForPcPresent(Computer newPc) {
            _pcLock.ExecuteWithWriteLock(() => {
                Log.LogInfo($"[ComputerManager] All game versions of {newPc.ComputerName} collected -> " +
                            "PC can now be used fully");
                LauncherApp.MasterLauncherApp.LauncherBifrost.SendCurrentUtcTime(newPc);
                // The PC leaves the pending list and becomes connected; it is also queued for
                // GetNewlyConnectedPcs and removed from the disconnected queue if it reconnected
                // before that queue was read.
                _knownPCs.Add(newPc);
                _pcNames.Add(newPc.ComputerName);
                _pcsWithoutCompleteData.Remove(newPc);
                if (_disconnectedPCs.Contains(newPc)) {
                    _disconnectedPCs.Remove(newPc);
                }
                _newPCs.Add(newPc);
                NewComputerAddedAction.BeginInvoke(newPc);
            });
        }

        /// <summary>
        /// This will detect closed connections that are remnants of not properly closed ones.
        /// Used for state update and computer removal
        /// </summary>
        public void DetermineClosedConnections() {
            _pcLock.ExecuteWithWriteLock(() => { 
                // This is necessary, as we want to iterate over a modified list
                List<Computer> closedConnections = new List<Computer>();
                
                // Determine all PCs with complete data
                var allComputers = new List<Computer>(_knownPCs);
                // and also append the ones without a correct client version
                allComputers.AddRange(_pcsWithoutCorrectVersion);
                // and the ones still collecting version data
                allComputers.AddRange(_pcsWithoutCompleteData);
            
                foreach (var pc in allComputers) {
                    if (pc.Client.ConnectionState == ZalvaNor.Bifrost.BifrostClient.ConnectionStatus.Disconnected
                        || pc.Client.ConnectionState == ZalvaNor.Bifrost.BifrostClient.ConnectionStatus.ConnectionFailed) {
                        closedConnections.Add(pc);
                        // Every closed PC is marked Crashed, even one whose client stopped
                        // normally.
                        pc.UpdateGameState(Computer.GameStates.Crashed);
                    }
                }

                if (closedConnections.Count > 0) {
                    Log.LogInfo($"[ComputerManager] Found closed connections for {closedConnections.Count}");
                }

                foreach (var pc in closedConnections) {
                    RemoveComputerWithoutLocking(pc);
                }
            });
        }

        /// <summary>
        /// Will remove the computer from this list, if it was successfully known
        /// </summary>
        public void RemoveComputer(Computer pcToRemove) {
            _pcLock.ExecuteWithWriteLock(() => RemoveComputerWithoutLocking(pcToRemove));
        }
        
        private void RemoveComputerWithoutLocking(Computer pcToRemove) {
            // Removal is keyed by name; an unknown name is only logged, so repeated removal is
            // harmless.
            if (!_pcNames.Contains(pcToRemove.ComputerName) && !_pcsWithoutCompleteData.Contains(pcToRemove)) {
                Log.LogInfo("Trying to remove an unknown PC " + pcToRemove.ComputerName);
                return;
            }

            Log.LogInfo("Removing PC " + pcToRemove.ComputerName);

            if (_knownPCs.Contains(pcToRemove)) {
                _knownPCs.Remove(pcToRemove);
            }

            if (_pcsWithoutCorrectVersion.Contains(pcToRemove)) {
                _pcsWithoutCorrectVersion.Remove(pcToRemove);
            }

            _pcsWithoutCompleteData.Remove(pcToRemove);

            _pcNames.Remove(pcToRemove.ComputerName);

            if (_newPCs.Contains(pcToRemove)) {
                _newPCs.Remove(pcToRemove);
            }

            // The removed PC is queued for GetDisconnectedPcs; a later reconnect of the same
            // object takes it out again.
            _disconnectedPCs.Add(pcToRemove);

            // This is needed to deregister for closed listeners
            pcToRemove.Client.ConnectionStateChangedEvents.Listener.DeregisterListener(
                ZalvaNor.Bifrost.BifrostClient.ConnectionStatus.Disconnected,
                DetermineClosedConnections);
            pcToRemove.Client.ConnectionStateChangedEvents.Listener.DeregisterListener(
                ZalvaNor.Bifrost.BifrostClient.ConnectionStatus.ConnectionFailed,
                DetermineClosedConnections);

            // The removal event is raised on the thread pool so its handlers do not run while
            // _pcLock is held.
            ThreadPool.QueueUserWorkItem( call => {
                Log.LogInfo("[ComputerManager] Invoking the computer removed event!");
                ComputerManagerEventTriggered.Invoke(ComputerManagerEvents.ComputerRemoved);
            });
        }

        /// <summary>
        /// Will return a PC that is linked to a client.
        /// Will return null, if no such PC could be found.
        /// </summary>
        [CanBeNull]
        public Computer GetComputerByClient(BifrostClient client) {
            return _pcLock.ExecuteWithReadLock(() => {
                // Search order is connected, then incomplete, then wrong-version PCs; the first
                // client match is returned.
                foreach (var computer in _knownPCs) {
                    if (computer.Client.Equals(client)) {
                        return computer;
                    }
                }
                foreach (var computer in _pcsWithoutCompleteData) {
                    if (computer.Client.Equals(client)) {
                        return computer;
                    }
                }
                foreach (var computer in _pcsWithoutCorrectVersion) {
                    if (computer.Client.Equals(client)) {
                        return computer;
                    }
                }

                return null;
            });
        }

        public List<Computer> GetConnectedPcs() {
            return _pcLock.ExecuteWithReadLock(() => new List<Computer>(_knownPCs));
        }

        public List<Computer> GetPcsWithoutVersionData() {
            return _pcLock.ExecuteWithReadLock(() => new List<Computer>(_pcsWithoutCompleteData));
        }

        /// <summary>
        /// This will grab the disconnected pcs and will remove them
        /// from the internal structure, so updates can be read with
        /// expensive operations
        /// </summary>
        /// <returns>All disconnected pcs.</returns>
        public List<Computer> GetDisconnectedPcs() {
            // A write lock is needed because the queue is cleared: each disconnected PC is
            // returned to one caller only.
            return _pcLock.ExecuteWithWriteLock(() => {
                List<Computer> disconnectedPcs = new List<Computer>(_disconnectedPCs);
                _disconnectedPCs.Clear();
                return disconnectedPcs;
            });
        }
        
        public List<Computer> GetNewlyConnectedPcs() {
            // Like GetDisconnectedPcs, each new PC is returned once, then the queue is empty.
            return _pcLock.ExecuteWithWriteLock(() => {
                List<Computer> newPcs = new List<Computer>(_newPCs);
                _newPCs.Clear();
                return newPcs;
            });
        }

        public List<Computer> GetPcsWithWrongClientVersion() {
            return _pcLock.ExecuteWithReadLock(() => new List<Computer>(_pcsWithoutCorrectVersion));
        }
        
    }
}
