// The query client (001) against a local listener: content types, bulk NDJSON stream and a
// GraphQL query, each signed with HMAC, and the mapping of answers to results.
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;
using EPiServer.Turnstile.Contracts.Hmac;
using Xunit;

namespace Backend.Tests;

public class QueryClientTests
{
    private const string AppKey = "app";
    private static readonly string Secret = Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });

    internal static bool HmacIsValid(RecordedRequest request, string appKey, string secret)
    {
        // Splits "epi-hmac key:a:b:signature" into four colon-separated fields.
        var parts = request.Authorization.Substring("epi-hmac ".Length).Split(':');
        // The message covers the app key, path and query, method and raw body, so any change to
        // one of them changes the signature.
        var message = new DefaultHmacMessageBuilder().AddApplicationKey(appKey).AddTarget(request.PathAndQuery)
            .AddMethod(request.Method).AddBody(request.Body).ToMessage();
        var factory = new DefaultHmacDeclarationFactory(new Sha256HmacAlgorithm(Convert.FromBase64String(secret)));
        // Valid only if the scheme, key and recomputed signature all match; the second field is
        // parsed as a long and the third is passed to Sign unchanged.
        return request.Authorization.StartsWith("epi-hmac ") && parts[0] == appKey
            && factory.Sign(message, long.Parse(parts[1]), parts[2]) == parts[3];
    }

    [Fact]
    public async Task Client_sends_content_types_stream_and_query_signed_and_maps_the_answers()
    {
        // Routes by path: /contenttype answers 201, /_stream answers with a journal id, and any
        // other path, including the GraphQL one, gets a GraphQL-shaped body.
        using var service = new LocalService(r => r.PathAndQuery switch
        {
            "/contenttype" => (201, ""),
            "/_stream" => (200, "{\"JournalId\":\"j-1\"}"),
            _ => (200, "{\"data\":{\"Content\":{\"total\":1}}}")
        });
        // Given a secret, the client signs with HMAC; without one, as in the other tests, it sends
        // "epi-single" plus the key.
        var client = new Client(service.Address, AppKey, Secret);

        var typeResponse = await client.SendContentTypeAsync("{\"contentTypes\":[]}");
        var streamResponse = await client.StreamAsync(new StreamOperation[]
        {
            new StreamIndexOperation<string> { Id = "1_en", LanguageRouting = "en", Document = "{\"Name\":\"Start\"}" },
            new StreamDeleteOperation { Id = "2_en" }
        });
        var answer = new GraphQLClient(service.Address + "content/v2", AppKey, Secret).Query("{ Content { total } }", null);

        Assert.Equal(Result.Ok, typeResponse.Result);
        Assert.Equal(Result.Ok, streamResponse.Result);
        Assert.Equal("j-1", streamResponse.Value.JournalId);
        Assert.Equal(1, JsonDocument.Parse(answer).RootElement.GetProperty("data").GetProperty("Content").GetProperty("total").GetInt32());

        // Each call finishes before the next starts, so [0] is the content type, [1] the stream
        // and [2] the query.
        var requests = service.Requests.ToArray();
        Assert.All(requests, r => Assert.True(HmacIsValid(r, AppKey, Secret)));
        Assert.StartsWith("application/json", requests[0].ContentType);
        Assert.Equal("application/x-ndjson", requests[1].ContentType);
        // An index operation yields an action line plus its document line, and a delete only an
        // action line: two operations give three lines once the trailing newline is trimmed.
        Assert.Equal(new[]
        {
            "{\"index\":{\"_id\":\"1_en\",\"language_routing\":\"en\"}}",
            "{\"Name\":\"Start\"}",
            "{\"delete\":{\"_id\":\"2_en\"}}"
        }, requests[1].Text.TrimEnd('\n').Split('\n'));
        Assert.Equal("{ Content { total } }", JsonDocument.Parse(requests[2].Text).RootElement.GetProperty("query").GetString());
    }

    [Fact]
    public async Task Failing_statuses_map_to_Error_with_the_body_and_logging_swallows_them()
    {
        // The 404 body echoes the path, so the error message shows which target the client called.
        using var service = new LocalService(r => (404, "missing " + r.PathAndQuery));
        var client = new Client(service.Address, AppKey);

        var journal = await client.GetJournalDataAsync("j-9");
        // The 1.5-second TimeSpan must appear as "cache=1.5s" in the query string, as asserted
        // below.
        var extract = await client.ExtractAsync(new System.IO.MemoryStream(new byte[] { 1 }), TimeSpan.FromSeconds(1.5));
        // Must not throw on a 404; reaching the asserts shows the failure was swallowed.
        await client.SendLoggingAsync(new Logging { Content = "x" });

        Assert.Equal(Result.Error, journal.Result);
        Assert.Equal(404, journal.Error.Status);
        Assert.Equal("missing /journal/stream/j-9", journal.Error.Message);
        Assert.Equal(Result.Error, extract.Result);
        Assert.Equal("missing /extract?cache=1.5s", extract.Error.Message);
        Assert.Null(extract.Value);
        Assert.All(service.Requests, r => Assert.Equal("epi-single " + AppKey, r.Authorization));
    }

    [Fact]
    public async Task Invalid_arguments_are_refused_before_anything_is_sent()
    {
        using var service = new LocalService(_ => (200, ""));
        var client = new Client(service.Address, AppKey);

        // Each invalid argument must fail before a request goes out, which the final assert checks
        // against the recorded queue.
        await Assert.ThrowsAsync<ArgumentException>(() => client.SendContentTypeAsync(""));
        await Assert.ThrowsAsync<ArgumentException>(() => client.StreamAsync(new StreamDeleteOperation { Id = "" }));
        await Assert.ThrowsAsync<ArgumentNullException>(() => client.CloseIndexByLanguageAsync(null));
        Assert.Throws<ArgumentException>(() => new Client("not a url", AppKey));
        Assert.Empty(service.Requests);
    }
}
