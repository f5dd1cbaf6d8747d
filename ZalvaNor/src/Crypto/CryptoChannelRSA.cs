using System;
using System.Linq;
using System.Security.Cryptography;
using ZalvaNor.Serialization;

namespace ZalvaNor.Crypto {
    /// <summary>
    /// Asymmetric channel that encrypts with OAEP padding, the true flag below. It has no symmetric
    /// key blob.
    /// </summary>
    public class CryptoChannelRSA : ICryptoChannel, IDisposable {
        #region Variables

        private readonly RSACryptoServiceProvider _csp;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Create a new channel with a new crypto service provider
        /// </summary>
        public CryptoChannelRSA(int keySize = 2048) {
            _csp = new RSACryptoServiceProvider(keySize);
        }

        /// <summary>
        /// Create a channel with an existing key
        /// </summary>
        public CryptoChannelRSA(byte[] privateOrPublicKeyData) {
            // The imported blob decides what the channel can do: a public-only blob allows
            // encryption but not decryption.
            _csp = new RSACryptoServiceProvider();
            _csp.ImportCspBlob(privateOrPublicKeyData);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Encrypts data using the RSA algorithm using a public key blob exported from this channel instance or created using the CryptoUtil class static methods.
        /// </summary>
        public byte[] EncryptData(byte[] data, int index, int length) {
            // Encrypt takes a whole array, so the slice is copied out unless it already spans the
            // entire array.
            if (index != 0 || length != data.Length) {
                byte[] subdata = new byte[length];
                Array.Copy(data, index, subdata, 0, length);
                data = subdata;
            }

            // OAEP limits input size by key size. For example, a 2048-bit key with SHA-1 OAEP
            // accepts at most 256 - 42 = 214 bytes.
            return _csp.Encrypt(data, true);
        }

        /// <summary>
        /// Decrypts data using the RSA algorithm using a private key blob exported from this channel instance or created using the CryptoUtil class static methods.
        /// </summary>
        public byte[] DecryptData(byte[] data, int index, int length) {
            if (index != 0 || length != data.Length) {
                byte[] subdata = new byte[length];
                Array.Copy(data, index, subdata, 0, length);
                data = subdata;
            }

            return _csp.Decrypt(data, true);
        }

        /// <summary>
        /// Encrypts data using the RSA algorithm. Unlike AES - there is no difference between data stream and discrete data encryption using RSA.
        /// </summary>
        public byte[] EncryptDataStream(byte[] data, int index, int length) {
            // RSA has no IV, so the stream and per-message forms are identical.
            return EncryptData(data, index, length);
        }

        /// <summary>
        /// Decrypts data using the RSA algorithm. Unlike AES - there is no difference between data stream and discrete data decryption using RSA.
        /// </summary>
        public byte[] DecryptDataStream(byte[] data, int index, int length) {
            return DecryptData(data, index, length);
        }

        public byte[] GetKeyData() {
            throw new NotImplementedException($"{this} RSA uses public and private keys.");
        }

        public byte[] GetPublicKeyData() {
            // Passing false exports only the public part, while passing true also includes the
            // private key.
            return _csp.ExportCspBlob(false);
        }

        public byte[] GetPrivateKeyData() {
            return _csp.ExportCspBlob(true);
        }

        /// <summary>
        /// Returns true, this algorithm uses asymmetric keys
        /// </summary>
        public bool IsAsymmetrical() {
            return true;
        }

        public void Dispose() {
            _csp?.Dispose();
        }

        public override string ToString() {
            return "[CryptoChannelRSA]";
        }

        #endregion
    }
}
