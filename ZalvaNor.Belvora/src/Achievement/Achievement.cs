/*
 * Holds one achievement as a type plus the time it was acquired, both serialized. IsEqual returns
 * false for null and true for the same instance, and otherwise compares both values;
 * OverrideValues copies both from another instance and does nothing for null or itself.
 */
using System;
using ZalvaNor.Serialization;
using ZalvaNor.Util;


namespace ZalvaNor.Belvora.Achievement {
  /// <summary>
  /// Values step by ten per game: 10 and 20 for the two Huxley titles, 30 for Huxmanji.
  /// </summary>
  public enum AchievementType : ushort {
    Unknown = 0,
    Huxley1_AvatarSelected   = 10,
    Huxley2_AvatarSelected   = 20,
    Huxmanji_BlazingArrows_Over100k = 30
  }
  
  [SerializeClass( 1 )]
  public class Achievement : IOverride<Achievement> {
    [Serialize( 0 )]
    public AchievementType AchievementType { get; set; }
    
    [Serialize( 1 )]
    public DateTime AchievementAcquiredTime { get; set; } = DateTime.MinValue;

    public bool IsEqual( Achievement other ) {
      if( other == null ) return false;
      if( this == other ) return true;

      return this.AchievementType == other.AchievementType && this.AchievementAcquiredTime == other.AchievementAcquiredTime;
    }

    public void OverrideValues( Achievement other ) {
      if( other == null ) return;
      if( this == other ) return;
      
      this.AchievementType = other.AchievementType;
      this.AchievementAcquiredTime = other.AchievementAcquiredTime;
    }
    
    public override string ToString() => string.Format( "[BelvoraAchievement] {0} acquired on {1}.", this.AchievementType, AchievementAcquiredTime );
  }
}
