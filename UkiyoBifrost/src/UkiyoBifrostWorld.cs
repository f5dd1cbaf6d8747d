using ZalvaNor.Serialization;

namespace UkiyoBifrost
{
    using ZalvaNor.Belvora;
    using ZalvaNor.Belvora.Serialization;
    using ZalvaNor.Bifrost;
    using Components;
    using ZalvaNor.Belvora.Session;
    using System.Linq;
    using ZalvaNor.Util;

    /// <summary>
    /// <see cref="BifrostWorld"/>s are different worlds of network communication. This <see cref="BifrostWorld"/> contains all valid communication within the Ukiyo application.
    /// </summary>
    public class UkiyoBifrostWorld : BifrostWorld
    {
        /// <summary>
        /// The current version of the Ukiyo project
        /// </summary>
        public static SerializableVersion UkiyoVersion { get; } = new SerializableVersion(0, 0, 3, true);

        /// <summary>
        /// The type of the game (Hunt, Survey, Crust, Bob, Tutorials)
        /// </summary>
        public GameType GameType { get; }
        
        /// <summary>
        /// The version of the game running within this app
        /// </summary>
        public SerializableVersion GameVersion { get; }

        /// <summary>
        /// The connection to the Bifrost of the game
        /// </summary>
        public BifrostClient ClientToGame { get; private set; }

        /// <summary>
        /// The action to connect to the master launcher. Can be registered to in order to wait until a registered connection is established.
        /// <para>Note: This action will only be executed if the established connection is to the master launcher.</para>
        /// </summary>
        public RegistrableAction ConnectToMasterLauncherAction { get; } = new RegistrableAction();
        
        /// <summary>
        /// The action to connect to the client launcher. Can be registered to in order to wait until a registered connection is established.
        /// <para>Note: This action will only be executed if the established connection is to the client launcher.</para>
        /// </summary>
        public RegistrableAction ConnectToClientLauncherAction { get; } = new RegistrableAction();

        /// <summary>
        /// Contains the functionality of a handshake between all types of clients and the master client.
        /// </summary>
        public HandShaker HandShaker { get; }
        
        /// <summary>
        /// Contains the functionality of starting and ending a <see cref="BelvoraSession"/>, as well as starting and showing the game with the master clients.
        /// </summary>
        public SessionAndGame SessionAndGame { get; }
        
        /// <summary>
        /// Contains the functionality of sending basic messages to all clients.
        /// </summary>
        public CommonRPCs CommonRPCs { get; }
        
        /// <summary>
        /// Contains the communication of <see cref="Belvora"/> related informations
        /// </summary>
        public BelvoraStream BelvoraStream { get; }

        private int _connectActionInvoked;

        /// <summary>
        /// Creates a new <see cref="UkiyoBifrostWorld"/> instance with the given <paramref name="worldName"/>. Note: To establish connections see <see cref="StartServer"/> or <see cref="ConnectToLauncher"/>.
        /// </summary>
        /// <param name="worldName">The name of world. This is only used for debugging purposes.</param>
        /// <param name="gameType">The type of game used in this application. Example: Tutorials, Hunt, Survey, Crust, Bob</param>
        /// <param name="gameVersion">The version of the game used in this application.</param>
        public UkiyoBifrostWorld(string worldName, GameType gameType, SerializableVersion gameVersion) : base ($"UkiyoBifrostWorld_{worldName}", UkiyoVersion)
        {
            this.GameType = gameType;
            this.GameVersion = gameVersion;
            
            // Serializers are hooked into this world's SerializerManager before any component
            // creates its RPCs, so the Belvora types carried by those RPCs can already be
            // serialized when the RPCs are built.
            BelvoraSerializer.HookupSerializers(this.SerializerManager);

            // All four components are constructed before any of them registers RPCs. Each
            // RegisterRPCs call reads Network from this world, so the world must be fully set up
            // first.
            HandShaker = new HandShaker(this);
            CommonRPCs = new CommonRPCs(this);
            SessionAndGame = new SessionAndGame(this, 5000);
            BelvoraStream = new BelvoraStream(this);

            // Every peer runs this same constructor, so the RPCs are registered in the same order
            // on each side. Keep that order when adding or moving a component.
            HandShaker.RegisterRPCs();
            CommonRPCs.RegisterRPCs();
            SessionAndGame.RegisterRPCs();
            BelvoraStream.RegisterRPCs();

            // The listener is registered last because it needs HandShaker to exist. From this
            // point on, handshakes can replace ClientToGame.
            RegisterListener();
        }

        /// <summary>
        /// Inherited and overridden method from <see cref="BifrostWorld"/>
        /// </summary>
        /// <param name="serverPort">The port on which the network creates a new server when being master.</param>
        /// <param name="allowDynamicServerPort">Passed on to the base implementation.</param>
        public override void StartServer(ushort serverPort = 49197, bool allowDynamicServerPort = true)
        {
            // Only forwards to the base. The defaults declared here are the ones applied when
            // callers omit the arguments.
            base.StartServer(serverPort, allowDynamicServerPort);
        }

