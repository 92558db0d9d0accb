/*
 * Hands the trace messages on to log4net, configured from the program's config file.
 */
using System.Diagnostics;
using log4net;

namespace ZenriLio
{
    public class Log4netTraceListener : TraceListener
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Log4netTraceListener));

        static Log4netTraceListener()
        {
            log4net.Config.XmlConfigurator.Configure();
        }

        public override void Write(string message)
        {
            log.Info(message);
        }

        public override void WriteLine(string message)
        {
            log.Info(message);
        }

        public override void WriteLine(string message, string category)
        {
            if (category == TraceEventType.Error.ToString() || category == TraceEventType.Critical.ToString())
                log.Error(message);
            else if (category == TraceEventType.Warning.ToString())
                log.Warn(message);
            else
                log.Info(message);
        }
    }
}
