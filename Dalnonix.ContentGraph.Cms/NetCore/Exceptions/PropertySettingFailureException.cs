/*
 * Internal exception type that only carries a message and its inner exception.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Exceptions;

internal class PropertySettingFailureException : Exception
{
    public PropertySettingFailureException(string message, Exception innerException)
        : base(message, innerException) { }
}
