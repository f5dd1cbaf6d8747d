using System;
using System.Security.Cryptography;

namespace ZalvaNor.Crypto {
    /// <summary>
    /// Shared contract for symmetric and asymmetric channels. Callers check IsAsymmetrical before
    /// choosing a key getter, because the implementations shown throw NotImplementedException from
    /// the getters that do not apply. The 16-byte IV prefix described for EncryptData holds for the
    /// AES channel with 128-bit blocks. The RSA channel adds no prefix, and its stream and
    /// per-message methods behave the same. Stream methods need both ends built from the same key
    /// data so their IVs match.
    /// </summary>
    public interface ICryptoChannel : IDisposable {

        /// <summary>
        /// Encrypt data using Cypher-Block Chaining (CBC) + IV(s) per message.
        /// 
        /// Each message has one IV, which is stored in the first 16 bytes of the data.
        /// The remaining bytes contain the encrypted information.
        /// 
        /// If you do not need the data stream IV functionality, consider using EncryptDataStream.
        /// </summary>
        byte[] EncryptData(byte[] data, int index, int length);

        /// <summary>
        /// Decrypt information using Cypher-Block Chaining (CBC) + IV(s) per message.
        /// 
        /// Each message has one IV, which is stored in the first 16 bytes of the data.
        /// The remaining bytes contain the encrypted information.
        /// 
        /// If you do not need the data stream IV functionality, consider using DecryptDataStream.
        /// </summary>
        byte[] DecryptData(byte[] data, int index, int length);


        /// <summary>
        /// Encrypt data using Cypher-Block Chaining (CBC) + IV per message stream.
        /// 
        /// Each stream has one IV, which is internal to the stream and must be consistent between the encrypt and decrypt ICryptoChannel instances.
        /// 
        /// If you need the varied IVs per message, consider using EncryptData.
        /// </summary>
        byte[] EncryptDataStream(byte[] data, int index, int length);

        /// <summary>
        /// Decrypt data using Cypher-Block Chaining (CBC) + IV per message stream.
        /// 
        /// Each stream has one IV, which is internal to the stream and must be consistent between the encrypt and decrypt ICryptoChannel instances.
        /// 
        /// If you need the varied IVs per message, consider using DecryptData.
        /// </summary>
        byte[] DecryptDataStream(byte[] data, int index, int length);

        /// <summary>
        /// For symmetrical keys - returns the key used to encrypt and decrypt messages. This includes both the Key and IV used internally for AES.
        /// </summary>
        byte[] GetKeyData();

        /// <summary>
        /// For asymmetrical keys - returns the public key used to encrypt data.
        /// </summary>
        byte[] GetPublicKeyData();

        /// <summary>
        /// For asymmetrical keys - returns the private key used to decrypt data.
        /// </summary>
        byte[] GetPrivateKeyData();

        /// <summary>
        /// Returns true if GetPublicKeyData and GetPrivateKeyData can be called, rather than GetKeyData.
        /// </summary>
        bool IsAsymmetrical();


        
    }
}
