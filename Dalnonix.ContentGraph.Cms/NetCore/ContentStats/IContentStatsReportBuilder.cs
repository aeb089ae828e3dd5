/*
 * Declares building a CSV report from sync job statistics, returning nothing.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.ContentStats;

internal interface IContentStatsReportBuilder
{
    void BuildCSV(SyncJobStats jobStats);
}
