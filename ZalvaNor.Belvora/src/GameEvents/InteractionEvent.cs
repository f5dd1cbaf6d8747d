using System;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.Belvora.GameEvents
{
    /// <summary>
    ///     Event that describes an interaction with something 
    /// </summary>
    [SerializeClass(1)]
    public class InteractionEvent : IOverride<InteractionEvent>
    {
        /// <summary>
        ///     the scene this interaction occured in
        /// </summary>
        [Serialize(0)]
        public byte Scene { get; set; }

        /// <summary>
        ///     which riddle?
        /// </summary>
        [Serialize(1)]
        public byte Riddle { get; set; }

        /// <summary>
        ///     the type of the interation
        /// </summary>
        [Serialize(2)]
        public byte EventType { get; set; }

        /// <summary>
        ///     the name of the target/trigger object
        /// </summary>
        [Serialize(3)]
        public string ObjectName { get; set; }

        /// <summary>
        ///     Score gained from the interaction
        /// </summary>
        [Serialize(4)]
        public int Score { get; set; }
        
        /// <summary>
        ///     Time stamp of the event
        /// </summary>
        [Serialize(5)]
        public DateTime TimeStamp { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Value equality over all six fields; null is never equal.
        /// </summary>
        public bool IsEqual(InteractionEvent other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            return Scene == other.Scene &&
                   Riddle == other.Riddle &&
                   EventType == other.EventType &&
                   ObjectName == other.ObjectName &&
                   Score == other.Score &&
                   TimeStamp == other.TimeStamp;
        }

        /// <summary>
        /// Copies all six fields from other; null or self leaves this unchanged.
        /// </summary>
        public void OverrideValues(InteractionEvent other)
        {
            if (other == null) return;
            if (ReferenceEquals(this, other)) return;

            Scene = other.Scene;
            Riddle = other.Riddle;
            EventType = other.EventType;
            ObjectName = other.ObjectName;
            Score = other.Score;
            TimeStamp = other.TimeStamp;
        }

        public override string ToString()
        {
            // A null ObjectName prints as "null".
            return "[InteractionEvent] " +
                   $"Scene: {Scene}, " +
                   $"Riddle: {Riddle}, " +
                   $"EventType: {EventType}, " +
                   $"ObjectName: {ObjectName ?? "null"}, " +
                   $"Score: {Score}, " +
                   $"TimeStamp: {TimeStamp}";
        }
    }
}
