/*
 * Holds a session's timing data: start and last-modified timestamps, duration, per-scene time
 * entries, and lists of restore and restart timestamps. IsEqual compares the scalars with == and
 * the lists through OverrideUtil. OverrideValues copies another instance into this one, merging
 * the scene list with OverrideList and replacing the timestamp lists with ReplaceList. ToString
 * prints the counts and entries of all three lists.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.Belvora.Session {
    [SerializeClass(2)]
    public class SessionTimings : IOverride<SessionTimings> {
        /// <summary>
        /// The timestamps default to DateTime.MinValue and the duration to zero, so a new instance
        /// compares equal to another new one.
        /// </summary>
        [Serialize(0)]
        public DateTime SessionStartTime { get; set; } = DateTime.MinValue;
        
        [Serialize(1)]
        public TimeSpan SessionDuration { get; set; } = TimeSpan.Zero;
        
        [Serialize(2)]
        public DateTime SessionModifiedTime { get; set; } = DateTime.MinValue;

        [Serialize(3)]
        public List<LoggedSceneTime> LoggedSceneTimes { get; set; } = new List<LoggedSceneTime>();
        
        /*
         * Time which have been lost due to disconnecting
         */
        [Serialize(4)]
        public List<DateTime> SessionRestore { get; set; } = new List<DateTime>();

        /*
         * For every time the session needed to be restarted after it had been finished
         */
        [Serialize(5)]
        public List<DateTime> SessionRestart { get; set; } = new List<DateTime>();
        
        public bool IsEqual(SessionTimings other) {
            if (other == null) return false;
            if (this == other) return true;
            
            return SessionStartTime == other.SessionStartTime
                && SessionDuration == other.SessionDuration
                && SessionModifiedTime == other.SessionModifiedTime
                && OverrideUtil.IsCollectionEqual(LoggedSceneTimes, other.LoggedSceneTimes)
                && OverrideUtil.IsCollectionSimpleEqual(SessionRestore, other.SessionRestore)
                && OverrideUtil.IsCollectionSimpleEqual(SessionRestart, other.SessionRestart);
        }
        
        /// <summary>
        /// LoggedSceneTimes holds IOverride records and goes through OverrideList. The two DateTime
        /// lists hold plain values and go through ReplaceList, matching the simple comparison
        /// IsEqual uses for them.
        /// </summary>
        public void OverrideValues(SessionTimings other) {
            if (other == null) return;
            if (this == other) return;
            
            SessionStartTime = other.SessionStartTime;
            SessionDuration = other.SessionDuration;
            SessionModifiedTime = other.SessionModifiedTime;
            LoggedSceneTimes = OverrideUtil.OverrideList(LoggedSceneTimes, other.LoggedSceneTimes);
            SessionRestore = OverrideUtil.ReplaceList(SessionRestore, other.SessionRestore);
            SessionRestart = OverrideUtil.ReplaceList(SessionRestart, other.SessionRestart);
        }
        
        /// <summary>
        /// The value printed after SessionEndTime is SessionDuration, a TimeSpan, and
        /// SessionModifiedTime is not printed.
        /// </summary>
        public override string ToString() {
            string result = "[SessionTime] " +
                            $"SessionStartTime: {SessionStartTime} " +
                            $"SessionEndTime: {SessionDuration} " +
                            $"LoggedSceneTimes: {LoggedSceneTimes.Count} [";
            for (int i = 0; i < LoggedSceneTimes.Count; i++) {
                result += $"{i + 1}: {LoggedSceneTimes[i]}, ";
            }

            result += $"] SessionRestore: {SessionRestore.Count} [";
            for (int i = 0; i < SessionRestore.Count; i++) {
                result += $"{i + 1}: {SessionRestore[i]}, ";
            }
            
            result += $"] SessionRestart: {SessionRestart.Count} [";
            for (int i = 0; i < SessionRestart.Count; i++) {
                result += $"{i + 1}: {SessionRestart[i]}, ";
            }

            return result + "]";
        }
    }
}
