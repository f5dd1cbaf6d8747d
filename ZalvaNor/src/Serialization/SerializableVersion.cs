/*
 * Represents a three-part version with a validity flag that can be compared and checked for
 * equality by value. Comparison orders by Major, then Minor, then Patch, and only then by
 * validity. An invalid version sorts before a valid one with the same numbers.
 */
using System;

namespace ZalvaNor.Serialization
{
	public struct SerializableVersion : IEquatable<SerializableVersion>, IComparable<SerializableVersion>
	{
		public static readonly SerializableVersion STANDARD_VERSION = new SerializableVersion(0, 0, 1);
		/// <summary>
		/// A default-initialized SerializableVersion has all zeros and the flag false, so it equals
		/// INVALID_VERSION.
		/// </summary>
		public static readonly SerializableVersion INVALID_VERSION = new SerializableVersion(0, 0, 0, false);

		public readonly ushort Major, Minor, Patch;
		private bool _isValid;

		public SerializableVersion(ushort major, ushort minor, ushort patch, bool isValid = true)
		{
			Major = major;
			Minor = minor;
			Patch = patch;
			_isValid = isValid;
		}

		/// <summary>
		/// The hash mixes only the three numbers, so a valid and an invalid version with equal
		/// numbers share a hash while Equals tells them apart.
		/// </summary>
		public override int GetHashCode() => ((Major.GetHashCode() * 397) ^ Minor.GetHashCode()) * 397 ^ Patch.GetHashCode();

		public override string ToString() => $"[VersionNumber] {Major}:{Minor}:{Patch}";

		public bool Equals(SerializableVersion other) => Major == other.Major && Minor == other.Minor && Patch == other.Patch && _isValid == other.IsValid();

		public override bool Equals(object obj)
		{
			if (obj is SerializableVersion other) return Equals(other);
			return false;
		}

		public bool IsValid() => _isValid;

		public int CompareTo(SerializableVersion other) => Major.CompareTo(other.Major) switch
		{
			int result when result != 0 => result,
			_ => Minor.CompareTo(other.Minor) switch
			{
				int result when result != 0 => result,
				_ => Patch.CompareTo(other.Patch) switch
				{
					int result when result != 0 => result,
					_ => _isValid.CompareTo(other._isValid)
				},
			}
		};

		public static bool operator ==(SerializableVersion version1, SerializableVersion version2) => version1.Equals(version2);

		public static bool operator !=(SerializableVersion version1, SerializableVersion version2) => !version1.Equals(version2);
	}
}
