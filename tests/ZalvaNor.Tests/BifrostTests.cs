/*
 * These tests start a server world and a client world on loopback, connect them, and poll until
 * both sides reach an expected connection state. They cover the version refusal, RPCs over the
 * reliable and unreliable channels, a launcher-style handshake with a held message, clock sync and
 * shutdown. The helpers pick a port, poll a condition with a timeout, and fetch the server's
 * record of the one connected client. Each test closes both worlds in finally, so the sockets are
 * released even when an assertion fails. TestRpcs gives either world the same handlers, so a send
 * from one side shows up in the other side's Received list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZalvaNor.Bifrost;
using ZalvaNor.Bifrost.Handshake;
using ZalvaNor.Serialization;

namespace ZalvaNor.Tests
{
    public class BifrostTests
    {
        /// <summary>
        /// Both worlds use this version in most tests, so the version check passes; the refusal
        /// test gives the client 9.9.9 instead.
        /// </summary>
        private static readonly SerializableVersion AppVersion = new SerializableVersion(1, 2, 3);

        /// <summary>
        /// The RPCs of one world. Messages 8 and 9 (below 100) stand for a launcher's start-handshake
        /// and handshake-success messages; Numbers is numbered automatically (100 and up).
        /// </summary>
        private class TestRpcs
        {
            public readonly BifrostRPC<int, string, float> Numbers;
            public readonly BifrostRPC<int, string, float> NumbersUnreliable;
            public readonly BifrostRPC<string> Start;
            public readonly BifrostRPC<ushort> Success;
            /// <summary>
            /// The network's receiving thread adds to this list while the test thread reads it, so
            /// every access locks on the list itself.
            /// </summary>
            public readonly List<string> Received = new List<string>();
            /// <summary>
            /// Only the handshake test sets these hooks; elsewhere they stay null, and the
            /// handlers' ?.Invoke drops those messages.
            /// </summary>
            public Action<BifrostClient> OnStart;
            public Action<BifrostClient> OnSuccess;

            /// <summary>
            /// Every RPC is bound to the given network with a private handler; the RPC attribute on
            /// each handler picks its channel or fixed message number.
            /// </summary>
            public TestRpcs(BifrostNetwork network)
            {
                Numbers = new BifrostRPC<int, string, float>(network, OnNumbers);
                NumbersUnreliable = new BifrostRPC<int, string, float>(network, OnNumbersUnreliable);
                Start = new BifrostRPC<string>(network, OnNetworkStart);
                Success = new BifrostRPC<ushort>(network, OnNetworkSuccess);
            }

            [RPC]
            private void OnNumbers(BifrostClient sender, int number, string text, float value)
            {
                // Turns the arguments into one comparable string; for example (42, "to server",
                // 2.5f) becomes "42|to server|2.5".
                lock (Received) Received.Add($"{number}|{text}|{value}");
            }

            [RPC(ChannelType.Unreliable)]
            private void OnNumbersUnreliable(BifrostClient sender, int number, string text, float value) => OnNumbers(sender, number, text, value);

            [RPC(BifrostMessage.BifrostMessageTest1)]
            private void OnNetworkStart(BifrostClient sender, string name) => OnStart?.Invoke(sender);

            [RPC(BifrostMessage.BifrostMessageTest2)]
            private void OnNetworkSuccess(BifrostClient sender, ushort clientId) => OnSuccess?.Invoke(sender);

            /// <summary>
            /// WaitUntil calls this over and over while it polls; the lock keeps Contains from
            /// running during an Add on the network thread.
            /// </summary>
            public bool Has(string entry)
            {
                lock (Received) return Received.Contains(entry);
            }
        }

        /// <summary>
        /// Binding to port 0 makes the OS choose an unused TCP port; the port number is read back
        /// and the listener is stopped, so the world can bind that number itself.
        /// </summary>
        internal static ushort FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Checks the condition every 10 ms and throws a TimeoutException carrying what once more
        /// than timeoutMs has passed; with the default 5000 ms that is about 500 checks. A
        /// condition that is already true returns at once.
        /// </summary>
        internal static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException(what);
                Thread.Sleep(10);
            }
        }

        private static BifrostWorld StartServer(BifrostWorld server)
        {
            // Binds the server to a newly chosen port and returns the same world, so a test can
            // start it inside its variable initializer.
            server.StartServer(FreePort(), true);
            return server;
        }

        private static void Connect(BifrostWorld client, BifrostWorld server)
        {
            // Reads the TCP port the server actually bound, so the client needs no other knowledge
            // of what FreePort chose for the server.
            client.ConnectAsClient("127.0.0.1", server.Network.Server.LocalTcpPort, FreePort(), false, true);
        }

        private static BifrostClient ServerSide(BifrostWorld server)
        {
            // Each test connects a single client, so the first entry in Clients is that client's
            // record on the server.
            WaitUntil(() => server.Network.Clients.Count > 0, "server accepts the client");
            return server.Network.Clients[0];
        }

        private static void WaitConnected(BifrostWorld client, BifrostWorld server)
        {
            BifrostClient serverSide = ServerSide(server);
            // The client's side is read through MasterClient, its link to the server; both ends
            // must report Connected before the wait ends.
            WaitUntil(() => client.Network.MasterClient.ConnectionState == BifrostClient.ConnectionStatus.Connected
                            && serverSide.ConnectionState == BifrostClient.ConnectionStatus.Connected, "both sides Connected");
        }

        [Fact]
        public void ClientAndServerPassVersionCheckAndHandshakeAndReachConnected()
        {
            var server = StartServer(new BifrostWorld("TestServer", AppVersion));
            var client = new BifrostWorld("TestClient", AppVersion);
            int connectedOnServer = 0;
            // The listener runs on a network thread, so the count goes through Interlocked and is
            // read back with Volatile.Read.
            server.Network.ClientConnectedAction.Listener.RegisterMasterListener(c => Interlocked.Increment(ref connectedOnServer));
            try
            {
                Connect(client, server);
                WaitConnected(client, server);
                // ClientConnectedAction follows the state change on the receiving thread.
                WaitUntil(() => Volatile.Read(ref connectedOnServer) == 1, "the server reports the client connected");
            }
            finally
            {
                client.CloseWorld();
                server.CloseWorld();
            }
        }

        [Fact]
        public void ClientWithOtherApplicationVersionIsRefusedOnBothSides()
        {
            var server = StartServer(new BifrostWorld("TestServer", AppVersion));
            // Every part differs from the server's 1.2.3.
            var client = new BifrostWorld("TestClient", new SerializableVersion(9, 9, 9));
            int connectedOnServer = 0;
            server.Network.ClientConnectedAction.Listener.RegisterMasterListener(c => Interlocked.Increment(ref connectedOnServer));
            try
            {
                Connect(client, server);
                // The server first lists the refused client, so this wait can succeed before the
                // refusal empties Clients again.
                BifrostClient serverSide = ServerSide(server);
                WaitUntil(() => client.Network.MasterClient.ConnectionState == BifrostClient.ConnectionStatus.Disconnected
                                && serverSide.ConnectionState == BifrostClient.ConnectionStatus.Disconnected, "both sides refuse");
                // Checked after both sides are Disconnected: the refused client never raised
                // ClientConnectedAction.
                Assert.Equal(0, connectedOnServer);
                // Each side closes the refused link itself and drops the client, as it does for a peer that leaves.
                WaitUntil(() => server.Network.Clients.Count == 0 && client.Network.Clients.Count == 0, "both sides drop the refused client");
            }
            finally
            {
                client.CloseWorld();
                server.CloseWorld();
            }
        }

        [Fact]
        public void RpcWithSeveralArgumentsArrivesEachWay()
        {
            var server = StartServer(new BifrostWorld("TestServer", AppVersion));
            var serverRpcs = new TestRpcs(server.Network);
            var client = new BifrostWorld("TestClient", AppVersion);
            var clientRpcs = new TestRpcs(client.Network);
            try
            {
                Connect(client, server);
                WaitConnected(client, server);

                // Three sends: reliable from client to server, reliable from server to the
                // server's record of the client, and unreliable from client to server.
                clientRpcs.Numbers.SendToMasterClient(42, "to server", 2.5f);
                serverRpcs.Numbers.SendToClient(ServerSide(server), -7, "to client", 0.25f);
                clientRpcs.NumbersUnreliable.SendToMasterClient(3, "over udp", 4f);

                // Waits until all three arrive; the floats show up as "2.5", "0.25" and "4" in the
                // joined strings.
                WaitUntil(() => serverRpcs.Has("42|to server|2.5") && clientRpcs.Has("-7|to client|0.25") && serverRpcs.Has("3|over udp|4"), "RPCs arrive");
            }
            finally
            {
                client.CloseWorld();
                server.CloseWorld();
            }
        }

        /// <summary>
        /// The launchers' order: the client sends its start message once the server accepted its
        /// versions (AuthenticatedWithServer), the server completes its handshaker and answers, and
        /// only then does the client complete its own. A message of 100 and up sent by the server
        /// during that time is held until the handshake ends.
        /// </summary>
        [Fact]
        public void LauncherStyleHandshakeFinishesAndDeliversHeldMessageAfterIt()
        {
            // Each world gets its own handshaker in the IShakeHands list; the RPC callbacks below
            // complete them by hand.
            var serverHandshaker = new BifrostBaseHandshaker();
            var clientHandshaker = new BifrostBaseHandshaker();
            var server = StartServer(new BifrostWorld("TestServer", AppVersion, new List<IShakeHands> { serverHandshaker }));
            var serverRpcs = new TestRpcs(server.Network);
            var client = new BifrostWorld("TestClient", AppVersion, new List<IShakeHands> { clientHandshaker });
            var clientRpcs = new TestRpcs(client.Network);
            // The -1 start means the assertion at the end fails if OnSuccess never ran, rather
            // than passing on a default 0.
            int heldBeforeHandshakeEnd = -1;
            serverRpcs.OnStart = sender =>
            {
                // This is the held message: it is sent before the server completes its handshaker.
                serverRpcs.Numbers.SendToClient(sender, 5, "held", 1.5f);
                serverHandshaker.CompleteHandshake(sender, true);
                // The value 1 is not read by the client's handler; the message only triggers
                // OnSuccess.
                serverRpcs.Success.SendToClient(sender, 1);
            };
            clientRpcs.OnSuccess = sender =>
            {
                // The count is taken before the client completes its handshaker; 0 shows the held
                // Numbers message had not yet been handed to the handler.
                lock (clientRpcs.Received) heldBeforeHandshakeEnd = clientRpcs.Received.Count;
                clientHandshaker.CompleteHandshake(sender, true);
            };
            try
            {
                Connect(client, server);
                // The test thread sends Start only after this state, which matches the launchers'
                // order.
                WaitUntil(() => client.Network.MasterClient.ConnectionState == BifrostClient.ConnectionStatus.AuthenticatedWithServer, "client authenticated");
                clientRpcs.Start.SendToMasterClient("pc");

                WaitConnected(client, server);
                WaitUntil(() => clientRpcs.Has("5|held|1.5"), "held message delivered");
                // Together with the wait before it, this shows the held message came after the
                // handshake rather than being lost.
                Assert.Equal(0, heldBeforeHandshakeEnd);
            }
            finally
            {
                client.CloseWorld();
                server.CloseWorld();
            }
        }

        [Fact]
        public void ClientTimeFollowsServerTime()
        {
            var server = StartServer(new BifrostWorld("TestServer", AppVersion));
            var client = new BifrostWorld("TestClient", AppVersion);
            try
            {
                // The server clock runs for about 300 before the client exists, so a client clock
                // that simply started on its own would fall well outside the ±50 range checked
                // below.
                Thread.Sleep(300);
                Connect(client, server);
                WaitConnected(client, server);
                // TimeOnStartUp stays at DateTime.MinValue until the server's time has arrived.
                WaitUntil(() => client.BifrostTime.TimeOnStartUp != DateTime.MinValue, "client receives server time");

                uint serverTime = server.BifrostTime.GetTime();
                uint clientTime = client.BifrostTime.GetTime();
                Assert.True(serverTime >= 300);
                // Both values are widened to long before subtracting, so a client behind the
                // server gives a negative difference: 1000 - 1010 is -10, where uint arithmetic
                // would wrap to 4294967286.
                Assert.InRange((long)clientTime - serverTime, -50, 50);
            }
            finally
            {
                client.CloseWorld();
                server.CloseWorld();
            }
        }

        [Fact]
        public void ClosingWorldEndsConnectionsAndPeerSeesDisconnect()
        {
            var server = StartServer(new BifrostWorld("TestServer", AppVersion));
            var client = new BifrostWorld("TestClient", AppVersion);
            int disconnectedOnClient = 0;
            client.Network.ClientDisconnectedAction.Listener.RegisterMasterListener(c => Interlocked.Increment(ref disconnectedOnClient));
            try
            {
                Connect(client, server);
                WaitConnected(client, server);

                // The client is left running, so the test sees how it reacts to the server going
                // away.
                server.CloseWorld();

                // This is asserted with no wait, so CloseWorld must have emptied Clients by the
                // time it returns.
                Assert.Empty(server.Network.Clients);
                WaitUntil(() => client.Network.MasterClient.ConnectionState == BifrostClient.ConnectionStatus.Disconnected
                                && disconnectedOnClient == 1, "client sees the disconnect");
                // Unlike Clients, the server state may reach Stopped later, so it is polled.
                WaitUntil(() => server.Network.Server.CurrentState == BifrostServer.ServerState.Stopped, "server stops");
            }
            finally
            {
                // The finally block still closes both worlds, including the server that was
                // already closed above.
                client.CloseWorld();
                server.CloseWorld();
            }
        }
    }
}
