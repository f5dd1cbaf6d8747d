using ZalvaNor.Bifrost.Channel;
using ZalvaNor.Crypto;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;

namespace ZalvaNor.Bifrost
{
    /// <summary>
    /// A Bifrost-Client holds two underlying <see cref="BifrostChannel"/>s to communicate with a specific remote peer.
    /// Once a successful connection was made to a specific port via TCP, the remote-peer can also be contacted on the same port via UDP.
    /// Be aware that there is a slight chance, that due to "UPnP", TCP and UDP may use different ports on NAT-hosts!
    /// </summary>
    public class BifrostClient : IEquatable<BifrostClient>
    {
        /// <summary>
        /// An equality comparer that compares the <see cref="RemoteComputerName"/>.
        /// </summary>
        public static IEqualityComparer<BifrostClient> BifrostClientComparer { get; } = new BifrostClientEqualityComparer();

        private readonly BifrostWorld _bifrostWorld;
        private readonly BifrostChannel _reliableChannel;
        private readonly BifrostChannel _unreliableChannel;
        private readonly Socket _localUdpServerSocket;
        private bool _wasHandshakeCompleted;
        private bool _wasVersionCheckAccepted;

        /// <summary>
        /// The IP-Address of the remote peer.
        /// </summary>
        public IPAddress RemoteIP { get; private set; }

        /// <summary>
        /// The name of the remote peer.
        /// </summary>
        public string RemoteComputerName { get; private set; }

        /// <summary>
        /// The port of the remote's server-socket.
        /// </summary>
        public ushort ReliableChannelServerPort => _reliableChannel?.RemoteServerPort ?? 0;

        /// <summary>
        /// The port of the remote's server-socket. Might differ from <see cref="ReliableChannelServerPort"/> due to a NAT-translation!
        /// </summary>
        public ushort UnreliableChannelServerPort => _unreliableChannel?.RemoteServerPort ?? 0;

        /// <summary>
        /// The <see cref="ConnectionStatus"/> of this client.
        /// </summary>
        public ConnectionStatus ConnectionState { get; private set; }

        /// <summary>
        /// Provides event-chaining for updates to the <see cref="ConnectionStatus"/> of this client.
        /// </summary>
        public RegistrableAction<ConnectionStatus, BifrostClient> ConnectionStateChangedEvents { get; } = new RegistrableAction<ConnectionStatus, BifrostClient>();
        
        /// <summary>
        /// Creates a new Bifrost-Client, which can establish new outgoing and the accept new incoming connections.
        /// </summary>
        public BifrostClient(BifrostWorld bifrostWorld, BifrostReceiver bifrostReceiver, Socket localUdpServerSocket, bool useKeepAliveMessages = false)
        {
            _bifrostWorld = bifrostWorld ?? throw new ArgumentNullException();
            _localUdpServerSocket = localUdpServerSocket ?? throw new ArgumentNullException();
            _reliableChannel = BifrostChannel.GetTCPChannel(bifrostWorld, this, bifrostReceiver);
            _unreliableChannel = BifrostChannel.GetUDPChannel(bifrostWorld, this, bifrostReceiver);

            // Any state change on either channel recomputes the combined state, so ConnectionState
            // follows both channels without polling.
            _reliableChannel.ConnectionStateChangedEvents.Listener.RegisterMasterListener(
                (call) => { UpdateState(); });
            _unreliableChannel.ConnectionStateChangedEvents.Listener.RegisterMasterListener(
                (call) => { UpdateState(); });

            if (useKeepAliveMessages)
            {
                // Both channels send keep-alives at the same interval of 1000, in the channel's
                // own unit.
                _reliableChannel.ActivateKeepAlive(BifrostChannel.KEEP_ALIVE_INTERVAL_MILLISECOND);
                _unreliableChannel.ActivateKeepAlive(BifrostChannel.KEEP_ALIVE_INTERVAL_MILLISECOND);
            }
        }

