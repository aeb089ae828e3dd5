/*
 * Sends log records to the query client, but only while QueryOptions.AllowSendingLog is on. The
 * content is the message, followed by ". Stack trace: " and the trace when one is given. The trace
 * is first cut to its first 500 characters.
 */
using Dalnonix.Query.Base;
using Dalnonix.Query.Synchronizer.Configuration;

namespace Dalnonix.Query.Synchronizer.Core
{
    public class LoggingSender
    {
        private const int MaxLength = 500;
        private readonly IClient _client;
        private readonly QueryOptions _options;

        public LoggingSender(IClient client, QueryOptions options)
        {
            _client = client;
            _options = options;
        }

        /// <summary>
        /// Example: message "Exception: boom" with a 1200-character trace gives "Exception: boom.
        /// Stack trace: " plus the trace's first 500 characters. With a null or empty trace the
        /// content is just the message.
        /// </summary>
        public void Send(LoggingType type, string message, string stackTrace = "", LoggingLevel level = LoggingLevel.Error)
        {
            if (!_options.AllowSendingLog)
            {
                return;
            }

            var limitedStackTrace = LimitStackTrace(stackTrace);
            var log = new Logging
            {
                Type = type,
                Content = message + (!string.IsNullOrEmpty(limitedStackTrace) ? ". Stack trace: " + limitedStackTrace : ""),
                Level = level,
            };

            // The task from SendLoggingAsync is not awaited, so Send returns before delivery and
            // never sees delivery errors.
            _client.SendLoggingAsync(log);
        }

        private string LimitStackTrace(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= MaxLength)
            {
                return value;
            }

            return value.Substring(0, MaxLength);
        }
    }
}
