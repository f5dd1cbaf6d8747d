/*
 * Holds the game setting lines and a player offset behind one read/write lock.
 * RegisterSettingsAndOffset replaces both values, and ReadSettingsFromFile reloads the lines from
 * the settings file when that file exists. The getters return a copy of the list and the offset
 * under a read lock. The class also decides whether a given game must have its clients started
 * sequentially.
 */
using ZalvaNor.Math;
using ZalvaNor.YggBifrost.Networking;
using System.Collections.Generic;
using System.IO;

namespace ZalvaNor.LauncherCore.Util
{
    public class SettingsManager
    {
        private YggBifrost.Networking.PathFinder _pathFinder = null;
        private List<string> _gameSettings = new List<string>();
        private Vector3 _playerOffset = Vector3.Zero;
        /// <summary>
        /// NoRecursion means a lambda holding this lock must not take it again, which is why
        /// GetClientSettings is called only after the write lock in ReadSettingsFromFile is
        /// released.
        /// </summary>
        private ZalvaNor.Util.SmartReadWriteLock _settingsLock = new ZalvaNor.Util.SmartReadWriteLock(System.Threading.LockRecursionPolicy.NoRecursion);

        public SettingsManager(PathFinder pathFinder)
        {
            _pathFinder = pathFinder;
        }

        public void RegisterSettingsAndOffset(List<string> gameSettings, Vector3 playerOffset)
        {
            _settingsLock.ExecuteWithWriteLock(() =>
            {
                // The caller's list is stored by reference, not copied, so later changes the
                // caller makes to that list show up here.
                _gameSettings = gameSettings;
                _playerOffset = playerOffset;
            });
        }

        public List<string> ReadSettingsFromFile()
        {
            //Check if the settings file exists
            string settingsFilePath = _pathFinder.GetPathToSettingsFile();

            _settingsLock.ExecuteWithWriteLock(() =>
            {
                // If the file is missing, the previous settings are left untouched and are what
                // gets returned.
                if (File.Exists(settingsFilePath))
                {
                    // Each line of the file becomes one setting; an empty file yields an empty
                    // list.
                    _gameSettings = new List<string>(File.ReadAllLines(settingsFilePath));
                }
            });

            ZalvaNor.Util.Log.LogInfo($"Read {_gameSettings.Count} setting lines!");
            // Returns a fresh copy taken under a read lock, not the field that was just assigned.
            return GetClientSettings();
        }

        /// <summary>
        /// This function is necessary because some clients need to be run with started the previous application to still function correctly.
        /// </summary>
        /// <param name="gameToStart"></param>
        /// <returns></returns>
        public bool DoWeNeedToStartClientsSequentially(Belvora.Session.GameType gameToStart)
        {
            // Only RiftPong returns true; every other game type returns false.
            return gameToStart == Belvora.Session.GameType.RiftPong;
        }

        public List<string> GetClientSettings()
        {
            return _settingsLock.ExecuteWithReadLock(() =>
            {
                // Copies the list so callers cannot change the stored settings through the
                // returned list.
                return new List<string>(this._gameSettings);
            });
        }

        public Vector3 GetPlayerOffset()
        {
            return _settingsLock.ExecuteWithReadLock(() =>
            {
                return this._playerOffset;
            });
        }
    }
}
