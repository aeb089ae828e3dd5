/*
 * Exposes "UsersWithReadAccess", the names of user security entries, as opposed to role entries,
 * that grant read access to a content item. It delegates to the roles property's two-argument
 * GetValue with SecurityEntityType.User. It passes its own repository, so both properties read the
 * same security descriptors and share the same null and empty-link handling.
 */
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.Security;
using EPiServer.ServiceLocation;
 
namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties
{
    [ServiceConfiguration(typeof(IContentApiModelProperty))]
    public class UsersWithReadAccessContentApiModelProperty: IContentApiModelProperty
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
            // A fresh roles property is built per call; it holds only the repository reference, so
            // nothing carries over between calls.
            return new RolesWithReadAccessContentApiModelProperty(_contentSecurityRepository).GetValue(contentApiModel, SecurityEntityType.User);
        }

        
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(UsersWithReadAccessContentApiModelProperty));
    }
}
