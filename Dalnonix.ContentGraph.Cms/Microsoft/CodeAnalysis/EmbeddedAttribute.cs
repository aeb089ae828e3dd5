/*
 * Declares an empty, sealed marker attribute visible only within this assembly.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {

    }
}
