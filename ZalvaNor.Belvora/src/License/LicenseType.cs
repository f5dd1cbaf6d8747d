/*
 * Byte values that tell a full license from a trial.
 */
namespace ZalvaNor.Belvora.License {
  public enum LicenseType : byte {
    Unknown = 0, // For compatibility
    FullVersion = 1,
    TrialVersion = 2
  }
}
