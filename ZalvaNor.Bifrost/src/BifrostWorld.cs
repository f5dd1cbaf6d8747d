using ZalvaNor.Bifrost.Handshake;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using System;
using System.Collections.Generic;

namespace ZalvaNor.Bifrost
{
    /// <summary>
    /// Represents a Bifrost World that holds all Bifrost functionality together.
    /// </summary>
    public class BifrostWorld
    {
        /// <summary>
        /// The version of this BifrostWorld.
        /// </summary>
        public SerializableVersion BifrostVersion { get; } = new SerializableVersion(0, 0, 3);

        /// <summary>
        /// The version of the application. Can be used to block incompatible instances to join.
        /// </summary>
        public SerializableVersion ApplicationVersion { get; }

        /// <summary>
        /// Holds the whole network functionality together.
        /// </summary>
        public BifrostNetwork Network { get; private set; }

        /// <summary>
        /// Synchronizes time between connected peers.
        /// </summary>
        public BifrostTime BifrostTime { get; }

        /// <summary>
        /// Manages registered serializers.
        /// </summary>
        public SerializerManager SerializerManager { get; }

        /// <summary>
        /// A human-readable name for the world.
        /// </summary>
        public string WorldName { get; protected set; }

        /// <summary>
        /// Creates a new Bifrost-World.
        /// </summary>
        /// <param name="worldName">A human-readable name for the world.</param>
        /// <param name="network">Holds the whole network functionality together.</param>
        /// <param name="applicationVersion">The version of your application. Can be used to block incompatible instances to join.</param>
        protected BifrostWorld(string worldName, BifrostNetwork network, SerializableVersion applicationVersion)
        {
            // The protected constructor accepts a null network for subclasses that build it after
            // base construction; in that case RPC registration is deferred to DelayedStartup,
            // which must then be called exactly once.
            WorldName = worldName;
            ApplicationVersion = applicationVersion;
            Log.LogInfo("[BifrostWorld] (" + WorldName + ") " + ApplicationVersion + " Creating new Bifrost World...");

            // SerializerManager and BifrostTime are created before any RPC registration because
            // both RegisterRPCs calls below can rely on this world being fully populated.
            SerializerManager = new SerializerManager();
            Network = network;
            BifrostTime = new BifrostTime(this);

            // Returning here leaves Network null and neither Network nor BifrostTime RPCs
            // registered, so every Start or Connect method would throw until DelayedStartup
            // supplies a network.
            if (Network == null)
            {
                Log.LogInfo("[BifrostWorld] (" + WorldName + ") Using delayed startup!");
                return;
            }

            // Network RPCs are registered before BifrostTime's, matching the order used by every
            // constructor and by DelayedStartup.
            Network.RegisterRPCs();
            BifrostTime.RegisterRPC();
            Log.LogInfo("[BifrostWorld] (" + WorldName + ") Bifrost World created!");
        }

        /// <summary>
        /// Creates a new Bifrost-World.
        /// </summary>
        /// <param name="worldName">A human-readable name for the world.</param>
        /// <param name="applicationVersion">The version of your application. Can be used to block incompatible instances to join.</param>
        public BifrostWorld(string worldName, SerializableVersion applicationVersion)
        {
            WorldName = worldName;
            ApplicationVersion = applicationVersion;
            Log.LogInfo("[BifrostWorld] (" + WorldName + ") " + ApplicationVersion + " Creating new Bifrost World...");

            SerializerManager = new SerializerManager();
            Network = new BifrostNetwork(this);
            BifrostTime = new BifrostTime(this);

            Network.RegisterRPCs();
            BifrostTime.RegisterRPC();
            Log.LogInfo("[BifrostWorld] (" + WorldName + ") Bifrost World created!");
        }

