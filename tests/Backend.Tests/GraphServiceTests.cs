// The query client (001) against the graph-service stand-in on this machine: a document sent in
// a bulk stream is then found by a GraphQL query, and a wrong key is refused.
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;
using Xunit;

namespace Backend.Tests;

public class GraphServiceTests
{
    private const string AppKey = "test-app";
    private static readonly string Secret = Convert.ToBase64String(new byte[] { 9, 8, 7, 6, 5, 4, 3, 2 });

    [Fact]
    public async Task A_document_sent_by_the_client_is_found_by_a_query_and_a_wrong_key_is_refused()
    {
        await using var app = global::GraphService.Build(new[]
        {
            "--GraphService:Urls=http://127.0.0.1:0", $"--GraphService:AppKey={AppKey}", $"--GraphService:Secret={Secret}"
        });
        await app.StartAsync();
        var address = app.Urls.First() + "/";
        var client = new Client(address, AppKey, Secret);

        var sent = await client.StreamAsync(new StreamIndexOperation<string>
        {
            Id = "5_en", LanguageRouting = "en", Document = "{\"Name\":\"News\",\"ContentType\":[\"Page\",\"ArticlePage\"]}"
        });
        var journal = await client.GetJournalDataAsync(sent.Value.JournalId);
        var answer = new GraphQLClient(address + "content/v2", AppKey, Secret).Query("{ ArticlePage { items { Name } total } Block { total } }", null);
        var refused = await new Client(address, "other-key").SendContentTypeAsync("{}");

        Assert.True(sent.Result == Result.Ok, sent.Error?.Status + " " + sent.Error?.Message);
        Assert.Equal(Result.Ok, journal.Result);
        var data = JsonDocument.Parse(answer).RootElement.GetProperty("data");
        Assert.Equal("News", data.GetProperty("ArticlePage").GetProperty("items")[0].GetProperty("Name").GetString());
        Assert.Equal(1, data.GetProperty("ArticlePage").GetProperty("total").GetInt32());
        Assert.Equal(0, data.GetProperty("Block").GetProperty("total").GetInt32());
        Assert.True(refused.Result == Result.Error, refused.Result + " " + refused.Error?.Status);
    }
}
