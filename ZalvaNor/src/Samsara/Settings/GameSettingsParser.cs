/*
 * Turns a list of key=value text lines into a GameSettings object, and lets such objects be
 * printed and compared. ParseGameSettings drops comment lines and strips spaces and tabs. It then
 * splits each line at '=' and routes the value by its key into one of four typed dictionaries
 * seeded with defaults. After all lines are read, the dictionaries are copied field by field into
 * a new GameSettings. Unknown keys, malformed lines and values that fail to parse are ignored, so
 * the affected field keeps its default.
 */
namespace Samsara.Settings
{
    using global::System.Linq;
    using global::System.Collections.Generic;

    /// <summary>
    /// Plain data holder with public fields; the initializers here are exactly what
    /// ParseGameSettings returns for an empty list.
    /// </summary>
    public class GameSettings
    {
        /// <summary>
        /// After parsing, null means the key never appeared, while a key with an empty value gives
        /// an empty array instead.
        /// </summary>
        public string[] GameServers;
        public string[] HighScoreServers;
        public string[] NetworkPowerPorts;
        public string NetworkPowerIP = string.Empty;
        public string UbisoftServerOverwriteIp = string.Empty;
        
        public int AudioVolume = 65;
        public int BatteryWarningLevel = 20;
        public int GameTime = 44;
        public bool DisableSteamVROverride = false;
        public bool RestoreSteamVROnQuit = true;
        public bool PlotBelvoraSession = false;
        public bool UseVoiceOverIp = false;
        public bool UseHints = true;
        public bool StartInUbisoftMode = false;
        public bool StartInLauncherMode = false;
        public bool StartInDevMode = false;

        /// <summary>
        /// Builds a dump with one line per field; each array shows its length (or "null") and then
        /// its items numbered from 1, each followed by ", ", so {"a","b"} prints as "GameServers: 2
        /// [1: a, 2: b, ]".
        /// </summary>
        public override string ToString()
        {
            string str = "[GameSettings]\n";
            str += "GameServers: " + (GameServers?.Length.ToString() ?? "null");
            str += " [";
            // When the array is null, the lifted comparison i < null is false, so the loop body
            // never runs.
            for (var i = 0; i < GameServers?.Length; i++)
            {
                str += string.Format("{0}: {1}, ", i + 1, GameServers[i]);
            }
            str += "]\nHighScoreServers: " + (HighScoreServers?.Length.ToString() ?? "null");
            str += " [";
            for (var i = 0; i < HighScoreServers?.Length; i++)
            {
                str += string.Format("{0}: {1}, ", i + 1, HighScoreServers[i]);
            }
            str += "]\nNetworkPowerPorts: " + (NetworkPowerPorts?.Length.ToString() ?? "null");
            str += " [";
            for (var i = 0; i < NetworkPowerPorts?.Length; i++)
            {
                str += string.Format("{0}: {1}, ", i + 1, NetworkPowerPorts[i]);
            }
            str += "]\nNetworkPowerIP: " + NetworkPowerIP;
            str += string.Format("\nAudioVolume: {0}", AudioVolume);
            str += "\nUbisoftServerOverwriteIp: " + UbisoftServerOverwriteIp;
            str += string.Format("\nBatteryWarningLevel: {0}", BatteryWarningLevel);
            str += string.Format("\nGameTime: {0}", GameTime);
            str += string.Format("\nDisableSteamVROverride: {0}", DisableSteamVROverride);
            str += string.Format("\nRestoreSteamVROnQuit: {0}", RestoreSteamVROnQuit);
            str += string.Format("\nPlotBelvoraSession: {0}", PlotBelvoraSession);
            str += string.Format("\nUseVoiceOverIp: {0}", UseVoiceOverIp);
            str += string.Format("\nUseHints: {0}", UseHints);
            str += string.Format("\nStartInUbisoftMode: {0}", StartInUbisoftMode);
            str += string.Format("\nStartInLauncherMode: {0}", StartInLauncherMode);
            str += string.Format("\nStartInDevMode: {0}", StartInDevMode);
            return str;
        }