        /// <summary>
        /// Creates a new Bifrost-World.
        /// Only use this if you differ from the default handshake protocol.
        /// Otherwise, this constructor should not be used.
        /// </summary>
        /// <param name="worldName">A human-readable name for the world.</param>
        /// <param name="applicationVersion">The version of your application. Can be used to block incompatible instances to join.</param>
        /// <param name="handshakes">Changes the default Bifrost-Handshake. Not recommended!</param>
        public BifrostWorld(string worldName, SerializableVersion applicationVersion, List<IShakeHands> handshakes)
        {
            WorldName = worldName;
            ApplicationVersion = applicationVersion;
            Log.LogInfo("[BifrostWorld] (" + WorldName + ") " + ApplicationVersion + " Creating new Bifrost World...");

            SerializerManager = new SerializerManager();
            Network = new BifrostNetwork(this, handshakes);
            BifrostTime = new BifrostTime(this);

            Network.RegisterRPCs();
            BifrostTime.RegisterRPC();
            Log.LogInfo("[BifrostWorld] (" + WorldName + ") Bifrost World created!");
        }

        /// <summary>
        /// This method should be called to finish initialization, when using the delayed startup constructor.
        /// Must be called exactly once!
        /// </summary>
        protected void DelayedStartup(BifrostNetwork network)
        {
            // Guards against a second call: a world created with a network, or a repeated
            // DelayedStartup, would otherwise register RPCs twice.
            if (Network != null)
            {
                throw new MethodAccessException("[BifrostWorld] (" + WorldName + ") The BifrostNetwork has already been set and cannot be changed!");
            }
            // Network is assigned before registration so that RegisterRPCs and
            // BifrostTime.RegisterRPC see the final instance.
            Network = network ?? throw new ArgumentNullException();

            Network.RegisterRPCs();
            BifrostTime.RegisterRPC();
            Log.LogInfo("[BifrostWorld] (" + WorldName + ") Bifrost World using delayed startup created!");
        }

        /// <summary>
        /// Starts the BifrostWorld as a dedicated Server that waits for incoming connections.
        /// </summary>
        public virtual void StartServer(ushort serverPort = BifrostNetwork.DEFAULT_PORT_SERVER, bool allowDynamicServerPort = true)
        {
            // The server and host act as master for time synchronisation, so the master-side clock
            // is initialised only after the network has started.
            Network.StartServer(serverPort, allowDynamicServerPort);
            BifrostTime.InitializeOnMasterClient();
        }

        /// <summary>
        /// Starts the BifrostWorld as a Host that can receive incoming connections and also send outgoing connections.
        /// </summary>
        public virtual void StartHost(ushort serverPort = BifrostNetwork.DEFAULT_PORT_SERVER, bool allowDynamicServerPort = true)
        {
            Network.StartHost(serverPort, allowDynamicServerPort);
            BifrostTime.InitializeOnMasterClient();
        }

        /// <summary>
        /// Starts the BifrostWorld as a Client that sends outgoing connections.
        /// </summary>
        public virtual void ConnectAsClient(string remoteHost, ushort remoteHostPort = BifrostNetwork.DEFAULT_PORT_SERVER, ushort ownServerPort = BifrostNetwork.DEFAULT_PORT_CLIENT, bool useKeepAliveMessages = false, bool allowDynamicServerPort = true)
        {
            // The own server port defaults to 11002, one above the default remote port 11001, so a
            // client and a host can run on the same machine without a port clash.
            Network.ConnectToServer(remoteHost, remoteHostPort, useKeepAliveMessages, ownServerPort, allowDynamicServerPort);
            BifrostTime.InitializeOnClient();
        }

        /// <summary>
        /// Closes the BifrostWorld and all underlying connections.
        /// </summary>
        public virtual void CloseWorld()
        {
            // Time measurement is stopped before the connections close, so no synchronisation
            // message is attempted on a closed channel.
            BifrostTime.StopTimeMeasurement();
            Network.CloseAllConnections();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return WorldName;
        }
    }
}
