using ZalvaNor.Bifrost;
using ZalvaNor.Belvora.Avatar;
using ZalvaNor.Belvora.GameEvents;
using ZalvaNor.Belvora.Hint;
using ZalvaNor.Belvora.Score;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.User;
using ZalvaNor.Util;

namespace UkiyoBifrost.Components
{
    /// <summary>
    /// Carries Belvora data between peers in two directions. The master sends the session to all
    /// other clients, and sends team name, user and language to ClientToGame only. Non-master peers
    /// stream a save request, scene times, scores, hints, avatars, speech, movement, interaction
    /// and serialized data to the master. Every send method returns silently when it is called on
    /// the wrong side.
    /// </summary>
    public class BelvoraStream : IFixedUkiyoBifrostWorld
    {
        public UkiyoBifrostWorld UkiyoBifrostWorld { get; }

        /// <summary>
        /// An action, that is invoked when the session should be saved.
        /// </summary>
        public RegistrableAction SaveBelvoraSessionAction { get; } = new RegistrableAction();

        /// <summary>
        /// An action, that is invoked when a new <see cref="BelvoraSession"/> is sent.
        /// </summary>
        public RegistrableAction<BelvoraSession> UpdateBelvoraSessionAction { get; } = new RegistrableAction<BelvoraSession>();

        /// <summary>
        /// An action, that is invoked when an updated team name is sent.
        /// </summary>
        public RegistrableAction<string> UpdateTeamNameAction { get; } = new RegistrableAction<string>();

        /// <summary>
        /// An action, that is invoked when an updated <see cref="BelvoraUser"/> is sent.
        /// </summary>
        public RegistrableAction<BelvoraUser> UpdateUserAction { get; } = new RegistrableAction<BelvoraUser>();

        /// <summary>
        /// An action, that is invoked when an updated <see cref="Language"/> file is sent.
        /// </summary>
        public RegistrableAction<Language> UpdateLanguageAction { get; } = new RegistrableAction<Language>();

        /// <summary>
        /// An action, that is invoked when an updated <see cref="LoggedSceneTime"/> file is sent.
        /// </summary>
        public RegistrableAction<LoggedSceneTime> StreamLoggedSceneTimeAction { get; } = new RegistrableAction<LoggedSceneTime>();

        /// <summary>
        /// An action, that is invoked when an updated <see cref="BelvoraScore"/> file is sent.
        /// </summary>
        public RegistrableAction<BelvoraScore> StreamTeamScoreAction { get; } = new RegistrableAction<BelvoraScore>();

        /// <summary>
        /// An action, that is invoked when an updated <see cref="BelvoraHint"/> file is sent.
        /// </summary>
        public RegistrableAction<BelvoraHint> StreamHintAction { get; } = new RegistrableAction<BelvoraHint>();

        /// <summary>
        /// An action, that is invoked when updated serialized <see cref="SessionData"/> is sent.
        /// </summary>
        public RegistrableAction<byte[]> StreamSerializedSessionDataAction { get; } = new RegistrableAction<byte[]>();

        /// <summary>
        /// An action, that is invoked when an updated <see cref="BelvoraAvatar"/> is sent.
        /// </summary>
        public RegistrableAction<ulong, BelvoraAvatar> StreamBelvoraAvatarAction { get; } = new RegistrableAction<ulong, BelvoraAvatar>();

        /// <summary>
        /// An action, that is invoked when an updated <see cref="BelvoraScore"/> file is sent.
        /// </summary>
        public RegistrableAction<ulong, BelvoraScore> StreamPlayerScoreAction { get; } = new RegistrableAction<ulong, BelvoraScore>();

        /// <summary>
        /// An action, that is invoked when an a <see cref="SpeechEvent"/> is sent.
        /// </summary>
        public RegistrableAction<ulong, SpeechEvent> StreamSpeechEventAction { get; } = new RegistrableAction<ulong, SpeechEvent>();

        /// <summary>
        /// An action, that is invoked when an updated <see cref="Movement"/> is sent.
        /// </summary>
        public RegistrableAction<ulong, Movement> StreamMovementsAction { get; } = new RegistrableAction<ulong, Movement>();

