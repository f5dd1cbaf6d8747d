/*
 * Score categories numbered by game: 10 for Huxley1, 20 for Huxley2, and 30 to 33 for Huxmanji.
 */
using ZalvaNor.Serialization;


namespace ZalvaNor.Belvora.Score {
  public enum ScoreType : ushort {
    Unknown = 0,
    
    Huxley1_BowShooting      = 10,
    Huxley2                  = 20,
    Huxmanji_Cup             = 30,
    Huxmanji_BlazingArrows   = 31,
    Huxmanji_DroneZone       = 32,
    Huxmanji_MidnightMagic   = 33
  }
}