        /// <summary>
        /// Derives the combined state from both channels and the handshake flag. Disconnected and
        /// ConnectionFailed are terminal: once reached, channel events no longer change the state.
        /// </summary>
        private void UpdateState()
        {
            if (ConnectionState == ConnectionStatus.ConnectionFailed || ConnectionState == ConnectionStatus.Disconnected)
            {
                return;
            }

            ConnectionStatus newState;

            // Comparing with >= relies on the enum order: Disconnected and ConnectionFailed are
            // the last two members, so either channel reaching them ends the whole client.
            if (_reliableChannel.ConnectionState >= ConnectionStatus.Disconnected ||
                _unreliableChannel.ConnectionState >= ConnectionStatus.Disconnected)
            {
                newState = ConnectionStatus.Disconnected;
            }
            else if (_reliableChannel.ConnectionState == ConnectionStatus.Connected &&
                _unreliableChannel.ConnectionState == ConnectionStatus.Connected &&
                _wasHandshakeCompleted)
            {
                newState = ConnectionStatus.Connected;
            }
            else if (_reliableChannel.ConnectionState == ConnectionStatus.Connected && _wasHandshakeCompleted)
            {
                newState = ConnectionStatus.Connecting;
            }
            else if (_reliableChannel.ConnectionState == ConnectionStatus.Connected && _wasVersionCheckAccepted)
            {
                newState = ConnectionStatus.AuthenticatedWithServer;
            }
            else if (_reliableChannel.ConnectionState == ConnectionStatus.Connected)
            {
                newState = ConnectionStatus.Handshaking;
            }
            else
            {
                newState = ConnectionStatus.Uninitialized;
            }

            // The event fires only on a real change, so listeners never see the same state twice
            // in a row.
            if (ConnectionState == newState) return;

            ConnectionState = newState;
            ConnectionStateChangedEvents.Invoke(newState, this);
        }

        /// <summary>
        /// Call this method to inform the client that a handshake was completed.
        /// </summary>
        /// <param name="wasHandshakeSuccessful">If the handshake was successful.</param>
        public void HandshakeCompleted(bool wasHandshakeSuccessful)
        {
            // A failed handshake goes straight to Close, which sets Disconnected; later channel
            // events then cannot revive the client because UpdateState ignores terminal states.
            if (!wasHandshakeSuccessful)
            {
                // Handshake failed? Bad protocol version or application? Better close now!
                Close();
                return;
            }
            // The flag is set before UpdateState so the recomputation can move from Handshaking to
            // Connecting or Connected.
            _wasHandshakeCompleted = true;
            UpdateState();
        }

        /// <summary>
        /// Call this method to inform the client that the remote server accepted our versions.
        /// The remaining handshakers run after this, so it comes before <see cref="HandshakeCompleted"/>.
        /// </summary>
        public void VersionCheckAccepted()
        {
            _wasVersionCheckAccepted = true;
            UpdateState();
        }

