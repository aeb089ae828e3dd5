/*
 * Exposes a value under the property name UsersWithReadAccess by building a
 * RolesWithReadAccessContentApiModelProperty over the same injected security repository and
 * calling its GetValue with SecurityEntityType.User.
 */
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal
{
    /// <inheritdoc />
    [ServiceConfiguration(typeof(IContentApiModelProperty))]
    public class UsersWithReadAccessContentApiModelProperty : IContentApiModelProperty
    {
        private readonly IContentSecurityRepository _contentSecurityRepository;

        public UsersWithReadAccessContentApiModelProperty(IContentSecurityRepository contentSecurityRepository)
        {
            _contentSecurityRepository = contentSecurityRepository;
        }

        /// <inheritdoc />
        public string Name => "UsersWithReadAccess";

        /// <inheritdoc />
        public object GetValue(ContentApiModel contentApiModel)
        {
            // A new helper instance is created on every call; it shares only the injected
            // repository with this class.
            return new RolesWithReadAccessContentApiModelProperty(_contentSecurityRepository).GetValue(contentApiModel, SecurityEntityType.User);
        }
    }
}
