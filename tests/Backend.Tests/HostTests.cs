// The module's jobs run from the host's start (host/Program.cs) against the graph-service
// stand-in, both on this machine.
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Backend.Tests;

public sealed class HostFixture : IAsyncLifetime
{
    public const string AppKey = "local-app";
    public const string Secret = "bG9xRLjov6RoreE9QLobxB6aAs23cEwpRQ9eM8dxzgW=";
    public const string SingleKey = "local-single-key";

    public WebApplication Graph { get; private set; }
    public WebApplication Host { get; private set; }
    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>The log entries the module sent to the graph's client log.</summary>
    public System.Collections.Concurrent.ConcurrentQueue<string> ClientLogs { get; } = new();
    /// <summary>The content types the module posted to the graph.</summary>
    public System.Collections.Concurrent.ConcurrentQueue<string> ContentTypes { get; } = new();
    /// <summary>
    /// Urls holds the address actually bound, port included, only once the app has started, so this
    /// is read after StartAsync. The trailing slash lets callers append relative paths.
    /// </summary>
    public string GraphAddress => Graph.Urls.First() + "/";
    public string HostAddress => Host.Urls.First() + "/";

    public async Task InitializeAsync()
    {
        Graph = global::GraphService.Build(new[] { "--GraphService:Urls=http://127.0.0.1:0", $"--GraphService:AppKey={AppKey}", $"--GraphService:Secret={Secret}", $"--GraphService:SingleKey={SingleKey}" });
        Graph.Use(async (context, next) =>
        {
            if (context.Request.Path == "/clientlog" || context.Request.Path == "/contenttype")
            {
                (context.Request.Path == "/clientlog" ? ClientLogs : ContentTypes).Enqueue(await new System.IO.StreamReader(context.Request.Body, leaveOpen: true).ReadToEndAsync());
                // The body is rewound so the endpoint can read it again. This works because the
                // authorization middleware called EnableBuffering; without the rewind, the
                // endpoint would read an empty body.
                context.Request.Body.Position = 0;
            }
            await next();
        });
        // The graph has to be started before the host is built, because the host's GatewayAddress
        // is taken from the graph's bound URL.
        await Graph.StartAsync();
        Host = HostProgram.Build(new[]
        {
            "--Urls=http://127.0.0.1:0", $"--Dalnonix:ContentGraph:GatewayAddress={GraphAddress}",
            $"--Dalnonix:ContentGraph:AppKey={AppKey}", $"--Dalnonix:ContentGraph:Secret={Secret}", $"--Dalnonix:ContentGraph:SingleKey={SingleKey}"
        });
        await Host.StartAsync();
    }

    /// <summary>The documents of a content type in the graph stand-in, by name, waiting for the event indexer's background work.</summary>
    public async Task<string[]> NamesAsync(string contentType, Func<string[], bool> until = null)
    {
        // Polls up to 51 times, 200 ms apart (about ten seconds). After the last attempt it
        // returns whatever names it has, even if until never held, so callers assert on the result
        // instead of waiting for a timeout. With until null it returns the first answer at once.
        for (var attempt = 0; ; attempt++)
        {
            var answer = new Dalnonix.Query.Base.GraphQLClient(GraphAddress + "content/v2", AppKey, Secret).Query($"{{ {contentType} {{ items {{ Name }} }} }}", null);
            var names = JsonDocument.Parse(answer).RootElement.GetProperty("data").GetProperty(contentType).GetProperty("items").EnumerateArray()
                .Select(i => i.GetProperty("Name").GetString()).ToArray();
            if (until == null || until(names) || attempt == 50) return names;
            await Task.Delay(200);
        }
    }

    public async Task DisposeAsync()
    {
        // The host is stopped before the graph it sends to.
        await Host.StopAsync();
        await Graph.StopAsync();
    }
}

