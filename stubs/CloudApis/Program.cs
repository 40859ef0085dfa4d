// Stand-in for outside services (mail, object storage, billing feed; the rest in Cloud.cs), written for this project.
// Keeps what it is sent in memory.
using System.Collections.Concurrent;
var b = WebApplication.CreateBuilder(args);
if (!args.Any(a => a.StartsWith("--urls"))) b.WebHost.UseUrls("http://127.0.0.1:8091");
var app = b.Build();
var mails = new ConcurrentQueue<object>();
var objs = new ConcurrentDictionary<string, byte[]>();
var containers = new ConcurrentDictionary<string, bool>();
var feed = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
// Object storage checks a token only when one is sent: an unknown X-Auth-Token gets 401, no header is let through.
app.Use(async (ctx, next) => {
    var tok = ctx.Request.Headers["X-Auth-Token"].ToString();
    if (ctx.Request.Path.Value.StartsWith("/cms//")) ctx.Request.Path = "/cms/" + ctx.Request.Path.Value[6..];   // CMSURL given with a trailing slash
    if (ctx.Request.Path.StartsWithSegments("/cloudfiles") && tok != "" && Cloud.TokenUser(tok) == null) { ctx.Response.StatusCode = 401; return; }
    await next(); });
app.UseRouting();
Cloud.Map(app);
IEnumerable<KeyValuePair<string, byte[]>> InContainer(string acct, string c) => objs.Where(k => k.Key.StartsWith(acct + "/" + c + "/"));
app.MapMethods("/cloudfiles/{acct}", new[] { "GET", "HEAD" }, (string acct, HttpResponse resp) => {
    var cs = containers.Keys.Where(k => k.StartsWith(acct + "/")).Select(k => k[(acct.Length + 1)..]).OrderBy(k => k, StringComparer.Ordinal).ToList();
    var os = cs.SelectMany(c => InContainer(acct, c)).ToList();
    resp.Headers["X-Account-Container-Count"] = cs.Count.ToString(); resp.Headers["X-Account-Object-Count"] = os.Count.ToString();
    resp.Headers["X-Account-Bytes-Used"] = os.Sum(o => (long)o.Value.Length).ToString();
    return Results.Json(cs.Select(c => new { name = c, count = InContainer(acct, c).Count(), bytes = InContainer(acct, c).Sum(o => (long)o.Value.Length) }));
});
app.MapMethods("/cloudfiles/{acct}/{c}", new[] { "HEAD" }, (string acct, string c, HttpResponse resp) => {
    if (!containers.ContainsKey(acct + "/" + c)) return Results.NotFound();
    var os = InContainer(acct, c).ToList();
    resp.Headers["X-Container-Object-Count"] = os.Count.ToString(); resp.Headers["X-Container-Bytes-Used"] = os.Sum(o => (long)o.Value.Length).ToString();
    return Results.NoContent(); });
app.MapPost("/mailgun/v3/{domain}/messages", async (string domain, HttpRequest r) => {
    var f = await r.ReadFormAsync();
    // No mail is sent; messages are only kept for reading back through the GET route below.
    mails.Enqueue(new { domain, from = (string)f["from"], to = (string)f["to"], subject = (string)f["subject"], text = (string)f["text"], html = (string)f["html"] });
    return Results.Json(new { id = Guid.NewGuid().ToString(), message = "Queued. Thank you." });
});
app.MapGet("/mailgun/messages", () => Results.Json(mails.ToArray()));
app.MapPut("/cloudfiles/{acct}/{c}", (string acct, string c) => containers.TryAdd(acct + "/" + c, true) ? Results.StatusCode(201) : Results.StatusCode(202));
app.MapMethods("/cloudfiles/{acct}/{c}/{**o}", new[] { "PUT" }, async (string acct, string c, string o, HttpRequest r) => {
    // The object is stored even when its container was never created, whereas object storage
    // answers 404.
    var ms = new MemoryStream(); await r.Body.CopyToAsync(ms); objs[acct + "/" + c + "/" + o] = ms.ToArray(); return Results.StatusCode(201); });
app.MapGet("/cloudfiles/{acct}/{c}/{**o}", (string acct, string c, string o) => objs.TryGetValue(acct + "/" + c + "/" + o, out var d) ? Results.Bytes(d) : Results.NotFound());
app.MapDelete("/cloudfiles/{acct}/{c}/{**o}", (string acct, string c, string o) => objs.TryRemove(acct + "/" + c + "/" + o, out _) ? Results.NoContent() : Results.NotFound());
app.MapGet("/cloudfiles/{acct}/{c}", (string acct, string c, string marker, int? limit) => {
    var p = acct + "/" + c + "/";
    if (!containers.ContainsKey(acct + "/" + c)) return Results.NotFound();
    var names = InContainer(acct, c).Select(k => (name: k.Key[p.Length..], bytes: k.Value.Length)).OrderBy(k => k.name, StringComparer.Ordinal)
        .Where(k => marker == null || string.CompareOrdinal(k.name, marker) > 0).Take(limit ?? 10000);
    // Every object is listed as application/octet-stream, not with the type given at upload as
    // object storage reports it.
    return Results.Json(names.Select(k => new { k.name, k.bytes, content_type = "application/octet-stream" }));
});
// The container is removed even when it holds objects, and those objects stay in objs; object
// storage answers 409 for a non-empty container.
app.MapDelete("/cloudfiles/{acct}/{c}", (string acct, string c) => containers.TryRemove(acct + "/" + c, out _) ? Results.NoContent() : Results.NotFound());
app.MapPost("/atomhopper/{**feedName}", async (string feedName, HttpRequest r) => {
    var body = await new StreamReader(r.Body).ReadToEndAsync(); feed.GetOrAdd(feedName, _ => new()).Enqueue(body);
    return Results.Content(body, "application/atom+xml", null, 201); });
app.MapGet("/atomhopper/{**feedName}", (string feedName) => Results.Json(feed.TryGetValue(feedName, out var q) ? q.ToArray() : Array.Empty<string>()));
app.Run();
