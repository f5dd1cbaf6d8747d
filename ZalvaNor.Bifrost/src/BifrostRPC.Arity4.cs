/*
 * Turns a four-argument handler delegate into a network RPC. The constructor resolves a serializer
 * for each argument type, derives the message and channel from the handler's method, and registers
 * the instance with the network's receiver unless told not to. Sends serialize the four arguments
 * in order after a message header and pass the bytes to the network. Receive decodes them in the
 * same order and invokes the handler. While the base class reports not ready, sends become
 * closures handed to AddToBuffer.
 */
#region Using Directives

using ZalvaNor.Serialization;
using ZalvaNor.Bifrost;

#endregion

namespace ZalvaNor.Bifrost
{
	public class BifrostRPC<T1, T2, T3, T4> : RPCMessageBuffer, IBifrostRPC
	{
		#region Private Fields

		/// <summary>
		/// The handler invoked on receipt. Its Method identifies the message and supplies
		/// MethodName.
		/// </summary>
		private readonly RPC                _rpc;
		/// <summary>
		/// Derived from _Message in the constructor and reused for every send.
		/// </summary>
		private readonly ChannelType        _channelType;

		#endregion Private Fields

		#region Protected Fields

		protected readonly BifrostMessage   _Message;
		protected readonly BifrostNetwork   _BifrostNetwork;
		protected readonly Serializer<T1>   _SerializerVar1;
		protected readonly Serializer<T2>   _SerializerVar2;
		protected readonly Serializer<T3>   _SerializerVar3;
		protected readonly Serializer<T4>   _SerializerVar4;

		#endregion Protected Fields

		#region Public Properties

		public string MethodName { get { return _rpc.Method.Name; } }

		#endregion Public Properties

		#region Constructor

		public BifrostRPC( BifrostNetwork bifrostNetwork, RPC rpc )
			: this( bifrostNetwork, rpc, true )
		{ }

		/// <summary>
		/// With registerRPC false the instance is not registered as the receiver's handler for
		/// _Message. The public constructor always passes true.
		/// </summary>
		protected BifrostRPC( BifrostNetwork bifrostNetwork, RPC rpc, bool registerRPC = true )
		{
			_BifrostNetwork = bifrostNetwork ?? throw new System.ArgumentNullException();
            SerializerManager serializerManager = bifrostNetwork.BifrostWorld.SerializerManager ?? throw new System.ArgumentNullException();
			_SerializerVar1 = serializerManager.GetSerializer<T1>();
			_SerializerVar2 = serializerManager.GetSerializer<T2>();
			_SerializerVar3 = serializerManager.GetSerializer<T3>();
			_SerializerVar4 = serializerManager.GetSerializer<T4>();
			_rpc = rpc ?? throw new System.ArgumentNullException();

			// The full namespace reaches the RPC type's static helpers, since the plain name RPC
			// inside this class is the nested delegate.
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
		/// The payload length is the sum of four serialized sizes. For example, 1, 2, 4 and 8 bytes
		/// make 15. The values are then written one after another from the header length onward, in
		/// argument order.
		/// </summary>
		protected virtual byte[] GetContent(T1 var1, T2 var2, T3 var3, T4 var4)
		{
            // L'opération ci-dessous donne la longueur en bytes de value une fois que value est sérialisée.
            int length = _SerializerVar1.GetSerializedByteLength(var1) + _SerializerVar2.GetSerializedByteLength(var2) + _SerializerVar3.GetSerializedByteLength(var3) + _SerializerVar4.GetSerializedByteLength(var4);
            var byteContent = BifrostRPC.GetUniqueRPCMessageBufferWithHeader(length, _Message);
            int byteDepth = BifrostRPC.UNIQUE_RPC_MESSAGE_HEADER_LENGTH_IN_BYTES;

			byteDepth += _SerializerVar1.SerializeValue(byteContent, byteDepth, var1);
			byteDepth += _SerializerVar2.SerializeValue(byteContent, byteDepth, var2);
			byteDepth += _SerializerVar3.SerializeValue(byteContent, byteDepth, var3);
			byteDepth += _SerializerVar4.SerializeValue(byteContent, byteDepth, var4);

			return byteContent;
		}

		#endregion Protected Methods

		#region Public Methods

		/// <summary>
		/// Each GetValue runs before the readiness check, so a buffered send carries the values
		/// extracted at call time.
		/// </summary>
		public void SendToOtherClients(ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3, ISerializable<T4> var4)                      { SendToOtherClients(var1.GetValue(), var2.GetValue(), var3.GetValue(), var4.GetValue()); }
		public void SendToMasterClient(ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3, ISerializable<T4> var4)                      { SendToMasterClient(var1.GetValue(), var2.GetValue(), var3.GetValue(), var4.GetValue()); }
		public void SendToClient(BifrostClient receiver, ISerializable<T1> var1, ISerializable<T2> var2, ISerializable<T3> var3, ISerializable<T4> var4)    { SendToClient(receiver, var1.GetValue(), var2.GetValue(), var3.GetValue(), var4.GetValue()); }

		public void SendToOtherClients(T1 var1, T2 var2, T3 var3, T4 var4)
		{
			// When the closure is later invoked, it calls this method again, so readiness is
			// rechecked and GetContent serializes the values only at that moment.
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToOtherClients(var1, var2, var3, var4));
				return;
			}

			_BifrostNetwork?.SendToOtherClients(GetContent(var1, var2, var3, var4), _channelType);
		}

		public void SendToMasterClient(T1 var1, T2 var2, T3 var3, T4 var4)
		{
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToMasterClient(var1, var2, var3, var4));
				return;
			}

			_BifrostNetwork?.SendToMasterClient(GetContent(var1, var2, var3, var4), _channelType);
		}

		public void SendToClient(BifrostClient receiver, T1 var1, T2 var2, T3 var3, T4 var4)
		{
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToClient(receiver, var1, var2, var3, var4));
				return;
			}

			_BifrostNetwork?.SendToClient(receiver, GetContent(var1, var2, var3, var4), _channelType);
		}

		public int Receive(BifrostClient sender, byte[] content) { return Receive(sender, content, 0); }
		/// <summary>
		/// Deserialization order must mirror GetContent exactly, since each read starts where the
		/// previous one stopped. For example, with index 6 and sizes 1, 2, 4 and 8, byteDepth
		/// reaches 21 and the method returns 15, the bytes this message occupied.
		/// </summary>
		public int Receive(BifrostClient sender, byte[] content, int index)
		{
            int byteDepth = index;
			byteDepth += _SerializerVar1.DeserializeValue(content, byteDepth, out var value1);
			byteDepth += _SerializerVar2.DeserializeValue(content, byteDepth, out var value2);
			byteDepth += _SerializerVar3.DeserializeValue(content, byteDepth, out var value3);
			byteDepth += _SerializerVar4.DeserializeValue(content, byteDepth, out var value4);

			_rpc?.Invoke(sender, value1, value2, value3, value4);

			return byteDepth - index;
		}

		#endregion Public Methods

		#region Delegate

		public delegate void RPC(BifrostClient sender, T1 var1, T2 var2, T3 var3, T4 var4);

		#endregion Delegate
	}
}
