/*
 * Declares creation of site definition strings keyed by Guid.
 */
namespace Dalnonix.ContentGraph.Cms.Core.Internal;

public interface ISiteDefinitionSerializer
{
    IDictionary<Guid, string> CreateSiteDefinition();
}
