/*
 * Writes only the source file name of a log event, stripped of its directory path, into log4net
 * pattern output.
 */
using log4net.Core;
using log4net.Layout.Pattern;
using System.IO;

namespace Dorrevio.Net.Utility
{
    public class BasenameConverter : PatternLayoutConverter
    {
        protected override void Convert(TextWriter writer, LoggingEvent evt)
        {
            // A missing location or file name becomes "??", which GetFileName then passes through
            // unchanged.
            var file = evt.LocationInformation?.FileName ?? "??";
            writer.Write(Path.GetFileName(file));
        }
    }
}
