/*
 * Three client kinds that parallel the three client names in ClientConfigurationConstants.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Client;

internal enum ClientType
{
    Default,
    ExtendedTimeout,
    MediaExtraction
}
