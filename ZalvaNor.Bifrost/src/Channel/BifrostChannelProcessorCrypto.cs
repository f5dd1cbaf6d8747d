/*
 * Encrypts outgoing bytes and decrypts incoming bytes with a symmetric ICryptoChannel, as one link
 * in a BifrostChannel's send and receive processor chains. The constructor registers it with the
 * send, receive and close chains, and Close removes it from all three. Connection and keep-alive
 * calls are not handled here and throw NotSupportedException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ZalvaNor.Crypto;
using ZalvaNor.Util;

namespace ZalvaNor.Bifrost.Channel
{
	public class BifrostChannelProcessorCrypto : IBifrostChannelProcessor
	{
        private readonly BifrostChannel _bifrostChannel;
        private readonly ICryptoChannel _symmetricalCryptoChannel;

        public BifrostChannelProcessorCrypto(BifrostChannel bifrostChannel, ICryptoChannel symmetricalCryptoChannel)
		{
            _bifrostChannel = bifrostChannel ?? throw new ArgumentNullException();
            _symmetricalCryptoChannel = symmetricalCryptoChannel ?? throw new ArgumentNullException();

            // A crypto channel that reports itself asymmetrical is rejected with
            // ArgumentException.
            if (_symmetricalCryptoChannel.IsAsymmetrical()) throw new ArgumentException();

            _bifrostChannel.SendProcessors.RegisterListener(this);
            _bifrostChannel.ReceiveProcessors.RegisterListener(this);
            _bifrostChannel.CloseProcessors.RegisterListener(this);
        }
		
		public bool Send(ref byte[] data, ref int index, ref int length)
        {
            // Replaces the caller's buffer with the encrypted array and resets index to 0 and
            // length to that array's full size, so later processors see only the ciphertext.
            // Returning false lets the message continue along the chain.
            data = _symmetricalCryptoChannel.EncryptDataStream(data, index, length);
            index = 0;
            length = data.Length;
			return false;
        }

		public bool Receive(ref byte[] data, ref int index, ref int length)
        {
            // Does the same reset as Send, here for the decrypted array, which then passes on to
            // the next receive processor.
            data = _symmetricalCryptoChannel.DecryptDataStream(data, index, length);
            index = 0;
            length = data.Length;
			return false;
        }

		public void Close()
		{
            _bifrostChannel.SendProcessors.DeregisterListener(this);
            _bifrostChannel.ReceiveProcessors.DeregisterListener(this);
            _bifrostChannel.CloseProcessors.DeregisterListener(this);
		}

		public BifrostChannelProcessorOrder GetProcessorOrder()
		{
			return BifrostChannelProcessorOrder.Crypto;
		}

		public override string ToString()
		{
			return "[BifrostChannelProcessorCrypto]";
		}

		public bool ConnectToRemoteClient(IPAddress remoteIP, ushort remotePort, Socket socket) {throw new NotSupportedException();}
		public bool ReceivedConnectionFromRemoteClient(IPAddress remoteIP, Socket socket) {throw new NotSupportedException();}
		public void ActivateKeepAlive(int intervalInMilliseconds) {throw new NotSupportedException();}
		public void DeactivateKeepAlive() {throw new NotSupportedException();}
	}
}
