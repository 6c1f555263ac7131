using NLog;

namespace PcToPhoneWindow.Common
{
    /// <summary>Usage events; the analytics service is not part of the program, so each event goes to the log.</summary>
    public static class BigDataMethod
    {
        private static NLog.Logger _logger = LogManager.GetLogger("BigData");

        public static void clickEvent(string eventId, params string[] args)
        {
            _logger.Info($"click {eventId} {string.Join(" ", args)}");
        }

        public static void reportEvent(string eventId, params string[] args)
        {
            _logger.Info($"report {eventId} {string.Join(" ", args)}");
        }
    }
}
