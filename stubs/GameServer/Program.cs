// Stand-in for the game's server (not the real one): it answers the launcher's public API over
// HTTPS on 127.0.0.1 with the test certificate cert.pfx, from the files of a data folder.
// Usage: GameServer [port, default 3443] [data folder, default data/ beside this file]
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text.Json;

var here = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .First(a => a.Key == "ProjectFolder").Value!;
var port = args.Length > 0 ? int.Parse(args[0]) : 3443;
var data = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(here, "data"));
var web = JsonSerializerOptions.Web;

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(Path.Combine(here, "cert.pfx"))));
var app = builder.Build();

// Accounts that logged in since the start, counted once each.
var online = new ConcurrentDictionary<string, bool>();

app.MapPost("/api/public/login", async (Account login) =>
{
    var accounts = JsonSerializer.Deserialize<Account[]>(
        await File.ReadAllTextAsync(Path.Combine(data, "accounts.json")), web)!;
    var account = accounts.FirstOrDefault(a => a.Username == login.Username);
    if (account is null || account.Password != login.Password) return Results.Unauthorized();
    if (account.Banned) return Results.StatusCode(403);
    online[account.Username] = true;
    return Results.Json(new { ok = true });
});

app.MapGet("/api/public/patchnotes", async () => Results.Text(
    "{\"notes\":" + await File.ReadAllTextAsync(Path.Combine(data, "notes.json")) + "}", "application/json"));

app.MapGet("/api/public/status", () => Results.Json(new { online = online.Count }));

app.Run();

record Account(string Username, string Password, bool Banned);