        /// <summary>
        /// Call this method to connect to a remote Bifrost-Client.
        /// </summary>
        /// <param name="remoteComputerName">The DNS-name of the remote peer.</param>
        /// <param name="remotePort">The remote's server-port.</param>
        /// <returns>True, if the connection was successfully established. False otherwise.</returns>
        public bool ConnectToRemoteClient(string remoteComputerName, ushort remotePort)
        {
            // A client object represents exactly one remote peer; any state other than
            // Uninitialized means a connection was already attempted.
            if (ConnectionState != ConnectionStatus.Uninitialized)
            {
                Log.LogError($"{this} Only one connection to a remote host can be made.");
                return false;
            }

            // A blank name throws instead of returning false; the trimmed name is kept so equality
            // and hashing use the same spelling.
            RemoteComputerName = string.IsNullOrWhiteSpace(remoteComputerName) ? throw new ArgumentNullException() : remoteComputerName.Trim();
            RemoteIP = FindValidIPAddress(RemoteComputerName);

            if (RemoteIP == null)
            {
                Log.LogError($"{this} Could not find IP-address for {RemoteComputerName}. TCP-connection failed.");
                return false;
            }

            if (!_reliableChannel.ConnectToRemoteClient(RemoteIP, remotePort))
            {
                // ConnectionFailed is set directly, bypassing UpdateState, and is terminal, so
                // this instance cannot be reused for another attempt.
                ConnectionState = ConnectionStatus.ConnectionFailed;
                _bifrostWorld.Network.HandleFailedConnection();
                Log.LogError($"{this} TCP-connection to {RemoteIP}:{remotePort} failed.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Call this method to connect to a remote Bifrost-Client.
        /// </summary>
        /// <param name="remoteIP">The remote client's IP.</param>
        /// <param name="remotePort">The remote's server-port.</param>
        /// <returns>True, if the connection was successfully established. False otherwise.</returns>
        public bool ConnectToRemoteClient(IPAddress remoteIP, ushort remotePort)
        {
            if (ConnectionState != ConnectionStatus.Uninitialized)
            {
                Log.LogError($"{this} Only one connection to a remote host can be made.");
                return false;
            }

            RemoteIP = remoteIP ?? throw new ArgumentNullException();
            // Using the address text as the name keeps Equals and the comparer, which key on
            // RemoteComputerName, working for clients connected by IP.
            RemoteComputerName = remoteIP.ToString();

            if (!_reliableChannel.ConnectToRemoteClient(RemoteIP, remotePort))
            {
                ConnectionState = ConnectionStatus.ConnectionFailed;
                _bifrostWorld.Network.HandleFailedConnection();
                Log.LogError($"{this} TCP-connection to {RemoteIP}:{remotePort} failed.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Call this method if an incoming connection request was accepted. It will create underlying channels and continue to receive.
        /// </summary>
        /// <param name="socket">The socket that was accepted as incoming.</param>
        /// <returns>True, if the connection was successfully accepted. False otherwise.</returns>
        public bool ReceivedConnectionFromRemoteClient(Socket socket)
        {
            if (ConnectionState != ConnectionStatus.Uninitialized)
            {
                Log.LogError($"{this} Only one connection to a remote host can be made.");
                return false;
            }

            // Only IP endpoints are accepted; any other endpoint type is rejected without changing
            // the state.
            if (!(socket.RemoteEndPoint is IPEndPoint remoteEndpoint))
            {
                Log.LogError($"{this} Establishing incoming TCP-connection failed.");
                return false;
            }

            RemoteIP = remoteEndpoint.Address ?? throw new ArgumentNullException();
            RemoteComputerName = RemoteIP.ToString();

            // Unlike the outgoing path, a failed incoming connection does not set ConnectionFailed
            // or notify the network.
            if (!_reliableChannel.ReceivedConnectionFromRemoteClient(RemoteIP, socket))
            {
                Log.LogError($"{this} TCP-connection from {RemoteIP} failed.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Call this method to set the <see cref="ReliableChannelServerPort"/> and <see cref="UnreliableChannelServerPort"/>.
        /// </summary>
        /// <param name="tcpServerPort">The <see cref="ReliableChannelServerPort"/> that was received during handshake.</param>
        /// <param name="udpServerPort">The <see cref="UnreliableChannelServerPort"/> that was received during handshake.</param>
        public void SetServerPorts(ushort tcpServerPort, ushort udpServerPort)
        {
            Log.LogInfo($"{this} Ports for {RemoteIP} set to: TCP: {tcpServerPort}, UDP: {udpServerPort}");
            // TCP is already connected, so only the remote server port is recorded; UDP connects
            // now, from the shared local UDP server socket, to the port learned in the handshake,
            // which may differ from the TCP port behind NAT.
            _reliableChannel.SetRemoteServerPort(tcpServerPort);
            _unreliableChannel.ConnectToRemoteClient(RemoteIP, udpServerPort, _localUdpServerSocket);
        }

        /// <summary>
        /// Call this method to initiate encryption with the remote party.
        /// </summary>
        /// <param name="symmetricalCryptoChannel"><see cref="ICryptoChannel"/> that is already in a symmetrical encryption state.</param>
        public void InitiateEncryption(ICryptoChannel symmetricalCryptoChannel)
        {
            if (symmetricalCryptoChannel == null)
            {
                throw new ArgumentNullException();
            }
            // Only a channel already in its symmetrical state is accepted; an asymmetrical one
            // throws before anything is attached.
            if (symmetricalCryptoChannel.IsAsymmetrical())
            {
                throw new ArgumentException();
            }

            // The processor is created only for its construction with the reliable channel; the
            // instance is not kept, and the unreliable channel is left as it is.
            new BifrostChannelProcessorCrypto(_reliableChannel, symmetricalCryptoChannel);
        }

        private IPAddress FindValidIPAddress(string remoteComputerName)
        {
            if (string.IsNullOrWhiteSpace(remoteComputerName))
            {
                return null;
            }

            // Trying to parse an IP-Address first
            try
            {
                // A literal address is used as is, with no reachability check; only hostnames are
                // pinged below.
                return IPAddress.Parse(remoteComputerName);
            }
            catch (Exception e)
            {
                Log.LogWarning($"[BifrostClient] Tried parsing {remoteComputerName} as ip-address, but failed. Will try parsing it as a hostname next.\n{e}");
            }

            // If this didn't work, try hostname resolving
            Ping ping = null;
            try
            {
                var hostEntry = new List<IPAddress>(Dns.GetHostAddresses(remoteComputerName));
                // Orders IPv4 addresses before all others, so for a dual-stack host the first
                // reachable IPv4 address wins. Equal families compare as 0, so the order within a
                // family is not guaranteed.
                hostEntry.Sort((address1, address2) => address1.AddressFamily != address2.AddressFamily
                    ? address1.AddressFamily == AddressFamily.InterNetwork
                        ? -1
                        : 1
                    : 0);

                ping = new Ping();
                foreach (var ip in hostEntry)
                {
                    try
                    {
                        // Each address is pinged in turn; a host that blocks ICMP yields no
                        // address and the lookup returns null even when it would accept TCP.
                        var reply = ping.Send(ip);
                        if (reply != null && reply.Status == IPStatus.Success)
                        {
                            // The address from the reply is returned instead of the loop variable.
                            return reply.Address;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.LogError(e.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e.ToString());
            }
            finally
            {
                // The single Ping instance is shared by all attempts and disposed whether the
                // lookup returns, fails or throws.
                ping?.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Call this method to send data to the remote client.
        /// </summary>
        /// <param name="data">The bytes that will be send.</param>
        /// <param name="type">The type of the channel. Determines wheter the data is send reliably or unreliable.</param>
        public void Send(byte[] data, ChannelType type)
        {
            if (data == null)
            {
                throw new ArgumentNullException();
            }
            // Lengths 0, 1 and 3 are rejected: 3 bytes would be tag, length and channel id with no
            // user data. A length of 2 passes.
            if (data.Length < 2 || data.Length == 3) // lenght = 3: tag, length, channel_id. No byte of user-data inside!
            {
                throw new ArgumentOutOfRangeException();
            }

            if (type == ChannelType.Unreliable)
            {
                _unreliableChannel.Send(data, 0, data.Length);
            }
            else
            {
                _reliableChannel.Send(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Call this method to add bytes to the incoming data buffer. It will see if it contains valid data and extracts it to higher-level channels.
        /// </summary>
        /// <param name="data">The bytes that are received.</param>
        /// <param name="index">The array index where to start reading.</param>
        /// <param name="length">The amount of bytes that should be read.</param>
        /// <param name="type">The type of the channel - determines wheter the used underlying channel is unreliable.</param>
        public void Receive(byte[] data, int index, int length, ChannelType type)
        {
            if (data == null)
            {
                throw new ArgumentNullException();
            }

            if (type == ChannelType.Unreliable)
            {
                // The type decides only which channel parses the bytes; index and length are
                // passed on unchecked.
                _unreliableChannel.Receive(data, index, length);
            }
            else
            {
                _reliableChannel.Receive(data, index, length);
            }
        }

        /// <summary>
        /// Call this method to close the connection with the remote peer.
        /// The underlying channels will be deactivated and no data
        /// can be exchanged anymore.
        /// </summary>
        public void Close()
        {
            // Close is idempotent. Setting Disconnected before closing the channels makes
            // UpdateState ignore the channel events the closes trigger.
            if (ConnectionState == ConnectionStatus.Disconnected)
            {
                return;
            }
            ConnectionState = ConnectionStatus.Disconnected;

            _reliableChannel.Close();
            _unreliableChannel.Close();

            Log.LogInfo($"{this} Connection with {RemoteComputerName}:{ReliableChannelServerPort} closed.");
            ConnectionStateChangedEvents.Invoke(ConnectionStatus.Disconnected, this);
        }

        /// <inheritdoc />
        public bool Equals(BifrostClient other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Two clients are equal when name and remote TCP server port match; before the
            // handshake the port is 0, so unconnected clients to the same name compare equal.
            return string.Equals(RemoteComputerName, other.RemoteComputerName) && ReliableChannelServerPort == other.ReliableChannelServerPort;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            return obj.GetType() == GetType() && Equals((BifrostClient)obj);
        }

        /// <summary>
        /// Compares this <see cref="BifrostClient"/> to a potential <see cref="RemoteIP"/> and local TCP-Port.
        /// </summary>
        /// <param name="ipAddress">The potential IP-Address.</param>
        /// <param name="tcpPort">The potential TCP-Port.</param>
        /// <returns></returns>
        public bool Equals(byte[] ipAddress, ushort tcpPort)
        {
            if (RemoteIP == null || ipAddress == null)
            {
                return false;
            }
            // The stored address is mapped to IPv4 and compared byte by byte; ipAddress must have
            // at least as many bytes as the mapped address, e.g. 4, or indexing throws.
            var remoteBytes = RemoteIP.MapToIPv4().GetAddressBytes();
            for (int i = 0; i < remoteBytes.Length; i++)
            {
                if (remoteBytes[i] != ipAddress[i])
                {
                    return false;
                }
            }
            return ReliableChannelServerPort == tcpPort;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                // The hash uses RemoteComputerName, like equality. The factor 397 mixes
                // the name hash with the port.
                return ((RemoteComputerName == null ? 0 : RemoteComputerName.GetHashCode()) * 397) ^ ReliableChannelServerPort.GetHashCode();
            }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            if (ConnectionState == ConnectionStatus.Uninitialized)
            {
                return $"[BifrostClient] ({_bifrostWorld}) [{ConnectionState}]";
            }
            return $"[BifrostClient] ({_bifrostWorld}) {RemoteComputerName}:{ReliableChannelServerPort} [{ConnectionState}]";
        }

        /// <summary>
        /// Represents the status of the Bifrost-Client.
        /// </summary>
        public enum ConnectionStatus
        {
            /// <summary>
            /// Client is uninitialized.
            /// </summary>
            Uninitialized,
            /// <summary>
            /// Client is currently performing the initial handshake.
            /// </summary>
            Handshaking,
            /// <summary>
            /// The remote server accepted the version check; the remaining handshakers are still running.
            /// </summary>
            AuthenticatedWithServer,
            /// <summary>
            /// Client is currently establishing TCP and UDP connection.
            /// </summary>
            Connecting,
            /// <summary>
            /// Client has a full-working connection to the remote peer, packets can be exchanged.
            /// </summary>
            Connected,
            /// <summary>
            /// Client has been disconnected. No more exchanging will be possible.
            /// </summary>
            Disconnected,
            /// <summary>
            /// An error occured during connection establishment.
            /// </summary>
            ConnectionFailed
        }

        /// <summary>
        /// Compares the same fields as Equals but hashes only the name, so clients with equal names
        /// share a bucket regardless of port.
        /// </summary>
        private sealed class BifrostClientEqualityComparer : IEqualityComparer<BifrostClient>
        {
            public bool Equals(BifrostClient x, BifrostClient y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                if (ReferenceEquals(x, null))
                {
                    return false;
                }
                if (ReferenceEquals(y, null))
                {
                    return false;
                }
                if (x.GetType() != y.GetType())
                {
                    return false;
                }
                return x.RemoteComputerName == y.RemoteComputerName && x.ReliableChannelServerPort == y.ReliableChannelServerPort;
            }

            public int GetHashCode(BifrostClient obj)
            {
                return obj.RemoteComputerName?.GetHashCode() ?? 0;
            }
        }
    }
}
