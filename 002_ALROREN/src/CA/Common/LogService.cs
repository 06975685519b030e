/*
 * Static facade that forwards Debug and Error messages to one log4net logger, named after
 * LogService and created when the class is first used.
 */
using System.Reflection;
using log4net;

namespace CA.Common
{
    public class LogService
    {
        private static ILog _log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void Debug(object log)
        {
            _log.Debug(log);
        }

        public static void Error(object log)
        {
            _log.Error(log);
        }
    }
}
