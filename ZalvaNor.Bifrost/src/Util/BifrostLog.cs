/*
 * Extension methods that let any IFixedBifrostWorld log or assert through ZalvaNor.Util.Log,
 * passing the caller, its BifrostWorld, and the calling file, member and line. Each one only
 * forwards, so the level a message lands at is chosen by which method is called.
 */
using System.Runtime.CompilerServices;
using ZalvaNor.Util;

namespace ZalvaNor.Bifrost.Util {
    public static class BifrostLog {
        /// <summary>
        /// The file, member and line defaults are filled in at each call site, so callers pass only
        /// the message; passing them by hand overrides what gets logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogInfo(this IFixedBifrostWorld callingClass, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0) {
            // callingClass is dereferenced for BifrostWorld, so calling on a null reference throws
            // before anything is logged.
            ZalvaNor.Util.Log.LogInfo(callingClass, callingClass.BifrostWorld, message, file, callerName, lineNumber);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogWarning(this IFixedBifrostWorld callingClass, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0) {
            ZalvaNor.Util.Log.LogWarning(callingClass, callingClass.BifrostWorld, message, file, callerName, lineNumber);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogError(this IFixedBifrostWorld callingClass, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0) {
            ZalvaNor.Util.Log.LogError(callingClass, callingClass.BifrostWorld, message, file, callerName, lineNumber);
        }

        /// <summary>
        /// Assert variants pass the condition through; whether a false condition logs or throws is
        /// decided by ZalvaNor.Util.Log, not here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AssertInfo(this IFixedBifrostWorld callingClass, bool condition, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0) {
            // The condition moves to the first argument here, ahead of the caller and world,
            // unlike the log variants.
            ZalvaNor.Util.Log.AssertInfo(condition, callingClass, callingClass.BifrostWorld, message, file, callerName, lineNumber);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AssertWarning(this IFixedBifrostWorld callingClass, bool condition, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0) {
            ZalvaNor.Util.Log.AssertWarning(condition, callingClass, callingClass.BifrostWorld, message, file, callerName, lineNumber);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AssertError(this IFixedBifrostWorld callingClass, bool condition, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0) {
            ZalvaNor.Util.Log.AssertError(condition, callingClass, callingClass.BifrostWorld, message, file, callerName, lineNumber);
        }
    }
}
