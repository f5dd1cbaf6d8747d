using System;
using System.Linq;
using System.Security.Cryptography;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.Crypto {
	/// <summary>
	/// Symmetric channel over one AES key in CBC mode with PKCS7 padding. Per-message methods carry
	/// a fresh IV in their output. Stream methods reuse the IV fixed at construction.
	/// </summary>
	public class CryptoChannelAES : ICryptoChannel, IDisposable {
		#region Variables

		private readonly AesCryptoServiceProvider _csp;
		private readonly ICryptoTransform _encryptor;
		private readonly ICryptoTransform _decryptor;
		private readonly byte[] _keyData;
		private readonly SmartLock _lock = new SmartLock();

		#endregion

		#region Constructors and Destructors

		/// <summary>
		/// Create a new channel with a new crypto service provider
		/// </summary>
		/// <param name="keySize">128, 192 or 256</param>
		/// <param name="blockSize">128</param>
		public CryptoChannelAES(int keySize = 256, int blockSize = 128) {
			_csp = new AesCryptoServiceProvider {
				KeySize = keySize,
				BlockSize = blockSize,
				Mode = CipherMode.CBC,
				Padding = PaddingMode.PKCS7
			};
			_csp.GenerateKey();
			_csp.GenerateIV();

			int keyByteLength = _csp.Key.Length;
			int vectorByteLength = _csp.IV.Length;
			// Lengths are stored in bits, and the byte-array constructor divides them by 8 to
			// recover byte counts.
			UInt16 keyBitLength = (UInt16)(keyByteLength * 8);
			UInt16 vectorBitLength = (UInt16)(vectorByteLength * 8);
			UInt16 blockLength = (UInt16)blockSize;

			// Key blob layout is three 16-bit bit lengths (key, IV, block) followed by the key and
			// IV bytes. For example, a 256-bit key and 128-bit IV give 6 + 32 + 16 = 54 bytes.
			_keyData = new byte[6 + keyByteLength + vectorByteLength];
			ByteConverter.WriteBytes(_keyData, 0, keyBitLength);
			ByteConverter.WriteBytes(_keyData, 2, vectorBitLength);
			ByteConverter.WriteBytes(_keyData, 4, blockLength);
			Array.Copy(_csp.Key, 0, _keyData, 6, keyByteLength);
			Array.Copy(_csp.IV, 0, _keyData, 6 + keyByteLength, vectorByteLength);

			// These transforms are created after the key and IV are generated, so the stream
			// methods always use this initial IV.
			_encryptor = _csp.CreateEncryptor();
			_decryptor = _csp.CreateDecryptor();
		}

		/// <summary>
		/// Create a channel with an existing key. 
		/// </summary>
		/// <param name="keyData">Format: key bit length, IV bit length and block size as 16-bit values, followed by the key and IV bytes</param>
		public CryptoChannelAES(byte[] keyData) {
			// The array is kept as passed and returned by GetKeyData without copying.
			_keyData = keyData;

			// Get key bits
			UInt16 keysize = ByteConverter.ReadUInt16(_keyData, 0);
			UInt16 vectorsize = ByteConverter.ReadUInt16(_keyData, 2);
			UInt16 blockSize = ByteConverter.ReadUInt16(_keyData, 4);

			int keyBytes = keysize / 8;
			int vectBytes = vectorsize / 8;
			byte[] key = new byte[keyBytes];
			Array.Copy(_keyData, 6, key, 0, keyBytes);
			byte[] vector = new byte[vectBytes];
			Array.Copy(_keyData, 6 + keyBytes, vector, 0, vectBytes);

			_csp = new AesCryptoServiceProvider {
				KeySize = keysize,
				BlockSize = blockSize,
				Mode = CipherMode.CBC,
				Padding = PaddingMode.PKCS7,
				Key = key,
				IV = vector
			};

			_encryptor = _csp.CreateEncryptor();
			_decryptor = _csp.CreateDecryptor();
		}

		public CryptoChannelAES(AesCryptoServiceProvider csp) {
			_csp = csp ?? throw new ArgumentNullException();
			_encryptor = _csp.CreateEncryptor();
			_decryptor = _csp.CreateDecryptor();
		}

		#endregion

		#region Methods

		/// <summary>
		/// Encrypts data using AES with a CBC cypher using a random IV.
		/// Output is [16 bytes IV][x bytes Data]
		/// </summary>
		public byte[] EncryptData(byte[] data, int index, int length) {
			// The lock is needed because the shared provider's IV is replaced and then restored
			// inside the call.
			return _lock.ExecuteWithLock(() => {
				// Just in case we need it again after encryption
				byte[] oldIV = _csp.IV;

				//Generate the IV
				_csp.GenerateIV();
				// The IV length follows the block size, 16 bytes for 128-bit blocks. The output is
				// that IV followed by the ciphertext.
				byte[] iv = _csp.IV;

				// Encrypt 
				byte[] encrypted = _csp.CreateEncryptor().TransformFinalBlock(data, index, length);

				// Combine the IV and the encrypted data
				byte[] encryptedWithIV = new byte[encrypted.Length + iv.Length];
				Array.Copy(iv, 0, encryptedWithIV, 0, iv.Length);
				Array.Copy(encrypted, 0, encryptedWithIV, iv.Length, encrypted.Length);

				// Return IV and encrypted data
				_csp.IV = oldIV;
				return encryptedWithIV;
			});
		}

		/// <summary>
		/// Decrypts data using AES with a CBC cypher. First 16 bytes are the IV, remaining is the encrypted data
		/// </summary>
		public byte[] DecryptData(byte[] data, int index, int length) {
			return _lock.ExecuteWithLock(() => {
				// Just in case we need it again after encryption
				byte[] oldIV = _csp.IV;

				//Get the IV from the input data
				byte[] iv = new byte[oldIV.Length];
				// The IV length comes from this provider's own IV, so both sides must use the same
				// block size. The slice must be at least that long.
				Array.Copy(data, index, iv, 0, iv.Length);

				//Switch the IVs
				_csp.IV = iv;

				// Decrypt
				byte[] decrypted = _csp.CreateDecryptor().TransformFinalBlock(data, index + iv.Length, length - iv.Length);

				// Restore the original IV
				_csp.IV = oldIV;
				return decrypted;
			});
		}

		/// <summary>
		/// Encrypts data using AES with a CBC cypher. Maintains the same IV for all messages.
		/// </summary>
		public byte[] EncryptDataStream(byte[] data, int index, int length) {
			return _lock.ExecuteWithLock(() => {
				// Every call starts from the construction-time IV, so identical plaintexts give
				// identical ciphertexts.
				return _encryptor.TransformFinalBlock(data, index, length);
			});
		}

		/// <summary>
		/// Decrypts data using AES with a CBC cypher. Requires the same IV as was used to encrypt the data.
		/// </summary>
		public byte[] DecryptDataStream(byte[] data, int index, int length) {
			return _lock.ExecuteWithLock(() => {
				return _decryptor.TransformFinalBlock(data, index, length);
			});
		}

		/// <summary>
		/// Get a full encryption key (IV + Key) as a byte array
		/// </summary>
		public byte[] GetKeyData() {
			return _keyData;
		}

		public byte[] GetPublicKeyData() {
			throw new NotImplementedException($"{this} AES uses a symmetric key.");
		}

		public byte[] GetPrivateKeyData() {
			throw new NotImplementedException($"{this} AES uses a symmetric key.");
		}

		/// <summary>
		/// Returns false, this algorithm uses symmetric keys
		/// </summary>
		public bool IsAsymmetrical() {
			return false;
		}

		public void Dispose() {
			_csp.Dispose();
			_encryptor.Dispose();
			_decryptor.Dispose();
		}

		public override string ToString() {
			return "[CryptoChannelAES]";
		}

		#endregion
	}
}
