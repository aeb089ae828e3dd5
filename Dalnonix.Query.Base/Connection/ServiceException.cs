/*
 * Raised when the service cannot be reached or does not answer in time.
 */
using System;

namespace Dalnonix.Query.Base.Connection
{
    public class ServiceException : Exception
    {
        public ServiceException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
