/*
 * Fetches the public count of online players. It reads manifestUrl from launcher-update.json
 * beside the executable and checks that it is an absolute URI accepted by
 * LauncherHttp.IsAllowedServer with no user info. It then calls /api/public/status on that server
 * and returns its "online" integer, throwing on any failure.
 */
using System.IO;
using System.Net.Http;
using System.Security;
using System.Text.Json;

namespace ElveNo;

/// <summary>
/// Compteur public de joueurs connectes.
/// Meme logique que LauncherNewsService : on resoud manifestUrl depuis
/// launcher-update.json (config locale), on verifie qu’il pointe vers un
/// serveur public liste par l’app, puis on appelle /api/public/status.
/// </summary>
static class LauncherPublicStatusService
{
    public static async Task<int> GetOnlineCountAsync()
    {
        string updatePath = Path.Combine(AppContext.BaseDirectory, "launcher-update.json");
        if (!File.Exists(updatePath))
            throw new InvalidOperationException("Configuration du serveur absente.");

        string manifestText;
        using (JsonDocument config = JsonDocument.Parse(await File.ReadAllBytesAsync(updatePath)))
            manifestText = config.RootElement.GetProperty("manifestUrl").GetString();

        if (!Uri.TryCreate(manifestText, UriKind.Absolute, out Uri manifestUri)
            || !LauncherHttp.IsAllowedServer(manifestUri)
            || !string.IsNullOrEmpty(manifestUri.UserInfo))
            throw new SecurityException("L’adresse du serveur de statut n’est pas autorisée.");

        Uri statusUri = new Uri(manifestUri.GetLeftPart(UriPartial.Authority) + "/api/public/status");
        using HttpClient http = LauncherHttp.Create(statusUri, TimeSpan.FromSeconds(8));
        using HttpResponseMessage response = await http.GetAsync(statusUri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        using JsonDocument json = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
        // A missing field, a non-integer or out-of-Int32 value, or a negative number is rejected;
        // zero passes.
        if (!json.RootElement.TryGetProperty("online", out JsonElement raw) || !raw.TryGetInt32(out int online) || online < 0)
            throw new InvalidDataException("Le serveur a renvoyé un compteur de joueurs invalide.");
        return online;
    }
}
