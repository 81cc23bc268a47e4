/*
 * Writes messages to the Windows Application event log under a given source, and appends
 * timestamped lines to text files. If a file write fails, the message goes to the event log
 * instead. Neither method lets an exception escape.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace AlnoVex.Helpers
{
    class AppEventLogger
    {
        public static void LogEvent(string Source, string message, EventLogEntryType type)
        {
            try
            {
                // Creating an event source needs administrative rights. If that step or the write
                // fails, the message reaches only Trace output.
                if (!EventLog.SourceExists(Source))//пишем в лог событий windows
                {
                    EventLog.CreateEventSource(Source, "Application");
                }
                EventLog log = new EventLog("Application", ".", Source);
                log.WriteEntry(message, type);
            }
            catch (Exception e)
            { Trace.WriteLine("Error writing to Windows Event Log!!!" + e.Message); }
        }
        public static void SimpleTraceToFile(string LogFileName, string message)
        {
            try
            {
                // Opens in append mode, which creates the file if it is absent.
                using (System.IO.TextWriter tex = new StreamWriter(LogFileName, true))
                {
                    // The timestamp uses the local clock and the current culture's format.
                    tex.WriteLine(string.Format("{0} {1}", DateTime.Now.ToString(), message));
                }
            }
            catch (Exception e)
            {
                LogEvent("CYSATIXLicenseServer", string.Format("Error writing to log file {0}: {1}.\nMessage:{2}.", LogFileName, e.ToString(), message), EventLogEntryType.Error);
            }
        }
    }
}
