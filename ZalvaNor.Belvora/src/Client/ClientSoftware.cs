/*
 * Records three version strings for a client's software, all serializable. IsEqual requires all
 * three to match by string content, OverrideValues copies the three references from another
 * instance, and ToString prints 'null' for any missing value.
 */
using ZalvaNor.Serialization;
using ZalvaNor.Util;


namespace ZalvaNor.Belvora.Client {
  [SerializeClass( 2 )]
  public class ClientSoftware : IOverride<ClientSoftware> {
    [Serialize( 0 )]
    public string WindowsVersion { get; set; }
    
    [Serialize( 1 )]
    public string GPUDriverVersion { get; set; }
    
    [Serialize( 2 )]
    public string SteamVRVersion { get; set; }

    
    
    public bool IsEqual( ClientSoftware other ) {
      if( other == null ) return false;
      if( this == other ) return true;
      
      // A null value equals only another null, so an unset version differs from any recorded one.
      return this.WindowsVersion == other.WindowsVersion
          && this.GPUDriverVersion == other.GPUDriverVersion
          && this.SteamVRVersion == other.SteamVRVersion;
    }
    
    /// <summary>
    /// Strings are immutable, so sharing the references leaves the two instances independent.
    /// </summary>
    public void OverrideValues( ClientSoftware other ) {
      if( other == null ) return;
      if( this == other ) return;
      
      this.WindowsVersion = other.WindowsVersion;
      this.GPUDriverVersion = other.GPUDriverVersion;
      this.SteamVRVersion = other.SteamVRVersion;
    }
    
    public override string ToString() {
      return "[ClientSoftware] WindowsVersion: " + ( this.WindowsVersion ?? "null" ) + ", "
                                                 + "GPUDriverVersion: " + ( this.GPUDriverVersion ?? "null" ) + ", "
                                                 + "SteamVRVersion: " + ( this.SteamVRVersion ?? "null" );
    }
  }
}
