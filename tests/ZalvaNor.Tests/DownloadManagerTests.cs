using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Xunit;
using ZalvaNor.LauncherCore.Networking;
using ZalvaNor.YggBifrost.Networking;
using static ZalvaNor.LauncherCore.Networking.DownloadManagerCore;

namespace ZalvaNor.Tests
{
    /// <summary>
    /// DownloadManagerCore's part of a launcher self-update: it starts Updater.exe from the unzipped launcher folder
    /// with the launcher's folder and exe, then tells the launcher to close. The launchers' download managers
    /// (ClientLauncher, MasterLauncher) derive from it; here a small subclass calls it the same way. Updater.exe is a script that writes
    /// down its arguments.
    /// </summary>
    public class DownloadManagerTests : IDisposable
    {
        private readonly string _directory = Directory.CreateTempSubdirectory("ZalvaNorUpdate_").FullName + "/";
        private readonly UpdatingDownloadManager _downloadManager = new UpdatingDownloadManager(new PathFinder(33533, ""));
        private readonly BlockingCollection<DownloadManagerState> _states = new BlockingCollection<DownloadManagerState>();

        public DownloadManagerTests()
        {
            _downloadManager.DownloadManagerStateChangeAction.Listener.RegisterMasterListener(_states.Add);
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void UpdaterIsStartedWithTheLauncherFolderAndTheLauncherIsToldToClose()
        {
            string arguments = _directory + "arguments.txt";
            File.WriteAllText(_directory + "Updater.exe", $"#!/bin/sh\necho \"$@\" > '{arguments}'\n");
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(_directory + "Updater.exe", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            _downloadManager.Update(_directory);

            Assert.True(_states.TryTake(out var state, 10000));
            Assert.Equal(DownloadManagerState.CloseSoftwareForInstallation, state);
            Assert.True(SpinWait.SpinUntil(() => File.Exists(arguments) && File.ReadAllText(arguments).Length > 0, 10000));
            Assert.StartsWith("'" + AppDomain.CurrentDomain.BaseDirectory + "' '", File.ReadAllText(arguments));
        }

        [Fact]
        public void WithoutUpdaterNothingIsStartedAndTheLauncherKeepsRunning()
        {
            _downloadManager.Update(_directory);

            Assert.False(_states.TryTake(out _, 200));
        }

        private class UpdatingDownloadManager : DownloadManagerCore
        {
            public UpdatingDownloadManager(PathFinder pathFinder) : base(pathFinder)
            {
            }

            public void Update(string pathToUnzippedDirectory) => UpdateLauncherSoftware(pathToUnzippedDirectory);
        }
    }
}
