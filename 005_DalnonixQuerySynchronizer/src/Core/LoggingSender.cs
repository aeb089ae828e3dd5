/*
 * Forwards log messages to the query client, but only when QueryOptions.AllowSendingLog is set. A
 * stack trace is cut to its first 500 characters and appended after ". Stack trace: ". For
 * example, a 1,200-character trace keeps characters 0–499. A null or empty trace leaves the
 * message alone.
 */
using Microsoft.Extensions.Configuration;
using Dalnonix.Query.Base;
using Dalnonix.Query.Synchronizer.Configuration;
using EPiServer.ServiceLocation;


namespace Dalnonix.Query.Synchronizer.Core
{
    public class LoggingSender
    {
        private const int MaxLength = 500;
        private readonly IClient _client;
        private readonly QueryOptions _options;

        public LoggingSender(IClient client,QueryOptions options)
        {
            _client = client;
            _options = options;
        }
    
        public void Send(LoggingType type,string message,string stackTrace ="",LoggingLevel level = LoggingLevel.Info)
        {
            if (!_options.AllowSendingLog) return;

            string limitedStackTrace = LimitStackTrace(stackTrace);
            var log = new Logging
            {
                Type = type,
                Content = message + (!string.IsNullOrEmpty(limitedStackTrace) ? ". Stack trace: " + limitedStackTrace: ""),
                Level = level
            };
        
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
