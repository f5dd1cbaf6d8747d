/*
 * Writes a small settings file into a fresh temp directory, parses it, changes five values and
 * hands them to GameSettingsUpdater, then polls the file until a new parse matches. The update
 * runs asynchronously, so every check on the file's contents comes only after WaitForSettings has
 * seen the expected values. The temp directory is deleted in finally whether or not the wait
 * succeeds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Samsara.Settings;
using ZalvaNor.Settings;
using Xunit;

namespace ZalvaNor.Tests
{
    public class GameSettingsTests
    {
        /// <summary>
        /// Mixes a comment line and an extra key, SomethingElse, in with the known keys, so the
        /// first test can check that a rewrite keeps both.
        /// </summary>
        private static readonly string[] IniLines =
        {
            "// settings of the game",
            "NetworkPowerIP = 127.0.0.1",
            "NetworkPowerPorts = 5000, 5001",
            "FixedVolume = 65",
            "GameTimeRemaining = 44",
            "UseHints = true",
            "SomethingElse = kept",
        };

        private static GameSettings Parse(string path) => GameSettingsParser.ParseGameSettings(File.ReadAllLines(path).ToList());

        /// <summary>The update runs on a background thread: waits until the file parses to the expected settings.</summary>
        private static bool WaitForSettings(string path, GameSettings expected)
        {
            // Polls every 20 ms for at most 10 seconds. An IOException, as when the file is
            // briefly missing or busy while being rewritten, just counts as not yet.
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                try
                {
                    if (File.Exists(path) && Parse(path).IsEqual(expected))
                        return true;
                }
                catch (IOException) { }
                Thread.Sleep(20);
            }
            return false;
        }

        private static GameSettings ChangedSettings(string path)
        {
            GameSettings settings = Parse(path);
            // Checks the starting parse first, so a failure here points at the parser and not at
            // the updater. FixedVolume = 65 is expected to come back as AudioVolume.
            Assert.Equal(new[] { "5000", "5001" }, settings.NetworkPowerPorts);
            Assert.Equal(65, settings.AudioVolume);
            settings.AudioVolume = 80;
            settings.GameTime = 30;
            settings.UseHints = false;
            settings.UseVoiceOverIp = true;
            settings.NetworkPowerPorts = new[] { "6000" };
            return settings;
        }

        [Fact]
        public void UpdateRewritesTheFileAndANewParseGivesTheNewValues()
        {
            string directory = Directory.CreateTempSubdirectory("ZalvaNorSettings_").FullName;
            try
            {
                string path = Path.Combine(directory, "GameSettings.ini");
                File.WriteAllLines(path, IniLines);
                GameSettings updated = ChangedSettings(path);

                GameSettingsUpdater.StartGameSettingsUpdate(path, updated);

                Assert.True(WaitForSettings(path, updated));
                string text = File.ReadAllText(path);
                Assert.Contains("// settings of the game", text);
                Assert.Contains("SomethingElse = kept", text);
                // The bool is expected in .NET's capitalised form True, not the lower-case true of
                // the input lines.
                Assert.Contains("UseVoiceOverIP = True", text);
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void LeftOverTempFileFromAnEarlierRunDoesNotBlockTheUpdate()
        {
            string directory = Directory.CreateTempSubdirectory("ZalvaNorSettings_").FullName;
            try
            {
                string path = Path.Combine(directory, "GameSettings.ini");
                File.WriteAllLines(path, IniLines);
                // A stale tempSettings.ini beside the settings file must not stop the update from
                // completing within the wait.
                File.WriteAllText(Path.Combine(directory, "tempSettings.ini"), "half written");
                GameSettings updated = ChangedSettings(path);

                GameSettingsUpdater.StartGameSettingsUpdate(path, updated);

                Assert.True(WaitForSettings(path, updated));
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
