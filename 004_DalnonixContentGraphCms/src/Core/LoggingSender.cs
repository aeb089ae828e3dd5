/*
 * Builds a Logging record from a message and an optional stack trace and hands it to the client,
 * unless the query options turn off sending logs.
 */
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Core;

namespace Dalnonix.ContentGraph.Cms.Core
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

        public void Send(LoggingType type, string message, string stackTrace = "", LoggingLevel level = LoggingLevel.Error)
        {
            if (!_options.AllowSendingLog)
            {
                return;
            }

            var trace = LimitStackTrace(stackTrace);
            // A null or empty trace leaves the message unchanged; otherwise it is appended after
            // ". Stack trace: ", so an 800-character trace contributes only its first 500
            // characters.
            var log = new Logging { Type = type, Content = message + (!string.IsNullOrEmpty(trace) ? ". Stack trace: " + trace : ""), Level = level };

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
