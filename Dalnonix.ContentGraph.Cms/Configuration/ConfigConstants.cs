/*
 * Holds the app setting key names for three configuration families that QueryOptionsTransform
 * reads. The current family is the only one with experimental and draft-sync keys, and the
 * transform reads those two from it whichever family supplies the credentials.
 */
namespace Dalnonix.ContentGraph.Cms.Configuration
{
    internal static class ContentGraphConfigConstants
    {
        public const string GatewayAddress = "dalnonix__contentgraph__gatewayaddress";
        public const string QueryAppKey = "dalnonix__contentgraph__appkey";
        public const string QuerySecret = "dalnonix__contentgraph__secret";
        public const string QuerySingleKey = "dalnonix__contentgraph__singlekey";
        public const string AllowSendingLog = "dalnonix__contentgraph__allowsendinglog";
        public const string Experimental = "dalnonix__contentgraph__experimental";
        public const string AllowSyncDraftContent = "dalnonix__contentgraph__allowsyncdraftcontent";
    }

    /// <summary>
    /// Colon-separated key names, marked obsolete; they are read only when neither the current nor
    /// the query gateway key has a value.
    /// </summary>
    [System.Obsolete]
    internal static class FindConfigConstants
    {
        public const string GatewayAddress = "dalnonix:gatewayaddress";
        public const string QueryAppKey = "dalnonix:query.appkey";
        public const string QuerySecret = "dalnonix:query.secret";
        public const string QuerySingleKey = "dalnonix:query.singlekey";
        public const string AllowSendingLog = "dalnonix:allowsendinglog";
    }

    /// <summary>
    /// Double-underscore query key names, marked obsolete; they are read when the current gateway
    /// key is empty and this gateway key is set.
    /// </summary>
    [System.Obsolete]
    internal static class QueryConfigConstants
    {
        public const string GatewayAddress = "dalnonix__query__gatewayaddress";
        public const string QueryAppKey = "dalnonix__query__appkey";
        public const string QuerySecret = "dalnonix__query__secret";
        public const string QuerySingleKey = "dalnonix__query__singlekey";
        public const string AllowSendingLog = "dalnonix__query__allowsendinglog";
    }
}
