/*
 * Carries game and session lifecycle commands from the master client to the other clients over
 * Bifrost RPCs, raising a RegistrableAction on the receiving side for each. Session start, stop
 * and the two restore commands go only to UkiyoBifrostWorld.ClientToGame. Stop-game goes to every
 * other client, and each replies with its GameType and a dispose time fixed at construction.
 * Stop-session gets a reply with the GameType. The two restores get none. RegisterRPCs must run
 * before any send, since the RPC fields stay null until then.
 */
using ZalvaNor.Bifrost;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Util;

namespace UkiyoBifrost.Components
{
    public class SessionAndGame : IFixedUkiyoBifrostWorld
    {
        public UkiyoBifrostWorld UkiyoBifrostWorld { get; }
        public RegistrableAction StopGameAction { get; } = new RegistrableAction();
        public RegistrableAction<GameType, ushort> StopGameResponseAction { get; } = new RegistrableAction<GameType, ushort>();
        public RegistrableAction<BelvoraSession, bool> StartSessionAction { get; } = new RegistrableAction<BelvoraSession, bool>();
        public RegistrableAction StopSessionAction { get; } = new RegistrableAction();
        public RegistrableAction<GameType> StopSessionResponseAction { get; } = new RegistrableAction<GameType>();
        public RegistrableAction<BelvoraSession> RestoreGameAction { get; } = new RegistrableAction<BelvoraSession>();
        public RegistrableAction RestoreSessionAction { get; } = new RegistrableAction();

        /// <summary>
        /// The dispose time is kept readonly and returned unchanged in every stop-game reply; as a
        /// ushort it ranges from 0 to 65535 ms.
        /// </summary>
        public SessionAndGame(UkiyoBifrostWorld ukiyoBifrostWorld, ushort timeToDisposeGameInMS)
        {
            UkiyoBifrostWorld = ukiyoBifrostWorld;
            _timeToDisposeGameInMs = timeToDisposeGameInMS;
        }

        /// <summary>
        /// Unlike the other commands, this goes to all other clients, so the master may receive
        /// several stop-game responses.
        /// </summary>
        public void StopGame()
        {
            if (!UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            _rpcStopGame.SendToOtherClients();
        }

        /// <summary>
        /// playTutorial is passed through unchanged to StartSessionAction on the client.
        /// </summary>
        public void StartSession(BelvoraSession belvoraSession, bool playTutorial)
        {
            if (!UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            _rpcStartSession.SendToClient(UkiyoBifrostWorld.ClientToGame, belvoraSession, playTutorial);
        }

        public void StopSession()
        {
            if (!UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            _rpcStopSession.SendToClient(UkiyoBifrostWorld.ClientToGame);
        }

        public void RestoreGame(BelvoraSession belvoraSession)
        {
            if (!UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            _rpcRestoreGame.SendToClient(UkiyoBifrostWorld.ClientToGame, belvoraSession);
        }

        public void RestoreSession()
        {
            if (!UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            _rpcRestoreSession.SendToClient(UkiyoBifrostWorld.ClientToGame);
        }

        readonly ushort _timeToDisposeGameInMs;

        /// <summary>
        /// Null until RegisterRPCs runs; a public send method called earlier throws
        /// NullReferenceException.
        /// </summary>
        private BifrostRPC _rpcStopGame;
        private BifrostRPC<GameType, ushort> _rpcStopGameResponse;

        private BifrostRPC<BelvoraSession, bool> _rpcStartSession;

        private BifrostRPC _rpcStopSession;
        private BifrostRPC<GameType> _rpcStopSessionResponse;

        private BifrostRPC<BelvoraSession> _rpcRestoreGame;
        private BifrostRPC _rpcRestoreSession;
        public void RegisterRPCs()
        {
            _rpcStopGame = new BifrostRPC(
                UkiyoBifrostWorld.Network,
                OnStopGame);
            // The response RPCs have no public sender; only the OnStopGame and OnStopSession
            // handlers reply through them.
            _rpcStopGameResponse = new BifrostRPC<GameType, ushort>(
                UkiyoBifrostWorld.Network,
                OnStopGameResponse);

            _rpcStartSession = new BifrostRPC<BelvoraSession, bool>(
                UkiyoBifrostWorld.Network,
                OnStartSession);

            _rpcStopSession = new BifrostRPC(
                UkiyoBifrostWorld.Network,
                OnStopSession);
            _rpcStopSessionResponse = new BifrostRPC<GameType>(
                UkiyoBifrostWorld.Network,
                OnStopSessionResponse);

            _rpcRestoreGame = new BifrostRPC<BelvoraSession>(
                UkiyoBifrostWorld.Network,
                OnRestoreGame);
            _rpcRestoreSession = new BifrostRPC(
                UkiyoBifrostWorld.Network,
                OnRestoreSession);
        }
        [RPC]
        private void OnStopGame(BifrostClient sender)
        {
            // The reply is sent before StopGameAction is raised; a world built with 3000 tells the
            // master 3000 ms.
            _rpcStopGameResponse.SendToMasterClient(UkiyoBifrostWorld.GameType, _timeToDisposeGameInMs);

            StopGameAction.BeginInvoke();
        }

        [RPC]
        private void OnStopGameResponse(BifrostClient sender, GameType stoppedGame, ushort value)
        {
            // Fires once per responding client, carrying that client's game type and dispose time.
            StopGameResponseAction.BeginInvoke(stoppedGame, value);
        }

        [RPC]
        private void OnStartSession(BifrostClient sender, BelvoraSession belvoraSession, bool playTutorial)
        {
            StartSessionAction.BeginInvoke(belvoraSession, playTutorial);
        }

        [RPC]
        private void OnStopSession(BifrostClient sender)
        {
            // Here the action runs through Invoke before the reply is sent, the reverse of the
            // order in OnStopGame.
            StopSessionAction.Invoke();

            _rpcStopSessionResponse.SendToMasterClient(UkiyoBifrostWorld.GameType);
        }

        [RPC]
        private void OnStopSessionResponse(BifrostClient sender, GameType gameType)
        {
            StopSessionResponseAction.BeginInvoke(gameType);
        }

        [RPC]
        private void OnRestoreGame(BifrostClient sender, BelvoraSession belvoraSession)
        {
            // The restore commands are one-way; neither handler sends a reply to the master.
            RestoreGameAction.BeginInvoke(belvoraSession);
        }

        [RPC]
        private void OnRestoreSession(BifrostClient sender)
        {
            RestoreSessionAction.BeginInvoke();
        }
    }
}
