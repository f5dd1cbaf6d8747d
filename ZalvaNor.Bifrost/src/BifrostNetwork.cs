/*
 * Manages one peer's connections: a mode state machine lets the peer start as server, host or
 * client, each mode getting a BifrostServer, while outgoing and accepted links become
 * BifrostClient objects kept in Clients. Each added client is subscribed to status changes, so
 * failures and disconnects remove it and raise ClientDisconnectedAction. Each added client is also
 * sent our local TCP and UDP ports through the port-registration RPC, which RegisterRPCs must
 * create before any client is added. Clients is guarded by a read-write lock: lookups and sends
 * share the read lock, while adding, removing and closing take the write lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using ZalvaNor.Bifrost.Handshake;
using ZalvaNor.Util;

namespace ZalvaNor.Bifrost
{
    public class BifrostNetwork : IFixedBifrostWorld
    {
        /// <summary>
        /// The server default is also the remote port a client dials by default, while a client's
        /// own listening port defaults to DEFAULT_PORT_CLIENT, so the two defaults differ.
        /// </summary>
        public const ushort DEFAULT_PORT_SERVER = 11001;
        public const ushort DEFAULT_PORT_CLIENT = 11002;

        /// <summary>
        /// StartServer and StartHost accept the Uninitialized variants in place of Uninitialized,
        /// and these variants already count toward IsMasterClient and IsHostMode. Closed is set by
        /// CloseAllConnections and lets ConnectToServer start again.
        /// </summary>
        public enum NetworkMode
        {
            Uninitialized,
            UninitializedServer,
            UninitializedHost,
            Server,
            Host,
            Client,
            Disconnected,
            Closed
        }

        /// <summary>
        /// Changes made through SetMode raise NetworkModeChangeAction. HandleFailedConnection and
        /// the final step of CloseAllConnections assign it directly without raising it.
        /// </summary>
        public NetworkMode Mode { get; protected set; } = NetworkMode.Uninitialized;

        public BifrostWorld BifrostWorld { get; }
        public BifrostReceiver Receiver { get; }
        public BifrostServer Server { get; protected set; }
        public BifrostClient MasterClient { get; protected set; }
        /// <summary>
        /// Within this class, only AddBifrostClient, RemoveBifrostClient and CloseAllConnections
        /// change this list, and always under the write lock of _lock.
        /// </summary>
        public List<BifrostClient> Clients { get; } = new List<BifrostClient>();
        public RegistrableAction<NetworkMode> NetworkModeChangeAction { get; } = new RegistrableAction<NetworkMode>();
        public RegistrableAction<BifrostClient> ClientConnectedAction { get; } = new RegistrableAction<BifrostClient>();
        public RegistrableAction<BifrostClient> ClientDisconnectedAction { get; } = new RegistrableAction<BifrostClient>();


        /// <summary>
        /// Example: Host makes both IsMasterClient and IsHostMode true, Server makes only
        /// IsMasterClient true, and Client, Disconnected and Closed make both false.
        /// </summary>
        public bool IsMasterClient => Mode == NetworkMode.Server || Mode == NetworkMode.UninitializedServer || IsHostMode;
        public bool IsHostMode => Mode == NetworkMode.Host || Mode == NetworkMode.UninitializedHost;

        protected readonly BifrostHandshake _BifrostHandshake;
        private BifrostRPC<UInt16, UInt16> _rpcRegisterPorts;

        private readonly SmartReadWriteLock _lock = new SmartReadWriteLock();

        /// <summary>
        /// Read each time an incoming connection's BifrostClient is created, so changing it affects
        /// later connections only.
        /// </summary>
        public bool UseKeepaliveForIncommingConnections = false;
        
        /// <summary>
        /// Passing null receiver and handshake makes the protected constructor create both
        /// defaults, and no IShakeHands are bound.
        /// </summary>
        public BifrostNetwork(BifrostWorld bifrostWorld)
            : this(bifrostWorld, null, null)
        {
        }

        /// <summary>
        /// Builds the default receiver and a handshake from the given list, then lets each non-null
        /// entry bind to this network. A null list skips the binding.
        /// </summary>
        public BifrostNetwork(BifrostWorld bifrostWorld, List<IShakeHands> bifrostHandshake)
        {
            BifrostWorld = bifrostWorld ?? throw new ArgumentNullException();
            Receiver = new BifrostReceiver(bifrostWorld);
            _BifrostHandshake = new BifrostHandshake(bifrostWorld, this, bifrostHandshake);

            if (bifrostHandshake == null) return;
            foreach (var s in bifrostHandshake)
            {
                s?.InitializeBifrostNetwork(this);
            }
        }

        /// <summary>
        /// For subclasses that supply their own receiver or handshake; either one left null falls
        /// back to a default.
        /// </summary>
        protected BifrostNetwork(BifrostWorld bifrostWorld, BifrostReceiver bifrostReceiver, BifrostHandshake bifrostHandshake)
        {
            BifrostWorld = bifrostWorld ?? throw new ArgumentNullException();
            Receiver = bifrostReceiver ?? new BifrostReceiver(bifrostWorld);
            _BifrostHandshake = bifrostHandshake ?? new BifrostHandshake(bifrostWorld, this, null);
        }


        /// <summary>
        /// Accepted only from Uninitialized or UninitializedServer; any other mode logs and
        /// returns, keeping the existing server. Mode is set before the server is built, so
        /// NetworkModeChangeAction listeners see Server mode while the Server property is not yet
        /// assigned.
        /// </summary>
        public virtual void StartServer(UInt16 ownTcpServerPort = DEFAULT_PORT_SERVER, bool allowDynamicServerPort = true)
        {
            if (Mode != NetworkMode.Uninitialized && Mode != NetworkMode.UninitializedServer)
            {
                Log.LogError($"{this} Trying to start server, when already initialized!");
                return;
            }

            SetMode(NetworkMode.Server);
            Server = new BifrostServer(this, ownTcpServerPort, allowDynamicServerPort);
        }

        /// <summary>
        /// Same flow as StartServer, but accepted from Uninitialized or UninitializedHost and
        /// entering Host.
        /// </summary>
        public virtual void StartHost(UInt16 ownTcpServerPort = DEFAULT_PORT_SERVER, bool allowDynamicServerPort = true)
        {
            if (Mode != NetworkMode.Uninitialized && Mode != NetworkMode.UninitializedHost)
            {
                Log.LogError($"{this} Trying to start host, when already initialized!");
                return;
            }

            SetMode(NetworkMode.Host);
            Server = new BifrostServer(this, ownTcpServerPort, allowDynamicServerPort);
        }

        /// <summary>
        /// Accepted from Uninitialized or Closed. A client also runs its own BifrostServer on
        /// ownTcpServerPort, whose UDP server the master connection shares. MasterClient stays null
        /// if the connection fails.
        /// </summary>
        public void ConnectToServer(string remoteComputerName, UInt16 remoteTcpServerPort = DEFAULT_PORT_SERVER, bool useKeepAliveMessages = false, UInt16 ownTcpServerPort = DEFAULT_PORT_CLIENT, bool allowDynamicServerPort = true)
        {
            if (Mode != NetworkMode.Uninitialized && Mode != NetworkMode.Closed)
            {
                Log.LogError($"{this} Trying to connect as client, when already initialized!");
                return;
            }

            // From Uninitialized, an earlier server, if any, is closed first; from Closed,
            // CloseAllConnections has already closed it.
            if (Mode == NetworkMode.Uninitialized) Server?.CloseServer();

            SetMode(NetworkMode.Client);

            Server = new BifrostServer(this, ownTcpServerPort, allowDynamicServerPort);

            MasterClient = ConnectToClient(remoteComputerName, remoteTcpServerPort, useKeepAliveMessages);
        }

        /// <summary>
        /// Opens an outgoing link to the remote TCP port that shares our UDP server. Server must
        /// already exist, otherwise reading Server.UdpServer throws. On a failed connection it
        /// returns null and lists nothing.
        /// </summary>
        public virtual BifrostClient ConnectToClient(string remoteComputerName, UInt16 remoteTcpServerPort, bool useKeepAliveMessages = false)
        {
            if (Mode == NetworkMode.Uninitialized)
            {
                Log.LogWarning($"{this} Trying to connect to another client without having initialized our server first!");
            }

            var bifrostClient = new BifrostClient(BifrostWorld, Receiver, Server.UdpServer, useKeepAliveMessages);

            if (!bifrostClient.ConnectToRemoteClient(remoteComputerName, remoteTcpServerPort))
            {
                Log.LogWarning($"[BifrostNetwork] Connecting to {remoteComputerName}:{remoteTcpServerPort} failed!");
                return null;
            }

            // The channel already receives here, so the handshake's receiving side is prepared by
            // BifrostHandshake.OnNetworkVersionCheckRequest, before the server's answer can arrive.

            AddBifrostClient(bifrostClient);

            return bifrostClient;
        }

        /// <summary>
        /// Called for a socket our server accepted. The handshake is started only on this side and
        /// before the client is listed. If the BifrostClient refuses the socket, null is returned
        /// and nothing is listed.
        /// </summary>
        public virtual BifrostClient ReceivedConnectionFromRemoteClient(Socket incomingClient)
        {
            if (Mode == NetworkMode.Uninitialized)
            {
                Log.LogError($"{this} Trying to receive an incoming connection without having initialized our server first! (This should not be possible!)");
            }

            var bifrostClient = new BifrostClient(BifrostWorld, Receiver, Server.UdpServer, UseKeepaliveForIncommingConnections);

            if (!bifrostClient.ReceivedConnectionFromRemoteClient(incomingClient))
            {
                return null;
            }

            _BifrostHandshake.InitiateHandshake(bifrostClient);

            AddBifrostClient(bifrostClient);

            return bifrostClient;
        }

        /// <summary>
        /// Listeners are invoked after Mode already holds the new value.
        /// </summary>
        protected virtual void SetMode(NetworkMode mode)
        {
            Mode = mode;
            NetworkModeChangeAction.Invoke(Mode);
        }

        /// <summary>
        /// Null is rejected with ArgumentNullException. A client already present by reference or by
        /// Equals is logged and not added a second time.
        /// </summary>
        protected virtual void AddBifrostClient(BifrostClient client)
        {
            if (client == null) throw new ArgumentNullException();

            Log.LogInfo($"{this} Adding BifrostClient {client}");

            _lock.ExecuteWithWriteLock(() =>
            {
                if (Clients.Contains(client))
                {
                    Log.LogError($"{this} Client already exists");
                    return;
                }

                if (Clients.Exists(c => c.Equals(client)))
                {
                    Log.LogError($"{this} Client already exists");
                    return;
                }

                Clients.Add(client);
            });

            // As master listener, this handler lets the client's status changes drive removal and
            // ClientConnectedAction.
            client.ConnectionStateChangedEvents.Listener.RegisterMasterListener(BifrostClientStatusChanged);

            // Tells the peer our local TCP and UDP ports, which its OnNetworkRegisterPorts stores
            // on its BifrostClient for us. This throws if RegisterRPCs has not run, because
            // _rpcRegisterPorts is assigned only there.
            _rpcRegisterPorts.SendToClient(client, Server.LocalTcpPort, Server.LocalUdpPort);
        }

        /// <summary>
        /// ConnectionFailed and Disconnected both end in removal; any other status is ignored.
        /// </summary>
        private void BifrostClientStatusChanged(BifrostClient.ConnectionStatus status, BifrostClient client)
        {
            if (status == BifrostClient.ConnectionStatus.ConnectionFailed || status == BifrostClient.ConnectionStatus.Disconnected)
            {
                RemoveBifrostClient(client);
            }
            else if (status == BifrostClient.ConnectionStatus.Connected)
            {
                ClientConnectedAction.Invoke(client);
            }
        }

        /// <summary>
        /// The status listener is deregistered whether or not the client was listed.
        /// ClientDisconnectedAction fires only when the client was actually removed, so a second
        /// failure report for the same client returns false without another event.
        /// </summary>
        protected virtual bool RemoveBifrostClient(BifrostClient client)
        {
            if (client == null) throw new ArgumentNullException();

            var success = _lock.ExecuteWithWriteLock(() => { return Clients.Remove(client); });

            client.ConnectionStateChangedEvents.Listener.DeregisterMasterListener(BifrostClientStatusChanged);

            if (!success) return false;

            ClientDisconnectedAction.Invoke(client);
            return true;
        }

        /// <summary>
        /// Returns the first listed client whose remote IP and UnreliableChannelServerPort both
        /// match. A null IP or port 0 returns null at once, without taking the lock.
        /// </summary>
        public BifrostClient GetBifrostClient(IPAddress remoteIP, ushort port)
        {
            if (remoteIP == null) return null;
            if (port == 0) return null;

            BifrostClient result = null;
            _lock.ExecuteWithReadLock(() =>
            {
                foreach (var c in Clients)
                {
                    if (remoteIP.Equals(c.RemoteIP) && port == c.UnreliableChannelServerPort)
                    {
                        result = c;
                        // This return leaves only the lambda; the match reaches the caller through
                        // result.
                        return;
                    }
                }
            });

            return result;
        }
        /// <summary>
        /// Matching is decided by BifrostClient.Equals(byte[], ushort). Unlike GetBifrostClient, a
        /// miss is logged as an error, and building that log line creates an IPAddress from
        /// ipAddress, which needs a valid IPv4 or IPv6 byte length.
        /// </summary>
        public BifrostClient GetClientByIPAndPort(byte[] ipAddress, ushort tcpPort)
        {
            BifrostClient found = null;
            _lock.ExecuteWithReadLock(() =>
            {
                foreach (var c in Clients)
                {
                    if (c.Equals(ipAddress, tcpPort))
                    {
                        found = c;
                        return;
                    }
                }
            });
            if (found != null)
                return found;

            Log.LogError($"{this} Could not find Client that connects to {new IPAddress(ipAddress)}:{tcpPort}");

            return null;
        }

        /// <summary>
        /// Must run before any client is added. Creating the RPC also registers its handler with
        /// Receiver, which then passes on any port messages that arrived earlier.
        /// </summary>
        public virtual void RegisterRPCs()
        {
            _rpcRegisterPorts = new BifrostRPC<UInt16, UInt16>(this, OnNetworkRegisterPorts);
        }

        [RPC]
        private void OnNetworkRegisterPorts(BifrostClient sender, ushort tcpPort, ushort udpPort)
        {
            sender?.SetServerPorts(tcpPort, udpPort);
        }

        /// <summary>
        /// Sends to each listed client while holding the read lock, so the list cannot change
        /// mid-loop while other sends still run concurrently.
        /// </summary>
        public void SendToOtherClients(byte[] content, ChannelType type)
        {
            _lock.ExecuteWithReadLock(() =>
            {
                foreach (var c in Clients)
                {
                    c?.Send(content, type);
                }
            });
        }

        /// <summary>
        /// Within this class MasterClient is set only by ConnectToServer, so in server or host mode
        /// this sends nothing.
        /// </summary>
        public void SendToMasterClient(byte[] content, ChannelType type)
        {
            _lock.ExecuteWithReadLock(() =>
            {
                MasterClient?.Send(content, type);
            });
        }

        /// <summary>
        /// receiver need not be listed; the read lock only orders this send against changes to the
        /// list.
        /// </summary>
        public void SendToClient(BifrostClient receiver, byte[] content, ChannelType type)
        {
            _lock.ExecuteWithReadLock(() =>
            {
                receiver?.Send(content, type);
            });
        }

        /// <summary>
        /// Once Closed, later calls return at once. Each client is deregistered before Close, so
        /// status reports raised while it closes never reach BifrostClientStatusChanged.
        /// ClientDisconnectedAction is raised for it directly instead.
        /// </summary>
        public void CloseAllConnections()
        {
            if (Mode == NetworkMode.Closed) return;
            SetMode(NetworkMode.Closed);

            _lock.ExecuteWithWriteLock(() =>
            {
                foreach (var c in Clients)
                {
                    c.ConnectionStateChangedEvents.Listener.DeregisterMasterListener(BifrostClientStatusChanged);
                    c.Close();
                    ClientDisconnectedAction.Invoke(c);
                }
                Clients.Clear();

                Server?.CloseServer();

                Mode = NetworkMode.Closed;
            });
        }

        /// <summary>
        /// Acts only in Client mode and only when the master connection is missing or failed. The
        /// mode then drops back to Uninitialized without raising NetworkModeChangeAction, which
        /// lets ConnectToServer be tried again.
        /// </summary>
        public void HandleFailedConnection()
        {
            if (Mode == NetworkMode.Client)
            {
                if (MasterClient == null || MasterClient.ConnectionState == BifrostClient.ConnectionStatus.ConnectionFailed)
                {
                    Mode = NetworkMode.Uninitialized;
                }
            }
        }

        public override string ToString()
        {
            return $"[BifrostNetwork] {BifrostWorld}";
        }



    }
}
