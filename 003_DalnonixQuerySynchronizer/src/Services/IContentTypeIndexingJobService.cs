/*
 * Contract for starting a content type indexing job that returns nothing to the caller.
 */
namespace Dalnonix.Query.Synchronizer.Services
{
    public interface IContentTypeIndexingJobService
    {
        void Start();
    }
}
