/*
 * For each test, the constructor builds a fresh temp directory holding a minimal installation: a
 * version file, two content files and an integrity table of their SHA-256 hashes. The table is
 * serialized with the same SerializerManager the handler later reads it with. The tests run
 * GameHandlerCore against the installation, once untouched and once after changing a content file,
 * and check both the verdict and the flag file it leaves. Dispose deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Xunit;
using ZalvaNor.Belvora.Session;
using ZalvaNor.LauncherCore.Logic;
using ZalvaNor.Serialization;
using ZalvaNor.YggBifrost.Networking;

namespace ZalvaNor.Tests
{
    /// <summary>
    /// GameHandlerCore.IsInstallationValid checks an installed game against the SHA-256 table IntegrityCheckData.dat
    /// (InstallationIntegrityChecker) for a game and version listed in the checker's table (ZalvaNor_Core from 1.9.4).
    /// </summary>
    public class InstallationIntegrityTests : IDisposable
    {
        private const GameType Game = GameType.ZalvaNor_Core;

        private readonly string _directory = Directory.CreateTempSubdirectory("ZalvaNorIntegrity_").FullName;
        private readonly PathFinder _pathFinder;
        private readonly SerializerManager _serializerManager = new SerializerManager();
        private readonly string _gamePath;

        public InstallationIntegrityTests()
        {
            _pathFinder = new PathFinder(33533, _directory);
            _gamePath = _pathFinder.GetPathToGame(Game);
            // The Data folder must exist before level.dat is written into it.
            Directory.CreateDirectory(Path.Combine(_gamePath, "Data"));
            // The GameVersion line sets 1.9.4, which must be a version the checker's table lists
            // for this game.
            File.WriteAllText(Path.Combine(_gamePath, "Version.txt"), "Build: 77\nGameVersion: 1.9.4\n");
            File.WriteAllText(Path.Combine(_gamePath, "Game.bin"), "game code");
            File.WriteAllText(Path.Combine(_gamePath, "Data", "level.dat"), "level");
            // Keys are paths relative to the game folder with forward slashes, even for the nested
            // file.
            var hashes = new Dictionary<string, byte[]>
            {
                { "Game.bin", SHA256.HashData(File.ReadAllBytes(Path.Combine(_gamePath, "Game.bin"))) },
                { "Data/level.dat", SHA256.HashData(File.ReadAllBytes(Path.Combine(_gamePath, "Data", "level.dat"))) }
            };
            File.WriteAllBytes(Path.Combine(_gamePath, _pathFinder.IntegrityFileName),
                _serializerManager.GetSerializer<Dictionary<string, byte[]>>().SerializeValue(hashes));
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void InstallationWhoseFilesMatchTheTableIsValid()
        {
            var gameHandler = new GameHandlerCore(_pathFinder, _serializerManager);

            Assert.Equal(new SerializableVersion(1, 9, 4), gameHandler.GetGameVersion(Game));
            Assert.True(gameHandler.IsInstallationValid(Game));
            Assert.True(File.Exists(Path.Combine(_gamePath, _pathFinder.IntegrityCheckSuccessFlag)));
        }

        [Fact]
        public void InstallationWithAChangedFileIsRejected()
        {
            // Only the content changes after the table was written, so this file's hash no longer
            // matches its entry.
            File.WriteAllText(Path.Combine(_gamePath, "Data", "level.dat"), "level, changed");

            Assert.False(new GameHandlerCore(_pathFinder, _serializerManager).IsInstallationValid(Game));
            Assert.True(File.Exists(Path.Combine(_gamePath, _pathFinder.IntegrityCheckFailedFlag)));
        }
    }
}
