/*
 * Runs a loopback test of the launcher RPC layer inside one process. A server world and a client
 * world are started on localhost, serializers are hooked up on both, and each of two
 * LauncherConnector instances registers its RPCs on its own world's network. Each check registers
 * a listener on one of _receivingConnector's actions, sends the matching message through
 * _sendingConnector, and blocks on a ManualResetEvent until the listener fires or a timeout
 * passes. Verify then throws if the values did not match. The static worlds and connectors are
 * shared by all checks, so SetUpConnectors must run before any check and TearDownConnection after
 * them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZalvaNor.Serialization;
using ZalvaNor.Bifrost;
using ZalvaNor.Belvora.Serialization;
using ZalvaNor.Belvora.Session;
using ZalvaNor.LauncherCore.Networking;
using ZalvaNor.Math;
using System.Linq;

namespace LauncherCore.Testing
{
    public static class TestLauncherConnector
    {
        /// <summary>
        /// One version value is passed to both worlds, so server and client are built with the same
        /// version.
        /// </summary>
        private static SerializableVersion _testVersion = SerializableVersion.STANDARD_VERSION;

        /// <summary>
        /// Only _receivingConnector gets listeners and only _sendingConnector sends, so every check
        /// measures one direction of a round trip.
        /// </summary>
        private static LauncherConnector _sendingConnector = new LauncherConnector();
        private static LauncherConnector _receivingConnector = new LauncherConnector();

        /// <summary>
        /// These stay null until SetUpConnectors runs; the checks and TearDownConnection
        /// dereference them and throw NullReferenceException if called earlier.
        /// </summary>
        private static BifrostWorld _receivingWorld = null;
        private static BifrostWorld _sendingWorld = null;

        /// <summary>
        /// The order matters: the server starts first, the client connects to it, and only then are
        /// serializers hooked up and RPCs registered on each network. The fixed sleeps stand in for
        /// waiting on a connection signal.
        /// </summary>
        private static void SetUpConnectors()
        {
            _receivingWorld = new BifrostWorld("serverWorld", _testVersion);
            // The client below connects to this same port, 11001.
            _receivingWorld.StartServer(BifrostNetwork.DEFAULT_PORT_SERVER, true);
            // Gives the server a second to begin listening before the client tries to connect.
            Thread.Sleep(1000);

            _sendingWorld = new BifrostWorld("clientWorld", _testVersion);
            // The client targets the server port on localhost and uses a separate local client
            // port, so both worlds can run in one process without binding the same port.
            _sendingWorld.ConnectAsClient("localhost", BifrostNetwork.DEFAULT_PORT_SERVER, BifrostNetwork.DEFAULT_PORT_CLIENT, false, true);

            // Three seconds for the connection to be set up. The sender-identity checks later read
            // Clients[0] on the server and rely on this client being the first one connected.
            Thread.Sleep(3000);
            // Both worlds get the same serializer set, so a payload written by one side can be
            // read by the other.
            BelvoraSerializer.HookupSerializers(_receivingWorld.SerializerManager);
            BelvoraSerializer.HookupSerializers(_sendingWorld.SerializerManager);

            // The tests rely on this registration for a call made through _sendingConnector to
            // reach an action on _receivingConnector.
            _receivingConnector.RegisterRPCs(_receivingWorld.Network);
            _sendingConnector.RegisterRPCs(_sendingWorld.Network);
        }

        private static void TearDownConnection()
        {
            _receivingWorld.CloseWorld();
            _sendingWorld.CloseWorld();
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Runs setup, every check, then teardown. The first failing check throws out of this
        /// method.
        /// </summary>
        public static void RunAllTests()
        {
            SetUpConnectors();
            MakeSureAllActionsAreConnectedWithTheRightRPCs();
            TearDownConnection();
        }

        /// <summary>
        /// A plain Exception tagged with the check's name. Because it propagates, the checks after
        /// a failing one are not run.
        /// </summary>
        private static void Verify(bool received, string checkName)
        {
            if (!received)
                throw new Exception($"{checkName}: the message did not arrive with the expected values.");
        }

        /// <summary>
        /// The checks run one after another on the same connection. Each one waits for its own
        /// message, or at most one second, before the next begins.
        /// </summary>
        public static void MakeSureAllActionsAreConnectedWithTheRightRPCs()
        {
            StartHandshakeReceivedActionShouldBeReceivedCorrectly();
            GameVersionReceivedActionShouldBeReceivedCorrectly();
            DownloadRequestReceivedActionShouldBeReceivedCorrectly();
            DownloadProgressReceivedActionShouldBeReceivedCorrectly();
            DownloadFinishedReceivedActionShouldBeReceivedCorrectly();
            ClientLauncherDownloadFinishedActionShouldBeReceivedCorrectly();
            DownloadFailureReceivedActionShouldBeReceivedCorrectly();
            InstallationProgressReceivedActionShouldBeReceivedCorrectly();
            InstallationFailureReceivedActionShouldBeReceivedCorrectly();
            GameStartRequestReceivedActionShouldBeReceivedCorrectly();
            GameRestoreRequestReceivedActionShouldBeReceivedCorrectly();
            ClientErrorReceivedActionShouldBeReceivedCorrectly();
            GameStartingReceivedActionShouldBeReceivedCorrectly();
            GameStopRequestReceivedActionShouldBeReceivedCorrectly();
            GameStoppedOnClientActionShouldBeReceivedCorrectly();
            GameCrashReceivedActionShouldBeReceivedCorrectly();
            UpdateClientLauncherRequestActionShouldBeReceivedCorrectly();
            HandshakeSuccessReceivedActionShouldBeReceivedCorrectly();
            SessionForGameReceivedActionShouldBeReceivedCorrectly();
            GameVersionRequestReceivedActionShouldBeReceivedCorrectly();
        }

        /// <summary>
        /// This check and StartHandshake call WaitOne() with no timeout, so they block until their
        /// message arrives rather than failing after a second.
        /// </summary>
        private static void GameVersionReceivedActionShouldBeReceivedCorrectly()
        {
            SerializableVersion targetVersion = new SerializableVersion(1, 5, 12, true);
            // GameType values here are built by casting integers, so the round trip is checked on
            // the raw numeric value.
            GameType targetGame = (GameType)244;
            bool received = false;
            // The event starts unsignaled, so the Reset on the next line leaves it as it is. The
            // listener's Set is what releases the waiting thread.
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();

            _receivingConnector.GameVersionReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, GameType game, SerializableVersion gameVersion) =>
            {
                // The flag is written inside the listener, which runs when the message is handled.
                // It is assigned before Set, so the waiting thread sees the final value once
                // WaitOne returns.
                received = game == targetGame && gameVersion == targetVersion;
                waitForServer.Set();
            });

            // This Send overload takes no target client, unlike the download request below, which
            // passes the client world's MasterClient.
            _sendingConnector.SendInstalledGameVersionInformation(targetGame, targetVersion);
            waitForServer.WaitOne();
            Verify(received, nameof(GameVersionReceivedActionShouldBeReceivedCorrectly));
        }

        private static void DownloadRequestReceivedActionShouldBeReceivedCorrectly()
        {
            SerializableVersion targetVersion = new SerializableVersion(1, 52, 12, true);
            GameType targetGame = (GameType)242;
            bool received = false;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();

            _receivingConnector.DownloadRequestReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, GameType game, SerializableVersion gameVersion) =>
            {
                received = game == targetGame && gameVersion == targetVersion;
                waitForServer.Set();
            });

            // The request is addressed to the client world's MasterClient and is checked on the
            // server-side connector's action.
            _sendingConnector.SendStartDownloadRequest(_sendingWorld.Network.MasterClient, targetGame, targetVersion);
            // The bool returned by WaitOne(1000) is ignored. If one second passes without the
            // listener firing, received is still false and Verify throws. The same applies to
            // every check with a timeout.
            waitForServer.WaitOne(1000);
            Verify(received, nameof(DownloadRequestReceivedActionShouldBeReceivedCorrectly));
        }

        private static void DownloadProgressReceivedActionShouldBeReceivedCorrectly()
        {
            GameType targetGame = (GameType)2;
            bool received = false;
            int targetProgress = 42;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();

            // The progress value is sent as an int here, while installation progress below is sent
            // as a float.
            _receivingConnector.DownloadProgressReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, GameType game, int progress) =>
            {
                received = game == targetGame && progress == targetProgress;
                waitForServer.Set();
            });

            _sendingConnector.SendDownloadProgressMessage(targetGame, targetProgress);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(DownloadProgressReceivedActionShouldBeReceivedCorrectly));
        }

        private static void DownloadFinishedReceivedActionShouldBeReceivedCorrectly()
        {
            GameType targetGame = (GameType)241;
            bool received = false;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.DownloadFinishedReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, GameType game) =>
            {
                received = game == targetGame;
                waitForServer.Set();
            });

            _sendingConnector.SendDownloadFinishedMessage(targetGame);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(DownloadFinishedReceivedActionShouldBeReceivedCorrectly));
        }

        /// <summary>
        /// The message carries no payload, so the listener checks who sent it instead of any
        /// values.
        /// </summary>
        private static void ClientLauncherDownloadFinishedActionShouldBeReceivedCorrectly()
        {
            bool received = false;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.ClientLauncherDownloadFinishedAction.Listener.RegisterMasterListener((BifrostClient sender) =>
            {
                // The sender is matched against the server's first connected client, which is the
                // client world set up in SetUpConnectors.
                received = sender == _receivingWorld.Network.Clients[0];
                waitForServer.Set();
            });

            _sendingConnector.SendClientLauncherDownloadFinishedMessage();
            waitForServer.WaitOne(1000);
            Verify(received, nameof(ClientLauncherDownloadFinishedActionShouldBeReceivedCorrectly));
        }

        private static void DownloadFailureReceivedActionShouldBeReceivedCorrectly()
        {
            GameType targetGame = (GameType)240;
            bool received = false;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.DownloadFailureReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, GameType game) =>
            {
                received = game == targetGame;
                waitForServer.Set();
            });

            _sendingConnector.SendDownloadFailedMessage(targetGame);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(DownloadFailureReceivedActionShouldBeReceivedCorrectly));
        }

        /// <summary>
        /// Another check also uses GameType 240, but each check registers its own listener on a
        /// different action, so the values do not interfere.
        /// </summary>
        private static void InstallationProgressReceivedActionShouldBeReceivedCorrectly()
        {
            GameType targetGame = (GameType)240;
            bool received = false;
            // The float is compared with exact ==, so the check passes only if .730f arrives with
            // exactly the same single-precision bits.
            float targetProgress = .730f;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.InstallationProgressReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, GameType game, float progress) =>
            {
                received = game == targetGame && progress == targetProgress;
                waitForServer.Set();
            });

            _sendingConnector.SendInstallationProgressMessage(targetGame, targetProgress);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(InstallationProgressReceivedActionShouldBeReceivedCorrectly));
        }

        private static void InstallationFailureReceivedActionShouldBeReceivedCorrectly()
        {
            GameType targetGame = (GameType)241;
            // The message embeds the enum's ToString output. The listener compares strings with
            // ordinal equality, so any change in characters fails the check.
            string targetErrorMessage = $"Installing {targetGame} failed because it did not work!";
            bool received = false;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.InstallationFailureReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, GameType game, string errorMessage) =>
            {
                received = game == targetGame && errorMessage == targetErrorMessage;
                waitForServer.Set();
            });

            _sendingConnector.SendInstallationFailureMessage(targetGame, targetErrorMessage);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(InstallationFailureReceivedActionShouldBeReceivedCorrectly));
        }

        /// <summary>
        /// Covers the widest start message: game, port, teleport flag, a list of settings and a
        /// Vector3 offset, each compared in the listener.
        /// </summary>
        private static void GameStartRequestReceivedActionShouldBeReceivedCorrectly()
        {
            GameType targetGame = (GameType)241;
            bool received = false;
            ushort port = 1212;
            bool isTeleport = true;
            // SequenceEqual compares element by element in order. A list that arrives reordered,
            // or with an entry missing, fails even though it is a different instance from the one
            // sent.
            List<string> targetSettings = new List<string>() { "yes", "no", "maybe" };
            Vector3 targetOffset = Vector3.Backward;

            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.GameStartRequestReceivedAction.Listener.RegisterMasterListener(
                (BifrostClient sender, GameType game, ushort gmPort, bool teleport, List<string> settings, Vector3 offset) =>
                {
                    received = game == targetGame && gmPort == port && teleport == isTeleport && settings.SequenceEqual(targetSettings) 
                        && offset == targetOffset;
                    waitForServer.Set();
                });


            // The arguments follow the listener's parameter order: game, port, teleport, settings,
            // offset.
            _sendingConnector.SendStartGameRequest(_sendingWorld.Network.MasterClient, targetGame, port, isTeleport, targetSettings, targetOffset);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(GameStartRequestReceivedActionShouldBeReceivedCorrectly));
        }

        /// <summary>
        /// Same as the start request, with an extra ulong player ID between the game and the port.
        /// </summary>
        private static void GameRestoreRequestReceivedActionShouldBeReceivedCorrectly()
        {
            GameType targetGame = (GameType)20;
            bool received = false;
            ushort port = 1232;
            ulong targetPlayerId = 123132;
            bool isTeleport = true;
            List<string> targetSettings = new List<string>() { "yez", "nose", "maybees" };
            Vector3 targetOffset = Vector3.Up;

            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.GameRestoreRequestReceivedAction.Listener.RegisterMasterListener(
                (BifrostClient sender, GameType game, ulong playerID, ushort gmPort, bool teleport, List<string> settings, Vector3 offset) =>
                {
                    received = game == targetGame && playerID == targetPlayerId &&  gmPort == port && teleport == isTeleport && settings.SequenceEqual(targetSettings)
                        && offset == targetOffset;
                    waitForServer.Set();
                });


            // The player ID goes in second, matching the playerID parameter in the listener above.
            _sendingConnector.SendRestoreGameRequest(_sendingWorld.Network.MasterClient, targetGame, targetPlayerId, port, isTeleport, targetSettings, targetOffset);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(GameRestoreRequestReceivedActionShouldBeReceivedCorrectly));
        }

        /// <summary>
        /// Only the error text is sent; the listener compares it for exact string equality.
        /// </summary>
        private static void ClientErrorReceivedActionShouldBeReceivedCorrectly()
        {
            bool received = false;
            string targetErrorMessage = $"There was an error!";
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.ClientErrorReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, string error) =>
            {
                received = error == targetErrorMessage;
                waitForServer.Set();
            });

            _sendingConnector.SendClientError(targetErrorMessage);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(ClientErrorReceivedActionShouldBeReceivedCorrectly));
        }

        /// <summary>
        /// This check and the next three send only a GameType, and the listener compares just that
        /// value.
        /// </summary>
        private static void GameStartingReceivedActionShouldBeReceivedCorrectly()
        {
            GameType targetGame = (GameType)20;
            bool received = false;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.GameStartingReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, GameType game) =>
            {
                received = game == targetGame;
                waitForServer.Set();
            });

            _sendingConnector.SendGameStartingMessage(targetGame);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(GameStartingReceivedActionShouldBeReceivedCorrectly));
        }

        /// <summary>
        /// Stop requests are addressed to the client world's MasterClient, while the game-stopped
        /// notice below is sent without a target.
        /// </summary>
        private static void GameStopRequestReceivedActionShouldBeReceivedCorrectly()
        {
            GameType targetGame = (GameType)30;
            bool received = false;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.GameStopRequestReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, GameType game) =>
            {
                received = game == targetGame;
                waitForServer.Set();
            });

            _sendingConnector.SendStopGameRequest(_sendingWorld.Network.MasterClient, targetGame);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(GameStopRequestReceivedActionShouldBeReceivedCorrectly));
        }

        private static void GameStoppedOnClientActionShouldBeReceivedCorrectly()
        {
            GameType targetGame = (GameType)3;
            bool received = false;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.GameStoppedOnClientAction.Listener.RegisterMasterListener((BifrostClient sender, GameType game) =>
            {
                received = game == targetGame;
                waitForServer.Set();
            });

            _sendingConnector.SendGameStoppedMessage(targetGame);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(GameStoppedOnClientActionShouldBeReceivedCorrectly));
        }

        /// <summary>
        /// Uses GameType 243, a value that no other check sends.
        /// </summary>
        private static void GameCrashReceivedActionShouldBeReceivedCorrectly()
        {
            GameType targetGame = (GameType)243;
            bool received = false;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.GameCrashReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, GameType game) =>
            {
                received = game == targetGame;
                waitForServer.Set();
            });

            _sendingConnector.SendGameCrashMessage(targetGame);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(GameCrashReceivedActionShouldBeReceivedCorrectly));
        }

        /// <summary>
        /// Like the launcher download-finished check, this message has no payload, so it is
        /// verified by the sender's identity.
        /// </summary>
        private static void UpdateClientLauncherRequestActionShouldBeReceivedCorrectly()
        {
            bool received = false;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.UpdateClientLauncherRequestReceivedAction.Listener.RegisterMasterListener((BifrostClient sender) =>
            {
                // As above, a match means the request came from the server's first connected
                // client.
                received = sender == _receivingWorld.Network.Clients[0];
                waitForServer.Set();
            });

            _sendingConnector.SendClientLauncherUpdateRequest(_sendingWorld.Network.MasterClient);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(UpdateClientLauncherRequestActionShouldBeReceivedCorrectly));
        }

        /// <summary>
        /// The ushort client ID is the only payload and must arrive unchanged.
        /// </summary>
        private static void HandshakeSuccessReceivedActionShouldBeReceivedCorrectly()
        {
            bool received = false;
            ushort targetClientID = 1432;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.HandshakeSuccessReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, ushort clientID) =>
            {
                received = clientID == targetClientID;
                waitForServer.Set();
            });

            _sendingConnector.SendHandshakeSuccessMessage(_sendingWorld.Network.MasterClient, targetClientID);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(HandshakeSuccessReceivedActionShouldBeReceivedCorrectly));
        }

        /// <summary>
        /// The session is sent as raw bytes. The check only confirms the same bytes arrive in the
        /// same order; the contents are never interpreted.
        /// </summary>
        private static void SessionForGameReceivedActionShouldBeReceivedCorrectly()
        {
            bool received = false;
            byte[] serializedSession = { 23, 12, 56, 89, 4, 56, 34, 56, 12, 214, 35, 67, 8, 67, 78, 69, 7, 6, 97, 68, 67 };
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.SessionForGameReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, byte[] serializedData) =>
            {
                // A byte array with any byte changed, added or dropped makes SequenceEqual return
                // false.
                received = serializedData.SequenceEqual(serializedSession);
                waitForServer.Set();
            });

            _sendingConnector.SendSessionToClient(_sendingWorld.Network.MasterClient, serializedSession);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(SessionForGameReceivedActionShouldBeReceivedCorrectly));
        }

        /// <summary>
        /// Sends a request naming a game to the client world's MasterClient and expects the same
        /// game back on the receiving action.
        /// </summary>
        private static void GameVersionRequestReceivedActionShouldBeReceivedCorrectly()
        {
            GameType targetGame = (GameType)240;
            bool received = false;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.GameVersionRequestReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, GameType game) =>
            {
                received = game == targetGame;
                waitForServer.Set();
            });

            _sendingConnector.SendGameVersionRequest(_sendingWorld.Network.MasterClient, targetGame);
            waitForServer.WaitOne(1000);
            Verify(received, nameof(GameVersionRequestReceivedActionShouldBeReceivedCorrectly));
        }


        /// <summary>
        /// Runs first in MakeSureAllActionsAreConnectedWithTheRightRPCs. It sends a version
        /// together with a name string, and both must match.
        /// </summary>
        private static void StartHandshakeReceivedActionShouldBeReceivedCorrectly()
        {
            SerializableVersion targetVersion = new SerializableVersion(2, 5, 7, true);
            string pcName = "ljiefjie";
            bool received = false;
            ManualResetEvent waitForServer = new ManualResetEvent(false);
            waitForServer.Reset();
            _receivingConnector.StartHandshakeReceivedAction.Listener.RegisterMasterListener((BifrostClient sender, SerializableVersion version, string name) =>
            {
                received = (version == targetVersion) && (name == pcName);
                waitForServer.Set();
            });

            _sendingConnector.SendStartHandshake(targetVersion, pcName);
            // No timeout here, so a lost handshake message leaves the test run blocked instead of
            // throwing.
            waitForServer.WaitOne();
            Verify(received, nameof(StartHandshakeReceivedActionShouldBeReceivedCorrectly));
        }
    }
}
