/*
 * Logging contract that takes a Windows event entry type and message text, with a separate debug
 * variant.
 */
using System.Diagnostics;

namespace GalneRo.LoggingEventViewer
{
    public interface IDaltetecLogger
    {
        void Log(EventLogEntryType entryType, string data);
        void DebugLog(EventLogEntryType entryType, string data);
    }
}
