/*
 * Pairs each client's handshake-completion callback with that client's handshake result, whichever
 * arrives first, and raises a public action at each stage for listeners to hook into.
 * InitiateHandshake and ReceiveHandshake store the callback and then fire their action.
 * CompleteHandshake either hands the result to a stored callback or parks the result until a
 * callback is stored. Two dictionaries under one non-recursive write lock hold this pending state,
 * and stored callbacks run only after the lock is released. HandshakeFailed drops both pending
 * entries without calling the callback.
 */
using System.Collections.Generic;
using System.Threading;
using ZalvaNor.Util;

namespace ZalvaNor.Bifrost.Handshake {
    //A class for the handshake events that logs! Useful for debugging.
    public class BifrostBaseHandshaker : IShakeHands {
        /// <summary>
        /// StartHandshakeAction fires only when a callback was stored, not when a parked answer was
        /// delivered at once.
        /// </summary>
        public RegistrableAction<BifrostClient> StartHandshakeAction { get; } = new RegistrableAction<BifrostClient>();
        public RegistrableAction<BifrostClient> InitiateHandshakeAction { get; } = new RegistrableAction<BifrostClient>();
        public RegistrableAction<BifrostClient> ReceiveHandshakeAction { get; } = new RegistrableAction<BifrostClient>();
        public RegistrableAction<BifrostClient> HandshakeFailedAction { get; } = new RegistrableAction<BifrostClient>();
        public RegistrableAction<BifrostClient> HandshakeCompletedAction { get; } = new RegistrableAction<BifrostClient>();

        /// <summary>
        /// Pending callbacks, keyed with BifrostClientComparer; an entry lives from
        /// PrepareHandshake until CompleteHandshake or HandshakeFailed takes it out.
        /// </summary>
        private readonly Dictionary<BifrostClient, BifrostHandshake.HandshakeComplete> _handshakeCompleteCallbackByBifrostClient = new Dictionary<BifrostClient, BifrostHandshake.HandshakeComplete>(BifrostClient.BifrostClientComparer);
        /// <summary>
        /// Results that arrived before any callback was stored, waiting for PrepareHandshake to
        /// consume them.
        /// </summary>
        private readonly Dictionary<BifrostClient, bool> _handshakeAnswerByBifrostClient = new Dictionary<BifrostClient, bool>();
        private readonly SmartReadWriteLock _dictionaryLock = new SmartReadWriteLock(LockRecursionPolicy.NoRecursion);

        //override this and use it setup callbacks. Remember to base this.
        public virtual void InitializeBifrostNetwork(BifrostNetwork bifrostNetwork) { }

        //logs - just because;
        public void InitiateHandshake(BifrostClient bifrostClient, BifrostHandshake.HandshakeComplete handshakeCompletedCallback) {
            Log.LogInfo($"{this} InitiateHandshake received for {bifrostClient}");
            // The callback is stored before InitiateHandshakeAction fires, so a listener that
            // completes the handshake synchronously already finds it.
            PrepareHandshake(bifrostClient, handshakeCompletedCallback);
            InitiateHandshakeAction.Invoke(bifrostClient);
        }

        //logs - so I can know when this is initiated;
        public void ReceiveHandshake(BifrostClient bifrostClient, BifrostHandshake.HandshakeComplete handshakeCompletedCallback) {
            Log.LogInfo($"{this} ReceiveHandshake received for {bifrostClient}");
            PrepareHandshake(bifrostClient, handshakeCompletedCallback);
            ReceiveHandshakeAction.Invoke(bifrostClient);
        }

        /// <summary>
        /// Example: CompleteHandshake(c, true) runs first and parks true; a later
        /// ReceiveHandshake(c, cb) lands here, takes and removes true, calls cb(c, true) and never
        /// raises StartHandshakeAction.
        /// </summary>
        private void PrepareHandshake(BifrostClient bifrostClient, BifrostHandshake.HandshakeComplete handshakeCompletedCallback) {
            bool wasSuccessful = false;
            //means CompleteHandshake was called very very fast, or the Handshaker completed before we could setup the callback; the stored answer is handled here.
            if (_dictionaryLock.ExecuteWithWriteLock(() => {
                if (_handshakeAnswerByBifrostClient.ContainsKey(bifrostClient)) {
                    wasSuccessful = _handshakeAnswerByBifrostClient[bifrostClient];
                    _handshakeAnswerByBifrostClient.Remove(bifrostClient);
                    return true;
                } else {
                    if (_handshakeCompleteCallbackByBifrostClient.ContainsKey(bifrostClient)) {
                        // A second prepare for the same client replaces the earlier callback, so
                        // only the newest one is called.
                        _handshakeCompleteCallbackByBifrostClient[bifrostClient] = handshakeCompletedCallback;
                    } else {
                        _handshakeCompleteCallbackByBifrostClient.Add(bifrostClient, handshakeCompletedCallback);
                    }
                    return false;
                }
            })) {
                // Called outside the lock, so the callback may call back into this class without
                // re-entering the non-recursive lock.
                handshakeCompletedCallback(bifrostClient, wasSuccessful);
            } else {
                StartHandshakeAction.BeginInvoke(bifrostClient);
            }
        }

        public void HandshakeFailed(BifrostClient bifrostClient) {
            Log.LogWarning($"{this} Handshake failed for {bifrostClient}!");
            // Both entries go, so a later handshake with the same client starts with no stale
            // callback or answer; the removed callback is not called.
            _dictionaryLock.ExecuteWithWriteLock(() => {
                _handshakeCompleteCallbackByBifrostClient.Remove(bifrostClient);
                _handshakeAnswerByBifrostClient.Remove(bifrostClient);
            });
            HandshakeFailedAction.Invoke(bifrostClient);
        }

        //this method can be called at any time, also before the callback was set up.
        public void CompleteHandshake(BifrostClient bifrostClient, bool wasSuccessful) {
            if (wasSuccessful) {
                Log.LogInfo($"{this} Handshake successfully completed for {bifrostClient}.");
            } else {
                Log.LogWarning($"{this} Handshake for {bifrostClient} was unsuccessfully completed!");
            }

            // The lambda returns the callback to run, or null after parking the answer; the
            // null-conditional call then runs it outside the lock.
            _dictionaryLock.ExecuteWithWriteLock(() => {
                if (_handshakeCompleteCallbackByBifrostClient.ContainsKey(bifrostClient)) {
                    BifrostHandshake.HandshakeComplete handshakeCompleteCallback = _handshakeCompleteCallbackByBifrostClient[bifrostClient];
                    // Any parked answer is discarded, since the fresh result is the one delivered.
                    if (_handshakeAnswerByBifrostClient.ContainsKey(bifrostClient)) {
                        _handshakeAnswerByBifrostClient.Remove(bifrostClient);
                    }
                    _handshakeCompleteCallbackByBifrostClient.Remove(bifrostClient);
                    return handshakeCompleteCallback;
                } else {
                    _handshakeAnswerByBifrostClient.Add(bifrostClient, wasSuccessful);
                }
                return null;
            })?.Invoke(bifrostClient, wasSuccessful);

            // Raised whether the result went to a callback or was only parked.
            HandshakeCompletedAction.Invoke(bifrostClient);
        }

        public override string ToString() {
            return "[BifrostBaseHandshaker]";
        }
    }
}
