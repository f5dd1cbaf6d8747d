/*
 * Static logging front end that formats messages and hands them to three replaceable output
 * delegates, one each for info, warning and error, all defaulting to Console.WriteLine. Every
 * public log or assert call passes through FormatOutput. FormatOutput appends a level tag, a UTC
 * timestamp, the caller's short file name, member and line, and, depending on StackTrace, a
 * captured stack trace. Error logging and failed error asserts set HasErrorBeenLogged, whose
 * setter invokes LoggedErrorAction. Replacing InfoOutput immediately writes the current time
 * details through the new delegate.
 */
namespace ZalvaNor.Util
{
    using global::System;
    using global::System.Runtime.CompilerServices;

    public static class Log
    {
        public enum MessageType
        {
            Info,
            Warning,
            Error
        }

        public enum StackTraceType
        {
            NoStackTrace,
            StackTraceOnError,
            FullStackTrace
        }

        /// <summary>
        /// Receives the flag value through BeginInvoke each time HasErrorBeenLogged is assigned,
        /// which happens on every error log, not only the first.
        /// </summary>
        public static RegistrableAction<bool> LoggedErrorAction { get; } = new RegistrableAction<bool>();

        private static bool _hasErrorBeenLogged = false;

        /// <summary>
        /// Only set to true within this class; the private setter invokes LoggedErrorAction on
        /// every assignment.
        /// </summary>
        public static bool HasErrorBeenLogged
        {
            get => _hasErrorBeenLogged;
            private set
            {
                _hasErrorBeenLogged = value;
                LoggedErrorAction.BeginInvoke(_hasErrorBeenLogged);
            }
        }
        /// <summary>
        /// Decides when FormatOutput appends a stack trace: never, only for error messages (the
        /// default), or for every message.
        /// </summary>
        public static Log.StackTraceType StackTrace { get; set; } = Log.StackTraceType.StackTraceOnError;

        private static Action<string> _infoOutput = Console.WriteLine;
        public static Action<string> InfoOutput
        {
            get => _infoOutput;
            // Records whether the new delegate is Console.Write or Console.WriteLine for a string,
            // then calls AddTimeInfo so the first lines sent to the new output are the current
            // times. Setting null stores null, and those time lines are dropped.
            set
            {
                _infoUsesConsoleOutput =
                value != null
                && (value == Console.Write
                    || value == Console.WriteLine);
                _infoOutput = value;
                AddTimeInfo();
            }
        }
        /// <summary>
        /// Logs UTC time, local time and their offset rounded to whole hours. For example, a zone
        /// at UTC+5:30 gives 5.5, which Math.Round turns into 6, and zones west of UTC give a
        /// negative number. Now and UtcNow are read at slightly different moments, and the rounding
        /// hides that gap.
        /// </summary>
        public static void AddTimeInfo()
        {
            LogInfo($"[Log] The current UTC time is {DateTime.UtcNow}");
            LogInfo($"[Log] The current local time is {DateTime.Now}");
            int diff = (int)Math.Round((DateTime.Now - DateTime.UtcNow).TotalHours);
            LogInfo($"[Log] So the current local time is {diff} hour(s) ahead of UTC");
        }


        private static Action<string> _warningOutput = Console.WriteLine;
        public static Action<string> WarningOutput
        {
            get => _warningOutput;
            // Unlike the info setter, this only records the console check and stores the delegate;
            // no time lines are written.
            set
            {
                _warningUsesConsoleOutput = 
                value != null
                && (value == Console.Write
                    || value == Console.WriteLine);
                _warningOutput = value;
            }
        }

        private static Action<string> _errorOutput = Console.WriteLine;
        public static Action<string> ErrorOutput
        {
            get => _errorOutput;
            set
            {
                _errorUsesConsoleOutput =
                value != null
                && (value == Console.Write
                    || value == Console.WriteLine);
                _errorOutput = value;
            }
        }

        private static bool _infoUsesConsoleOutput = true;
        private static bool _warningUsesConsoleOutput = true;
        private static bool _errorUsesConsoleOutput = true;

        /// <summary>
        /// Writes the fields directly, so unlike the property setters it does not log the time
        /// details.
        /// </summary>
        public static void ResetLogOutputToDefault()
        {
            _infoOutput = Console.WriteLine;
            _warningOutput = Console.WriteLine;
            _errorOutput = Console.WriteLine;
            _infoUsesConsoleOutput = true;
            _warningUsesConsoleOutput = true;
            _errorUsesConsoleOutput = true;
        }

        /// <summary>
        /// Silences every level, because each log call invokes its delegate with ?. and each assert
        /// returns early on a null delegate; LogError still sets HasErrorBeenLogged.
        /// </summary>
        public static void SetLogOutputToNull()
        {
            _infoOutput = null;
            _warningOutput = null;
            _errorOutput = null;
            _infoUsesConsoleOutput = false;
            _warningUsesConsoleOutput = false;
            _errorUsesConsoleOutput = false;
        }

        /// <summary>
        /// Single-argument wrapper: the caller-info defaults of LogInfo are filled at this call
        /// site, so the recorded file, member and line point at this wrapper, not at whoever called
        /// it.
        /// </summary>
        public static void LogInfoCLR(string message)
        {
            LogInfo(message);
        }

