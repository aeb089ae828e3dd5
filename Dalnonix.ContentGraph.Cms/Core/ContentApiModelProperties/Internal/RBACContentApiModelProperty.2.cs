/*
 * Turns the access control list of the model's content into permission strings of the form
 * type:name:level, where type is u for a user and r for a role. Each access level in an entry
 * becomes its own string, and content with no security descriptor is treated as readable by
 * Everyone.
 */
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal;

[ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Transient)]
public class RBACContentApiModelProperty : IContentApiModelProperty
{
    private readonly IContentSecurityRepository _contentSecurityRepository;

    public RBACContentApiModelProperty()
        : this(ServiceLocator.Current.GetInstance<IContentSecurityRepository>())
    {
    }

    public RBACContentApiModelProperty(IContentSecurityRepository contentSecurityRepository)
    {
        _contentSecurityRepository = contentSecurityRepository;
    }

    public string Name => "_rbac";

    public object GetValue(ContentApiModel contentApiModel)
    {
        if (contentApiModel?.ContentLink == null)
        {
            return new List<string>();
        }

        var contentSecurityDescriptor = _contentSecurityRepository.Get(contentApiModel.ContentLink.ToContentReference());

        // No descriptor gives the single entry r:Everyone:Read.
        if (contentSecurityDescriptor == null)
            return new List<string> { "r:Everyone:Read" };

        try
        {
            // BuildContentRbac materializes its result with ToList, so a ContentNotFoundException
            // raised while reading entries is caught here and becomes an empty list.
            return BuildContentRbac(contentSecurityDescriptor);
        }
        catch (ContentNotFoundException)
        {
            return new List<string>();
        }
    }

    private IEnumerable<string> BuildContentRbac(IContentSecurityDescriptor contentSecurityDescriptor)
    {
        // Entries of any other entity type are dropped. An entry whose combined access prints as
        // "Read, Edit" splits into two parts, giving r:Editors:Read and r:Editors:Edit for a role
        // named Editors.
        return contentSecurityDescriptor.Entries.Where(x => x.EntityType is SecurityEntityType.User or SecurityEntityType.Role)
            .SelectMany((AccessControlEntry t) =>
            {
                var entityType = t.EntityType == SecurityEntityType.User ? "u" : "r";

                return CreateRBACPermissionStrings(entityType, t.Name, t.Access.ToString().Split(","));
            })
            .ToList();
    }

    private IEnumerable<string> CreateRBACPermissionStrings(string entityType, string name, IEnumerable<string> accessLevels)
        => accessLevels.Select(t => $"{entityType}:{name}:{t.Trim()}");
}