        /// <summary>
        /// An action, that is invoked when an a <see cref="InteractionEvent"/> is sent.
        /// </summary>
        public RegistrableAction<ulong, InteractionEvent> StreamInteractionEventAction { get; } = new RegistrableAction<ulong, InteractionEvent>();

        /// <summary>
        /// An action, that is invoked when updated serialized <see cref="PlayerData"/> is sent.
        /// </summary>
        public RegistrableAction<ulong, byte[]> StreamSerializedPlayerDataAction { get; } = new RegistrableAction<ulong, byte[]>();
        
        /// <summary>
        /// These fields stay null until RegisterRPCs runs. Any send method called before that
        /// dereferences null.
        /// </summary>
        private BifrostRPC _rpcSaveBelvoraSession;
        private BifrostRPC<BelvoraSession> _rpcUpdateBelvoraSession;
        private BifrostRPC<string> _rpcUpdateTeamName;
        private BifrostRPC<BelvoraUser> _rpcUpdateBelvoraUser;
        private BifrostRPC<Language> _rpcUpdateLanguage;
        private BifrostRPC<LoggedSceneTime> _rpcStreamLoggedSceneTime;
        private BifrostRPC<BelvoraScore> _rpcStreamTeamScore;
        private BifrostRPC<BelvoraHint> _rpcStreamHint;
        private BifrostRPC<byte[]> _rpcStreamSerializedSessionData;
        private BifrostRPC<ulong, BelvoraAvatar> _rpcStreamBelvoraAvatar;
        private BifrostRPC<ulong, BelvoraScore> _rpcStreamPlayerScore;
        private BifrostRPC<ulong, SpeechEvent> _rpcStreamSpeechEvent;
        private BifrostRPC<ulong, Movement> _rpcStreamMovement;
        private BifrostRPC<ulong, InteractionEvent> _rpcStreamInteractionEvent;
        private BifrostRPC<ulong, byte[]> _rpcStreamSerializedPlayerData;

        public BelvoraStream(UkiyoBifrostWorld ukiyoBifrostWorld)
        {
            this.UkiyoBifrostWorld = ukiyoBifrostWorld;
        }

        /// <summary>
        /// This method may be used to tell the master <see cref="BifrostClient"/> to save the session.
        /// <para>Note: It is the caller's duty to send the updated session.</para>
        /// </summary>
        public void SaveBelvoraSession()
        {
            // Only non-master peers can ask for a save, and the request carries no data. The
            // session itself has to be sent separately.
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            _rpcSaveBelvoraSession.SendToMasterClient();
        }

