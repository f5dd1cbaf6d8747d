namespace UkiyoBifrost.Components
{
    using ZalvaNor.Bifrost;
    using ZalvaNor.Belvora.Session;
    using ZalvaNor.Serialization;
    using ZalvaNor.Util;

    /// <summary>
    /// Contains the functionality of sending basic messages to all clients.
    /// </summary>
    public class CommonRPCs : IFixedUkiyoBifrostWorld
    {
        /// <summary>
        /// The <see cref="UkiyoBifrostWorld"/> of this object.
        /// </summary>
        public UkiyoBifrostWorld UkiyoBifrostWorld { get; }
        
        /// <summary>
        /// The action invoked on the master client when a client reports that it has been added.
        /// <para>Note: The parameters are the client's identifier and its IP address or hostname.</para>
        /// </summary>
        public RegistrableAction<ushort, string> ClientConnectedAction { get; } = new RegistrableAction<ushort, string>();

        /// <summary>
        /// The action invoked on the master client when a client reports that it has been removed.
        /// <para>Note: The parameters are the client's identifier and its IP address or hostname.</para>
        /// </summary>
        public RegistrableAction<ushort, string> ClientDisconnectedAction { get; } = new RegistrableAction<ushort, string>();
        
        /// <summary>
        /// The action invoked on the master client when game server information is received.
        /// <para>Note: The first <see cref="string"/> parameter of this action represents the IP of the sender and the second <see cref="ushort"/> represents the port of the game server.</para>
        /// </summary>
        public RegistrableAction<string, ushort> GameServerInformationAction { get; } = new RegistrableAction<string, ushort>();

        /// <summary>
        /// These fields stay null until RegisterRPCs runs. Calling any send method before that
        /// dereferences null.
        /// </summary>
        private BifrostRPC<ushort, string> _rpcClientConnected;
        private BifrostRPC<ushort, string> _rpcClientDisconnected;
        private BifrostRPC<ushort> _rpcGameServerInformation;

        public CommonRPCs(UkiyoBifrostWorld ukiyoBifrostWorld)
        {
            this.UkiyoBifrostWorld = ukiyoBifrostWorld;
        }
        
        /// <summary>
        /// Informs the master <see cref="BifrostClient"/> of this <see cref="BifrostWorld"/> that this message was sent by a newly added <see cref="BifrostClient"/>
        /// </summary>
        /// <param name="clientId">The unique identifier of the added <see cref="BifrostClient"/>. Assigned by its <see cref="BifrostNetwork"/>.</param>
        /// <param name="clientHostNameOrIP">The IP Address or hostname of the added <see cref="BifrostClient"/>.</param>
        public void ClientConnected(ushort clientId, string clientHostNameOrIP)
        {
            // The master is the receiver of these notices, so it never sends them. Non-master
            // peers send them to the master only.
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            _rpcClientConnected.SendToMasterClient(clientId, clientHostNameOrIP);
        }

        /// <summary>
        /// Informs the master <see cref="BifrostClient"/> of this <see cref="BifrostWorld"/> that this message was sent by a removed <see cref="BifrostClient"/>
        /// </summary>
        /// <param name="clientId">The unique identifier of the removed <see cref="BifrostClient"/>. Assigned by its <see cref="BifrostNetwork"/>.</param>
        /// <param name="clientHostNameOrIP">The IP Address or hostname of the removed <see cref="BifrostClient"/>.</param>
        public void ClientDisconnected(ushort clientId, string clientHostNameOrIP)
        {
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;

            _rpcClientDisconnected.SendToMasterClient(clientId, clientHostNameOrIP);
        }

        /// <summary>
        /// This method may be used to send the game server port to the master <see cref="BifrostClient"/> of <see cref="UkiyoBifrostWorld"/>
        /// </summary>
        public void SendGameServerInformation(ushort port)
        {
            if (UkiyoBifrostWorld.Network.IsMasterClient)
                return;
            
            _rpcGameServerInformation.SendToMasterClient(port);
        }

        public void RegisterRPCs()
        {
            // Each RPC is bound to this world's Network and to one private handler. Call this
            // once, after construction and before any send.
            _rpcClientConnected = new BifrostRPC<ushort, string>(UkiyoBifrostWorld.Network, OnClientConnected);
            _rpcClientDisconnected = new BifrostRPC<ushort, string>(UkiyoBifrostWorld.Network, OnClientDisconnected);
            _rpcGameServerInformation = new BifrostRPC<ushort>(UkiyoBifrostWorld.Network, OnGameServerInformation);
        }
        
        [RPC]
        private void OnClientConnected(BifrostClient sender, ushort clientId, string clientHostName)
        {
            // WorldName is read through a null-conditional, so the log line still prints if the
            // world reference is missing.
            Log.LogInfo($"[CommonRPCs] {UkiyoBifrostWorld?.WorldName} OnClientConnected: {clientId} {clientHostName}");

            // The sender connection is ignored here. The client id and host come only from the
            // payload supplied by the reporting peer.
            ClientConnectedAction.BeginInvoke(clientId, clientHostName);
        }
        
        [RPC]
        private void OnClientDisconnected(BifrostClient sender, ushort clientId, string clientHostName)
        {
            Log.LogInfo($"[CommonRPCs] {UkiyoBifrostWorld?.WorldName} OnClientDisconnected: {clientId} {clientHostName}");
            
            // As with connect, the sender is ignored and the payload alone decides which client is
            // reported as removed.
            ClientDisconnectedAction.BeginInvoke(clientId, clientHostName);
        }

        [RPC]
        private void OnGameServerInformation(BifrostClient sender, ushort port)
        {
            // The IP comes from the sending connection, not from the payload, so the master pairs
            // the port with the address it actually received from.
            GameServerInformationAction.BeginInvoke(sender.RemoteIP.ToString(), port);
        }
    }
}
