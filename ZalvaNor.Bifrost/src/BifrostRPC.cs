/*
 * Wraps a parameterless remote call. The delegate's method determines a BifrostMessage id and
 * channel, from which a fixed 4-byte message is prebuilt. The wrapper also registers with the
 * network's receiver, so incoming messages with that id invoke the delegate with their sender.
 * Sends made while the inherited ready flag is false are queued and replayed when it becomes true.
 */
using System;
using ZalvaNor.Serialization;

namespace ZalvaNor.Bifrost
{
    public class BifrostRPC : RPCMessageBuffer, IBifrostRPC
    {
        public delegate void RPC(BifrostClient sender);

        public const int UNIQUE_RPC_MESSAGE_HEADER_LENGTH_IN_BYTES = 4;
        protected byte[] _MessageHeader;
        protected readonly BifrostMessage _Message;
        protected readonly BifrostNetwork _BifrostNetwork;
        private readonly RPC _rpc;
        private readonly ChannelType _channelType;

        /// <summary>
        /// The layout is the total length at offset 0 and the message id at offset 2, each a
        /// UInt16, followed by contentLengthInBytes bytes for arguments. With no content the buffer
        /// has 4 bytes and its length field holds 4. Totals above 65535 do not fit the length
        /// field.
        /// </summary>
        public static byte[] GetUniqueRPCMessageBufferWithHeader(int contentLengthInBytes, BifrostMessage message)
        {
            var buffer = new byte[UNIQUE_RPC_MESSAGE_HEADER_LENGTH_IN_BYTES + contentLengthInBytes];
            ByteConverter.WriteBytes(buffer, 0, (UInt16)buffer.Length);   // full message length
            ByteConverter.WriteBytes(buffer, sizeof(UInt16), (UInt16)message);        // RPC identifier
            return buffer;
        }

        public string MethodName => _rpc.Method.Name;

        public BifrostRPC(BifrostNetwork bifrostNetwork, RPC rpc)
            : this(bifrostNetwork, rpc, true)
        {
        }

        /// <summary>
        /// registerRPC false lets a subclass build the wrapper without claiming the message id in
        /// the receiver.
        /// </summary>
        protected BifrostRPC(BifrostNetwork bifrostNetwork, RPC rpc, bool registerRPC = true)
        {
            _BifrostNetwork = bifrostNetwork ?? throw new System.ArgumentNullException();
            _rpc = rpc ?? throw new System.ArgumentNullException();
            _Message = ZalvaNor.Bifrost.RPC.GetBifrostMessage(rpc.Method);
            _channelType = ZalvaNor.Bifrost.RPC.GetChannelType(_Message);

            _MessageHeader = GetUniqueRPCMessageBufferWithHeader(0, _Message);

            if (registerRPC)
            {
                _BifrostNetwork.Receiver.RegisterUniqueRPC(_Message, this);
            }
        }

        public void SendToOtherClients()
        {
            if (!RPCReadyToBeSent)
            {
                // The call is queued and run again when RPCReadyToBeSent turns true.
                AddToBuffer(SendToOtherClients);
                return;
            }
            _BifrostNetwork?.SendToOtherClients(_MessageHeader, _channelType);
        }

        public void SendToMasterClient()
        {
            if (!RPCReadyToBeSent)
            {
                AddToBuffer(SendToMasterClient);
                return;
            }
            _BifrostNetwork?.SendToMasterClient(_MessageHeader, _channelType);
        }

        public void SendToClient(BifrostClient receiver)
        {
            if (!RPCReadyToBeSent)
            {
                // receiver is captured, so the replayed send reaches the same client.
                AddToBuffer(() => { SendToClient(receiver); });
                return;
            }
            _BifrostNetwork?.SendToClient(receiver, _MessageHeader, _channelType);
        }

        public int Receive(BifrostClient sender, byte[] content)
        {
            return Receive(sender, content, 0);
        }

        /// <summary>
        /// Gets only the bytes after the message id. A parameterless call reads nothing and reports
        /// 0 consumed, which matches the 0 payload bytes BifrostReceiver leaves for a 4-byte
        /// message.
        /// </summary>
        public int Receive(BifrostClient sender, byte[] content, int index)
        {
            _rpc?.Invoke(sender);
            return 0;
        }
    }
}
