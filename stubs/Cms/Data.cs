// Stand-in for the CMS host program: the EPiServer.Data types that the module calls.
namespace EPiServer.Data;

/// <summary>The key of a record in the dynamic data store.</summary>
public sealed record Identity(Guid ExternalId)
{
    public static Identity NewIdentity(Guid externalId) => new(externalId);

    public static Identity NewIdentity() => new(Guid.NewGuid());

    public static implicit operator Identity(Guid externalId) => new(externalId);
}
