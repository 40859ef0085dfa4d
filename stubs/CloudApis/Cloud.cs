// Stand-in for outside services (identity, compute servers, databases, agent messaging, account status),
// written for this project. Keeps what it is sent in memory and answers from it; only the users below are seeded.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

public record CloudUser(string Name, string Pass, string Key, string Id, string Acct, string Region, string FilesTenant, bool Admin, bool Employee = false);

public static class Cloud
{
    public static readonly CloudUser[] Users = {
        new("alice", "alice-pass", "alice-key", "10001", "900001", "DFW", "MossoCloudFS_a11ce000-0000-4000-8000-000000010001", false),
        new("bob", "bob-pass", "bob-key", "10002", "900002", "ORD", "MossoCloudFS_b0b00000-0000-4000-8000-000000010002", false),
        new("qbilling", "qbilling-pass", "qbilling-key", "10000", "900000", "DFW", "MossoCloudFS_0b111000-0000-4000-8000-000000010000", true),
        new("zed", "zed-pass", null, "zed", null, "DFW", null, true, true) };
    static readonly string[] Regions = { "DFW", "ORD", "LON" };
    public static readonly ConcurrentDictionary<string, (CloudUser U, DateTime Exp)> Tokens = new();
    static readonly object Unauth = new { unauthorized = new { code = 401, message = "Unable to authenticate user with credentials provided." } };
    static IResult NotFound(string what) => Results.Json(new { itemNotFound = new { code = 404, message = what + " not found." } }, statusCode: 404);
    static IResult Unauthorized() => Results.Json(Unauth, statusCode: 401);
    static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";

    public static CloudUser TokenUser(string tok) =>
        tok != null && Tokens.TryGetValue(tok, out var t) && t.Exp > DateTime.UtcNow ? t.U : null;
    static CloudUser Caller(HttpRequest r) => TokenUser(r.Headers["X-Auth-Token"].ToString());
    static string Issue(CloudUser u, DateTime exp) { var t = Guid.NewGuid().ToString("N"); Tokens[t] = (u, exp); return t; }

