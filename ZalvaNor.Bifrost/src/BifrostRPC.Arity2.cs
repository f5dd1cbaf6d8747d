/*
 * Turns a two-argument handler delegate into a network RPC that the network's receiver can
 * dispatch to. The constructor resolves one serializer per argument type, derives the message and
 * channel from the handler's method, and registers the instance. Sending writes both arguments in
 * order after a header. Receive reads them back in that same order before invoking the handler. A
 * send attempted while the base class is not ready is handed to AddToBuffer as a closure.
 */
#region Using Directives

using ZalvaNor.Serialization;
using ZalvaNor.Bifrost;

#endregion

namespace ZalvaNor.Bifrost
{
	public class BifrostRPC<T1, T2> : RPCMessageBuffer, IBifrostRPC
	{
		#region Private Fields

		private readonly RPC                _rpc;
		private readonly ChannelType        _channelType;

		#endregion Private Fields

		#region Protected Fields

		protected readonly BifrostMessage   _Message;
		protected readonly BifrostNetwork   _BifrostNetwork;
		protected readonly Serializer<T1>   _SerializerVar1;
		protected readonly Serializer<T2>   _SerializerVar2;

		#endregion Protected Fields

		#region Public Properties

		public string MethodName { get { return _rpc.Method.Name; } }

		#endregion Public Properties

		#region Constructor

		public BifrostRPC( BifrostNetwork bifrostNetwork, RPC rpc )
			: this( bifrostNetwork, rpc, true )
		{ }

		/// <summary>
		/// With registerRPC false the instance is built but not registered with the receiver. The
		/// public constructor always passes true.
		/// </summary>
		protected BifrostRPC( BifrostNetwork bifrostNetwork, RPC rpc, bool registerRPC = true )
		{
			_BifrostNetwork = bifrostNetwork ?? throw new System.ArgumentNullException();
            SerializerManager serializerManager = bifrostNetwork.BifrostWorld.SerializerManager ?? throw new System.ArgumentNullException();
			_SerializerVar1 = serializerManager.GetSerializer<T1>();
			_SerializerVar2 = serializerManager.GetSerializer<T2>();
			_rpc = rpc ?? throw new System.ArgumentNullException();
            
			// The fully qualified name selects the RPC type's static helpers, because the bare
			// name RPC here means the nested delegate.
			_Message = ZalvaNor.Bifrost.RPC.GetBifrostMessage(rpc.Method);
			_channelType = ZalvaNor.Bifrost.RPC.GetChannelType(_Message);

			if (registerRPC)
			{
				_BifrostNetwork.Receiver.RegisterUniqueRPC(_Message, this);
			}
		}

		#endregion Constructor

		#region Protected Methods

		/// <summary>
		/// The payload length is the sum of both serialized sizes. For example, 4 and 8 bytes give
		/// a 12-byte payload behind the header. Values are written in argument order, and Receive
		/// must read them in that same order, or the second value would be decoded from the first
		/// one's bytes.
		/// </summary>
		protected virtual byte[] GetContent(T1 var1, T2 var2)
		{
            // L'opération ci-dessous donne la longueur en bytes de value une fois que value est sérialisée.
            int length = _SerializerVar1.GetSerializedByteLength(var1) + _SerializerVar2.GetSerializedByteLength(var2);
            var byteContent = BifrostRPC.GetUniqueRPCMessageBufferWithHeader(length, _Message);
            int byteDepth = BifrostRPC.UNIQUE_RPC_MESSAGE_HEADER_LENGTH_IN_BYTES;

			byteDepth += _SerializerVar1.SerializeValue(byteContent, byteDepth, var1);
			byteDepth += _SerializerVar2.SerializeValue(byteContent, byteDepth, var2);

			return byteContent;
		}

		#endregion Protected Methods

		#region Public Methods

		/// <summary>
		/// Both GetValue calls happen before the readiness check, so a buffered send holds the
		/// plain values taken now.
		/// </summary>
		public void SendToOtherClients(ISerializable<T1> var1, ISerializable<T2> var2)                      { SendToOtherClients(var1.GetValue(), var2.GetValue()); }
		public void SendToMasterClient(ISerializable<T1> var1, ISerializable<T2> var2)                      { SendToMasterClient(var1.GetValue(), var2.GetValue()); }
		public void SendToClient(BifrostClient receiver, ISerializable<T1> var1, ISerializable<T2> var2)    { SendToClient(receiver, var1.GetValue(), var2.GetValue()); }

		public void SendToOtherClients(T1 var1, T2 var2)
		{
			// The closure calls this same method again, so if it is later run the readiness check
			// repeats and serialization happens at that point.
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToOtherClients(var1, var2));
				return;
			}

			_BifrostNetwork?.SendToOtherClients(GetContent(var1, var2), _channelType);
		}

		public void SendToMasterClient(T1 var1, T2 var2)
		{
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToMasterClient(var1, var2));
				return;
			}

			_BifrostNetwork?.SendToMasterClient(GetContent(var1, var2), _channelType);
		}

		public void SendToClient(BifrostClient receiver, T1 var1, T2 var2)
		{
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToClient(receiver, var1, var2));
				return;
			}

			_BifrostNetwork?.SendToClient(receiver, GetContent(var1, var2), _channelType);
		}

		public int Receive(BifrostClient sender, byte[] content) { return Receive(sender, content, 0); }
		/// <summary>
		/// byteDepth advances by each deserializer's consumed count, starting from index. For
		/// example, with index 10 and arguments taking 4 and 8 bytes, byteDepth ends at 22 and the
		/// method returns 12, the bytes used by this message.
		/// </summary>
		public int Receive(BifrostClient sender, byte[] content, int index)
		{
            int byteDepth = index;
            byteDepth += _SerializerVar1.DeserializeValue(content, byteDepth, out var value1);
            byteDepth += _SerializerVar2.DeserializeValue(content, byteDepth, out var value2);

			_rpc?.Invoke(sender, value1, value2);

			return byteDepth - index;
		}

		#endregion Public Methods

		#region Delegate

		public delegate void RPC(BifrostClient sender, T1 var1, T2 var2);

		#endregion Delegate
	}
}
