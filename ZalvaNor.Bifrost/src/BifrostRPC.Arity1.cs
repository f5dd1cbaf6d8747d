/*
 * Turns a one-argument handler delegate into a network RPC. The constructor derives the message
 * and channel from the handler's method and registers the instance with the network's receiver.
 * The send methods serialize the argument after a header and pass the bytes to the network.
 * Receive decodes the argument and calls the handler. A send made while the base class reports not
 * ready is handed to AddToBuffer instead of going out.
 */
#region Using Directives

using ZalvaNor.Serialization;
using ZalvaNor.Bifrost;

#endregion

namespace ZalvaNor.Bifrost
{
	public class BifrostRPC<T1> : RPCMessageBuffer, IBifrostRPC
	{
		#region Private Fields

		private readonly RPC                _rpc;
		private readonly ChannelType        _channelType;

		#endregion Private Fields

		#region Protected Fields

		protected readonly BifrostMessage   _Message;
		protected readonly BifrostNetwork   _BifrostNetwork;
		protected readonly Serializer<T1>   _Serializer;

		#endregion Protected Fields

		#region Public Properties

		public string MethodName { get { return _rpc.Method.Name; } }

		#endregion Public Properties

		#region Constructor

		public BifrostRPC( BifrostNetwork bifrostNetwork, RPC rpc )
			: this( bifrostNetwork, rpc, true )
		{ }

		/// <summary>
		/// Passing false for registerRPC skips RegisterUniqueRPC, so the receiver has no entry for
		/// this message through this instance. _Message is computed before registration because it
		/// is the key the receiver stores the instance under.
		/// </summary>
		protected BifrostRPC( BifrostNetwork bifrostNetwork, RPC rpc, bool registerRPC = true )
		{
			_BifrostNetwork = bifrostNetwork ?? throw new System.ArgumentNullException();
            SerializerManager serializerManager = bifrostNetwork.BifrostWorld.SerializerManager ?? throw new System.ArgumentNullException();
			_Serializer = serializerManager.GetSerializer<T1>();
			_rpc = rpc ?? throw new System.ArgumentNullException();

			// The full namespace is needed because inside this class RPC names the nested
			// delegate, not the type whose static helpers map the handler's method to a message
			// and that message to a channel.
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
		/// The buffer comes back with the header for _Message, and the value is written starting at
		/// the fixed header length.
		/// </summary>
		protected virtual byte[] GetContent(T1 value)
		{
			// L'opération ci-dessous donne la longueur en bytes de value une fois que value est sérialisée.
			var byteContent = BifrostRPC.GetUniqueRPCMessageBufferWithHeader(_Serializer.GetSerializedByteLength(value), _Message);
			int byteDepth = BifrostRPC.UNIQUE_RPC_MESSAGE_HEADER_LENGTH_IN_BYTES;

			byteDepth += _Serializer.SerializeValue(byteContent, byteDepth, value);

			return byteContent;
		}

		#endregion Protected Methods

		#region Public Methods

		/// <summary>
		/// GetValue runs at call time, so a buffered send captures the extracted value rather than
		/// the wrapper.
		/// </summary>
		public void SendToOtherClients(ISerializable<T1> value)                     { SendToOtherClients(value.GetValue()); }
		public void SendToMasterClient(ISerializable<T1> value)                     { SendToMasterClient(value.GetValue()); }
		public void SendToClient(BifrostClient receiver, ISerializable<T1> value)   { SendToClient(receiver, value.GetValue()); }

		public void SendToOtherClients(T1 value)
		{
			// If the buffered closure is later invoked, it re-enters this same method, so
			// readiness is checked again and GetContent runs only then.
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToOtherClients(value));
				return;
			}

			_BifrostNetwork?.SendToOtherClients(GetContent(value), _channelType);
		}

		public void SendToMasterClient(T1 value)
		{
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToMasterClient(value));
				return;
			}

			_BifrostNetwork?.SendToMasterClient(GetContent(value), _channelType);
		}

		public void SendToClient(BifrostClient receiver, T1 value)
		{
			if (!RPCReadyToBeSent)
			{
				AddToBuffer(() => SendToClient(receiver, value));
				return;
			}

			_BifrostNetwork?.SendToClient(receiver, GetContent(value), _channelType);
		}


		public int Receive(BifrostClient sender, byte[] content) { return Receive(sender, content, 0); }
		/// <summary>
		/// index marks where the argument's bytes begin in content. The return value is the number
		/// of bytes consumed, so a caller can add it to index to reach what follows.
		/// </summary>
		public int Receive(BifrostClient sender, byte[] content, int index)
		{
			int byteDepth = _Serializer.DeserializeValue(content, index, out var value1);

			_rpc?.Invoke(sender, value1);

			return byteDepth;
		}

		#endregion Public Methods

		#region Delegate

		public delegate void RPC(BifrostClient sender, T1 value);

		#endregion Delegate
	}
}