        public static void LogWarningCLR(string message)
        {
            LogWarning(message);
        }

        public static void LogErrorCLR(string message)
        {
            LogError(message);
        }

        /// <summary>
        /// Caller-info attributes make the compiler pass the calling file path, member name and
        /// line; NoInlining keeps each of these entry points as its own frame in any captured stack
        /// trace.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogInfo(string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
        {
            _infoOutput?.Invoke(FormatOutput(message, MessageType.Info, file, callerName, lineNumber));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogWarning(string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
        {
            _warningOutput?.Invoke(FormatOutput(message, MessageType.Warning, file, callerName, lineNumber));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogError(string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
        {
            // The flag is set before the null check on the output, so an error is counted even
            // when error output is silenced.
            HasErrorBeenLogged = true;
            _errorOutput?.Invoke(FormatOutput(message, MessageType.Error, file, callerName, lineNumber));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogInfo(object callingClass, object callingWorld, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
        {
            _infoOutput?.Invoke(FormatOutput(callingClass, callingWorld, message, MessageType.Info, file, callerName, lineNumber));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogWarning(object callingClass, object callingWorld, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
        {
            _warningOutput?.Invoke(FormatOutput(callingClass, callingWorld, message, MessageType.Warning, file, callerName, lineNumber));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogError(object callingClass, object callingWorld, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
        {
            HasErrorBeenLogged = true;
            _errorOutput?.Invoke(FormatOutput(callingClass, callingWorld, message, MessageType.Error, file, callerName, lineNumber));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AssertInfo(bool condition, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
        {
            // A true condition or a null output returns before any formatting; on failure the
            // formatted text is prefixed with "Assertion failed: ".
            if (condition || _infoOutput == null)
            {
                return;
            }

            _infoOutput("Assertion failed: " + FormatOutput(message, MessageType.Info, file, callerName, lineNumber));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AssertWarning(bool condition, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (condition || _warningOutput == null)
            {
                return;
            }

            _warningOutput("Assertion failed: " + FormatOutput(message, MessageType.Warning, file, callerName, lineNumber));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AssertError(bool condition, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
        {
            // A silenced error output returns here before HasErrorBeenLogged is set, unlike
            // LogError.
            if (condition || _errorOutput == null)
            {
                return;
            }

            HasErrorBeenLogged = true;
            _errorOutput("Assertion failed: " + FormatOutput(message, MessageType.Error, file, callerName, lineNumber));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AssertInfo(bool condition, object callingClass, object callingWorld, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (condition || _infoOutput == null)
            {
                return;
            }

            _infoOutput("Assertion failed: " + FormatOutput(callingClass, callingWorld, message, MessageType.Info, file, callerName, lineNumber));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AssertWarning(bool condition, object callingClass, object callingWorld, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (condition || _warningOutput == null)
            {
                return;
            }

            _warningOutput("Assertion failed: " + FormatOutput(callingClass, callingWorld, message, MessageType.Warning, file, callerName, lineNumber));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AssertError(bool condition, object callingClass, object callingWorld, string message, [CallerFilePath] string file = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (condition || _errorOutput == null)
            {
                return;
            }

            HasErrorBeenLogged = true;
            _errorOutput("Assertion failed: " + FormatOutput(callingClass, callingWorld, message, MessageType.Error, file, callerName, lineNumber));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string FormatOutput(object callingClass, object callingWorld, string message, MessageType messageType, string file, string callerName, int lineNumber)
        {
            // Prefixes the message with the runtime type name of callingClass in brackets and
            // callingWorld's text in parentheses, e.g. "[Player] (Arena) Spawned"; callingClass
            // must be non-null.
            return FormatOutput($"[{callingClass.GetType().Name}] ({callingWorld}) {message}", messageType, file, callerName, lineNumber);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string FormatOutput(string message, MessageType messageType, string file, string callerName, int lineNumber)
        {
            string result = "";
            switch (messageType)
            {
                case MessageType.Info: result += message + "\n\t//INFO"; break;
                case MessageType.Warning: result += message + "\n\t//WARNING"; break;
                case MessageType.Error: result += message + "\n\t//ERROR"; break;
                default: result += message + "\n\t//MISC"; break;
            }

            // Trims the path to the bare file name only for backslash-separated paths:
            // "C:\src\Util\Log.cs" becomes "Log". A path with forward slashes or no '\' gives
            // fileStart 0 and is kept whole.
            var fileStart = file.LastIndexOf('\\') + 1;
            var fileEnd = file.LastIndexOf('.');
            if (fileStart > 0 && fileStart < file.Length && fileEnd - fileStart > 0)
            {
                file = file.Substring(fileStart, fileEnd - fileStart);
            }
            result += $" {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} ({file}:{callerName}:{lineNumber})\n";

            // With the default StackTraceOnError, failed error asserts also get a trace, because
            // they format with MessageType.Error.
            if (StackTrace == Log.StackTraceType.FullStackTrace
                || (StackTrace == Log.StackTraceType.StackTraceOnError
                    && messageType == MessageType.Error))
            {
                // The trace is taken here, so its top frames belong to Log's own methods.
                result += $"{(new global::System.Diagnostics.StackTrace())}\n";
            }

            return result;
        }
    }
}
