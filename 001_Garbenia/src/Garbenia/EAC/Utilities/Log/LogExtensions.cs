using System;
using log4net;
using log4net.Core;

namespace Garbenia.EAC.Utilities.Log
{
    /// <summary>
    /// The log levels log4net has but ILog does not name: Notice for notes, Verbose for detail, and
    /// Trace for timings.
    /// </summary>
    public static class LogExtensions
    {
        public static void Notes(this ILog log, string message, Exception exception = null)
        {
            log.Logger.Log(typeof(LogExtensions), Level.Notice, message, exception);
        }

        public static void Verbose(this ILog log, string message, Exception exception = null)
        {
            log.Logger.Log(typeof(LogExtensions), Level.Verbose, message, exception);
        }

        public static bool IsTimingEnabled(this ILog log)
        {
            return log.Logger.IsEnabledFor(Level.Trace);
        }

        /// <summary>
        /// Logs the time since startTime, which is taken from DateTime.UtcNow, under name.
        /// </summary>
        public static void Timing(this ILog log, string name, DateTime startTime)
        {
            if (log.IsTimingEnabled())
                log.Logger.Log(typeof(LogExtensions), Level.Trace,
                    string.Format("{0} took {1:0} ms", name, (DateTime.UtcNow - startTime).TotalMilliseconds), null);
        }
    }
}
