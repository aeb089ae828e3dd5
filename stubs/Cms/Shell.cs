// Stand-in for the CMS host program: the EPiServer.Shell types that the module calls.
namespace EPiServer.Shell;

public class ShellInitialization { }
/// <summary>Type identifiers of the edit interface: the model type's full name, lower case.</summary>
public class UIDescriptorRegistry
{
    public virtual string GetTypeIdentifier(Type type) => type.FullName?.ToLowerInvariant();
}

public static class TypeIdentifierExtensions
{
    public static string GetTypeIdentifier(this object item, UIDescriptorRegistry registry) => registry.GetTypeIdentifier(item.GetType());
}

public static class Paths
{
    public static string ProtectedRootPath { get; set; } = "/EPiServer/";
}
public interface ISortable
{
    int SortOrder { get; }
}
