/*
 * Pairs an accessory kind with a color or material, using two small enums so the whole choice is
 * two numbers. ColorType is also used by AvatarPart. AvatarAccessory compares by both enum values
 * and can copy both from another instance in place. Its constructors that take no color leave the
 * color at Undefined.
 */
using ZalvaNor.Math;
using ZalvaNor.Serialization;
using ZalvaNor.Util;


namespace ZalvaNor.Belvora.Avatar {
  public enum AvatarAccessoryType : ushort {
    Unknown = 0,
    
    Huxley1                 = 10,
    Huxley2_Hat1            = 20
  }

  /// <summary>
  /// Byte-backed, so every value must stay at or below 255. Within each hue the base value ends in
  /// 0 and its Dark, Light and Neon variants add 1, 2 and 3; for example Red is 40, so RedNeon is
  /// 43. Black and White have only a base and a Neon value, 10/11 and 20/21.
  /// </summary>
  public enum ColorType : byte {
    Undefined = 0,
    
    // Grayscale (10-29) strictly black & white
    Black = 10,
    BlackNeon = 11,
    White = 20,
    WhiteNeon = 21,

    // Greyscale shades (30-39)
    Grey = 30,
    GreyDark = 31,
    GreyLight = 32,
    GreyNeon = 33,

    // Primary colors (40-69)
    Red = 40,
    RedDark = 41,
    RedLight = 42,
    RedNeon = 43,

    Green = 50,
    GreenDark = 51,
    GreenLight = 52,
    GreenNeon = 53, 

    Blue = 60,
    BlueDark = 61,
    BlueLight = 62,
    BlueNeon = 63,

    // Secondary colors (70-99)
    Yellow = 70,
    YellowDark = 71,
    YellowLight = 72,
    YellowNeon = 73,

    Orange = 80,
    OrangeDark = 81,
    OrangeLight = 82,
    OrangeNeon = 83,

    Violet = 90,
    VioletDark = 91,
    VioletLight = 92,
    VioletNeon = 93,

    // Tertiary colors (100-169)
    Brown = 100,
    BrownDark = 101,
    BrownLight = 102,
    BrownNeon = 103,

    Beige = 110,
    BeigeDark = 111,
    BeigeLight = 112,
    BeigeNeon = 113,

    Pink = 120,
    PinkDark = 121,
    PinkLight = 122,
    PinkNeon = 123,

    Purple = 130,
    PurpleDark = 131,
    PurpleLight = 132,
    PurpleNeon = 133,

    Teal = 140,
    TealDark = 141,
    TealLight = 142,
    TealNeon = 143,

    Turquoise = 150,
    TurquoiseDark = 151,
    TurquoiseLight = 152,
    TurquoiseNeon = 153,

    Lavender = 160,
    LavenderDark = 161,
    LavenderLight = 162,
    LavenderNeon = 163,
    
    // Standard materials (200-219)
    Gold = 200,
    Silver = 201,
    Bronze = 202,
    Copper = 203,
    Brass = 204,
    Nickel = 205,
    Platinum = 206,
    Steel = 207,
    Iron = 208,
    Aluminum = 209,
    WhiteGold = 210,
    RoseGold = 211,
    Titanium = 212,
    Palladium = 213,
    
    // Gemstones materials (220-239)
    Amethyst     = 220,
    Apatite      = 221,
    Aquamarine   = 222,
    Diamond      = 223,
    Emerald      = 224,
    Garnet       = 225,
    Opal         = 226,
    Quartz       = 227,
    Ruby         = 228,
    Peridot      = 229,
    Sapphire     = 230,
    Topaz        = 231,
    Zircon       = 232,
    
    // Standard materials (240-259)
    Leather     = 240,
    Cotton      = 241,
    Linen       = 242,
    Chiffon     = 243, 
    Lace        = 244,
    Wool        = 245,
    Plastic     = 246,
    Concrete    = 247,
    Wood        = 248,
    Stone       = 249,
    Brick       = 250,
    Cement      = 251
  }
  
  [SerializeClass( 2 )]
  public class AvatarAccessory : IOverride<AvatarAccessory> {
    [Serialize( 0 )]
    public AvatarAccessoryType AccessoryType { get; set; }
    
    [Serialize( 1 )]
    public ColorType AccessoryColor { get; set; }

    
    /// <summary>
    /// Both assignments set the zero members, which are also the values the properties would hold
    /// without them.
    /// </summary>
    public AvatarAccessory() {
      AccessoryType  = AvatarAccessoryType.Unknown;
      AccessoryColor = ColorType.Undefined;
    }
    
    /// <summary>
    /// Chains to the two-argument constructor with ColorType.Undefined, so the color stays at 0.
    /// </summary>
    public AvatarAccessory( AvatarAccessoryType accessoryType ) : this( accessoryType, ColorType.Undefined ) { }

    public AvatarAccessory( AvatarAccessoryType accessoryType, ColorType accessoryColor ) {
      AccessoryType = accessoryType;
      AccessoryColor = accessoryColor;
    }

    /// <summary>
    /// Unlike the other IsEqual methods it has no same-instance shortcut, but the result is the
    /// same because an instance's fields always equal themselves.
    /// </summary>
    public bool IsEqual( AvatarAccessory other ) {
      return other != null
          && this.AccessoryType == other.AccessoryType
          && this.AccessoryColor == other.AccessoryColor;
    }
    
    public void OverrideValues( AvatarAccessory other ) {
      if( other == null ) return;
      if( this == other ) return;
      
      AccessoryType = other.AccessoryType;
      AccessoryColor = other.AccessoryColor;
    }
    
    public override string ToString() {
      return string.Format( "[nAvatarAccessory] AccessoryType: {0}, AccessoryColor: {1}", AccessoryType, AccessoryColor );
    }
  }
}
