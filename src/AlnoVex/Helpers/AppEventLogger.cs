using System;
using System.Diagnostics;
using System.IO;

namespace AlnoVex.Helpers
{
    class AppEventLogger
    {
        public static void LogEvent(string Source, string message, EventLogEntryType type)
        {
            string src = Source;
            try
            {
                if (!EventLog.SourceExists(src))//пишем в лог событий windows
                {
                    EventLog.CreateEventSource(src, "Application");
                }
                EventLog log = new EventLog("Application", ".", src);
                log.WriteEntry(message, type);
            }
            catch (Exception e)
            { Trace.WriteLine("Error writing to Windows Event Log!!!" + e.Message); }
        }
        public static void SimpleTraceToFile(string LogFileName, string message)
        {
            try
            {
                using (System.IO.TextWriter tex = new StreamWriter(LogFileName, true))
                {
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
