/*
 * Two property indexing modes: Default, or OutputOnly.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Core
{
  public enum PropertyIndexingMode
  {
    Default,
    OutputOnly
  }
}
