/*
 * Turns a five-argument handler delegate into a network RPC. Construction resolves one serializer
 * per argument type, derives the message and its channel from the handler's method, and registers
 * the instance with the network's receiver. Sending builds a header followed by the five
 * serialized arguments in declaration order and passes it to the network for other clients, the
 * master client or one client. Receive decodes the arguments in that same order and calls the
 * handler. A send made before the base class is ready is captured as a closure and handed to
 * AddToBuffer.
 */
#region Using Directives

using ZalvaNor.Serialization;
using ZalvaNor.Bifrost;

#endregion

namespace ZalvaNor.Bifrost
{
	public class BifrostRPC<T1, T2, T3, T4, T5> : RPCMessageBuffer, IBifrostRPC
	{
		#region Private Fields

		/// <summary>
		/// The handler called by Receive. Its Method is the source of the message, the channel and
		/// MethodName.
		/// </summary>
		private readonly RPC                _rpc;
		/// <summary>
		/// Computed once from _Message and passed with every outgoing send.
		/// </summary>
		private readonly ChannelType        _channelType;

		#endregion Private Fields

		#region Protected Fields

		/// <summary>
		/// The key this instance is registered under with the receiver. It is also the header
		/// written into each outgoing buffer.
		/// </summary>
		protected readonly BifrostMessage   _Message;
		protected readonly BifrostNetwork   _BifrostNetwork;
		protected readonly Serializer<T1>   _SerializerVar1;
		protected readonly Serializer<T2>   _SerializerVar2;
		protected readonly Serializer<T3>   _SerializerVar3;
		protected readonly Serializer<T4>   _SerializerVar4;
		protected readonly Serializer<T5>   _SerializerVar5;

		#endregion Protected Fields

		#region Public Properties

		public string MethodName { get { return _rpc.Method.Name; } }

		#endregion Public Properties

		#region Constructor

		public BifrostRPC( BifrostNetwork bifrostNetwork, RPC rpc )
			: this( bifrostNetwork, rpc, true )
		{ }

		/// <summary>
		/// registerRPC false builds the instance without registering it with the receiver. The
		/// public constructor always passes true.
		/// </summary>
		protected BifrostRPC( BifrostNetwork bifrostNetwork, RPC rpc, bool registerRPC = true )
		{
			_BifrostNetwork = bifrostNetwork ?? throw new System.ArgumentNullException();
            SerializerManager serializerManager = bifrostNetwork.BifrostWorld.SerializerManager ?? throw new System.ArgumentNullException();
			_SerializerVar1 = serializerManager.GetSerializer<T1>();
			_SerializerVar2 = serializerManager.GetSerializer<T2>();
			_SerializerVar3 = serializerManager.GetSerializer<T3>();
			_SerializerVar4 = serializerManager.GetSerializer<T4>();
			_SerializerVar5 = serializerManager.GetSerializer<T5>();
			_rpc = rpc ?? throw new System.ArgumentNullException();

			// The RPC type is fully qualified because, within this class, RPC is the nested
			// delegate. The message comes from the handler's method, and the channel from the
			// message.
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
		/// The payload length is the total of the five serialized sizes. For example, 1, 1, 2, 4
		/// and 8 bytes give 16. Each value is written at the running offset after the header, in
		/// argument order.
		/// </summary>
		protected virtual byte[] GetContent(T1 var1, T2 var2, T3 var3, T4 var4, T5 var5)
		{
            // L'opération ci-dessous donne la longueur en bytes de value une fois que value est sérialisée.
            int length = _SerializerVar1.GetSerializedByteLength(var1) + _SerializerVar2.GetSerializedByteLength(var2) + _SerializerVar3.GetSerializedByteLength(var3) + _SerializerVar4.GetSerializedByteLength(var4) + _SerializerVar5.GetSerializedByteLength(var5);
            var byteContent = BifrostRPC.GetUniqueRPCMessageBufferWithHeader(length, _Message);
            int byteDepth = BifrostRPC.UNIQUE_RPC_MESSAGE_HEADER_LENGTH_IN_BYTES;

			byteDepth += _SerializerVar1.SerializeValue(byteContent, byteDepth, var1);
			byteDepth += _SerializerVar2.SerializeValue(byteContent, byteDepth, var2);
			byteDepth += _SerializerVar3.SerializeValue(byteContent, byteDepth, var3);
			byteDepth += _SerializerVar4.SerializeValue(byteContent, byteDepth, var4);
			byteDepth += _SerializerVar5.SerializeValue(byteContent, byteDepth, var5);

			return byteContent;
		}

		#endregion Protected Methods

		#region Public Methods

		/// <summary>
		/// GetValue is called on each wrapper immediately, so even a buffered send keeps the values
		/// extracted at that point.
		/// </summary>
		public void SendToOtherClients(ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3, ISerializable<T4> var4, ISerializable<T5> var5)                      { SendToOtherClients(var1.GetValue(), var2.GetValue(), var3.GetValue(), var4.GetValue(), var5.GetValue()); }
		public void SendToMasterClient(ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3, ISerializable<T4> var4, ISerializable<T5> var5)                      { SendToMasterClient(var1.GetValue(), var2.GetValue(), var3.GetValue(), var4.GetValue(), var5.GetValue()); }
		public void SendToClient(BifrostClient receiver, ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3, ISerializable<T4> var4, ISerializable<T5> var5)    { SendToClient(receiver, var1.GetValue(), var2.GetValue(), var3.GetValue(), var4.GetValue(), var5.GetValue()); }

		public void SendToOtherClients(T1 var1, T2 var2, T3 var3, T4 var4, T5 var5)
		{
			// The buffered closure re-enters this same method, so if it is later run readiness is
			// tested again and serialization happens only then.
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToOtherClients(var1, var2, var3, var4, var5));
				return;
			}

