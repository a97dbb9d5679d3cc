/*
 * Forwards IEventLogger calls to a log4net logger named after this class. Each method passes a
 * composite format string with its arguments to log4net's matching formatted call at the info,
 * warning or error level.
 */
using log4net;
using Draridex.AlsaliaDownloader.Infrastructure;

namespace Draridex.AlsaliaDownloader.Services
{
    public class Log4netEventLogger : IEventLogger
    {
        private ILog logger;

        public Log4netEventLogger()
        {
            this.logger = LogManager.GetLogger(typeof(Log4netEventLogger));
        }

        public void LogInfo(string format, params object[] data)
        {
            this.logger.InfoFormat(format, data);
        }

        public void LogWarning(string format, params object[] data)
        {
            this.logger.WarnFormat(format, data);
        }

        public void LogError(string format, params object[] data)
        {
            this.logger.ErrorFormat(format, data);
        }
    }
}
