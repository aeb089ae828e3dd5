/*
 * Registers one more content API model property, named _concreteType, whose value comes entirely
 * from the inherited TypenameContentApiModelProperty logic.
 */
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties;
using Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.ContentApiModelProperties
{
    [ServiceConfiguration(typeof(IContentApiModelProperty))]
    public class ConcreteTypeContentApiModelProperty : TypenameContentApiModelProperty
    {
        public override string Name => "_concreteType";
    }
}
