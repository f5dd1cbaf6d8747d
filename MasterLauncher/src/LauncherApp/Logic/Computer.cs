/*
 * Tracks one connected launcher client: its Bifrost connection, a BelvoraClient built from that
 * connection, the current game state, the installed version of each game and its seat in a shared
 * play area. Installed versions arrive one game at a time through SetGameVersionInformation. Once
 * RegisterGames has supplied the game list and every listed game has a version,
 * AllVersionInformationPresentEvent is raised a single time. Game state and version data each have
 * their own recursive read/write lock. Player offsets can only be computed after
 * RegisterPositionInArea has stored a valid seat and area size.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using ZalvaNor.Bifrost;
using ZalvaNor.LauncherCore.Logic;
using ZalvaNor.Belvora.Client;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.User;
using ZalvaNor.Math;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using JetBrains.Annotations;

namespace LauncherApp.Logic {
    /// <summary>
    /// Represents a computer that is active.
    /// </summary>
    public class Computer {

        ////////
        // Data types
        ////////

        /// <summary>
        /// This enum holds the current state of the game.
        /// Note that the explicit ordering is important here!
        /// </summary>
        public enum GameStates {
            NotStarted = 0,
            Starting = 1,
            ConnectedToMasterClient = 2,
            Stopped = 3,
            Crashed = 4
        }


        ////////
        // Members
        ////////

        public RegistrableAction<GameStates> GameStateChanged { get; } = new RegistrableAction<GameStates>();
        /// <summary>
        /// Guards writes to _currentGameState and is separate from _versionLock, so state changes
        /// and version bookkeeping do not wait on each other.
        /// </summary>
        private SmartReadWriteLock _stateLock = new SmartReadWriteLock(LockRecursionPolicy.SupportsRecursion);
        private GameStates _currentGameState;
        public GameStates CurrentGameState {
            get => _currentGameState;
            // Assigning the property goes through UpdateGameState, so GameStateChanged fires for
            // setter writes too.
            set => UpdateGameState(value);
        }

        public BelvoraClient BelvoraClient { get; private set; }
        public BifrostClient Client { get; }
        public BelvoraUser Player;
        public string ComputerName { get; }
        public IPAddress ComputerIp { get; }

        /// <summary>
        /// Invoked with the game and this computer after every stored version, including overwrites
        /// of a game that already had one.
        /// </summary>
        public RegistrableAction<GameType, Computer> GameVersionUpdateAction { get; } =
            new RegistrableAction<GameType, Computer>();

        /// <summary>
        /// Stays null until RegisterGames is called, and while it is null the completeness check
        /// can never succeed.
        /// </summary>
        [CanBeNull] private List<GameType> _allGames;

        public RegistrableAction<Computer> AllVersionInformationPresentEvent { get; } = new RegistrableAction<Computer>();

        public RegistrableAction<GameType, bool> UpdateClientLauncherAction { get; } = new RegistrableAction<GameType, bool>();
        private ushort _clientId;
        /// <summary>
        /// One-shot latch: once it is true, AllVersionInformationPresentEvent is not raised again
        /// for this instance.
        /// </summary>
        private bool _versionInformationCollected = false;
        /// <summary>
        /// Set by MarkAsNotUpToDate; nothing in this class clears it.
        /// </summary>
        private bool _clientLauncherNeedsToBeUpdated = false;
        private Dictionary<GameType, SerializableVersion> _installedVersionByGame = new Dictionary<GameType, SerializableVersion>();
        /// <summary>
        /// Recursion support is needed because SetGameVersionInformation holds the write lock while
        /// the completeness check takes it again, and HasVersionInformation then takes the read
        /// lock inside it.
        /// </summary>
        private SmartReadWriteLock _versionLock = new SmartReadWriteLock(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// -1 means "not registered yet", and CalculatePlayerOffset throws while either value is
        /// below one.
        /// </summary>
        private int _positionInArea = -1;
        private int _numberOfClientsInArea = -1;


        ////////
        // Constructors
        ////////

        public Computer(BifrostClient client, string computerName, ushort clientId) {
            Client = client;
            ComputerName = computerName;
            ComputerIp = client.RemoteIP;
            _clientId = clientId;
            string computerHostName = Client.RemoteComputerName;
            // The host name comes from the Bifrost client, while ComputerName is supplied by the
            // caller, so the two can differ.
            BelvoraClient = new BelvoraClient {
                ClientId = clientId,
                ComputerHostName = computerHostName
            };
        }


        ////////
        // Version- and PC-Information
        ////////

        public bool HasVersionInformation(GameType name) {
            return _versionLock.ExecuteWithReadLock(() => HasVersionInformationWithoutLocking(name));
        }
        
        /// <summary>
        /// Callers must already hold _versionLock; GetVersionInformation uses it to avoid taking
        /// the lock a second time.
        /// </summary>
        private bool HasVersionInformationWithoutLocking(GameType name) {
            return _installedVersionByGame.ContainsKey(name);
        }

        /// <summary>
        /// Throws ArgumentException instead of returning a default when the game has no stored
        /// version, so call HasVersionInformation first if absence is expected.
        /// </summary>
        public SerializableVersion GetVersionInformation(GameType name) {
            return _versionLock.ExecuteWithReadLock(() => {
                if (!HasVersionInformationWithoutLocking(name)) {
                    throw new ArgumentException(
                        $"No information on {name} available!");
                }

                return _installedVersionByGame[name];
            });
        }

        /// <summary>
        /// Stores the installed version of a game and checks whether
        /// the version information is now complete
        /// </summary>
        public void SetGameVersionInformation(GameType game, SerializableVersion version) {
            _versionLock.ExecuteWithWriteLock(() => {
                _installedVersionByGame[game] = version;
                // Runs while the write lock is still held, so other threads see the stored version
                // and the completeness decision together.
                CheckIfVersionInformationIsCompleteForFirstTime();
            });
            // Runs after the lock is released, so listeners can query this computer without
            // blocking on it.
            GameVersionUpdateAction.Invoke(game, this);
        }


        ////////
        // Update current state information of player
        ////////
        public void UpdateGameState(GameStates newState) {
            _stateLock.ExecuteWithWriteLock(() => _currentGameState = newState);
            // Listeners start with BeginInvoke after the write lock is released, so they may run
            // after later state changes have already happened.
            GameStateChanged.BeginInvoke(newState);
        }
        
        /// <summary>
        /// Will calculate the player offset depending on the _positionInArea on the white board
        /// </summary>
        /// <param name="game">The game that is played.</param>
        /// <returns>Returns the offset.</returns>
        /// <exception cref="InvalidOperationException">
        /// Throws an exception if the correct indices are not set.
        /// </exception>
        public Vector3 CalculatePlayerOffset(GameType game) {
            // Check, if _positionInArea was set correctly
            if (_positionInArea < 1 || _numberOfClientsInArea < 1) {
                throw new InvalidOperationException($"You cannot call CalculatePlayerOffset " +
                    $"when _positionInArea ({_positionInArea}) or " +
                    $"_numberOfClientsInArea ({_numberOfClientsInArea}) " +
                     "is smaller than one! Did you forget to call RegisterPositionInArea()?");
            }
            
            // This implementation supports max. 4 player on a white board
            if (_numberOfClientsInArea > 4) {
                throw new InvalidOperationException($"The current implementation does not support " +
                    $"more than 4 players ina single play area!");
            }
            
            // Repeats the checks of RegisterPositionInArea so that an invalid combination cannot
            // reach the layout table below.
            if (_positionInArea > _numberOfClientsInArea) {
                throw new InvalidOperationException($"_positionInArea ({_positionInArea}) cannot be" +
                   $" greater than " +
                   $"_numberOfClientsInArea ({_numberOfClientsInArea})!");
            }
            
            // Only Charades and JustDance have a layout; every other game falls through to
            // Vector3.Zero. For example, two clients with position 2 give (1.25, 0, 180).
            if (game == GameType.Charades || game == GameType.JustDance) {
                
                if (_numberOfClientsInArea == 1) {
                    return new Vector3(0, 0, 0);
                } else if (_numberOfClientsInArea == 2) {
                    if (_positionInArea == 1) {
                        return new Vector3(-1.25f, 0, 0);
                    } else {
                        return new Vector3(1.25f, 0, 180);
                    }
                } else if (_numberOfClientsInArea > 2) {
                    if (_positionInArea == 1) {
                        return new Vector3(-1.25f, 0.75f, 270);
                    } else if (_positionInArea == 2) {
                        return new Vector3(1.25f, 0.75f, 270);
                    } else if (_positionInArea == 3) {
                        return new Vector3(-1.25f, -0.75f, 90);
                    } else if (_positionInArea == 4) {
                        return new Vector3(1.25f, -0.75f, 90);
                    }
                }
            }

            return Vector3.Zero;
        }
        
        /// <summary>
        /// Checks run in order: both values at least one, the area at most four, then the seat not
        /// beyond the area size. The fields are written only if all three pass.
        /// </summary>
        public void RegisterPositionInArea(int positionInArea, int numberOfClientsInArea) {
            if (positionInArea < 1 || numberOfClientsInArea < 1) {
                throw new ArgumentOutOfRangeException($"The arguments positionInArea ({positionInArea}) " +
                    $"and numberOfClientsInArea ({numberOfClientsInArea}) must be " +
                     "bigger than 0!");
            }
            
            if (numberOfClientsInArea > 4) {
                throw new ArgumentOutOfRangeException($"The numberOfClientsInArea ({numberOfClientsInArea}) currently " +
                     "needs to be an int between 1 and 4 (incl.).");
            }
            
            if (positionInArea > numberOfClientsInArea) {
                throw new ArgumentOutOfRangeException(
                    $"The arguments positionInArea ({positionInArea}) " + 
                     "cannot be bigger than " +
                    $"numberOfClientsInArea ({numberOfClientsInArea})!");
            }
            
            _positionInArea = positionInArea;
            _numberOfClientsInArea = numberOfClientsInArea;
        }

        public ushort GetClientID() {
            // An id of 0 is rejected here instead of being returned.
            if (_clientId < 1) {
                throw new InvalidOperationException($"The _clientId ({_clientId}) should never be smaller than one!");
            }

            return _clientId;
        }

        public void RegisterGames(List<GameType> allGames) {
            if (allGames == null) {
                throw new ArgumentNullException("allGames", $"The parameter allGames should not be null!");
            }
            // Stores a copy, so later changes to the caller's list do not affect the check. It
            // does not run the completeness check itself, so versions stored earlier only count at
            // the next SetGameVersionInformation or an explicit check call.
            _versionLock.ExecuteWithWriteLock(() => _allGames = new List<GameType>(allGames));
        }
        
        /// <summary>
        /// Returns silently if completion was already reported, if no game list is registered, or
        /// at the first game still missing a version.
        /// </summary>
        public void CheckIfVersionInformationIsCompleteForFirstTime() {
            _versionLock.ExecuteWithWriteLock(() => {
                if (_versionInformationCollected) {
                    return;
                }
            
                if (_allGames == null) {
                    return;
                }

                // An empty game list passes this loop, so the event fires as soon as the check
                // runs.
                foreach (var game in _allGames) {
                    if (!HasVersionInformation(game)) {
                        return;
                    }
                }
                
                _versionInformationCollected = true;
                // The latch is set before raising the event, so a nested or repeated call returns
                // early and cannot raise it twice.
                AllVersionInformationPresentEvent.BeginInvoke(this);
            });
        }

        /// <summary>
        /// This method is used by MasterLauncherApp, when the client sends a new update progress value
        /// </summary>
        /// <param name="game">The game which made the update progress.</param>
        public void NotifyAboutUpdateProgress(GameType game) {
            // false marks an in-progress report, unlike the true sent by NotifyAboutUpdateFinish.
            UpdateClientLauncherAction.BeginInvoke(game, false);
        }
        
        /// <summary>
        /// This method is used by MasterLauncherApp, when the client sends a new update progress 100
        /// </summary>
        /// <param name="game">The game that received the launcher update.</param>
        public void NotifyAboutUpdateFinish(GameType game) {
            UpdateClientLauncherAction.BeginInvoke(game, true);
        }
        
        /// <summary>
        /// This method is used by MasterLauncherApp, when the client sends CheckUpToDate = false
        /// </summary>
        public void MarkAsNotUpToDate() {
            // Read by HasWrongClientVersion, which decides the path a computer takes when it is
            // added.
            _clientLauncherNeedsToBeUpdated = true;
        }
        
        public bool HasWrongClientVersion() {
            return _clientLauncherNeedsToBeUpdated;
        }
    }
}
