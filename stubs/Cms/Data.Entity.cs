// Stand-in for the CMS host program: the EPiServer.Data.Entity types that the module calls.
namespace EPiServer.Data.Entity;

/// <summary>An object that is read-only once loaded; changes are made on a writable clone.</summary>
public interface IReadOnly
{
    bool IsReadOnly { get; }
    object CreateWritableClone();
}
