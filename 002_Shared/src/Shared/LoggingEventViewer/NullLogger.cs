/*
 * Logger that discards every message, for callers that need an IDaltetecLogger but want no output.
 */
using System.Diagnostics;

namespace GalneRo.LoggingEventViewer
{
    public class NullLogger: IDaltetecLogger
    {
        public void Log(EventLogEntryType entryType, string data) {}

        public void DebugLog(EventLogEntryType entryType, string data) {}
    }
}
