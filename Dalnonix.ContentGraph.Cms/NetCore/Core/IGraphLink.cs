/*
 * Describes a named link through read-only From and To strings.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Core;

public interface IGraphLink
{
    string Name { get; }
    string From { get; }
    string To { get; }
}
