/*
 * Writes each message both to the console and to the Windows Application event log under the
 * SOURCE name. DebugLog only adds a marker line and then routes through Log.
 */
using System;
using System.Diagnostics;

namespace GalneRo.LoggingEventViewer
{
    public class WindowsEventLogger: IDaltetecLogger
    {
        public const string SOURCE = "CymeLor";
        public const string LOG_TYPE = "Application";

        public void Log(EventLogEntryType entryType, string data)
        {
            // Registers the event source on first use; creating a source normally needs
            // administrator rights, so this call can throw for an ordinary user.
            if (!EventLog.SourceExists(SOURCE))
                EventLog.CreateEventSource(SOURCE, LOG_TYPE);

            Console.WriteLine("\n" + data);
            EventLog.WriteEntry(SOURCE, data, entryType);
        }
        
        public void DebugLog(EventLogEntryType entryType, string data)
        {
            Log(entryType, "DEBUG OUTPUT \n" + data);
        }
    }
}
