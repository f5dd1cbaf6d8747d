/*
 * Runs a two-party handshake for each client. The initiator requests versions, the receiver
 * replies, and the initiator compares both the Bifrost and application versions. Each side then
 * walks the same ordered list of IShakeHands handshakers, the initiator through InitiateHandshake
 * and the receiver through ReceiveHandshake. Progress per client is kept in a HandshakeSettings
 * entry in a lock-guarded dictionary; the entry is created when the handshake starts and removed
 * when it ends, whether it succeeds or fails. A version or handshaker failure does not stop the
 * walk: it is carried in WasHandshakeSuccessful and reported when a side reaches the end of the
 * list.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Util;
using ZalvaNor.Serialization;

namespace ZalvaNor.Bifrost.Handshake
{
	public class BifrostHandshake
	{
		public delegate void HandshakeComplete(BifrostClient sender, bool wasHandshakeSuccessful);

		private readonly BifrostWorld _bifrostWorld;
		private readonly BifrostNetwork _bifrostNetwork;
		private readonly List<IShakeHands> _handshakers;
		
		private readonly BifrostRPC _rpcVersionCheckRequest;
		private readonly BifrostRPC<SerializableVersion, SerializableVersion> _rpcVersionCheckReply;

		private readonly BifrostRPC _rpcVersionCheckAccepted;
		private readonly BifrostRPC _rpcVersionCheckFailed;
		private readonly BifrostRPC _rpcVersionCheckComplete;
		
		private readonly BifrostRPC _rpcHandshakeCompleteRequest;
		private readonly BifrostRPC _rpcHandshakeAccepted;
		private readonly BifrostRPC _rpcHandshakeFailed;
		
		/// <summary>
		/// Holds one entry per client still mid-handshake, keyed through
		/// BifrostClient.BifrostClientComparer, so that comparer decides which clients count as the
		/// same.
		/// </summary>
		private readonly Dictionary<BifrostClient, HandshakeSettings> _handshakeSettings = new Dictionary<BifrostClient, HandshakeSettings>(BifrostClient.BifrostClientComparer);
		private readonly SmartLock _handshakeSettingsLock = new SmartLock();
		

		public BifrostHandshake(BifrostWorld bifrostWorld, BifrostNetwork bifrostNetwork, List<IShakeHands> handshakers)
		{
			_bifrostWorld = bifrostWorld ?? throw new ArgumentNullException();
			_bifrostNetwork = bifrostNetwork ?? throw new ArgumentNullException();
			_handshakers = handshakers ?? new List<IShakeHands>();
			
			_rpcVersionCheckRequest = new BifrostRPC(_bifrostNetwork, OnNetworkVersionCheckRequest);
			_rpcVersionCheckReply = new BifrostRPC<SerializableVersion, SerializableVersion>(_bifrostNetwork, OnNetworkVersionCheckReply);
			
			_rpcVersionCheckAccepted = new BifrostRPC(_bifrostNetwork, OnNetworkVersionCheckAccepted);
			_rpcVersionCheckFailed = new BifrostRPC(_bifrostNetwork, OnNetworkVersionCheckFailed);
			_rpcVersionCheckComplete = new BifrostRPC(_bifrostNetwork, OnNetworkVersionCheckComplete);
			
			_rpcHandshakeCompleteRequest = new BifrostRPC(_bifrostNetwork, OnNetworkHandshakeCompleteRequest);
			_rpcHandshakeAccepted = new BifrostRPC(_bifrostNetwork, OnNetworkHandshakeAccepted);
			_rpcHandshakeFailed = new BifrostRPC(_bifrostNetwork, OnNetworkHandshakeFailed);
		}


		/// <summary>
		/// Called on the initiating side. The entry is stored before the request goes out, so the
		/// reply can find it. An existing entry for the same client is overwritten, which restarts
		/// that client's progress at handshaker -1.
		/// </summary>
		public void InitiateHandshake(BifrostClient bifrostClient)
		{
			HandshakeSettings settings = new HandshakeSettings
			{
				CurrentHandshake = -1,
				WasHandshakeSuccessful = false,
				IsHandshakeComplete = false
			};

			_handshakeSettingsLock.ExecuteWithLock(() =>
			{
				if (_handshakeSettings.ContainsKey(bifrostClient))
				{
					Log.LogInfo($"{this} The old client {bifrostClient} was already connected, but didn't finish a successful handshake!");
				}

				_handshakeSettings[bifrostClient] = settings;
			});
			
			Log.LogInfo($"{this} Initiating handshake with {bifrostClient} ...");
			
			_rpcVersionCheckRequest.SendToClient(bifrostClient);
		}

		/// <summary>
		/// Creates or resets the receiver's entry in the same way but sends nothing; the caller
		/// sends the reply.
		/// </summary>
		public void ReceiveHandshake(BifrostClient bifrostClient)
		{
			HandshakeSettings settings = new HandshakeSettings
			{
				CurrentHandshake = -1,
				WasHandshakeSuccessful = false,
				IsHandshakeComplete = false
			};
			
			_handshakeSettingsLock.ExecuteWithLock(() =>
			{
				if (_handshakeSettings.ContainsKey(bifrostClient))
				{
					Log.LogInfo($"{this} The we were already connected to {bifrostClient}, but didn't finish the handshake before! We will continue anew.");
				}

				_handshakeSettings[bifrostClient] = settings;
			});
			
			Log.LogInfo($"{this} Receiving handshake from {bifrostClient} ...");
		}

		
		
		#region Bifrost Version check

		[RPC(BifrostMessage.VersionCheckRequest)]
		private void OnNetworkVersionCheckRequest(BifrostClient sender)
		{
			// The first message the receiving side gets, so its settings exist before any answer.
			ReceiveHandshake(sender);
			_rpcVersionCheckReply.SendToClient(sender, _bifrostWorld.BifrostVersion, _bifrostWorld.ApplicationVersion);
		}

		/// <summary>
		/// Runs on the initiator. Both versions must match; the outcome is stored in the entry, and
		/// the receiver is told either Accepted or Failed.
		/// </summary>
		[RPC(BifrostMessage.VersionCheckReply)]
		private void OnNetworkVersionCheckReply(BifrostClient sender, SerializableVersion bifrostVersion, SerializableVersion applicationVersion)
		{
			bool doApplicationVersionsMatch = _bifrostWorld.ApplicationVersion.Equals(applicationVersion);
			bool doBiFrostVersionsMatch = _bifrostWorld.BifrostVersion.Equals(bifrostVersion);
			bool doVersionsMatch = doApplicationVersionsMatch && doBiFrostVersionsMatch;

			HandshakeSettings settings = GetHandshakerSettingsOrAbort(sender);
			if (settings == null) return;

			settings.WasHandshakeSuccessful = doVersionsMatch;

			if (doVersionsMatch)
			{
				Log.LogInfo($"{this} The applicationVersion and the bifrostVersion check with {sender} was successful.");
				_rpcVersionCheckAccepted.SendToClient(sender);
			}
			else
			{
				if (!doApplicationVersionsMatch)
				{
					Log.LogInfo(
						$"{this} The applicationVersion check with {sender} was unsuccessful.\n\t" +
						$"Our applicationVersion: {_bifrostWorld.ApplicationVersion}\n\t" +
						$"{sender}'s applicationVersion: {applicationVersion}\n\t");
				}

				if (!doBiFrostVersionsMatch)
				{
					Log.LogInfo(
						$"{this} The bifrostVersion check with {sender} was unsuccessful.\n\t" +
						$"Our bifrostVersion: {_bifrostWorld.BifrostVersion}\n\t" +
						$"{sender}'s bifrostVersion: {bifrostVersion}\n\t");
				}

				_rpcVersionCheckFailed.SendToClient(sender);
			}
		}
		
		#endregion
		
		#region Bifrost Version Check

		/// <summary>
		/// Runs on the receiver. Whether the versions were accepted or failed, the receiver answers
		/// with VersionCheckComplete and starts its own handshaker walk, so both sides go through
		/// the list even after a version mismatch.
		/// </summary>
		[RPC(BifrostMessage.VersionAccepted)]
		private void OnNetworkVersionCheckAccepted(BifrostClient sender)
		{
			Log.LogInfo($"{this} The applicationVersion check with {sender} was successful.");

			HandshakeSettings settings = GetHandshakerSettingsOrAbort(sender);
			if (settings == null) return;
			
			settings.WasHandshakeSuccessful = true;
			_rpcVersionCheckComplete.SendToClient(sender);
			sender.VersionCheckAccepted();

			ReceiveNextHandshaker(sender, true);
		}
		
		[RPC(BifrostMessage.VersionFailed)]
		private void OnNetworkVersionCheckFailed(BifrostClient sender)
		{
			Log.LogInfo($"{this} The applicationVersion check with {sender} was unsuccessful. Our applicationVersion: {_bifrostWorld.ApplicationVersion}");
			
			HandshakeSettings settings = GetHandshakerSettingsOrAbort(sender);
			if (settings == null) return;

			settings.WasHandshakeSuccessful = false;
			_rpcVersionCheckComplete.SendToClient(sender);
			
			ReceiveNextHandshaker(sender, false);
		}

		/// <summary>
		/// Runs on the initiator and starts its handshaker walk using the flag stored by the
		/// version comparison.
		/// </summary>
		[RPC(BifrostMessage.VersionCheckComplete)]
		private void OnNetworkVersionCheckComplete(BifrostClient sender)
		{
			Log.LogInfo($"{this} The applicationVersion check with {sender} was completed.");

			HandshakeSettings settings = GetHandshakerSettingsOrAbort(sender);
			if (settings == null) return;
			
			InitiateNextHandshaker(sender, settings.WasHandshakeSuccessful);
		}
		#endregion
		#region Initiator Handshake Processing
		/// <summary>
		/// Serves as the continuation passed to each handshaker. A false result sets
		/// WasHandshakeSuccessful to false, and nothing later in the walk sets it back. With two
		/// handshakers the indices go 0, 1, then 2, which ends the walk; with none, the first call
		/// ends it. A successful end sends HandshakeCompleteRequest and waits for
		/// HandshakeAccepted, while a failed end reports the failure.
		/// </summary>
		private void InitiateNextHandshaker(BifrostClient sender, bool wasPreviousHandshakeSuccessful)
		{
			HandshakeSettings settings = GetHandshakerSettingsOrAbort(sender);
			if (settings == null) return;

			if (!wasPreviousHandshakeSuccessful)
			{
				settings.WasHandshakeSuccessful = false;
			}
			
			int nextHandshakerIndex = NextHandshakerIndex(settings);
			if (nextHandshakerIndex >= _handshakers.Count)
			{
				if (!settings.WasHandshakeSuccessful)
				{
					Log.LogInfo($"{this} All handshakes with {sender} are done on the initiator and they were unsuccessful!");
					SendHandshakeFailed(sender);
					return;
				}
				
				Log.LogInfo($"{this} All handshakes with {sender} are done on the initiator and they were successful!");
				_rpcHandshakeCompleteRequest.SendToClient(sender);
				return;
			}

			_handshakers[nextHandshakerIndex].InitiateHandshake(sender, InitiateNextHandshaker);
		}
		#endregion
		#region Receiver Handshake Processing
		/// <summary>
		/// Receiver counterpart of InitiateNextHandshaker. Completion needs two events, which can
		/// come in either order: this walk ending successfully, and the initiator's
		/// HandshakeCompleteRequest arriving. IsHandshakeComplete records that the first event has
		/// happened. Whichever event comes second removes the entry, sends HandshakeAccepted and
		/// reports success locally.
		/// </summary>
		private void ReceiveNextHandshaker(BifrostClient sender, bool wasPreviousHandshakeSuccessful)
		{
			HandshakeSettings settings = GetHandshakerSettingsOrAbort(sender);
			if (settings == null) return;

			if (!wasPreviousHandshakeSuccessful)
			{
				settings.WasHandshakeSuccessful = false;
			}
			
			int nextHandshakerIndex = NextHandshakerIndex(settings);
			if (nextHandshakerIndex >= _handshakers.Count)
			{
				if (!settings.WasHandshakeSuccessful)
				{
					Log.LogInfo($"{this} All handshakes with {sender} are done on the receiver and they were unsuccessful!");
					SendHandshakeFailed(sender);
					return;
				}
				
				// The request already arrived, so this is the second of the two events.
				if (settings.IsHandshakeComplete)
				{
					Log.LogInfo($"{this} The receiver accepts the handshake from {sender}!\nRemoving the handshake settings. Handshake is completed on receiver.");
					_handshakeSettingsLock.ExecuteWithLock(() => _handshakeSettings.Remove(sender));
					
					_rpcHandshakeAccepted.SendToClient(sender);
					sender.HandshakeCompleted(true);
					_bifrostNetwork.Receiver.HandshakeComplete(sender);
				}
				else
				{
					// The request has not arrived yet; OnNetworkHandshakeCompleteRequest finishes
					// the handshake when it does.
					settings.IsHandshakeComplete = true;
					Log.LogInfo($"{this} All handshakes with {sender} are done on the receiver and they were successful!");
					/* Wait for the handshake complete message */
				}
				
				return;
			}

			_handshakers[nextHandshakerIndex].ReceiveHandshake(sender, ReceiveNextHandshaker);
		}
		
		[RPC(BifrostMessage.HandshakeCompleteRequest)]
		private void OnNetworkHandshakeCompleteRequest(BifrostClient sender)
		{
			HandshakeSettings settings = GetHandshakerSettingsOrAbort(sender);
			if (settings == null) return;

			// The request came first; the end of ReceiveNextHandshaker will complete the
			// handshake.
			if (!settings.IsHandshakeComplete)
			{
				settings.IsHandshakeComplete = true;
				Log.LogInfo($"{this} The receiver already received the complete request but has not finished its own handshake procedure yet!");
				return;
			}

			if (!settings.WasHandshakeSuccessful)
			{
				Log.LogError($"{this} For some reason the initiator {sender} thinks we finished the handshake successfully, but on our side it failed!");
				SendHandshakeFailed(sender);
				return;
			}
			
			Log.LogInfo($"{this} The receiver accepts the handshake from {sender}!\nRemoving the handshake settings. Handshake is completed on receiver.");
			_handshakeSettingsLock.ExecuteWithLock(() => _handshakeSettings.Remove(sender));
			
			_rpcHandshakeAccepted.SendToClient(sender);
			sender.HandshakeCompleted(true);
			_bifrostNetwork.Receiver.HandshakeComplete(sender);
		}
		#endregion
		#region Shared Functions

		[RPC(BifrostMessage.HandshakeAccepted)]
		private void OnNetworkHandshakeAccepted(BifrostClient sender)
		{
			HandshakeSettings settings = GetHandshakerSettingsOrAbort(sender);
			if (settings == null) return;

			// Only the success flag is checked here, not whether this side's walk has reached its
			// end.
			if (!settings.WasHandshakeSuccessful)
			{
				Log.LogError($"{this} For some reason the receiver ({sender}) already sent us a handshake accepted message before we were ready!");
				SendHandshakeFailed(sender);
				return;
			}
			
			Log.LogInfo($"{this} The initiator accepts the handshake from {sender}!\nRemoving the handshake settings. Handshake completed on initiator.");
			_handshakeSettingsLock.ExecuteWithLock(() => _handshakeSettings.Remove(sender));
			
			sender.HandshakeCompleted(true);
			_bifrostNetwork.Receiver.HandshakeComplete(sender);
		}
	
		/// <summary>
		/// Uses the plain lookup rather than GetHandshakerSettingsOrAbort, so a failure notice for
		/// a client with no entry is not answered with a failure message of its own.
		/// </summary>
		[RPC(BifrostMessage.HandshakeFailed)]
		private void OnNetworkHandshakeFailed(BifrostClient sender)
		{
			Log.LogWarning($"{this} The other client {sender} let us know that the handshake failed!\nRemoving the handshake settings & lettings the last handshaker know about it.");
			HandshakeSettings settings = GetHandshakerSettings(sender);
			if (settings != null)
			{
				int currentHandshake = settings.CurrentHandshake;
				// CurrentHandshake is -1 before the walk and at least the handshaker count after
				// it ends, so only a failure during a handshaker's turn notifies that handshaker.
				if (currentHandshake >= 0 && currentHandshake < _handshakers.Count)
				{
					_handshakers[currentHandshake].HandshakeFailed(sender);
				}
			}

			_handshakeSettingsLock.ExecuteWithLock(() => _handshakeSettings.Remove(sender));
			sender.HandshakeCompleted(false);
		}
		
		
		/// <summary>
		/// Also uses the plain lookup, which keeps GetHandshakerSettingsOrAbort from calling back
		/// into this method when the entry is missing. The entry is removed and the failure message
		/// sent before the 100 ms pause, and the client is reported as failed only after that
		/// pause.
		/// </summary>
		private void SendHandshakeFailed(BifrostClient sender)
		{
			Log.LogWarning($"{this} The handshake with {sender} failed!\nRemoving the handshake settings & lettings the last handshaker know about it.");
			HandshakeSettings settings = GetHandshakerSettings(sender);
			if (settings != null)
			{
				int currentHandshake = settings.CurrentHandshake;
				if (currentHandshake >= 0 && currentHandshake < _handshakers.Count)
				{
					_handshakers[currentHandshake].HandshakeFailed(sender);
				}
			}
			_handshakeSettingsLock.ExecuteWithLock(() => _handshakeSettings.Remove(sender));
			
			_rpcHandshakeFailed.SendToClient(sender);
			System.Threading.Thread.Sleep(100);
			sender.HandshakeCompleted(false);
		}
		

		/// <summary>
		/// Increments the index under the dictionary lock and returns the new value; starting from
		/// -1, the first call yields 0.
		/// </summary>
		private int NextHandshakerIndex(HandshakeSettings settings)
		{
			return _handshakeSettingsLock.ExecuteWithLock(() =>
			{
				settings.CurrentHandshake++;
				return settings.CurrentHandshake;
			});
		}

		/// <summary>
		/// Any handler that finds no entry for the sender treats the message as out of order and
		/// fails the handshake.
		/// </summary>
		private HandshakeSettings GetHandshakerSettingsOrAbort(BifrostClient sender)
		{
			HandshakeSettings settings = GetHandshakerSettings(sender);
			if (settings == null)
				SendHandshakeFailed(sender);

			return settings;
		}
		private HandshakeSettings GetHandshakerSettings(BifrostClient sender)
		{
			return _handshakeSettingsLock.ExecuteWithLock(() =>
			{
				if (!_handshakeSettings.TryGetValue(sender, out HandshakeSettings settings))
				{
					Log.LogError($"{this} somehow {sender} managed to send us a message before initiating anything!");
					return null;
				}

				return settings;
			});
		}
		#endregion

		
		private class HandshakeSettings
		{
			public int CurrentHandshake;
			public bool WasHandshakeSuccessful;
			public bool IsHandshakeComplete;
		}

		public override string ToString()
		{
			return $"[BifrostHandshake] {_bifrostWorld}";
		}
	}
}
