/*
 * Fills the "UsersWithReadAccess" property by handing the work to
 * RolesWithReadAccessContentApiModelProperty. It calls that class's GetValue overload that takes a
 * SecurityEntityType and passes User. It also shares this instance's IContentSecurityRepository.
 */
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal
{
    [ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Transient)]
    public class UsersWithReadAccessContentApiModelProperty : IContentApiModelProperty
    {
        private readonly IContentSecurityRepository _contentSecurityRepository;

        public UsersWithReadAccessContentApiModelProperty() : this(ServiceLocator.Current.GetInstance<IContentSecurityRepository>())
        {
        }

        public UsersWithReadAccessContentApiModelProperty(IContentSecurityRepository contentSecurityRepository)
        {
            _contentSecurityRepository = contentSecurityRepository;
        }

        public string Name => "UsersWithReadAccess";

        public object GetValue(ContentApiModel contentApiModel)
        {
            // Each call builds a fresh helper instance around the injected repository instead of
            // keeping one.
            return new RolesWithReadAccessContentApiModelProperty(_contentSecurityRepository).GetValue(contentApiModel, SecurityEntityType.User);
        }
    }
}
