/*
 * Builds an encrypted tunnel on top of the base handshake. The receiving side makes a fresh AES256
 * key, sends it encrypted with an asymmetric channel together with a random challenge value, and
 * switches the client to that key. The initiating side decrypts the key, switches to it, and
 * answers with the receiver's value plus its own. The receiver checks its value and echoes back
 * the initiator's. Each side completes the handshake according to whether the echoed value matches
 * what it stored. Challenge values live per client in a locked dictionary and are dropped once the
 * handshake completes or fails.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using ZalvaNor.Crypto;
using ZalvaNor.Util;

namespace ZalvaNor.Bifrost.Handshake {
    public class BifrostCryptoHandshake : BifrostBaseHandshaker {
        private readonly ICryptoChannel _asymmetricalCryptoChannel;
        private BifrostRPC<byte[], int> _rpcCryptoTunnelRequest;
        private BifrostRPC<int, int> _rpcCryptoTunnelChallengeEncryption;
        private BifrostRPC<int> _rpcCryptoTunnelChallengeAccept;
        private readonly Dictionary<BifrostClient, int> _verificationValues = new Dictionary<BifrostClient, int>(BifrostClient.BifrostClientComparer);
        private readonly SmartLock _verificationValuesLock = new SmartLock();
        private readonly RandomNumberGenerator _randomNumberGenerator = RandomNumberGenerator.Create();


        public BifrostCryptoHandshake(ICryptoChannel asymmetricalCryptoChannel) {
            // Assigning inside the test rejects a null channel before anything else uses it.
            if ((_asymmetricalCryptoChannel = asymmetricalCryptoChannel) == null) {
                throw new ArgumentNullException();
            }

            if (!_asymmetricalCryptoChannel.IsAsymmetrical()) {
                throw new ArgumentException();
            }

            // The private ReceiveHandshake overload runs each time the base ReceiveHandshake fires
            // ReceiveHandshakeAction, which happens after the completion callback is stored.
            ReceiveHandshakeAction.Listener.RegisterMasterListener(ReceiveHandshake);
            HandshakeCompletedAction.Listener.RegisterMasterListener(HandshakeCleanup);
            HandshakeFailedAction.Listener.RegisterMasterListener(HandshakeCleanup);
        }

        /// <summary>
        /// The RPC fields stay null until this runs, so it has to be called before any handshake
        /// begins.
        /// </summary>
        public override void InitializeBifrostNetwork(BifrostNetwork bifrostNetwork) {
            base.InitializeBifrostNetwork(bifrostNetwork);
            _rpcCryptoTunnelRequest = new BifrostRPC<byte[], int>(bifrostNetwork, OnNetworkCryptoTunnelRequest);
            _rpcCryptoTunnelChallengeEncryption = new BifrostRPC<int, int>(bifrostNetwork, OnNetworkCryptoTunnelChallengeEncryption);
            _rpcCryptoTunnelChallengeAccept = new BifrostRPC<int>(bifrostNetwork, OnNetworkCryptoTunnelChallengeAccept);
        }

        private int NextVerificationValue() {
            var bytes = new byte[4];
            // Locked because the RPC handlers on both sides draw from this one generator.
            lock (_randomNumberGenerator) {
                _randomNumberGenerator.GetBytes(bytes);
            }
            // Masking clears the sign bit, giving 0 to int.MaxValue; for example, bytes reading as
            // -5 (0xFFFFFFFB) become 0x7FFFFFFB, which is 2147483643.
            return BitConverter.ToInt32(bytes, 0) & int.MaxValue;
        }

        //Receiver
        private void ReceiveHandshake(BifrostClient bifrostClient) {
            var cryptoChannel = CryptoUtil.GetCryptoChannelAndGenerateNewKey(EncryptionAlgorithmType.AES256);

            var symmetricalCryptoChannelData = cryptoChannel.GetKeyData();
            var encryptedSymmetricalCryptoChannelData = _asymmetricalCryptoChannel.EncryptData(symmetricalCryptoChannelData, 0, symmetricalCryptoChannelData.Length);

            var verificationValueFromReceiver = NextVerificationValue();
            _verificationValuesLock.ExecuteWithLock(() => {
                // Stored before sending, so the challenge reply finds the value however quickly it
                // arrives; a leftover value for the client is overwritten.
                return _verificationValues[bifrostClient] = verificationValueFromReceiver;
            });

            // The key is sent only in its asymmetrically encrypted form, and the challenge value
            // travels next to it.
            _rpcCryptoTunnelRequest.SendToClient(bifrostClient, encryptedSymmetricalCryptoChannelData, verificationValueFromReceiver);
            //both set - so now both have the same crypto key - however! it's not a secure channel till the Receiver verifies the initiator
            bifrostClient.InitiateEncryption(cryptoChannel);
        }

        //Initiator
        [RPC(BifrostMessage.CryptoTunnelRequest)]
        private void OnNetworkCryptoTunnelRequest(BifrostClient sender, byte[] encryptedKeyData, int verificationValueFromReceiver) {
            var decryptedData = _asymmetricalCryptoChannel.DecryptData(encryptedKeyData, 0, encryptedKeyData.Length);
            var cryptoChannel = CryptoUtil.GetCryptoChannelWithExistingKey(EncryptionAlgorithmType.AES256, decryptedData);

            sender.InitiateEncryption(cryptoChannel);

            var verificationValueFromInitiator = NextVerificationValue();
            _verificationValuesLock.ExecuteWithLock(() => {
                return _verificationValues[sender] = verificationValueFromInitiator;
            });

            _rpcCryptoTunnelChallengeEncryption.SendToClient(sender, verificationValueFromReceiver, verificationValueFromInitiator);
        }

        //Receiver
        [RPC(BifrostMessage.CryptoTunnelChallengeEncryption)]
        private void OnNetworkCryptoTunnelChallengeEncryption(BifrostClient sender, int verificationValueFromReceiver, int verificationValueFromInitiator) {
            // The zero start value is never compared on its own, since a missing entry fails the
            // handshake first.
            var existingVerificationValue = 0;
            if (!_verificationValuesLock.ExecuteWithLock(() => {
                return _verificationValues.TryGetValue(sender, out existingVerificationValue);
            })) {
                CompleteHandshake(sender, false);
                return;
            }

            // The initiator must send back exactly the value this side generated in
            // ReceiveHandshake; any other value fails.
            if (existingVerificationValue != verificationValueFromReceiver) {
                CompleteHandshake(sender, false);
                return;
            }

            // The accept carries the initiator's value back so the initiator can run its own check
            // and complete.
            _rpcCryptoTunnelChallengeAccept.SendToClient(sender, verificationValueFromInitiator);
            CompleteHandshake(sender, true);
        }

        //Initiator
        [RPC(BifrostMessage.CryptoTunnelChallengeAccept)]
        private void OnNetworkCryptoTunnelChallengeAccept(BifrostClient sender, int verificationValueFromInitiator) {
            var existingVerificationValue = 0;
            if (!_verificationValuesLock.ExecuteWithLock(() => {
                return _verificationValues.TryGetValue(sender, out existingVerificationValue);
            })) {
                CompleteHandshake(sender, false);
                return;
            }

            // Matches only if the receiver echoed the value this side sent with its challenge.
            if (existingVerificationValue != verificationValueFromInitiator) {
                CompleteHandshake(sender, false);
                return;
            }

            CompleteHandshake(sender, true);
        }

        //Both
        private void HandshakeCleanup(BifrostClient sender) {
            // Registered for both completion and failure, so a value cannot match a later
            // handshake with the same client.
            _verificationValuesLock.ExecuteWithLock(() => {
                return _verificationValues.Remove(sender);
            });
        }

        public override string ToString() {
            return "[BifrostCryptoHandshake]";
        }

    }
}
