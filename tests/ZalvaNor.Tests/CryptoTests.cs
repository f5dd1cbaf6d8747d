/*
 * These tests check the crypto helpers. An AES-256 channel and a second channel built from its key
 * data must round-trip data in both the stream form and the message form. Signing is tested
 * against keys generated and exported into a temporary directory.
 */
using System;
using System.IO;
using System.Text;
using ZalvaNor.Crypto;
using Xunit;

namespace ZalvaNor.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void AesChannelDataDecryptsOnAChannelMadeFromItsKeyData()
        {
            byte[] data = Encoding.UTF8.GetBytes("a message that spans more than one AES block");
            // The receiver is built from the sender's exported key data, so both channels share
            // one key.
            using (ICryptoChannel sender = CryptoUtil.GetCryptoChannelAndGenerateNewKey(EncryptionAlgorithmType.AES256))
            using (ICryptoChannel receiver = CryptoUtil.GetCryptoChannelWithExistingKey(EncryptionAlgorithmType.AES256, sender.GetKeyData()))
            {
                // The text is longer than one 16-byte AES block, so the data is spread across
                // blocks.
                byte[] stream = sender.EncryptDataStream(data, 0, data.Length);
                Assert.NotEqual(data, stream);
                Assert.Equal(data, receiver.DecryptDataStream(stream, 0, stream.Length));

                // The message form is checked on its own, with the same pair of channels.
                byte[] message = sender.EncryptData(data, 0, data.Length);
                Assert.Equal(data, receiver.DecryptData(message, 0, message.Length));
            }
        }

        [Fact]
        public void SignedHashVerifiesWithTheExportedKeyButNotWithTheDefaultKey()
        {
            string directory = Path.Combine(Path.GetTempPath(), "ZalvaNorCrypto_" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(directory);
            // LOCAL_DIRECTORY is static and process-wide, so it is saved here and restored in
            // finally for other code that reads it.
            string oldDirectory = CryptoUtil.LOCAL_DIRECTORY;
            try
            {
                CryptoUtil.LOCAL_DIRECTORY = directory;
                CryptoUtil.GenerateAndExportNewKeys();
                Assert.True(CryptoUtil.HasPrivateKey());

                byte[] hash = CryptoUtil.HashData(Encoding.UTF8.GetBytes("session data"), CryptoUtil.GenerateSalt());
                byte[] signature = CryptoUtil.SignHash(hash);

                Assert.True(CryptoUtil.VerifyHash(hash, signature));
                // The signature is tied to its hash: any other hash fails.
                Assert.False(CryptoUtil.VerifyHash(CryptoUtil.HashData(new byte[] { 1 }), signature));
                // A signature made with the exported key fails against the default key.
                Assert.False(CryptoUtil.VerifyHashWithDefaultKey(hash, signature));
            }
            finally
            {
                CryptoUtil.LOCAL_DIRECTORY = oldDirectory;
                Directory.Delete(directory, true);
            }
        }
    }
}
