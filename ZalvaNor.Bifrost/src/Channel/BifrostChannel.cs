/*
 * Represents one connection endpoint of a given ChannelType as a set of listener groups, one per
 * operation, each holding pluggable channel processors. The public methods do little themselves
 * and pass each call to the processors registered for that operation. The static factories build
 * either a Reliable channel with a send-buffer and a TCP processor, or an Unreliable channel with
 * a send-buffer and a UDP processor. The connection calls record the remote address and port,
 * gather the processors' results and publish the outcome through ConnectionState. Send and Receive
 * walk their processor group until one processor claims the data.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using ZalvaNor.Util;


namespace ZalvaNor.Bifrost.Channel
{
	public class BifrostChannel 
	{
		public const int BUFFER_SIZE = 2048;
		public const int KEEP_ALIVE_INTERVAL_MILLISECOND = 1000;
		public ChannelType ChannelType { get; }
		public IPAddress RemoteIP { get; private set; }
		public ushort RemoteServerPort { get; private set; }
		
		private BifrostClient.ConnectionStatus _connectionState;
		public BifrostClient.ConnectionStatus ConnectionState
		{
			get => _connectionState;
			private set
			{
				// Setting the same status again does nothing, so listeners see each transition
				// only once; for example, Close on a channel that is already Disconnected raises
				// no event.
				if (_connectionState == value) return;
				_connectionState = value;
				ConnectionStateChangedEvents.Invoke(_connectionState);
			}
		}

		public RegistrableAction<BifrostClient.ConnectionStatus> ConnectionStateChangedEvents { get; } = new RegistrableAction<BifrostClient.ConnectionStatus>();

		public void RegisterToAllProcessorListeners(IBifrostChannelProcessor processor)
		{
			ConnectToRemoteClientProcessors.RegisterListener(processor);
			ReceivedConnectionFromRemoteClientProcessors.RegisterListener(processor);
			
			ReceiveProcessors.RegisterListener(processor);
			SendProcessors.RegisterListener(processor);
			
			ActivateKeepAliveProcessors.RegisterListener(processor);
			DeactivateKeepAliveProcessors.RegisterListener(processor);
			
			CloseProcessors.RegisterListener(processor);
		}

		public void DeregisterFromAllProcessorListeners(IBifrostChannelProcessor processor)
		{
			ConnectToRemoteClientProcessors.DeregisterListener(processor);
			ReceivedConnectionFromRemoteClientProcessors.DeregisterListener(processor);
			
			ReceiveProcessors.DeregisterListener(processor);
			SendProcessors.DeregisterListener(processor);
			
			ActivateKeepAliveProcessors.DeregisterListener(processor);
			DeactivateKeepAliveProcessors.DeregisterListener(processor);
			
			CloseProcessors.DeregisterListener(processor);
		}
		
		
		
		public BifrostChannelListener ConnectToRemoteClientProcessors { get; } = new BifrostChannelListener();
		public BifrostChannelListener ReceivedConnectionFromRemoteClientProcessors { get; } = new BifrostChannelListener();
		
		public BifrostChannelListener ReceiveProcessors { get; } = new BifrostChannelListener();
		public BifrostChannelListener SendProcessors { get; } = new BifrostChannelListener();
		
		public BifrostChannelListener ActivateKeepAliveProcessors { get; } = new BifrostChannelListener();
		public BifrostChannelListener DeactivateKeepAliveProcessors { get; } = new BifrostChannelListener();
		
		public BifrostChannelListener CloseProcessors { get; } = new BifrostChannelListener();

		private readonly BifrostWorld _bifrostWorld;
		
		
		public static BifrostChannel GetTCPChannel(BifrostWorld bifrostWorld, BifrostClient bifrostClient, BifrostReceiver bifrostReceiver)
		{
			BifrostChannel channel = new BifrostChannel(bifrostWorld, ChannelType.Reliable);

			new BifrostChannelProcessorSendBuffer(channel);
			new BifrostChannelProcessorTcp(bifrostWorld, bifrostClient, channel, bifrostReceiver);

			return channel;
		}
		
		public static BifrostChannel GetUDPChannel(BifrostWorld bifrostWorld, BifrostClient bifrostClient, BifrostReceiver bifrostReceiver)
		{
			BifrostChannel channel = new BifrostChannel(bifrostWorld, ChannelType.Unreliable);
			
			new BifrostChannelProcessorSendBuffer(channel);
			new BifrostChannelProcessorUdp(bifrostWorld, bifrostClient, channel, bifrostReceiver);

			return channel;
		}


		private BifrostChannel(BifrostWorld bifrostWorld, ChannelType channelType)
		{
			_bifrostWorld = bifrostWorld ?? throw new ArgumentNullException();
			ChannelType = channelType;
		}

		public void SetRemoteServerPort(ushort remotePort)
		{
			if (remotePort <= 0) throw new ArgumentOutOfRangeException();
			RemoteServerPort = remotePort;
		}

		/// <summary>
		/// Marks the channel Connecting and then asks every connect processor to connect. A failing
		/// processor does not stop the loop, so later processors are still asked. The channel ends
		/// Connected only if none of them returned false, and with no processors registered the
		/// result is true.
		/// </summary>
		public bool ConnectToRemoteClient(IPAddress remoteIP, ushort remotePort, Socket socket = null)
		{
			RemoteIP = remoteIP ?? throw new ArgumentNullException();
			if (remotePort <= 0) throw new ArgumentOutOfRangeException();
			RemoteServerPort = remotePort;

			ConnectionState = BifrostClient.ConnectionStatus.Connecting;

			bool connectionSuccessful = true;
			
			ConnectToRemoteClientProcessors.Invoke(processors =>
			{
				foreach (IBifrostChannelProcessor processor in processors)
				{
					if (!processor.ConnectToRemoteClient(remoteIP, remotePort, socket))
					{
						connectionSuccessful = false;
					}
				}
			});

			ConnectionState = connectionSuccessful ? BifrostClient.ConnectionStatus.Connected : BifrostClient.ConnectionStatus.ConnectionFailed;
			return connectionSuccessful;
		}
		
		/// <summary>
		/// Unlike ConnectToRemoteClient, this has no Connecting step, and the port is read from the
		/// accepted socket's remote endpoint instead of being passed in. RemoteIP is already
		/// assigned by the time the socket checks below can throw.
		/// </summary>
		public bool ReceivedConnectionFromRemoteClient(IPAddress remoteIP, Socket socket)
		{
			RemoteIP = remoteIP ?? throw new ArgumentNullException();
			if (socket == null) throw new ArgumentNullException();
			if (!(socket.RemoteEndPoint is IPEndPoint remoteEndPoint)) throw new ArgumentNullException();
			RemoteServerPort = (ushort) remoteEndPoint.Port;
			
			bool connectionSuccessful = true;

			ReceivedConnectionFromRemoteClientProcessors.Invoke(processors =>
			{
				foreach (IBifrostChannelProcessor processor in processors)
				{
					if (!processor.ReceivedConnectionFromRemoteClient(remoteIP, socket))
					{
						connectionSuccessful = false;
					}
				}
			});

			ConnectionState = connectionSuccessful ? BifrostClient.ConnectionStatus.Connected : BifrostClient.ConnectionStatus.ConnectionFailed;
			return connectionSuccessful;
		}
		
		
		/// <summary>
		/// Stops at the first processor that returns true. data, index and length are captured
		/// parameters passed by ref, so a change made by one processor carries to the next. For
		/// example, a processor that moves index from 0 to 4 and length from 100 to 96 makes the
		/// next processor see 96 bytes starting at offset 4. Returns false when no processor claims
		/// the data, including when the group is empty.
		/// </summary>
		public bool Receive(byte[] data, int index, int length)
		{
			return ReceiveProcessors.Invoke(processors =>
			{
				foreach (IBifrostChannelProcessor processor in processors)
				{
					if (processor.Receive(ref data, ref index, ref length))
						return true;
				}
				return false;
			});
		}
		
		/// <summary>
		/// Uses the same first-claim-wins chain as Receive, with ref changes carried to later
		/// processors; false means no send processor took the data.
		/// </summary>
		public bool Send(byte[] data, int index, int length)
		{
			return SendProcessors.Invoke(processors =>
			{
				foreach (IBifrostChannelProcessor processor in processors)
				{
					if (processor.Send(ref data, ref index, ref length))
						return true;
				}
				return false;
			});
		}
		
		public void ActivateKeepAlive(int intervalInMilliseconds = KEEP_ALIVE_INTERVAL_MILLISECOND)
		{
			ActivateKeepAliveProcessors.Invoke(processors =>
			{
				foreach (IBifrostChannelProcessor processor in processors)
				{
					processor.ActivateKeepAlive(intervalInMilliseconds);
				}
			});
		}

		public void DeactivateKeepAlive()
		{
			DeactivateKeepAliveProcessors.Invoke(processors =>
			{
				foreach (IBifrostChannelProcessor processor in processors)
				{
					processor.DeactivateKeepAlive();
				}
			});
		}

		/// <summary>
		/// The state turns Disconnected before any processor closes, so state listeners hear of it
		/// first. Processors are copied out of the close group and closed only after Invoke
		/// returns. A processor that deregisters itself during its Close therefore does not alter
		/// the list being walked.
		/// </summary>
		public void Close()
		{
			ConnectionState = BifrostClient.ConnectionStatus.Disconnected;
			List<IBifrostChannelProcessor> processors = new List<IBifrostChannelProcessor>();
			CloseProcessors.Invoke(p => processors.AddRange(p));
			
			foreach (IBifrostChannelProcessor processor in processors)
			{
				processor.Close();
			}
		}

		public BifrostChannelProcessorOrder GetProcessorOrder()
		{
			return BifrostChannelProcessorOrder.Crypto;
		}
		
		/// <summary>
		/// Two distinct channels are equal only when both have a RemoteIP and they match on
		/// address, port and ChannelType, so a channel that has not connected equals only itself.
		/// </summary>
		public bool Equals(BifrostChannel other)
		{
			if (other == null)
				return false;
			if (ReferenceEquals(this, other))
				return true;
			if (RemoteIP == null || other.RemoteIP == null)
				return false;
			
			return Equals(RemoteIP, other.RemoteIP) && RemoteServerPort == other.RemoteServerPort && ChannelType == other.ChannelType;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != GetType()) return false;
			return Equals((BifrostChannel) obj);
		}

		/// <summary>
		/// Mixes the same three fields that Equals compares, with a null RemoteIP counting as 0.
		/// With a null RemoteIP and port 7777, the second step gives 7777 and the result is 3087469
		/// XOR the ChannelType value. The connect methods set RemoteIP and the port, so a channel's
		/// hash changes when it connects.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				int hashCode = (RemoteIP != null ? RemoteIP.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ RemoteServerPort.GetHashCode();
				hashCode = (hashCode * 397) ^ (int) ChannelType;
				return hashCode;
			}
		}

		public override string ToString()
		{
			if (ConnectionState != BifrostClient.ConnectionStatus.Uninitialized)
				return $"[BifrostChannel] ({_bifrostWorld}) {RemoteIP}:{RemoteServerPort} ({ChannelType}) [{ConnectionState}]";

			return $"[BifrostChannel] ({_bifrostWorld}) Uninitialized Channel ({ChannelType})";
		}
	}

}
