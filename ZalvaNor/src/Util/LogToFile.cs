/*
 * Appends text lines to a log file under LOCAL_DIRECTORY/DebugLogs/<UTC date>/, using a file name
 * fixed once from the UTC time at type initialization. Writes are dropped while WaitingForFilePath
 * is true; otherwise they run inside _lock.ExecuteWithLock.
 */
using System;
using System.IO;

namespace ZalvaNor.Util
{
    public class LogToFile
    {
        private static bool _waitingForFilePath = false;
        public static bool WaitingForFilePath
        {
            get => _waitingForFilePath;
            set
            {
                // Only a change of value has any effect; switching to false logs the time details
                // through Log's info output.
                if (value == _waitingForFilePath)
                    return;

                _waitingForFilePath = value;
                if (!_waitingForFilePath)
                {
                    Log.AddTimeInfo();
                }
            }
        }

        public static string LOCAL_DIRECTORY { get; set; } = "./";
        public static string LOG_DIRECTORY => Path.Combine(LOCAL_DIRECTORY, "DebugLogs/");

        /// <summary>
        /// Recomputed on every call, so a write after UTC midnight goes to a new date folder while
        /// keeping the same file name.
        /// </summary>
        public static string OUTPUT_FILE_PATH => LOG_DIRECTORY + DateTime.UtcNow.ToString("yyyy-MM-dd") + "/";
        public static string OUTPUT_FILE_NAME { get; } = $"{DateTime.UtcNow:yyyy-MM-dd_HH.mm.ss}.txt";

        private static SmartLock _lock = new SmartLock();

        public static void WriteToLogFile(string content)
        {
            if (_waitingForFilePath)
                return;

            _lock.ExecuteWithLock(() => {
                if (!Directory.Exists(OUTPUT_FILE_PATH))
                {
                    Directory.CreateDirectory(OUTPUT_FILE_PATH);
                }

                var filePath = OUTPUT_FILE_PATH + OUTPUT_FILE_NAME;

                if (!File.Exists(filePath))
                {
                    File.Create(filePath).Dispose();
                }

                File.AppendAllText(filePath, content + "\n");
            });
        }
    }
}
