/*
 * Turns a C# delegate with six or seven parameters into a network RPC. The constructor fetches one
 * serializer per type parameter from the world's SerializerManager. It derives a message and a
 * channel type from the delegate's method and, by default, registers the instance with the
 * network's receiver. Each send first checks RPCReadyToBeSent from the RPCMessageBuffer base. If
 * it isn't ready, the call is queued for later. Otherwise GetContent writes a header followed by
 * the arguments in parameter order, and the buffer is handed to the network. Receive reads the
 * arguments back in that same order, invokes the delegate and returns how many bytes it consumed.
 */
using System;
using ZalvaNor.Serialization;

// ReSharper disable once CheckNamespace
namespace ZalvaNor.Bifrost
{

    /// <summary>
    /// Arguments are written in parameter order T1 to T6 after the message header, and Receive
    /// reads them back in the same order, so a change to the order on one side must be made on the
    /// other side too.
    /// </summary>
    public class BifrostRPC<T1, T2, T3, T4, T5, T6> : RPCMessageBuffer, IBifrostRPC
    {
        public delegate void RPC(BifrostClient sender, T1 var1, T2 var2, T3 var3, T4 var4, T5 var5, T6 var6);
        /// <summary>
        /// Derived from the delegate's method in the constructor; it is passed to the header
        /// builder on every send and is the key this instance is registered under with the
        /// receiver.
        /// </summary>
        protected readonly BifrostMessage _Message;
        protected readonly BifrostNetwork _BifrostNetwork;
        /// <summary>
        /// One serializer per argument, fetched once in the constructor and reused by every send
        /// and receive; their order follows the parameter order.
        /// </summary>
        protected readonly Serializer<T1> _SerializerVar1;
        protected readonly Serializer<T2> _SerializerVar2;
        protected readonly Serializer<T3> _SerializerVar3;
        protected readonly Serializer<T4> _SerializerVar4;
        protected readonly Serializer<T5> _SerializerVar5;
        protected readonly Serializer<T6> _SerializerVar6;

        private readonly RPC _rpc;
        /// <summary>
        /// Chosen from _Message, so every send of this RPC uses the same channel.
        /// </summary>
        private readonly ChannelType _channelType;
        /// <summary>
        /// Read from the wrapped delegate's method; the constructor rejects a null delegate, so it
        /// is set for any constructed instance.
        /// </summary>
        public string MethodName => _rpc.Method.Name;
        /// <summary>
        /// The public constructor always registers with the network's receiver.
        /// </summary>
        public BifrostRPC(BifrostNetwork bifrostNetwork, RPC rpc) : this(bifrostNetwork, rpc, true) { }
        /// <summary>
        /// The network and the world's SerializerManager are null-checked first, and the delegate
        /// only after the serializers are fetched, so a throwing serializer lookup surfaces before
        /// a null delegate does. Passing false for registerRPC lets a derived class create the
        /// instance without registering it.
        /// </summary>
        protected BifrostRPC(BifrostNetwork bifrostNetwork, RPC rpc, bool registerRPC = true)
        {
            _BifrostNetwork = bifrostNetwork ?? throw new ArgumentNullException();
            SerializerManager serializerManager = bifrostNetwork.BifrostWorld.SerializerManager ?? throw new ArgumentNullException();
            _SerializerVar1 = serializerManager.GetSerializer<T1>();
            _SerializerVar2 = serializerManager.GetSerializer<T2>();
            _SerializerVar3 = serializerManager.GetSerializer<T3>();
            _SerializerVar4 = serializerManager.GetSerializer<T4>();
            _SerializerVar5 = serializerManager.GetSerializer<T5>();
            _SerializerVar6 = serializerManager.GetSerializer<T6>();

            _rpc = rpc ?? throw new ArgumentNullException();
            // Message and channel depend only on the delegate's method, so two instances wrapping
            // the same method get the same message.
            _Message = ZalvaNor.Bifrost.RPC.GetBifrostMessage(rpc.Method);
            _channelType = ZalvaNor.Bifrost.RPC.GetChannelType(_Message);

            if (registerRPC)
                _BifrostNetwork.Receiver.RegisterUniqueRPC(_Message, this);
        }
        /// <summary>
        /// Sizes the payload by summing each serializer's reported length and asks BifrostRPC for a
        /// buffer that already holds the header for _Message. It then writes each argument at a
        /// running offset that starts right after the header. Example: with header length H and
        /// argument lengths 4, 4, 1, 8, 2 and 4, byteLength is 23, the first value goes at H, the
        /// second at H + 4 and the last at H + 19. Virtual so a derived class can change the
        /// payload.
        /// </summary>
        protected virtual byte[] GetContent(T1 var1, T2 var2, T3 var3, T4 var4, T5 var5, T6 var6)
        {
            int byteLength = _SerializerVar1.GetSerializedByteLength(var1) +
                             _SerializerVar2.GetSerializedByteLength(var2) +
                             _SerializerVar3.GetSerializedByteLength(var3) +
                             _SerializerVar4.GetSerializedByteLength(var4) +
                             _SerializerVar5.GetSerializedByteLength(var5) +
                             _SerializerVar6.GetSerializedByteLength(var6);
            byte[] content = BifrostRPC.GetUniqueRPCMessageBufferWithHeader(byteLength, _Message);

            int counter = BifrostRPC.UNIQUE_RPC_MESSAGE_HEADER_LENGTH_IN_BYTES;
            // Each SerializeValue returns the bytes it wrote, which moves the offset to where the
            // next argument begins; these counts must agree with GetSerializedByteLength or values
            // would overlap or run past the buffer.
            counter += _SerializerVar1.SerializeValue(content, counter, var1);
            counter += _SerializerVar2.SerializeValue(content, counter, var2);
            counter += _SerializerVar3.SerializeValue(content, counter, var3);
            counter += _SerializerVar4.SerializeValue(content, counter, var4);
            counter += _SerializerVar5.SerializeValue(content, counter, var5);
            counter += _SerializerVar6.SerializeValue(content, counter, var6);

            return content;
        }

