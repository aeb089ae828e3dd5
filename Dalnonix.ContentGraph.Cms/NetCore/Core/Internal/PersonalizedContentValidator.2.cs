/*
 * Decides whether referenced content may be expanded inside a container by comparing the names in
 * their access control lists. It allows the reference when the link is null or has ID 0, when the
 * link's list contains "Everyone", or when every name on the container's list is also on the
 * link's list. Any exception during the check denies the reference.
 */
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    /// <summary>
    /// Validates if a content can be used in personalized content property
    /// </summary>
    internal class PersonalizedContentValidator
    {
        private readonly IContentSecurityRepository _contentSecurityRepository;

        public PersonalizedContentValidator(IContentSecurityRepository contentSecurityRepository)
        {
            _contentSecurityRepository = contentSecurityRepository;
        }

        public bool Validate(ContentReference container, ContentReference contentLink)
        {
            // Always return true if contentLink not available (Property etc)
            // or contentLink is not stored in database (ID = 0)
            try
            {
                if(contentLink == null || contentLink?.ID == 0)
                {
                    return true;
                }
                // An empty container reference gives an empty list, and All over an empty list is
                // true.
                var containerss = ContentReference.IsNullOrEmpty(container)
                    ? Enumerable.Empty<string>()
                    : GetAccessControlEntries(container);
                var contentLinkAccessControls = GetAccessControlEntries(contentLink);
                if (contentLinkAccessControls.Contains("Everyone"))
                {
                    return true;
                }

                // Example: container [Admins, Editors] with link [Editors] gives false; the same
                // container with link [Admins, Editors, Guests] gives true.
                return containerss.All(x => contentLinkAccessControls.Any(y => y == x));
            }
            catch
            {
                // Failures such as a throwing repository deny the reference instead of
                // propagating.
                return false;
            }
        }

        /// <summary>
        /// Only entry names are compared; the access levels on the entries are ignored. A null ACL
        /// counts as an empty list.
        /// </summary>
        private IEnumerable<string> GetAccessControlEntries(ContentReference contentLink) => _contentSecurityRepository.Get(contentLink)?.Entries.Select(x => x.Name) ?? new string[] { };
    }
}
