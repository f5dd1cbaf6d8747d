/*
 * Records one hint given to the player: its type, message text, the time it was given and a scene
 * byte, serialized under indices 0 to 3. IsEqual compares all four fields with ==, and
 * OverrideValues copies all four from another instance in place. Both methods treat null as not
 * equal or as a no-op, and return early when passed the same object.
 */
using System;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.Belvora.Hint
{
    [SerializeClass((byte) 2)]
    public class BelvoraHint : IOverride<BelvoraHint>
    {
        [Serialize((byte) 0)] public HintType HintType { get; set; }
        [Serialize((byte) 1)] public string HintMessage { get; set; }
        /// <summary>
        /// Defaults to DateTime.MinValue until a time is assigned.
        /// </summary>
        [Serialize((byte) 2)] public DateTime TimeHintWasGiven { get; set; } = DateTime.MinValue;
        [Serialize((byte) 3)] public byte HintScene { get; set; }

        public bool IsEqual(BelvoraHint other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            return HintType == other.HintType &&
                   HintMessage == other.HintMessage &&
                   TimeHintWasGiven == other.TimeHintWasGiven &&
                   HintScene == other.HintScene;
        }

        public void OverrideValues(BelvoraHint other)
        {
            if (other == null) return;
            if (ReferenceEquals(this, other)) return;

            HintType = other.HintType;
            HintMessage = other.HintMessage;
            TimeHintWasGiven = other.TimeHintWasGiven;
            HintScene = other.HintScene;
        }

        public override string ToString()
        {
            // A null message prints as the word null rather than as an empty gap.
            return "[BelvoraHint] " +
                   $"HintType: {HintType}, " +
                   $"HintMessage: {HintMessage ?? "null"}, " +
                   $"TimeHintWasGiven: {TimeHintWasGiven}, " +
                   $"HintScene: {HintScene}";
        }
    }
}
