/*
 * Describes one client machine: its id, host name, hardware id bytes, software and hardware
 * details, and the times the client was started, all serializable. Identity is by ClientId alone,
 * while OverrideValues copies every field and passes the nested objects and the start-time list to
 * OverrideUtil.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Serialization;
using ZalvaNor.Util;


namespace ZalvaNor.Belvora.Client {
  [SerializeClass( 2 )]
  public class BelvoraClient : IOverride<BelvoraClient> {
    [Serialize( 1 )]
    public ushort ClientId { get; set; }
    
    [Serialize( 2 )]
    public string ComputerHostName { get; set; }
    
    [Serialize( 3 )]
    public byte[] ComputerHardwareUID { get; set; }
    
    [Serialize( 4 )]
    public ClientSoftware Software { get; set; }

    [Serialize( 5 )]
    public ClientHardware Hardware { get; set; }
    
    [Serialize( 6 )]
    public List<DateTime> ClientStartTimes { get; set; } = new List<DateTime>();

    
    #region Overrides
    
    public bool IsEqual( BelvoraClient other ) {
      if( other == null ) return false;
      if( this == other ) return true;
      
      // Only ClientId is compared, so two clients with different host names or hardware still
      // count as equal when their ids match.
      return this.ClientId == other.ClientId;
    }
    
    public void OverrideValues( BelvoraClient other ) {
      if( other == null ) return;
      if( this == other ) return;
      
      this.ClientId = other.ClientId;
      this.ComputerHostName = other.ComputerHostName;
      // Assigns the array reference, so both instances share the same byte array afterwards.
      this.ComputerHardwareUID = other.ComputerHardwareUID;
      this.Software = OverrideUtil.OverrideReference( Software, other.Software );
      this.Hardware = OverrideUtil.OverrideReference( Hardware, other.Hardware );
      this.ClientStartTimes = OverrideUtil.ReplaceList( this.ClientStartTimes, other.ClientStartTimes );
    }
    
    public override string ToString() {
      // A null UID or start-time list prints -1 instead of a count, and null strings or objects
      // print 'null'.
      string result = "[BelvoraClient] "
                    + String.Format( "ClientId: {0}, ", ClientId )
                    + "ComputerName: " + ( ComputerHostName ?? "null" )
                    + ", ComputerHardwareUID: " + ( ComputerHardwareUID?.Length ?? -1 ).ToString()
                    + "\n\tSoftware: " + ( Software?.ToString() ?? "null" )
                    + "\n\tHardware: " + ( Hardware?.ToString() ?? "null" )
                    + "\n\tClientStartTimes: " + ( ClientStartTimes?.Count ?? -1 ).ToString()
                    + " [";
      
      // When ClientStartTimes is null, the lifted comparison with a null int? is false, so the
      // loop is skipped rather than throwing.
      for( int i = 0; i < ClientStartTimes?.Count; i++ ) {
        result += String.Format( "{0}: {1}, ", i + 1, ClientStartTimes[ i ] );
      }
      
      result += "]";
      return result;
    }
    
    #endregion
  }
}
