using Dalnonix.ContentGraph.Core.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Services
{
    public interface IContentTypeIndexingJobService
    {
        Response Start();
    }
}