        /// <summary>
        /// These overloads call GetValue immediately, so the values used are those at call time
        /// even when the send ends up buffered.
        /// </summary>
        public void SendToOtherClients(ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3, ISerializable<T4> var4, ISerializable<T5> var5, ISerializable<T6> var6) => SendToOtherClients(var1.GetValue(), var2.GetValue(), var3.GetValue(), var4.GetValue(), var5.GetValue(), var6.GetValue());
        public void SendToMasterClient(ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3, ISerializable<T4> var4, ISerializable<T5> var5, ISerializable<T6> var6) => SendToMasterClient(var1.GetValue(), var2.GetValue(), var3.GetValue(), var4.GetValue(), var5.GetValue(), var6.GetValue());
        public void SendToClient(BifrostClient receiver, ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3, ISerializable<T4> var4, ISerializable<T5> var5, ISerializable<T6> var6) => SendToClient(receiver, var1.GetValue(), var2.GetValue(), var3.GetValue(), var4.GetValue(), var5.GetValue(), var6.GetValue());
        public void SendToOtherClients(T1 var1, T2 var2, T3 var3, T4 var4, T5 var5, T6 var6)
        {
            // While the base is not ready, the call is queued as a closure; on replay it re-enters
            // this method and checks readiness again. Reference-type arguments are captured as
            // references, so changes to those objects before replay appear in what gets
            // serialized.
            if (!RPCReadyToBeSent)
            {
                AddToBuffer(() => SendToOtherClients(var1, var2, var3, var4, var5, var6));
                return;
            }
            _BifrostNetwork?.SendToOtherClients(GetContent(var1, var2, var3, var4, var5, var6), _channelType);
        }
        /// <summary>
        /// Same buffering rule as SendToOtherClients; only the network target differs.
        /// </summary>
        public void SendToMasterClient(T1 var1, T2 var2, T3 var3, T4 var4, T5 var5, T6 var6)
        {
            if (!RPCReadyToBeSent)
            {
                AddToBuffer(() => SendToMasterClient(var1, var2, var3, var4, var5, var6));
                return;
            }
            _BifrostNetwork?.SendToMasterClient(GetContent(var1, var2, var3, var4, var5, var6), _channelType);
        }
        public void SendToClient(BifrostClient receiver, T1 var1, T2 var2, T3 var3, T4 var4, T5 var5, T6 var6)
        {
            if (!RPCReadyToBeSent)
            {
                // The receiver is captured along with the arguments, so a buffered call still goes
                // to the same client.
                AddToBuffer(() => SendToClient(receiver, var1, var2, var3, var4, var5, var6));
                return;
            }
            _BifrostNetwork?.SendToClient(receiver, GetContent(var1, var2, var3, var4, var5, var6), _channelType);
        }

