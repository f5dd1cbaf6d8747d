/*
 * Builds a Belvora session through the tracker's setters and adders as the master launcher and
 * game stream would, then checks the full serialized form, the restore form, personality scores
 * and the closing of a player's client usage. FeedSession makes the two-player, two-client session
 * most tests start from; Read deserializes bytes with a new SerializerManager that has the Belvora
 * serializers hooked up. Expected values follow from FeedSession's data, such as a 30-minute
 * duration and an interaction score sum of 75.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalvaNor.Belvora;
using ZalvaNor.Belvora.Client;
using ZalvaNor.Belvora.GameEvents;
using ZalvaNor.Belvora.Score;
using ZalvaNor.Belvora.Serialization;
using ZalvaNor.Belvora.Session;
using ZalvaNor.Belvora.User;
using ZalvaNor.Math;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using Xunit;

namespace ZalvaNor.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection run one at a time, so these never run alongside other
    /// "SerializerManager" tests.
    /// </summary>
    [Collection("SerializerManager")]
    public class BelvoraTrackerTests
    {
        /// <summary>
        /// Every event time is an offset from this fixed UTC start, so checked times and durations
        /// are exact.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Feeds a tracker as the master launcher (game, players, clients, times, restore) and the
        /// game stream (scores, movement, speech, interaction, scene times) do.
        /// </summary>
        private static BelvoraTracker FeedSession()
        {
            var tracker = BelvoraTracker.GenerateNonInstanceBelvoraTracker();
            tracker.SetTeamName("Team A");
            tracker.SetGameMaster(new BelvoraUser { UserName = "GM" });
            var client1 = new BelvoraClient { ClientId = 1, ComputerHostName = "VR-PC-1" };
            var client2 = new BelvoraClient { ClientId = 2, ComputerHostName = "VR-PC-2" };
            tracker.AddClient(client1);
            tracker.AddClient(client2);
            tracker.AddPlayerInSession(new PlayerInSession { User = new BelvoraUser { UserID = 11, UserName = "Anna" } });
            tracker.AddPlayerInSession(new PlayerInSession { User = new BelvoraUser { UserID = 12, UserName = "Ben" } });
            tracker.SetLauncherVersion(new SerializableVersion(3, 0, 0));
            tracker.SetGame(GameType.Huxley1);
            tracker.SetGameVersion(new SerializableVersion(1, 4, 2));
            tracker.SetLanguage(Language.English);
            tracker.SetSessionStartTime(Start);
            tracker.SetTeleportState(true);
            // Maps user 11 (Anna) to client1 and user 12 (Ben) to client2; the usage test later
            // switches Anna from client1.
            tracker.UpdateClientUsage(new Dictionary<ulong, BelvoraClient> { { 11, client1 }, { 12, client2 } });

            // Only Anna gets scores, scene times, movements, speech and interactions; Ben has
            // none, and the personality test expects 2 on each of his three traits.
            tracker.AddPlayerScore(11, new BelvoraScore { ScoreType = ScoreType.Huxley1_BowShooting, ScorePoints = 120, ScoreTime = Start.AddMinutes(5) });
            tracker.AddLoggedSceneTime(new LoggedSceneTime { Scene = (byte) Huxley1Scenes.Planet_Surface, RemainingTimeAtStartOfScene = TimeSpan.FromMinutes(40) });
            tracker.AddMovement(tracker.GetPlayerByUserID(11), new Movement { Distance = 1.0f, WorldPositions = new List<Vector3> { new Vector3(1, 0, 2) }, TimeStamp = Start.AddMinutes(1) });
            tracker.AddMovement(tracker.GetPlayerByUserID(11), new Movement { Distance = 2.0f, TimeStamp = Start.AddMinutes(2) });
            tracker.AddSpeechEvent(11, new SpeechEvent { SpeakShare = 10f, TimeStamp = Start.AddMinutes(1) });
            tracker.AddSpeechEvent(11, new SpeechEvent { SpeakShare = 20f, TimeStamp = Start.AddMinutes(2) });
            tracker.AddInteractionEvent(tracker.GetPlayerByUserID(11), new InteractionEvent { Riddle = (byte) Huxley1Riddles.Mirrors, ObjectName = "Mirror", Score = 40, TimeStamp = Start.AddMinutes(3) });
            // Interaction scores 40 and 35 give the sum of 75 checked after the round trip.
            tracker.AddInteractionEvent(tracker.GetPlayerByUserID(11), new InteractionEvent { Riddle = (byte) Huxley1Riddles.Color_Mixer, Score = 35, TimeStamp = Start.AddMinutes(4) });
            // Restore at +6 min must come back as the only SessionRestore entry.
            tracker.AddSessionRestore(Start.AddMinutes(6));
            tracker.SetSessionModifiedTime(Start.AddMinutes(7));
            // Stop at +30 min against the start gives the SessionDuration of 30 minutes checked
            // below.
            tracker.SetSessionStopTime(Start.AddMinutes(30));
            return tracker;
        }

        private static BelvoraSession Read(byte[] bytes)
        {
            var serializerManager = new SerializerManager();
            BelvoraSerializer.HookupSerializers(serializerManager);
            // Serves both SerializeBelvoraSession and GetSerializedSessionForRestoring output, so
            // both are read in the with-names format.
            serializerManager.GetSerializer<BelvoraSession>().DeserializeValueWithNames(bytes, 0, out BelvoraSession session);
            return session;
        }

        [Fact]
        public void FedSessionSerializedWithNamesReadsBackTheSame()
        {
            var tracker = FeedSession();

            var read = Read(tracker.SerializeBelvoraSession());

            // GMComputer is never set by the launcher: it comes back as a default instance, so the parts are compared.
            var fed = tracker.BelvoraSession;
            Assert.True(read.Players.IsCollectionEqual(fed.Players));
            Assert.True(read.Clients.IsCollectionEqual(fed.Clients));
            Assert.True(read.SessionTimings.IsEqual(fed.SessionTimings));
            Assert.True(read.GameMaster.IsEqual(fed.GameMaster));
            // One tuple compares six scalar fields, so a failure shows all of them together.
            Assert.Equal((fed.Game, fed.LauncherVersion, fed.GameVersion, fed.Language, fed.TeamName, fed.IsTeleporterSession),
                (read.Game, read.LauncherVersion, read.GameVersion, read.Language, read.TeamName, read.IsTeleporterSession));
            Assert.Equal(new[] { "Anna", "Ben" }, read.Players.Select(p => p.User.UserName));
            Assert.Equal(2, read.Players[0].Movements.Count);
            Assert.Equal(75, read.Players[0].InteractionEvents.Sum(e => e.Score));
            Assert.Equal(TimeSpan.FromMinutes(30), read.SessionTimings.SessionDuration);
            Assert.Equal(new[] { Start.AddMinutes(6) }, read.SessionTimings.SessionRestore);
        }

        [Fact]
        public void RestoreBytesReadBackWithTheirPlayersAndWithoutEvents()
        {
            var tracker = FeedSession();

            // The restore form keeps players, clients and Anna's single score of 120, but not her
            // movements.
            var restored = Read(tracker.GetSerializedSessionForRestoring());

            Assert.Equal(GameType.Huxley1, restored.Game);
            Assert.Equal(new[] { "Anna", "Ben" }, restored.Players.Select(p => p.User.UserName));
            Assert.Equal(120, restored.Players[0].Scores.Single().ScorePoints);
            Assert.Empty(restored.Players[0].Movements);
            Assert.Equal(2, restored.Clients.Count);
        }

        [Fact]
        public void RestoreAndModifiedTimeAreKeptOnANewSession()
        {
            var tracker = BelvoraTracker.GenerateNonInstanceBelvoraTracker();

            // On a tracker that was never fed, both values are still stored and read back
            // unchanged.
            tracker.AddSessionRestore(Start);
            tracker.SetSessionModifiedTime(Start.AddMinutes(1));

            Assert.Equal(new[] { Start }, tracker.BelvoraSession.SessionTimings.SessionRestore);
            Assert.Equal(Start.AddMinutes(1), tracker.BelvoraSession.SessionTimings.SessionModifiedTime);
        }

        [Fact]
        public void PersonalitiesAreScoredFromMovementInteractionAndSpeech()
        {
            var tracker = FeedSession();

            tracker.CalculatePlayerPersonalities();

            // With two movements, two interactions and two speech events, Anna is expected to
            // score 4 as Explorer, 6 as Genius and 5 as KnowledgeSharer.
            var anna = tracker.GetPlayerByUserID(11).PlayerPersonalities.Single().PersonalityTypes;
            Assert.Equal(4f, anna[PlayerPersonalityType.Explorer]);
            Assert.Equal(6f, anna[PlayerPersonalityType.Genius]);
            Assert.Equal(5f, anna[PlayerPersonalityType.KnowledgeSharer]);
            var ben = tracker.GetPlayerByUserID(12).PlayerPersonalities.Single().PersonalityTypes;
            Assert.Equal(new[] { 2f, 2f, 2f }, new[] { ben[PlayerPersonalityType.Explorer], ben[PlayerPersonalityType.Genius], ben[PlayerPersonalityType.KnowledgeSharer] });
        }

        [Fact]
        public void PlayerBackOnAnEarlierClientIsMarkedInactiveOnItsOpenUsage()
        {
            // The master launcher does this when a row's client is deleted during the session.
            var tracker = FeedSession();
            var anna = tracker.GetPlayerByUserID(11);
            var client1 = tracker.GetBelvoraClientByClientID(1);
            // Anna starts on client1 from UpdateClientUsage, switches to client2, then back to
            // client1, giving three usage entries with the last one open on client1.
            tracker.PlayerStartedUsingOrSwitchedClient(anna, tracker.GetBelvoraClientByClientID(2));
            tracker.PlayerStartedUsingOrSwitchedClient(anna, client1);

            // Closes Anna's open usage on client1; afterwards no entry may keep DateTime.MaxValue
            // as its end, the value an open usage carries.
            tracker.MarkClientAsInactive(11, client1);

            Assert.Equal(3, anna.ClientUsage.Count);
            Assert.DoesNotContain(anna.ClientUsage, usage => usage.TimeUsageEnd == DateTime.MaxValue);
        }
    }
}
