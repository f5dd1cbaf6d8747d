/*
 * Gathers everything recorded for one user during a session: client usage spans, avatars, scores,
 * achievements, items, media paths, game events and an opaque byte payload from the host. Every
 * list property starts out empty rather than null. IsEqual identifies the player by the client
 * currently in use instead of by the user, and OverrideValues merges another instance into this
 * one field by field through the OverrideUtil helpers. ToString prints counts and 1-based numbered
 * entries for most lists.
 */
using ZalvaNor.Belvora.User;
using ZalvaNor.Util;
using ZalvaNor.Serialization;
using System;
using System.Collections.Generic;
using ZalvaNor.Belvora.Score;
using ZalvaNor.Belvora.Achievement;
using ZalvaNor.Belvora.Avatar;
using ZalvaNor.Belvora.GameEvents;
using ZalvaNor.Belvora.Client;

namespace ZalvaNor.Belvora.User
{
    //Player information relevant for a session (along with game events!)

    [SerializeClass(1)]
    public class PlayerInSession : IOverride<PlayerInSession>
    {
        /// <summary>
        /// Unlike the lists, User has no initialiser, so it stays null until set.
        /// </summary>
        [Serialize(0)]
        public BelvoraUser User { get; set; }
        
        //Clients the player with the userID has used throughout the session

        [Serialize(1)]
        public List<PlayerClientUsage> ClientUsage { get; set; } =
            new List<PlayerClientUsage>();
        
        //Avatars the user has equipped in the session

        [Serialize(2)]
        public List<BelvoraAvatar> Avatars { get; set; } =
            new List<BelvoraAvatar>();
        
        
        //Scores the user has achieved in the session

        [Serialize(3)]
        public List<BelvoraScore> Scores { get; set; } =
            new List<BelvoraScore>();
        
        
        //Achievements that have been unlocked in the session

        [Serialize(4)]
        public List<Achievement.Achievement> Achievements { get; set; } =
            new List<Achievement.Achievement>();
        
        
        //Items the user has collected in the session

        [Serialize(5)]
        public List<CollectibleItem> Items { get; set; } =
            new List<CollectibleItem>();
        
        //Paths of the photos or videos the user took in the session

        [Serialize(6)]
        public List<string> Photos { get; set; } =
            new List<string>();

        [Serialize(7)]
        public List<string> Videos { get; set; } =
            new List<string>();
        
        //Game related events

        //Player's speech to the LLM

        [Serialize(8)]
        public List<SpeechEvent> SpeechEvents { get; set; } =
            new List<SpeechEvent>();
        
        
        //Player's movements

        [Serialize(9)]
        public List<Movement> Movements { get; set; } =
            new List<Movement>();
        
        
        //Events relating to how the player is interacting with the GUI and VR environment

        [Serialize(10)]
        public List<InteractionEvent> InteractionEvents { get; set; } =
            new List<InteractionEvent>();
        
        
        //The LLM's assessment of the player's personality

        [Serialize(11)]
        public List<PlayerPersonality> PlayerPersonalities { get; set; } =
            new List<PlayerPersonality>();
        
        //Arbitrary object sent by the host.

        [Serialize(12)]
        public byte[] SerializedPlayerData { get; set; } = new byte[0];
        
        
        /// <summary>
        /// The comparison ignores User and every list except ClientUsage.
        /// </summary>
        public bool IsEqual(PlayerInSession other)
        {
            if (other == null)
                return false;
            
            // An open usage is one whose TimeUsageEnd is still DateTime.MaxValue, the default
            // PlayerClientUsage sets; only the first such entry in each list is taken.
            PlayerClientUsage gameClientUsageStillInUse = null,
            otherClientUsageStillInUse = null;

            foreach (var singleClientUsage in ClientUsage)
            {
                if (singleClientUsage.TimeUsageEnd == DateTime.MaxValue)
                {
                    gameClientUsageStillInUse = singleClientUsage;
                    
                    break;
                }
            }

            foreach (var otherSingleClientUsage in other.ClientUsage)
            {
                if (otherSingleClientUsage.TimeUsageEnd == DateTime.MaxValue)
                {
                    otherClientUsageStillInUse = otherSingleClientUsage;
                    
                    break;
                }
            }

            // Two players with no open usage at all count as equal, even if their users differ.
            if (gameClientUsageStillInUse == null &&
                otherClientUsageStillInUse == null)
            {
                return true;
            }
            
            // Otherwise the open clients are compared; if this side has no open usage, or its
            // UsedClient is null, the null-conditional chain yields null and the comparison with
            // true gives false. For example, when this has none and other has one, the result is
            // false.
            return gameClientUsageStillInUse?.
                UsedClient?.IsEqual(otherClientUsageStillInUse?.UsedClient) == true;
        }

