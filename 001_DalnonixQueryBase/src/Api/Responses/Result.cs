/*
 * Outcome of a call to the service. ResponseMapper parses an HTTP status name into it
 * case-insensitively, so "OK" gives Ok and a name with no member gives Error. OK and Success
 * are other names of Ok, Fail of Error.
 */
namespace Dalnonix.Query.Base.Api.Responses
{
    public enum Result
    {
        Ok,
        Error,
        Aborted,
        OK = Ok,
        Success = Ok,
        Fail = Error
    }
}