/// <summary>
/// The tests run in no fixed order against the shared fixture. Tests that purge or reset the graph
/// run ContentIndexingJob again afterwards, so the others still find the site's pages.
/// </summary>
public class HostTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _fixture;

    public HostTests(HostFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task Start_registers_the_module_and_publishing_the_content_file_sends_it_to_the_graph()
    {
        // Only "News" is waited for; the other two names are expected to be indexed by the time it
        // appears.
        var names = await _fixture.NamesAsync("Content", n => n.Contains("News"));

        Assert.Contains("News", names);
        Assert.Contains("Nyheter", names);
        Assert.Contains("Local site", names);
    }

    [Fact]
    public async Task Moving_and_deleting_content_send_the_change_to_the_graph()
    {
        var services = _fixture.Host.Services;
        var repository = services.GetRequiredService<EPiServer.IContentRepository>();
        // The new ArticlePage is created under content 10, and the type is looked up by name to
        // get its ID.
        var page = repository.GetDefault<EPiServer.Core.PageData>(new EPiServer.Core.ContentReference(10), services.GetRequiredService<EPiServer.DataAbstraction.IContentTypeRepository>().Load("ArticlePage").ID);
        page.Name = "Campaign";
        var link = repository.Save(page, EPiServer.Core.SaveAction.Publish).ToReferenceWithoutVersion();
        // The test waits until the page is in the graph before moving it, so the later ParentLink
        // check sees the moved document rather than no document.
        await _fixture.NamesAsync("Content", n => n.Contains("Campaign"));

        // After the move, the loop polls up to 50 times, 100 ms apart, until ParentLink.Id reads
        // "11".
        repository.Move(link, new EPiServer.Core.ContentReference(11));
        var parent = "";
        for (var attempt = 0; attempt < 50 && parent != "11"; attempt++)
        {
            await Task.Delay(100);
            var answer = new Dalnonix.Query.Base.GraphQLClient(_fixture.GraphAddress + "content/v2", HostFixture.AppKey, HostFixture.Secret)
                .Query("{ ArticlePage(where: { Name: { eq: \"Campaign\" } }) { items { ParentLink { Id } } } }", null);
            // If the where filter finds no item, items[0] throws and ends the test instead of
            // retrying. ToString on the JsonElement gives its raw text, so an Id stored as the
            // number 11 or as the string "11" both compare equal to "11".
            parent = JsonDocument.Parse(answer).RootElement.GetProperty("data").GetProperty("ArticlePage").GetProperty("items")[0].GetProperty("ParentLink").GetProperty("Id").ToString();
        }
        // The page is deleted before the assertions, so it is removed even when the parent check
        // fails.
        repository.Delete(link, true, EPiServer.Security.AccessLevel.NoAccess);

        Assert.Equal("11", parent);
        // This waits until "Campaign" is gone, which shows the delete reached the graph.
        Assert.DoesNotContain("Campaign", await _fixture.NamesAsync("Content", n => !n.Contains("Campaign")));
    }

    [Fact]
    public async Task The_content_indexing_job_sends_the_pages_again_after_the_graph_data_is_purged()
    {
        // After the purge, the graph holds none of the site's documents until the job sends them
        // again.
        await new Dalnonix.Query.Base.Client(_fixture.GraphAddress, HostFixture.AppKey, HostFixture.Secret).PurgeContentTypeAndDataAsync();
        var response = await _fixture.Http.PostAsync(_fixture.HostAddress + "host/jobs/ContentIndexingJob", null);
        var message = await response.Content.ReadAsStringAsync();

        Assert.True(response.IsSuccessStatusCode && message.Contains("completed", StringComparison.OrdinalIgnoreCase), message);
        // The wait ends once at least four distinct names are present.
        var names = await _fixture.NamesAsync("Content", n => n.Distinct().Count() >= 4);
        Assert.All(new[] { "Local site", "News", "Nyheter", "Start" }, name => Assert.Contains(name, names));
        // The report links the job's journal status page.
        var status = await _fixture.Http.GetStringAsync(_fixture.HostAddress + System.Text.RegularExpressions.Regex.Match(message, "/(EPiServer/ContentGraph/journal/status\\?jobId=[0-9a-f-]+)").Groups[1].Value);
        Assert.Contains("Journal/Stream?journalId=", status);
    }

    [Fact]
    public async Task The_content_type_indexing_job_sends_the_content_types_to_the_graph()
    {
        // ContentTypes collects posts from every test, so only the posts that arrive after this
        // count are checked.
        var before = _fixture.ContentTypes.Count;
        // A GraphQL name with an underscore is a supported content type name.
        _fixture.Host.Services.GetRequiredService<EPiServer.DataAbstraction.IContentTypeRepository>()
            .Save(new EPiServer.DataAbstraction.BlockType { ModelType = typeof(EPiServer.Core.BlockData), Name = "Promo_Block" });
        var response = await _fixture.Http.PostAsync(_fixture.HostAddress + "host/jobs/ContentTypeIndexingJob", null);

        Assert.Equal("Content type indexing job run completely!", await response.Content.ReadAsStringAsync());
        // At least one post made by this job run must name both the existing ArticlePage and the
        // new Promo_Block.
        Assert.Contains(_fixture.ContentTypes.Skip(before), posted => posted.Contains("\"ArticlePage\"") && posted.Contains("\"Promo_Block\""));
    }

    [Fact]
    public async Task Property_values_arrive_in_the_graph_as_plain_values_and_content_areas_expanded()
    {
        // The query is sent only once the StartPage document has reached the graph.
        await _fixture.NamesAsync("StartPage", n => n.Length > 0);
        var answer = await (await _fixture.Http.PostAsync(_fixture.HostAddress + "EPiServer/ContentGraph/CGProxy/Query",
            new StringContent("{ StartPage(where: { Status: { eq: \"Published\" } }) { items { Heading MainBody MainContentArea } } }"))).Content.ReadAsStringAsync();
        var start = JsonDocument.Parse(answer).RootElement.GetProperty("data").GetProperty("StartPage").GetProperty("items")[0];

        Assert.Equal("Welcome", start.GetProperty("Heading").GetString());
        Assert.Equal("<p>Hello</p>", start.GetProperty("MainBody").GetString());
        // The first item of MainContentArea is expected to carry the referenced block's own
        // fields, such as Heading, rather than a bare reference.
        Assert.Equal("Read the news", start.GetProperty("MainContentArea")[0].GetProperty("Heading").GetString());
    }

    [Fact]
    public async Task Store_sync_journal_stream_and_proxy_query_go_through_the_module_controllers()
    {
        var http = _fixture.Http;
        await _fixture.NamesAsync("Content", n => n.Contains("News"));

        var proxied = await (await http.PostAsync(_fixture.HostAddress + "EPiServer/ContentGraph/CGProxy/Query", new StringContent("{ ArticlePage { items { Name } } }"))).Content.ReadAsStringAsync();
        var empty = await (await http.PostAsync(_fixture.HostAddress + "EPiServer/ContentGraph/CGProxy/Query", new StringContent(""))).Content.ReadAsStringAsync();
        // This synchronizes the content with ID 11 through the host, and the reply carries the
        // journal id under value.journalId.
        var synced = await http.PostAsync(_fixture.HostAddress + "stores/contentindexing/SynchronizeContent",
            new StringContent("{\"ID\":11}", System.Text.Encoding.UTF8, "application/json"));
        var syncedBody = await synced.Content.ReadAsStringAsync();
        Assert.True(synced.IsSuccessStatusCode, synced.StatusCode + " " + syncedBody);
        var journalId = JsonDocument.Parse(syncedBody).RootElement.GetProperty("value").GetProperty("journalId").GetString();
        var journal = await http.GetStringAsync(_fixture.HostAddress + "EPiServer/ContentGraph/Journal/Stream?journalId=" + journalId);

        Assert.Contains("\"Name\":\"News\"", proxied);
        Assert.Contains("The query is empty.", empty);
        Assert.Contains("\"action\":\"index\"", journal);
    }

    [Fact]
    public async Task The_delta_synchronization_job_sends_only_the_content_changed_since_the_full_job()
    {
        var http = _fixture.Http;
        // The full job runs first so that the delta job's starting point comes after it.
        await http.PostAsync(_fixture.HostAddress + "host/jobs/ContentIndexingJob", null);
        var repository = _fixture.Host.Services.GetRequiredService<EPiServer.IContentRepository>();
        // Block 12 is cast to IContent so its Name can be set on the writable clone.
        var teaser = (EPiServer.Core.IContent)repository.Get<EPiServer.Core.BlockData>(new EPiServer.Core.ContentReference(12)).CreateWritableClone();
        teaser.Name = "Read more";
        repository.Save(teaser, EPiServer.Core.SaveAction.Publish);
        await _fixture.NamesAsync("Content", n => n.Contains("Read more"));
        var graph = new Dalnonix.Query.Base.Client(_fixture.GraphAddress, HostFixture.AppKey, HostFixture.Secret);
        // The purge comes after the change is indexed, so whatever is in the graph afterwards was
        // sent by the delta job alone.
        await graph.PurgeContentTypeAndDataAsync();

        var message = await (await http.PostAsync(_fixture.HostAddress + "host/jobs/DeltaSynchronizationJob", null)).Content.ReadAsStringAsync();

        Assert.Contains("completed", message, StringComparison.OrdinalIgnoreCase);
        // Distinct removes the repeats that come from one id stored in several languages. The
        // single expected name shows that no unchanged content was sent.
        Assert.Equal(new[] { "Read more" }, (await _fixture.NamesAsync("Content", n => n.Contains("Read more"))).Distinct());

        // A change after two pages of content type saves is still found.
        var contentTypes = _fixture.Host.Services.GetRequiredService<EPiServer.DataAbstraction.IContentTypeRepository>();
        // The 200 saves of the TeaserBlock type come before the next content change, so the delta
        // job has to look past them to find that change.
        for (var i = 0; i < 200; i++)
        {
            contentTypes.Save(contentTypes.Load("TeaserBlock"));
        }
        teaser.Name = "Read on";
        repository.Save(teaser, EPiServer.Core.SaveAction.Publish);
        await _fixture.NamesAsync("Content", n => n.Contains("Read on"));
        await graph.PurgeContentTypeAndDataAsync();
        await http.PostAsync(_fixture.HostAddress + "host/jobs/DeltaSynchronizationJob", null);

        Assert.Equal(new[] { "Read on" }, (await _fixture.NamesAsync("Content", n => n.Contains("Read on"))).Distinct());
        // A full run restores the site's documents for the tests that follow.
        await http.PostAsync(_fixture.HostAddress + "host/jobs/ContentIndexingJob", null);
    }

    [Fact]
    public async Task The_admin_page_opens_and_reset_account_clears_the_graph_data()
    {
        var http = _fixture.Http;
        await _fixture.NamesAsync("Content", n => n.Contains("News"));

        var page = await http.GetStringAsync(_fixture.HostAddress + "EPiServer/ContentGraph/GraphQLAdmin");
        var reset = await http.SendAsync(new HttpRequestMessage(HttpMethod.Delete, _fixture.HostAddress + "EPiServer/ContentGraph/GraphQLAdmin/ResetAccount"));
        // With no until, the first answer is returned at once; it is expected to be empty right
        // after the reset.
        var names = await _fixture.NamesAsync("Content");
        // The site is indexed again before the assertions, so a failing assertion does not leave
        // the shared graph empty.
        await http.PostAsync(_fixture.HostAddress + "host/jobs/ContentIndexingJob", null);

        Assert.Contains("GraphQLAdmin/ResetAccount", page);
        Assert.True(reset.IsSuccessStatusCode, await reset.Content.ReadAsStringAsync());
        Assert.Empty(names);
    }

    [Fact]
    public async Task The_GraphiQL_page_opens_the_graph_query_explorer_with_the_single_key()
    {
        await _fixture.NamesAsync("Content", n => n.Contains("News"));
        var page = await _fixture.Http.GetStringAsync(_fixture.HostAddress + "EPiServer/ContentGraph/GraphiQL");
        // The first src attribute on the page is taken as the explorer's address.
        var explorer = System.Text.RegularExpressions.Regex.Match(page, "src=\"([^\"]+)\"").Groups[1].Value;
        var opened = await _fixture.Http.GetAsync(explorer);
        async Task<HttpResponseMessage> QueryAsync(string key)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, _fixture.GraphAddress + "content/v2") { Content = new StringContent("{\"query\":\"{ Content { total } }\"}") };
            request.Headers.TryAddWithoutValidation("Authorization", "epi-single " + key);
            return await _fixture.Http.SendAsync(request);
        }
        // Adding 5 skips over "auth=" itself, so what remains is the key carried in the address.
        var answer = await (await QueryAsync(explorer[(explorer.IndexOf("auth=") + 5)..])).Content.ReadAsStringAsync();

        Assert.Equal(_fixture.GraphAddress + "app/graphiql?auth=" + HostFixture.SingleKey, explorer);
        Assert.Equal(System.Net.HttpStatusCode.OK, opened.StatusCode);
        Assert.True(JsonDocument.Parse(answer).RootElement.GetProperty("data").GetProperty("Content").GetProperty("total").GetInt32() > 0, answer);
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await QueryAsync("wrong-key")).StatusCode);
    }

    [Fact]
    public async Task The_smooth_rebuild_syncs_into_a_new_deployment_that_queries_use_after_commit()
    {
        var http = _fixture.Http;
        var rebuild = _fixture.HostAddress + "EPiServer/ContentGraph/SmoothRebuild/";
        // A full run followed by a purge leaves the current version empty before the rebuild
        // starts.
        await http.PostAsync(_fixture.HostAddress + "host/jobs/ContentIndexingJob", null);
        await new Dalnonix.Query.Base.Client(_fixture.GraphAddress, HostFixture.AppKey, HostFixture.Secret).PurgeContentTypeAndDataAsync();

        var state = await (await http.PostAsync(rebuild + "Start", null)).Content.ReadAsStringAsync();
        // The state is polled up to 50 times, 200 ms apart, while the reply still says
        // SYNCINPROGRESS.
        for (var attempt = 0; attempt < 50 && state.Contains("SYNCINPROGRESS"); attempt++)
        {
            await Task.Delay(200);
            state = await http.GetStringAsync(rebuild + "State");
        }
        var beforeCommit = await _fixture.NamesAsync("Content");
        var committed = await (await http.PostAsync(rebuild + "Commit", null)).Content.ReadAsStringAsync();

        Assert.True(state.Contains("SYNCDELTA"), state);
        Assert.Empty(beforeCommit);
        // "COMMITED" is matched exactly as the host spells it.
        Assert.Contains("COMMITED", committed);
        Assert.Contains("News", await _fixture.NamesAsync("Content"));
    }

    [Fact]
    public void A_preview_url_carries_a_preview_token_for_the_content()
    {
        var services = _fixture.Host.Services;
        var news = new EPiServer.Core.ContentReference(11);

        // This asks for the preview-mode URL of content 11 in "en".
        var url = services.GetRequiredService<EPiServer.Web.Routing.IUrlResolver>().GetUrl(news, "en", new EPiServer.Web.Routing.UrlResolverArguments { ContextMode = EPiServer.Web.ContextMode.Preview });

        // The capture stops at the next "&", so only the token's own value is taken.
        var token = System.Text.RegularExpressions.Regex.Match(url, "preview_token=([^&]+)").Groups[1].Value;
        Assert.True(services.GetRequiredService<EPiServer.Security.IPreviewTokenService>().TryValidateToken(token, out var previewToken), url);
        Assert.Equal(news.ID, previewToken.ContentReference.ID);
    }

    [Fact]
    public async Task The_edit_interface_search_is_answered_from_the_graph()
    {
        // The searches run only after "Nyheter" is in the graph, because the providers are
        // expected to answer from it.
        await _fixture.NamesAsync("Content", n => n.Contains("Nyheter"));
        var providers = _fixture.Host.Services.GetServices<EPiServer.Shell.Search.ISearchProvider>().ToList();

        // The providers are picked by class name. Single throws if no provider, or more than one,
        // has that name.
        var pages = providers.Single(p => p.GetType().Name == "PageSearchProvider").Search(new EPiServer.Shell.Search.Query("Nyheter"));
        var blocks = providers.Single(p => p.GetType().Name == "BlockSearchProvider").Search(new EPiServer.Shell.Search.Query("Teaser"));

        Assert.Equal(new[] { "Nyheter" }, pages.Select(r => r.Title));
        Assert.Equal(new[] { "Teaser" }, blocks.Select(r => r.Title));
    }

    [Fact]
    public async Task The_menu_links_the_module_pages_and_the_synchronization_job()
    {
        var items = _fixture.Host.Services.GetServices<EPiServer.Shell.Navigation.IMenuProvider>().SelectMany(p => p.GetMenuItems()).ToList();
        // Single fails the test unless exactly one registered job's type name ends in
        // ".ContentIndexingJob".
        var job = _fixture.Host.Services.GetRequiredService<EPiServer.DataAbstraction.IScheduledJobRepository>().List().Single(j => j.TypeName.EndsWith(".ContentIndexingJob"));

        Assert.Contains(items, i => i.Url?.EndsWith("/ScheduledJobs/detailScheduledJob/" + job.ID) == true);
        var pages = items.Where(i => i.Path.EndsWith("/GraphiQL") || i.Path.EndsWith("/GraphQLAdmin")).ToList();
        Assert.Equal(2, pages.Count);
        foreach (var page in pages)
        {
            // The leading "/" is trimmed because HostAddress already ends with one.
            Assert.True((await _fixture.Http.GetAsync(_fixture.HostAddress + page.Url.TrimStart('/'))).IsSuccessStatusCode, page.Url);
        }
    }

    [Fact]
    public async Task Saving_a_media_file_caches_its_extracted_text_and_the_file_search_finds_it()
    {
        var services = _fixture.Host.Services;
        var blobs = services.GetRequiredService<EPiServer.Framework.Blobs.IBlobFactory>();
        // A new media type is registered so that a file of this type can be created and saved.
        var type = new EPiServer.DataAbstraction.ContentType { Name = "TextFile", Base = EPiServer.DataAbstraction.ContentTypeBase.Media, ModelType = typeof(EPiServer.Core.MediaData) };
        services.GetRequiredService<EPiServer.DataAbstraction.IContentTypeRepository>().Save(type);
        var repository = services.GetRequiredService<EPiServer.IContentRepository>();
        var file = repository.GetDefault<EPiServer.Core.MediaData>(EPiServer.Core.ContentReference.GlobalBlockFolder, type.ID);
        file.Name = "figures.txt";
        file.BinaryData = blobs.CreateBlob(file.BinaryDataContainer, ".txt");
        using (var stream = file.BinaryData.OpenWrite())
        {
            stream.Write("Quarterly figures"u8);
        }

        repository.Save(file, EPiServer.Core.SaveAction.Publish);

        // The cache is read right after Save, with no wait, so it is expected to be written during
        // the save. Its blob sits in the file's container, named after the last segment of the
        // file's blob id.
        var cache = blobs.GetBlob(new Uri($"{file.BinaryDataContainer}/ExtractedMediaInformation_{file.BinaryData.ID.Segments.Last()}.json"));
        using var reader = new System.IO.StreamReader(cache.OpenRead());
        Assert.Contains("Quarterly figures", reader.ReadToEnd());
        // The search below runs only after the file's document has reached the graph.
        await _fixture.NamesAsync("Content", n => n.Contains("figures.txt"));
        var files = services.GetServices<EPiServer.Shell.Search.ISearchProvider>().Single(p => p.GetType().Name == "MediaSearchProvider").Search(new EPiServer.Shell.Search.Query("figures"));
        Assert.Equal(new[] { "figures.txt" }, files.Select(r => r.Title));
    }

    [Fact]
    public async Task With_content_stats_on_the_content_indexing_job_reports_the_content_it_sent()
    {
        // IOptions gives one shared options object, so setting its properties changes the running
        // host. The finally block below sets them back.
        var options = _fixture.Host.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<Dalnonix.ContentGraph.Cms.Configuration.QueryOptions>>().Value;
        // The files already present are noted so that the report written by this run can be told
        // apart from older ones.
        var before = System.IO.Directory.GetFiles(".", "syncstats-*.csv");
        // Target's referrers three levels out: Referrer and Referrer too point at it, Referrer too also points at
        // Referrer (so it is met there first, one level deeper), and two levels chain off Referrer too.
        var repository = _fixture.Host.Services.GetRequiredService<EPiServer.IContentRepository>();
        var types = _fixture.Host.Services.GetRequiredService<EPiServer.DataAbstraction.IContentTypeRepository>();
        var names = new[] { "Target", "Referrer", "Referrer too", "Level two", "Level three" };
        var added = new System.Collections.Generic.List<EPiServer.Core.ContentReference>();
        foreach (var name in names)
        {
            // Only "Referrer too" is a page, under content 10. Every other name becomes a
            // TeaserBlock in the global block folder.
            var content = name == "Referrer too"
                ? repository.GetDefault<EPiServer.Core.PageData>(new EPiServer.Core.ContentReference(10), types.Load("StartPage").ID)
                : (EPiServer.Core.IContent)repository.GetDefault<EPiServer.Core.BlockData>(EPiServer.Core.ContentReference.GlobalBlockFolder, types.Load("TeaserBlock").ID);
            content.Name = name;
            if (name == "Referrer too")
            {
                var area = new EPiServer.Core.ContentArea();
                // added[1] is Referrer and added[0] is Target, because the entries are added in
                // the order of names.
                area.Items.Add(new EPiServer.Core.ContentAreaItem { ContentLink = added[1] });
                area.Items.Add(new EPiServer.Core.ContentAreaItem { ContentLink = added[0] });
                ((EPiServer.Core.IContentData)content).Property["MainContentArea"].Value = area;
            }
            else
            {
                ((EPiServer.Core.IContentData)content).Property["Link"].Value = added.LastOrDefault();
            }
            // The reference without a version is stored, so later links and deletes point at the
            // content itself rather than one of its versions.
            added.Add(repository.Save(content, EPiServer.Core.SaveAction.Publish).ToReferenceWithoutVersion());
        }
        options.EnableContentStats = true;
        try
        {
            await _fixture.Http.PostAsync(_fixture.HostAddress + "host/jobs/ContentIndexingJob", null);
        }
        finally
        {
            options.EnableContentStats = false;
            added.ForEach(link => repository.Delete(link, true, EPiServer.Security.AccessLevel.NoAccess));
            // The test waits until none of the five names is left in the graph, so later tests do
            // not see them.
            await _fixture.NamesAsync("Content", n => !n.Intersect(names).Any());
        }

        // Of the report files added during this test, the one written last is read.
        var report = System.IO.File.ReadAllLines(System.IO.Directory.GetFiles(".", "syncstats-*.csv").Except(before).OrderBy(System.IO.File.GetLastWriteTimeUtc).Last());
        Assert.Contains(report, line => line.Contains(";News;ArticlePage;en;Published;"));
        Assert.Contains(report, line => line.Contains(";Target;TeaserBlock;en;Published;4;"));
    }

    [Fact]
    public async Task Client_logs_reach_the_graph_only_while_sending_them_is_allowed()
    {
        var sender = _fixture.Host.Services.GetRequiredService<Dalnonix.ContentGraph.Cms.Core.Internal.ILoggingSender>();
        var options = _fixture.Host.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<Dalnonix.ContentGraph.Cms.Configuration.QueryOptions>>().Value;

        // Each send takes the flag's value at the moment of sending: the first send is made while
        // sending is off, the second after it is turned back on.
        options.AllowSendingLog = false;
        sender.Send(Dalnonix.Query.Base.LoggingType.Job, "Held back");
        options.AllowSendingLog = true;
        sender.Send(Dalnonix.Query.Base.LoggingType.Job, "Sent on");
        // The loop polls up to 50 times, 100 ms apart, until the second entry arrives. Only after
        // that wait does the absence of the first entry carry weight.
        for (var attempt = 0; attempt < 50 && !_fixture.ClientLogs.Any(log => log.Contains("Sent on")); attempt++)
        {
            await Task.Delay(100);
        }

        Assert.Contains(_fixture.ClientLogs, log => log.Contains("\"title\":\"Sent on\""));
        Assert.DoesNotContain(_fixture.ClientLogs, log => log.Contains("Held back"));
    }
}
