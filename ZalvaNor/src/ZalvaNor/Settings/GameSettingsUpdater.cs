/*
 * Writes updated game settings into a line-based KEY = VALUE settings file on a worker thread.
 * StartGameSettingsUpdate queues a request and starts one worker if none is running. The worker
 * drains the queue oldest first. For each request it copies the file to a temp file, reads the
 * lines, rewrites the temp file with new values plus any missing required keys, then replaces the
 * original with it. The queue and the thread field are only touched under one write lock, which
 * keeps a second worker from starting while one is still draining.
 */
using ZalvaNor.Util;
using Samsara.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ZalvaNor.Settings
{
    public static class GameSettingsUpdater
    {
        /// <summary>
        /// These settings exist wether or not the case. If they dont exist, set them to default.
        /// </summary>
        private static readonly List<String> _mustHaveSettings = new List<string>()
        {
            "NetworkPowerIP",
            "NetworkPowerPorts",
            "FixedVolume",
            "UseVoiceOverIP",
            "UseHints"
        };

        private class UpdateInformation
        {
            public string PathToSettingsFile;
            public GameSettings Settings;
        }

        /// <summary>
        /// Pending requests in arrival order; several requests for the same path are applied one
        /// after another, so the last one queued ends up in the file.
        /// </summary>
        private static List<UpdateInformation> _taskList = new List<UpdateInformation>();
        /// <summary>
        /// Null exactly when no worker is running; set and cleared only under _threadLock.
        /// </summary>
        private static Thread _settingsUpdateThread = null;
        private static SmartReadWriteLock _threadLock = new SmartReadWriteLock();

        public static void StartGameSettingsUpdate(String pathToSettingsFile, GameSettings updatedSettings)
        {
            // Adding the task and checking the thread share one critical section with the worker's
            // empty check. A task queued just as the worker finds the queue empty is therefore
            // either taken by it or starts a fresh thread.
            _threadLock.ExecuteWithWriteLock(() =>
            {
                _taskList.Add(new UpdateInformation() { PathToSettingsFile = pathToSettingsFile, Settings = updatedSettings });

                if (_settingsUpdateThread == null)
                {
                    // A new Thread is a foreground thread by default, so queued updates keep the
                    // process alive until they are written.
                    _settingsUpdateThread = new Thread(ThreadMainLoop);
                    _settingsUpdateThread.Start();
                }
            });
        }

        private static void ThreadMainLoop()
        {
            while (true)
            {
                UpdateInformation currentTask = _threadLock.ExecuteWithWriteLock(() =>
                {
                    if (_taskList.Count == 0)
                    {
                        // Clearing the field in the same lock as the empty check is what lets the
                        // next StartGameSettingsUpdate start a new worker.
                        _settingsUpdateThread = null;
                        return null;
                    }

                    UpdateInformation task = _taskList[0];
                    _taskList.RemoveAt(0);

                    return task;
                });

                if (currentTask == null)
                    break;

                // The file work runs outside the lock, so new requests can be queued while it
                // runs.
                UpdateGameSettings(currentTask.PathToSettingsFile, currentTask.Settings);
            }
        }

        private static void UpdateGameSettings(String pathToSettingsFile, GameSettings updatedSettings)
        {
            // A missing file is logged and the request dropped; no settings file is created here.
            if (!File.Exists(pathToSettingsFile))
            {
                Log.LogError($"[GameSettingsUpdater] Could not update the game settings because no settings file was found at {pathToSettingsFile}");
                return;
            }

            Log.LogInfo($"[GameSettingsUpdater] Updating the game settings at {pathToSettingsFile}");
            StreamReader reader = null;
            try
            {
                // The temp file sits next to the settings file; one left over from an earlier run is
                // overwritten.
                string pathToTemp = Path.Combine(Path.GetDirectoryName(pathToSettingsFile), "tempSettings.ini");
                File.Copy(pathToSettingsFile, pathToTemp, true);

                // read old settings
                List<String> oldSettings = new List<String>();
                // Lines are read from the copy, which UpdateSettingsInFile then overwrites with
                // the new content.
                reader = new StreamReader(pathToTemp);
                while (!reader.EndOfStream)
                {
                    oldSettings.Add(reader.ReadLine());
                }
                reader.Close();

                // create new file
                if (UpdateSettingsInFile(pathToTemp, oldSettings, _mustHaveSettings, updatedSettings))
                {
                    // The original is replaced only after the temp file was fully written and
                    // closed; when writing fails, the original stays untouched.
                    File.Delete(pathToSettingsFile);
                    File.Move(pathToTemp,pathToSettingsFile);
                    Log.LogInfo($"[GameSettingsUpdater] Updating the game settings was successful!");
                }
                else
                    Log.LogInfo($"[GameSettingsUpdater] Updating the game settings failed!");
                // After a successful move the temp path no longer exists, and File.Delete does not
                // throw for a missing file, so this only removes a temp file left by a failed
                // write.
                File.Delete(pathToTemp);
            }
            catch (Exception e)
            {
                Log.LogError($"[GameSettingsUpdater] An error occurred when updating the settings: {e}");
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        /// <summary>
        /// Overwrites tempSettingsPath with oldSettings as rewritten. Any exception, including one
        /// from reading updatedSettings, is logged and turned into false.
        /// </summary>
        private static bool UpdateSettingsInFile(String tempSettingsPath, List<String> oldSettings, List<String> mustHaveSettings, GameSettings updatedSettings)
        {
            StreamWriter writer = null;
            try
            {
                char divider = '=';
                char[] vectorDivider = new char[] { ',' };
                String commentStart = "//";

                // Ports "5000" and "5001" build "5000,5001,", and the trim drops the comma to give
                // "5000,5001"; an empty list gives "".
                String ports = "";
                foreach (String port in updatedSettings.NetworkPowerPorts)
                {
                    ports += $"{port}{vectorDivider[0]}";
                }
                ports = ports.Trim(vectorDivider[0]);

                // Keys here replace matching lines anywhere in the file; keys absent from the file
                // are only appended when they are also in mustHaveSettings.
                Dictionary<String, String> newAndUpdatedSettings = new Dictionary<string, string>()
                {
                    { "NetworkPowerIP", updatedSettings.NetworkPowerIP },
                    { "SpecialUbisoftServerIpForTestingNeverCommitThis", updatedSettings.UbisoftServerOverwriteIp },
                    { "NetworkPowerPorts", ports },
                    { "FixedVolume", updatedSettings.AudioVolume.ToString() },
                    { "BatteryWarningLevel", updatedSettings.BatteryWarningLevel.ToString() },
                    { "GameTimeRemaining", updatedSettings.GameTime.ToString() },
                    { "DisableSteamVROverride", updatedSettings.DisableSteamVROverride.ToString() },
                    { "RestoreSteamVROnQuit", updatedSettings.RestoreSteamVROnQuit.ToString() },
                    { "PlotBelvora", updatedSettings.PlotBelvoraSession.ToString() },
                    { "UseVoiceOverIP", updatedSettings.UseVoiceOverIp.ToString() },
                    { "UseHints", updatedSettings.UseHints.ToString() },
                    { "UbisoftMode", updatedSettings.StartInUbisoftMode.ToString() },
                    { "DevMode", updatedSettings.StartInDevMode.ToString() },
                    { "LauncherMode", updatedSettings.StartInLauncherMode.ToString() },
                };

                // Records the keys written from newAndUpdatedSettings so the must-have pass below
                // does not append them a second time.
                HashSet<String> addedSettings = new HashSet<string>();
                writer = new StreamWriter(tempSettingsPath);

                // update existing settings
                foreach (String setting in oldSettings)
                {
                    // comment
                    if (setting.StartsWith(commentStart))
                    {
                        // Lines starting with // are kept verbatim even when they contain '='.
                        writer.WriteLine(setting);
                    }
                    else
                    {
                        // Is 'setting' a 'KEY = VALUE' inline?
                        String[] keyAndValue = setting.Split(divider);
                        // Blank lines and lines without exactly one '=' are copied unchanged; "A =
                        // b=c" splits into three parts and stays as it is.
                        if (keyAndValue.Length != 2)
                        {
                            writer.WriteLine(setting);
                            continue;
                        }

                        // this is a KEY = value inline
                        String key = keyAndValue[0].Trim();

                        // Is a new setting present to overwrite old setting?
                        if (newAndUpdatedSettings.ContainsKey(key))
                        {
                            // The key is written trimmed, with single spaces around '=', so
                            // "FixedVolume=3" becomes "FixedVolume = " plus the new value.
                            // Matching is case-sensitive, and every line with the key is replaced.
                            writer.WriteLine($"{key} {divider} {newAndUpdatedSettings[key]}");
                            addedSettings.Add(key);
                        }
                        // No new value for this setting, keep the old line
                        else
                           writer.WriteLine(setting);
                    }
                }

                // add unset settings
                foreach (String setting in mustHaveSettings)
                {
                    // Every entry of _mustHaveSettings is a key of newAndUpdatedSettings, so the
                    // lookup succeeds for the list passed in here; the NewLine in the string adds
                    // an empty line after each appended setting.
                    if (!addedSettings.Contains(setting))
                    {
                        writer.WriteLine($"{setting} {divider} {newAndUpdatedSettings[setting]}{Environment.NewLine}");
                    }
                }
                // close and return
                writer.Close();
                // Closing before returning flushes the file so the caller can move it; the Close
                // in finally then repeats harmlessly.
                return true;
            }
            catch (Exception e)
            {
                Log.LogError($"[GameSettingsUpdater] An error occurred when changing the setting file: {e}");
                return false;
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }
    }
}
