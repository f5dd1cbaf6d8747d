/*
 * Records a speech measurement as a float share, a duration and a timestamp, all serializable,
 * with the time values defaulting to TimeSpan.Zero and DateTime.MinValue. IsEqual tolerates float
 * rounding on the share but requires exact matches on the times.
 */
using System;
using ZalvaNor.Math;
using ZalvaNor.Serialization;
using ZalvaNor.Util;


namespace ZalvaNor.Belvora.GameEvents {
  [SerializeClass( 1 )]
  public class SpeechEvent : IOverride<SpeechEvent> {
    [Serialize( 0 )]
    public float SpeakShare { get; set; }
    
    /// <summary>
    /// Inside the initializer, TimeSpan.Zero names the type's static field, because C# resolves a
    /// property that shares its type's name to the type here.
    /// </summary>
    [Serialize( 1 )]
    public TimeSpan TimeSpan { get; set; } = TimeSpan.Zero;
    
    [Serialize( 2 )]
    public DateTime TimeStamp { get; set; } = DateTime.MinValue;

    
    
    public bool IsEqual( SpeechEvent other ) {
      return other != null
          && MathUtil.EpsilonEquals( SpeakShare, other.SpeakShare )
          && this.TimeSpan == other.TimeSpan
          && this.TimeStamp == other.TimeStamp;
    }
    
    public void OverrideValues( SpeechEvent other ) {
      if( other == null ) return;
      if( this == other ) return;
      
      SpeakShare = other.SpeakShare;
      TimeSpan = other.TimeSpan;
      TimeStamp = other.TimeStamp;
    }
    
    public override string ToString() {
      return "[SpeechEvent] "
          + String.Format( "SpeakShare: {0}, ", SpeakShare )
          + String.Format( "TimeSpan: {0}, ", TimeSpan )
          + String.Format( "TimeStamp: {0}", TimeStamp );
    }
  }
}