    static object Access(HttpRequest r, CloudUser u, string tok, DateTime exp)
    {
        var b = Base(r);
        object Eps(string tenant, Func<string, string> url) => Regions.Select(g => new { region = g, tenantId = tenant, publicURL = url(g), internalURL = url(g) }).ToArray();
        var roles = u.Employee ? new[] { new { name = "Racker" } }
            : u.Admin ? new[] { new { name = "identity:default" }, new { name = "identity:admin" } } : new[] { new { name = "identity:default" } };
        var catalog = u.Acct == null ? Array.Empty<object>() : new object[] {
            // Object storage answers under a per-region host name, as the callers read the region
            // from the host (storage.dfw.dorrevio.test); stubs/start points these names at 127.0.0.1.
            new { name = "cloudFiles", type = "object-store", endpoints = Eps(u.FilesTenant, g => $"{r.Scheme}://storage.{g.ToLowerInvariant()}.dorrevio.test:{r.Host.Port}/cloudfiles/{u.FilesTenant}") },
            new { name = "cloudServersOpenStack", type = "compute", endpoints = Eps(u.Acct, _ => $"{b}/servers/v2/{u.Acct}") },
            new { name = "cloudDatabases", type = "rax:database", endpoints = Eps(u.Acct, _ => $"{b}/dbaas/v1.0/{u.Acct}") } };
        return new { access = new {
            token = new { id = tok, expires = exp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), tenant = new { id = u.Acct, name = u.Acct } },
            user = new { id = u.Id, name = u.Name, defaultRegion = u.Region, roles }, serviceCatalog = catalog } };
    }

    static object UserJson(CloudUser u) => new { user = new { id = u.Id, username = u.Name, email = u.Name + "@example.test", enabled = true, defaultRegion = u.Region, domainId = u.Acct } };

    public static void Map(WebApplication app)
    {
        // Identity v2.0; the same routes answer under /globalauth for the employee sign-in (zed).
        foreach (var pre in new[] { "/identity/v2.0", "/globalauth/v2.0" })
        {
            var employees = pre.StartsWith("/globalauth");
            app.MapPost(pre + "/tokens", async (HttpRequest r) => {
                var auth = (await ReadJson(r))?["auth"];
                CloudUser u = null;
                var pw = auth?["passwordCredentials"]; var ak = auth?["apiKeyCredentials"] ?? auth?["RAX-KSKEY:apiKeyCredentials"]; var tk = auth?["token"];
                if (pw != null) u = Users.FirstOrDefault(x => x.Name == (string)pw["username"] && x.Pass == (string)pw["password"]);
                else if (ak != null) u = Users.FirstOrDefault(x => x.Key != null && x.Name == (string)ak["username"] && x.Key == (string)ak["apiKey"]);
                else if (tk != null) u = TokenUser((string)tk["id"]);
                var tenant = (string)auth?["tenantId"];
                if (u == null || u.Employee != employees || (tenant != null && tenant != u.Acct && tenant != u.FilesTenant)) return Unauthorized();
                var exp = DateTime.UtcNow.AddHours(24);
                return Results.Json(Access(r, u, Issue(u, exp), exp));
            });
            app.MapGet(pre + "/tokens/{token}", (string token, HttpRequest r) => {
                if (Caller(r) is not { Admin: true }) return Unauthorized();
                return Tokens.TryGetValue(token, out var t) && t.Exp > DateTime.UtcNow ? Results.Json(Access(r, t.U, token, t.Exp)) : NotFound("Token");
            });
            app.MapGet(pre + "/users/{id}", (string id, HttpRequest r) => Caller(r) == null ? Unauthorized()
                : Users.FirstOrDefault(x => x.Id == id && !x.Employee) is { } u ? Results.Json(UserJson(u)) : NotFound("User"));
            app.MapGet(pre + "/users", (string name, HttpRequest r) => Caller(r) == null ? Unauthorized()
                : Users.FirstOrDefault(x => x.Name == name && !x.Employee) is { } u ? Results.Json(UserJson(u)) : NotFound("User"));
            app.MapGet(pre + "/users/{id}/OS-KSADM/credentials/apiKeyCredentials", (string id, HttpRequest r) => Caller(r) == null ? Unauthorized()
                : Users.FirstOrDefault(x => x.Id == id && x.Key != null) is { } u ? Results.Json(new { apiKeyCredentials = new { username = u.Name, apiKey = u.Key } }) : NotFound("User"));
            app.MapPost(pre + "/impersonation-tokens", async (HttpRequest r) => {
                if (Caller(r) is not { Admin: true }) return Unauthorized();
                var imp = (await ReadJson(r))?["impersonation"];
                var u = Users.FirstOrDefault(x => !x.Employee && x.Name == (string)imp?["user"]?["username"]);
                if (u == null) return NotFound("User");
                var secs = imp["expire-in-seconds"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 10800;
                var exp = DateTime.UtcNow.AddSeconds(secs);
                return Results.Json(new { access = new { token = new { id = Issue(u, exp), expires = exp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") } } });
            });
        }
        MapServers(app); MapDbaas(app); MapRse(app); MapCms(app);
    }

    public static async Task<JsonNode> ReadJson(HttpRequest r)
    {
        var s = await new StreamReader(r.Body).ReadToEndAsync();
        // The project's request helper may carry the JSON body in the query string instead of the body.
        if (string.IsNullOrWhiteSpace(s)) { var q = Uri.UnescapeDataString(r.QueryString.Value ?? ""); var i = q.IndexOf('{'); s = i >= 0 ? q[i..] : ""; }
        try { return string.IsNullOrWhiteSpace(s) ? null : JsonNode.Parse(s); } catch { return null; }
    }

    // Tenant check for compute and databases: a valid token of that account, or an admin token.
    static bool Allowed(HttpRequest r, string tenant) => Caller(r) is { } u && (u.Admin || u.Acct == tenant);

    // ---- compute servers: /servers/v2/{tenant}/...
    static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, JsonObject>> Servers = new();
    static ConcurrentDictionary<string, JsonObject> TenantServers(HttpRequest r, string t) => Servers.GetOrAdd(t, _ => {
        var d = new ConcurrentDictionary<string, JsonObject>();
        if (Users.Any(u => u.Acct == t))
            foreach (var (sfx, ip, n) in new[] { ("a", "127.0.0.2", 2), ("b", "127.0.0.3", 3) })
                d[$"srv-{t}-{sfx}"] = NewServer(r, t, new JsonObject { ["id"] = $"srv-{t}-{sfx}", ["name"] = $"server-{t}-{sfx}", ["accessIPv4"] = ip,
                    ["addresses"] = new JsonObject { ["public"] = Ip(ip), ["private"] = Ip("10.0.0." + n) } });
        return d; });
    static JsonArray Ip(string a) => new() { new JsonObject { ["version"] = 4, ["addr"] = a } };
    static JsonObject NewServer(HttpRequest r, string t, JsonObject s)
    {
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        s["id"] ??= Guid.NewGuid().ToString(); s["name"] ??= "server-" + s["id"]; s["status"] ??= "ACTIVE"; s["tenant_id"] = t;
        s["user_id"] ??= Users.FirstOrDefault(u => u.Acct == t)?.Id; s["hostId"] ??= Guid.NewGuid().ToString("N"); s["created"] ??= now; s["updated"] ??= now;
        s["progress"] ??= 100; s["accessIPv4"] ??= ""; s["accessIPv6"] ??= ""; s["config_drive"] ??= ""; s["addresses"] ??= new JsonObject();
        // Any flavor id is accepted here, even one missing from Flavors, whereas OpenStack compute
        // rejects an unknown flavor with 400.
        var fid = (string)s["flavor"]?["id"] ?? (string)s["flavorRef"] ?? "general1-1"; s.Remove("flavorRef");
        s["flavor"] = new JsonObject { ["id"] = fid, ["links"] = new JsonArray { new JsonObject { ["href"] = $"{Base(r)}/servers/v2/{t}/flavors/{fid}", ["rel"] = "bookmark" } } };
        return s;
    }
    /// <summary>
    /// Only one fixed flavor exists, so flavors/detail always lists just it and any other id gives
    /// 404.
    /// </summary>
    static readonly Dictionary<string, object> Flavors = new() { ["general1-1"] = new { id = "general1-1", name = "1 GB General Purpose v1", ram = 1024, vcpus = 1, disk = 20 } };

    static void MapServers(WebApplication app)
    {
        var g = app.MapGroup("/servers/v2/{t}");
        g.AddEndpointFilter(async (c, next) => Allowed(c.HttpContext.Request, (string)c.HttpContext.Request.RouteValues["t"]) ? await next(c) : Unauthorized());
        g.MapGet("/servers/detail", (string t, HttpRequest r) => Results.Json(new { servers = TenantServers(r, t).Values.OrderBy(s => (string)s["id"]) }));
        g.MapGet("/servers", (string t, HttpRequest r) => Results.Json(new { servers = TenantServers(r, t).Values.OrderBy(s => (string)s["id"]).Select(s => new { id = (string)s["id"], name = (string)s["name"] }) }));
        g.MapGet("/servers/{id}", (string t, string id, HttpRequest r) => TenantServers(r, t).TryGetValue(id, out var s) ? Results.Json(new { server = s }) : NotFound("Server"));
        g.MapMethods("/servers", new[] { "POST", "PUT" }, async (string t, HttpRequest r) => {
            if ((await ReadJson(r))?["server"] is not JsonObject s) return Results.BadRequest();
            // OpenStack compute starts a new server in BUILD status, but NewServer stores it at
            // once as ACTIVE with progress 100.
            s = NewServer(r, t, (JsonObject)s.DeepClone()); TenantServers(r, t)[(string)s["id"]] = s;
            return Results.Json(new { server = s }, statusCode: 202);
        });
        g.MapDelete("/servers/{id}", (string t, string id, HttpRequest r) => {
            if (!TenantServers(r, t).TryGetValue(id, out var s)) return NotFound("Server");
            s["status"] = "DELETED"; return Results.NoContent(); });   // deleted servers stay listed with that status
        g.MapGet("/flavors/detail", () => Results.Json(new { flavors = Flavors.Values }));
        g.MapGet("/flavors/{id}", (string id) => Flavors.TryGetValue(id, out var f) ? Results.Json(new { flavor = f }) : NotFound("Flavor"));
    }

    // ---- cloud databases: /dbaas/v1.0/{tenant}/instances...
    record Instance(JsonObject Info, ConcurrentDictionary<string, JsonObject> Dbs, ConcurrentDictionary<string, JsonObject> DbUsers);
    static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Instance>> Dbaas = new();
    static ConcurrentDictionary<string, Instance> Inst(string t) => Dbaas.GetOrAdd(t, _ => new());
    static JsonObject InstJson(Instance i) { var o = (JsonObject)i.Info.DeepClone(); o["databases"] = new JsonArray(i.Dbs.Values.Select(d => (JsonNode)d.DeepClone()).ToArray()); return o; }
    static void AddDbs(Instance i, JsonNode list) { foreach (var d in (list as JsonArray) ?? new()) if ((string)d?["name"] is { } n)
        i.Dbs[n] = new JsonObject { ["name"] = n, ["character_set"] = (string)d["character_set"] ?? "utf8", ["collate"] = (string)d["collate"] ?? "utf8_general_ci" }; }
    static void AddUsers(Instance i, JsonNode list) { foreach (var u in (list as JsonArray) ?? new()) if ((string)u?["name"] is { } n)
        i.DbUsers[n] = new JsonObject { ["name"] = n, ["password"] = (string)u["password"], ["databases"] = u["databases"]?.DeepClone() ?? new JsonArray() }; }

    static void MapDbaas(WebApplication app)
    {
        var g = app.MapGroup("/dbaas/v1.0/{t}/instances");
        g.AddEndpointFilter(async (c, next) => Allowed(c.HttpContext.Request, (string)c.HttpContext.Request.RouteValues["t"]) ? await next(c) : Unauthorized());
        IResult With(string t, string id, Func<Instance, IResult> f) => Inst(t).TryGetValue(id, out var i) ? f(i) : NotFound("Instance");
        g.MapGet("", (string t) => Results.Json(new { instances = Inst(t).Values.Select(InstJson) }));
        g.MapPost("", async (string t, HttpRequest r) => {
            if ((await ReadJson(r))?["instance"] is not JsonObject b) return Results.BadRequest();
            var id = Guid.NewGuid().ToString(); var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
            var fl = (string)b["flavorRef"] ?? "1"; var href = $"{Base(r)}/dbaas/v1.0/{t}/instances/{id}";
            // The instance is ACTIVE from creation, whereas the OpenStack database service reports
            // BUILD until the instance is ready.
            var i = new Instance(new JsonObject { ["id"] = id, ["name"] = (string)b["name"], ["status"] = "ACTIVE", ["created"] = now, ["updated"] = now,
                ["flavorRef"] = fl, ["flavor"] = new JsonObject { ["id"] = fl, ["links"] = new JsonArray() }, ["hostname"] = id + ".dbaas.example.test",
                ["rootEnabled"] = false, ["volume"] = new JsonObject { ["size"] = (int?)b["volume"]?["size"] ?? 1 },
                ["links"] = new JsonArray { new JsonObject { ["href"] = href, ["rel"] = "self" } } }, new(), new());
            AddDbs(i, b["databases"]); AddUsers(i, b["users"]); Inst(t)[id] = i;
            return Results.Json(new { instance = InstJson(i) });
        });
        g.MapGet("/{id}", (string t, string id) => With(t, id, i => Results.Json(new { instance = InstJson(i) })));
        g.MapDelete("/{id}", (string t, string id) => Inst(t).TryRemove(id, out _) ? Results.Accepted() : NotFound("Instance"));
        g.MapGet("/{id}/databases", (string t, string id) => With(t, id, i => Results.Json(new { databases = i.Dbs.Values.OrderBy(d => (string)d["name"]) })));
        g.MapPost("/{id}/databases", async (string t, string id, HttpRequest r) => { var b = await ReadJson(r); return With(t, id, i => { AddDbs(i, b?["databases"]); return Results.Accepted(); }); });
        g.MapDelete("/{id}/databases/{name}", (string t, string id, string name) => With(t, id, i => i.Dbs.TryRemove(name, out _) ? Results.Accepted() : NotFound("Database")));
        g.MapGet("/{id}/users", (string t, string id) => With(t, id, i => Results.Json(new { users = i.DbUsers.Values.OrderBy(u => (string)u["name"]).Select(u => new { name = (string)u["name"], databases = u["databases"] }) })));
        g.MapPost("/{id}/users", async (string t, string id, HttpRequest r) => { var b = await ReadJson(r); return With(t, id, i => { AddUsers(i, b?["users"]); return Results.Accepted(); }); });
        g.MapDelete("/{id}/users/{name}", (string t, string id, string name) => With(t, id, i => i.DbUsers.TryRemove(name, out _) ? Results.Accepted() : NotFound("User")));
        g.MapPost("/{id}/root", (string t, string id) => With(t, id, i => { i.Info["rootEnabled"] = true; return Results.Json(new { user = new { name = "root", password = Guid.NewGuid().ToString("N") } }); }));
    }

    // ---- agent messaging: /rse/{scope}[/{channel}]
    record RseEvent(long Id, string Scope, string Channel, string UserAgent, DateTime Created, JsonNode Data);
    static readonly List<RseEvent> Events = new();
    static long lastEventId;

    static void MapRse(WebApplication app)
    {
        app.MapPost("/rse/{scope}/{channel?}", async (string scope, string channel, HttpRequest r) => {
            var data = await ReadJson(r);
            if (data == null) return Results.BadRequest();
            lock (Events) Events.Add(new(++lastEventId, scope, channel ?? "", r.Headers.UserAgent.ToString(), DateTime.UtcNow, data));
            return Results.Json(new { }, statusCode: 201);
        });
        app.MapGet("/rse/{scope}/{channel?}", (string scope, string channel, HttpRequest r) => {
            var q = r.Query; var ua = r.Headers.UserAgent.ToString();
            long.TryParse(q["last-known-id"], out var since);
            var all = q["events"] == "all" || string.IsNullOrEmpty(channel);
            var echo = q["echo"] != "false";   // echo=false leaves out events this same client (user agent) posted
            List<RseEvent> list;
            lock (Events) list = Events.Where(e => e.Scope == scope && (all || e.Channel == channel) && e.Id > since && (echo || e.UserAgent != ua)).ToList();
            list = q["sort"] == "1" ? list.OrderBy(e => e.Id).ToList() : list.OrderByDescending(e => e.Id).ToList();
            if (int.TryParse(q["max-events"], out var max) && max >= 0) list = list.Take(max).ToList();
            var now = DateTime.UtcNow;
            return Results.Json(new { channel = channel ?? "", events = list.Select(e => new { id = e.Id, user_agent = e.UserAgent, created_at = e.Created.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                age = (long)(now - e.Created).TotalSeconds, channel = e.Channel, data = e.Data }) });
        });
    }

    // ---- account status: GET /cms/accounts/{acct} (JSON); the account-id-appended form /cms{acct} and /cms/{acct} (XML)
    static readonly ConcurrentDictionary<string, string> AccountStatus = new(Users.Where(u => u.Acct != null).ToDictionary(u => u.Acct, _ => "Active"));
    static IResult Xml(string a) => AccountStatus.TryGetValue(a, out var s)
        ? Results.Content(new System.Xml.Linq.XElement("account", new System.Xml.Linq.XAttribute("id", a), new System.Xml.Linq.XAttribute("status", s), new System.Xml.Linq.XAttribute("type", "CLOUD")).ToString(), "application/xml")
        : Results.NotFound();

    static void MapCms(WebApplication app)
    {
        app.MapGet("/cms/accounts/{a}", (string a, HttpRequest r) => r.Headers.Accept.ToString().Contains("xml") ? Xml(a)
            : AccountStatus.TryGetValue(a, out var s) ? Results.Json(new { account = new { id = a, status = s } }) : NotFound("Account"));
        app.MapGet("/cms{a:int}", (string a) => Xml(a));
        app.MapGet("/cms/{a:int}", (string a) => Xml(a));
        app.MapPut("/cms/accounts/{a}/status", async (string a, HttpRequest r) => {
            var s = (string)(await ReadJson(r))?["status"];
            if (s == null || !AccountStatus.ContainsKey(a)) return Results.NotFound();
            AccountStatus[a] = s; return Results.Json(new { account = new { id = a, status = s } });
        });
    }
}
