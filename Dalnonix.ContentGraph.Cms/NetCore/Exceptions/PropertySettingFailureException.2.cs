/*
 * Exception type that wraps an inner exception with a message and adds no members.
 */
using System;

namespace Dalnonix.ContentGraph.Cms.NetCore.Exceptions
{
    internal class PropertySettingFailureException : Exception
    {
        public PropertySettingFailureException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
