/*
 * Records a client's CPU and GPU as a type string, a total memory size, a minimum free memory
 * value and a list of free memory entries, with the numbers held as unsigned 64-bit values and all
 * fields serializable. IsEqual compares every field and uses OverrideUtil for the two entry lists.
 * OverrideValues copies the scalars directly and passes the lists to OverrideUtil.ReplaceList.
 * ToString prints the CPU block and then the GPU block after a header line.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Math;
using ZalvaNor.Serialization;
using ZalvaNor.Util;


namespace ZalvaNor.Belvora.Client {
  [SerializeClass( 2 )]
  public class ClientHardware : IOverride<ClientHardware> {
    [Serialize( 0 )]
    public string CPUType { get; set; }
    
    [Serialize( 1 )]
    public ulong CPUMemorySize { get; set; }
    
    [Serialize( 2 )]
    public ulong MinimumFreeCPUMemory { get; set; }
    
    [Serialize( 3 )]
    public List<ulong> FreeCPUMemoryEntries { get; set; } = new List<ulong>();
    
    [Serialize( 4 )]
    public string GPUType { get; set; }
    
    [Serialize( 5 )]
    public ulong GPUMemorySize { get; set; }
    
    [Serialize( 6 )]
    public ulong MinimumFreeGPUMemory { get; set; }
    
    [Serialize( 7 )]
    public List<ulong> FreeGPUMemoryEntries { get; set; } = new List<ulong>();
    
    
    
    public bool IsEqual( ClientHardware other ) {
      if( other == null ) return false;
      if( this == other ) return true;
      
      // String fields compare with ==, which in C# compares contents, so two null types are equal.
      // The CPU fields are checked before any GPU field, and the first difference stops the check.
      return this.CPUType == other.CPUType
        && this.CPUMemorySize == other.CPUMemorySize
        && this.MinimumFreeCPUMemory == other.MinimumFreeCPUMemory
        && OverrideUtil.IsCollectionSimpleEqual( this.FreeCPUMemoryEntries, other.FreeCPUMemoryEntries )
        
        && this.GPUType == other.GPUType
        && this.GPUMemorySize == other.GPUMemorySize
        && this.MinimumFreeGPUMemory == other.MinimumFreeGPUMemory
        && OverrideUtil.IsCollectionSimpleEqual( this.FreeGPUMemoryEntries, other.FreeGPUMemoryEntries );
    }

    public void OverrideValues( ClientHardware other ) {
      if( other == null ) return;
      if( this == other ) return;

      this.CPUType = other.CPUType;
      this.CPUMemorySize = other.CPUMemorySize;
      this.MinimumFreeCPUMemory = other.MinimumFreeCPUMemory;
      // The returned list replaces the property, so the property may point to a different list
      // object than before the call.
      this.FreeCPUMemoryEntries = OverrideUtil.ReplaceList( this.FreeCPUMemoryEntries, other.FreeCPUMemoryEntries );
      
      this.GPUType = other.GPUType;
      this.GPUMemorySize = other.GPUMemorySize;
      this.MinimumFreeGPUMemory = other.MinimumFreeGPUMemory;
      this.FreeGPUMemoryEntries = OverrideUtil.ReplaceList( this.FreeGPUMemoryEntries, other.FreeGPUMemoryEntries );
    }
    
    public override string ToString() {
      // FreeCPUMemoryEntries.Count is read without a null check, so a null list throws here. CPU
      // entries are separated by ' / ', while GPU entries use ', '.
      string result = "[ClientHardware]\n"
                    + "CPUType: " + ( this.CPUType ?? "null" ) + " "
                    + String.Format( "CPUMemorySize: {0} ", CPUMemorySize )
                    + String.Format( "MinimumFreeCPUMemory: {0} ", MinimumFreeCPUMemory )
                    + String.Format( "FreeCPUMemoryEntries: {0} [", FreeCPUMemoryEntries.Count );
      
      // With entries 512 and 256 this appends '1: 512 / 2: 256 / '.
      for( int i = 0; i < FreeCPUMemoryEntries.Count; i++ ) {
        result += String.Format( "{0}: {1} / ", i + 1, FreeCPUMemoryEntries[ i ] );
      }
      
      result += "] GPUType: " + ( this.GPUType ?? "null" ) + " ";
      result += String.Format( "GPUMemorySize: {0} ", GPUMemorySize );
      result += String.Format( "MinimumFreeGPUMemory: {0} ", MinimumFreeGPUMemory );
      result += String.Format( "FreeGPUMemoryEntries: {0} [", FreeGPUMemoryEntries.Count );
      
      for( int i = 0; i < FreeGPUMemoryEntries.Count; i++ ) {
        result += String.Format( "{0}: {1}, ", i + 1, FreeGPUMemoryEntries[ i ] );
      }

      return result + "]";
    }
  }
}
