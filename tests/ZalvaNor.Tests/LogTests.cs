/*
 * Checks that a line logged through Log.LogInfo, with Log.InfoOutput pointed at
 * LogToFile.WriteToLogFile and LogToFile.LOCAL_DIRECTORY pointed at a fresh temp folder, ends up
 * in a file under DebugLogs and a folder named for the UTC date. Both statics are restored in a
 * finally, so later tests see the old values.
 */
using System;
using System.IO;
using ZalvaNor.Util;
using Xunit;

namespace ZalvaNor.Tests
{
    public class LogTests
    {
        [Fact]
        public void LoggedLineLandsInTheDatedDebugLogsFolderOfTheLocalDirectory()
        {
            // A directory as the registry gives it, without a trailing separator.
            string directory = Path.Combine(Path.GetTempPath(), "ZalvaNorLog_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string oldDirectory = LogToFile.LOCAL_DIRECTORY;
            string marker = "log line " + Guid.NewGuid();
            Action<string> oldOutput = Log.InfoOutput;
            try
            {
                LogToFile.LOCAL_DIRECTORY = directory;
                Log.InfoOutput = LogToFile.WriteToLogFile;
                Log.LogInfo(marker);
            }
            finally
            {
                Log.InfoOutput = oldOutput;
                LogToFile.LOCAL_DIRECTORY = oldDirectory;
            }
            try
            {
                string dateFolder = Path.Combine(directory, "DebugLogs", DateTime.UtcNow.ToString("yyyy-MM-dd"));
                Assert.True(Directory.Exists(dateFolder));
                // Any file in the date folder may hold the line; the Guid in the marker keeps
                // lines from other runs from matching.
                Assert.Contains(Directory.GetFiles(dateFolder), file => File.ReadAllText(file).Contains(marker));
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
