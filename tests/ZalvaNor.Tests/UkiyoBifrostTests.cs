/*
 * Starts a launcher world as a server on a free port and a game world connected to it over
 * loopback, then checks three exchanges: the client game handshake, in which the launcher answers
 * with settings and an offset and learns the result; a stop request the game answers; and a score
 * streamed from game to launcher. Listeners write into locals that the test polls with
 * BifrostTests.WaitUntil, and each test closes both worlds in a finally.
 */
using System.Collections.Generic;
using System.Threading;
using UkiyoBifrost;
using UkiyoBifrost.Components;
using Xunit;
using ZalvaNor.Belvora.Score;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Math;
using ZalvaNor.Serialization;

namespace ZalvaNor.Tests
{
    public class UkiyoBifrostTests
    {
        /// <summary>
        /// Both worlds are built with this version and the same game type.
        /// </summary>
        private static readonly SerializableVersion GameVersion = new SerializableVersion(2, 0, 1);

        /// <summary>
        /// Starts the launcher world (server) and connects the game world to it the way a game does.
        /// </summary>
        private static (UkiyoBifrostWorld launcher, UkiyoBifrostWorld game) StartLauncherAndGame()
        {
            var launcher = new UkiyoBifrostWorld("TestLauncher", GameType.Huxley1, GameVersion);
            launcher.StartServer(BifrostTests.FreePort(), true);
            var game = new UkiyoBifrostWorld("TestGame", GameType.Huxley1, GameVersion);
            int connected = 0;
            // Interlocked keeps the count right when the listener runs on a network thread while
            // the test thread reads it.
            game.ConnectToClientLauncherAction.Listener.RegisterMasterListener(() => Interlocked.Increment(ref connected));
            game.ConnectToLauncher("127.0.0.1", launcher.Network.Server.LocalTcpPort, false);
            // Waiting for exactly one connection makes sure the game is attached before any test
            // sends.
            BifrostTests.WaitUntil(() => connected == 1, "game connects to launcher");
            return (launcher, game);
        }

        [Fact]
        public void ClientGameHandShakeGetsSettingsAndOffsetAndLauncherGetsResult()
        {
            var (launcher, game) = StartLauncherAndGame();
            List<string> settings = null;
            Vector3 offset = Vector3.Zero;
            HandShaker.HandShakeResult result = HandShaker.HandShakeResult.Unknown;
            // The launcher answers from inside its handshake listener, so settings and offset only
            // go out once the game's handshake has arrived.
            launcher.HandShaker.ClientGameHandShakeAction.Listener.RegisterMasterListener(() =>
                launcher.HandShaker.ClientGameSettingsAndOffset(new List<string> { "-lang", "de" }, new Vector3(1f, 2f, 90f)));
            game.HandShaker.GameSettingsAndOffsetAction.Listener.RegisterMasterListener((s, o) => { offset = o; settings = s; });
            launcher.HandShaker.HandShakeResultAction.Listener.RegisterMasterListener(r => result = r);
            try
            {
                game.HandShaker.ClientGameHandShake();

                // Unknown is the start value, so any other value means the launcher has received
                // the result.
                BifrostTests.WaitUntil(() => result != HandShaker.HandShakeResult.Unknown, "launcher gets the result");
                Assert.Equal(HandShaker.HandShakeResult.Success, result);
                Assert.Equal(new List<string> { "-lang", "de" }, settings);
                Assert.True(offset == new Vector3(1f, 2f, 90f));
                // After the handshake the launcher holds a ClientToGame link.
                Assert.NotNull(launcher.ClientToGame);
            }
            finally
            {
                game.CloseWorld();
                launcher.CloseWorld();
            }
        }

        [Fact]
        public void StopGameIsAnsweredWithStopGameResponse()
        {
            var (launcher, game) = StartLauncherAndGame();
            GameType stoppedGame = GameType.Unknown;
            ushort disposeTime = 0;
            int stopSeenByGame = 0;
            game.SessionAndGame.StopGameAction.Listener.RegisterMasterListener(() => Interlocked.Increment(ref stopSeenByGame));
            launcher.SessionAndGame.StopGameResponseAction.Listener.RegisterMasterListener((g, ms) => { disposeTime = ms; stoppedGame = g; });
            try
            {
                // The stop goes from launcher to game; the game's StopGameAction fires and its
                // response carries the game type and a time in milliseconds.
                launcher.SessionAndGame.StopGame();

                BifrostTests.WaitUntil(() => stoppedGame != GameType.Unknown && stopSeenByGame == 1, "stop answered");
                Assert.Equal(GameType.Huxley1, stoppedGame);
                // 5000 is the time the game world answers with; the test does not set it.
                Assert.Equal(5000, disposeTime);
            }
            finally
            {
                game.CloseWorld();
                launcher.CloseWorld();
            }
        }

        [Fact]
        public void BelvoraStreamDataFromGameReachesLauncherListeners()
        {
            var (launcher, game) = StartLauncherAndGame();
            ulong receivedUser = 0;
            BelvoraScore receivedScore = null;
            launcher.BelvoraStream.StreamPlayerScoreAction.Listener.RegisterMasterListener((user, score) => { receivedUser = user; receivedScore = score; });
            try
            {
                // User id 77 and the score are sent from the game world; the launcher listener
                // receives both.
                game.BelvoraStream.StreamPlayerScore(77, new BelvoraScore { ScoreType = ScoreType.Huxley1_BowShooting, ScorePoints = 1234 });

                BifrostTests.WaitUntil(() => receivedScore != null, "score reaches launcher");
                Assert.Equal(77UL, receivedUser);
                Assert.Equal(ScoreType.Huxley1_BowShooting, receivedScore.ScoreType);
                Assert.Equal(1234, receivedScore.ScorePoints);
            }
            finally
            {
                game.CloseWorld();
                launcher.CloseWorld();
            }
        }
    }
}
