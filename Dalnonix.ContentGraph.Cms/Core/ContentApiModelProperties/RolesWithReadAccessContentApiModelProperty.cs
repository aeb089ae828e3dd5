/*
 * Exposes a serialized content property named "RolesWithReadAccess" that lists the names of
 * security entries granting read access to a content item. The two-argument GetValue loads the
 * item's security descriptor from the content security repository. It keeps only entries of one
 * entity type whose access flags include Read. The one-argument form fixes that type to Role, and
 * other properties can call the overload with a different entity type.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.ContentApi.Core.Serialization.Models;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions;
using Dalnonix.Query.Base.Internal.Helpers;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.Security;
using EPiServer.ServiceLocation;
 
namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties
{
    [ServiceConfiguration(typeof(IContentApiModelProperty))]
    public class RolesWithReadAccessContentApiModelProperty: IContentApiModelProperty
    {
        private readonly IContentSecurityRepository _contentSecurityRepository;

        /// <summary>
        /// Resolves the repository from the global service locator, so the property can be created
        /// without constructor injection.
        /// </summary>
        public RolesWithReadAccessContentApiModelProperty() : this(ServiceLocator.Current.GetInstance<IContentSecurityRepository>())
        {
        }

        public RolesWithReadAccessContentApiModelProperty(IContentSecurityRepository contentSecurityRepository)
        {
            _contentSecurityRepository = contentSecurityRepository;
        }

        public string Name => "RolesWithReadAccess";

        public object GetValue(ContentApiModel contentApiModel)
        {
            return GetValue(contentApiModel, SecurityEntityType.Role);
        }

        public IEnumerable<string> GetValue(ContentApiModel contentApiModel, SecurityEntityType securityEntityType)
        {
            // A null model or a model without a content link yields an empty list, and no security
            // lookup is made.
            if (contentApiModel.IsNull() || contentApiModel.ContentLink.IsNull())
            {
                return new List<string>();
            }

            return GetNamesWithReadAccess(_contentSecurityRepository.Get(contentApiModel.ContentLink.ToContentReference()),
                securityEntityType);
        }

        private static IEnumerable<string> GetNamesWithReadAccess(IContentSecurityDescriptor contentSecurityDescriptor, SecurityEntityType securityEntityType ) 
            => contentSecurityDescriptor.Entries.Where(x =>
                    x.EntityType == securityEntityType && x.Access.HasFlag(AccessLevel.Read))
                .Select(x => x.Name)
                .ToList();

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(RolesWithReadAccessContentApiModelProperty));
    }
}
