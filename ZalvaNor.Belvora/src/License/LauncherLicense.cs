/*
 * Holds a launcher license bound to one machine and Windows user. It carries a validity window,
 * the computer name, a per-user random launcher ID, a hashed hardware ID, a backend login token, a
 * minimum launcher version, the per-game licenses and a signature. LicenseManager fills every
 * field except the last, hashes them through
 * LauncherLicenseSerializer.GetSerializedLauncherLicenseHash and stores the signed hash in
 * SignedLauncherLicenseHash. Validation recomputes that hash, so changing any other field after
 * signing makes the signature check fail.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using ZalvaNor.Math;

namespace ZalvaNor.Belvora.License
{
    [SerializeClass((byte) 2)]
    public class LauncherLicense : IOverride<LauncherLicense>
    {
        /// <summary>
        /// Acts as the start of validity: LicenseManager.ValidateLicense returns LicenseNotValidYet
        /// while the current UTC time is earlier than this.
        /// </summary>
        [Serialize((byte) 0)]
        public DateTime CreatedOn { get; set; } = DateTime.MinValue;
        [Serialize((byte) 1)]
        public DateTime ValidUntil { get; set; } = DateTime.MinValue;
        [Serialize((byte) 2)]
        public string LauncherComputerName { get; set; }
        [Serialize((byte) 3)]
        public byte[] RandomLauncherID { get; set; }
        /// <summary>
        /// Compared byte for byte with LicenseManager.GetHardwareUID during validation.
        /// </summary>
        [Serialize((byte) 4)]
        public byte[] HardwareUID { get; set; }     
        [Serialize((byte) 5)]
        public byte[] BackendLoginToken { get; set; }
        [Serialize((byte) 6)]
        public SerializableVersion MinimumLauncherVersion { get; set; } = SerializableVersion.STANDARD_VERSION;
        [Serialize((byte) 7)]
        public List<GameLicense> GameLicenses { get; set; } = new List<GameLicense>();
        /// <summary>
        /// Left out of the hashed data, because it holds the signature of that hash.
        /// </summary>
        [Serialize((byte) 8)]
        public byte[] SignedLauncherLicenseHash { get; set; }


        public bool IsEqual(LauncherLicense other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            // Byte arrays are compared by content through MathUtil.Compare, and GameLicenses
            // through OverrideUtil.IsCollectionEqual rather than the simple variant used for lists
            // of plain values.
            return CreatedOn == other.CreatedOn &&
                   ValidUntil == other.ValidUntil &&
                   LauncherComputerName == other.LauncherComputerName &&
                   MathUtil.Compare(RandomLauncherID, other.RandomLauncherID) &&
                   MathUtil.Compare(HardwareUID, other.HardwareUID) &&
                   MathUtil.Compare(BackendLoginToken, other.BackendLoginToken) &&
                   MinimumLauncherVersion == other.MinimumLauncherVersion &&
                   OverrideUtil.IsCollectionEqual(GameLicenses, other.GameLicenses) &&
                   MathUtil.Compare(SignedLauncherLicenseHash, other.SignedLauncherLicenseHash);
        }

        public void OverrideValues(LauncherLicense other)
        {
            if (other == null) return;
            if (ReferenceEquals(this, other)) return;

            CreatedOn = other.CreatedOn;
            ValidUntil = other.ValidUntil;
            LauncherComputerName = other.LauncherComputerName;
            // Arrays are assigned by reference, so both instances share the same byte arrays
            // afterwards.
            RandomLauncherID = other.RandomLauncherID;
            HardwareUID = other.HardwareUID;
            BackendLoginToken = other.BackendLoginToken;
            MinimumLauncherVersion = other.MinimumLauncherVersion;
            // GameLicenses goes through OverrideUtil.OverrideList, unlike the ReplaceList used for
            // plain-value lists elsewhere.
            GameLicenses = OverrideUtil.OverrideList(GameLicenses, other.GameLicenses);
            SignedLauncherLicenseHash = other.SignedLauncherLicenseHash;
        }

        public override string ToString()
        {
            // Prints only the name and dates, never the identifiers, token or signature.
            return $"[LauncherLicense] for the Launcher {LauncherComputerName} created on {CreatedOn} and valid until {ValidUntil}.";
        }
    }
}
