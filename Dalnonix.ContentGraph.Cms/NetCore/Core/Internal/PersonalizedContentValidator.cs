/*
 * Decides whether one content item can be embedded in another by comparing the read entries of
 * their access control lists by name. The first reference is the embedded content. It passes if it
 * is empty, if Everyone can read it, or if every name that can read the other item can also read
 * it.
 */
using System;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

/// <summary>
///     A helper service for checking personalized content rights.
/// </summary>
public class PersonalizedContentValidator
{
    private readonly IContentSecurityRepository _contentSecurityRepository;

    public PersonalizedContentValidator(IContentSecurityRepository contentSecurityRepository)
    {
        _contentSecurityRepository = contentSecurityRepository;
    }

    public bool CanEmbed(ContentReference contentReference, ContentReference other)
    {
        // Any exception is caught below and yields false, including the one thrown when the
        // descriptor is not an IEditableSecurityDescriptor.
        try
        {
            if (ContentReference.IsNullOrEmpty(contentReference))
            {
                return true;
            }

            // Fetch the list of entry in the Content ACL list
            var contentACL = ((IEditableSecurityDescriptor)_contentSecurityRepository.Get(contentReference))?.Entries ?? Array.Empty<AccessControlEntry>();

            // Check if content is publicly accessible
            if (contentACL.Any(ace => ace.Access.HasFlag(AccessLevel.Read) && ace.Name.Equals("Everyone", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            
            // Every read entry of the other content must also have read access on the content
            var otherContentACLs = ((IEditableSecurityDescriptor)_contentSecurityRepository.Get(other))?.Entries ?? Array.Empty<AccessControlEntry>();
            // If other has no read entries, All yields true. If the content has no descriptor, its
            // list is empty, so any read entry on other yields false. Example: content read by
            // Editors, with other read by Editors and Admins, gives false, since Admins has no
            // match.
            return 
                otherContentACLs
                // Get all entries with read rights
                .Where(x => x.Access.HasFlag(AccessLevel.Read))
                // All entries from the other list must match one entry in the list of allowed entries from the "parent" content
                .All(x => contentACL.Any(y => y.Access.HasFlag(AccessLevel.Read)
                                              && y.Name.Equals(x.Name, StringComparison.OrdinalIgnoreCase)));
        }
        catch
        {
            // On failure the target content is treated as not embeddable
            return false;
        }
    }
}
