/*
 * Builds log messages in a fixed order: title, error text, then extra details. The exception
 * variant also flattens the chain of inner exceptions.
 */
using System;
using System.Globalization;
using System.Text;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core;

internal class LoggingUtils
{
    internal static string CreateErrorMessage(string title, string error, string moreInfos)
    {
        return $"{title}. Exception: {error}. {moreInfos}";
    }

    internal static string CreateExceptionErrorMessage(string title, Exception ex, string moreInfos)
    {
        var innerExceptions = CreateInnerExceptionInfos(ex.InnerException);
        return $"{title}. Exception: {ex.Message}. Inner exceptions: {innerExceptions}. {moreInfos}";
    }

    /// <summary>
    /// Walks the InnerException chain downward and writes one "Exception: message" entry per level,
    /// separated by commas. When there is no inner exception the result is "None", and two nested
    /// inner exceptions give two comma-joined entries.
    /// </summary>
    private static string CreateInnerExceptionInfos(Exception? innerException)
    {
        if (innerException == null)
        {
            return "None";
        }
        var sb = new StringBuilder();
        Exception? innerEx = innerException;
        while (innerEx != null)
        {
            sb.Append(CultureInfo.InvariantCulture, $"Exception: {innerEx.Message}");
            innerEx = innerEx.InnerException;
            if (innerEx != null)
            {
                sb.Append(',');
            }
        }
        return sb.ToString();
    }
}
