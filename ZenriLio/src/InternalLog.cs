/*
 * The service's internal trace: every message goes to the trace listeners that the program set up.
 */
using System.Diagnostics;

namespace ZenriLio
{
    public static class InternalLog
    {
        public static void Log(TraceEventType eventType, string format, params object[] args)
        {
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            Trace.WriteLine(message, eventType.ToString());
        }
    }
}
