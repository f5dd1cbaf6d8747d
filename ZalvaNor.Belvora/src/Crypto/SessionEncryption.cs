/*
 * Saves a BelvoraSession to a file and loads it back. Export serializes the session with the
 * manager's BelvoraSession serializer, encrypts the bytes with CryptoUtil.EncryptDataRSA and
 * writes them. Import reads the whole file, decrypts it with DecryptDataRSA and deserializes from
 * offset 0, so it expects a file written by ExportSession with a matching serializer.
 */
using System.IO;
using ZalvaNor.Crypto;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Serialization;


namespace ZalvaNor.Belvora.Crypto {
  public static class SessionEncryption {
    public static void ExportSession( BelvoraSession session, SerializerManager serializerManager, string filename ) {
      byte[] serializedSession = CryptoUtil.EncryptDataRSA( serializerManager.GetSerializer<BelvoraSession>().SerializeValue( session ) );
      // FileMode.Create replaces any existing file at that path.
      using( FileStream stream = new FileStream( filename, FileMode.Create, FileAccess.Write ) ) {
        stream.Write( serializedSession, 0, serializedSession.Length );
        stream.Flush();
        stream.Close();
      }
    }
    
    public static BelvoraSession ImportSession( SerializerManager serializerManager, string filename ) {
      byte[] encryptedSession;
      
      using( FileStream stream = new FileStream( filename, FileMode.Open, FileAccess.Read ) ) {
        encryptedSession = new byte[ stream.Length ];
        
        stream.Read( encryptedSession, 0, encryptedSession.Length );
        stream.Close();
      }
      
      byte[] serializedSession = CryptoUtil.DecryptDataRSA( encryptedSession );
      serializerManager.GetSerializer<BelvoraSession>().DeserializeValue( serializedSession, 0, out BelvoraSession result );
      return result;
    }
  }
}