			_BifrostNetwork?.SendToOtherClients(GetContent(var1, var2, var3, var4, var5), _channelType);
		}

		public void SendToMasterClient(T1 var1, T2 var2, T3 var3, T4 var4, T5 var5)
		{
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToMasterClient(var1, var2, var3, var4, var5));
				return;
			}

			_BifrostNetwork?.SendToMasterClient(GetContent(var1, var2, var3, var4, var5), _channelType);
		}

		public void SendToClient(BifrostClient receiver, T1 var1, T2 var2, T3 var3, T4 var4, T5 var5)
		{
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToClient(receiver, var1, var2, var3, var4, var5));
				return;
			}

			_BifrostNetwork?.SendToClient(receiver, GetContent(var1, var2, var3, var4, var5), _channelType);
		}

		public int Receive(BifrostClient sender, byte[] content) { return Receive(sender, content, 0); }
		/// <summary>
		/// Each deserializer starts where the previous one stopped, so the order must match
		/// GetContent. For example, from index 0 with sizes 1, 1, 2, 4 and 8, byteDepth reaches 16
		/// and 16 is returned, telling the caller how far to advance.
		/// </summary>
		public int Receive(BifrostClient sender, byte[] content, int index)
		{
			int byteDepth = index;
			byteDepth += _SerializerVar1.DeserializeValue(content, byteDepth, out var value1);
			byteDepth += _SerializerVar2.DeserializeValue(content, byteDepth, out var value2);
			byteDepth += _SerializerVar3.DeserializeValue(content, byteDepth, out var value3);
			byteDepth += _SerializerVar4.DeserializeValue(content, byteDepth, out var value4);
			byteDepth += _SerializerVar5.DeserializeValue(content, byteDepth, out var value5);

			_rpc?.Invoke(sender, value1, value2, value3, value4, value5);

			return byteDepth - index;
		}

		#endregion Public Methods

		#region Delegate

		/// <summary>
		/// The handler signature: the sending client followed by the five decoded arguments.
		/// </summary>
		public delegate void RPC(BifrostClient sender, T1 var1, T2 var2, T3 var3, T4 var4, T5 var5);

		#endregion Delegate
	}
}
