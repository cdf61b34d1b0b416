using System.Collections.Generic;
using System.Diagnostics;

namespace MassSpecGraph
{
    /// <summary>
    /// Times rendering passes and writes each duration to the debug output. Calls may nest; each
    /// StopTracking ends the most recent StartTracking.
    /// </summary>
    internal static class DebugPerformance
    {
        private static readonly Stack<KeyValuePair<string, Stopwatch>> running = new Stack<KeyValuePair<string, Stopwatch>>();

        [Conditional("DEBUG")]
        public static void StartTracking(string name)
        {
            running.Push(new KeyValuePair<string, Stopwatch>(name, Stopwatch.StartNew()));
        }

        [Conditional("DEBUG")]
        public static void StopTracking()
        {
            if (running.Count > 0)
            {
                var tracked = running.Pop();
                Debug.WriteLine(string.Format("{0}: {1} ms", tracked.Key, tracked.Value.Elapsed.TotalMilliseconds));
            }
        }
    }
}
