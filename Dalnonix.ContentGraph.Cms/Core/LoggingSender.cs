/*
 * Sends log messages to the remote service through IClient, but only when
 * QueryOptions.AllowSendingLog is set; otherwise Send returns at once.
 */
using System.Threading;
using EPiServer.Logging;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.Core
{
    public class LoggingSender : ILoggingSender
    {
        private const int MaxLength = 500;
        private readonly IClient _client;
        private readonly QueryOptions _options;

        public LoggingSender(IClient client, QueryOptions options)
        {
            _client = client;
            _options = options;
        }

        public void Send(LoggingType type, string message, string stackTrace = "",
            LoggingLevel level = LoggingLevel.Error)
        {
            if (!_options.AllowSendingLog)
            {
                return;
            }

            // The stack trace is cut to its first 500 characters, so an 800-character trace keeps
            // characters 0 to 499. A null or empty trace is returned as it is and adds no ". Stack
            // trace: " suffix.
            var stackTraceValue = LimitStackTrace(stackTrace);

            var logging = new Logging
            {
                Type = type,
                Content = message + (string.IsNullOrEmpty(stackTraceValue) ? "" : ". Stack trace: " + stackTraceValue),
                Level = level
            };

            // The returned task is not awaited, so Send returns without waiting for the request.
            _client.SendLoggingAsync(logging, new CancellationToken());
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
