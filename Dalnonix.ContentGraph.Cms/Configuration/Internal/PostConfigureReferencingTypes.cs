/*
 * Runs after all other configuration of EventIndexingOptions. Only when ReferenceTypesToReIndex is
 * null or empty does it replace the list with the built-in list for IndexReferencingContent, so an
 * explicitly configured list takes precedence over the enum.
 */
using Microsoft.Extensions.Options;

namespace Dalnonix.ContentGraph.Cms.Configuration.Internal
{
    internal class PostConfigureReferencingTypes : IPostConfigureOptions<EventIndexingOptions>
    {
        public void PostConfigure(string name, EventIndexingOptions options)
        {
            if (options.ReferenceTypesToReIndex == null || options.ReferenceTypesToReIndex.Count == 0)
            {
                // A value outside the three enum members matches no arm, and the switch expression
                // then throws SwitchExpressionException.
                options.ReferenceTypesToReIndex = options.IndexReferencingContent switch
                {
                    ReferencingPropertyTypes.All => ReferencingPropertyTypesInstances.All,
                    ReferencingPropertyTypes.None => ReferencingPropertyTypesInstances.None,
                    ReferencingPropertyTypes.Inlined => ReferencingPropertyTypesInstances.Inlined,
                };
            }
        }
    }
}