        /// <summary>
        /// Connecting this Ukiyo <see cref="BifrostWorld"/> to the server of the launcher.
        /// </summary>
        /// <param name="toMasterLauncher">If the connection will be established to the master launcher or to the client launcher</param>
        public void ConnectToLauncher(string serverIp, ushort serverPort, bool toMasterLauncher)
        {
            // A master client never connects to a launcher, so on the master this call does
            // nothing and neither action ever fires.
            if (Network.IsMasterClient)
                return;
            
            _connectActionInvoked = 0;
            Network.ConnectToServer(serverIp, serverPort, false, BifrostNetwork.DEFAULT_PORT_CLIENT, true);

            // A single-use listener fires the action the first time MasterClient reaches
            // Connected. It is registered before the state is read, so a Connected that comes in
            // between is not missed. Later reconnects do not fire it again unless
            // ConnectToLauncher is called again.
            if (toMasterLauncher)
                Network.MasterClient.ConnectionStateChangedEvents.Listener.RegisterSingleUseListener(BifrostClient.ConnectionStatus.Connected, OnConnectToMasterLauncher);
            else
                Network.MasterClient.ConnectionStateChangedEvents.Listener.RegisterSingleUseListener(BifrostClient.ConnectionStatus.Connected, OnConnectToClientLauncher);

            // If the connection is already up, the matching action is invoked at once, on the
            // calling thread; the callbacks let the action run only once.
            if (Network.MasterClient.ConnectionState == BifrostClient.ConnectionStatus.Connected)
            {
                if (toMasterLauncher)
                    OnConnectToMasterLauncher();
                else
                    OnConnectToClientLauncher();
            }
        }

        private void OnConnectToMasterLauncher()
        {
            if (System.Threading.Interlocked.Exchange(ref _connectActionInvoked, 1) != 0) return;
            ConnectToMasterLauncherAction.Invoke();
        }

        private void OnConnectToClientLauncher()
        {
            if (System.Threading.Interlocked.Exchange(ref _connectActionInvoked, 1) != 0) return;
            ConnectToClientLauncherAction.Invoke();
        }

        /// <summary>
        /// Only one game client is kept. A second handshake replaces the first after a warning, so
        /// every later send to ClientToGame goes to the newest client.
        /// </summary>
        private void OnNewClientToUkiyo(BifrostClient bifrostClient)
        {
            if (ClientToGame != null)
            {
                Log.LogWarning($"[UkiyoBifrostWorld] There is already a client to Ukiyo ({ClientToGame}) registered. Overriding the old one.");
            }
            ClientToGame = bifrostClient;
        }
        
        /// <summary>
        /// This <see cref="BifrostClient"/> has been added to this world
        /// </summary>
        /// <param name="clientId">The unique identifier of the added <see cref="BifrostClient"/>. Assigned by its <see cref="BifrostNetwork"/>.</param>
        /// <param name="clientHostNameOrIP">The IP Address or hostname of the added <see cref="BifrostClient"/>.</param>
        public void ClientConnected(ushort clientId, string clientHostNameOrIP)
        {
            // Relays to the master. On the master itself this call does nothing, because the guard
            // lives in CommonRPCs.
            CommonRPCs.ClientConnected(clientId, clientHostNameOrIP);
        }

        /// <summary>
        /// This <see cref="BifrostClient"/> has been removed from this world
        /// </summary>
        /// <param name="clientId">The unique identifier of the removed <see cref="BifrostClient"/>. Assigned by its <see cref="BifrostNetwork"/>.</param>
        /// <param name="clientHostNameOrIP">The IP Address or hostname of the removed <see cref="BifrostClient"/>.</param>
        public void ClientDisconnected(ushort clientId, string clientHostNameOrIP)
        {
            // Same as ClientConnected. On the master this call does nothing.
            CommonRPCs.ClientDisconnected(clientId, clientHostNameOrIP);
        }

        /// <summary>
        /// Sends the port of the game to the master client.
        /// </summary>
        public void SendGameServerInformation(ushort port)
        {
            // On the master this call does nothing. Only non-master peers report their game server
            // port.
            CommonRPCs.SendGameServerInformation(port);
        }
        
        /// <summary>
        /// Inherited method of <see cref="BifrostWorld"/>.
        /// <para><b>Note: The <see cref="RegistrableAction"/>s of this <see cref="UkiyoBifrostWorld"/> cannot be used anymore after calling this</b></para>
        /// </summary>
        public override void CloseWorld()
        {
            // The listener on HandShaker is handled before the base closes the world, while
            // HandShaker and the network still exist.
            DeregisterListener();

            base.CloseWorld();
        }

        private void RegisterListener()
        {
            HandShaker.NewClientToUkiyoAction.Listener.RegisterMasterListener(OnNewClientToUkiyo);
        }
        
        private void DeregisterListener()
        {            
            HandShaker.NewClientToUkiyoAction.Listener.DeregisterMasterListener(OnNewClientToUkiyo);
        }
    }
}
