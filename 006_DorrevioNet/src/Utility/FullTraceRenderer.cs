/*
 * Implements a log4net renderer for exceptions. It writes the exception text, an end marker, then
 * the trace returned by UpperTrace, or a placeholder line when that is null. The trace is
 * shortened by StripTrailingSysframes, which keeps the frames down to the last application frame
 * plus keep_sysframes system frames. The dropped frames are replaced with a count.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using log4net.ObjectRenderer;

namespace Dorrevio.Net.Utility
{
    public class FullTraceRenderer : IObjectRenderer
    {
        /// <summary>
        /// A null keep_sysframes turns stripping off. For example, with 10 lines, the last
        /// application frame at index 5 and keep 0, cap is 6 and cut is 4, giving six lines plus
        /// "(4 system frames omitted)".
        /// </summary>
        private string StripTrailingSysframes(string trace)
        {
            if (!keep_sysframes.HasValue) {
                return trace;
            }
            string[] lines = trace.TrimEnd().SplitLines();
            string pattern = "   at (" + string.Join("|", sys_namespaces) + ")";
            // search the indices for a non-system frame
            int idx = Array.FindLastIndex(lines, (string line)
                        => !Regex.IsMatch(line, pattern));
            // and absorb all system frames that follow
            if (idx < 0) {
                // Every line matched a system prefix, so the trace is returned unchanged.
                return trace;
            }
            int cap = idx + 1 + (int)keep_sysframes;
            int cut = lines.Count() - cap;
            if (cut <= 0) {
                return trace;
            }
            string eos = $"   --- End of application stack trace " +
                         $"({cut} system frames omitted) ---";
            // Only a negative keep_sysframes can bring cap to zero or below; in that case just the
            // marker is returned.
            if (cap <= 0) {
                return eos;
            }
            // cull dupes from (Critical) Exception Context log entry,
            // and add an 'end of stack trace' marker
            trace = string.Join(Environment.NewLine, lines.Take(cap));
            return trace + "\n" + eos;
        }

        public void RenderObject(RendererMap rmap, object obj, TextWriter writer)
        {
            Exception ex = obj as Exception;
            string eos = "   --- End of exception stack trace ---";
            string trace = ex.UpperTrace()?.ToString() ??
                           @"   at ??? (can't find trace head " +
                           @"in current stack; check previous method for brain damage)";
            trace = StripTrailingSysframes(trace);
            writer.Write($"{ex}\n{eos}\n{trace}".Trim());
        }

        /// <summary>
        /// Number of system frames kept after the last application frame; 0 cuts right after it.
        /// </summary>
        public int? keep_sysframes = 0;
        private readonly List<string> sys_namespaces = new List<string>() {
            "System.", "Microsoft.", "lambda_method", "API.Middlewares."
        };
    }
}
