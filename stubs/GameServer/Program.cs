// Stand-in for the game's server (not the real one): it answers the launcher's public API over
// HTTPS on 127.0.0.1 with the test certificate cert.pfx, from the files of a data folder.
// Usage: GameServer [port, default 3443] [data folder, default data/ beside this file]
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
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

// The update: release/version.txt, the game files under release/game and, when present, the two
// launcher files under release/launcher, signed with the test key update-key.pem.
var release = Path.Combine(data, "release");
object Entry(string folder, string path)
{
    var file = Path.Combine(release, folder, path);
    return new
    {
        path,
        sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))),
        size = new FileInfo(file).Length,
        url = $"files/{folder}/" + string.Join('/', path.Split('/').Select(Uri.EscapeDataString))
    };
}

app.MapGet("/api/public/manifest", (HttpContext context) =>
{
    var game = Path.Combine(release, "game");
    var payload = JsonSerializer.Serialize(new
    {
        version = File.ReadAllText(Path.Combine(release, "version.txt")).Trim(),
        files = Directory.EnumerateFiles(game, "*", SearchOption.AllDirectories)
            .Select(file => Entry("game", Path.GetRelativePath(game, file).Replace('\\', '/'))),
        launcherFiles = new[] { "CartelLauncher.exe", "launcher-update.json" }
            .Where(name => File.Exists(Path.Combine(release, "launcher", name)))
            .Select(name => Entry("launcher", name))
    });
    using var key = ECDsa.Create();
    key.ImportFromPem(File.ReadAllText(Path.Combine(here, "update-key.pem")));
    // Folders count too, so removing a file also moves Last-Modified on.
    var releaseFolder = new DirectoryInfo(release);
    context.Response.GetTypedHeaders().LastModified = releaseFolder
        .EnumerateFileSystemInfos("*", SearchOption.AllDirectories).Append(releaseFolder).Max(entry => entry.LastWriteTimeUtc);
    return Results.Json(new
    {
        payload,
        signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256))
    });
});

app.MapGet("/api/public/files/{**path}", (string path) =>
    Path.Combine(release, path) is var file && File.Exists(file) ? Results.File(file) : Results.NotFound());

app.Run();

record Account(string Username, string Password, bool Banned);
