/*
 * Declares a hook that receives a ConventionRepository to configure, and an enum of indexing
 * levels from stored only (not searchable) to searchable.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.ConventionsApi
{
    public interface IConvention
    {
        void Configure(ConventionRepository conventionRepository);
    }

    public enum IndexingType
    {
        OnlyStored,
        Queryable,
        Searchable,
        NotSearchable = OnlyStored
    }
}
