/*
 * Contract kinds stored as bytes; the values are spaced, not consecutive.
 */
namespace ZalvaNor.Belvora.Licensee {
  public enum ContractType : byte {
    Unknown = 0,
    RevenueShare = 1,
    PPU = 10,
    FixedRate = 20
  }
}
