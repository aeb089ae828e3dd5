/*
 * Fills a QueryOptions object from application settings by choosing one of three key naming
 * schemes, based on which gateway address key holds a non-empty value. The content graph scheme
 * wins over the query scheme. The find scheme is the fallback when neither of those addresses is
 * set, even if its own keys are absent too. Each scheme copies the same five values in the same
 * way, so only the key names differ.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace Dalnonix.Query.Synchronizer.Configuration
{
    internal static class QueryOptionsTransform
    {
        public static void Transform(QueryOptions options)
        {
            Transform(options, ConfigurationManager.AppSettings);
        }

        /// <summary>
        /// The settings collection is passed in here, and the public overload supplies
        /// ConfigurationManager.AppSettings.
        /// </summary>
        internal static void Transform(QueryOptions options, NameValueCollection appSettings)
        {
#pragma warning disable CS0612 // Type or member is obsolete
            // Only the gateway address decides the scheme: if the content graph address is set but
            // its other keys are missing, those options become null instead of being taken from
            // another scheme.
            if (!string.IsNullOrEmpty(appSettings[ContentGraphConfigConstants.GatewayAddress]))
            {
                TransformContentGraphOptions(options, appSettings);
            }
            else if (!string.IsNullOrEmpty(appSettings[QueryConfigConstants.GatewayAddress]))
            {
                TransformQueryOptions(options, appSettings);
            }
            else
            {
                TransformFindOptions(options, appSettings);
            }
#pragma warning restore CS0612 // Type or member is obsolete
        }

        static void TransformContentGraphOptions(QueryOptions options, NameValueCollection appSettings)
        {
            options.AppKey = appSettings[ContentGraphConfigConstants.QueryAppKey];
            options.Secret = appSettings[ContentGraphConfigConstants.QuerySecret];
            options.SingleKey = appSettings[ContentGraphConfigConstants.QuerySingleKey];
            options.BaseAddress = appSettings[ContentGraphConfigConstants.GatewayAddress]?.TrimEnd('/');

            var allowsendinglog = appSettings[ContentGraphConfigConstants.AllowSendingLog];
            // An absent or empty value turns log sending on; otherwise only "true" in any casing
            // does, so "True" gives true while "yes" or "1" gives false.
            options.AllowSendingLog = string.IsNullOrEmpty(allowsendinglog) || allowsendinglog.ToLower() == "true";
        }

#pragma warning disable CS0612 // Type or member is obsolete
        [System.Obsolete]
        static void TransformQueryOptions(QueryOptions options, NameValueCollection appSettings)
        {
            options.AppKey = appSettings[QueryConfigConstants.QueryAppKey];
            options.Secret = appSettings[QueryConfigConstants.QuerySecret];
            options.SingleKey = appSettings[QueryConfigConstants.QuerySingleKey];
            options.BaseAddress = appSettings[QueryConfigConstants.GatewayAddress]?.TrimEnd('/');

            var allowsendinglog = appSettings[QueryConfigConstants.AllowSendingLog];
            options.AllowSendingLog = string.IsNullOrEmpty(allowsendinglog) || allowsendinglog.ToLower() == "true";
        }

        [System.Obsolete]
        static void TransformFindOptions(QueryOptions options, NameValueCollection appSettings)
        {
            options.AppKey = appSettings[FindConfigConstants.QueryAppKey];
            options.Secret = appSettings[FindConfigConstants.QuerySecret];
            options.SingleKey = appSettings[FindConfigConstants.QuerySingleKey];
            options.BaseAddress = appSettings[FindConfigConstants.GatewayAddress]?.TrimEnd('/');

            var allowsendinglog = appSettings[FindConfigConstants.AllowSendingLog];
            options.AllowSendingLog = string.IsNullOrEmpty(allowsendinglog) || allowsendinglog.ToLower() == "true";
        }
#pragma warning restore CS0612 // Type or member is obsolete
    }
}
