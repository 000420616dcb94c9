// Stand-in for Microsoft.AppCenter, Microsoft.AppCenter.Analytics and Microsoft.AppCenter.Crashes
// (not served here; analytics is an outside service): each call writes one log line to standard error.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    /// <summary>Starts the analytics services.</summary>
    public static class AppCenter
    {
        /// <summary>Logs the start of the given services.</summary>
        public static void Start(string appSecret, params Type[] services)
        {
            Log("Start " + string.Join(", ", services.Select(s => s.Name)), null);
        }

        internal static void Log(string text, IDictionary<string, string> properties)
        {
            var details = properties == null ? "" : " {" + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)) + "}";
            Console.Error.WriteLine("[AppCenter] " + text + details);
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    /// <summary>Event tracking.</summary>
    public static class Analytics
    {
        /// <summary>Logs an event with its properties.</summary>
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            AppCenter.Log("Event " + name, properties);
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    /// <summary>Error reports.</summary>
    public static class Crashes
    {
        /// <summary>Logs a handled exception with its properties.</summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            AppCenter.Log("Error " + exception.GetType().Name + ": " + exception.Message, properties);
        }
    }
}
