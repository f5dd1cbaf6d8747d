using ZalvaNor.Bifrost;
using ZalvaNor.Util;
using System;
using System.Net;
using System.Threading;

namespace ZalvaNor.YggBifrost.Networking
{
	public class MasterClientConnector
	{
		public enum MasterClientConnectionState
		{
			Connecting,
			Connected,
			TimeOutReached
		}

		public MasterClientConnectionState CurrentState;
		public RegistrableAction<MasterClientConnectionState> LauncherConnectionStateChange = new RegistrableAction<MasterClientConnectionState>();

		private Thread _reconnectThread;
		private string _host;
		private BifrostWorld _world;
		private ushort _port;
		private Action _backendConnectedAction;
		private volatile bool _runThread = true;
		private DateTime _timeUntilTimeout = DateTime.MaxValue;
		private int _reconnectWaitTime = 1000;
		private int _connectionReported;

		public MasterClientConnector(string host, ushort port, BifrostWorld world, Action callOnBackendConnection)
		{
			_host = host;
			_port = port;
			_world = world;
			_backendConnectedAction = callOnBackendConnection;
			_reconnectThread = new Thread(ConnectToMasterLauncher);
			_reconnectThread.Start();
		}

		public MasterClientConnector(string host, ushort port, BifrostWorld world, Action callOnBackendConnection, float timeout = 0.0f, int reconnectWaitTime = 1000)
		{
			_host = host;
			_port = port;
			_world = world;
			_backendConnectedAction = callOnBackendConnection;
			_reconnectWaitTime = reconnectWaitTime;
			_reconnectThread = new Thread(ConnectToMasterLauncher);
			_reconnectThread.Start();
			if (timeout > 0.0f) // 0 = no timeout
			{
				// The deadline is set after the thread has started, so the first attempt may still
				// see no timeout.
				_timeUntilTimeout = DateTime.Now.AddSeconds(timeout);
			}
		}

		public void Close()
		{
			Log.LogInfo($"Closing all {_world.Network.Clients.Count} clients");
			// Any retry already queued sees this flag and exits.
			_runThread = false;
			_world.Network.CloseAllConnections();
		}

		private void ConnectToMasterLauncher()
		{
			if (!_runThread)
			{
				Log.LogInfo("MasterClientConnector closed");
				return;
			}

			// Clears any earlier connection before each attempt, so a retry never leaves two
			// connections open.
			_world.Network.CloseAllConnections();
			if (DateTime.Now > _timeUntilTimeout)
			{
				LauncherConnectionStateChange.Invoke(MasterClientConnectionState.TimeOutReached);
				return;
			}

			Thread.Sleep(_reconnectWaitTime);
			Log.LogInfo("trying to connect to " + _host);
			//Try to resolve the host name as exception case for not finding the domain if no internet is available
			try
			{
				Dns.GetHostAddresses(_host);
			}
			catch (System.Net.Sockets.SocketException ex)
			{
				// 11001 is the Windows host-not-found socket error; other socket errors are
				// logged and retried as well.
				if (ex.ErrorCode == 11001) //Host not found
				{
					Log.LogInfo("Host " + _host + " not found!");
				}
				else
				{
					Log.LogInfo("Name lookup for " + _host + " failed: " + ex.Message);
				}
				//Try to connect again after a few seconds
				ThreadPool.QueueUserWorkItem((callback) => ConnectToMasterLauncher());
				return;
			}

			// it could still be possible, that the client didn't connect, since uNetwork.ConnectToServer may run asynchronous
			Log.LogInfo("[MasterClientConnector] Connecting to server " + _host);
			_connectionReported = 0;
			_world.Network.ConnectToServer(_host, _port, true, BifrostNetwork.DEFAULT_PORT_CLIENT, true);

			if (_world.Network.MasterClient == null || _world.Network.MasterClient.ConnectionState == BifrostClient.ConnectionStatus.ConnectionFailed)
			{
				OnConnectionFailed();
				return;
			}

			Log.LogInfo("[MasterClientConnector] Registering listeners for the connection to " + _host);
			// Single-use listeners, so each attempt fires at most one success and one failure
			// callback. They are registered before the state is read, so a change in between is not missed.
			_world.Network.MasterClient.ConnectionStateChangedEvents.Listener.RegisterSingleUseListener(BifrostClient.ConnectionStatus.Connected, OnConnectionSuccessful);
			_world.Network.MasterClient.ConnectionStateChangedEvents.Listener.RegisterSingleUseListener(BifrostClient.ConnectionStatus.AuthenticatedWithServer, OnConnectionSuccessful);
			_world.Network.MasterClient.ConnectionStateChangedEvents.Listener.RegisterSingleUseListener(BifrostClient.ConnectionStatus.ConnectionFailed, OnConnectionFailed);

			// A connection that has already succeeded is handled straight away, because no state
			// change event will follow.
			if (_world.Network.MasterClient.ConnectionState == BifrostClient.ConnectionStatus.Connected || _world.Network.MasterClient.ConnectionState == BifrostClient.ConnectionStatus.AuthenticatedWithServer)
			{
				OnConnectionSuccessful();
			}
		}

		private void OnConnectionSuccessful()
		{
			// The listener and the direct call above may both come; success is reported once per attempt.
			if (Interlocked.Exchange(ref _connectionReported, 1) != 0)
				return;
			Log.LogInfo("Connection to " + _host + " successfull!");
			CurrentState = MasterClientConnectionState.Connected;
			LauncherConnectionStateChange.Invoke(CurrentState);
			// Removes both single-use success listeners, so the later of Connected and
			// AuthenticatedWithServer does not report success twice.
			_world.Network.MasterClient.ConnectionStateChangedEvents.Listener.DeregisterSingleUseListener(BifrostClient.ConnectionStatus.AuthenticatedWithServer, OnConnectionSuccessful);
			_world.Network.MasterClient.ConnectionStateChangedEvents.Listener.DeregisterSingleUseListener(BifrostClient.ConnectionStatus.Connected, OnConnectionSuccessful);
			// Stops further retries once connected.
			_runThread = false;
			_backendConnectedAction?.Invoke();
		}

		private void OnConnectionFailed()
		{
			Log.LogInfo("Connection to " + _host + " failed!");
			_world.Network.MasterClient?.ConnectionStateChangedEvents.Listener.DeregisterListener(BifrostClient.ConnectionStatus.ConnectionFailed, OnConnectionFailed);
			// Retries with no limit until Close clears _runThread or the timeout is reached.
			ThreadPool.QueueUserWorkItem(callback => ConnectToMasterLauncher());
		}
	}
}
