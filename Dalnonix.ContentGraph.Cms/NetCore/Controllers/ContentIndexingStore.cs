/*
 * REST store for the CMS UI with two actions. SynchronizeContent passes a content reference to the
 * content indexer and returns whatever response it gives. GetSyncStatus loads that version from
 * the CMS, asks the graph gateway for the newest matching item, and returns true only when the
 * graph's Saved time equals the version's saved time in UTC; any missing piece along the way
 * yields false.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Shell.Services.Rest;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Dalnonix.ContentGraph.Cms.Configuration;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using Dalnonix.Query.Base;
using System;
using System.Linq;
using System.Threading.Tasks;
using Dalnonix.ContentGraph.Cms.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Controllers;

[RestStore("contentindexing")]
public class ContentIndexingStore : RestControllerBase
{
    private readonly IContentIndexer _contentIndexer;
    private readonly QueryOptions _options;
    private readonly IGraphQLClientFactory _graphQlClientFactory;
    private readonly IContentVersionRepository _contentVersionRepository;

    public ContentIndexingStore(IContentIndexer contentIndexer,
        IOptions<QueryOptions> options, IGraphQLClientFactory graphQlClientFactory,
        IContentVersionRepository contentVersionRepository)
    {
        _contentIndexer = contentIndexer;
        // Options are read once here, so the endpoint and keys used by GetSyncStatus stay fixed
        // for this instance's lifetime.
        _options = options.Value;
        _graphQlClientFactory = graphQlClientFactory;
        _contentVersionRepository = contentVersionRepository;
    }

    public async Task<RestResult> SynchronizeContent([FromBody] ContentReference contentLink)
    {
        var response = await _contentIndexer.IndexAsync(contentLink);

        return Rest(response);
    }

    public RestResult GetSyncStatus([FromBody] ContentReference contentLink)
    {

        var content = _contentVersionRepository.Load(contentLink);

        // A reference that loads no version is reported as not synchronized rather than as an
        // error.
        if (content == null)
        {
            return Rest(false);
        }

        var contentGraphEndpoint = _options.GatewayAddress + "content/v2";

        var client = _graphQlClientFactory.CreateClient(contentGraphEndpoint, _options.AppKey, _options.Secret);

        // Filters on id, work id and the version's status name (the enum's ToString, for example
        // "Published") across all locales; limit 1 with orderBy Saved DESC keeps only the newest
        // item.
        var queryParams = new
        {
            limit = 1,
            locale = new string[] { "ALL" },
            id = contentLink.ID,
            workId = contentLink.WorkID,
            status = content.Status.ToString()
        };

        var result = client.Query(BuildGraphQlQuery(), queryParams);

        return Rest(IsContentSynchronized(result, content));
    }

    private string BuildGraphQlQuery()
    {
        return @"query GetContentProvider($limit: Int, $locale: [Locales!], $id: Int, $workId: Int, $status: String) {
              Content(
                locale: $locale
                limit: $limit
                where: { ContentLink: { Id: { eq: $id }, WorkId: { eq: $workId } }, Status: { eq: $status } }
                orderBy: { Saved: DESC }
              ) {
                items {
                  Saved
                }
              }
            }";
    }

    /// <summary>
    /// Walks data.Content.items[0].Saved; a missing key, a level that is not an object, an empty
    /// items array or a null Saved all give false. Text that is not valid JSON makes JObject.Parse
    /// throw, and nothing here catches it.
    /// </summary>
    private bool IsContentSynchronized(string contentGraphResult, ContentVersion content)
    {
        if (content == null)
        {
            return false;
        }

        if (string.IsNullOrEmpty(contentGraphResult))
        {
            return false;
        }

        var parsedResult = JObject.Parse(contentGraphResult);

        if (!parsedResult.ContainsKey("data") || parsedResult["data"] is not JObject)
        {
            return false;
        }

        var dataResults = (JObject)parsedResult["data"];

        if (!dataResults.ContainsKey("Content") || dataResults["Content"] is not JObject)
        {
            return false;
        }

        var contentResults = (JObject)dataResults["Content"];

        if (!contentResults.ContainsKey("items") ||
            contentResults["items"] is not JArray arr ||
            !arr.Any())
        {
            return false;
        }

        var savedDateObj = arr[0]["Saved"];
        if (savedDateObj == default || savedDateObj.Type == JTokenType.Null)
        {
            return false;
        }

        // Both sides are compared as UTC and must match to the tick, so a graph value that differs
        // by one millisecond counts as not synchronized.
        return savedDateObj.Value<DateTime>() == content.Saved.ToUniversalTime();
    }

}
