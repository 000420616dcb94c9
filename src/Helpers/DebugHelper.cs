/*
 * Times a section of code with one shared static stopwatch: StartWatch replaces any running watch,
 * and StopWatch logs the elapsed time once and then clears it.
 */
using System.Diagnostics;

namespace DalvaNex.Client.Helpers
{
    public static class DebugHelper
    {
        private static Stopwatch _watch;

        public static void StartWatch()
        {
            _watch = Stopwatch.StartNew();
        }

        public static void StopWatch(string prefix)
        {
            var result = string.Empty;
            if (_watch != null && _watch.IsRunning)
            {
                _watch.Stop();
                var ts = _watch.Elapsed;
                // Shows hundredths of a second, so 1234 ms elapsed prints the prefix followed by
                // 00:00:01.23.
                result = string.Format("{0}: {1:00}:{2:00}:{3:00}.{4:00}",
                    prefix, ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                _watch = null;
            }
            Debug.WriteLine("DebugHelper.StopWatch " + result);
        }
    }
}
