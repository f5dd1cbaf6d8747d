/*
 * Holds one recorded game session: game and version info, the computers and people taking part,
 * team scores, hints, and an opaque byte payload, each stored under a numbered Serialize index.
 * IsEqual compares two sessions field by field. OverrideValues copies another session into this
 * one, routing nested records and lists through OverrideUtil. ToString builds a multi-line dump.
 * CalculatePlayerPersonalities scores each player from 2 to 10 on three axes, using that player's
 * movements, interactions and speech, and appends the result to the player.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using ZalvaNor.Belvora.Client;
using ZalvaNor.Belvora.User;
using ZalvaNor.Belvora.Achievement;
using ZalvaNor.Belvora.GameEvents;
using ZalvaNor.Belvora.Score;
using ZalvaNor.Belvora.Hint;
using ZalvaNor.Math;

namespace ZalvaNor.Belvora.Session {
    [SerializeClass(4)]
    public class BelvoraSession : IOverride<BelvoraSession> {
        /*
         * Game info
         */
        [Serialize(0)]
        public GameType Game { get; set; }
        
        /// <summary>
        /// Both version fields start at STANDARD_VERSION, so a freshly built session never holds a
        /// null version.
        /// </summary>
        [Serialize(1)]
        public SerializableVersion LauncherVersion { get; set; } = SerializableVersion.STANDARD_VERSION;

        [Serialize(2)]
        public SerializableVersion GameVersion { get; set; } = SerializableVersion.STANDARD_VERSION;
        
        [Serialize(3)]
        public Language Language { get; set; }

        [Serialize(4)]
        public SessionTimings SessionTimings { get; set; }

        [Serialize(5)]
        public BelvoraClient GMComputer { get; set; }

        [Serialize(6)]
        public BelvoraUser GameMaster { get; set; }
        
        /// <summary>
        /// The lists start out empty rather than null, and ToString reads their Count with no null
        /// check, so they must stay non-null.
        /// </summary>
        [Serialize(7)]
        public List<BelvoraClient> Clients { get; set; } = new List<BelvoraClient>();
        
        [Serialize(8)]
        public List<PlayerInSession> Players { get; set; } = new List<PlayerInSession>();

        /*
         * Teams
         */
        [Serialize(9)]
        public string TeamName { get; set; }

        [Serialize(10)]
        public List<BelvoraScore> TeamScores { get; set; } = new List<BelvoraScore>();

        [Serialize(11)]
        public List<BelvoraHint> Hints { get; set; } = new List<BelvoraHint>();

        /// <summary>
        /// Starts as an empty array. OverrideValues assigns the other session's array reference
        /// directly, so after an override both sessions share the same array instance.
        /// </summary>
        [Serialize(12)]
        public byte[] SerializedSessionData { get; set; } = new byte[0];

        [Serialize(13)]
        public bool IsTeleporterSession { get; set; }

        [Serialize(14)]
        public bool WasErrorRaisedDuringSession { get; set; }

        /// <summary>
        /// A null argument yields false and the same instance yields true. Value fields are
        /// compared with ==, nested records with OverrideUtil.IsReferenceEqual, lists with
        /// IsCollectionEqual, and the byte payload with MathUtil.Compare, which runs last.
        /// </summary>
        public bool IsEqual(BelvoraSession other) {
            if (other == null) return false;
            if (this == other) return true;
            
            return Game == other.Game
                && LauncherVersion == other.LauncherVersion
                && GameVersion == other.GameVersion
                && Language == other.Language
                && OverrideUtil.IsReferenceEqual(SessionTimings, other.SessionTimings)
                && OverrideUtil.IsReferenceEqual(GMComputer, other.GMComputer)
                && OverrideUtil.IsReferenceEqual(GameMaster, other.GameMaster)
                && OverrideUtil.IsCollectionEqual(Clients, other.Clients)
                && OverrideUtil.IsCollectionEqual(Players, other.Players)
                
                && string.Equals(TeamName, other.TeamName)
                && OverrideUtil.IsCollectionEqual(TeamScores, other.TeamScores)
                && OverrideUtil.IsCollectionEqual(Hints, other.Hints)
                && IsTeleporterSession == other.IsTeleporterSession
                && WasErrorRaisedDuringSession == other.WasErrorRaisedDuringSession
                && MathUtil.Compare(SerializedSessionData, other.SerializedSessionData);
        }

        /// <summary>
        /// A null argument or the same instance leaves this session untouched. Scalars are assigned
        /// directly. For each nested record and list, the current value and the incoming value both
        /// go to OverrideUtil, and its result is stored back.
        /// </summary>
        public void OverrideValues(BelvoraSession other) {
            if (other == null) return;
            if (this == other) return;
            
            Game = other.Game;
            LauncherVersion = other.LauncherVersion;
            GameVersion = other.GameVersion;
            Language = other.Language;
            SessionTimings = OverrideUtil.OverrideReference(SessionTimings, other.SessionTimings);
            GMComputer = OverrideUtil.OverrideReference(GMComputer, other.GMComputer);
            GameMaster = OverrideUtil.OverrideReference(GameMaster, other.GameMaster);
            Clients = OverrideUtil.OverrideList(Clients, other.Clients);
            Players = OverrideUtil.OverrideList(Players, other.Players);
            
            TeamName = other.TeamName;
            TeamScores = OverrideUtil.OverrideList(TeamScores, other.TeamScores);
            Hints = OverrideUtil.OverrideList(Hints, other.Hints);
            IsTeleporterSession = other.IsTeleporterSession;
            WasErrorRaisedDuringSession = other.WasErrorRaisedDuringSession;
            SerializedSessionData = other.SerializedSessionData;
        }

        /// <summary>
        /// Client, score and hint entries are numbered from 1 and separated by ", ", but player
        /// entries end with a newline.
        /// </summary>
        public override string ToString() {
            string result =
                // Session
                $"[BelvoraSession]\n" +
                $"Game: {Game}\n" +
                $"LauncherVersion: {LauncherVersion}\n" +
                $"GameVersion: {GameVersion}\n" +
                $"Language: {Language}\n" +
                $"SessionTime: {(SessionTimings?.ToString() ?? "null")}\n" +
                $"GMComputer: {(GMComputer?.ToString() ?? "null")}\n" +
                $"GameMaster: {(GameMaster?.ToString() ?? "null")}\n" +
                $"Clients: {Clients.Count} [";
            
            for (int i = 0; i < Clients.Count; i++) {
                result += $"{i + 1}: {Clients[i]}, ";
            }

            result += $"]\nPlayers: {Players.Count} [";
            for (int i = 0; i < Players.Count; i++) {
                result += $"{i + 1}: {Players[i]}\n";
            }

            result += "]\n";
            
            // A null TeamName is printed as the word null rather than left blank.
            result += $"TeamName: " + (TeamName ?? "null") + "\n";
            result += $"TeamScores: {TeamScores.Count} [";
            for (int i = 0; i < TeamScores.Count; i++) {
                result += $"{i + 1}: {TeamScores[i]}, ";
            }

            result += $"]\nHints: {Hints.Count} [";
            for (int i = 0; i < Hints.Count; i++) {
                result += $"{i + 1}: {Hints[i]}, ";
            }

            result += $"]\nIsTeleporterSession: {IsTeleporterSession}";
            result += $"\nWasErrorRaisedDuringSession: {WasErrorRaisedDuringSession}";
            // Only the payload length is printed, never its bytes.
            result += $"\nSerializedSessionData: {(SerializedSessionData?.Length.ToString() ?? "null")}\n";

            return result;
        }
        
        /// <summary>
        /// Each run appends a new PlayerPersonality to every player, so calling it twice leaves two
        /// entries per player rather than replacing the first. Each player needs non-null
        /// Movements, InteractionEvents and SpeechEvents lists. The integer scores are stored as
        /// float values in a dictionary built fresh per player, so the three Add calls never
        /// collide on a key.
        /// </summary>
        public void CalculatePlayerPersonalities() {
            foreach (PlayerInSession player in Players) {
                Dictionary<PlayerPersonalityType, float> personalityTypes = new Dictionary<PlayerPersonalityType, float>();
                int explorerScore = this.CalculateExplorerScore(player.Movements);
                personalityTypes.Add(PlayerPersonalityType.Explorer, explorerScore);

                int geniusScore = this.CalculateGeniusScore(player.InteractionEvents);
                personalityTypes.Add(PlayerPersonalityType.Genius, geniusScore);

                int knowledgeSharerScore = this.CalculateKnowledgeSharerScore(player.SpeechEvents);
                personalityTypes.Add(PlayerPersonalityType.KnowledgeSharer, knowledgeSharerScore);
                
                PlayerPersonality playerPersonality = new PlayerPersonality() {
                    PersonalityTypes = personalityTypes,
                };

                player.PlayerPersonalities.Add(playerPersonality);
            }
        }

        /// <summary>
        /// Averages the movement distances, skipping NaN and infinite values so they count toward
        /// neither the sum nor the divisor. With no usable movement the average is 0, giving score
        /// 2. The bands start at 1.2 and step by 0.16 up to 2.0, then 2.1 and 2.25. Example:
        /// distances 1.5, 1.7 and NaN average 1.6, which falls under 1.68 and scores 5.
        /// </summary>
        private int CalculateExplorerScore(List<Movement> playerMovements) {
            double totalDistance = 0.0;
            int totalDistanceDivider = 0;
            foreach (Movement movement in playerMovements) {
                // Could be NaN
                if (Double.IsNaN(movement.Distance) || Double.IsInfinity(movement.Distance)) {
                    continue;
                }

                totalDistance += movement.Distance;
                totalDistanceDivider++;
            }

            // The divisor counts only the finite distances, so one NaN reading does not drag the
            // average down.
            double averageDistance = totalDistanceDivider > 0 ? totalDistance/totalDistanceDivider : 0;
            if (averageDistance < 1.2) {
                return 2;
            }
            if (averageDistance < 1.36) {
                return 3;
            }
            if (averageDistance < 1.52) {
                return 4;
            }
            if (averageDistance < 1.68) {
                return 5;
            }
            if (averageDistance < 1.84) {
                return 6;
            }
            if (averageDistance < 2.0) {
                return 7;
            }
            if (averageDistance < 2.1) {
                return 8;
            }
            if (averageDistance < 2.25) {
                return 9;
            }

            return 10;
        }
        
        /// <summary>
        /// Sums the integer Score of all interactions without averaging, so more events push the
        /// result up. Example: scores 30, 25 and 20 total 75; that is not below 74 but is below 82,
        /// so the result is 6. An empty list, or a total below 50, including negative totals,
        /// scores 2.
        /// </summary>
        private int CalculateGeniusScore(List<InteractionEvent> interactionEvents) {
            int totalScore = 0;
            foreach (InteractionEvent interactionEvent in interactionEvents) {
                totalScore += interactionEvent.Score;
            }

            if (totalScore < 50) {
                return 2;
            }

            if (totalScore < 58) {
                return 3;
            }

            if (totalScore < 66) {
                return 4;
            }

            if (totalScore < 74) {
                return 5;
            }

            if (totalScore< 82) {
                return 6;
            }

            if (totalScore < 90) {
                return 7;
            }

            // From 90 the bands widen from 8 points to 10, so 100 to 109 scores 9 and 110 or more
            // scores 10.
            if (totalScore < 100) {
                return 8;
            }

            if (totalScore < 110) {
                return 9;
            }

            return 10;
        }
        
        /// <summary>
        /// Averages SpeakShare over the finite values only; an empty or all-NaN list averages 0 and
        /// scores 2. The bands step by 2.4 from 10.0 to 22.0, then jump to 25.0 and 40.0. Example:
        /// shares 15 and 21 average 18, which is not below 17.2 but is below 19.6, scoring 6.
        /// </summary>
        private int CalculateKnowledgeSharerScore(List<SpeechEvent> playerSpeechEvents) {
            double totalSpeakShare = 0.0;
            int totalSpeakShareDivider = 0;
            foreach (SpeechEvent speechEvent in playerSpeechEvents) {
                // Could be NaN
                if (Double.IsNaN(speechEvent.SpeakShare) || Double.IsInfinity(speechEvent.SpeakShare)) {
                    continue;
                }

                totalSpeakShare += speechEvent.SpeakShare;
                totalSpeakShareDivider++;
            }

            double averageSpeakShare = totalSpeakShareDivider > 0 ? totalSpeakShare/totalSpeakShareDivider : 0;
            if (averageSpeakShare < 10.0) {
                return 2;
            }
            if (averageSpeakShare < 12.4) {
                return 3;
            }
            if (averageSpeakShare < 14.8) {
                return 4;
            }
            if (averageSpeakShare < 17.2) {
                return 5;
            }
            if (averageSpeakShare < 19.6) {
                return 6;
            }
            if (averageSpeakShare < 22.0) {
                return 7;
            }
            if (averageSpeakShare < 25.0) {
                return 8;
            }
            if (averageSpeakShare < 40.0) {
                return 9;
            }

            return 10;
        }
    }
}
