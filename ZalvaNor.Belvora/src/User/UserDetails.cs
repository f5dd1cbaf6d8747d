/*
 * Keeps a user's record across sessions: session IDs, achievements, items and media paths. IsEqual
 * requires all five lists to match, and OverrideValues merges another instance's lists into this
 * one, guarding against null and self-assignment first.
 */
using ZalvaNor.Serialization;
using ZalvaNor.Belvora.Achievement;
using System.Collections.Generic;
using ZalvaNor.Util;

namespace ZalvaNor.Belvora.User
{
    [SerializeClass(1)]
    public class UserDetails : IOverride<UserDetails>
    {
        [Serialize(0)]
        public List<ulong> SessionIDs { get; set; } = new List<ulong>();
        
        [Serialize(1)]
        public List<Achievement.Achievement> Achievements { get; set; } =
            new List<Achievement.Achievement>();
        
        [Serialize(2)]
        public List<CollectibleItem> Items { get; set; } =
            new List<CollectibleItem>();
        
        [Serialize(3)]
        public List<string> Photos { get; set; } =
            new List<string>();

        [Serialize(4)]
        public List<string> Videos { get; set; } =
            new List<string>();

        public bool IsEqual(UserDetails other)
        {
            if (other == null)
                return false;
            
            if (this == other)
                return true;
            
            // Lists of plain values, the IDs and paths, go through IsCollectionSimpleEqual, while
            // the Achievement and CollectibleItem lists use IsCollectionEqual; the && chain stops
            // at the first list that differs.
            return OverrideUtil.IsCollectionSimpleEqual<ulong>(
                SessionIDs, other.SessionIDs) &&
                OverrideUtil.IsCollectionEqual<Achievement.Achievement>(
                Achievements, other.Achievements) && OverrideUtil.IsCollectionEqual<CollectibleItem>(
                Items, other.Items) && OverrideUtil.IsCollectionSimpleEqual<string>(
                Photos, other.Photos) && OverrideUtil.IsCollectionSimpleEqual<string>(
                Videos, other.Videos);
        }

        public void OverrideValues(UserDetails other)
        {
            if (other == null)
                return;
            
            if (this == other)
                return;
            
            // Session IDs and media paths use ReplaceList, whereas achievements and items use
            // OverrideList, the same split PlayerInSession uses for these kinds of lists; each
            // field takes the helper's returned list.
            SessionIDs = OverrideUtil.ReplaceList<ulong>(SessionIDs, other.SessionIDs);

            Achievements = OverrideUtil.OverrideList<Achievement.Achievement>(Achievements,
                other.Achievements);

            Items = OverrideUtil.OverrideList<CollectibleItem>(Items, other.Items);

            Photos = OverrideUtil.ReplaceList<string>(Photos, other.Photos);

            Videos = OverrideUtil.ReplaceList<string>(Videos, other.Videos);
        }
    }
}
