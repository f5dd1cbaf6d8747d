/*
 * Checks SettingsManager against a PathFinder rooted in a temp folder that each test instance
 * creates and Dispose deletes: lines read from the settings file and the offset given to
 * RegisterSettingsAndOffset come back from GetClientSettings and GetPlayerOffset, and with no file
 * ReadSettingsFromFile returns what was registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using ZalvaNor.LauncherCore.Util;
using ZalvaNor.Math;
using ZalvaNor.YggBifrost.Networking;

namespace ZalvaNor.Tests
{
    /// <summary>
    /// SettingsManager: the settings lines and seat offset a game client is given at its handshake.
    /// </summary>
    public class SettingsManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string _directory = Directory.CreateTempSubdirectory("ZalvaNorSettings_").FullName;
        private readonly PathFinder _pathFinder;

        public SettingsManagerTests()
        {
            _pathFinder = new PathFinder(33533, _directory);
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void ClientGetsTheSettingsFileAndTheSeatOffsetItWasRegisteredWith()
        {
            // The fresh temp root has no settings folder, so it is created before the file is
            // written.
            Directory.CreateDirectory(_pathFinder.SettingsDirectory);
            File.WriteAllLines(_pathFinder.GetPathToSettingsFile(), new[] { "Difficulty=2", "Language=de" });
            var settingsManager = new SettingsManager(_pathFinder);

            var settings = settingsManager.ReadSettingsFromFile();
            settingsManager.RegisterSettingsAndOffset(settings, new Vector3(0.5f, 0f, 1.5f));

            Assert.Equal(new[] { "Difficulty=2", "Language=de" }, settingsManager.GetClientSettings());
            Assert.Equal(new Vector3(0.5f, 0f, 1.5f), settingsManager.GetPlayerOffset());
        }

        [Fact]
        public void WithoutSettingsFileTheRegisteredSettingsStay()
        {
            var settingsManager = new SettingsManager(_pathFinder);
            settingsManager.RegisterSettingsAndOffset(new List<string> { "Seat=4" }, Vector3.Up);

            // No settings file exists in this test's folder, so the result is the list registered
            // just above.
            Assert.Equal(new[] { "Seat=4" }, settingsManager.ReadSettingsFromFile());
        }
    }
}
