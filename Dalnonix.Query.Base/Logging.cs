/*
 * A client log entry with a type, title, text and level, sent by the client's logging call.
 */
namespace Dalnonix.Query.Base
{
    public class Logging
    {
        public LoggingType Type { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public LoggingLevel Level { get; set; }
    }
}
