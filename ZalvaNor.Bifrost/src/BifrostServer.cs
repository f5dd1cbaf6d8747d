/*
 * Hosts a server that opens a TCP listening socket and a UDP socket on the TCP port plus 100,
 * trying further ports while one is in use, then runs one listener thread for each. The TCP thread
 * starts one BeginAccept at a time and blocks on _allDone until the callback signals it; accepted
 * sockets are passed to the network. The UDP thread starts one BeginReceiveFrom into a shared
 * buffer at a time and blocks on _udpDone; the callback looks up the client by sender address and
 * port and hands it the bytes on the Unreliable channel. CloseServer sets the state to Stopped and
 * releases both waits, and each loop then closes its socket and raises ServerStateChange.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ZalvaNor.Util;

// ReSharper disable once CheckNamespace
namespace ZalvaNor.Bifrost
{
    public class BifrostServer
    {
        /// <summary>
        /// Example: a TCP server on 7777 has its UDP socket on 7877.
        /// </summary>
        public const ushort UDP_PORT_OFFSET = 100;
        private readonly BifrostWorld _bifrostWorld;
        private readonly BifrostNetwork _bifrostNetwork;
        private readonly Thread _tcpListenThread;
        private readonly Thread _udpListenThread;
        public RegistrableAction<ServerState> ServerStateChange { get; } = new RegistrableAction<ServerState>();
        /// <summary>
        /// ServerState.Starting is the enum's default value, so this reads Starting until the
        /// constructor sets Running.
        /// </summary>
        public ServerState CurrentState { get; protected set; }
        public ushort LocalTcpPort { get; }
        public ushort LocalUdpPort { get; }
        public Socket TcpServer { get; private set; }
        public Socket UdpServer { get; private set; }

        private readonly ManualResetEvent _allDone = new ManualResetEvent(false);
        private readonly ManualResetEvent _udpDone = new ManualResetEvent(false);
        /// <summary>
        /// Only one receive is outstanding at a time because the UDP loop waits for the callback to
        /// signal before starting the next, so the callback has finished with the buffer before it
        /// is refilled.
        /// </summary>
        private readonly byte[] _incomingUdpBuffer = new byte[2048];

        /// <summary>
        /// Consecutive failures before a loop gives up; each successful wait resets the count to
        /// zero.
        /// </summary>
        private const int SUCCESSIVE_EXCEPTION_LIMIT = 500;
        public BifrostServer(BifrostNetwork bifrostNetwork, int port, bool allowDynamicPort = true)
        {
            _bifrostNetwork = bifrostNetwork ?? throw new ArgumentNullException();
            _bifrostWorld = _bifrostNetwork.BifrostWorld ?? throw new ArgumentNullException();

            // With allowDynamicPort, each address-in-use failure moves to the next port: if 7777
            // is taken, 7778 is tried, and a taken UDP 7877 also closes TCP 7777 before moving to
            // 7778 and 7878. Without it, the same port is retried every 200 ms with no limit.
            // Other socket errors are rethrown from the start methods and leave the constructor.
            while (true)
            {
                if (!StartTcpServer(port))
                {
                    Log.LogInfo($"{this} TCP-port {port} already in use. Trying next one.");
                    // Closes the socket from the failed attempt before retrying.
                    TcpServer?.Close();
                    if (allowDynamicPort)
                        port++;
                    else
                        Thread.Sleep(200);
                    continue;
                }
                if (!StartUdpServer(port))
                {
                    Log.LogInfo($"{this} UDP-port {port} already in use. Trying next one.");
                    TcpServer?.Close();
                    UdpServer?.Close();
                    if (allowDynamicPort)
                        port++;
                    else
                        Thread.Sleep(200);
                    continue;
                }
                break;
            }
            LocalTcpPort = (ushort)port;
            LocalUdpPort = (ushort)(LocalTcpPort + UDP_PORT_OFFSET);
            Log.LogInfo($"{this} Started TCP&UDP server on {LocalTcpPort}.");
            // Must be set before the threads start, since both loops exit immediately unless the
            // state is Running.
            CurrentState = ServerState.Running;
            _tcpListenThread = new Thread(WaitForNewTcpConnections);
            _tcpListenThread.Start();
            _udpListenThread = new Thread(WaitForUdpMessage);
            _udpListenThread.Start();
            // Raised on the constructing thread, after both listener threads have started.
            ServerStateChange.Invoke(CurrentState);
        }

        private bool StartTcpServer(int port)
        {
            try
            {
                IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, port);
                TcpServer = new Socket(localEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                TcpServer.Bind(localEndPoint);
                // Allows up to 100 pending connections in the queue.
                TcpServer.Listen(100);
                Log.LogInfo($"{this} Starting TCP-Server on port {port}");
                return true;
            }
            catch (SocketException e)
            {
                // Only address-in-use becomes false so the constructor can retry; any other socket
                // error propagates.
                if (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    return false;
                throw;
            }
        }

        private bool StartUdpServer(int port)
        {
            try
            {
                IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, port + UDP_PORT_OFFSET);
                UdpServer = new Socket(localEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                UdpServer.Bind(localEndPoint);
                Log.LogInfo($"{this} Starting UDP-Server on port {port}");
                return true;
            }
            catch (SocketException e)
            {
                if (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    return false;
                throw;
            }
        }

        /// <summary>
        /// Does not close the sockets itself; it releases both waits so each loop sees Stopped,
        /// leaves, and closes its own socket.
        /// </summary>
        public void CloseServer()
        {
            Log.LogInfo($"{this} Closing Server for world {_bifrostNetwork.BifrostWorld.WorldName}");
            CurrentState = ServerState.Stopped;
            _allDone.Set();
            _udpDone.Set();
        }

        private void WaitForNewTcpConnections()
        {
            Log.LogInfo($"{this} TCP-Server Running");
            int nSuccessiveExceptions = 0;
            while (CurrentState == ServerState.Running)
            {
                try
                {
                    // Reset before BeginAccept so WaitOne blocks until this accept's callback, or
                    // CloseServer, sets the event.
                    _allDone.Reset();
                    if (TcpServer == null)
                        break;
                    if (nSuccessiveExceptions >= SUCCESSIVE_EXCEPTION_LIMIT)
                    {
                        Log.LogError($"TCP server will be closed because there were ${SUCCESSIVE_EXCEPTION_LIMIT} successive" +
                                     $"exceptions without any valid connection attempts!");
                        break;
                    }
                    TcpServer.BeginAccept(AcceptCallback, null);
                    
                    _allDone.WaitOne();
                    nSuccessiveExceptions = 0;
                }
                catch (SocketException se)
                {
                    Log.LogError($"{this} {se.Message} {se.StackTrace}");
                    nSuccessiveExceptions++;
                    // Any other socket error ends the loop; only this code keeps it running, up to
                    // the successive limit.
                    if (se.ErrorCode != 10054) // remote host sent a TCP RST, which means it forcibly closed the connection, which we allow (just normal on a sudden shutdown)
                        break;                  
                }
                catch (Exception e)
                {
                    nSuccessiveExceptions++;
                    Log.LogError(e.ToString());
                    break;
                }
            }
            // Reached both after CloseServer and after the loop gives up on errors, so listeners
            // receive Stopped either way.
            TcpServer?.Close();
            Log.LogInfo($"{this} Server Closed for world {_bifrostNetwork.BifrostWorld.WorldName}");
            CurrentState = ServerState.Stopped;
            ServerStateChange.Invoke(CurrentState);
        }

        // Occurs if a remote client attempts to connect with the server.
        private void AcceptCallback(IAsyncResult ar)
        {
            Socket handler;
            try
            {
                handler = TcpServer.EndAccept(ar);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
            {
                // Every path through the callback sets _allDone so the accept loop is never left
                // waiting, including an accept that fails because the socket was closed.
                _allDone.Set();
                return;
            }
            if (handler == null)
            {
                _allDone.Set();
                return;
            }
            // Signalled before the socket is passed on, so the loop can start the next BeginAccept
            // while the network handles this connection.
            _allDone.Set();

            _bifrostNetwork.ReceivedConnectionFromRemoteClient(handler);
        }

        private void WaitForUdpMessage()
        {
            Log.LogInfo($"{this} Server Listening for UDP messages on {LocalUdpPort}");
            try
            {
                // Passed by ref to BeginReceiveFrom; IPAddress.Any with port 0 accepts datagrams
                // from any sender.
                EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                int nSuccessiveExceptions = 0;
                while (CurrentState == ServerState.Running)
                {
                    try
                    {
                        _udpDone.Reset();
                        if (nSuccessiveExceptions >= SUCCESSIVE_EXCEPTION_LIMIT)
                        {
                            Log.LogError($"UDP server will be closed because there were ${SUCCESSIVE_EXCEPTION_LIMIT} successive" +
                                         $"exceptions without any validly received message!");
                            break;
                        }
                        UdpServer.BeginReceiveFrom(_incomingUdpBuffer, 0, _incomingUdpBuffer.Length, 0, ref remoteEndPoint, HandleIncomingUdpMessage, null);
                        _udpDone.WaitOne();
                        nSuccessiveExceptions = 0;
                    }
                    catch (SocketException e)
                    {
                        Log.LogError($"{this} {e.Message} {e.StackTrace}");
                        nSuccessiveExceptions++;
                        if (e.ErrorCode != 10054) // remote host sent a TCP RST, which means it forcibly closed the connection, which we allow (just normal on a sudden shutdown)
                        break;
                    }
                    catch (Exception e)
                    {
                        Log.LogError($"{this} {e.Message} {e.StackTrace}");
                        nSuccessiveExceptions++;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError($"{this} {e.Message} {e.StackTrace}");
            }
            Log.LogInfo($"{this} Stopped handling of UDP messages!");
            // Each listener thread raises ServerStateChange with Stopped on its own, so a full
            // shutdown raises it once per thread.
            UdpServer.Close();
            CurrentState = ServerState.Stopped;
            ServerStateChange.Invoke(CurrentState);
        }

        private void HandleIncomingUdpMessage(IAsyncResult ar)
        {
            // Ignores completions once the server has stopped.
            if (UdpServer == null || CurrentState != ServerState.Running) return;
            try
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                // EndReceiveFrom replaces sender with the actual remote endpoint.
                int receivedBytes = UdpServer.EndReceiveFrom(ar, ref sender);
                if (receivedBytes <= 0)
                    return;

                IPEndPoint senderIpEndpoint = sender as IPEndPoint;
                if (senderIpEndpoint == null) return;
                // The client is looked up by the sender's address and UDP port; datagrams from
                // unknown senders are dropped.
                BifrostClient client = _bifrostNetwork.GetBifrostClient(senderIpEndpoint.Address, (ushort)senderIpEndpoint.Port);
                if (client == null) return;
                // Only receivedBytes are passed on, so bytes left in the buffer from an earlier,
                // longer datagram are not read.
                client.Receive(_incomingUdpBuffer, 0, receivedBytes, ChannelType.Unreliable);
            }
            catch (Exception e)
            {
                Log.LogError($"{this} {e.Message} {e.StackTrace}");
            }
            finally
            {
                // Set in finally so the UDP loop continues after a dropped datagram or an
                // exception.
                _udpDone.Set();
            }
        }

        public override string ToString() => $"[BifrostServer] ({_bifrostWorld})";

        public enum ServerState
        {
            Starting,
            Running,
            Stopped
        }
    }
}
