// Stand-in for the CMS host program: the EPiServer.Security types that the module calls.
using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;
using System.Security.Principal;
using EPiServer.Core;
using Microsoft.Extensions.Logging;

namespace EPiServer.Security;

[Flags]
public enum AccessLevel { NoAccess = 0, Read = 1, Create = 2, Edit = 4, Delete = 8, Publish = 16, Administer = 32, FullAccess = 63 }

public enum SecurityEntityType { User, Role, VisitorGroup }

public enum SecuritySaveType { None, Replace, Modify }

public class AccessControlEntry
{
    public AccessControlEntry(string name, AccessLevel access, SecurityEntityType entityType)
    {
        Name = name;
        Access = access;
        EntityType = entityType;
    }

    public string Name { get; }
    public AccessLevel Access { get; }
    public SecurityEntityType EntityType { get; }
}

public interface IContentSecurityDescriptor
{
    ContentReference ContentLink { get; }
    IEnumerable<AccessControlEntry> Entries { get; }
    bool HasAccess(IPrincipal principal, AccessLevel access);
}

public interface IEditableSecurityDescriptor : IContentSecurityDescriptor
{
    void AddEntry(AccessControlEntry entry);
    void Clear();
}

/// <summary>The access entries of one content item; the stand-in keeps them in memory.</summary>
public class ContentAccessControlList : IEditableSecurityDescriptor
{
    private readonly List<AccessControlEntry> _entries = [];

    public ContentAccessControlList(ContentReference contentLink) { ContentLink = contentLink; }

    public ContentReference ContentLink { get; }
    public IEnumerable<AccessControlEntry> Entries => _entries;
    public void AddEntry(AccessControlEntry entry) => _entries.Add(entry);
    public void Clear() => _entries.Clear();

    /// <summary>
    /// This stub lets an entry named Everyone grant its access to any principal, even a null one,
    /// on the name alone and whatever its entity type; the CMS instead matches role entries against
    /// the principal's roles, where Everyone is one of the virtual roles.
    /// </summary>
    public bool HasAccess(IPrincipal principal, AccessLevel access) =>
        _entries.Any(e => e.Access.HasFlag(access) && (e.Name.Equals("Everyone", StringComparison.OrdinalIgnoreCase)
            || e.EntityType == SecurityEntityType.User && e.Name == principal?.Identity?.Name
            || e.EntityType == SecurityEntityType.Role && principal?.IsInRole(e.Name) == true));
}

public interface IPrincipalAccessor
{
    IPrincipal Principal { get; set; }
}

public interface IContentAccessEvaluator
{
    bool HasAccess(IContent content, IPrincipal principal, AccessLevel access);
}

public static class PrincipalInfo
{
    private static readonly AsyncLocal<IPrincipal> Current = new();

    public static IPrincipal CurrentPrincipal
    {
        get => Current.Value ?? Thread.CurrentPrincipal ?? new GenericPrincipal(new GenericIdentity(string.Empty), []);
        set => Current.Value = value;
    }
}

/// <summary>A principal that also holds the virtual roles (Everyone, Anonymous, ...) of its user.</summary>
public class VirtualRolePrincipal : ClaimsPrincipal
{
    private VirtualRolePrincipal(IPrincipal principal) : base(principal) { }

    public static IPrincipal CreateWrapper(IPrincipal principal) => new VirtualRolePrincipal(principal);

    /// <summary>
    /// This stub answers only Everyone, and Anonymous for an identity that is not authenticated;
    /// any other role, such as a virtual role like Authenticated, falls to the wrapped principal's
    /// own roles, whereas the CMS resolves virtual roles through its registered virtual role
    /// providers.
    /// </summary>
    public override bool IsInRole(string role) =>
        role == "Everyone" || role == "Anonymous" && Identity?.IsAuthenticated != true || base.IsInRole(role);
}

public class PreviewToken
{
    public ContentReference ContentReference { get; set; }
    public DateTimeOffset Expires { get; set; }
    public IIdentity User { get; set; }
}

public interface IPreviewTokenService
{
    bool TryCreateToken(ContentReference contentLink, TimeSpan lifetime, [MaybeNullWhen(false)] out string token);
    bool TryValidateToken(string token, [MaybeNullWhen(false)] out PreviewToken previewToken);
}

/// <summary>Issues preview tokens for content the current user may read and validates them; subclasses sign them.</summary>
public abstract class PreviewTokenService : IPreviewTokenService
{
    private readonly IPrincipalAccessor _principalAccessor;
    private readonly IContentAccessEvaluator _accessEvaluator;
    private readonly IContentLoader _contentLoader;

    protected PreviewTokenService(IPrincipalAccessor principalAccessor, IContentAccessEvaluator accessEvaluator, IContentLoader contentLoader, ILoggerFactory loggerFactory)
    {
        _principalAccessor = principalAccessor;
        _accessEvaluator = accessEvaluator;
        _contentLoader = contentLoader;
    }

    protected abstract DateTimeOffset UtcNow { get; }

    protected abstract bool TryProtectPreviewToken(PreviewToken token, [MaybeNullWhen(false)] out string protectedToken);

    protected abstract bool TryUnprotectPreviewToken(string protectedToken, [MaybeNullWhen(false)] out PreviewToken token);

    public bool TryCreateToken(ContentReference contentLink, TimeSpan lifetime, [MaybeNullWhen(false)] out string token)
    {
        token = null;
        var principal = _principalAccessor.Principal;
        if (!_contentLoader.TryGet(contentLink, out IContent content) || !_accessEvaluator.HasAccess(content, principal, AccessLevel.Read))
        {
            return false;
        }

        return TryProtectPreviewToken(new PreviewToken { ContentReference = contentLink, Expires = UtcNow.Add(lifetime), User = principal?.Identity }, out token);
    }

    public bool TryValidateToken(string token, [MaybeNullWhen(false)] out PreviewToken previewToken) =>
        TryUnprotectPreviewToken(token, out previewToken) && previewToken.Expires > UtcNow;
}
