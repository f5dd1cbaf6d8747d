/*
 * Builds ICryptoChannel instances from an EncryptionAlgorithmType, either with a freshly generated
 * key or from key bytes passed in or read from a file. It also holds RSA helpers that work against
 * one pair of XML key files under LOCAL_DIRECTORY. GenerateAndExportNewKeys writes those files,
 * and EncryptDataRSA, DecryptDataRSA, SignHash and VerifyHash each open a new provider from them
 * on every call, so the files must exist first. Hashing uses SHA-256, optionally with a salt
 * appended, and its digest is the input SignHash and VerifyHash expect.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.IO;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.Crypto {
    /// <summary>
    /// Encryption algorithm type for parameters associated with an encryption operation.
    /// </summary>
    public enum EncryptionAlgorithmType : byte {

        /// <summary>
        /// Encryption algorithm is unknown or undefined.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Symmetrical AES encryption algorithm with 256 bit keysize.
        /// </summary>
        AES256 = 1,

        /// <summary>
        /// Asymmetrical RSA encryption algorithm with 2048 bit keysize.
        /// </summary>
        RSA2024 = 2,

    }

    /// <summary>
    /// Hashing algorithm type for parameters associated with a hashing operation.
    /// </summary>
    public enum HashingAlgorithmType : byte {

        /// <summary>
        /// Hashing algorithm is unknown or undefined.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// SHA256 with Pkcs1 padding hashing algorithm.
        /// </summary>
        SHA256withPkcs1Padding = 1,

    }


    public static class CryptoUtil {

        /// <summary>
        /// Directory prefix for the key files, joined by plain string concatenation, so it needs a
        /// trailing separator: "keys/" gives "keys/public.key", while "keys" gives
        /// "keyspublic.key".
        /// </summary>
        public static string LOCAL_DIRECTORY { get; set; } = @"./";

        /// <summary>
        /// Rebuilt on every read, so a change to LOCAL_DIRECTORY takes effect on the next key file
        /// access.
        /// </summary>
        private static string PUBLIC_KEY_FILE {
            get {
                return LOCAL_DIRECTORY + "public.key";
            }
        }

        private static string PRIVATE_KEY_FILE {
            get {
                return LOCAL_DIRECTORY + "private.key";
            }
        }

        /// <summary>
        /// Padding shared by SignHash and both verify methods; changing it stops signatures made
        /// with the old value from verifying.
        /// </summary>
        private static RSASignaturePadding _padding = RSASignaturePadding.Pkcs1;
        /// <summary>
        /// Built-in public key in RSAParameters XML form, so VerifyHashWithDefaultKey can check a
        /// signature without any public.key file.
        /// </summary>
        private static string _defaultPublicRSAKey = "<RSAParameters xmlns:xsi=\"http: //www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><Exponent>AQAB</Exponent><Modulus>lxDdVwBPP5OZzeNpsVtqYP2lMdMQcTRtq3NbzW6QaF7TdUiiT/k3apRg6AOhCV21OwZFFLJhj7Y85ZSyQXX5pvNmSJ+cW+DPaox4uteo9w8UAYNh3f0p3AjBXGM3PkJg69+IiSd+uvT26Cadj+qqt1vj1q8lheu9EUuGvjdkkaF1d85luiMEzJn6p9Ht5S3DeFK8X4PQBlOpxK0VbgR6Qc1lpMy/6iOAJWjgRPFYemFF8heHXzfuX367xuHQV911aLA5uX+lTdWltDsBxSVGuFffmo74/DW9Y5F6GwVxqy4tvQTbsgnw+lxLxXRpqRqqtZVhcVZF24hLTzhTCGZuQQ==</Modulus></RSAParameters>";

        /// <summary>
        /// Returns a new provider that the caller must dispose; VerifyHashWithDefaultKey does so
        /// with using.
        /// </summary>
        private static RSACryptoServiceProvider GetDefaultPublicKeyCryptoProvider() {
            var csp = new RSACryptoServiceProvider();
            csp.FromXmlString(_defaultPublicRSAKey);
            return csp;
        }

        /// <summary>
        /// Reads an XML-serialized RSAParameters file in the format GenerateAndExportNewKeys
        /// writes, and throws if the file is missing. The stream is closed when the using block
        /// exits, after the parameters are imported.
        /// </summary>
        private static RSACryptoServiceProvider GetCryptoProvider(string filename) {
            var csp = new RSACryptoServiceProvider();
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
                var rsaParameters = (RSAParameters)new XmlSerializer(typeof(RSAParameters)).Deserialize(fs);
                csp.ImportParameters(rsaParameters);
                return csp;
            }
        }

        private static RSACryptoServiceProvider GetPublicKeyCryptoProvider() {
            return GetCryptoProvider(PUBLIC_KEY_FILE);
        }

        private static RSACryptoServiceProvider GetPrivateKeyCryptoProvider() {
            return GetCryptoProvider(PRIVATE_KEY_FILE);
        }

        /// <summary>
        /// AES256 gives a 256-bit key with 128-bit blocks and RSA2024 a 2048-bit RSA key; any other
        /// value, including Unknown, returns null instead of throwing.
        /// </summary>
        public static ICryptoChannel GetCryptoChannelAndGenerateNewKey(EncryptionAlgorithmType type) {
            switch (type) {
                case EncryptionAlgorithmType.AES256: {
                    return new CryptoChannelAES(256, 128);
                }
                case EncryptionAlgorithmType.RSA2024: {
                    var cc = new CryptoChannelRSA(2048);
                    return cc;
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Same mapping as GetCryptoChannelAndGenerateNewKey, then writes the key to filePath,
        /// replacing any existing file; an unsupported type returns null before the file is
        /// touched.
        /// </summary>
        public static ICryptoChannel GetCryptoChannelAndGenerateNewKeyAndWriteFile(EncryptionAlgorithmType type, string filePath) {
            ICryptoChannel cc;
            byte[] keyData;
            switch (type) {
                case EncryptionAlgorithmType.AES256: {
                    cc = new CryptoChannelAES(256, 128);
                    // The AES blob is three 16-bit sizes followed by the key and IV bytes, so for
                    // AES256 it is 6 + 32 + 16 = 54 bytes.
                    keyData = cc.GetKeyData();
                    break;
                }
                case EncryptionAlgorithmType.RSA2024: {
                    cc = new CryptoChannelRSA(2048);
                    // The private CSP blob also carries the public part, so a channel rebuilt from
                    // this file can both encrypt and decrypt.
                    keyData = cc.GetPrivateKeyData();
                    break;
                }
                default:
                    return null;
            }

            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write)) {
                fs.Write(keyData, 0, keyData.Length);
                fs.Close();
            }

            return cc;
        }

        /// <summary>
        /// The bytes must match the chosen type: the AES key blob from GetKeyData, or an RSA CSP
        /// blob. Unsupported types return null.
        /// </summary>
        public static ICryptoChannel GetCryptoChannelWithExistingKey(EncryptionAlgorithmType type, byte[] keyData) {
            switch (type) {
                case EncryptionAlgorithmType.AES256: {
                    return new CryptoChannelAES(keyData);
                }
                case EncryptionAlgorithmType.RSA2024: {
                    var cc = new CryptoChannelRSA(keyData);
                    return cc;
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads the whole file into memory and then dispatches like
        /// GetCryptoChannelWithExistingKey; the file is read even when the type is unsupported and
        /// null is returned.
        /// </summary>
        public static ICryptoChannel GetCryptoChannelWithKeyFromFile(EncryptionAlgorithmType type, string filePath) {
            byte[] keyData;
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read)) {
                keyData = new byte[fs.Length];
                fs.Read(keyData, 0, keyData.Length);
                fs.Close();
            }

            switch (type) {
                case EncryptionAlgorithmType.AES256: {
                    return new CryptoChannelAES(keyData);
                }
                case EncryptionAlgorithmType.RSA2024: {
                    var cc = new CryptoChannelRSA(keyData);
                    return cc;
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Creates a new 2048-bit RSA pair and overwrites public.key and private.key under
        /// LOCAL_DIRECTORY as XML-serialized RSAParameters, the format GetCryptoProvider reads
        /// back.
        /// </summary>
        public static void GenerateAndExportNewKeys() {
            using (var csp = new RSACryptoServiceProvider(2048)) {
                // Passing true includes the private components; passing false keeps only the
                // modulus and exponent.
                var privateKey = csp.ExportParameters(true);
                var publicKey = csp.ExportParameters(false);
                var xs = new XmlSerializer(typeof(RSAParameters));

                using (var tw = new FileStream(PUBLIC_KEY_FILE, FileMode.Create, FileAccess.Write)) {
                    xs.Serialize(tw, publicKey);
                    tw.Flush();
                    tw.Close();
                }

                using (var tw = new FileStream(PRIVATE_KEY_FILE, FileMode.Create, FileAccess.Write)) {
                    xs.Serialize(tw, privateKey);
                    tw.Flush();
                    tw.Close();
                }
            }
        }

        /// <summary>
        /// Checks only that the private key file exists, not that it can be parsed.
        /// </summary>
        public static bool HasPrivateKey() {
            return File.Exists(PRIVATE_KEY_FILE);
        }

        /// <summary>
        /// Encrypts with the public key file using OAEP padding, which is what the true argument
        /// selects; DecryptDataRSA reverses it with the private key file.
        /// </summary>
        public static byte[] EncryptDataRSA(byte[] data) {
            using (var csp = GetPublicKeyCryptoProvider()) {
                return csp.Encrypt(data, true);
            }
        }

        public static byte[] DecryptDataRSA(byte[] data) {
            using (var csp = GetPrivateKeyCryptoProvider()) {
                return csp.Decrypt(data, true);
            }
        }

        /// <summary>
        /// Returns a 32-byte SHA-256 digest.
        /// </summary>
        public static byte[] HashData(byte[] data) {
            using (HashAlgorithm hashAlgorithm = SHA256.Create()) {
                return hashAlgorithm.ComputeHash(data);
            }
        }

        /// <summary>
        /// Hashes data followed by salt, so 3 data bytes and a 32-byte salt hash a 35-byte buffer;
        /// the same salt must be supplied to reproduce the hash.
        /// </summary>
        public static byte[] HashData(byte[] data, byte[] salt) {
            byte[] saltedData = new byte[data.Length + salt.Length];
            Array.Copy(data, saltedData, data.Length);
            Array.Copy(salt, 0, saltedData, data.Length, salt.Length);
            using (HashAlgorithm hashAlgorithm = SHA256.Create()) {
                return hashAlgorithm.ComputeHash(saltedData);
            }
        }

        /// <summary>
        /// Signs an already computed SHA-256 hash with the private key file; the data itself is not
        /// hashed here.
        /// </summary>
        public static byte[] SignHash(byte[] hash) {
            using (var csp = GetPrivateKeyCryptoProvider()) {
                return csp.SignHash(hash, HashAlgorithmName.SHA256, _padding);
            }
        }

        /// <summary>
        /// Checks a signature from SignHash against public.key and returns false on a mismatch.
        /// </summary>
        public static bool VerifyHash(byte[] hash, byte[] signature) {
            using (var csp = GetPublicKeyCryptoProvider()) {
                return csp.VerifyHash(hash, signature, HashAlgorithmName.SHA256, _padding);
            }
        }

        /// <summary>
        /// Same check as VerifyHash, made against the built-in key instead of the file.
        /// </summary>
        public static bool VerifyHashWithDefaultKey(byte[] hash, byte[] signature) {
            using (var csp = GetDefaultPublicKeyCryptoProvider()) {
                return csp.VerifyHash(hash, signature, HashAlgorithmName.SHA256, _padding);
            }
        }

        /// <summary>
        /// Fills the buffer with cryptographically random bytes, 32 of them by default.
        /// </summary>
        public static byte[] GenerateSalt(int saltLength = 32) {
            var rng = new RNGCryptoServiceProvider();
            var salt = new byte[saltLength];
            rng.GetBytes(salt);
            return salt;
        }

        /// <summary>
        /// UTF-8 conversion; GetStringFromByteArray is its inverse.
        /// </summary>
        public static byte[] GetByteArrayFromString(string s) {
            return Encoding.UTF8.GetBytes(s);
        }

        public static string GetStringFromByteArray(byte[] data) {
            return Encoding.UTF8.GetString(data);
        }


    }
}
