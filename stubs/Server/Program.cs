// Stand-in for the company's REST server (auth API, client API), its provisioning service and
// what3words: an ASP.NET Core minimal API on 127.0.0.1 serving the routes the app's Refit
// interfaces call. Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using static DalvaNex.Server.Store;

namespace DalvaNex.Server
{
    /// <summary>
    /// The server's entry: Main for the command line, Build for tests running it in process.
    /// </summary>
    public static partial class ServerApp
    {
        public static void Main(string[] args) => Build(args).Run();

        /// <summary>
        /// Builds the server on 127.0.0.1 (port from --urls, default 5080) with the given seed
        /// (default: seed.json beside the assembly). The Store is a registered singleton.
        /// </summary>
        public static WebApplication Build(string[] args, string seedPath = null)
        {
            var builder = WebApplication.CreateSlimBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
            if (!urls.Split(';').All(u => new Uri(u).Host == "127.0.0.1"))
            {
                throw new ArgumentException("The server binds to 127.0.0.1 only: " + urls);
            }
            builder.WebHost.UseUrls(urls);
            var store = new Store(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            builder.Services.AddSingleton(store);
            var app = builder.Build();
            Prepare(store);
            app.Use(Rewrite);
            app.UseRouting();
            var authed = app.MapGroup("").AddEndpointFilter(async (ctx, next) =>
            {
                JsonObject user;
                lock (store)
                {
                    user = store.Bearer(ctx.HttpContext.Request.Headers.Authorization.ToString());
                }
                if (user == null)
                {
                    return Results.Unauthorized();
                }
                ctx.HttpContext.Items["user"] = user;
                return await next(ctx);
            });
            MapAuth(app, authed, store);
            MapStatic(authed, store);
            MapJobs(authed, store);
            MapGis(app, authed, store);
            return app;
        }

        /// <summary>
        /// Drops the service prefix (/dalvaNex.api.client|auth), /api and a /vN segment, so the
        /// app's bases (…/api/v1, …/api, …/api/vN), provisioning and what3words meet one route set.
        /// </summary>
        static Task Rewrite(HttpContext c, Func<Task> next)
        {
            var parts = c.Request.Path.Value.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (parts.Count > 0 && parts[0].StartsWith("dalvaNex.api.", StringComparison.OrdinalIgnoreCase))
            {
                c.Items["svc"] = parts[0].Substring(13).ToLowerInvariant();
                parts.RemoveAt(0);
            }
            if (parts.Count > 0 && parts[0].Equals("api", StringComparison.OrdinalIgnoreCase))
            {
                parts.RemoveAt(0);
            }
            if (parts.Count > 0 && Regex.IsMatch(parts[0], "^v[0-9]+$", RegexOptions.IgnoreCase))
            {
                parts.RemoveAt(0);
            }
            c.Request.Path = "/" + string.Join("/", parts);
            return next();
        }

        static readonly System.Text.Json.JsonSerializerOptions Relaxed = new System.Text.Json.JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        static IResult Json(JsonNode n) => Results.Text(n?.ToJsonString(Relaxed) ?? "null", "application/json");

        static string QueryValue(HttpContext c, string key) => c.Request.Query[key].ToString();

        static int QueryValue(HttpContext c, string key, int def) => int.TryParse(QueryValue(c, key), out var v) ? v : def;

        static JsonObject UserOf(HttpContext c) => (JsonObject)c.Items["user"];

        static async Task<JsonNode> Body(HttpContext c) => await JsonNode.ParseAsync(c.Request.Body, Ci);

        static JsonObject Stamped(string key, JsonNode list, Store s) => Obj(("Timestamp", Stamp(s.Now())), (key, list));

        /// <summary>Sign-in, versions, provisioning, the user and permissions.</summary>
        static void MapAuth(WebApplication app, RouteGroupBuilder authed, Store s)
        {
            app.MapGet("/ping", () => Json(true));
            app.MapGet("/info", (HttpContext c) =>
            {
                lock (s)
                {
                    var key = (c.Items["svc"] as string) == "auth" ? "AuthApiVersions" : "ClientApiVersions";
                    return Json(Obj(("ApiVersions", s.Config[key].DeepClone())));
                }
            });
            app.MapGet("/servicelocation", (HttpContext c) =>
            {
                var service = QueryValue(c, "serviceName").ToLowerInvariant();
                lock (s)
                {
                    if (s.User(QueryValue(c, "email")) == null || QueryValue(c, "version") != "v1" || (service != "dalvanex.api.client" && service != "dalvanex.api.auth"))
                    {
                        return Results.NotFound();
                    }
                }
                return Json(Obj(("Url", $"{c.Request.Scheme}://{c.Request.Host}/dalvaNex.api.{service.Substring(13)}/api/v1")));
            });
            app.MapGet("/login/scheme", () => { lock (s) return Json(s.Config["AuthenticationScheme"].DeepClone()); });
            app.MapPost("/login", async (HttpContext c) =>
            {
                var body = await Body(c);
                lock (s)
                {
                    var user = s.User((string)body["Email"]);
                    if (user == null || !SameSecret((string)user["Password"], (string)body["Password"]) || Int(user["StatusTypeId"]) != 1)
                    {
                        return Results.Unauthorized();
                    }
                    return Json(s.Issue(user));
                }
            });
            app.MapPost("/login/refresh", async (HttpContext c) =>
            {
                var body = await Body(c);
                lock (s)
                {
                    var user = s.User((string)body["email"]);
                    var id = user == null ? 0 : Int(user["UserId"]);
                    if (user == null || !s.RefreshTokens.TryGetValue(id, out var token) || !Guid.TryParse((string)body["refresh_token"], out var sent) || sent != token)
                    {
                        return Results.Unauthorized();
                    }
                    return Json(s.Issue(user));
                }
            });
            authed.MapGet("/user", (HttpContext c) =>
            {
                lock (s)
                {
                    var o = (JsonObject)UserOf(c).DeepClone();
                    foreach (var k in new[] { "Password", "CrewIds", "SystemPermissions", "JobTypePermissions", "AssetClassPermissions", "ContractIds", "ServiceTypeIds" })
                    {
                        o.Remove(k);
                    }
                    var crews = s.CrewsOf(UserOf(c));
                    o["Crews"] = Arr(crews.Select(id => s.Find("Crews", id)?.O).Where(x => x != null).Select(crew => Obj(("CrewId", Int(crew["CrewId"])),
                        ("CrewName", (string)crew["CrewName"]), ("IsPrimary", Int(crew["CrewId"]) == crews[0]), ("StatusTypeId", Int(crew["StatusTypeId"])))));
                    return Json(o);
                }
            });
            authed.MapGet("/permissions/crewusers", (HttpContext c) =>
            {
                var crews = Ids(QueryValue(c, "crewIds"));
                lock (s)
                {
                    return Json(Arr(s.Set("Users").Select(r => r.O).Where(u => s.CrewsOf(u).Intersect(crews).Any()).Select(u => Obj(("UserId", Int(u["UserId"])),
                        ("SystemPermissions", u["SystemPermissions"].DeepClone()), ("JobTypePermissions", u["JobTypePermissions"].DeepClone())))));
                }
            });
            authed.MapGet("/permissions/assetclasses", (HttpContext c) => { lock (s) return Json(UserOf(c)["AssetClassPermissions"].DeepClone()); });
            authed.MapGet("/permissions/prisara", (HttpContext c) =>
            {
                lock (s)
                {
                    var u = UserOf(c);
                    return Json(Obj(("AssetClassPermissions", u["AssetClassPermissions"].DeepClone()),
                        ("ContractTypePermissions", Arr(u["ContractIds"].AsArray().Select(id => Obj(("ContractId", Int(id)))))),
                        ("ServiceTypePermissions", Arr(u["ServiceTypeIds"].AsArray().Select(id => Obj(("ServiceTypeId", Int(id))))))));
                }
            });
        }

        /// <summary>Static data answered from the server's own change times.</summary>
        static void MapStatic(RouteGroupBuilder g, Store s)
        {
            g.MapGet("/versions", (HttpContext c) => { lock (s) return Json(s.Versions(QueryValue(c, "staticDataVersionNumber", 0))); });
            foreach (var (route, set, key) in new[] { ("/settings", "Settings", "Settings"), ("/jobtypes", "JobTypes", "JobTypes"), ("/crews", "Crews", "Crews"),
                ("/joblistconfig", "JobListConfigs", "JobListConfigs"), ("/lookuptypes", "LookupTypes", "LookupTypes"),
                ("/jobstatustypetrees", "JobStatusTypeTrees", "JobStatusTypeTrees"), ("/jobprioritytypes", "JobPriorityTypes", "JobPriorityTypes") })
            {
                g.MapGet(route, (HttpContext c) => { lock (s) return Json(Stamped(key, Arr(s.Since(set, From(QueryValue(c, "from")))), s)); });
                if (set == "JobTypes")
                {
                    g.MapGet(route + "/gone", (HttpContext c) => { lock (s) return Json(Stamped("JobTypeIds", Arr(s.GoneSince(set, From(QueryValue(c, "from"))).Select(i => (JsonNode)i)), s)); });
                }
                else if (set != "Settings")
                {
                    g.MapGet(route + "/gone", (HttpContext c) => { lock (s) return Json(Arr(s.GoneSince(set, From(QueryValue(c, "from"))).Select(i => (JsonNode)i))); });
                }
            }
            g.MapGet("/jobtypes/pagecollections", (HttpContext c) =>
            {
                var ids = Ids(QueryValue(c, "pageCollectionSnapshotIds"));
                lock (s)
                {
                    return Json(Arr(s.Since("PageCollections", DateTime.MinValue).Where(p => ids.Contains(Int(p["PageCollectionSnapshotId"])))));
                }
            });
            g.MapGet("/lookuptypes/{id:int}/lookups", (HttpContext c, int id) => Lookups(c, s, new List<int> { id }, false));
            g.MapPost("/lookuptypes/lookups", async Task<IResult> (HttpContext c) => Lookups(c, s, (await Body(c))["LookupTypeIds"].AsArray().Select(Int).ToList(), false));
            g.MapGet("/lookuptypes/{id:int}/lookups/gone", (HttpContext c, int id) => Lookups(c, s, new List<int> { id }, true));
            g.MapPost("/lookuptypes/lookups/gone", async Task<IResult> (HttpContext c) => Lookups(c, s, (await Body(c))["LookupTypeIds"].AsArray().Select(Int).ToList(), true));
            g.MapGet("/treenodes/sync", (HttpContext c) =>
            {
                var from = From(QueryValue(c, "from"));
                var onlyActive = QueryValue(c, "onlyActive").Equals("true", StringComparison.OrdinalIgnoreCase);
                lock (s)
                {
                    var nodes = s.Set("TreeNodes").Where(r => r.Changed > from && !(onlyActive && r.Gone)).OrderBy(r => Int(r.O["TreeNodeId"]))
                        .Skip(QueryValue(c, "skip", 0)).Take(QueryValue(c, "take", int.MaxValue)).Select(r => { var o = (JsonObject)r.O.DeepClone(); o["Removed"] = r.Gone; return o; });
                    return Json(Stamped("TreeNodes", Arr(nodes), s));
                }
            });
            g.MapGet("/treenodes", (HttpContext c) =>
            {
                var ids = Ids(QueryValue(c, "treeNodeIds"));
                lock (s)
                {
                    return Json(Stamped("TreeNodes", Arr(s.Since("TreeNodes", DateTime.MinValue).Where(n => ids.Contains(Int(n["TreeNodeId"])))), s));
                }
            });
            g.MapGet("/treenodes/changed", (HttpContext c) => { lock (s) return Json(Stamped("TreeNodeIds", Arr(TreeNodeIds(c, s, false)), s)); });
            g.MapGet("/treenodes/gone", (HttpContext c) => { lock (s) return Json(Arr(TreeNodeIds(c, s, true))); });
        }

        /// <summary>Lookups of the given types changed (or, gone: ids removed) since from, paged.</summary>
        static IResult Lookups(HttpContext c, Store s, List<int> types, bool gone)
        {
            var from = From(QueryValue(c, "from"));
            lock (s)
            {
                var rows = s.Set("Lookups").Where(r => r.Gone == gone && r.Changed > from && types.Contains(Int(r.O["LookupTypeId"]))).OrderBy(r => Int(r.O["LookupId"]))
                    .Skip(QueryValue(c, "skip", 0)).Take(QueryValue(c, "take", int.MaxValue)).ToList();
                return Json(gone ? Arr(rows.Select(r => r.O["LookupId"].DeepClone())) : Stamped("Lookups", Arr(rows.Select(r => r.O.DeepClone())), s));
            }
        }

        /// <summary>Ids of the tree nodes with these external ids changed (or gone) since from.</summary>
        static List<JsonNode> TreeNodeIds(HttpContext c, Store s, bool gone)
        {
            var ext = QueryValue(c, "externalIds").Split(',');
            var from = From(QueryValue(c, "from"));
            return s.Set("TreeNodes").Where(r => r.Gone == gone && r.Changed > from && ext.Contains((string)r.O["ExternalId"])).Select(r => r.O["TreeNodeId"].DeepClone()).ToList();
        }
    }
}
