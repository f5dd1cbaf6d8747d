/*
 * Queues messages that are sent before the channel is connected and replays them through the
 * channel when the Connected state event fires. Send stores each message while the state is
 * Uninitialized or Connecting. SendBufferedMessages is subscribed to the Connected event in the
 * constructor; it unsubscribes from everything first, then sends the queue in arrival order under
 * the same lock that Send uses. Close drops the queue without sending it.
 */
using System;
using ZalvaNor.Util;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ZalvaNor.Bifrost.Channel
{
	/// <summary>
	/// Holds outgoing messages while the channel is Uninitialized or Connecting, and sends them once
	/// it reports Connected. After that it removes itself from the chain.
	/// </summary>
	public class BifrostChannelProcessorSendBuffer : IBifrostChannelProcessor
	{
        /// <summary>
        /// Holds the caller's array reference together with its index and length. The bytes are not
        /// copied, so the array has to stay unchanged until the flush.
        /// </summary>
        private struct MessageData
        {
            public readonly byte[] Data;
            public readonly int Index;
            public readonly int Length;

            public MessageData(byte[] data, int index, int length)
            {
                Data = data;
                Index = index;
                Length = length;
            }
        }

        private readonly BifrostChannel _bifrostChannel;
        private readonly List<MessageData> _outgoingBuffer = new List<MessageData>();
        private readonly SmartLock _outgoingLock = new SmartLock();

        public BifrostChannelProcessorSendBuffer(BifrostChannel bifrostChannel)
		{
            _bifrostChannel = bifrostChannel ?? throw new ArgumentNullException();

            _bifrostChannel.SendProcessors.RegisterListener(this);
            _bifrostChannel.CloseProcessors.RegisterListener(this);

            _bifrostChannel.ConnectionStateChangedEvents.Listener.RegisterListener(BifrostClient.ConnectionStatus.Connected, SendBufferedMessages);
        }

		public bool Send(ref byte[] data, ref int index, ref int length)
        {
            // Fast path: in any state other than Uninitialized or Connecting, the message is not
            // buffered and passes on along the chain.
            if(_bifrostChannel.ConnectionState != BifrostClient.ConnectionStatus.Uninitialized &&
                _bifrostChannel.ConnectionState != BifrostClient.ConnectionStatus.Connecting) return false;

            // A lambda cannot capture ref parameters, so the values are copied into locals first.
            var localData = data;
            var localIndex = index;
            var localLength = length;

            // Returning true marks the message as held here, rather than passed on along the
            // chain. The state is read again under the flush's lock, so a message is not added
            // after the final flush; it then passes on (false).
            return _outgoingLock.ExecuteWithLock(() => 
            {
                if(_bifrostChannel.ConnectionState != BifrostClient.ConnectionStatus.Uninitialized &&
                    _bifrostChannel.ConnectionState != BifrostClient.ConnectionStatus.Connecting) return false;
                _outgoingBuffer.Add(new MessageData(localData, localIndex, localLength));
                return true;
            });
        }

        private void SendBufferedMessages()
        {
            // If the state is no longer Connected when this runs, nothing is flushed and the
            // processor stays registered.
            if(_bifrostChannel.ConnectionState != BifrostClient.ConnectionStatus.Connected) return;

            // Leaving the send chain before the flush means the replayed sends made below do not
            // come back into this processor.
            _bifrostChannel.SendProcessors.DeregisterListener(this);
            _bifrostChannel.CloseProcessors.DeregisterListener(this);
            _bifrostChannel.ConnectionStateChangedEvents.Listener.DeregisterListener(BifrostClient.ConnectionStatus.Connected, SendBufferedMessages);

            _outgoingLock.ExecuteWithLock(() => 
            {
                foreach(var bufferedMessage in _outgoingBuffer)
                {
                    // Messages are replayed in the order they were buffered.
                    _bifrostChannel.Send(bufferedMessage.Data, bufferedMessage.Index, bufferedMessage.Length);
                }
                _outgoingBuffer.Clear();
            });
        }

		public void Close()
		{
            _bifrostChannel.SendProcessors.DeregisterListener(this);
            _bifrostChannel.CloseProcessors.DeregisterListener(this);
            _bifrostChannel.ConnectionStateChangedEvents.Listener.DeregisterListener(BifrostClient.ConnectionStatus.Connected, SendBufferedMessages);

            // Buffered messages are discarded here and are never sent.
            _outgoingLock.ExecuteWithLock(() => 
            {
                _outgoingBuffer.Clear();
            });
		}

		public BifrostChannelProcessorOrder GetProcessorOrder()
		{
			return BifrostChannelProcessorOrder.SendBuffer;
		}

		public override string ToString()
		{
			return "[BifrostChannelProcessorSendBuffer]";
		}

		public bool ConnectToRemoteClient(IPAddress remoteIP, ushort remotePort, Socket socket) {throw new NotSupportedException();}
		public bool ReceivedConnectionFromRemoteClient(IPAddress remoteIP, Socket socket) {throw new NotSupportedException();}
		/// <summary>
		/// Only the send and close chains have this processor registered, so receive, connection
		/// and keep-alive calls are unsupported.
		/// </summary>
		public bool Receive(ref byte[] data, ref int index, ref int length) {throw new NotSupportedException();}
		public void ActivateKeepAlive(int intervalInMilliseconds) {throw new NotSupportedException();}
		public void DeactivateKeepAlive() {throw new NotSupportedException();}
	}
}
