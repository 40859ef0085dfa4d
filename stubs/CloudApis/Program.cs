// Stand-in for outside services (mail, object storage, billing feed), written for this project. Keeps what it is sent in memory.
using System.Collections.Concurrent;
var b = WebApplication.CreateBuilder(args);
if (!args.Any(a => a.StartsWith("--urls"))) b.WebHost.UseUrls("http://127.0.0.1:8091");
var app = b.Build();
var mails = new ConcurrentQueue<object>();
var objs = new ConcurrentDictionary<string, byte[]>();
var containers = new ConcurrentDictionary<string, bool>();
var feed = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
app.MapPost("/mailgun/v3/{domain}/messages", async (string domain, HttpRequest r) => {
    var f = await r.ReadFormAsync();
    mails.Enqueue(new { domain, from = (string)f["from"], to = (string)f["to"], subject = (string)f["subject"], text = (string)f["text"], html = (string)f["html"] });
    return Results.Json(new { id = Guid.NewGuid().ToString(), message = "Queued. Thank you." });
});
app.MapGet("/mailgun/messages", () => Results.Json(mails.ToArray()));
app.MapPut("/cloudfiles/{acct}/{c}", (string acct, string c) => containers.TryAdd(acct + "/" + c, true) ? Results.StatusCode(201) : Results.StatusCode(202));
app.MapMethods("/cloudfiles/{acct}/{c}/{**o}", new[] { "PUT" }, async (string acct, string c, string o, HttpRequest r) => {
    var ms = new MemoryStream(); await r.Body.CopyToAsync(ms); objs[acct + "/" + c + "/" + o] = ms.ToArray(); return Results.StatusCode(201); });
app.MapGet("/cloudfiles/{acct}/{c}/{**o}", (string acct, string c, string o) => objs.TryGetValue(acct + "/" + c + "/" + o, out var d) ? Results.Bytes(d) : Results.NotFound());
app.MapDelete("/cloudfiles/{acct}/{c}/{**o}", (string acct, string c, string o) => objs.TryRemove(acct + "/" + c + "/" + o, out _) ? Results.NoContent() : Results.NotFound());
app.MapGet("/cloudfiles/{acct}/{c}", (string acct, string c) => {
    var p = acct + "/" + c + "/";
    if (!containers.ContainsKey(acct + "/" + c)) return Results.NotFound();
    return Results.Json(objs.Where(k => k.Key.StartsWith(p)).OrderBy(k => k.Key).Select(k => new { name = k.Key[p.Length..], bytes = k.Value.Length, content_type = "application/octet-stream" }));
});
app.MapDelete("/cloudfiles/{acct}/{c}", (string acct, string c) => containers.TryRemove(acct + "/" + c, out _) ? Results.NoContent() : Results.NotFound());
app.MapPost("/atomhopper/{**feedName}", async (string feedName, HttpRequest r) => {
    var body = await new StreamReader(r.Body).ReadToEndAsync(); feed.GetOrAdd(feedName, _ => new()).Enqueue(body);
    return Results.Content(body, "application/atom+xml", null, 201); });
app.MapGet("/atomhopper/{**feedName}", (string feedName) => Results.Json(feed.TryGetValue(feedName, out var q) ? q.ToArray() : Array.Empty<string>()));
app.Run();
