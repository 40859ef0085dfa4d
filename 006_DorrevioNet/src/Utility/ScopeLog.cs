/*
 * Logs at Trace level on entering a method, and logs the exit with elapsed time when disposed, so
 * it is meant to wrap a method body in a using block. The method name comes from the stack frame
 * just above the constructor.
 */
using System;
using System.Diagnostics;
using log4net;
using Level = log4net.Core.Level;

namespace Dorrevio.Net.Utility
{
    public class ScopeLog: IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ScopeLog));
        private string caller;
        private bool finished = false;

        private Stopwatch stopwatch = new Stopwatch();

        public ScopeLog()
        {
            // Frame 1 is the method that called the constructor, which is named in both log lines.
            var lm = new StackTrace().GetFrame(1).GetMethod();
            caller = lm.DeclaringType.Name + "." + lm.Name;
            log.Logger.Log(typeof(ScopeLog), Level.Trace, "entering: " + caller, null);
            stopwatch.Start();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool _disposing)
        {
            // The finished flag makes a repeated Dispose do nothing, so the exit line is written
            // only once.
            if (finished) {
                return;
            }
            finished = true;
            stopwatch.Stop();
            TimeSpan elap = stopwatch.Elapsed;
            // 1.25 seconds shows as "00:00:01.250"; the hh field holds only the hours part, so any
            // whole days are not shown.
            string elapsed_ts = elap.ToString(@"hh\:mm\:ss\.fff");
            string msg = $"exiting: {caller} (elapsed time: {elapsed_ts})";
            log.Logger.Log(typeof(ScopeLog), Level.Trace, msg, null);
        }
    }
}