        public int Receive(BifrostClient sender, byte[] content) => Receive(sender, content, 0);
        /// <summary>
        /// Reads from index in parameter order; each DeserializeValue returns the bytes it
        /// consumed. Example: starting at 10 with values of 4, 4, 1, 8, 2 and 4 bytes, index ends
        /// at 33 and 23 is returned, so a caller can step to whatever follows in the same array.
        /// The two-argument overload starts at 0, so its content must begin with the arguments.
        /// </summary>
        public int Receive(BifrostClient sender, byte[] content, int index)
        {
            int initialIndex = index;
            index += _SerializerVar1.DeserializeValue(content, index, out T1 var1);
            index += _SerializerVar2.DeserializeValue(content, index, out T2 var2);
            index += _SerializerVar3.DeserializeValue(content, index, out T3 var3);
            index += _SerializerVar4.DeserializeValue(content, index, out T4 var4);
            index += _SerializerVar5.DeserializeValue(content, index, out T5 var5);
            index += _SerializerVar6.DeserializeValue(content, index, out T6 var6);
            // The delegate runs on whatever thread called Receive, after all six values are read.
            _rpc?.Invoke(sender, var1, var2, var3, var4, var5, var6);
            return index - initialIndex;
        }

    }

    /// <summary>
    /// Seven-argument counterpart of the class above. It uses the same layout with T7 written and
    /// read last, so the same ordering rule between GetContent and Receive applies.
    /// </summary>
    public class BifrostRPC<T1, T2, T3, T4, T5, T6, T7> : RPCMessageBuffer, IBifrostRPC
    {
        public delegate void RPC(BifrostClient sender, T1 var1, T2 var2, T3 var3, T4 var4, T5 var5, T6 var6, T7 var7);
        protected readonly BifrostMessage _Message;
        protected readonly BifrostNetwork _BifrostNetwork;
        protected readonly Serializer<T1> _SerializerVar1;
        protected readonly Serializer<T2> _SerializerVar2;
        protected readonly Serializer<T3> _SerializerVar3;
        protected readonly Serializer<T4> _SerializerVar4;
        protected readonly Serializer<T5> _SerializerVar5;
        protected readonly Serializer<T6> _SerializerVar6;
        protected readonly Serializer<T7> _SerializerVar7;

        private readonly RPC _rpc;
        private readonly ChannelType _channelType;
        public string MethodName => _rpc.Method.Name;
        public BifrostRPC(BifrostNetwork bifrostNetwork, RPC rpc) : this(bifrostNetwork, rpc, true) { }
        protected BifrostRPC(BifrostNetwork bifrostNetwork, RPC rpc, bool registerRPC = true)
        {
            _BifrostNetwork = bifrostNetwork ?? throw new ArgumentNullException();
            SerializerManager serializerManager = bifrostNetwork.BifrostWorld.SerializerManager ?? throw new ArgumentNullException();
            _SerializerVar1 = serializerManager.GetSerializer<T1>();
            _SerializerVar2 = serializerManager.GetSerializer<T2>();
            _SerializerVar3 = serializerManager.GetSerializer<T3>();
            _SerializerVar4 = serializerManager.GetSerializer<T4>();
            _SerializerVar5 = serializerManager.GetSerializer<T5>();
            _SerializerVar6 = serializerManager.GetSerializer<T6>();
            _SerializerVar7 = serializerManager.GetSerializer<T7>();

            _rpc = rpc ?? throw new ArgumentNullException();
            _Message = ZalvaNor.Bifrost.RPC.GetBifrostMessage(rpc.Method);
            _channelType = ZalvaNor.Bifrost.RPC.GetChannelType(_Message);

            if (registerRPC)
                _BifrostNetwork.Receiver.RegisterUniqueRPC(_Message, this);
        }
        /// <summary>
        /// Example: lengths 4, 4, 1, 8, 2, 4 and 2 sum to 25 bytes after the header, and T7 starts
        /// at header length plus 23.
        /// </summary>
        protected virtual byte[] GetContent(T1 var1, T2 var2, T3 var3, T4 var4, T5 var5, T6 var6, T7 var7)
        {
            int byteLength = _SerializerVar1.GetSerializedByteLength(var1) +
                             _SerializerVar2.GetSerializedByteLength(var2) +
                             _SerializerVar3.GetSerializedByteLength(var3) +
                             _SerializerVar4.GetSerializedByteLength(var4) +
                             _SerializerVar5.GetSerializedByteLength(var5) +
                             _SerializerVar6.GetSerializedByteLength(var6) +
                             _SerializerVar7.GetSerializedByteLength(var7);
            byte[] content = BifrostRPC.GetUniqueRPCMessageBufferWithHeader(byteLength, _Message);

            int counter = BifrostRPC.UNIQUE_RPC_MESSAGE_HEADER_LENGTH_IN_BYTES;
            counter += _SerializerVar1.SerializeValue(content, counter, var1);
            counter += _SerializerVar2.SerializeValue(content, counter, var2);
            counter += _SerializerVar3.SerializeValue(content, counter, var3);
            counter += _SerializerVar4.SerializeValue(content, counter, var4);
            counter += _SerializerVar5.SerializeValue(content, counter, var5);
            counter += _SerializerVar6.SerializeValue(content, counter, var6);
            counter += _SerializerVar7.SerializeValue(content, counter, var7);

            return content;
        }

