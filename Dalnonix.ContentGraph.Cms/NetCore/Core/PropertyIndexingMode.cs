/*
 * Property indexing modes: Default, OutputOnly, or Ignored.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
  public enum PropertyIndexingMode
  {
    Default,
    OutputOnly,
    Ignored
  }
}
