using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;
using YggdrasilBivrost.Util;

namespace ZalvaNor.Tests
{
    [Collection("SerializerManager")]
    public class LogUploadTests
    {
        /// <summary>
        /// A log folder still to be zipped, an error zip waiting for upload, and an uploaded zip older than 28
        /// days, in a game's CollectedLogs folder.
        /// </summary>
        private static string SeedLogs(string root)
        {
            string logs = Path.Combine(root, "Data", "Games", "Huxley1", "CollectedLogs") + "/";
            Directory.CreateDirectory(logs + "Huxley1_StartTime_3");
            File.WriteAllText(logs + "Huxley1_StartTime_3/log.txt", "a log");
            using (var zip = ZipFile.Open(logs + "Huxley1_StartTime_2_E.zip", ZipArchiveMode.Create))
                zip.CreateEntry("error.txt");
            File.WriteAllText(logs + "Huxley1_StartTime_1_U.zip", "old");
            File.SetLastWriteTimeUtc(logs + "Huxley1_StartTime_1_U.zip", DateTime.UtcNow.AddDays(-30));
            return logs;
        }

        /// <summary>
        /// As the login view: zip the log folders, ask the backend if logs are waiting, upload when it allows
        /// it. Returns when the old zips have been removed, which ends either way.
        /// </summary>
        private static void RunAsTheLoginView(LogUploadManager manager)
        {
            var oldZipsDeleted = new TaskCompletionSource<bool>();
            manager.AllOldLogsDeleted.Listener.RegisterMasterListener(done => oldZipsDeleted.TrySetResult(done));
            manager.ReceivedLogUploadResponseFromBackendAction.Listener.RegisterMasterListener(allowed =>
            {
                if (allowed) manager.SendLogsToBackend();
            });
            manager.AllLogFolderZipped.Listener.RegisterSingleUseMasterListener(zipped =>
            {
                if (manager.CheckIfLogsNeedToBeUploaded()) manager.SendLogsReadyForUploadMessage();
                else manager.DeleteOldZips();
            });
            Assert.True(manager.StartZippingLogFolders());
            Assert.True(YggLink.Await(oldZipsDeleted));
        }

        [Fact]
        public void LogsAreZippedUploadedAndRenamedAndOldZipsDeleted()
        {
            using var link = new YggLink();
            link.LogIn(YggLink.Mail, YggLink.Password);
            string logs = SeedLogs(link.Root);
            var manager = new LogUploadManager(link.Connection, null, YggLink.Mail, new List<string> { logs });
            var allUploaded = new TaskCompletionSource<bool>();
            manager.AllLogsUploadedAction.Listener.RegisterMasterListener(success => allUploaded.TrySetResult(success));

            RunAsTheLoginView(manager);

            Assert.True(YggLink.Await(allUploaded));
            Assert.False(Directory.Exists(logs + "Huxley1_StartTime_3"));
            Assert.True(File.Exists(logs + "Huxley1_StartTime_3.zip"));
            Assert.True(File.Exists(logs + "Huxley1_StartTime_2_U.zip"));
            Assert.False(File.Exists(logs + "Huxley1_StartTime_2_E.zip"));
            Assert.False(File.Exists(logs + "Huxley1_StartTime_1_U.zip"));
            // The backend holds a new zip with the original error zip in it, under the name without StartTime_ and _E.
            using var stored = ZipFile.OpenRead(Path.Combine(link.DataFolder, "Logs", "Huxley1_2.zip"));
            Assert.Equal("Huxley1_StartTime_2_E.zip", Assert.Single(stored.Entries).Name);
        }

        [Fact]
        public void RefusedLogsAreFlaggedAndOldZipsDeleted()
        {
            using var link = new YggLink();
            link.LogIn(YggLink.Mail, YggLink.Password);
            string logs = SeedLogs(link.Root);
            // The stand-in grants log uploads to known accounts only.
            var manager = new LogUploadManager(link.Connection, null, "unknown@arcade.test", new List<string> { logs });

            RunAsTheLoginView(manager);

            Assert.True(File.Exists(logs + "Huxley1_StartTime_2_X.zip"));
            Assert.False(File.Exists(logs + "Huxley1_StartTime_2_E.zip"));
            Assert.False(File.Exists(logs + "Huxley1_StartTime_1_U.zip"));
            Assert.False(Directory.Exists(Path.Combine(link.DataFolder, "Logs")));
        }
    }
}