        /// <summary>
        /// Each list field takes whatever its OverrideUtil helper returns, so the list instance may
        /// change.
        /// </summary>
        public void OverrideValues(PlayerInSession other)
        {
            if (other == null)
                return;
            
            if (this == other)
                return;
            
            // User is merged in place rather than reassigned, so this instance keeps its own
            // BelvoraUser object.
            User.OverrideValues(other.User);
            
            ClientUsage = OverrideUtil.OverrideList<PlayerClientUsage>(
                ClientUsage, other.ClientUsage);
            
            // Avatars go through HardOverrideList, scores, achievements, items and events through
            // OverrideList, and photo and video paths through ReplaceList, so each group follows
            // its helper's merge rule.
            Avatars = OverrideUtil.HardOverrideList<BelvoraAvatar>(Avatars, other.Avatars);
            Scores = OverrideUtil.OverrideList<BelvoraScore>(
                Scores, other.Scores);
            
            Achievements = OverrideUtil.OverrideList<Achievement.Achievement>(
                Achievements, other.Achievements);

            Items = OverrideUtil.OverrideList<CollectibleItem>(
                Items, other.Items);

            Photos = OverrideUtil.ReplaceList<string>(
                Photos, other.Photos);

            Videos = OverrideUtil.ReplaceList<string>(
                Videos, other.Videos);
            
            // The array reference itself is taken over, so both instances then share the same byte
            // array.
            SerializedPlayerData = other.SerializedPlayerData;
            
            //Game events
            
            SpeechEvents = OverrideUtil.OverrideList<SpeechEvent>(
                SpeechEvents,
                other.SpeechEvents);

            Movements = OverrideUtil.OverrideList<Movement>(
                Movements,
                other.Movements);

            InteractionEvents = OverrideUtil.OverrideList<InteractionEvent>(
                InteractionEvents,
                other.InteractionEvents);

            PlayerPersonalities = OverrideUtil.OverrideList<PlayerPersonality>(
                PlayerPersonalities,
                other.PlayerPersonalities);
        }

        /// <summary>
        /// Achievements, Photos, Videos and SerializedPlayerData are not included in the text.
        /// </summary>
        public override string ToString()
        {
            string toStr = "[PlayerInSession]\n";
            toStr += "User: " + (User?.ToString() ?? "null") + "\n";
            
            toStr += "ClientUsage: " +
                (ClientUsage?.Count.ToString() ?? "null");

            toStr += " [";

            // When a list is null, comparing i with a null Count is false, so the loop is skipped
            // and only the word null shows. Each entry ends with a comma and space; for example,
            // two scores give "Scores: 2 [1: a, 2: b, ]".
            for (int i = 0; i < ClientUsage?.Count; i++)
                toStr += string.Format("{0}: {1}, ", (i + 1), ClientUsage[i]);

            toStr += "]\n";

            toStr += "Avatars: " + (Avatars?.Count.ToString() ?? "null") + " [";
            
            for (int i = 0; i < Avatars?.Count; i++)
                toStr += string.Format("{0}: {1}, ", (i + 1), Avatars[i]);

            toStr += "]\n";

            toStr += "Scores: " + (Scores?.Count.ToString() ?? "null") + " [";
            
            for (int i = 0; i < Scores?.Count; i++)
                toStr += string.Format("{0}: {1}, ", (i + 1), Scores[i]);

            toStr += "]\n";
            
            toStr += "Items: " + (Items?.Count.ToString() ?? "null") + " [";
            
            for (int i = 0; i < Items?.Count; i++)
                toStr += string.Format("{0}: {1}, ", (i + 1), Items[i]);

            toStr += "]\n";
            
            toStr += "SpeechEvents: " + (SpeechEvents?.
                Count.ToString() ?? "null") + " [";

            for (int i = 0; i < SpeechEvents?.Count; i++)
                toStr += string.Format("{0}: {1}, ", (i + 1), SpeechEvents[i]);

            toStr += "]\n";

            toStr += "Movements: " + (Movements?.
                Count.ToString() ?? "null") + " [";

            for (int i = 0; i < Movements?.Count; i++)
                toStr += string.Format("{0}: {1}, ", (i + 1), Movements[i]);

            toStr += "]\n";
            
            toStr += "InteractionEvents: " + (InteractionEvents?.
                Count.ToString() ?? "null") + " [";

            for (int i = 0; i < InteractionEvents?.Count; i++)
                toStr += string.Format("{0}: {1}, ", (i + 1), InteractionEvents[i]);

            toStr += "]\n";
            
            toStr += "PlayerPersonalities: " + (PlayerPersonalities?.
                Count.ToString() ?? "null") + " [";

            for (int i = 0; i < PlayerPersonalities?.Count; i++)
                toStr += string.Format("{0}: {1}, ", (i + 1), PlayerPersonalities[i]);

            // The last section closes without a trailing newline.
            toStr += "]";

            return toStr;
        }
    }
}
