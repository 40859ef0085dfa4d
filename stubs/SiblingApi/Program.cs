// Stand-in for this service's API instance in another data centre (read by 004 SiblingAPIs/CloudBackup), written for
// this project. Here every data centre's records are in this machine's databases, so it answers the four reads that
// CloudBackup makes from them through this library, checking the caller's X-Auth-Token as the library does:
//   GET /{version}/agent/{id}, /{version}/backup-configuration/{id}, /{version}/backup/{id}, /{version}/backup/{id}/report
// A record the caller may not read, or that is not there, gets 404 {"error": message}.
// Run: dotnet run --project stubs/SiblingApi [-- config.yaml] (default: the example qbilling config), on 127.0.0.1:8092.
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.BackupConfigurations;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Utility;
using Newtonsoft.Json;

string root = AppContext.BaseDirectory;
while (!Directory.Exists(Path.Combine(root, "001_Dorrevio"))) root = Path.GetDirectoryName(root);
YamlConfManager.LoadYamlConfiguration(args.FirstOrDefault(a => a.EndsWith(".yaml"))
    ?? Path.Combine(root, "001_Dorrevio/src/Service/BillingTriggers/btriggers.yaml"));

var b = WebApplication.CreateBuilder(args);
if (!args.Any(a => a.StartsWith("--urls"))) b.WebHost.UseUrls("http://127.0.0.1:8092");
var app = b.Build();
var gate = new object();
var json = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, Error = (_, e) => e.ErrorContext.Handled = true };

// The library keeps the signed-in user on the thread, so requests are answered one at a time.
IResult Answer(HttpRequest r, Func<object> read)
{
    lock (gate)
    {
        try
        {
            if (AuthenticationManager.AuthenticateToken(r.Headers["X-Auth-Token"].ToString()) == null)
                return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            var record = read();
            return record == null ? Results.Json(new { error = "not found" }, statusCode: 404)
                : Results.Content(JsonConvert.SerializeObject(record, json), "application/json");
        }
        catch (Exception e)
        {
            return Results.Json(new { error = e.Message }, statusCode: 404);
        }
    }
}

app.MapGet("/{version}/agent/{id:int}", (int id, HttpRequest r) => Answer(r, () => MachineAgentDataAccess.GetMachineAgentByMachineId(id)));
app.MapGet("/{version}/backup-configuration/{id:int}", (int id, HttpRequest r) => Answer(r, () => new BackupConfigurationDataAccess().GetBackupConfiguration(id)));
app.MapGet("/{version}/backup/{id:int}", (int id, HttpRequest r) => Answer(r, () => new BackupDataAccess().GetBackup(id)));
app.MapGet("/{version}/backup/{id:int}/report", (int id, HttpRequest r) => Answer(r, () => new BackupDataAccess().GetCompletedBackupReport(id)));
app.Run();
