/*
 * Forwards errors, events and exceptions to App Center Analytics and Crashes, attaching the
 * calling method, and for exceptions also the source file, line and stack trace. The caller
 * details are filled in by the compiler through the caller-info attributes, so callers normally
 * pass only the event name or exception. Formatted log lines go to standard error with the
 * severity in brackets.
 */
namespace DalvaNex.Client.Services
{
    using System;
    using System.Runtime.CompilerServices;
    using Microsoft.AppCenter.Analytics;
    using Microsoft.AppCenter.Crashes;
    using DalvaNex.Client.Enums;
    using DalvaNex.Client.Interfaces;

    public class LogService : ILogService
    {
        private const string MethodKey = "Method";
        private const string FileNameKey = "File Name";
        private const string LineNumberKey = "Line Number";
        private const string StackTraceKey = "Stack Trace";

        public LogService()
        {
        }

        public void LogError(string format, params object[] args)
        {
            WriteLine(Severity.Error, format, args);
        }

        /// <summary>
        /// callerMemberName is supplied by the compiler as the calling method's name and sent under
        /// the "Method" key.
        /// </summary>
        public void TrackEvent(string eventName, [CallerMemberName] string callerMemberName = "")
        {
            Analytics.TrackEvent(eventName,
                new System.Collections.Generic.Dictionary<string, string> {
                    { MethodKey, callerMemberName }
                }
            );
        }

        /// <summary>
        /// If propertyName equals "Method", the dictionary initializer throws on the duplicate key.
        /// </summary>
        public void TrackEventProperty(string eventName, string propertyName, string propertyValue, [CallerMemberName] string callerMemberName = "")
        {
            Analytics.TrackEvent(eventName,
                new System.Collections.Generic.Dictionary<string, string> {
                    { propertyName, propertyValue },
                    { MethodKey, callerMemberName }
                }
            );
        }

        /// <summary>
        /// The time is sent as the double's default ToString text, which follows the current
        /// culture.
        /// </summary>
        public void TrackEventTime(string eventName, double eventTime)
        {
            var s = "Time";
            var eventProperties = new System.Collections.Generic.Dictionary<string, string>
            {
                { s, eventTime.ToString() }
            };

            Analytics.TrackEvent(eventName, eventProperties);
        }

        /// <summary>
        /// The source path and stack trace are cut to their first 64 characters, so a 100-character
        /// path sends only characters 0 to 63; a null stack trace is passed through as null.
        /// </summary>
        public void LogException(Exception exception, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            Crashes.TrackError(exception,
                new System.Collections.Generic.Dictionary<string, string> {
                    { MethodKey, callerMemberName },
                    { FileNameKey, Truncate(sourceFilePath, 64) },
                    { LineNumberKey, sourceLineNumber.ToString() },
                    { StackTraceKey, Truncate(exception.StackTrace, 64) }
                });
        }

        public void WriteLine(Severity severity, string format, params object[] args)
        {
            // Throws FormatException if format references more arguments than args supplies.
            var message = string.Format(format, args);
            // Standard error, like the analytics log lines; standard output is the app's screen.
            Console.Error.WriteLine($"[{severity}] {message}");
        }

        /// <summary>
        /// Null or values no longer than length come back unchanged.
        /// </summary>
        private static string Truncate(string value, int length)
        {
            return value != null && value.Length > length ? value.Substring(0, length) : value;
        }
    }
}
