using System.IO;
using System.Net.Http;
using System.Security;
using System.Text.Json;

namespace ElveNo;

/// <summary>
/// Lecture des notes de version publiees par le serveur.
///
/// Pour eviter qu’un manifeste officiel soit utilise contre un serveur
/// pirate (ou l’inverse), on resoud d’abord manifestUrl depuis
/// launcher-update.json, on verifie qu’il fait partie des serveurs publics listes
/// par l’app, puis on appelle son endpoint /api/public/patchnotes.
/// </summary>
static class LauncherNewsService
{
    /// <summary>
    /// Reads manifestUrl from the local launcher-update.json, checks its host against the approved
    /// servers, then fetches that server's release notes; throws if the file is missing, the
    /// address is refused or the response is not a success.
    /// </summary>
    public static async Task<List<LauncherNote>> GetNotesAsync()
    {
        string updatePath = Path.Combine(AppContext.BaseDirectory, "launcher-update.json");
        if (!File.Exists(updatePath))
            throw new InvalidOperationException("Configuration du serveur absente.");

        string manifestText;
        using (JsonDocument config = JsonDocument.Parse(await File.ReadAllBytesAsync(updatePath)))
            manifestText = config.RootElement.GetProperty("manifestUrl").GetString();

        // The address must be absolute, on an approved server and carry no user:password part; any
        // failure raises SecurityException before a request is sent.
        if (!Uri.TryCreate(manifestText, UriKind.Absolute, out Uri manifestUri)
            || !LauncherHttp.IsAllowedServer(manifestUri)
            || !string.IsNullOrEmpty(manifestUri.UserInfo))
            throw new SecurityException("L’adresse du serveur n’est pas autorisée.");

        Uri notesUri = new Uri(manifestUri.GetLeftPart(UriPartial.Authority) + "/api/public/patchnotes");
        using HttpClient http = LauncherHttp.Create(notesUri, TimeSpan.FromSeconds(8));
        using HttpResponseMessage response = await http.GetAsync(notesUri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        List<LauncherNote> notes = new List<LauncherNote>();
        using JsonDocument json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // A missing "notes" property throws; an empty array yields an empty list.
        foreach (JsonElement item in json.RootElement.GetProperty("notes").EnumerateArray())
        {
            notes.Add(new LauncherNote(Field("version"), Field("title"), Field("date"), Field("body")));

            // A missing or null field becomes an empty string, so a sparse note is still added
            // instead of failing the whole list.
            string Field(string name)
            {
                return item.TryGetProperty(name, out JsonElement value) ? value.GetString() ?? "" : "";
            }
        }
        return notes;
    }
}
