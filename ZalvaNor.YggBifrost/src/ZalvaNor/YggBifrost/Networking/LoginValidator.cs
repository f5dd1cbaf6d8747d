/*
 * Sends login requests to the backend connection manager, either with an email and password or
 * with a stored token, and keeps the email of the last password login. Replies come back through
 * the callback, which receives a success flag and a version.
 */
using ZalvaNor.Bifrost;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using System;
using System.Threading;

namespace ZalvaNor.YggBifrost.Networking
{
	public class LoginValidator
	{
		public enum ValidatorState
		{
			WaitingForYgg,
			ConnectedToYgg
		}

		public ValidatorState CurrentState;

		private BackendConnectionManager _backendConnectionManager;
		private MasterClientConnector _heimdallConnector;
		private BifrostWorld _backendWorld;
		private SerializerManager _serializerManager;

		private string _loginMail = null;

		public bool IsConnectedToBackend { get; private set; }

		public RegistrableAction<ValidatorState> ValidatorStateChanges = new RegistrableAction<ValidatorState>();

		public LoginValidator(BackendConnectionManager backendConnectionManager)
		{
			_backendConnectionManager = backendConnectionManager;
			IsConnectedToBackend = true;
			CurrentState = ValidatorState.ConnectedToYgg;
		}

		public void LoginWithMailAndPwd(string eMail, string password, Action<bool, SerializableVersion> onReplyAction)
		{
			// Polls every 500 ms until the state is ConnectedToYgg, blocking the calling thread in
			// the meantime.
			while (CurrentState != ValidatorState.ConnectedToYgg)
			{
				Thread.Sleep(500);
			}

			// The email is recorded before the reply arrives, whether or not the login succeeds.
			_loginMail = eMail;
			_backendConnectionManager.SendEmailPasswordLogin(eMail, password, onReplyAction);
		}

		public void LoginWithToken(byte[] token, Action<bool, SerializableVersion> onReplyAction)
		{
			// A null token, for example from GetBackendToken when there is no license, is rejected
			// at once with INVALID_VERSION, and nothing is sent.
			if (token == null)
			{
				onReplyAction.Invoke(false, SerializableVersion.INVALID_VERSION);
				return;
			}

			_backendConnectionManager.SendTokenLogin(token, onReplyAction);
		}

		public string GetLoginMail()
		{
			return _loginMail;
		}
	}
}
