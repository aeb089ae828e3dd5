/*
 * The host: does the CMS's part for the module and no more. It registers the CMS stand-in and the
 * module (AddContentGraph, settings from appsettings.json pointing at the graph-service stand-in),
 * runs the initialization modules, maps the module's controllers and views under
 * /EPiServer/ContentGraph/ (where its links point), loads content.json into the content repository
 * at start (save and publish, so the module's content events fire), and runs a scheduled job by
 * name at POST /host/jobs/{name}. As the site, it adds a preview token to preview URLs. It has no
 * sign-in of its own: the module's admin and proxy policies are granted to every caller.
 */
using System.Text.Json;
using Dalnonix.ContentGraph.Cms.Configuration;
using EPiServer.DependencyInjection;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using EPiServer.Web;

public static class HostProgram
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        // The module's own registrations come first, so IClient is its ClientInternal and not the
        // older FindClient that the CMS's [ServiceConfiguration] scan finds.
        builder.Services.AddContentGraph();
        builder.Services.AddCmsHost(typeof(QueryOptions).Assembly);
        builder.Services.AddControllersWithViews().AddApplicationPart(typeof(QueryOptions).Assembly);
        builder.Services.AddAuthorization(options =>
        {
            options.AddPolicy("episerver:cmsadmin", policy => policy.RequireAssertion(_ => true));
            options.AddPolicy("CGProxyAuthPolicy", policy => policy.RequireAssertion(_ => true));
        });
        builder.Services.AddHostedService<ContentFileLoader>();
        // The site's part of preview: URLs generated in preview mode carry a preview token for the content.
        builder.Services.AddOptions<QueryOptions>().Configure<IServiceProvider>((options, services) => options.Events.OnGeneratingPreviewUrl = context =>
        {
            if (services.GetRequiredService<EPiServer.Security.IPreviewTokenService>().TryCreateToken(context.ContentReference, TimeSpan.FromMinutes(20), out var token))
            {
                var url = context.Url.ToString();
                context.UpdateUrl(new Uri(url + (url.Contains('?') ? "&" : "?") + "preview_token=" + token, UriKind.RelativeOrAbsolute));
            }
            return Task.CompletedTask;
        });

        var app = builder.Build();
        app.UseAuthorization();
        app.MapControllers();
        app.MapControllerRoute("module", "EPiServer/ContentGraph/{controller}/{action=Index}/{id?}");
        app.MapPost("/host/jobs/{name}", async (string name, IScheduledJobRepository jobs, IScheduledJobExecutor executor) =>
            jobs.List().FirstOrDefault(j => j.Name == name || j.TypeName.EndsWith("." + name)) is { } job
                ? Results.Text(await executor.StartAsync(job))
                : Results.NotFound(name));
        return app;
    }
}

/// <summary>Loads content.json at start: languages, content types, content (saved and published) and the site.</summary>
internal sealed class ContentFileLoader(IContentRepository contentRepository, IContentTypeRepository contentTypes, ILanguageBranchRepository languages, ISiteDefinitionRepository sites) : IHostedService
{
    private static readonly Dictionary<string, (Type Type, PropertyDataType DataType)> PropertyTypes = new()
    {
        ["String"] = (typeof(PropertyString), PropertyDataType.String),
        ["XhtmlString"] = (typeof(PropertyXhtmlString), PropertyDataType.LongString),
        ["ContentArea"] = (typeof(PropertyContentArea), PropertyDataType.LongString),
        ["ContentReference"] = (typeof(PropertyContentReference), PropertyDataType.ContentReference)
    };

