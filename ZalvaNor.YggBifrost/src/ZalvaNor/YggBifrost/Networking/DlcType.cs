namespace ZalvaNor.YggBifrost.Networking {
    /// <summary>
    /// Enum de-/serialized byte representing the type of the game DLC.
    /// Not serialized - only for Yggdrasil!
    /// </summary>
    public enum DlcType : byte {
        /// <summary>
        /// Stored as a byte, so values must stay within 0 to 255.
        /// </summary>
        Unknown = 0,
        Infrastructure = 1,
        FullGame = 2,
        TrialVersion = 3,
        BelvoraVersion = 4
    }
}
