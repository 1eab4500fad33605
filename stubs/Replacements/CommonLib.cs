// Replacement for the maker's CommonLib, which can't be had here (see README.md): debug output into the
// NIWDebug log and entries in the Application event log.
using System;
using System.Diagnostics;
using MSLib.Diagnostics;

namespace CommonLib
{
    public enum EVENT_ID_MEDIA_SERVER
    {
        SYSTEM_NETWORK_CONNECTED_LAN_CABLE = 1001,
        SYSTEM_NETWORK_DISCONNECTED_LAN_CABLE = 1002,
    }

    public static class Utility
    {
        const string Source = "Recording Server";

        public static void WriteWindowEventLog(EVENT_ID_MEDIA_SERVER id)
        {
            if (!EventLog.SourceExists(Source))
                EventLog.CreateEventSource(Source, "Application");
            EventLog.WriteEntry(Source, id.ToString(), EventLogEntryType.Information, (int)id);
        }
    }
}

namespace CommonLib.Control
{
    public static class NVRUtil
    {
        public static void OutputDebugString(string msg)
        {
            NIWDebug.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + msg);
        }

        public static void OutputDebugString(int level, object sender, string msg)
        {
            OutputDebugString(string.Format("[{0}][{1}] {2}", level, sender.GetType().Name, msg));
        }
    }
}
