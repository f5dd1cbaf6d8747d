/*
 * Describes the rights for one game inside a launcher license: the game, a license type, the
 * allowed languages, a minimum game version and a validity window.
 * LicenseManager.ValidateGameLicense checks ValidFrom and ValidUntil against the current UTC time
 * and checks MinimumGameVersion, using only the first entry whose Game matches. LauncherLicense
 * keeps a list of these, and that list is part of the data its signature covers.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.Belvora.License
{
    [SerializeClass((byte) 2)]
    public class GameLicense : IOverride<GameLicense>
    {
        [Serialize((byte) 0)]
        public GameType Game { get; set; }
        [Serialize((byte) 1)]
        public LicenseType LicenseType { get; set; }
        /// <summary>
        /// Has no default value, so it stays null unless set; equality and override pass it to
        /// OverrideUtil as it is.
        /// </summary>
        [Serialize((byte) 2)]
        public List<Language> Languages { get; set; }
        [Serialize((byte) 3)]
        public SerializableVersion MinimumGameVersion { get; set; }
        [Serialize((byte) 4)]
        public DateTime ValidFrom { get; set; }
        [Serialize((byte) 5)]
        public DateTime ValidUntil { get; set; }
        
        public bool IsEqual(GameLicense other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            // Languages is compared as a collection through OverrideUtil, and every other field
            // with ==.
            return Game == other.Game &&
                   LicenseType == other.LicenseType &&
                   OverrideUtil.IsCollectionSimpleEqual(Languages, other.Languages) &&
                   MinimumGameVersion == other.MinimumGameVersion &&
                   ValidFrom == other.ValidFrom &&
                   ValidUntil == other.ValidUntil;
        }

        public void OverrideValues(GameLicense other)
        {
            if (other == null) return;
            if (ReferenceEquals(this, other)) return;

            Game = other.Game;
            LicenseType = other.LicenseType;
            Languages = OverrideUtil.ReplaceList(Languages, other.Languages);
            MinimumGameVersion = other.MinimumGameVersion;
            ValidFrom = other.ValidFrom;
            ValidUntil = other.ValidUntil;
        }

        public override string ToString()
        {
            return $"[GameLicense] for {Game} with license {LicenseType} allowed languages [{Languages}] minimum version {MinimumGameVersion} valid from {ValidFrom} until {ValidUntil}";
        }
    }
}
