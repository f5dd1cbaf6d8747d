/*
 * Carries a BifrostChannel's bytes over a TCP socket and hands incoming messages to a
 * BifrostReceiver. ConnectToRemoteClient or ReceivedConnectionFromRemoteClient supplies the
 * socket, and a receive thread starts once the channel reports Connected. Each socket read goes
 * through _bifrostChannel.Receive to this processor's Receive, which copies the bytes into a
 * MessageBuffer; the buffer's read action then passes each message it yields to the receiver. Send
 * throttles writes by counting bytes still in flight against the socket's send buffer, and
 * SendCallback lowers that count and wakes waiters. An optional keep-alive thread sends a short
 * message only after intervals without a completed send.
 */
using System;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.Bifrost.Channel
{
	public class BifrostChannelProcessorTcp : IBifrostChannelProcessor
	{
        private const int MAXIMUM_PACKET_LENGTH = 1400;
        private readonly BifrostWorld _bifrostWorld;
        private readonly BifrostClient _bifrostClient;
        private readonly BifrostChannel _bifrostChannel;
        private readonly BifrostReceiver _bifrostReceiver;
        private readonly Thread _incomingMessageThread;
        private Thread _keepAliveThread;

        private Socket _channelSocket;

        /// <summary>
        /// ReceiveCallback (and Close) set this signal, so the receive loop issues the next
        /// BeginReceive only after the previous read has been handled.
        /// </summary>
        private readonly ManualResetEvent _incomingDoneSignal = new ManualResetEvent(false);
        /// <summary>
        /// A single read buffer that is reused for every BeginReceive, which is why only one
        /// receive is outstanding at a time.
        /// </summary>
        private readonly byte[] _incomingBuffer = new byte[BifrostChannel.BUFFER_SIZE];
        private readonly MessageBuffer _incomingMessageBuffer = new MessageBuffer();

        private readonly ManualResetEvent _outgoingDoneSignal = new ManualResetEvent(false);
        /// <summary>
        /// Counts bytes handed to BeginSend whose callback has not yet run. It is changed only
        /// through Interlocked.
        /// </summary>
        private int _outgoingBufferCounter;

        /// <summary>
        /// Used as a monitor object through Monitor.Enter and lock, not as a Mutex wait handle.
        /// This serializes Send's socket calls with the keep-alive thread's Send.
        /// </summary>
        private readonly Mutex _outgoingLock = new Mutex();

        private bool _isKeepAliveEnabled = false;
        /// <summary>
        /// Each completed send clears this flag, and every keep-alive interval sets it again, so a
        /// keep-alive goes out only after an interval with no completed send.
        /// </summary>
        private bool _sendKeepAliveDuringNextInterval = true;
        private int _keepAliveIntervalInMilliseconds = BifrostChannel.KEEP_ALIVE_INTERVAL_MILLISECOND;

        /// <summary>
        /// Five seconds: TimeSpan(days, hours, minutes, seconds).
        /// </summary>
        private readonly TimeSpan _connectionTimeout = new TimeSpan(0, 0, 0, 5);

        public BifrostChannelProcessorTcp(BifrostWorld bifrostWorld, BifrostClient bifrostClient, BifrostChannel bifrostChannel, BifrostReceiver bifrostReceiver)
		{
            _bifrostWorld = bifrostWorld ?? throw new ArgumentNullException();
            _bifrostClient = bifrostClient ?? throw new ArgumentNullException();
            _bifrostChannel = bifrostChannel ?? throw new ArgumentNullException();
            _bifrostReceiver = bifrostReceiver ?? throw new ArgumentNullException();

            _incomingMessageThread = new Thread(WaitForIncomingMessages);
            // ActivateKeepAlive replaces this thread after it has run, because a Thread cannot be
            // started twice.
            _keepAliveThread = new Thread(KeepAlive);
			
            _bifrostChannel.RegisterToAllProcessorListeners(this);

            // ReadMessageFromBuffer is called when the MessageBuffer signals that a message can be
            // read.
            _incomingMessageBuffer.NextMessageCanBeReadAction.Listener.RegisterMasterListener(ReadMessageFromBuffer);
        }

		public bool ConnectToRemoteClient(IPAddress remoteIP, ushort remotePort, Socket socket)
        {
            // Uses the supplied socket when one is given; otherwise creates a TCP stream socket
            // for remoteIP's address family.
            _channelSocket = socket ?? new Socket(remoteIP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                var asyncResult = _channelSocket.BeginConnect(remoteIP, remotePort, null, null);
                // Waits up to _connectionTimeout for the connect to finish. EndConnect then throws
                // if the attempt failed, and the catch turns that into false.
                var success = asyncResult.AsyncWaitHandle.WaitOne(_connectionTimeout, false);
                if (!success)
                {
                    Log.LogError($"{this} Connecting to [{remoteIP}:{remotePort}] via TCP failed: {_connectionTimeout} timeout exceeded");
                    return false;
                }

                _channelSocket.EndConnect(asyncResult);
            }
            catch (Exception e)
            {
                Log.LogError($"{this} Connecting to [{remoteIP}:{remotePort}] via TCP failed: {e.Message}");
                return false;
            }
            Log.LogInfo($"{this} TCP-connection to {remoteIP}:{remotePort} established!");

            // Reading starts only once the channel is Connected; until then a one-shot listener
            // defers the start to WaitForIncomingMessagesDelayed.
            if(_bifrostChannel.ConnectionState != BifrostClient.ConnectionStatus.Connected) 
            {
                _bifrostChannel.ConnectionStateChangedEvents.Listener.RegisterListener(BifrostClient.ConnectionStatus.Connected, WaitForIncomingMessagesDelayed);
            } else 
            {
                _incomingMessageThread.Start();
            }

            return true;
        }

		public bool ReceivedConnectionFromRemoteClient(IPAddress remoteIP, Socket socket)
		{
            _channelSocket = socket ?? throw new ArgumentNullException();

            Log.LogInfo($"{this} TCP-connection from {_channelSocket.RemoteEndPoint} established!");

            if(_bifrostChannel.ConnectionState != BifrostClient.ConnectionStatus.Connected) 
            {
                _bifrostChannel.ConnectionStateChangedEvents.Listener.RegisterListener(BifrostClient.ConnectionStatus.Connected, WaitForIncomingMessagesDelayed);
            } else 
            {
                _incomingMessageThread.Start();
            }

            return true;
		}

        private void WaitForIncomingMessagesDelayed()
        {
            // Unsubscribes first, so this event starts the receive thread at most once.
            _bifrostChannel.ConnectionStateChangedEvents.Listener.DeregisterListener(BifrostClient.ConnectionStatus.Connected, WaitForIncomingMessagesDelayed);
            _incomingMessageThread.Start();
        }

		public bool Send(ref byte[] data, ref int index, ref int length)
        {
            // Sending is refused unless the channel is Connected; false then means nothing was
            // written.
            if(_bifrostChannel.ConnectionState != BifrostClient.ConnectionStatus.Connected)
            {
                Log.LogError($"{this} Trying to send data over the network when the channel is not connected!");
                return false;
            }

            Monitor.Enter(_outgoingLock);
            try
            {
                // A message that fits in the socket's send buffer is queued without waiting for
                // completion, once enough room is free. Example: with SendBufferSize 8192, 6000
                // bytes in flight and length 3000, the loop polls every 100 ms until callbacks
                // bring the count down to 5192 or less.
                if (length <= _channelSocket.SendBufferSize)
                {
                    while (length > _channelSocket.SendBufferSize - _outgoingBufferCounter)
                    {
                        _outgoingDoneSignal.Reset();
                        _outgoingDoneSignal.WaitOne(100);
                    }
                    
                    // The length is added before BeginSend, so this send's callback always
                    // subtracts bytes that were already counted.
                    Interlocked.Add(ref _outgoingBufferCounter, length);

                    _channelSocket?.BeginSend(data, index, length, 0, new AsyncCallback(SendCallback), length);

                    return true;
                }

                // A larger message waits until nothing is in flight, then goes out in chunks of at
                // most SendBufferSize, and each chunk is awaited before the next: length 20000
                // with SendBufferSize 8192 sends 8192, 8192 and 3616 bytes.
                while (_outgoingBufferCounter > 0)
                {
                    _outgoingDoneSignal.Reset();
                    _outgoingDoneSignal.WaitOne(100);
                }

                var remaining = length;
                // The whole length is counted at once. Each chunk's callback subtracts its own
                // size, so the count is back to zero after the last chunk.
                Interlocked.Add(ref _outgoingBufferCounter, remaining);

                while (remaining > 0)
                {
                    _outgoingDoneSignal.Reset();

                    var chunkSize = remaining > _channelSocket.SendBufferSize ? _channelSocket.SendBufferSize : remaining;
                    _channelSocket?.BeginSend(data, index, chunkSize, 0, new AsyncCallback(SendCallback), chunkSize);

	                _outgoingDoneSignal.WaitOne();
                    // index is a ref parameter, so the caller's index ends up past the data that
                    // was sent.
                    index += chunkSize;
                    remaining -= chunkSize;
                }

                return true;
            }
            catch (SocketException e) 
            {
                Log.LogWarning($"{this} {e} with ErrorCode: {e.ErrorCode}");
                _bifrostChannel.Close();
            }
            catch (ObjectDisposedException e) 
            {
                Log.LogWarning(e.ToString());
                _bifrostChannel.Close();
            }
            catch (Exception e) 
            {
                Log.LogError(e.ToString());
            }
            finally
            {
                Monitor.Exit(_outgoingLock);
            }
            return false;
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                int bytesSent = _channelSocket.EndSend(ar);

                // AsyncState carries the byte count passed to BeginSend. That count, not
                // bytesSent, is subtracted, so the in-flight total stays balanced.
                var expectedToSend = (int) ar.AsyncState;
                if (bytesSent != expectedToSend)
                {
                    Log.LogError($"{this} We expected to send {expectedToSend} bytes but only {bytesSent} bytes were sent reliably!");
                }

                _sendKeepAliveDuringNextInterval = false;
                Interlocked.Add(ref _outgoingBufferCounter, -expectedToSend);
            }
            catch (System.Net.Sockets.SocketException e) 
            {
                Log.LogWarning($"{this} Keep Alive caught SocketException and going to stop client: {e} with ErrorCode: {e.ErrorCode}");
                _bifrostChannel.Close();
            }
            catch (ObjectDisposedException e) 
            {
                Log.LogWarning($"{this} Keep Alive caught ObjectDisposedException and going to stop client: {e}");
                _bifrostChannel.Close();
            }
            catch (Exception e) 
            {
                Log.LogError(e.ToString());
            }
            finally
            {
                // The signal is set even after a failure, which releases Send's waits and its
                // chunk loop.
                _outgoingDoneSignal.Set();
            }
        }

        private void WaitForIncomingMessages()
        {
            try
            {
                // One BeginReceive is outstanding at a time. The loop blocks until ReceiveCallback
                // or Close sets the signal, and ends when the channel leaves Connected or the
                // socket disconnects.
                while (_bifrostChannel.ConnectionState == BifrostClient.ConnectionStatus.Connected
                       && _channelSocket != null
                       && _channelSocket.Connected)
                {
                    _incomingDoneSignal.Reset();
                    _channelSocket.BeginReceive(_incomingBuffer, 0, BifrostChannel.BUFFER_SIZE, 0, ReceiveCallback, null);

                    _incomingDoneSignal.WaitOne();
                }
            }
            catch (ObjectDisposedException)
            {
                Log.LogWarning($"{this} It is ignored. This should only happen during shutdown.");
                _bifrostChannel.Close();
            }
            catch (SocketException e)
            {
                // Only ErrorCode 10054 is logged here; every path still reaches the Close after
                // the try.
                if(e.ErrorCode == 10054)
                {
                    Log.LogWarning($"{this} It is ignored. This should only happen when the connected program crashed.");
                    _bifrostChannel.Close();
                }
            }
            catch (Exception e)
            {
                Log.LogError(e.ToString());
            }
            _bifrostChannel.Close();
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                var bytesRead = _channelSocket.EndReceive(ar);
                // A zero-byte read means the remote side shut down the connection, so the channel
                // is closed.
                if (bytesRead <= 0)
                {
                    _bifrostChannel.Close();
                    return;
                }

                if (!ar.IsCompleted)
                {
                    Log.LogError($"{this} More bytes should have been read!");
                }

                // Runs the channel's receive chain on the shared buffer inside this callback,
                // before the signal lets the loop reuse _incomingBuffer.
                _bifrostChannel.Receive(_incomingBuffer, 0, bytesRead);
            }
            catch (ObjectDisposedException)
            {
                Log.LogWarning($"{this} It is ignored. This should only happen during shutdown.");
                _bifrostChannel.Close();
            }
            catch (SocketException e)
            {
                if(e.ErrorCode == 10054)
                {
                    Log.LogWarning($"{this} It is ignored. This should only happen when the connected program crashed.");
                    _bifrostChannel.Close();
                }
            }
            catch (Exception e)
            {
                Log.LogError(e.ToString());
            }
            finally
            {
                _incomingDoneSignal.Set();
            }
        }

		public bool Receive(ref byte[] data, ref int index, ref int length)
		{
            // Reserves room for length bytes in the MessageBuffer. A null result means no room was
            // given, and the bytes are dropped with a return of false.
            var storageChunk = _incomingMessageBuffer.WriteIntoBuffer(length);
            if(storageChunk == null)
            {
                Log.LogError($"{this} The message could not be written into the buffer!");
                return false;
            }

            // Copying out of the caller's buffer lets the shared socket buffer be reused for the
            // next read.
            Array.Copy(data, index, storageChunk.Buffer, storageChunk.Index, length);
            _incomingMessageBuffer.MessageChunkWasWritten(storageChunk);
            return true;
        }

        private void ReadMessageFromBuffer()
        {
            // Drains every message GetNextMessage yields, and releases each chunk only after the
            // receiver has handled it.
            for(MessageBuffer.MessageBufferChunk message; (message = _incomingMessageBuffer.GetNextMessage()) != null;)
            {
                _bifrostReceiver.ReceivedMessage(_bifrostClient, message.Buffer, message.Index, message.Length);
                _incomingMessageBuffer.MessageChunkWasRead(message);
            }
        }

        public void ActivateKeepAlive(int intervalInMilliseconds)
        {
            // Intervals under 200 ms are rejected, but the call carries on using the previous or
            // default interval.
            if (intervalInMilliseconds < 200)
            {
                Log.LogError($"{this} Keep-alive interval needs to be at least 200ms (provided {intervalInMilliseconds}ms). Using previous/default interval.");
            }
            else
            {
                _keepAliveIntervalInMilliseconds = intervalInMilliseconds;
            }

            // While keep-alive is enabled, a repeated call only updates the interval.
            if (_isKeepAliveEnabled)
            {
                return;
            }

            // A thread that has already run is joined, which waits for its loop to see the cleared
            // flag after at most one sleep. It is then replaced, because a Thread cannot be
            // restarted.
            if (_keepAliveThread.ThreadState != ThreadState.Unstarted)
            {
                _keepAliveThread.Join();
                _keepAliveThread = new Thread(KeepAlive);
            }

            _isKeepAliveEnabled = true;
            // Starts now when the channel is Connected; otherwise it starts on the next Connected
            // event through StartDelayedKeepAlive.
            if(_bifrostChannel.ConnectionState == BifrostClient.ConnectionStatus.Connected)
            {
                _keepAliveThread.Start();
            } else 
            {
                _bifrostChannel.ConnectionStateChangedEvents.Listener.RegisterListener(BifrostClient.ConnectionStatus.Connected, StartDelayedKeepAlive);
            }
        }

        public void DeactivateKeepAlive()
        {
            // Only clears the flag; the thread stops at its next loop check, after the current
            // sleep.
            _isKeepAliveEnabled = false;
        }

        private void StartDelayedKeepAlive()
        {
            _bifrostChannel.ConnectionStateChangedEvents.Listener.DeregisterListener(BifrostClient.ConnectionStatus.Connected, StartDelayedKeepAlive);
            _keepAliveThread.Start();
        }

        private void KeepAlive()
        {
            var message = new byte[2];
            // A two-byte message holding the ushort 2, written by ByteConverter.
            ByteConverter.WriteBytes(message, 0, (ushort)2);

            try
            {
                while (_isKeepAliveEnabled && _bifrostChannel.ConnectionState == BifrostClient.ConnectionStatus.Connected)
                {
                    if (_sendKeepAliveDuringNextInterval) 
                    {
                        lock (_outgoingLock)
                        {
                            // Takes the same monitor as Send, so it waits while Send is queuing
                            // data.
                            _channelSocket.Send(message);
                        }
                    }
                    _sendKeepAliveDuringNextInterval = true;

                    Thread.Sleep(_keepAliveIntervalInMilliseconds);
                }
            }
            catch (SocketException e)
            {
                Log.LogWarning($"{this} Keep-alive caught exception and going to stop client: {e}");
                _bifrostChannel.Close();
            }
            catch (ObjectDisposedException e)
            {
                Log.LogWarning($"{this} Keep-alive caught exception and going to stop client: {e}");
                _bifrostChannel.Close();
            }
            finally
            {
                // The flag is cleared on any exit, so a later ActivateKeepAlive starts a fresh
                // thread.
                _isKeepAliveEnabled = false;
            }
        }

        public void Close()
		{
            // Clearing the flag ends the keep-alive loop, and setting both signals releases
            // threads blocked waiting on a receive or a send.
            _isKeepAliveEnabled = false;
            _incomingDoneSignal.Set();
            _outgoingDoneSignal.Set();

            _bifrostChannel.DeregisterFromAllProcessorListeners(this);
            _incomingMessageBuffer.NextMessageCanBeReadAction.Listener.DeregisterMasterListener(ReadMessageFromBuffer);

            // Errors from shutting down a socket that is already closed or disposed are ignored.
            try
            {
                _channelSocket?.Shutdown(SocketShutdown.Both);
                _channelSocket?.Close();
            }
            catch(SocketException) {}
            catch(ObjectDisposedException) {}
        }

		public BifrostChannelProcessorOrder GetProcessorOrder()
		{
			return BifrostChannelProcessorOrder.TCP;
		}

		public override string ToString()
		{
			return $"[BifrostChannelProcessorTcp] ({_bifrostWorld})";
		}
	}
}
