/*
 * Stand-in for the remote graph service (no package serves it). A minimal ASP.NET Core program on
 * localhost (GraphService:Urls) that checks the client's "epi-single" key or "epi-hmac" signature
 * (401 otherwise; queries also take the "epi-single" SingleKey) and does the work in memory:
 * stores content types, applies bulk NDJSON index/delete lines to documents keyed by id and
 * language, records journals and indexing job results, clears on account reset, extracts text
 * from media, answers GraphQL queries whose root field names a content type (or "Content" for
 * all) from the stored documents, and keeps a new account version beside the current one
 * (deploy, use new, use old, abandon mutations). It serves a plain query explorer page at
 * app/graphiql, which posts queries with the key in its address.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using EPiServer.Turnstile.Contracts.Hmac;
using GraphQLParser.AST;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

public static class GraphService
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var settings = builder.Configuration.GetSection("GraphService");
        builder.WebHost.UseUrls(settings["Urls"]);
        var app = builder.Build();
        var store = new Store();

        app.Use(async (context, next) =>
        {
            context.Request.EnableBuffering();
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            context.Request.Body.Position = 0;
            if (!Authorized(context.Request, body.ToArray(), settings["AppKey"], settings["Secret"], settings["SingleKey"]))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        app.MapPost("/contenttype", async (HttpRequest request) =>
        {
            store.Writing.ContentTypes.Enqueue(await new StreamReader(request.Body).ReadToEndAsync());
            return Results.Ok();
        });
        app.MapPost("/_stream", async (HttpRequest request) =>
        {
            var lines = (await new StreamReader(request.Body).ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var journalId = Guid.NewGuid().ToString("N");
            var applied = new JsonArray();
            for (var i = 0; i < lines.Length; i++)
            {
                var action = JsonNode.Parse(lines[i]).AsObject().First();
                var key = $"{action.Value["_id"]}|{action.Value["language_routing"]}";
                if (action.Key == "index")
                {
                    store.Writing.Documents[key] = JsonNode.Parse(lines[++i]);
                }
                else
                {
                    store.Writing.Documents.TryRemove(key, out _);
                }
                applied.Add(new JsonObject { ["action"] = action.Key, ["id"] = action.Value["_id"]?.ToString() });
            }
            store.Journals[journalId] = new JsonObject { ["journalId"] = journalId, ["status"] = "Completed", ["items"] = applied };
            return Results.Text(new JsonObject { ["JournalId"] = journalId }.ToJsonString(), "application/json");
        });
        app.MapGet("/journal/stream/{id}", (string id) =>
            store.Journals.TryGetValue(id, out var journal) ? Results.Text(journal.ToJsonString(), "application/json") : Results.NotFound());
        app.MapPost("/journal/indexing", async (HttpRequest request) =>
        {
            var result = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            store.Jobs[result["Id"].ToString()] = result;
            return Results.Ok(result["Id"].ToString());
        });
        app.MapGet("/journal/indexing/{id}", (string id) =>
            store.Jobs.TryGetValue(id, out var job) ? Results.Text(job.ToJsonString(), "application/json") : Results.NotFound());
        app.MapDelete("/account", (string language_routing) =>
        {
            foreach (var key in store.Writing.Documents.Keys.Where(k => language_routing == null || k.EndsWith("|" + language_routing)))
            {
                store.Writing.Documents.TryRemove(key, out _);
            }
            if (language_routing == null)
            {
                store.Writing.ContentTypes.Clear();
                store.Journals.Clear();
                store.Jobs.Clear();
            }
            return Results.Ok();
        });
        app.MapPut("/account", () => Results.Ok());
        app.MapGet("/journal/indexing/{id}/status", (string id) =>
        {
            if (!store.Jobs.TryGetValue(id, out var job)) return Results.NotFound();
            var journals = (job["Details"] as JsonArray)?.Select(d => d?["JournalId"]?.ToString()).ToList() ?? [];
            var failed = journals.Where(j => j == null || !store.Journals.ContainsKey(j)).ToList();
            return Results.Text(new JsonObject
            {
                ["Status"] = failed.Count == 0 ? "Succeeded" : "Failed",
                ["TotalJournalIds"] = journals.Count,
                ["SucceededJournalIds"] = journals.Count - failed.Count,
                ["FailedJournalIds"] = failed.Count,
                ["QueuedJournalIds"] = 0,
                ["FailingJournals"] = new JsonArray(failed.Select(j => (JsonNode)j).ToArray())
            }.ToJsonString(), "application/json");
        });
        app.MapPost("/_doc/{id}", async (string id, string language_routing, HttpRequest request) =>
        {
            store.Writing.Documents[$"{id}|{language_routing}"] = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            return Results.Ok();
        });
        app.MapPost("/_mget", async (HttpRequest request) =>
        {
            var ids = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())["ids"]?.AsArray().Select(i => i.ToString()).ToHashSet() ?? [];
            var hashes = new JsonObject();
            foreach (var (key, document) in store.Writing.Documents.Where(d => ids.Contains(d.Key.Split('|')[0])))
            {
                hashes[key.Split('|')[0]] = document["hashVersion"]?.ToString();
            }
            return Results.Text(new JsonObject { ["hashes"] = hashes }.ToJsonString(), "application/json");
        });
        app.MapGet("/api/content/v3/sources", () => store.Current.Documents.IsEmpty && store.Current.ContentTypes.IsEmpty ? Results.NotFound() : Results.Ok());
        app.MapDelete("/api/content/v3/sources", () =>
        {
            store.Writing.Documents.Clear();
            store.Writing.ContentTypes.Clear();
            return Results.Ok();
        });
        app.MapDelete("/api/content/v2/data", () =>
        {
            store.Writing.Documents.Clear();
            return Results.Ok();
        });
        app.MapPost("/api/content/v3/types", async (HttpRequest request) =>
        {
            store.Writing.ContentTypes.Enqueue(await new StreamReader(request.Body).ReadToEndAsync());
            return Results.Ok();
        });
        app.MapPost("/extract", async (HttpRequest request) =>
        {
            // The file itself (octet-stream), or base64 in a JSON "Data" field; its text is what is extracted.
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var data = request.ContentType == "application/octet-stream"
                ? body.ToArray()
                : JsonNode.Parse(body.ToArray())["Data"]?.GetValue<string>() is { } encoded ? Convert.FromBase64String(encoded) : null;
            return data == null ? Results.BadRequest("no data") : Results.Text(new JsonObject { ["Content"] = Encoding.UTF8.GetString(data) }.ToJsonString(), "application/json");
        });
        app.MapPost("/clientlog", async (HttpRequest request) =>
        {
            store.Logs.Enqueue(await new StreamReader(request.Body).ReadToEndAsync());
            return Results.Ok();
        });
        app.MapGet("/app/graphiql", () => Results.Content("""
            <!DOCTYPE html>
            <html>
            <head><title>GraphiQL</title></head>
            <body>
                <textarea id="query" rows="12" cols="80">{ Content { total items { Name } } }</textarea><br>
                <button onclick="run()">Run</button>
                <pre id="answer"></pre>
                <script>
                    async function run() {
                        const response = await fetch('../content/v2', { method: 'POST', headers: { 'Content-Type': 'application/json',
                            'Authorization': 'epi-single ' + new URLSearchParams(location.search).get('auth') },
                            body: JSON.stringify({ query: document.getElementById('query').value }) });
                        document.getElementById('answer').textContent = await response.text();
                    }
                </script>
            </body>
            </html>
            """, "text/html"));
        app.MapPost("/content/v2", async (HttpRequest request) =>
        {
            var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var query = body["query"]?.GetValue<string>();
            GraphQLDocument document;
            try { document = GraphQLParser.Parser.Parse(string.IsNullOrWhiteSpace(query) ? throw new FormatException("The query is empty.") : query); }
            catch (Exception ex) { return Results.BadRequest(new { errors = new[] { new { message = ex.Message } } }); }
            var data = new JsonObject();
            foreach (var operation in document.Definitions.OfType<GraphQLOperationDefinition>())
            {
                foreach (var field in operation.SelectionSet.Selections.OfType<GraphQLField>())
                {
                    data[field.Name.StringValue] = operation.Operation == OperationType.Mutation ? store.Mutate(field.Name.StringValue) : store.Answer(field, body["variables"] as JsonObject);
                }
            }
            return Results.Text(new JsonObject { ["data"] = data }.ToJsonString(), "application/json");
        });
        return app;
    }

    private static bool Authorized(HttpRequest request, byte[] body, string appKey, string secret, string singleKey)
    {
        var header = request.Headers.Authorization.ToString();
        if (request.Method == "GET" && request.Path == "/app/graphiql"
            || header == $"epi-single {appKey}" || request.Path == "/content/v2" && !string.IsNullOrEmpty(singleKey) && header == $"epi-single {singleKey}")
        {
            return true;
        }
        var parts = header.StartsWith("epi-hmac ") ? header["epi-hmac ".Length..].Split(':') : Array.Empty<string>();
        if (parts.Length != 4 || parts[0] != appKey || !long.TryParse(parts[1], out var timestamp))
        {
            return false;
        }
        var message = new DefaultHmacMessageBuilder().AddApplicationKey(appKey)
            .AddTarget(request.Path + request.QueryString).AddMethod(request.Method).AddBody(body).ToMessage();
        return new DefaultHmacDeclarationFactory(new Sha256HmacAlgorithm(Convert.FromBase64String(secret)))
            .Sign(message, timestamp, parts[2]) == parts[3];
    }

    /// <summary>One deployment of the account: its content types and documents.</summary>
    private sealed class Slot
    {
        public ConcurrentQueue<string> ContentTypes { get; } = new();
        public ConcurrentDictionary<string, JsonNode> Documents { get; } = new();
    }

    private sealed class Store
    {
        /// <summary>Queries read the current deployment; while a new one is deployed, writes go to it until it is used or abandoned.</summary>
        public Slot Current { get; private set; } = new();
        public Slot New { get; private set; }
        public Slot Old { get; private set; }
        public Slot Writing => New ?? Current;
        public ConcurrentDictionary<string, JsonObject> Journals { get; } = new();
        public ConcurrentDictionary<string, JsonNode> Jobs { get; } = new();
        public ConcurrentQueue<string> Logs { get; } = new();

        /// <summary>The account version mutations; each answers "Done", or null when there is no version to switch to.</summary>
        public JsonNode Mutate(string name)
        {
            lock (this)
            {
                switch (name)
                {
                    case "deployNewAccountVersion": New = new Slot(); break;
                    case "useNewAccountVersion" when New != null: (Old, Current, New) = (Current, New, null); break;
                    case "useOldAccountVersion" when Old != null: (Current, Old) = (Old, null); break;
                    case "abandonSlot": New = null; break;
                    default: return null;
                }
                return "Done";
            }
        }

        /// <summary>The root field selects the documents of that content type, "items" their fields and "total" their count.</summary>
        public JsonObject Answer(GraphQLField field, JsonObject variables)
        {
            var typeName = field.Name.StringValue;
            var where = field.Arguments?.FirstOrDefault(a => a.Name.StringValue == "where")?.Value as GraphQLObjectValue;
            var documents = Current.Documents.Values.Where(d => typeName == "Content" || ((d["ContentType"] ?? d["ContentType___searchable"]) as JsonArray)?.Any(t => t?.ToString() == typeName) == true)
                .Where(d => where == null || Matches(d, where, variables) != false).ToList();
            var result = new JsonObject();
            foreach (var part in field.SelectionSet?.Selections.OfType<GraphQLField>() ?? Enumerable.Empty<GraphQLField>())
            {
                result[part.Name.StringValue] = part.Name.StringValue == "total"
                    ? documents.Count
                    : new JsonArray(documents.Select(d => (JsonNode)Select(d, part)).ToArray());
            }
            return result;
        }

        /// <summary>
        /// The "where" filter: every condition of an object must hold, "_or" needs one of its
        /// objects and "_and" all of them; a field's operators are eq, in, contains, startsWith,
        /// like (% and _) and exist, tested on any item of a list; "_fulltext" tests every text of
        /// the document. Conditions whose value is null, and other operators (boost, synonyms), are
        /// left out: the result is null when nothing was tested.
        /// </summary>
        private static bool? Matches(JsonNode value, GraphQLObjectValue where, JsonObject variables)
        {
            bool? result = null;
            foreach (var condition in where.Fields ?? [])
            {
                var name = condition.Name.StringValue;
                var operand = Literal(condition.Value, variables);
                var tested = name switch
                {
                    "_or" or "_and" => (condition.Value as GraphQLListValue)?.Values?.OfType<GraphQLObjectValue>().Select(w => Matches(value, w, variables)).Where(r => r != null).ToList() is { Count: > 0 } results
                        ? name == "_or" ? results.Any(r => r == true) : results.All(r => r == true)
                        : null,
                    "_fulltext" => condition.Value is GraphQLObjectValue text ? Matches(new JsonArray(Texts(value).Select(t => (JsonNode)t).ToArray()), text, variables) : null,
                    "exist" when operand != null => (value != null) == operand.GetValue<bool>(),
                    "eq" or "in" or "contains" or "startsWith" or "like" => operand == null ? null : Test(value, name, operand),
                    "boost" or "synonyms" or "fuzzy" => null,
                    _ => condition.Value is GraphQLObjectValue nested ? Matches((value as JsonObject)?[name] ?? (value as JsonObject)?[name + "___searchable"], nested, variables) : null
                };
                if (tested == false) return false;
                result = tested ?? result;
            }
            return result;
        }

        private static bool Test(JsonNode value, string name, JsonNode operand)
        {
            if (value is JsonArray items) return items.Any(item => Test(item, name, operand));
            var text = value?.ToString();
            return text != null && name switch
            {
                "eq" => string.Equals(text, operand.ToString(), StringComparison.OrdinalIgnoreCase),
                "in" => operand is JsonArray list && list.Any(o => o?.ToString() == text),
                "contains" => text.Contains(operand.ToString(), StringComparison.OrdinalIgnoreCase),
                "startsWith" => text.StartsWith(operand.ToString(), StringComparison.OrdinalIgnoreCase),
                _ => System.Text.RegularExpressions.Regex.IsMatch(text, "^" + System.Text.RegularExpressions.Regex.Escape(operand.ToString()).Replace("%", ".*").Replace("_", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            };
        }

        private static IEnumerable<string> Texts(JsonNode node) => node switch
        {
            JsonObject fields => fields.SelectMany(f => Texts(f.Value)),
            JsonArray items => items.SelectMany(Texts),
            JsonValue leaf when leaf.TryGetValue(out string text) => [text],
            _ => []
        };

        private static JsonNode Literal(GraphQLValue value, JsonObject variables) => value switch
        {
            GraphQLVariable variable => variables?[variable.Name.StringValue]?.DeepClone(),
            GraphQLStringValue text => JsonValue.Create(text.Value.ToString()),
            GraphQLIntValue number => JsonValue.Create(long.Parse(number.Value.Span)),
            GraphQLBooleanValue flag => JsonValue.Create(flag.BoolValue),
            GraphQLEnumValue name => JsonValue.Create(name.Name.StringValue),
            GraphQLListValue list => new JsonArray((list.Values ?? []).Select(v => Literal(v, variables)).ToArray()),
            _ => null
        };

        private static JsonNode Select(JsonNode document, GraphQLField field)
        {
            if (field.SelectionSet == null || document is not JsonObject source)
            {
                return document?.DeepClone();
            }
            var selected = new JsonObject();
            foreach (var part in field.SelectionSet.Selections.OfType<GraphQLField>())
            {
                // A field indexed as searchable is stored under its name with the "___searchable" suffix.
                selected[part.Name.StringValue] = Select(source[part.Name.StringValue] ?? source[part.Name.StringValue + "___searchable"], part);
            }
            return selected;
        }
    }
}
