/*
 * Maps each PlayerPersonalityType to a float value in a serializable dictionary that starts empty.
 * Equality and overriding pass the dictionary to OverrideUtil, and the override result replaces
 * the property.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Serialization;
using ZalvaNor.Util;


namespace ZalvaNor.Belvora.GameEvents {
  [SerializeClass( 1 )]
  public class PlayerPersonality : IOverride<PlayerPersonality> {
    [Serialize( 0 )]
    public Dictionary<PlayerPersonalityType, float> PersonalityTypes { get; set; } = new Dictionary<PlayerPersonalityType, float>();
    
    
    public bool IsEqual( PlayerPersonality other ) {
      if( other == null ) return false;
      if( this == other ) return true;
      return OverrideUtil.IsDictionarySimpleEqual( PersonalityTypes, other.PersonalityTypes );
    }
    
    public void OverrideValues( PlayerPersonality other ) {
      if( other == null ) return;
      if( this == other ) return;
      
      PersonalityTypes = OverrideUtil.ReplaceDictionary( PersonalityTypes, other.PersonalityTypes );
    }
    
    /// <summary>
    /// Shows only the entry count, and throws if the dictionary has been set to null.
    /// </summary>
    public override string ToString() => String.Format( "[PlayerPersonality] PersonalityTypes: {0}", PersonalityTypes.Count );
  }
}
