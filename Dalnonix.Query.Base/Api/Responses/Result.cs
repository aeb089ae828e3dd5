/*
 * Outcome of a call to the service. ResponseMapper parses an HTTP status name into it
 * case-insensitively, so "OK" gives Ok and a name with no member gives Error. OK and Success
 * are other names of Ok; Fail, Failed, Failure and GeneralError of Error.
 */
namespace Dalnonix.Query.Base.Api.Responses
{
    public enum Result
    {
        Ok,
        Error,
        Aborted,
        Warning,
        PartialSuccess,
        Canceled,
        OK = Ok,
        Success = Ok,
        Fail = Error,
        Failed = Error,
        Failure = Error,
        GeneralError = Error
    }
}
