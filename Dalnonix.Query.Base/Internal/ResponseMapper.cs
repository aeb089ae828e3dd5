/*
 * Maps HTTP responses to Result values. ToGraphResult gives OK for any 2xx status, else Error.
 * ToFindResult: 201 and 204 return the result the caller chose. Any other
 * status becomes its enum name and is parsed case-insensitively as a Result, so 200 ("OK") gives
 * Ok and a name with no Result member gives Error.
 */
using Dalnonix.Query.Base.Api.Responses;
using System;
using System.Net;
using System.Net.Http;

namespace Dalnonix.Query.Base.Internal
{
    internal static class ResponseMapper
    {
        internal static Result ToFindResult(this string result)
        {
            if (!Enum.TryParse(result, true, out Result parsedResult))
            {
                return Result.Error;
            }

            return parsedResult;
        }

        internal static Result ToFindResult(this HttpResponseMessage responseMessage, Result noContentResult)
        {
            if (responseMessage.StatusCode != HttpStatusCode.NoContent &&
                responseMessage.StatusCode != HttpStatusCode.Created)
            {
                return responseMessage.StatusCode.ToString().ToFindResult();
            }

            return noContentResult;
        }

        /// <summary>Any 2xx status is OK, every other status Error.</summary>
        internal static Result ToGraphResult(this HttpResponseMessage responseMessage)
        {
            return responseMessage.IsSuccessStatusCode ? Result.OK : Result.Error;
        }
    }
}
