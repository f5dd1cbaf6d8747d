/*
 * Subscribes private handlers to ten actions on a connection's BelvoraStream and relays what
 * arrives into a BelvoraTracker. Data takes one path: the game streams an item, the action's
 * master listener calls the matching handler, and the handler passes the item on to a tracker
 * method, sometimes logging it first. The save request is the one exception: it carries no data
 * and instead raises SaveSessionAction for outside code. The two fields are set once in the
 * constructor. Call RegisterListeners before any traffic is expected, and DeregisterListeners when
 * done.
 */
using ZalvaNor.Belvora;
using ZalvaNor.Belvora.Avatar;
using ZalvaNor.Belvora.GameEvents;
using ZalvaNor.Belvora.Hint;
using ZalvaNor.Belvora.Score;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Util;
using System;
using UkiyoBifrost;

namespace ZalvaNor.LauncherCore.Networking
{
    /// <summary>
    /// Forwards everything the game streams over the connection's BelvoraStream to the tracker, and
    /// raises SaveSessionAction when the game asks for a save.
    /// </summary>
    public class BelvoraStreamConnector
    {
        /// <summary>
        /// Read again on every register and deregister call, so both methods reach the actions
        /// through whatever BelvoraStream the connection holds at that moment.
        /// </summary>
        private UkiyoBifrostWorld _connection;
        private BelvoraTracker _tracker;

        /// <summary>
        /// Raised only by HandleBelvoraSaveRequest. Code that should perform the save registers on
        /// this, because the connector itself stores nothing.
        /// </summary>
        public RegistrableAction SaveSessionAction { get; } = new RegistrableAction();

        /// <summary>
        /// Neither argument is checked for null. A null tracker goes unnoticed until the first
        /// handler runs.
        /// </summary>
        public BelvoraStreamConnector(UkiyoBifrostWorld connection, BelvoraTracker tracker)
        {
            this._connection = connection;
            this._tracker = tracker;
        }

        #region packet listeners
        /// <summary>
        /// Requires a non-null connection, since BelvoraStream is read without a null check. Pair
        /// each call with DeregisterListeners so the handlers stop reaching the tracker.
        /// </summary>
        public void RegisterListeners()
        {
            _connection.BelvoraStream.SaveBelvoraSessionAction.Listener.RegisterMasterListener(HandleBelvoraSaveRequest);
            _connection.BelvoraStream.StreamPlayerScoreAction.Listener.RegisterMasterListener(HandleNewPlayerScore);
            _connection.BelvoraStream.StreamBelvoraAvatarAction.Listener.RegisterMasterListener(HandleNewAvatar);
            _connection.BelvoraStream.StreamSerializedSessionDataAction.Listener.RegisterMasterListener(HandleNewSerializedSessionData);
            _connection.BelvoraStream.StreamSerializedPlayerDataAction.Listener.RegisterMasterListener(HandleNewSerializedPlayerData);
            _connection.BelvoraStream.StreamLoggedSceneTimeAction.Listener.RegisterMasterListener(HandleNewLoggedSceneTime);
            _connection.BelvoraStream.StreamSpeechEventAction.Listener.RegisterMasterListener(HandleNewSpeechEvent);
            _connection.BelvoraStream.StreamMovementsAction.Listener.RegisterMasterListener(HandleNewMovementEvent);
            _connection.BelvoraStream.StreamInteractionEventAction.Listener.RegisterMasterListener(HandleNewInteractionEvent);
            _connection.BelvoraStream.StreamHintAction.Listener.RegisterMasterListener(HandleNewHint);
        }

