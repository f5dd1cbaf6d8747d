/*
 * Routes complete incoming messages to registered handlers by their UInt16 message id. Messages
 * whose id has no handler yet are copied into a per-id buffer and handed over when
 * RegisterRPCHandler installs one. Custom RPC messages from a client still below Connecting are
 * copied whole into a per-client buffer, and HandshakeComplete feeds them back through
 * ReceivedMessage. The handler table and each buffer have their own lock, and handlers run after
 * the table lock is released.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.Bifrost
{
    public class BifrostReceiver : IFixedBifrostWorld
    {
        public BifrostWorld BifrostWorld { get; }

        /// <summary>
        /// Size of each of the two leading UInt16 fields, the total length and the message id.
        /// </summary>
        private const int MESSAGE_FIELD_LENGTH = 2;

        private readonly Dictionary<BifrostMessage, RPCHandler> _rpcHandlers = new Dictionary<BifrostMessage, RPCHandler>();

        /// <summary>
        /// Keyed with BifrostClient.BifrostClientComparer instead of default equality.
        /// </summary>
        private readonly Dictionary<BifrostClient, List<BufferedMessage>> _handshakeBuffer = new Dictionary<BifrostClient, List<BufferedMessage>>(BifrostClient.BifrostClientComparer);
        private readonly Dictionary<BifrostMessage, List<BufferedMessage>> _messageBuffer = new Dictionary<BifrostMessage, List<BufferedMessage>>();

        private readonly SmartReadWriteLock _rpcHandlersLock = new SmartReadWriteLock();
        private readonly SmartLock _messageBufferLock = new SmartLock();
        private readonly SmartLock _handshakeBufferLock = new SmartLock();

        public BifrostReceiver(BifrostWorld bifrostWorld)
        {
            BifrostWorld = bifrostWorld ?? throw new ArgumentNullException();
        }

        /// <summary>
        /// Expects one full message starting at index, with length counting the 2-byte length
        /// field. Example: length 10 skips the length field (8 left), reads the id (6 left), and
        /// the handler must report 6 consumed bytes. A 2-byte message is dropped silently, while a
        /// 3-byte message is logged as too short.
        /// </summary>
        public void ReceivedMessage(BifrostClient sender, byte[] content, int index, int length)
        {
            if (sender == null) throw new ArgumentNullException();
            if (content == null) throw new ArgumentNullException();

            if (index < 0 || index + length > content.Length)
            {
                throw new IndexOutOfRangeException($"[BifrostReceiver] ({BifrostWorld.WorldName}) Message offset out of bounds! {index}:{length}/{content.Length}");
            }

            index += MESSAGE_FIELD_LENGTH; // We ignore the message length, as we assume that we have a full message
            length -= MESSAGE_FIELD_LENGTH; // Because we ignored the message length, we need to decrease the length by its length

            if (length == 0) return;

            if (length < MESSAGE_FIELD_LENGTH)
            {
                Log.LogError($"[BifrostReceiver] ({BifrostWorld.WorldName}) The remaining message is too short! [{length}/{MESSAGE_FIELD_LENGTH}]");
                return;
            }

            var message = (BifrostMessage)ByteConverter.ReadUInt16(content, index);
            index += MESSAGE_FIELD_LENGTH;
            length -= MESSAGE_FIELD_LENGTH;

            // While the handshake is not finished, these messages are buffered whole and replayed once it completes
            if (sender.ConnectionState < BifrostClient.ConnectionStatus.Connecting && message >= BifrostMessage.MinimumCustomRPCMessageNumber)
            {
                // Index and length are widened back over both fields, so the buffered copy is
                // again a full message. This matters because HandshakeComplete replays it through
                // ReceivedMessage, which expects the length field first.
                AddBufferedHandshakeMessage(sender, message, content, index - MESSAGE_FIELD_LENGTH - MESSAGE_FIELD_LENGTH, length + MESSAGE_FIELD_LENGTH + MESSAGE_FIELD_LENGTH);
                return;
            }

            // Lookup and buffering happen under the same read lock, while RegisterRPCHandler sets
            // the handler under the write lock before draining. A message therefore either finds
            // its handler or is buffered in time to be drained.
            var f = _rpcHandlersLock.ExecuteWithReadLock(() =>
            {
                if (!_rpcHandlers.TryGetValue(message, out var rpcHandler))
                {
                    AddBufferedMessage(sender, message, content, index, length);
                    return null;
                }
                return rpcHandler;
            });

            if (f == null)
            {
                return;
            }

            // Called after the read lock is released, so the handler may itself register handlers,
            // which needs the write lock.
            var consumedLength = f(sender, message, content, index, length);
            // A mismatch is only logged; the message is neither retried nor rejected.
            if (consumedLength != length)
            {
                Log.LogError($"[BifrostReceiver] ({BifrostWorld.WorldName}) The content length of the message [{message}] was not correct! [{consumedLength}/{length}]");
            }

        }

        /// <summary>
        /// Copies only the payload after the id, so the stored message does not depend on the
        /// caller's array; the copy starts at Index 0.
        /// </summary>
        private void AddBufferedMessage(BifrostClient sender, BifrostMessage message, byte[] content, int index, int length)
        {
            var contentCopy = new byte[length];
            Array.Copy(content, index, contentCopy, 0, length);

            var bufferedMessage = new BufferedMessage
            {
                Sender = sender,
                Message = message,
                Content = contentCopy,
                Index = 0,
                Length = length
            };

            _messageBufferLock.ExecuteWithLock(() =>
            {
                if (_messageBuffer.TryGetValue(message, out var messages))
                {
                    messages.Add(bufferedMessage);
                }
                else
                {
                    _messageBuffer.Add(message, new List<BufferedMessage> { bufferedMessage });
                }
            });
        }

        /// <summary>
        /// Unlike AddBufferedMessage, this receives and stores the whole message including both
        /// header fields, grouped by sender.
        /// </summary>
        private void AddBufferedHandshakeMessage(BifrostClient sender, BifrostMessage message, byte[] content, int index, int length)
        {
            var contentCopy = new byte[length];
            Array.Copy(content, index, contentCopy, 0, length);

            var bufferedMessage = new BufferedMessage
            {
                Sender = sender,
                Message = message,
                Content = contentCopy,
                Index = 0,
                Length = length
            };

            _handshakeBufferLock.ExecuteWithLock(() =>
            {
                if (_handshakeBuffer.TryGetValue(sender, out var messages))
                {
                    messages.Add(bufferedMessage);
                }
                else
                {
                    _handshakeBuffer.Add(sender, new List<BufferedMessage> { bufferedMessage });
                }
            });
        }

        /// <summary>
        /// Takes the sender's list out under the lock and replays it after releasing the lock, in
        /// arrival order. If the client is still below Connecting by then, the custom messages are
        /// buffered again. With nothing buffered it returns at once.
        /// </summary>
        public void HandshakeComplete(BifrostClient bifrostClient)
        {
            var bufferedMessages = _handshakeBufferLock.ExecuteWithLock(() =>
            {
                if (!_handshakeBuffer.TryGetValue(bifrostClient, out var messageList))
                {
                    return null;
                }

                _handshakeBuffer.Remove(bifrostClient);

                return messageList;
            });

            if (bufferedMessages == null)
            {
                return;
            }

            foreach (var bufferedMessage in bufferedMessages)
            {
                ReceivedMessage(bifrostClient, bufferedMessage.Content, bufferedMessage.Index, bufferedMessage.Length);
            }
        }

        /// <summary>
        /// Replaces any earlier handler for the id, then passes it every buffered message for that
        /// id in arrival order. This runs while holding the message buffer lock, which also holds
        /// up buffering of other ids meanwhile.
        /// </summary>
        protected void RegisterRPCHandler(BifrostMessage message, RPCHandler handler)
        {
            if (handler == null) throw new ArgumentNullException();

            _rpcHandlersLock.ExecuteWithWriteLock(() =>
            {
                _rpcHandlers[message] = handler;
            });

            _messageBufferLock.ExecuteWithLock(() =>
            {
                if (!_messageBuffer.TryGetValue(message, out var messages))
                {
                    return;
                }

                _messageBuffer.Remove(message);

                if (messages == null)
                {
                    return;
                }

                foreach (var bufferedMessage in messages)
                {
                    var consumedLength = handler(bufferedMessage.Sender, message, bufferedMessage.Content, bufferedMessage.Index, bufferedMessage.Length);
                    if (consumedLength != bufferedMessage.Length)
                    {
                        Log.LogError($"[BifrostReceiver] ({BifrostWorld.WorldName}) The content length of the message was not correct! [{consumedLength}/{bufferedMessage.Length}]");
                    }

                }
            });
        }

        /// <summary>
        /// Adapts an IBifrostRPC into a handler: the payload start is passed on but the length is
        /// not, and the count returned by Receive becomes the consumed length. An exception is
        /// logged with the RPC's method name and rethrown to whoever invoked the handler.
        /// </summary>
        public void RegisterUniqueRPC(BifrostMessage message, IBifrostRPC rpc)
        {
            if (rpc == null) throw new ArgumentNullException();

            RegisterRPCHandler(message, 
                (sender, bifrostMessage, content, index, length) =>
                {
                    try
                    {
                        return rpc.Receive(sender, content, index);
                    }
                    catch (Exception e)
                    {
                        Log.LogError($"[BifrostReceiver] ({BifrostWorld.WorldName}) Caught Exception for function {rpc.MethodName} with Message: {e.Message}\n{e.StackTrace}");
                        throw;
                    }
                });
        }

        /// <summary>
        /// One held-back message with its own copied bytes; copies made in this class always have
        /// Index 0.
        /// </summary>
        protected struct BufferedMessage
        {
            public BifrostClient Sender;
            public BifrostMessage Message;
            public byte[] Content;
            public int Index;
            public int Length;
        }

        /// <summary>
        /// Returns the number of payload bytes the handler consumed, which callers compare against
        /// length.
        /// </summary>
        protected delegate int RPCHandler(BifrostClient sender, BifrostMessage message, byte[] content, int index, int length);
    }
}
