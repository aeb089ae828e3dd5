/*
 * Sends a log entry to the query service when the options allow it, joining the message and the
 * stack trace into one content string.
 */
using System;
using Microsoft.Extensions.Options;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    public class LoggingSender : ILoggingSender
    {
        private readonly IClient _client;
        private readonly QueryOptions _options;
        public LoggingSender(IClient client, QueryOptions options)
        {
            _client = client;
            _options = options;
        }

        public void Send(LoggingType type, string message, string stackTrace = "", LoggingLevel level = LoggingLevel.Info)
        {
            // When AllowSendingLog is off, the call returns before anything is built.
            if (!_options.AllowSendingLog)
            {
                return;
            }
            var log = new Logging
            {
                Type = type,
                Content = message + ". Stack trace: " + stackTrace,
                Level = level
            };
            // The send task is not awaited, so Send returns without waiting for delivery and
            // without seeing its errors.
            _client.SendLoggingAsync(log);
        }
    }
}
