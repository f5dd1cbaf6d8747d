/*
 * Turns a three-argument handler delegate into a network RPC. Construction resolves one serializer
 * per argument type, derives the message and channel from the handler's method, and registers the
 * instance with the network's receiver. Each send lays out a header followed by the three
 * serialized arguments in order. Receive decodes them in the same order and calls the handler.
 * When the base class reports not ready, a send is wrapped in a closure and given to AddToBuffer.
 */
#region Using Directives

using ZalvaNor.Serialization;
using ZalvaNor.Bifrost;

#endregion

namespace ZalvaNor.Bifrost
{
	public class BifrostRPC<T1, T2, T3> : RPCMessageBuffer, IBifrostRPC
	{
		#region Private Fields

		/// <summary>
		/// The handler called by Receive. Its Method is also what the message and MethodName are
		/// derived from.
		/// </summary>
		private readonly RPC                _rpc;
		/// <summary>
		/// Cached once from _Message and passed with every outgoing send.
		/// </summary>
		private readonly ChannelType        _channelType;

		#endregion Private Fields

		#region Protected Fields

		protected readonly BifrostMessage   _Message;
		protected readonly BifrostNetwork   _BifrostNetwork;
		protected readonly Serializer<T1>   _SerializerVar1;
		protected readonly Serializer<T2>   _SerializerVar2;
		protected readonly Serializer<T3>   _SerializerVar3;

		#endregion Protected Fields

		#region Public Properties

		public string MethodName { get { return _rpc.Method.Name; } }

		#endregion Public Properties

		#region Constructor

		public BifrostRPC( BifrostNetwork bifrostNetwork, RPC rpc )
			: this( bifrostNetwork, rpc, true )
		{ }

		/// <summary>
		/// registerRPC false leaves the instance unregistered with the receiver. The public
		/// constructor always passes true.
		/// </summary>
		protected BifrostRPC( BifrostNetwork bifrostNetwork, RPC rpc, bool registerRPC = true )
		{
			_BifrostNetwork = bifrostNetwork ?? throw new System.ArgumentNullException();
            SerializerManager serializerManager = bifrostNetwork.BifrostWorld.SerializerManager ?? throw new System.ArgumentNullException();
			_SerializerVar1 = serializerManager.GetSerializer<T1>();
			_SerializerVar2 = serializerManager.GetSerializer<T2>();
			_SerializerVar3 = serializerManager.GetSerializer<T3>();
			_rpc = rpc ?? throw new System.ArgumentNullException();

			// The RPC type is fully qualified because, inside this class, RPC resolves to the
			// nested delegate.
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
		/// The payload length sums the three serialized sizes. For example, 2, 4 and 8 bytes give
		/// 14. Each value is written at the running offset after the header, in argument order, and
		/// Receive depends on that order.
		/// </summary>
		protected virtual byte[] GetContent(T1 var1, T2 var2, T3 var3)
		{
            // L'opération ci-dessous donne la longueur en bytes de value une fois que value est sérialisée.
            int length = _SerializerVar1.GetSerializedByteLength(var1) + _SerializerVar2.GetSerializedByteLength(var2) + _SerializerVar3.GetSerializedByteLength(var3);
            var byteContent = BifrostRPC.GetUniqueRPCMessageBufferWithHeader(length, _Message);
            int byteDepth = BifrostRPC.UNIQUE_RPC_MESSAGE_HEADER_LENGTH_IN_BYTES;

			byteDepth += _SerializerVar1.SerializeValue(byteContent, byteDepth, var1);
			byteDepth += _SerializerVar2.SerializeValue(byteContent, byteDepth, var2);
			byteDepth += _SerializerVar3.SerializeValue(byteContent, byteDepth, var3);

			return byteContent;
		}

		#endregion Protected Methods

		#region Public Methods

		/// <summary>
		/// GetValue is evaluated at call time, so buffering keeps the unwrapped values, not the
		/// wrappers.
		/// </summary>
		public void SendToOtherClients(ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3)                      { SendToOtherClients(var1.GetValue(), var2.GetValue(), var3.GetValue()); }
		public void SendToMasterClient(ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3)                      { SendToMasterClient(var1.GetValue(), var2.GetValue(), var3.GetValue()); }
		public void SendToClient(BifrostClient receiver, ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3)    { SendToClient(receiver, var1.GetValue(), var2.GetValue(), var3.GetValue()); }

		public void SendToOtherClients(T1 var1, T2 var2, T3 var3)
		{
			// A buffered closure re-enters this method, so if it later runs it checks readiness
			// again and serializes the values only then.
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToOtherClients(var1, var2, var3));
				return;
			}

			_BifrostNetwork?.SendToOtherClients(GetContent(var1, var2, var3), _channelType);
		}

		public void SendToMasterClient(T1 var1, T2 var2, T3 var3)
		{
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToMasterClient(var1, var2, var3));
				return;
			}

			_BifrostNetwork?.SendToMasterClient(GetContent(var1, var2, var3), _channelType);
		}

		public void SendToClient(BifrostClient receiver, T1 var1, T2 var2, T3 var3)
		{
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToClient(receiver, var1, var2, var3));
				return;
			}

			_BifrostNetwork?.SendToClient(receiver, GetContent(var1, var2, var3), _channelType);
		}

		public int Receive(BifrostClient sender, byte[] content) { return Receive(sender, content, 0); }
		/// <summary>
		/// The three values are read in the order GetContent wrote them. For example, starting at
		/// index 0 with sizes 2, 4 and 8, byteDepth ends at 14 and 14 is returned, so a caller can
		/// step past this message.
		/// </summary>
		public int Receive(BifrostClient sender, byte[] content, int index)
		{
            int byteDepth = index;
			byteDepth += _SerializerVar1.DeserializeValue(content, byteDepth, out var value1);
			byteDepth += _SerializerVar2.DeserializeValue(content, byteDepth, out var value2);
			byteDepth += _SerializerVar3.DeserializeValue(content, byteDepth, out var value3);

			_rpc?.Invoke(sender, value1, value2, value3);

			return byteDepth - index;
		}

		#endregion Public Methods

		#region Delegate

		public delegate void RPC(BifrostClient sender, T1 var1, T2 var2, T3 var3);

		#endregion Delegate
	}
}
