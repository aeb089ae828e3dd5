/*
 * Builds named client identifiers from one shared prefix by constant string interpolation, giving
 * a default name, an extended-timeout name and a media extraction name.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Client;

internal static class ClientConfigurationConstants
{
    internal const string ClientPrefix = "Dalnonix.Graph.Core.GraphClient";
    public const string ClientName = $"{ClientPrefix}.Client";
    public const string ClientWithExtendedTimeoutName = $"{ClientPrefix}.Client.Extended";
    
    public const string MediaExtractionClientName = $"{ClientPrefix}.Client.MediaExtraction";
}
