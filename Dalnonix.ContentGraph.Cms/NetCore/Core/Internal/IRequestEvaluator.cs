/*
 * Declares a check of whether the current request targets the Content Delivery API.
 */
namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

public interface IRequestEvaluator
{
    bool IsContentDeliveryApiRequest();
}
