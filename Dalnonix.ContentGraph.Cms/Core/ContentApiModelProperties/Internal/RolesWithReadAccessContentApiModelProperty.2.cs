/*
 * Lists the names of security entries on the model's content that include Read access, by default
 * for roles only; the second GetValue overload lets callers pick another entity type. Content with
 * no security descriptor is reported as readable by Everyone.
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
public class RolesWithReadAccessContentApiModelProperty : IContentApiModelProperty
{
    private readonly IContentSecurityRepository _contentSecurityRepository;

    public RolesWithReadAccessContentApiModelProperty()
        : this(ServiceLocator.Current.GetInstance<IContentSecurityRepository>())
    {
    }

    public RolesWithReadAccessContentApiModelProperty(IContentSecurityRepository contentSecurityRepository)
    {
        _contentSecurityRepository = contentSecurityRepository;
    }

    public string Name => "RolesWithReadAccess";

    /// <summary>
    /// The interface's GetValue always asks for roles.
    /// </summary>
    public object GetValue(ContentApiModel contentApiModel) => GetValue(contentApiModel, SecurityEntityType.Role);

    public IEnumerable<string> GetValue(ContentApiModel contentApiModel, SecurityEntityType securityEntityType)
    {
        if (contentApiModel?.ContentLink == null)
        {
            return Enumerable.Empty<string>();
        }

        try
        {
            var contentSecurityDescriptor = _contentSecurityRepository.Get(contentApiModel.ContentLink.ToContentReference());
            // No descriptor means the single name Everyone, whatever entity type was asked for.
            if (contentSecurityDescriptor == null)
                return new List<string> { "Everyone" };

            return GetNamesWithReadAccess(contentSecurityDescriptor, securityEntityType);
        }
        catch (ContentNotFoundException)
        {
            // Content the security repository can't find gives an empty list rather than an error.
            return new List<string>();
        }
    }

    /// <summary>
    /// HasFlag keeps an entry whose access includes the Read bit among others, such as a role
    /// granted Read and Edit. Names are returned as stored, without removing duplicates.
    /// </summary>
    private static IEnumerable<string> GetNamesWithReadAccess(IContentSecurityDescriptor contentSecurityDescriptor, SecurityEntityType securityEntityType) =>
        contentSecurityDescriptor.Entries.Where(x => x.EntityType == securityEntityType && x.Access.HasFlag(AccessLevel.Read)).Select(x => x.Name).ToList();
}
