/*
 * Sends a log entry to the GraphQL service. The stack trace defaults to empty and the level to
 * Information.
 */
using Dalnonix.Query.Base;

namespace Dalnonix.ContentGraph.Cms.Core.Internal
{
    /// <summary>
    /// Provides functionalities to send application log from client to the GraphQL compliant layer.
    /// </summary>
    public interface ILoggingSender
    {
        void Send(LoggingType type, string message, string stackTrace = "", LoggingLevel level = LoggingLevel.Information);
    }
}
