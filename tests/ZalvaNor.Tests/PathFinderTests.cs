/*
 * Checks the paths PathFinder derives from a local root and a port: license, session, offline
 * data, settings, download, game exe and image paths under the root with forward slashes, a
 * download URL built from the given host and port, and the list of existing CollectedLogs folders.
 */
using System;
using System.IO;
using Xunit;
using ZalvaNor.Belvora.Session;
using ZalvaNor.YggBifrost.Networking;

namespace ZalvaNor.Tests
{
    public class PathFinderTests
    {
        [Fact]
        public void PathsTheOtherPartsUseLieUnderTheLocalPath()
        {
            string root = Path.Combine(Path.GetTempPath(), "paths-" + Guid.NewGuid().ToString("N"));
            var pathFinder = new PathFinder(33533, root);
            // PathFinder is given the root without a separator, and the expected values below are
            // built on it with one added, so root gains the slash only after construction.
            root += "/";
            try
            {
                Assert.Equal(root + "ZalvaNor_License.lcs", pathFinder.LicensePath);
                Assert.Equal(root + "Sessions/Archive/", pathFinder.SessionArchive);
                Assert.Equal(root + "Sessions/SessionIsSaving.tag", pathFinder.SessionSaveActiveTag);
                Assert.Equal(root + "OfflineData/GameData.dat", pathFinder.GameDataFilePath);
                Assert.Equal(root + "Settings/GameSettings.ini", pathFinder.GetPathToSettingsFile());
                Assert.Equal(root + "Downloads/Huxley2/", pathFinder.GetDownloadTargetDirectoryFor(GameType.Huxley2));
                Assert.Equal(root + "Data/Games/Huxley1/Huxley1.exe", pathFinder.GetPathToGameExe(GameType.Huxley1));
                Assert.Equal(root + "Images/HUXLEY_VR_huxmanji_512x512.jpg", pathFinder.GetImagePath(GameType.Huxmanji));
                // HuxleyTutorial has no image, so GetImagePath returns null for it.
                Assert.Null(pathFinder.GetImagePath(GameType.HuxleyTutorial));
                Assert.Equal("http://127.0.0.1:33533/ZalvaNor/Downloads/Huxley1.zip", pathFinder.GetDownloadUrl(GameType.Huxley1, "127.0.0.1"));

                // Only the played games' CollectedLogs folders that exist are listed.
                Directory.CreateDirectory(root + "Data/Games/Huxley2/CollectedLogs");
                // A HuxleyTutorial CollectedLogs folder exists too, yet it is not expected in the
                // list below.
                Directory.CreateDirectory(root + "Data/Games/HuxleyTutorial/CollectedLogs");
                Assert.Equal(new[] { root + "Data/Games/Huxley2/CollectedLogs/" }, pathFinder.GetCollectedLogDirectories());
            }
            finally
            {
                // The root only exists if the test got as far as creating folders under it.
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }
    }
}
