/*
 * Contract exposing one parameterless boolean check, IsChangedFromUI.
 */
namespace Dalnonix.ContentGraph.Cms.Core
{
    public interface IStackTraceService
    {
        bool IsChangedFromUI();
    }
}
