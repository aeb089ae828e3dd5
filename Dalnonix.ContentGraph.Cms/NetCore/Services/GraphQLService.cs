/*
 * Builds GraphQL mutations for the hosted index and sends them through IClient.
 * DeployNewAccountVersion adds a slot=new query parameter and returns the raw response unchecked.
 * The accept and revert calls name every language in use and set the cg-use-new header to true or
 * false. These two and AbandonNewDeployment pass their response through GetResponse, which returns
 * it only when the mutation's data field reads Done and otherwise throws.
 */
using Newtonsoft.Json;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Connection;
using Dalnonix.ContentGraph.Cms.Core.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace Dalnonix.ContentGraph.Cms.NetCore.Services;

internal class GraphQLService
{
    private readonly ILanguagesResolver _languagesResolver;
    private readonly IClient _client;
    public GraphQLService(ILanguagesResolver languagesResolver, IClient client)
    {
        _languagesResolver = languagesResolver;
        _client = client;
    }

    internal string SendQuery(string query, object variables, Dictionary<string, string> customHeaders, Dictionary<string, string> queryStringParams)
    {
        return _client.Query(query, variables, customHeaders, queryStringParams, default);
    }

    internal string DeployNewAccountVersion()
    {
        var query = @"
                        mutation {
                            deployNewAccountVersion(languages: [" + GetMutationLanguageParams() + @"])
                        }
                    ";

        var queryStringParams = new Dictionary<string, string> { { "slot", "new" } };

        return SendQuery(query, new { }, new Dictionary<string, string>(), queryStringParams);
    }

    internal string AcceptNewDeployment()
    {
        var query = @"
                        mutation {
                            useNewAccountVersion(languages: [" + GetMutationLanguageParams() + @"])
                        }
                    ";
        // RevertNewDeployment sends the same header as false; neither call adds query-string
        // parameters.
        var customHeaders = new Dictionary<string, string> { { "cg-use-new", "true" } };

        return GetResponse(SendQuery(query, new { }, customHeaders, new Dictionary<string, string>()), "useNewAccountVersion");
    }

    internal string RevertNewDeployment()
    {
        var query = @"
                        mutation {
                            useOldAccountVersion(languages: [" + GetMutationLanguageParams() + @"])
                        }
                    ";

        var customHeaders = new Dictionary<string, string> { { "cg-use-new", "false" } };

        return GetResponse(SendQuery(query, new { }, customHeaders, new Dictionary<string, string>()), "useOldAccountVersion");
    }

    internal string AbandonNewDeployment()
    {
        var query = @"
                        mutation {
                            abandonSlot
                        }
                    ";

        return GetResponse(SendQuery(query, new { }, new Dictionary<string, string>(), new Dictionary<string, string>()), "abandonSlot");
    }

    private string GetMutationLanguageParams()
    {
        // Quotes and comma-joins the languages: en and sv give "en","sv", making languages:
        // ["en","sv"]; no languages give [].
        var languages = _languagesResolver.GetUsedLanguages();
        return string.Join(",", languages.Select(lang => '"' + lang + '"').ToList());
    }

    private static string GetResponse(string response, string mutation)
    {
        // Invalid JSON throws here, before the try, so it escapes as a JSON exception rather than
        // the service exception below.
        using var result = JsonDocument.Parse(response);
        try
        {
            // A missing field, a non-string or null value, or any text other than Done (compared
            // case-sensitively) all reach the throw below with HTTP 500 and the full response.
            var mutationResult = result.RootElement.GetProperty("data").GetProperty(mutation);
            if (mutationResult.GetString().Equals("Done", StringComparison.Ordinal))
                return response;
        }
        catch
        {
        }
        throw new ServiceHttpException(HttpStatusCode.InternalServerError, mutation + " mutation on account failed. Response: " + response);
    }
}
