/*
 * Sends and receives datagrams for one Bifrost channel over a UDP socket supplied by the caller,
 * addressed to a single remote endpoint. The constructor registers the processor with the channel,
 * ConnectToRemoteClient stores the socket and endpoint, and Send queues an asynchronous SendTo
 * whose callback checks the byte count. Receive compares a leading two-byte length with the
 * datagram size before handing it to the BifrostReceiver. A background thread sends a two-byte
 * keep-alive in each interval in which no send callback ran; the enabled flag, the interval and
 * the send-happened flag are shared between callers, the send callback and that thread.
 */
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZalvaNor.Bifrost.Channel
{
    public class BifrostChannelProcessorUdp : IBifrostChannelProcessor
    {
        //given an Ethernet MTU (maximum transmission unit) of 1500 bytes, it's safer to stay within a packet size of ~1472 bytes.
        //See https://en.wikipedia.org/wiki/Maximum_transmission_unit & https://en.wikipedia.org/wiki/Internet_Protocol_Version_4
        private const int MAXIMUM_PACKET_LENGTH = 1452;

        private readonly BifrostWorld _bifrostWorld;
        private readonly BifrostClient _bifrostClient;
        private readonly BifrostChannel _bifrostChannel;
        private readonly BifrostReceiver _bifrostReceiver;

        /// <summary>
        /// Null until ConnectToRemoteClient assigns it; Close in this class does not close or
        /// dispose it.
        /// </summary>
        private Socket _channelSocket;
        private IPEndPoint _remoteEndPoint;

        /// <summary>
        /// Read by the keep-alive loop on every pass; cleared by DeactivateKeepAlive, Close and the
        /// loop's own finally block.
        /// </summary>
        private bool _isKeepAliveEnabled = false;
        private Thread _keepAliveThread;
        // Because the send function will reset keep-alive
        private bool _sendKeepAliveDuringNextInterval = true;
        /// <summary>
        /// Replaced only by ActivateKeepAlive with a value of at least 200 ms; the loop rereads it
        /// before each sleep.
        /// </summary>
        private int _keepAliveIntervalInMilliseconds = BifrostChannel.KEEP_ALIVE_INTERVAL_MILLISECOND;

        /// <summary>
        /// Throws ArgumentNullException if any of the four collaborators is null.
        /// </summary>
        public BifrostChannelProcessorUdp(BifrostWorld bifrostWorld, BifrostClient bifrostClient, BifrostChannel bifrostChannel, BifrostReceiver bifrostReceiver)
        {
            _bifrostWorld = bifrostWorld ?? throw new ArgumentNullException();
            _bifrostClient = bifrostClient ?? throw new ArgumentNullException();
            _bifrostChannel = bifrostChannel ?? throw new ArgumentNullException();
            _bifrostReceiver = bifrostReceiver ?? throw new ArgumentNullException();

            // A Thread can be started only once, so a new one is created when keep-alive starts
            // again.
            _keepAliveThread = new Thread(KeepAlive);

            // Undone by Close, which deregisters from the same listeners.
            _bifrostChannel.RegisterToAllProcessorListeners(this);
        }

        /// <summary>
        /// Sends nothing; it only records the socket and target endpoint, and returns true unless
        /// the socket is null.
        /// </summary>
        public bool ConnectToRemoteClient(System.Net.IPAddress remoteIP, ushort remotePort, Socket socket)
        {
            _channelSocket = socket ?? throw new ArgumentNullException();
            _remoteEndPoint = new IPEndPoint(remoteIP, remotePort);

            Log.LogInfo(this + " UDP-connection with " + remoteIP + ":" + remotePort + " established!");

            return true;
        }

        /// <summary>
        /// Always returns false, so this processor takes no incoming connection through this call.
        /// </summary>
        public bool ReceivedConnectionFromRemoteClient(IPAddress remoteIP, Socket socket)
        {
            return false;
        }

        /// <summary>
        /// Checks run in order: channel connected, then size, so a 1453-byte packet on a connected
        /// channel is rejected while 1452 is queued. True means the send was queued, not completed.
        /// </summary>
        public bool Send(ref byte[] data, ref int index, ref int length)
        {
            if (_bifrostChannel.ConnectionState != BifrostClient.ConnectionStatus.Connected)
            {
                Log.LogError(this + " Trying to send data over the network when the channel is not connected!");
                return false;
            }

            if (length > MAXIMUM_PACKET_LENGTH)
            {
                Log.LogError(this + " Packet size too big " + length + " vs. a maximum length of " + MAXIMUM_PACKET_LENGTH + " bytes.");
                return false;
            }

            try
            {
                // The length travels as the async state so SendCallback can compare it with the
                // bytes actually sent.
                _channelSocket.BeginSendTo(data, index, length, SocketFlags.None, _remoteEndPoint, new AsyncCallback(SendCallback), length);

                return true;
            }
            catch (SocketException ex)
            {
                Log.LogWarning(this + " " + ex + " with ErrorCode: " + ex.ErrorCode);
                _bifrostChannel.Close();
            }
            catch (ObjectDisposedException ex)
            {
                Log.LogWarning(this + " Send caught ObjectDisposedException and going to stop client: " + ex);
                _bifrostChannel.Close();
            }
            catch (Exception ex)
            {
                // Other exceptions are only logged; the channel stays open and Send returns false.
                Log.LogError(ex.ToString());
            }

            return false;
        }

        private void SendCallback(IAsyncResult ar)
        {
            // Cleared before EndSendTo, so even a failed send suppresses the keep-alive for the
            // current interval.
            _sendKeepAliveDuringNextInterval = false;
            try
            {
                int bytesSent = _channelSocket.EndSendTo(ar);
                int expectedBytesToBeSent = (int)ar.AsyncState;

                if (bytesSent != expectedBytesToBeSent)
                {
                    Log.LogError(this + " We expected to send " + expectedBytesToBeSent + " bytes but only " + bytesSent + " bytes were sent unreliably to " + _remoteEndPoint + ".");
                }
            }
            catch (SocketException ex)
            {
                Log.LogWarning(this + " SendCallback caught SocketException and going to stop client: " + ex + " with ErrorCode: " + ex.ErrorCode);
                _bifrostChannel.Close();
            }
            catch (ObjectDisposedException ex)
            {
                Log.LogWarning(this + " SendCallback caught ObjectDisposedException and going to stop client: " + ex);
                _bifrostChannel.Close();
            }
            catch (Exception ex)
            {
                Log.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// The first two bytes must hold the whole datagram length including themselves; a 10-byte
        /// datagram must begin with 10. A 2-byte keep-alive holding 2 passes and is forwarded to
        /// the receiver like any message.
        /// </summary>
        public bool Receive(ref byte[] data, ref int index, ref int length)
        {
            if (length < 2)
            {
                Log.LogError(this + " Received message too short! " + length + " bytes (min. 2 bytes)!");
                return false;
            }

            ushort receivedMessageLength = ByteConverter.ReadUInt16(data, index);
            if (receivedMessageLength != length)
            {
                Log.LogError(this + " Received message has incorrect length! " + length + " bytes vs. expected " + receivedMessageLength + " bytes!");
                return false;
            }

            _bifrostReceiver.ReceivedMessage(_bifrostClient, data, index, length);

            return true;
        }

        public void ActivateKeepAlive(int intervalInMilliseconds)
        {
            // A too-short interval is rejected but keep-alive is still enabled with the previous
            // interval.
            if (intervalInMilliseconds < 200)
            {
                Log.LogError(this + " Keep-alive interval needs to be at least 200ms (provided " + intervalInMilliseconds + "ms). Using previous/default interval.");
            }
            else
            {
                _keepAliveIntervalInMilliseconds = intervalInMilliseconds;
            }

            // If already running, only the interval changes; the running loop picks it up after
            // its current sleep.
            if (_isKeepAliveEnabled == true)
            {
                return;
            }

            // An earlier thread is joined first, which can block the caller for up to one interval
            // while it finishes sleeping, and then replaced because a Thread cannot be restarted.
            if (_keepAliveThread.ThreadState != ThreadState.Unstarted)
            {
                _keepAliveThread.Join();
                _keepAliveThread = new Thread(KeepAlive);
            }
            _isKeepAliveEnabled = true;

            if (_bifrostChannel.ConnectionState == BifrostClient.ConnectionStatus.Connected)
            {
                _keepAliveThread.Start();
            }
            else
            {
                // When not yet connected, starting is deferred to StartDelayedKeepAlive on the
                // Connected transition.
                _bifrostChannel.ConnectionStateChangedEvents.Listener.RegisterListener(BifrostClient.ConnectionStatus.Connected, StartDelayedKeepAlive);
            }
        }

        public void DeactivateKeepAlive()
        {
            // Does not wait; the thread exits once its current sleep ends.
            _isKeepAliveEnabled = false;
        }

        private void StartDelayedKeepAlive()
        {
            // Deregisters first so a later Connected transition does not call Start on the same
            // thread again.
            _bifrostChannel.ConnectionStateChangedEvents.Listener.DeregisterListener(BifrostClient.ConnectionStatus.Connected, StartDelayedKeepAlive);
            _keepAliveThread.Start();
        }

        private void KeepAlive()
        {
            // The datagram holds only its own length, 2, so it satisfies Receive's length check on
            // the other side.
            byte[] keepAlive = new byte[2];
            ByteConverter.WriteBytes(keepAlive, 0, (ushort)2);
            try
            {
                // With a 1000 ms interval and an application send at 300 ms, the flag is false at
                // 1000 ms, so no keep-alive goes out; it is reset to true, and if nothing is sent
                // by 2000 ms a keep-alive is sent then.
                while (_bifrostChannel.ConnectionState == BifrostClient.ConnectionStatus.Connected && _isKeepAliveEnabled == true)
                {
                    if (_sendKeepAliveDuringNextInterval == true)
                    {
                        // Uses the socket directly, bypassing Send's checks and SendCallback, so
                        // it does not clear the flag.
                        _channelSocket.SendTo(keepAlive, keepAlive.Length, SocketFlags.None, _remoteEndPoint);
                    }
                    _sendKeepAliveDuringNextInterval = true;
                    Thread.Sleep(_keepAliveIntervalInMilliseconds);
                }
            }
            catch (SocketException ex)
            {
                Log.LogWarning(this + " Keep-alive caught exception and going to stop client: " + ex);
                _bifrostChannel.Close();
            }
            catch (ObjectDisposedException ex)
            {
                Log.LogWarning(this + " Keep-alive caught exception and going to stop client: " + ex);
                _bifrostChannel.Close();
            }
            finally
            {
                // Clearing the flag lets a later ActivateKeepAlive start a fresh thread.
                _isKeepAliveEnabled = false;
            }
        }

        /// <summary>
        /// Stops the loop through the flag and deregisters, without waiting for the thread or
        /// touching the socket.
        /// </summary>
        public void Close()
        {
            _isKeepAliveEnabled = false;
            _bifrostChannel.DeregisterFromAllProcessorListeners(this);
        }

        public BifrostChannelProcessorOrder GetProcessorOrder()
        {
            return BifrostChannelProcessorOrder.UDP;
        }

        public override string ToString()
        {
            // Used as the prefix of every log message from this class.
            return "[BifrostChannelProcessorUdp] (" + _bifrostWorld + ")";
        }
    }
}
