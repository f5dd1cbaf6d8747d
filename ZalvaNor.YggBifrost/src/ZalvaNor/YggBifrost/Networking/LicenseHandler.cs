/*
 * Holds one launcher license, read from the license file or passed in, and answers questions about
 * it: validity, per-game access, renewal and upload timing, and the backend token. Every query
 * except GetLicense reads the license under the read lock, and most of them hand validation to
 * LicenseManager. SetNewLicense takes the write lock, writes the new license to the license path
 * and then replaces the copy in memory.
 */
using System;
using System.Linq;
using System.Threading;
using ZalvaNor.Util;
using ZalvaNor.Belvora.License;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Serialization;

namespace ZalvaNor.YggBifrost.Networking
{
	public class LicenseHandler
	{
		private PathFinder _pathFinder;
		private SerializerManager _serializerManager;
		private LauncherLicense _license = null;
		/// <summary>
		/// Recursion is allowed because DoWeNeedToUploadData and DoWeNeedANewLicense call
		/// CheckLicense while they already hold the read lock.
		/// </summary>
		private SmartReadWriteLock _licenseLock = new SmartReadWriteLock(LockRecursionPolicy.SupportsRecursion);

		public LicenseHandler(PathFinder pathFinder, SerializerManager serializerManager)
		{
			_pathFinder = pathFinder;
			_serializerManager = serializerManager;
			// The file is read only here; after that the license changes only through
			// SetNewLicense.
			_license = LicenseManager.ReadLicenseFromFile(_serializerManager, _pathFinder.LicensePath);
		}

		public LicenseHandler(LauncherLicense license, SerializerManager serializerManager)
		{
			_license = license;
			_serializerManager = serializerManager;
		}

		public LicenseManager.LicenseStatus CheckLicense()
		{
			return _licenseLock.ExecuteWithReadLock(() =>
			{
				return LicenseManager.ValidateLicense(_serializerManager, _license);
			});
		}

		public LicenseManager.LicenseStatus CheckLicenseWithLauncherVersion(SerializableVersion launcherVersion)
		{
			return _licenseLock.ExecuteWithReadLock(() =>
			{
				return LicenseManager.ValidateLicenseIncludingLauncherVersion(_serializerManager, _license, launcherVersion);
			});
		}

		public void DeleteLicense()
		{
			if (System.IO.File.Exists(_pathFinder.LicensePath))
			{
				System.IO.File.Delete(_pathFinder.LicensePath);
			}
		}

		public bool HasGameLicense(GameType game)
		{
			return _licenseLock.ExecuteWithReadLock(() =>
			{
				if (_license == null)
					return false;
				// Only the first entry for the game counts, and both bounds are inclusive.
				foreach (var gameLicense in _license.GameLicenses)
				{
					if (gameLicense.Game == game)
					{
						if (gameLicense.ValidFrom > DateTime.UtcNow)
							return false;
						if (gameLicense.ValidUntil < DateTime.UtcNow)
							return false;
						return true;
					}
				}
				return false;
			});
		}

		public bool DoWeNeedToUploadData()
		{
			return _licenseLock.ExecuteWithReadLock(() =>
			{
				if (_license == null)
					return true;
				var stateOfExistingLicense = CheckLicense();
				if (stateOfExistingLicense != LicenseManager.LicenseStatus.LicenseValid)
					return true;
				// This compares only the month number, so a license that ends in the current month
				// asks for an upload.
				if (_license.ValidUntil.Month == DateTime.UtcNow.Month)
				{
					return true;
				}
				return false;
			});
		}

		public bool DoWeNeedANewLicense()
		{
			return _licenseLock.ExecuteWithReadLock(() =>
			{
				if (_license == null)
					return true;
				// Example: on 15 March the window runs from 1 March to 1 April, and a license
				// valid until 31 March gives 30 March, which is before 1 April. It needs renewing
				// unless it was created after 1 March. A license valid until 2 April gives 1
				// April, which is not earlier, so the result is false.
				DateTime startOfThisMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
				DateTime startOfNextMonth = startOfThisMonth.AddMonths(1);
				var stateOfExistingLicense = CheckLicense();
				if (stateOfExistingLicense != LicenseManager.LicenseStatus.LicenseValid)
					return true;
				if (_license.ValidUntil.AddDays(-1) < startOfNextMonth)
				{
					if (_license.CreatedOn > startOfThisMonth)
					{
						return false;
					}
					return true;
				}
				return false;
			});
		}

		public virtual byte[] GetBackendToken()
		{
			return _licenseLock.ExecuteWithReadLock(() =>
			{
				if (_license == null)
					return null;
				return _license.BackendLoginToken;
			});
		}

		public bool DoTheRandomLauncherIdsMatch()
		{
			if (_license == null)
				return false;
			var randomLauncherIdOfFile = _licenseLock.ExecuteWithReadLock(() =>
			{
				return _license.RandomLauncherID;
			});
			return LicenseManager.GetRandomizedLauncherID().SequenceEqual(randomLauncherIdOfFile);
		}

		public DateTime? GetLicenseValidity()
		{
			var lic = _licenseLock.ExecuteWithReadLock(() =>
			{
				// DateTime.MinValue marks a missing license, and the caller turns it into null.
				return _license != null ? _license.ValidUntil : DateTime.MinValue;
			});
			if (lic == DateTime.MinValue)
			{
				return null;
			}
			return lic;
		}

		public void SetNewLicense(LauncherLicense license)
		{
			// The file is written before the field is set, so if the write throws, the license in
			// memory stays as it was.
			_licenseLock.ExecuteWithWriteLock(() =>
			{
				// write new license to file
				LicenseManager.WriteLicenseToFile(_serializerManager, _pathFinder.LicensePath, license);
				_license = license;
			});
		}

		public LauncherLicense GetLicense()
		{
			return _license;
		}

		public bool HasBelvoraLicenseFor(GameType game)
		{
			// Only Huxley1 can have a Belvora licence, and that comes from the Huxley1_Belvora game
			// entry.
			return game == GameType.Huxley1 && HasGameLicense(GameType.Huxley1_Belvora);
		}
	}
}
