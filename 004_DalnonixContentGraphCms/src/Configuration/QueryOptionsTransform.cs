/*
 * Fills a QueryOptions instance from app settings by picking one key family based on which gateway
 * address is set: first the current keys, then the obsolete query keys, and otherwise the obsolete
 * find keys. Whichever private method runs, it overwrites all seven properties, and the
 * experimental and draft-sync flags always come from the current key names.
 */
using Dalnonix.ContentGraph.Core.Internal.Helpers;
using System.Collections.Specialized;
using System.Configuration;

namespace Dalnonix.ContentGraph.Cms.Configuration
{
    internal static class QueryOptionsTransform
    {
        /// <summary>
        /// Reads the process-wide app settings; the overload that takes a collection lets a caller
        /// supply its own settings.
        /// </summary>
        public static void Transform(QueryOptions options) => Transform(options, ConfigurationManager.AppSettings);

        internal static void Transform(QueryOptions options, NameValueCollection appSettings)
        {
            // This order sets precedence: if both the current and the query gateway keys hold
            // values, only the current keys are read and every query key is ignored.
            if (!string.IsNullOrEmpty(appSettings[ContentGraphConfigConstants.GatewayAddress]))
            {
                TransformContentGraphOptions(options, appSettings);

                return;
            }

            if (!string.IsNullOrEmpty(appSettings[QueryConfigConstants.GatewayAddress]))
            {
                TransformQueryOptions(options, appSettings);

                return;
            }

            // This is reached when neither gateway key is set, so the find keys are read even if
            // they are missing too.
            TransformFindOptions(options, appSettings);
        }

        private static void TransformContentGraphOptions(QueryOptions options, NameValueCollection appSettings)
        {
            options.AppKey = appSettings[ContentGraphConfigConstants.QueryAppKey];
            options.Secret = appSettings[ContentGraphConfigConstants.QuerySecret];
            options.SingleKey = appSettings[ContentGraphConfigConstants.QuerySingleKey];
            // TrimEnd removes every trailing slash, so "gateway//" becomes "gateway"; on this path
            // the key is known to be non-empty, so the empty-string fallback never applies.
            options.BaseAddress = appSettings[ContentGraphConfigConstants.GatewayAddress]?.TrimEnd('/') ?? string.Empty;

            var experimentalValue = appSettings[ContentGraphConfigConstants.Experimental];
            // This is an opt-in flag: a missing or empty value means false, and the match ignores
            // case, so "TRUE" enables it while "yes" or "1" leave it off.
            options.EnableExperimental = !experimentalValue.IsNullOrEmpty() && experimentalValue.ToLower() == "true";

            var allowSendingLog = appSettings[ContentGraphConfigConstants.AllowSendingLog];
            // This is an opt-out flag, the reverse of experimental: a missing or empty value means
            // true, and only a value other than "true" in any case, such as "false", turns it off.
            // Draft sync follows the same rule.
            options.AllowSendingLog = allowSendingLog.IsNullOrEmpty() || allowSendingLog.ToLower() == "true";

            var allowSyncDraftContentValue = appSettings[ContentGraphConfigConstants.AllowSyncDraftContent];
            options.AllowSyncDraftContent = allowSyncDraftContentValue.IsNullOrEmpty() || allowSyncDraftContentValue.ToLower() == "true";
        }

        [System.Obsolete]
        private static void TransformQueryOptions(QueryOptions options, NameValueCollection appSettings)
        {
            options.AppKey = appSettings[QueryConfigConstants.QueryAppKey];
            options.Secret = appSettings[QueryConfigConstants.QuerySecret];
            options.SingleKey = appSettings[QueryConfigConstants.QuerySingleKey];
            options.BaseAddress = appSettings[QueryConfigConstants.GatewayAddress]?.TrimEnd('/') ?? string.Empty;

            var allowSendingLog = appSettings[QueryConfigConstants.AllowSendingLog];
            options.AllowSendingLog = allowSendingLog.IsNullOrEmpty() || allowSendingLog.ToLower() == "true";

            var experimentalValue = appSettings[ContentGraphConfigConstants.Experimental];
            options.EnableExperimental = !experimentalValue.IsNullOrEmpty() && experimentalValue.ToLower() == "true";

            var allowSyncDraftContentValue = appSettings[ContentGraphConfigConstants.AllowSyncDraftContent];
            options.AllowSyncDraftContent = allowSyncDraftContentValue.IsNullOrEmpty() || allowSyncDraftContentValue.ToLower() == "true";
        }

        [System.Obsolete]
        private static void TransformFindOptions(QueryOptions options, NameValueCollection appSettings)
        {
            options.AppKey = appSettings[FindConfigConstants.QueryAppKey];
            options.Secret = appSettings[FindConfigConstants.QuerySecret];
            options.SingleKey = appSettings[FindConfigConstants.QuerySingleKey];
            // On this fallback path the gateway key may be absent, and then the address becomes an
            // empty string rather than null.
            options.BaseAddress = appSettings[FindConfigConstants.GatewayAddress]?.TrimEnd('/') ?? string.Empty;

            var allowSendingLog = appSettings[FindConfigConstants.AllowSendingLog];
            options.AllowSendingLog = allowSendingLog.IsNullOrEmpty() || allowSendingLog.ToLower() == "true";

            var experimentalValue = appSettings[ContentGraphConfigConstants.Experimental];
            options.EnableExperimental = !experimentalValue.IsNullOrEmpty() && experimentalValue.ToLower() == "true";

            var allowSyncDraftContentValue = appSettings[ContentGraphConfigConstants.AllowSyncDraftContent];
            options.AllowSyncDraftContent = allowSyncDraftContentValue.IsNullOrEmpty() || allowSyncDraftContentValue.ToLower() == "true";
        }
    }
}
