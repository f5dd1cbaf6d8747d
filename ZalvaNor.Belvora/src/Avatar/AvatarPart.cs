/*
 * Describes one avatar part as a serializable pair of a part kind and a ColorType. It mirrors
 * AvatarAccessory: constructors default the color to Undefined, IsEqual compares both enums, and
 * OverrideValues copies both in place unless it is given null or itself.
 */
using ZalvaNor.Math;
using ZalvaNor.Serialization;
using ZalvaNor.Util;


namespace ZalvaNor.Belvora.Avatar {
  /// <summary>
  /// Groups by game in blocks starting at 10, 20 and 30; Huxmanji fills 30 to 43, so its block
  /// already runs past 39.
  /// </summary>
  public enum AvatarPartType : ushort {
    Unknown = 0,
    
    Huxley1_Standard        = 10,
    Huxley1_Cow             = 11,
    Huxley1_Owl             = 12,
    Huxley1_Fox             = 13,
    Huxley1_Ape             = 14,

    Huxley2_Standard        = 20,
    Huxley2_Man_Biker       = 21,
    Huxley2_Man_Pirate      = 22,
    Huxley2_Woman_Young     = 23,
    Huxley2_Woman_Pirate    = 24,

    Huxmanji_Girl_Asian     = 30,
    Huxmanji_Girl_Black     = 31,
    Huxmanji_Girl_White     = 32,
    Huxmanji_Boy_Asian      = 33,
    Huxmanji_Boy_Black      = 34,
    Huxmanji_Boy_White      = 35,
    Huxmanji_Girl_Clothes_1 = 36,
    Huxmanji_Girl_Clothes_2 = 37,
    Huxmanji_Girl_Clothes_3 = 38,
    Huxmanji_Girl_Clothes_4 = 39,
    Huxmanji_Boy_Clothes_1  = 40,
    Huxmanji_Boy_Clothes_2  = 41,
    Huxmanji_Boy_Clothes_3  = 42,
    Huxmanji_Boy_Clothes_4  = 43
  }
  
  [SerializeClass( 2 )]
  public class AvatarPart : IOverride<AvatarPart> {
    [Serialize( 0 )]
    public AvatarPartType PartType { get; set; }

    [Serialize( 1 )]
    public ColorType PartColor { get; set; }

    
    /// <summary>
    /// Both assignments set the zero members, matching the default values.
    /// </summary>
    public AvatarPart() {
      PartType  = AvatarPartType.Unknown;
      PartColor = ColorType.Undefined;
    }
    
    public AvatarPart( AvatarPartType partType ) : this( partType, ColorType.Undefined ) { }

    public AvatarPart( AvatarPartType partType, ColorType partColor ) {
      PartType = partType;
      PartColor = partColor;
    }

    /// <summary>
    /// Returns false for null; no same-instance check is needed because comparing an object with
    /// itself yields true.
    /// </summary>
    public bool IsEqual( AvatarPart other ) {
      return other != null
          && this.PartType == other.PartType
          && this.PartColor == other.PartColor;
    }
    
    public void OverrideValues( AvatarPart other ) {
      if( other == null ) return;
      if( this == other ) return;
      
      PartType = other.PartType;
      PartColor = other.PartColor;
    }
    
    public override string ToString() {
      return string.Format( "[AvatarPart] PartType: {0}, PartColor: {1}", PartType, PartColor );
    }
  }
}