        /// <summary>
        /// This method may be used to send an updated <see cref="BelvoraSession"/> to all other clients
        /// </summary>
        /// <param name="belvoraSession">The updated <see cref="BelvoraSession"/>. Note: This object must have been loaded from the master's root data.</param>
        public void UpdateBelvoraSession(BelvoraSession belvoraSession)
        {
            // Only the master broadcasts the session. On any other peer this call is dropped
            // without notice.
            if (!UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            // Goes to every client except the master itself, so the master's own
            // UpdateBelvoraSessionAction is not fired by this call.
            _rpcUpdateBelvoraSession.SendToOtherClients(belvoraSession);
        }

        /// <summary>
        /// This method may be used to send an updated team name to <see cref="UkiyoBifrostWorld.ClientToGame"/>
        /// </summary>
        /// <param name="teamName">The updated team name.</param>
        public void UpdateTeamName(string teamName)
        {
            if (!UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            // The target is whichever client the handshake registered last. Before any handshake
            // has happened, ClientToGame is null.
            _rpcUpdateTeamName.SendToClient(UkiyoBifrostWorld.ClientToGame, teamName);
        }

        /// <summary>
        /// This method may be used to send an updated <see cref="BelvoraUser"/> to <see cref="UkiyoBifrostWorld.ClientToGame"/>
        /// </summary>
        /// <param name="belvoraUser">The updated <see cref="BelvoraUser"/>.</param>
        public void UpdateUser(BelvoraUser belvoraUser)
        {
            if (!UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            // Like UpdateTeamName, this only reaches the latest game client registered by the
            // handshake.
            _rpcUpdateBelvoraUser.SendToClient(UkiyoBifrostWorld.ClientToGame, belvoraUser);
        }

        /// <summary>
        /// This method may be used to send an updated <see cref="Language"/> file to <see cref="UkiyoBifrostWorld.ClientToGame"/>
        /// </summary>
        /// <param name="language">The updated <see cref="Language"/> file.</param>
        public void UpdateLanguage(Language language)
        {
            if (!UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            // Like UpdateTeamName, this only reaches the latest game client registered by the
            // handshake.
            _rpcUpdateLanguage.SendToClient(UkiyoBifrostWorld.ClientToGame, language);
        }

        /// <summary>
        /// This method may be used to send an updated <see cref="LoggedSceneTime"/> to the master <see cref="BifrostClient"/> of this <see cref="BifrostWorld"/>
        /// </summary>
        /// <param name="loggedSceneTime">The updated <see cref="LoggedSceneTime"/>.</param>
        public void StreamLoggedSceneTime(LoggedSceneTime loggedSceneTime)
        {
            // All stream methods from here on share this guard. On the master they do nothing,
            // because the master is the receiver.
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;
            
            _rpcStreamLoggedSceneTime.SendToMasterClient(loggedSceneTime);
        }
        
        /// <summary>
        /// This method may be used to send an updated <see cref="BelvoraScore"/> to the master <see cref="BifrostClient"/> of this <see cref="BifrostWorld"/>
        /// </summary>
        /// <param name="teamScore">The updated <see cref="BelvoraScore"/>.</param>
        public void StreamTeamScore(BelvoraScore teamScore)
        {
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;
            
            _rpcStreamTeamScore.SendToMasterClient(teamScore);
        }

        /// <summary>
        /// This method may be used to send an updated <see cref="BelvoraHint"/> to the master <see cref="BifrostClient"/> of this <see cref="BifrostWorld"/>
        /// </summary>
        /// <param name="belvoraHint">The updated <see cref="BelvoraHint"/>.</param>
        public void StreamHint(BelvoraHint belvoraHint)
        {
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;
            
            _rpcStreamHint.SendToMasterClient(belvoraHint);
        }

        /// <summary>
        /// This method may be used to send serialized <see cref="SessionData"/> to the master <see cref="BifrostClient"/> of this <see cref="BifrostWorld"/>.
        /// </summary>
        /// <param name="serializedSessionData">The updated serialized <see cref="SessionData"/>.</param>
        public void StreamSerializedSessionData(byte[] serializedSessionData)
        {
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;
            
            // The bytes are passed through without being read, so their format is agreed only
            // between the sender and the handler of StreamSerializedSessionDataAction.
            _rpcStreamSerializedSessionData.SendToMasterClient(serializedSessionData);
        }
        
        /// <summary>
        /// This method may be used to send an updated <see cref="BelvoraAvatar"/> of a user denoted by the <paramref name="userID"/> to the master <see cref="BifrostClient"/> of this <see cref="BifrostWorld"/>
        /// </summary>
        /// <param name="userID">The ID of the <see cref="BelvoraPlayer"/>.</param>
        /// <param name="belvoraAvatar">The updated <see cref="BelvoraAvatar"/>.</param>
        public void StreamBelvoraAvatar(ulong userID, BelvoraAvatar belvoraAvatar)
        {
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;
            
            // The user id travels in the payload and is never checked against the sending
            // connection. The receiver relies on the sender for it.
            _rpcStreamBelvoraAvatar.SendToMasterClient(userID, belvoraAvatar);
        }

        /// <summary>
        /// This method may be used to send an updated <see cref="BelvoraScore"/> of a user denoted by the <paramref name="userID"/> to the master <see cref="BifrostClient"/> of this <see cref="BifrostWorld"/>
        /// </summary>
        /// <param name="userID">The ID of the <see cref="BelvoraPlayer"/>.</param>
        /// <param name="belvoraScore">The updated <see cref="BelvoraScore"/>.</param>
        public void StreamPlayerScore(ulong userID, BelvoraScore belvoraScore)
        {
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;
            
            _rpcStreamPlayerScore.SendToMasterClient(userID, belvoraScore);
        }

        /// <summary>
        /// This method may be used to send an updated <see cref="SpeechEvent"/> to the master <see cref="BifrostClient"/> of this <see cref="BifrostWorld"/>
        /// </summary>
        /// <param name="userID">The ID of the <see cref="BelvoraPlayer"/>.</param>
        /// <param name="speechEvent">The updated <see cref="SpeechEvent"/>.</param>
        public void StreamSpeechEvent(ulong userID, SpeechEvent speechEvent)
        {
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;
            
            _rpcStreamSpeechEvent.SendToMasterClient(userID, speechEvent);
        }

        /// <summary>
        /// This method may be used to send an updated <see cref="Movement"/> to the master <see cref="BifrostClient"/> of this <see cref="BifrostWorld"/>
        /// </summary>
        /// <param name="userID">The ID of the <see cref="BelvoraPlayer"/>.</param>
        /// <param name="movement">The updated <see cref="Movement"/>.</param>
        public void StreamMovement(ulong userID, Movement movement)
        {
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;
            
            _rpcStreamMovement.SendToMasterClient(userID, movement);
        }

        /// <summary>
        /// This method may be used to send an updated <see cref="InteractionEvent"/> to the master <see cref="BifrostClient"/> of this <see cref="BifrostWorld"/>
        /// </summary>
        /// <param name="userID">The ID of the <see cref="BelvoraPlayer"/>.</param>
        /// <param name="interactionEvent">The updated <see cref="InteractionEvent"/>.</param>
        public void StreamInteractionEvent(ulong userID, InteractionEvent interactionEvent)
        {
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;
            
            _rpcStreamInteractionEvent.SendToMasterClient(userID, interactionEvent);
        }

        /// <summary>
        /// This method may be used to send serialized <see cref="PlayerData"/> to the master <see cref="BifrostClient"/> of this <see cref="BifrostWorld"/>. It may be used if <see cref="UkiyoBifrostWorld.Network"/> is a client.
        /// </summary>
        /// <param name="serializedPlayerData">The updated serialized <see cref="PlayerData"/>.</param>
        public void StreamSerializedPlayerData(ulong userID, byte[] serializedPlayerData)
        {
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            // The bytes are passed through unread, keyed by the user id from the payload.
            _rpcStreamSerializedPlayerData.SendToMasterClient(userID, serializedPlayerData);
        }

        /// <summary>
        /// Call this once, after construction and before any send. Each RPC is bound to this
        /// world's Network and to one handler below.
        /// </summary>
        public void RegisterRPCs()
        {
            _rpcSaveBelvoraSession = new BifrostRPC(UkiyoBifrostWorld.Network, OnSaveBelvoraSession);
            _rpcUpdateBelvoraSession = new BifrostRPC<BelvoraSession>(UkiyoBifrostWorld.Network, OnUpdateBelvoraSession);
            _rpcUpdateTeamName = new BifrostRPC<string>(UkiyoBifrostWorld.Network, OnUpdateTeamName);
            _rpcUpdateBelvoraUser = new BifrostRPC<BelvoraUser>(UkiyoBifrostWorld.Network, OnUpdateBelvoraUser);
            _rpcUpdateLanguage = new BifrostRPC<Language>(UkiyoBifrostWorld.Network, OnUpdateLanguage);
            _rpcStreamLoggedSceneTime = new BifrostRPC<LoggedSceneTime>(UkiyoBifrostWorld.Network, OnStreamLoggedSceneTime);
            _rpcStreamTeamScore = new BifrostRPC<BelvoraScore>(UkiyoBifrostWorld.Network, OnStreamTeamScore);
            _rpcStreamHint = new BifrostRPC<BelvoraHint>(UkiyoBifrostWorld.Network, OnStreamHint);
            _rpcStreamSerializedSessionData = new BifrostRPC<byte[]>(UkiyoBifrostWorld.Network, OnStreamSerializedSessionData);
            _rpcStreamBelvoraAvatar = new BifrostRPC<ulong, BelvoraAvatar>(UkiyoBifrostWorld.Network, OnStreamBelvoraAvatar);
            _rpcStreamPlayerScore = new BifrostRPC<ulong, BelvoraScore>(UkiyoBifrostWorld.Network, OnStreamPlayerScore);
            _rpcStreamSpeechEvent = new BifrostRPC<ulong, SpeechEvent>(UkiyoBifrostWorld.Network, OnStreamSpeechEvent);
            _rpcStreamMovement = new BifrostRPC<ulong, Movement>(UkiyoBifrostWorld.Network, OnStreamMovement);
            _rpcStreamInteractionEvent = new BifrostRPC<ulong, InteractionEvent>(UkiyoBifrostWorld.Network, OnStreamInteractionEvent);
            _rpcStreamSerializedPlayerData = new BifrostRPC<ulong, byte[]>(UkiyoBifrostWorld.Network, OnStreamSerializedPlayerData);
        }

        [RPC]
        private void OnSaveBelvoraSession(BifrostClient sender)
        {
            // The sender is ignored, so a save request from any connected client triggers the same
            // action.
            SaveBelvoraSessionAction.BeginInvoke();
        }

        [RPC]
        private void OnUpdateBelvoraSession(BifrostClient sender, BelvoraSession belvoraSession)
        {
            // The session object is handed on as received. Whatever checks it needs fall to the
            // action's listeners.
            UpdateBelvoraSessionAction.BeginInvoke(belvoraSession);
        }
        
        [RPC]
        private void OnUpdateTeamName(BifrostClient sender, string teamName)
        {
            UpdateTeamNameAction.BeginInvoke(teamName);
        }
        
        [RPC]
        private void OnUpdateBelvoraUser(BifrostClient sender, BelvoraUser belvoraUser)
        {
            UpdateUserAction.BeginInvoke(belvoraUser);
        }

        [RPC]
        private void OnUpdateLanguage(BifrostClient sender, Language language)
        {
            UpdateLanguageAction.BeginInvoke(language);
        }

        [RPC]
        private void OnStreamLoggedSceneTime(BifrostClient sender, LoggedSceneTime loggedSceneTime)
        {
            StreamLoggedSceneTimeAction.BeginInvoke(loggedSceneTime);
        }
        
        [RPC]
        private void OnStreamTeamScore(BifrostClient sender, BelvoraScore teamScore)
        {
            StreamTeamScoreAction.BeginInvoke(teamScore);
        }

        [RPC]
        private void OnStreamHint(BifrostClient sender, BelvoraHint belvoraHint)
        {
            StreamHintAction.BeginInvoke(belvoraHint);
        }

        [RPC]
        private void OnStreamSerializedSessionData(BifrostClient sender, byte[] serializedSessionData)
        {
            StreamSerializedSessionDataAction.BeginInvoke(serializedSessionData);
        }

        [RPC]
        private void OnStreamBelvoraAvatar(BifrostClient sender, ulong userID, BelvoraAvatar belvoraAvatar)
        {
            // In this and the other per-user handlers, the sender connection is dropped and only
            // the user id from the payload identifies the player.
            StreamBelvoraAvatarAction.BeginInvoke(userID, belvoraAvatar);
        }

        [RPC]
        private void OnStreamPlayerScore(BifrostClient sender, ulong userID, BelvoraScore belvoraScore)
        {
            StreamPlayerScoreAction.BeginInvoke(userID, belvoraScore);
        }

        [RPC]
        private void OnStreamSpeechEvent(BifrostClient sender, ulong userID, SpeechEvent speechEvent)
        {
            StreamSpeechEventAction.BeginInvoke(userID, speechEvent);
        }

        [RPC]
        private void OnStreamMovement(BifrostClient sender, ulong userID, Movement movement)
        {
            // The action's name differs from the RPC's name, StreamMovementsAction against
            // StreamMovement. Register on the action name shown here.
            StreamMovementsAction.BeginInvoke(userID, movement);
        }

        [RPC]
        private void OnStreamInteractionEvent(BifrostClient sender, ulong userID, InteractionEvent interactionEvent)
        {
            StreamInteractionEventAction.BeginInvoke(userID, interactionEvent);
        }

        [RPC]
        private void OnStreamSerializedPlayerData(BifrostClient sender, ulong userID, byte[] serializedPlayerData)
        {
            StreamSerializedPlayerDataAction.BeginInvoke(userID, serializedPlayerData);
        }
    }
}
