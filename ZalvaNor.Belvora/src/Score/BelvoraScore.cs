/*
 * Records one score entry: its type, the points as a long, a duration and the time it was set,
 * serialized under indices 0 to 3. IsEqual compares every field with ==, and OverrideValues copies
 * each field from another instance in place. Both treat null as not equal or as a no-op, and
 * return early when passed the same object.
 */
using System;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.Belvora.Score
{
    [SerializeClass((byte) 2)]
    public class BelvoraScore : IOverride<BelvoraScore>
    {
        [Serialize((byte) 0)] public ScoreType ScoreType { get; set; }
        [Serialize((byte) 1)] public long ScorePoints { get; set; }
        /// <summary>
        /// Duration and time default to TimeSpan.Zero and DateTime.MinValue until they are
        /// assigned.
        /// </summary>
        [Serialize((byte) 2)] public TimeSpan ScoreDuration { get; set; } = TimeSpan.Zero;
        [Serialize((byte) 3)] public DateTime ScoreTime { get; set; } = DateTime.MinValue;

        public bool IsEqual(BelvoraScore other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            return ScoreType == other.ScoreType &&
                   ScorePoints == other.ScorePoints &&
                   ScoreDuration == other.ScoreDuration &&
                   ScoreTime == other.ScoreTime;
        }

        public void OverrideValues(BelvoraScore other)
        {
            if (other == null) return;
            if (ReferenceEquals(this, other)) return;

            ScoreType = other.ScoreType;
            ScorePoints = other.ScorePoints;
            ScoreDuration = other.ScoreDuration;
            ScoreTime = other.ScoreTime;
        }

        public override string ToString()
        {
            return "[BelvoraScore] " +
                   $"ScoreType: {ScoreType}, " +
                   $"ScorePoints: {ScorePoints}, " +
                   $"ScoreDuration: {ScoreDuration}, " +
                   $"ScoreTime: {ScoreTime}";
        }
    }
}
