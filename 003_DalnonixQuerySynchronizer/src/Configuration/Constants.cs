/*
 * Holds fixed naming strings used by the synchronizer, plus one set of app-setting keys for each
 * of the three naming schemes that QueryOptionsTransform reads. Each key set names the same five
 * settings: gateway address, app key, secret, single key and log-sending flag.
 */
namespace Dalnonix.Query.Synchronizer.Configuration
{
    static class Constants
    {
        public const string BaseContentType = "Content";
        public const string SearchModelSuffix = "Search";
        public const string SearchableSuffix = "___searchable";
        public const string FulltextPropertyName = "_fulltext";
        public const string ExtractedDataKey = "Content";
        public const string DetectedLanguageKey = "DetectedLanguage";
    }

    /// <summary>
    /// QueryOptionsTransform checks this set first, and a non-empty gateway address here selects
    /// it.
    /// </summary>
    static class ContentGraphConfigConstants
    {
        public const string GatewayAddress = "dalnonix__contentgraph__gatewayaddress";
        public const string QueryAppKey = "dalnonix__contentgraph__appkey";
        public const string QuerySecret = "dalnonix__contentgraph__secret";
        public const string QuerySingleKey = "dalnonix__contentgraph__singlekey";
        public const string AllowSendingLog = "dalnonix__contentgraph__allowsendinglog";
    }

    /// <summary>
    /// Used only as the fallback when neither other gateway address is set; its keys use colons and
    /// dots instead of double underscores.
    /// </summary>
    [System.Obsolete]
    static class FindConfigConstants
    {
        public const string GatewayAddress = "dalnonix:gatewayaddress";
        public const string QueryAppKey = "dalnonix:query.appkey";
        public const string QuerySecret = "dalnonix:query.secret";
        public const string QuerySingleKey = "dalnonix:query.singlekey";
        public const string AllowSendingLog = "dalnonix:allowsendinglog";
    }

    /// <summary>
    /// QueryOptionsTransform checks this set second, only when the content graph gateway address is
    /// empty.
    /// </summary>
    static class QueryConfigConstants
    {
        public const string GatewayAddress = "dalnonix__query__gatewayaddress";
        public const string QueryAppKey = "dalnonix__query__appkey";
        public const string QuerySecret = "dalnonix__query__secret";
        public const string QuerySingleKey = "dalnonix__query__singlekey";
        public const string AllowSendingLog = "dalnonix__query__allowsendinglog";
    }
}
