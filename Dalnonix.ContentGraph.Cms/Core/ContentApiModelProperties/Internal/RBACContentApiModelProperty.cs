/*
 * Supplies the "_rbac" value as a flat list of strings like r:Name:Level or u:Name:Level, one per
 * access level granted to each role or user entry. GetValue loads the content's security
 * descriptor, BuildContentRbac filters and flattens its entries, and CreateRBACPermissionStrings
 * formats each level. Content with no descriptor gets a single Everyone read entry. A missing link
 * or missing content gets an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal
{
	/// <summary>
	/// This tries to mimic the RBAC data that exists in the Content Metadata API for parity of querying using RBACFilter
	/// </summary>
	[ServiceConfiguration(typeof(IContentApiModelProperty))]
	public class RBACContentApiModelProperty : IContentApiModelProperty
	{
		private readonly IContentSecurityRepository _contentSecurityRepository;

		public RBACContentApiModelProperty(IContentSecurityRepository contentSecurityRepository)
		{
			_contentSecurityRepository = contentSecurityRepository;
		}

		public string Name => "_rbac";

		public object GetValue(ContentApiModel contentApiModel)
		{
			if (contentApiModel?.ContentLink == null)
			{
				return new List<string>(0);
			}

			try
			{
				var contentSecurityDescriptor =
					_contentSecurityRepository.Get(contentApiModel.ContentLink.ToContentReference());
				if (contentSecurityDescriptor == null)
				{
					return new List<string>(1) { "r:Everyone:Read" };
				}

				return BuildContentRbac(contentSecurityDescriptor);
			}
			catch (ContentNotFoundException)
			{
				return new List<string>(0);
			}
		}

		private static IEnumerable<string> BuildContentRbac(IContentSecurityDescriptor contentSecurityDescriptor)
		{
			// Entries of other entity types are dropped. Access is a flags enum, so its ToString
			// gives comma-separated names: Read plus Edit on role Editors gives "Read, Edit",
			// which becomes r:Editors:Read and r:Editors:Edit.
			return contentSecurityDescriptor.Entries
				.Where(x => x.EntityType is SecurityEntityType.Role or SecurityEntityType.User)
				.SelectMany(t =>
					CreateRBACPermissionStrings(t.EntityType == SecurityEntityType.User ? "u" : "r", t.Name,
						t.Access.ToString().Split(",")))
				.ToList();
		}

		/// <summary>
		/// Create a string in the format: principal:access_entry:access_level
		/// identities in Episerver are Users and Roles (Abbreviated to u and r within the string)
		/// access_entry is a individual item within the identity (i.e. a user name)
		/// access_level is a single access permission
		/// </summary>
		/// <example>
		/// "u:editor1:Read" is a permission for the user "editor1"
		/// </example>
		private static IEnumerable<string> CreateRBACPermissionStrings(string entityType, string name,
			IEnumerable<string> accessLevels)
		{
			// Trim removes the space that follows each comma after the split.
			return accessLevels.Select(t => $"{entityType}:{name}:{t.Trim()}");
		}
	}
}
