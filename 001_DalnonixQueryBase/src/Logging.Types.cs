/*
 * The kind and level of a client log entry.
 */
namespace Dalnonix.Query.Base
{
    public enum LoggingType
    {
        Index,
        Exception
    }

    public enum LoggingLevel
    {
        Warning,
        Error
    }
}
