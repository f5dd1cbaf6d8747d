/*
 * Holds one movement-tracking record: sampled world positions and head rotations, a distance, a
 * duration and a time stamp, each tagged with a serializer index from 0 to 4. Through IOverride it
 * can compare itself by value with another instance and copy another instance's values into itself
 * in place. Both of those methods hand the two lists to OverrideUtil and handle the scalar fields
 * directly.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Serialization;
using ZalvaNor.Util;
using ZalvaNor.Math;

namespace ZalvaNor.Belvora.GameEvents
{
    /// <summary>
    ///     movement tracking event
    /// </summary>
    [SerializeClass(1)]
    public class Movement : IOverride<Movement>
    {
        [Serialize(0)]
        public List<Vector3> WorldPositions { get; set; } = new List<Vector3>();

        [Serialize(1)]
        public List<Vector3> HeadRotation { get; set; } = new List<Vector3>();

        /// <summary>
        /// Starts at float.MinValue rather than zero, so a fresh instance carries that value until
        /// Distance is assigned.
        /// </summary>
        [Serialize(2)]
        public float Distance { get; set; } = float.MinValue;

        [Serialize(3)]
        public TimeSpan TimeSpan { get; set; } = TimeSpan.Zero;
        
        [Serialize(4)]
        public DateTime TimeStamp { get; set; } = DateTime.MinValue;

        public bool IsEqual(Movement other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            // Distance goes through MathUtil.EpsilonEquals instead of ==, so floats within that
            // tolerance count as equal; both lists are compared through
            // OverrideUtil.IsCollectionSimpleEqual.
            return OverrideUtil.IsCollectionSimpleEqual(WorldPositions, other.WorldPositions) &&
                   OverrideUtil.IsCollectionSimpleEqual(HeadRotation, other.HeadRotation) &&
                   MathUtil.EpsilonEquals(Distance, other.Distance) &&
                   TimeSpan == other.TimeSpan &&
                   TimeStamp == other.TimeStamp;
        }

        public void OverrideValues(Movement other)
        {
            if (other == null) return;
            if (ReferenceEquals(this, other)) return;
            
            // Each list field takes whatever OverrideUtil.ReplaceList returns, not the other
            // instance's list reference directly.
            WorldPositions = OverrideUtil.ReplaceList(WorldPositions, other.WorldPositions);
            HeadRotation = OverrideUtil.ReplaceList(HeadRotation, other.HeadRotation);
            Distance = other.Distance;
            TimeSpan = other.TimeSpan;
            TimeStamp = other.TimeStamp;
        }

        public override string ToString()
        {
            // Only the list counts are printed, not the vectors themselves.
            return "[Movement] " +
                   $"WorldPositions: {WorldPositions.Count}, " +
                   $"HeadRotations: {HeadRotation.Count}, " +
                   $"Distance: {Distance}, " +
                   $"TimeSpan: {TimeSpan}, " +
                   $"TimeStamp: {TimeStamp}";
        }
    }
}
