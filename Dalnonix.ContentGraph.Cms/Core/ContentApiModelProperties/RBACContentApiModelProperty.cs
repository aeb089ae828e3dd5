/*
 * Produces the "_rbac" value, a flat list of strings that say which users and roles hold which
 * access rights on a content item. GetValue reads the item's security descriptor from
 * IContentSecurityRepository. BuildContentRbac then turns each user or role entry into one string
 * per access level through CreateRBACPermissionStrings. An empty list is returned when IsNull
 * reports the model or its ContentLink as null.
 */
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using System.Collections.Generic;
using System.Linq;
using Dalnonix.Query.Base.Internal.Helpers;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties
{
    [ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Singleton)]
    public class RBACContentApiModelProperty : IContentApiModelProperty
    {
        private readonly IContentSecurityRepository _contentSecurityRepository;

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(RBACContentApiModelProperty));

        public RBACContentApiModelProperty() : this(ServiceLocator.Current
            .GetInstance<IContentSecurityRepository>())
        {
        }

        public RBACContentApiModelProperty(IContentSecurityRepository contentSecurityRepository)
        {
            _contentSecurityRepository = contentSecurityRepository;
        }

        public string Name => "_rbac";

        public object GetValue(ContentApiModel contentApiModel)
        {
            if (contentApiModel.IsNull() || contentApiModel.ContentLink.IsNull())
            {
                return new List<string>();
            }

            var contentSecurityDescriptor =
                _contentSecurityRepository.Get(contentApiModel.ContentLink.ToContentReference());

            return BuildContentRbac(contentSecurityDescriptor);
        }

        private IEnumerable<string> BuildContentRbac(IContentSecurityDescriptor contentSecurityDescriptor)
        {
            // Only User and Role entries are kept, and entries of any other SecurityEntityType
            // contribute nothing. Users are tagged "u" and roles "r".
            return contentSecurityDescriptor.Entries.Where(x =>
                    x.EntityType == SecurityEntityType.User || x.EntityType == SecurityEntityType.Role)
                .SelectMany(t =>
                {
                    var entityType = t.EntityType == SecurityEntityType.User ? "u" : "r";
                    // Access is a flags enum, so ToString gives comma-separated names. For
                    // example, a role WebEditors holding Read and Edit gives "Read, Edit", which
                    // the split turns into "Read" and " Edit".
                    return CreateRBACPermissionStrings(entityType, t.Name,
                        t.Access.ToString().Split(","));
                })
                .ToList();
        }

        private IEnumerable<string> CreateRBACPermissionStrings(string entityType, string name,
            IEnumerable<string> accessLevels)
        {
            // Trim removes the space left by the split, so the example above becomes
            // "r:WebEditors:Read" and "r:WebEditors:Edit".
            return accessLevels.Select(x => $"{entityType}:{name}:{x.Trim()}");
        }
    }
}
