/*
 * Creates a GraphQLClient for one endpoint and key pair.
 */
namespace Dalnonix.Query.Base
{
    public interface IGraphQLClientFactory
    {
        GraphQLClient CreateClient(string url, string appKey, string secretKey);
    }

    public class GraphQLClientFactory : IGraphQLClientFactory
    {
        public GraphQLClient CreateClient(string url, string appKey, string secretKey) => new(url, appKey, secretKey);
    }
}
