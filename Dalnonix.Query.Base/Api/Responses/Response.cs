/*
 * What a client call returns: its Result, the service's correlation id, a warning, the number of
 * items sent and, on failure, the status and body as an error;
 * ValueResponse adds the value read from the body.
 */
namespace Dalnonix.Query.Base.Api.Responses
{
    public class Response
    {
        public Result Result { get; set; }
        public ResponseError Error { get; set; }
        public string CorrelationId { get; set; }
        public string WarningMessage { get; set; }
        public int SentItemsCount { get; set; }
    }

    public class ValueResponse<T> : Response
    {
        public T Value { get; set; }
    }

    public class ResponseError
    {
        public int Status { get; set; }
        public string Message { get; set; }
    }
}
