/*
 * Records which scene, by byte number, began and how much session time remained at that moment.
 * IsEqual compares and OverrideValues copies both fields, after the usual null and same-instance
 * checks.
 */
using System;
using ZalvaNor.Serialization;
using ZalvaNor.Util;

namespace ZalvaNor.Belvora.Session {
    [SerializeClass(2)]
    public class LoggedSceneTime : IOverride<LoggedSceneTime> {
        /// <summary>
        /// Defaults to zero, so an unset entry reads as no time remaining rather than null.
        /// </summary>
        [Serialize(0)]
        public TimeSpan RemainingTimeAtStartOfScene { get; set; } = TimeSpan.Zero;
        
        [Serialize(1)]
        public byte Scene { get; set; }

        public bool IsEqual(LoggedSceneTime other) {
            if (other == null) return false;
            if (this == other) return true;
            
            return RemainingTimeAtStartOfScene == other.RemainingTimeAtStartOfScene
                && Scene == other.Scene;
        }
        
        public void OverrideValues(LoggedSceneTime other) {
            if (other == null) return;
            if (this == other) return;

            RemainingTimeAtStartOfScene = other.RemainingTimeAtStartOfScene;
            Scene = other.Scene;
        }
        
        public override string ToString() {
            return "[LoggedSceneTime] " +
                   $"SceneTime: {RemainingTimeAtStartOfScene}, " +
                   $"Scene: {Scene}";
        }
    }
}