    public Task StartAsync(CancellationToken cancellationToken)
    {
        using var file = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content.json")));
        var root = file.RootElement;
        foreach (var language in root.GetProperty("languages").EnumerateArray())
        {
            languages.Save(new LanguageBranch(System.Globalization.CultureInfo.GetCultureInfo(language.GetString())));
        }

        foreach (var type in root.GetProperty("contentTypes").EnumerateArray())
        {
            var isPage = type.GetProperty("base").GetString() == "Page";
            ContentType contentType = isPage ? new PageType { ModelType = typeof(PageData) } : new BlockType { ModelType = typeof(BlockData) };
            contentType.Name = type.GetProperty("name").GetString();
            foreach (var property in type.GetProperty("properties").EnumerateObject())
            {
                var (definitionType, dataType) = PropertyTypes[property.Value.GetString()];
                contentType.PropertyDefinitions.Add(new PropertyDefinition { Name = property.Name, Type = new PropertyDefinitionType { Name = property.Value.GetString(), DefinitionType = definitionType, DataType = dataType } });
            }
            contentTypes.Save(contentType);
        }

        var links = new Dictionary<string, ContentReference> { ["blocks"] = ContentReference.GlobalBlockFolder };
        // Items whose properties point at content not saved yet are saved again once it is.
        var pending = root.GetProperty("content").EnumerateArray().Where(item => !Save(item, links)).ToList();
        foreach (var item in pending)
        {
            Save(item, links);
        }

        var site = root.GetProperty("site");
        sites.Save(new SiteDefinition
        {
            Name = site.GetProperty("name").GetString(),
            SiteUrl = new Uri(site.GetProperty("url").GetString()),
            StartPage = links[site.GetProperty("startPage").GetString()],
            Languages = languages.ListEnabled().Select(l => l.Culture).ToList(),
            Hosts = [new HostDefinition { Name = new Uri(site.GetProperty("url").GetString()).Authority, Type = HostDefinitionType.Primary }]
        });
        return Task.CompletedTask;
    }

    /// <summary>Saves and publishes one item; false when a property points at content not saved yet.</summary>
    private bool Save(JsonElement item, Dictionary<string, ContentReference> links)
    {
        var key = item.GetProperty("key").GetString();
        var type = contentTypes.Load(item.GetProperty("type").GetString());
        var parent = item.GetProperty("parent").GetString() is { } parentKey ? links[parentKey] : ContentReference.RootPage;
        var content = (ContentData)contentRepository.GetDefault<IContent>(parent, type.ID);
        content.Language = System.Globalization.CultureInfo.GetCultureInfo(item.GetProperty("language").GetString());
        content.Name = item.GetProperty("name").GetString();
        if (links.TryGetValue(key, out var existing) && contentRepository.TryGet(existing, out IContent saved))
        {
            content.ContentLink = existing;
            content.ContentGuid = saved.ContentGuid;
            content.MasterLanguage = ((ILocalizable)saved).MasterLanguage;
        }

        var resolved = true;
        foreach (var property in item.GetProperty("properties").EnumerateObject())
        {
            var references = property.Value.ValueKind == JsonValueKind.Array ? property.Value.EnumerateArray().Select(k => k.GetString()).ToList() : null;
            resolved &= references?.All(links.ContainsKey) ?? (content.Property[property.Name] is not PropertyContentReference || links.ContainsKey(property.Value.GetString()));
            content.Property[property.Name].Value = references != null
                ? Area(references, links)
                : content.Property[property.Name] is PropertyContentReference
                    ? links.GetValueOrDefault(property.Value.GetString())
                    : content.Property[property.Name] is PropertyXhtmlString ? new XhtmlString(property.Value.GetString()) : property.Value.GetString();
        }

        var link = contentRepository.Save(content, SaveAction.Publish);
        links.TryAdd(key, link.ToReferenceWithoutVersion());
        return resolved;
    }

    private static ContentArea Area(IEnumerable<string> keys, Dictionary<string, ContentReference> links)
    {
        var area = new ContentArea();
        foreach (var key in keys.Where(links.ContainsKey))
        {
            area.Items.Add(new ContentAreaItem { ContentLink = links[key] });
        }
        return area;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
