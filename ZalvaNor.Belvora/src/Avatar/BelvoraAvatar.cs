/*
 * Holds an avatar as two serializable lists, one of AvatarParts and one of Accessories, both
 * created empty. Equality and overriding pass each list to OverrideUtil, and ToString walks both
 * lists to build a multi-line dump.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Math;
using ZalvaNor.Serialization;
using ZalvaNor.Util;


namespace ZalvaNor.Belvora.Avatar {
  [SerializeClass( 2 )]
  public class BelvoraAvatar : IOverride<BelvoraAvatar> {
    [Serialize( 0 )]
    public List<AvatarPart> AvatarParts { get; set; } = new List<AvatarPart>();
    
    [Serialize( 1 )]
    public List<AvatarAccessory> Accessories { get; set; } = new List<AvatarAccessory>();

    
    #region Overrides
    
    public bool IsEqual( BelvoraAvatar other ) {
      if( other == null ) return false;
      if( this == other ) return true;
      
      return OverrideUtil.IsCollectionEqual( this.AvatarParts, other.AvatarParts )
          && OverrideUtil.IsCollectionEqual( this.Accessories, other.Accessories );
    }
    
    public void OverrideValues( BelvoraAvatar other ) {
      if( other == null ) return;
      if( this == other ) return;
      
      // The helper's return value replaces the property, so after this call the list reference may
      // differ from the one held before.
      this.AvatarParts = OverrideUtil.HardOverrideList( this.AvatarParts, other.AvatarParts );
      this.Accessories = OverrideUtil.HardOverrideList( this.Accessories, other.Accessories );
    }
    
    public override string ToString() {
      // Count is read without a null check, so a list set to null makes this throw; items are
      // numbered from 1 and each is followed by ', '.
      string result = "[BelvoraAvatar]\n"
                    + String.Format( "AvatarParts: {0} [", AvatarParts.Count );
      
      for( int i = 0; i < AvatarParts.Count; i++ ) {
        result += String.Format( "{0}: {1}, ", i + 1, AvatarParts[ i ] );
      }
      
      result += String.Format( "]\nAccessories: {0} [", Accessories.Count );
      
      for( int i = 0; i < Accessories.Count; i++ ) {
        result += String.Format( "{0}: {1}, ", i + 1, Accessories[ i ] );
      }
      
      return result + "]\n";
    }
    
    #endregion
  }
}