        public void SendToOtherClients(ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3, ISerializable<T4> var4, ISerializable<T5> var5, ISerializable<T6> var6, ISerializable<T7> var7) => SendToOtherClients(var1.GetValue(), var2.GetValue(), var3.GetValue(), var4.GetValue(), var5.GetValue(), var6.GetValue(), var7.GetValue());
        public void SendToMasterClient(ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3, ISerializable<T4> var4, ISerializable<T5> var5, ISerializable<T6> var6, ISerializable<T7> var7) => SendToMasterClient(var1.GetValue(), var2.GetValue(), var3.GetValue(), var4.GetValue(), var5.GetValue(), var6.GetValue(), var7.GetValue());
        public void SendToClient(BifrostClient receiver, ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3, ISerializable<T4> var4, ISerializable<T5> var5, ISerializable<T6> var6, ISerializable<T7> var7) => SendToClient(receiver, var1.GetValue(), var2.GetValue(), var3.GetValue(), var4.GetValue(), var5.GetValue(), var6.GetValue(), var7.GetValue());
        public void SendToOtherClients(T1 var1, T2 var2, T3 var3, T4 var4, T5 var5, T6 var6, T7 var7)
        {
            // Buffered the same way as the six-argument version while not ready.
            if (!RPCReadyToBeSent)
            {
                AddToBuffer(() => SendToOtherClients(var1, var2, var3, var4, var5, var6, var7));
                return;
            }
            _BifrostNetwork?.SendToOtherClients(GetContent(var1, var2, var3, var4, var5, var6, var7), _channelType);
        }
        public void SendToMasterClient(T1 var1, T2 var2, T3 var3, T4 var4, T5 var5, T6 var6, T7 var7)
        {
            if (!RPCReadyToBeSent)
            {
                AddToBuffer(() => SendToMasterClient(var1, var2, var3, var4, var5, var6, var7));
                return;
            }
            _BifrostNetwork?.SendToMasterClient(GetContent(var1, var2, var3, var4, var5, var6, var7), _channelType);
        }
        public void SendToClient(BifrostClient receiver, T1 var1, T2 var2, T3 var3, T4 var4, T5 var5, T6 var6, T7 var7)
        {
            if (!RPCReadyToBeSent)
            {
                AddToBuffer(() => SendToClient(receiver, var1, var2, var3, var4, var5, var6, var7));
                return;
            }
            _BifrostNetwork?.SendToClient(receiver, GetContent(var1, var2, var3, var4, var5, var6, var7), _channelType);
        }

        public int Receive(BifrostClient sender, byte[] content) => Receive(sender, content, 0);
        /// <summary>
        /// Returns the bytes consumed; with the seven lengths above and an index of 0, it returns
        /// 25.
        /// </summary>
        public int Receive(BifrostClient sender, byte[] content, int index)
        {
            int initialIndex = index;
            index += _SerializerVar1.DeserializeValue(content, index, out T1 var1);
            index += _SerializerVar2.DeserializeValue(content, index, out T2 var2);
            index += _SerializerVar3.DeserializeValue(content, index, out T3 var3);
            index += _SerializerVar4.DeserializeValue(content, index, out T4 var4);
            index += _SerializerVar5.DeserializeValue(content, index, out T5 var5);
            index += _SerializerVar6.DeserializeValue(content, index, out T6 var6);
            index += _SerializerVar7.DeserializeValue(content, index, out T7 var7);
            _rpc?.Invoke(sender, var1, var2, var3, var4, var5, var6, var7);
            return index - initialIndex;
        }

    }
}
