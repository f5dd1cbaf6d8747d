using System;
using System.Collections.Generic;
using System.Linq;
using ZalvaNor.Belvora.Avatar;
using ZalvaNor.Belvora.Client;
using ZalvaNor.Belvora.GameEvents;
using ZalvaNor.Belvora.Hint;
using ZalvaNor.Belvora.Score;
using ZalvaNor.Belvora.Serialization;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.User;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.Belvora
{
    /// <summary>
    /// Holds one escape game session and guards every read and write of it with a single read/write
    /// lock. The session can be merged, copied, serialized and rebuilt for restoring.
    /// </summary>
    public class BelvoraTracker
    { 
        private static BelvoraTracker _instance;

        /// <summary>
        /// The BelvoraTracker instance for the current game session.
        /// </summary>
        public static BelvoraTracker Instance
        {
            // Created on first access and then reused for the rest of the process, unless
            // ClearSession or DeserializeBelvoraSession replaces its session.
            get { return _instance ?? (_instance = new BelvoraTracker()); }
        }
        

        public BelvoraSession BelvoraSession { get; private set; } = new BelvoraSession();
        private readonly SerializerManager _serializerManager = new SerializerManager();
        private readonly Serializer<BelvoraSession> _belvoraSerializer;

        /// <summary>
        /// Recursion is disabled, so code running inside one lock call must never call another
        /// method that takes this lock. This is why the player lookups happen before the write lock
        /// is taken, and why CreateSessionTime takes no lock of its own.
        /// </summary>
        private readonly SmartReadWriteLock _lock = new SmartReadWriteLock(System.Threading.LockRecursionPolicy.NoRecursion);
        private ushort? _sessionSaveID = null;

        private BelvoraTracker()
        {
            BelvoraSerializer.HookupSerializers(_serializerManager);
            _belvoraSerializer = _serializerManager.GetSerializer<BelvoraSession>();
        }
        

        /// <summary>
        /// This creates a BelvoraTracker instance that is not linked to the static instance of the game.
        /// You are responsible to make sure this can or cannot be used to track sessions during playing.
        /// This is because the normal instance is used in all kinds of settings like reading sessions or restoring them.
        /// </summary>
        public static BelvoraTracker GenerateNonInstanceBelvoraTracker()
        {
            // This instance has its own session, serializer and lock. Nothing done through it
            // affects Instance.
            return new BelvoraTracker();
        }

        public void ClearSession()
        {
            _lock.ExecuteWithWriteLock(() =>
            {
                // Also forgets the save ID, so a new session is never linked to the database
                // record of the previous one.
                BelvoraSession = new BelvoraSession();
                _sessionSaveID = null;
            });
        }

        /// <summary>
        /// This updated the session with the given session. It DOES NOT REPLACE the session but only overrides values that are set.
        /// </summary>
        public void UpdateSession(byte[] serializedSession)
        {
            if (serializedSession == null || serializedSession.Length == 0)
            {
                Log.LogError(this + " No session given!");
                return;
            }

            try
            {
                // The bytes are read with field names. Any failure is logged and swallowed, so the
                // current session stays as it was.
                _belvoraSerializer.DeserializeValueWithNames(serializedSession,0, out var deserializedSession);
                UpdateSession(deserializedSession);
            }
            catch (Exception e)
            {
                Log.LogError("[BelvoraTracker] UpdateSession encountered an exception: " + e);
            }
            
        }
        public void UpdateSession(BelvoraSession belvoraSession)
        {
            if (belvoraSession == null)
            {
                Log.LogError(this + " No session given!");
                return;
            }

            _lock.ExecuteWithWriteLock(() =>
            {
                // Merges into the existing session object under the write lock, so readers never
                // see a half-replaced session.
                BelvoraSession.OverrideValues(belvoraSession);
            });
        }

        public BelvoraSession CopySession()
        {
            try
            {
                // Copies through a serialize and deserialize round trip, so the result is built
                // from new objects and not the live session instances. Any failure is logged and
                // gives null.
                var serializedSession = SerializeBelvoraSession();
                _belvoraSerializer.DeserializeValueWithNames(serializedSession, 0, out BelvoraSession deserializedSession);
                return deserializedSession;
            }
            catch (Exception e)
            {
                Log.LogError("[BelvoraTracker] Failed to copy session: " + e);
                return null;
            }

        }





        /// <summary>
        /// This sets a session property. 
        /// </summary>
        public void SetLauncherVersion(SerializableVersion version)
        {
            _lock.ExecuteWithWriteLock(() =>  BelvoraSession.LauncherVersion = version);
        }
        /// <summary>
        /// This sets a session property. 
        /// </summary>
        public void SetGameVersion(SerializableVersion version)
        {
            _lock.ExecuteWithWriteLock(() => BelvoraSession.GameVersion = version);
            
        }
        /// <summary>
        /// This sets a session property. 
        /// </summary>
        public void SetLanguage(Language language)
        {
            _lock.ExecuteWithWriteLock(() => BelvoraSession.Language = language);
            
        }
        public void AddSessionRestore(DateTime dateTime)
        {
            _lock.ExecuteWithWriteLock(() =>
            {
                if (BelvoraSession.SessionTimings == null)
                {
                    CreateSessionTime();
                }
                BelvoraSession.SessionTimings.SessionRestore.Add(dateTime);
            });    
        }
        /// <summary>
        /// This sets a session property if not null. 
        /// </summary>
        public void SetSessionTime(SessionTimings sessionTimings)
        {
            if (sessionTimings == null)
            {
                Log.LogError(this + " No session timings given!");
                return;
            }

            _lock.ExecuteWithWriteLock(() => BelvoraSession.SessionTimings = sessionTimings);
            
        }
        /// <summary>
        /// This sets a session property if not null. 
        /// </summary>
        public void SetGameMaster(BelvoraUser gameMaster)
        {
            if (gameMaster == null)
            {
                Log.LogError(this + " No game master user given!");
                return;
            }

            _lock.ExecuteWithWriteLock(() => BelvoraSession.GameMaster = gameMaster);
            
        }
        /// <summary>
        /// This sets a session property if not null. 
        /// </summary>
        public void SetGMComputer(BelvoraClient gmComputer)
        {
            if (gmComputer == null)
            {
                Log.LogError(this + " No game master computer/client given!");
                return;
            }

            _lock.ExecuteWithWriteLock(() => BelvoraSession.GMComputer = gmComputer);
            
        }

        public void SetSessionModifiedTime(DateTime updateUtcTime)
        {
            _lock.ExecuteWithWriteLock(() =>
            {
                if (BelvoraSession.SessionTimings == null)
                {
                    CreateSessionTime();
                }
                BelvoraSession.SessionTimings.SessionModifiedTime = updateUtcTime;
            });
        }

        public void SetTeleportState(bool isTeleportSession)
        {
            _lock.ExecuteWithWriteLock(() => BelvoraSession.IsTeleporterSession = isTeleportSession);
        }

        /// <summary>
        /// This returns whether the value was set. This is for knowing whether the session has to be marked as modified for example*
        /// </summary>
        public bool SetErrorFlag(bool isSet)
        {
            // Compares and sets in one write lock, so two callers cannot both get true for the
            // same change.
            return _lock.ExecuteWithWriteLock(() =>
            {
                if (isSet == BelvoraSession.WasErrorRaisedDuringSession)
                {
                    return false;
                }
                BelvoraSession.WasErrorRaisedDuringSession = isSet;
                return true;
            });
        }
        /// <summary>
        /// This sets a session property if not null. 
        /// </summary>
        public void AddClient(BelvoraClient client)
        {
            if (client == null)
            {
                Log.LogError(this + " No client given!");
                return;
            }

            _lock.ExecuteWithWriteLock(() => BelvoraSession.Clients.Add(client));    
        }
        /// <summary>
        /// This sets a session property if not null. 
        /// </summary>
        public void AddPlayerInSession(PlayerInSession playerInSession)
        {
            if (playerInSession == null)
            {
                Log.LogError(this + " No player given!");
                return;
            }

            _lock.ExecuteWithWriteLock(() => BelvoraSession.Players.Add(playerInSession));
            
        }

        /// <summary>
        /// This sets a session property if not null. 
        /// </summary>
        public void AddPlayerScore(ulong userID, BelvoraScore score)
        {
            // The lookup takes the read lock itself, so it must finish before the write lock below
            // is taken. Nesting it would break the no-recursion rule.
            var player = GetPlayerByUserID(userID);
            if (player == null)
            {
                Log.LogError(this + " No player given!");
                return;
            }

            if (score == null)
            {
                Log.LogError(this + " No score given!");
                return;
            }
            _lock.ExecuteWithWriteLock(() => player.Scores.Add(score));
        }
        /// <summary>
        /// This sets a session property if not null. 
        /// </summary>
        public void AddAvatar(ulong userID, BelvoraAvatar belvoraAvatar)
        {
            var player = GetPlayerByUserID(userID);
            if (player == null)
            {
                Log.LogError(this + " No player given!");
                return;
            }

            if (belvoraAvatar == null)
            {
                Log.LogError(this + " No score given!");
                return;
            }
            _lock.ExecuteWithWriteLock(() => player.Avatars.Add(belvoraAvatar));
        }
        /// <summary>
        /// This sets a session property if not null. 
        /// </summary>
        public void SetSerializedPlayerData(ulong userID, byte[] serializedData)
        {
            var player = GetPlayerByUserID(userID);
            if (player == null)
            {
                Log.LogError(this + " No player given!");
                return;
            }

            if (serializedData == null)
            {
                Log.LogError(this + " serialized data given!");
                return;
            }
            _lock.ExecuteWithWriteLock(() => player.SerializedPlayerData = serializedData);
        }

        /// <summary>
        /// This sets a session property if not null. 
        /// </summary>
        public void SetTeamName(string teamName)
        {
            if (teamName == null)
            {
                Log.LogError(this + " No team name given!");
                return;
            }

            _lock.ExecuteWithWriteLock(() => BelvoraSession.TeamName = teamName);
        }
        /// <summary>
        /// This sets a session property if not null. 
        /// </summary>
        public void AddTeamScore(BelvoraScore score)
        {
            if (score == null)
            {
                Log.LogError(this + " No team score given!");
                return;
            }

            _lock.ExecuteWithWriteLock(() => BelvoraSession.TeamScores.Add(score));
        }
        /// <summary>
        /// This sets a session property if not null. 
        /// </summary>
        public void AddHint(BelvoraHint belvoraHint)
        {
            if (belvoraHint == null)
            {
                Log.LogError(this + " No hint given!");
                return;
            }

            _lock.ExecuteWithWriteLock(() => BelvoraSession.Hints.Add(belvoraHint));
        }
        /// <summary>
        /// This sets a session property if not null. 
        /// </summary>
        public void SetSerializedSessionData(byte[] sessionData)
        {
            if (sessionData == null)
            {
                Log.LogError(this + " No session data given!");
                return;
            }
            _lock.ExecuteWithWriteLock(()=> BelvoraSession.SerializedSessionData = sessionData);
        }
        /// <summary>
        /// This sets a session property. 
        /// </summary>
        public void SetGame(GameType game)
        {
            _lock.ExecuteWithWriteLock(() => BelvoraSession.Game = game);
        }

        /// <summary>
        /// This sets a session timing property, creating the timings if missing. 
        /// </summary>
        public void SetSessionStartTime(DateTime dateTime)
        {
            _lock.ExecuteWithWriteLock(() =>
            {
                if (BelvoraSession.SessionTimings == null)
                {
                    // Only ever called from inside a write lock. A missing timings object is
                    // created here so the assignment below cannot hit null.
                    CreateSessionTime();
                }
                BelvoraSession.SessionTimings.SessionStartTime = dateTime;
            });
        }
        /// <summary>
        /// This sets a session timing property, creating the timings if missing. 
        /// </summary>
        public void SetSessionDuration(TimeSpan sessionDuration)
        {
            
            _lock.ExecuteWithWriteLock(() =>
            {
                if (BelvoraSession.SessionTimings == null)
                {
                    CreateSessionTime();
                }
                BelvoraSession.SessionTimings.SessionDuration = sessionDuration;
            });
        }
        /// <summary>
        /// This sets a session timing property if not null. 
        /// </summary>
        public void SetSessionStopTime(DateTime stopTime)
        {
            _lock.ExecuteWithWriteLock(() =>
            {
                // Unlike the start and duration setters, this never creates timings. Without
                // timings the stop time is dropped.
                if (BelvoraSession.SessionTimings == null)
                {
                    return;
                }

                // MinValue means a start time was never set, so no duration is computed. For
                // example, a start of 10:00 and a stop of 11:15 store a duration of 1:15.
                if (BelvoraSession.SessionTimings.SessionStartTime == DateTime.MinValue)
                {
                    return;
                }

                BelvoraSession.SessionTimings.SessionDuration = stopTime - BelvoraSession.SessionTimings.SessionStartTime;
            });
        }
        /// <summary>
        /// This adds a session timing that marks the time when someone loaded a scene in the level.
        /// </summary>
        public void AddLoggedSceneTime(LoggedSceneTime loggedSceneTime)
        {
            _lock.ExecuteWithWriteLock(() =>
            {
                if (BelvoraSession.SessionTimings == null)
                {
                    CreateSessionTime();
                }

                BelvoraSession.SessionTimings.LoggedSceneTimes.Add(loggedSceneTime);
            });
        }
        /// <summary>
        /// Takes no lock. Callers must already hold the write lock.
        /// </summary>
        private void CreateSessionTime()
        {
            BelvoraSession.SessionTimings = new SessionTimings();
        }
        
        /// <summary>
        /// Add a speech event for a player. The userID must link to an existing player/user.
        /// </summary>
        public void AddSpeechEvent(ulong userID, SpeechEvent speechEvent)
        {
            AddSpeechEvent(GetPlayerByUserID(userID), speechEvent);
        }
        /// <summary>
        /// Add a speech event for a player. The player must exist.
        /// </summary>
        public void AddSpeechEvent(PlayerInSession player, SpeechEvent speechEvent)
        {
            if (player == null)
            {
                Log.LogError(this + " No player given.");
                return;
            }
            _lock.ExecuteWithWriteLock(() =>
            {
                // A player whose list is null gets nothing added. The event is only logged and not
                // stored.
                if (player.SpeechEvents == null)
                {
                    Log.LogError(this + " No speech events exist for the player.");
                    return;
                }

                player.SpeechEvents.Add(speechEvent);
            });
        }
        /// <summary>
        /// Add a movement for a player. The userID must link to an existing player/user.
        /// </summary>
        public void AddMovement(ulong userID, Movement movement)
        {
            AddMovement(GetPlayerByUserID(userID), movement);
        }
        /// <summary>
        /// Add a movement for a player. The player must exist.
        /// </summary>
        public void AddMovement(PlayerInSession player, Movement movement)
        {
            if (player == null)
            {
                Log.LogError(this + " No player given.");
                return;
            }
            _lock.ExecuteWithWriteLock(() =>
            {
                if (player.Movements == null)
                {
                    Log.LogError(this + " No movements exist for the player.");
                    return;
                }

                player.Movements.Add(movement);
            });
        }
        /// <summary>
        /// Add an interaction event for a player. The userID must link to an existing player/user.
        /// </summary>
        public void AddInteractionEvent(ulong userID, InteractionEvent interactionEvent)
        {
            AddInteractionEvent(GetPlayerByUserID(userID), interactionEvent);
        }
        /// <summary>
        /// Add an interaction event for a player. The player must exist.
        /// </summary>
        public void AddInteractionEvent(PlayerInSession player, InteractionEvent interactionEvent)
        {
            if (player == null)
            {
                Log.LogError(this + " No player given.");
                return;
            }
            _lock.ExecuteWithWriteLock(() =>
            {
                if (player.InteractionEvents == null)
                {
                    Log.LogError(this + " No interaction events exist for the player.");
                    return;
                }

                player.InteractionEvents.Add(interactionEvent);
            });
        }
        /// <summary>
        /// Add a player personality analysis for a player. The player must exist.
        /// </summary>
        public void AddPlayerPersonality(PlayerInSession player, PlayerPersonality playerPersonality)
        {
            if (player == null)
            {
                Log.LogError(this + " No player given.");
                return;
            }
            _lock.ExecuteWithWriteLock(() =>
            {
                if (player.PlayerPersonalities == null)
                {
                    Log.LogError(this + " No personalities exist for the player.");
                    return;
                }

                player.PlayerPersonalities.Add(playerPersonality);
            });
        }

        /// <summary>
        /// The session ID that got saved to the database by ExitServer. Helps with finding the session in the database.
        /// </summary>
        public ushort? GetSessionSaveID()
        {
            // Stays null until UpdateSessionSaveID is called, and is reset by ClearSession.
            return _lock.ExecuteWithReadLock(() => _sessionSaveID);
        }

        /// <summary>
        /// Tries to find a player by userID. Is suspected to only return null if no player with the ID has been found.
        /// </summary>
        public PlayerInSession GetPlayerByUserID(ulong userID)
        {
            // ID 0 is treated as "no user" and is never searched for.
            if (userID == 0)
            {
                Log.LogError(this + " ID 0 is not valid for users!");
                return null;
            }

            return _lock.ExecuteWithReadLock(() =>
            {
                // Players without a user are skipped. If several players share an ID, the first
                // one in list order wins.
                foreach (var player in BelvoraSession.Players)
                {
                    if (player.User != null && player.User.UserID == userID)
                    {
                        return player;
                    }
                }

                return null;
            });
        }
        /// <summary>
        /// Tries to find a client by clientID. Is suspected to only return null if no client with the ID has been found.
        /// </summary>
        public BelvoraClient GetBelvoraClientByClientID(ushort clientID)
        {
            // ID 0 is treated as "no client", so clients created with the default ID of 0 cannot
            // be found here.
            if (clientID == 0)
            {
                Log.LogError(this + " ID 0 is not valid for clients!");
                return null;
            }

            return _lock.ExecuteWithReadLock(() =>
            {
                foreach (var client in BelvoraSession.Clients)
                {
                    if (client.ClientId == clientID)
                    {
                        return client;
                    }
                }
                return null;
            });
            
        }
        /// <summary>
        /// Returns the probable count of players. Never lower than zero.
        /// </summary>
        public int GetPlayerCount()
        {
            // Returns 0 when there is no session or no player list, so callers never get a
            // negative or null count.
            return _lock.ExecuteWithReadLock(() => BelvoraSession?.Players == null ? 0 : BelvoraSession.Players.Count);
        }
        public PlayerInSession GetPlayerByBelvoraClient(BelvoraClient belvoraClient)
        {
            if (belvoraClient == null)
            {
                Log.LogError(this + " No client given!");
                return null;
            }
            return _lock.ExecuteWithReadLock(() =>
            {
                foreach (var player in BelvoraSession.Players)
                {
                    foreach (var clientUsage in player.ClientUsage)
                    {
                        // An end time of DateTime.MaxValue marks a usage that is still open. Only
                        // the client's current user matches, not earlier users of the same client.
                        if (clientUsage.UsedClient.IsEqual(belvoraClient) && clientUsage.TimeUsageEnd == DateTime.MaxValue)
                        {
                            return player;
                        }
                    }
                }

                return null;
            });
        }
        public BelvoraClient GetBelvoraClientByPlayer(PlayerInSession player)
        {
            if (player == null)
            {
                Log.LogError(this + " No player given!");
                return null;
            }

            return _lock.ExecuteWithReadLock(() =>
            {
                var clientUsages = player.ClientUsage;
                if (clientUsages == null)
                {
                    return null;
                }
                // An open usage has end time MaxValue. The first one found is the player's current
                // client, or null if the player has none.
                var clientUsage = (from cu in clientUsages where cu.TimeUsageEnd == DateTime.MaxValue select cu).FirstOrDefault();
                return clientUsage?.UsedClient;
            });
        }

        public bool GetErrorFlag()
        {
            return _lock.ExecuteWithReadLock(() => BelvoraSession.WasErrorRaisedDuringSession);
        }

        /// <summary>
        /// Returns min value timestamp if there is no timing set.
        /// </summary>
        public DateTime GetSessionStartTime()
        {
            // MinValue is also what SetSessionStopTime treats as "never started".
            return _lock.ExecuteWithReadLock(() => BelvoraSession.SessionTimings != null ? BelvoraSession.SessionTimings.SessionStartTime : DateTime.MinValue);
        }

        /// <summary>
        /// This creates a new client and links it into the session.
        /// </summary>
        public BelvoraClient CreateNewBelvoraClient(string computerHostName, ushort clientId = 0)
        {
            // The default ID of 0 cannot be looked up by GetBelvoraClientByClientID. The client is
            // added without a duplicate check, unlike AddBelvoraClientIfAbsent.
            var newClient = new BelvoraClient {ClientId = clientId, ComputerHostName = computerHostName};
            _lock.ExecuteWithWriteLock(() => BelvoraSession.Clients.Add(newClient));
            return newClient;
        }

        /// <summary>
        /// This creates a new player including users and links it into the session.
        /// </summary>
        public PlayerInSession CreateNewPlayer(ulong userID, string userName)
        {
            // Added without checking whether a player with this user ID already exists. Lookups
            // return the earlier one.
            var player = new PlayerInSession {User = new BelvoraUser {UserID = userID, UserName = userName}};
            _lock.ExecuteWithWriteLock(() => BelvoraSession.Players.Add(player));
            return player;
        }

        /// <summary>
        /// This creates a new avatar and links it to the player with the given userID.
        /// </summary>
        public BelvoraAvatar CreateNewAvatar(ulong userID)
        {
            var player = GetPlayerByUserID(userID);
            if (player == null)
            {
                Log.LogError(this + $" Couldn't find player for given userID {userID}!");
                return null;
            }

            var newAvatar = new BelvoraAvatar();
            
            _lock.ExecuteWithWriteLock(() => player.Avatars.Add(newAvatar));
            return newAvatar;
        }
        public void AddBelvoraClientIfAbsent(BelvoraClient belvoraClient)
        {
            if (belvoraClient == null)
            {
                Log.LogError(this + " No client given!");
                return;
            }

            _lock.ExecuteWithWriteLock(() =>
            {
                // Equality is decided by IsEqual, not by reference, so an equal client that is a
                // different object is not added again.
                if (BelvoraSession.Clients.FirstOrDefault(client => client.IsEqual(belvoraClient)) == null)
                {
                    BelvoraSession.Clients.Add(belvoraClient);
                }
            });
        }

        public byte[] SerializeBelvoraSession()
        {
            return _lock.ExecuteWithReadLock(() => _belvoraSerializer.SerializeValueWithNames(BelvoraSession));
        }
        public void DeserializeBelvoraSession(byte[] content)
        {
            if (content == null)
            {
                Log.LogError(this + " No data to deserialize given!");
                return;
            }
            _lock.ExecuteWithWriteLock(() =>
            {
                _belvoraSerializer.DeserializeValueWithNames(content, 0, out var belvoraSession);
                // Replaces the whole session, unlike UpdateSession, which merges values.
                // Deserialization errors are not caught here, and the saved session ID is left
                // unchanged.
                BelvoraSession = belvoraSession;
            });
        }

        
        /// <summary>
        /// Tries to find a matching player to the changedPlayer and updates all player related information but keeps the user.
        /// </summary>
        public void UpdatePlayer(PlayerInSession changedPlayer)
        {
            if (changedPlayer == null)
            {
                Log.LogError(this + " No player given!");
                return;
            }
            _lock.ExecuteWithWriteLock(() =>
            {
                // Finds the player with IsEqual and merges values into it. If no player matches,
                // nothing changes and nothing is logged.
                BelvoraSession.Players.FirstOrDefault(player => player?.IsEqual(changedPlayer) == true)
                    ?.OverrideValues(changedPlayer);
            });
        }
        /// <summary>
        /// Tries to find a matching user to the changedUser and updates all user related information.
        /// </summary>
        public void UpdateUser(BelvoraUser changedUser)
        {
            if (changedUser == null)
            {
                Log.LogError(this + " No player given!");
                return;
            }
            _lock.ExecuteWithWriteLock(() =>
            {
                // Only the user object of the matching player is merged. If no player has a
                // matching user, nothing changes.
                BelvoraSession.Players.FirstOrDefault(player => player?.User?.IsEqual(changedUser) == true)
                    ?.User?.OverrideValues(changedUser);
            });

        }

        public void MarkClientAsInactive(ulong userID, BelvoraClient client)
        {
            var player = GetPlayerByUserID(userID);
            if (player == null)
            {
                Log.LogError(this + " No player given!");
                return;
            }
            if (client == null)
            {
                Log.LogError(this + " No client given!");
                return;
            }
            _lock.ExecuteWithWriteLock(() =>
            {
                // Takes the open usage of this client and stamps its end with the current UTC
                // time.
                var playerUsage = player.ClientUsage.FirstOrDefault((cu)=> cu.UsedClient.IsEqual(client) && cu.TimeUsageEnd == DateTime.MaxValue);
                if (playerUsage == null)
                {
                    Log.LogError("[BelvoraTracker] Trying to mark client as inactive that does not match the supplied client user information.");
                    return;
                }

                playerUsage.TimeUsageEnd = DateTime.UtcNow;
            });
        }

        public void UpdateClientUsage(Dictionary<ulong,BelvoraClient> belvoraClientByUserID)
        {
            // User IDs with no matching player are skipped without logging.
            foreach (var keyValuePair in belvoraClientByUserID)
            {
                var player = GetPlayerByUserID(keyValuePair.Key);
                if (player != null)
                {
                    PlayerStartedUsingOrSwitchedClient(player, keyValuePair.Value);
                }
            }
        }
        /// <summary>
        /// This adds a client as used client when not adding it but a player joins
        /// </summary>
        public void PlayerStartedUsingOrSwitchedClient(PlayerInSession player, BelvoraClient client)
        {
            if (player == null)
            {
                Log.LogError(this + " No player given!");
                return;
            }

            if (client == null)
            {
                Log.LogError(this + " No client given!");
                return;
            }

            _lock.ExecuteWithWriteLock(() =>
            {
                // A single timestamp is used for both the closing and the opening, so a switch
                // leaves no gap between the two usages.
                DateTime currentTime = DateTime.UtcNow;
                if (player.ClientUsage == null)
                {
                    player.ClientUsage = new List<PlayerClientUsage>();
                }
                // A player keeps at most one open usage. Open usages of any other client are
                // closed with the same timestamp, and an open usage of this client is kept as it
                // is.
                bool found = false;
                foreach (var clientUsage in player.ClientUsage)
                {
                    if (clientUsage.TimeUsageEnd == DateTime.MaxValue)
                    {
                        if (clientUsage.UsedClient.IsEqual(client))
                        {
                            found = true;
                        }
                        else
                        {
                            clientUsage.TimeUsageEnd = currentTime;
                        }
                    }
                }

                // A new open usage is added only when the player was not already on this client.
                // Calling this twice with the same client therefore records one usage, not two.
                if (!found)
                {
                    var newUsage = new PlayerClientUsage {UsedClient = client, TimeUsageStart = currentTime, TimeUsageEnd = DateTime.MaxValue};
                    player.ClientUsage.Add(newUsage);
                }
                
            });
        }

        public void UpdateSessionSaveID(ushort sessionSaveID)
        {
            _lock.ExecuteWithWriteLock(() => _sessionSaveID = sessionSaveID);
        }

        public override string ToString()
        {
            return "[BelvoraTracker]";
        }

        public void CalculatePlayerPersonalities()
        {
            // Runs under the write lock because the calculation changes player data in place.
            _lock.ExecuteWithWriteLock(() => BelvoraSession.CalculatePlayerPersonalities());
        }

        /// <summary>
        /// Builds a reduced copy for resuming a game. Players are rebuilt with empty speech,
        /// movement, interaction and personality lists. Timings, clients, game master, scores,
        /// hints and session data are the same object references as in the live session, not
        /// copies.
        /// </summary>
        public BelvoraSession GetSessionForRestoring()
        {
            var restoreSession = new BelvoraSession();
            _lock.ExecuteWithReadLock(() =>
            {
                restoreSession.Game = BelvoraSession.Game;
                restoreSession.LauncherVersion = BelvoraSession.LauncherVersion;
                restoreSession.GameVersion = BelvoraSession.GameVersion;
                restoreSession.Language = BelvoraSession.Language;

                foreach (var player in BelvoraSession.Players)
                {
                    var newPlayer = new PlayerInSession {User = new BelvoraUser()};
                    // OverrideValues fills the new player from the old one. The event lists are
                    // replaced only afterwards, so they end up empty whatever was copied.
                    newPlayer.OverrideValues(player);
                    newPlayer.SpeechEvents = new List<SpeechEvent>();
                    newPlayer.Movements = new List<Movement>();
                    newPlayer.InteractionEvents = new List<InteractionEvent>();
                    newPlayer.PlayerPersonalities = new List<PlayerPersonality>();
                    restoreSession.Players.Add(newPlayer);
                }

                restoreSession.SessionTimings = BelvoraSession.SessionTimings;
                restoreSession.GMComputer = BelvoraSession.GMComputer;
                restoreSession.GameMaster = BelvoraSession.GameMaster;

                restoreSession.Clients = BelvoraSession.Clients;

                restoreSession.TeamName = BelvoraSession.TeamName;
                restoreSession.TeamScores = BelvoraSession.TeamScores;

                restoreSession.Hints = BelvoraSession.Hints;

                restoreSession.IsTeleporterSession = BelvoraSession.IsTeleporterSession;

                restoreSession.SerializedSessionData = BelvoraSession.SerializedSessionData;
            });
            return restoreSession;
        }
        public byte[] GetSerializedSessionForRestoring()
        {
            var restoreSession = GetSessionForRestoring();
            // Written with names, as SerializeBelvoraSession; the clients read it with DeserializeValueWithNames.
            return _lock.ExecuteWithReadLock(() => _belvoraSerializer.SerializeValueWithNames(restoreSession));
        }
    }
}
