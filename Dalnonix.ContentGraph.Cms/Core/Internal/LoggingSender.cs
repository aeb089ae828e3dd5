/*
 * Forwards a log entry to the index client when AllowSendingLog is set, and drops it otherwise.
 */
using System.Threading;
using Dalnonix.Query.Base;
using Dalnonix.ContentGraph.Cms.Configuration;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    internal sealed class LoggingSender : ILoggingSender
    {
        private readonly IClient _client;
        private readonly QueryOptions _options;

        public LoggingSender( IClient client, QueryOptions options )
        {
            _client = client;
            _options = options;
        }

        public void Send(LoggingType type, string message, string stackTrace = "", LoggingLevel level = LoggingLevel.Information )
        {
            if ( !_options.AllowSendingLog )
            {
                return;
            }

            // The message is used both as the title and as the start of the content, so an empty
            // stack trace still gives "message. Stack trace: ".
            var logging = new Logging
            {
                Type = type,
                Title = message,
                Content = $"{message}. Stack trace: {stackTrace}",
                Level = level
            };

            // The task is not awaited, so Send returns at once.
            _client.SendLoggingAsync( logging, CancellationToken.None );  // It doesn't matter if this call is handled or not. 
        }
    }
}
