/*
 * Supplies the "RolesWithReadAccess" value: names of security entries of one entity type whose
 * access includes Read, taken from the content's security descriptor. The object overload asks for
 * roles, while the typed public overload lets a caller pass another entity type, such as users.
 * Content with no descriptor yields just "Everyone". A missing link or missing content yields an
 * empty sequence.
 */
using System.Linq;
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal
{
	[ServiceConfiguration(typeof(IContentApiModelProperty))]
	public class RolesWithReadAccessContentApiModelProperty : IContentApiModelProperty
	{
		private readonly IContentSecurityRepository _contentSecurityRepository;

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
			if (contentApiModel?.ContentLink == null)
			{
				return Enumerable.Empty<string>();
			}

			try
			{
				var contentSecurityDescriptor = _contentSecurityRepository.Get(contentApiModel.ContentLink.ToContentReference());
				if (contentSecurityDescriptor == null)
				{
					return new List<string>(1) { "Everyone" };
				}

				return GetNamesWithReadAccess(contentSecurityDescriptor, securityEntityType);
			}
			catch (ContentNotFoundException)
			{
				return new List<string>(0);
			}
		}

		private static IEnumerable<string> GetNamesWithReadAccess(IContentSecurityDescriptor contentSecurityDescriptor, SecurityEntityType securityEntityType)
		{
			// HasFlag matches any entry whose level contains Read, so Read plus Edit counts while
			// Edit alone does not.
			return contentSecurityDescriptor.Entries
				.Where(x => x.EntityType == securityEntityType && x.Access.HasFlag(AccessLevel.Read))
				.Select(x => x.Name)
				.ToList();
		}
	}
}
