/*
 * Declares event tracking, timed events, and exception and formatted error logging.
 */
using Microsoft.AppCenter.Crashes;
using System;
using System.Runtime.CompilerServices;

namespace DalvaNex.Client.Interfaces
{
    public interface ILogService
    {
        /// <summary>
        /// When omitted, callerMemberName is filled with the calling member's name at the call
        /// site.
        /// </summary>
        void TrackEvent(string eventName, [CallerMemberName] string callerMemberName = "");
        void TrackEventProperty(string eventName, string propertyName, string propertyValue, [CallerMemberName] string callerMemberName = "");
        void TrackEventTime(string eventName, double eventTime);
        /// <summary>
        /// The caller member, source file path and source line are filled in at each call site when
        /// the caller omits them.
        /// </summary>
        void LogException(Exception exception,
                          [CallerMemberName] string callerMemberName = "",
                          [CallerFilePath] string sourceFilePath = "",
                          [CallerLineNumber] int sourceLineNumber = 0);
        /// <summary>
        /// Takes a format string with params arguments, in the style of string.Format.
        /// </summary>
        void LogError(string format, params object[] args);
    }
}