        /// <summary>
        /// Each removal passes the same method group that RegisterListeners added, so the handlers
        /// match and are detached. The ?. on _connection lets this run when no connection was
        /// given, but BelvoraStream itself must not be null.
        /// </summary>
        public void DeregisterListeners()
        {
            _connection?.BelvoraStream.SaveBelvoraSessionAction.Listener.DeregisterMasterListener(HandleBelvoraSaveRequest);
            _connection?.BelvoraStream.StreamPlayerScoreAction.Listener.DeregisterMasterListener(HandleNewPlayerScore);
            _connection?.BelvoraStream.StreamBelvoraAvatarAction.Listener.DeregisterMasterListener(HandleNewAvatar);
            _connection?.BelvoraStream.StreamSerializedSessionDataAction.Listener.DeregisterMasterListener(HandleNewSerializedSessionData);
            _connection?.BelvoraStream.StreamSerializedPlayerDataAction.Listener.DeregisterMasterListener(HandleNewSerializedPlayerData);
            _connection?.BelvoraStream.StreamLoggedSceneTimeAction.Listener.DeregisterMasterListener(HandleNewLoggedSceneTime);
            _connection?.BelvoraStream.StreamSpeechEventAction.Listener.DeregisterMasterListener(HandleNewSpeechEvent);
            _connection?.BelvoraStream.StreamMovementsAction.Listener.DeregisterMasterListener(HandleNewMovementEvent);
            _connection?.BelvoraStream.StreamInteractionEventAction.Listener.DeregisterMasterListener(HandleNewInteractionEvent);
            _connection?.BelvoraStream.StreamHintAction.Listener.DeregisterMasterListener(HandleNewHint);
        }

        /// <summary>
        /// Interaction and movement events are keyed by the player that the tracker resolves from
        /// the user ID, while speech, avatar, score and serialized player data pass the raw ID
        /// instead.
        /// </summary>
        private void HandleNewInteractionEvent(ulong userID, InteractionEvent interactionEvent)
        {
            _tracker.AddInteractionEvent(_tracker.GetPlayerByUserID(userID), interactionEvent); 
        }

        private void HandleNewMovementEvent(ulong userID, Movement movementEvent)
        {
            _tracker.AddMovement(_tracker.GetPlayerByUserID(userID), movementEvent);
        }

        private void HandleNewSpeechEvent(ulong userID, SpeechEvent speechEvent)
        {
            _tracker.AddSpeechEvent(userID, speechEvent); //tracking side will figure it out 
        }

        /// <summary>
        /// Scene times carry no user ID, so the tracker records them for the session as a whole.
        /// </summary>
        private void HandleNewLoggedSceneTime(LoggedSceneTime loggedSceneTime)
        {
            Log.LogInfo($"[BelvoraHandler] Received new logged scene time {loggedSceneTime}");
            _tracker.AddLoggedSceneTime(loggedSceneTime);
        }

        /// <summary>
        /// BitConverter.ToString writes each byte as a hex pair joined by hyphens; for example,
        /// bytes 0x0A and 0xFF log as "0A-FF". The log line therefore grows by about three
        /// characters per byte. A null array throws here, before the tracker sees it.
        /// </summary>
        private void HandleNewSerializedSessionData(byte[] serializedData)
        {
            Log.LogInfo("Received new serialized Session Data : " + BitConverter.ToString(serializedData));
            _tracker.SetSerializedSessionData(serializedData);
        }

        /// <summary>
        /// Logged the same way as session data, but the tracker stores this data against the given
        /// user ID.
        /// </summary>
        private void HandleNewSerializedPlayerData(ulong userID, byte[] serializedData)
        {
            Log.LogInfo($"Received new serialized Data for {userID}: {BitConverter.ToString(serializedData)}");
            _tracker.SetSerializedPlayerData(userID, serializedData);
        }

        /// <summary>
        /// The avatar's own ToString supplies the text in the log line.
        /// </summary>
        private void HandleNewAvatar(ulong userID, BelvoraAvatar avatar)
        {
            Log.LogInfo($"Received new avatar for player {userID}: {avatar}");
            _tracker.AddAvatar(userID, avatar);
        }

        /// <summary>
        /// The log line omits the user ID, so scores from different players look alike in the log.
        /// The tracker still receives the ID.
        /// </summary>
        private void HandleNewPlayerScore(ulong userID, BelvoraScore score)
        {
            Log.LogInfo($"Received score from game: {score}");
            _tracker.AddPlayerScore(userID, score);
        }

        /// <summary>
        /// Nothing reaches the tracker here. Whatever work the save needs is left to the listeners
        /// registered on SaveSessionAction.
        /// </summary>
        private void HandleBelvoraSaveRequest()
        {
            this.SaveSessionAction.BeginInvoke();
        }

        /// <summary>
        /// Like scene times, hints arrive without a user ID and are added to the tracker without
        /// being tied to a player.
        /// </summary>
        private void HandleNewHint(BelvoraHint hint)
        {
            Log.LogInfo($"Received hint from game: {hint}");
            _tracker.AddHint(hint);
        }
        #endregion
    }
}
