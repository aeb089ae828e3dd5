/*
 * The kind and level of a client log entry.
 */
namespace Dalnonix.Query.Base
{
    public enum LoggingType
    {
        Index,
        Exception,
        Error,
        Sync,
        DataSync,
        Job,
        MediaExtract,
        MissingValues,
        ContentGraphCmsFramework
    }

    public enum LoggingLevel
    {
        Information,
        Warning,
        Error,
        Critical
    }
}