        /// <summary>
        /// Returns true only when every scalar field matches and each array pair is either both
        /// null or equal item by item in the same order; other must be non-null.
        /// </summary>
        public bool IsEqual(GameSettings other)
        {
            if (   NetworkPowerIP != other.NetworkPowerIP
                || UbisoftServerOverwriteIp != other.UbisoftServerOverwriteIp
                || AudioVolume != other.AudioVolume
                || BatteryWarningLevel != other.BatteryWarningLevel
                || GameTime != other.GameTime
                || DisableSteamVROverride != other.DisableSteamVROverride
                || RestoreSteamVROnQuit != other.RestoreSteamVROnQuit
                || PlotBelvoraSession != other.PlotBelvoraSession
                || UseVoiceOverIp != other.UseVoiceOverIp
                || UseHints != other.UseHints
                || StartInUbisoftMode != other.StartInUbisoftMode
                || StartInLauncherMode != other.StartInLauncherMode
                || StartInDevMode != other.StartInDevMode)
            {
                return false;
            }
            // Three cases: one side null and the other not means unequal; both null counts as
            // equal; otherwise SequenceEqual compares items in order, so {a,b} and {b,a} differ.
            if ((GameServers == null && other.GameServers != null) || (GameServers != null && other.GameServers == null) || (GameServers == null && other.GameServers == null ? false : !GameServers.SequenceEqual(other.GameServers)))
            {
                return false;
            }
            if ((HighScoreServers == null && other.HighScoreServers != null) || (HighScoreServers != null && other.HighScoreServers == null) || (HighScoreServers == null && other.HighScoreServers == null ? false : !HighScoreServers.SequenceEqual(other.HighScoreServers)))
            {
                return false;
            }
            if ((NetworkPowerPorts == null && other.NetworkPowerPorts != null) || (NetworkPowerPorts != null && other.NetworkPowerPorts == null) || (NetworkPowerPorts == null && other.NetworkPowerPorts == null ? false : !NetworkPowerPorts.SequenceEqual(other.NetworkPowerPorts)))
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Stateless; the constants are the exact keys that settings lines must use.
    /// </summary>
    public class GameSettingsParser
    {
        /// <summary>
        /// Keys built only from nameof follow a rename of the matching field; the others, such as
        /// "HighscoreServers", "FixedVolume" or "GameTimeRemaining", differ from their field names,
        /// and every key is matched case-sensitively.
        /// </summary>
        public const string gameServersPrefix = nameof(GameSettings.GameServers);
        public const string highscoreServersPrefix = "HighscoreServers";
        public const string networkPowerPortsPrefix = nameof(GameSettings.NetworkPowerPorts);
        public const string networkPowerIPPrefix = nameof(GameSettings.NetworkPowerIP);

        public const string volumePrefix = "Fixed" + "Volume";
        public const string batteryWarningPrefix = nameof(GameSettings.BatteryWarningLevel);
        public const string gameTimePrefix = nameof(GameSettings.GameTime) + "Remaining";
        public const string disableSteamVROverridePrefix = nameof(GameSettings.DisableSteamVROverride);
        public const string restoreSteamVROnQuitPrefix = nameof(GameSettings.RestoreSteamVROnQuit);
        public const string plotBelvoraPrefix = "PlotBelvora";
        public const string useVoiceOverIpPrefix = "UseVoiceOverIP";
        public const string useHintsPrefix = nameof(GameSettings.UseHints);
        public const string startInUbisoftModePrefix = "Ubisoft" + "Mode";
        public const string startInLauncherModePrefix = "Launcher" + "Mode";
        public const string startInDevModePrefix = "Dev" + "Mode";
        public const string ubisoftServerOverwriteIpPrefix = "SpecialUbisoftServerIpForTestingNeverCommitThis";

        /// <summary>
        /// Mutates the caller's list in place: comment lines are removed and every remaining entry
        /// has its spaces and tabs stripped. An empty list returns a fresh GameSettings before any
        /// dictionary is built.
        /// </summary>
        public static GameSettings ParseGameSettings(List<string> settings)
        {
            GameSettings parsedSettings = new GameSettings();

            if (settings.Count <= 0)
            {
                return parsedSettings;
            }

            // Define default values
            // Arrays
            Dictionary<string, string[]> arrayDefaults = new Dictionary<string, string[]>
            {
                { gameServersPrefix, null },
                { highscoreServersPrefix, null },
                { networkPowerPortsPrefix, null }
            };

            // Each dictionary maps a key to its default and is overwritten as lines are read, so a
            // key that appears twice keeps its last valid value. These defaults must match the
            // GameSettings initializers, or an empty list and a list lacking the key would give
            // different results.
            Dictionary<string, string> stringDefaults = new Dictionary<string, string>
            {
                { networkPowerIPPrefix, string.Empty },
                { ubisoftServerOverwriteIpPrefix, string.Empty }
            };

            // Numbers
            Dictionary<string, int> numberDefaults = new Dictionary<string, int>
            {
                 { volumePrefix, 65 },
                 { batteryWarningPrefix, 20 },
                 { gameTimePrefix, 44 }
            };

            // Booleans
            Dictionary<string, bool> boolDefaults = new Dictionary<string, bool>
            {
                { disableSteamVROverridePrefix, false },
                { restoreSteamVROnQuitPrefix, true },
                { plotBelvoraPrefix, false },
                { useVoiceOverIpPrefix, false },
                { useHintsPrefix, true },
                { startInUbisoftModePrefix, false },
                { startInDevModePrefix, false },
                { startInLauncherModePrefix, false }
            };

            char keyValueSeparator = '=';
            char[] arrayItemSeparator = { ',' };
            // Only entries whose very first characters are "//" are dropped. An indented comment
            // survives, but after stripping its key begins with "//" and never matches, so it is
            // ignored anyway.
            string commentPrefix = "//";

            // remove comments
            settings.RemoveAll(s => s.StartsWith(commentPrefix));

            // remove whitespaces
            for (int i = 0; i < settings.Count; i++)
            {
                // Removes every space and tab, including those inside values, so "GameServers = a,
                // b" becomes "GameServers=a,b"; other whitespace characters are left as they are.
                settings[i] = settings[i].Replace(" ", string.Empty).Replace("\t", string.Empty);
            }

            foreach (var line in settings)
            {
                // Exactly one '=' is required: "GameTime" splits into one part and "a=b=c" into
                // three, and both are skipped.
                var parsedLine = line.Split(keyValueSeparator);
                if (parsedLine.Length != 2)
                {
                    continue;
                }

                // Array Setting
                if (arrayDefaults.ContainsKey(parsedLine[0]))
                {
                    // Empty items are discarded, so "GameServers=a,,b," gives {a, b} and
                    // "GameServers=" gives an empty array rather than null.
                    arrayDefaults[parsedLine[0]] = parsedLine[1].Split(arrayItemSeparator, global::System.StringSplitOptions.RemoveEmptyEntries);
                    continue;
                }
                else if (stringDefaults.ContainsKey(parsedLine[0]))
                {
                    // The text is stored as written with no format check, and an empty value
                    // replaces the default with an empty string.
                    stringDefaults[parsedLine[0]] = parsedLine[1];
                    continue;
                }

                // Number Setting
                if (numberDefaults.ContainsKey(parsedLine[0]))
                {
                    int parsedValue;
                    // A value that fails int.TryParse, such as "65%" or an empty value, leaves the
                    // previous value in place; no range is enforced, so "FixedVolume=500" is
                    // stored as 500.
                    if (int.TryParse(parsedLine[1], out parsedValue))
                    {
                        numberDefaults[parsedLine[0]] = parsedValue;
                    }
                    continue;
                }

                // Boolean Setting
                if (boolDefaults.ContainsKey(parsedLine[0]))
                {
                    bool parsedValue;
                    // bool.TryParse accepts "true" or "false" in any letter case; anything else,
                    // including "1" or "yes", keeps the earlier value.
                    if (bool.TryParse(parsedLine[1], out parsedValue))
                    {
                        boolDefaults[parsedLine[0]] = parsedValue;
                    }
                    continue;
                }
            }

            // Keys are distinct across the four dictionaries, so each line lands in at most one,
            // and every lookup here succeeds because each key was seeded above.
            parsedSettings.GameServers = arrayDefaults[gameServersPrefix];
            parsedSettings.HighScoreServers = arrayDefaults[highscoreServersPrefix];
            parsedSettings.NetworkPowerPorts = arrayDefaults[networkPowerPortsPrefix];
            
            parsedSettings.NetworkPowerIP = stringDefaults[networkPowerIPPrefix];
            parsedSettings.UbisoftServerOverwriteIp = stringDefaults[ubisoftServerOverwriteIpPrefix];

            parsedSettings.AudioVolume = numberDefaults[volumePrefix];
            parsedSettings.BatteryWarningLevel = numberDefaults[batteryWarningPrefix];
            parsedSettings.GameTime = numberDefaults[gameTimePrefix];
            
            parsedSettings.DisableSteamVROverride = boolDefaults[disableSteamVROverridePrefix];
            parsedSettings.RestoreSteamVROnQuit = boolDefaults[restoreSteamVROnQuitPrefix];
            parsedSettings.PlotBelvoraSession = boolDefaults[plotBelvoraPrefix];
            parsedSettings.UseVoiceOverIp = boolDefaults[useVoiceOverIpPrefix];
            parsedSettings.UseHints = boolDefaults[useHintsPrefix];
            parsedSettings.StartInUbisoftMode = boolDefaults[startInUbisoftModePrefix];
            parsedSettings.StartInDevMode = boolDefaults[startInDevModePrefix];
            parsedSettings.StartInLauncherMode = boolDefaults[startInLauncherModePrefix];

            return parsedSettings;
        }
    }
}
