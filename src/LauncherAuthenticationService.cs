/*
 * Checks a username and password against the login endpoint of the server named in
 * launcher-update.json and returns normally only when the server accepts them. The manifest URL is
 * read from beside the executable, checked against LauncherHttp.IsAllowedServer, and reduced to
 * its authority to build the login URL. The request goes through a LauncherHttp client. Every
 * failure surfaces as an exception carrying a French user-facing message.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ElveNo;

internal static class LauncherAuthenticationService
{
    public static async Task ValidateCredentialsAsync(string username, string password)
    {
        var configPath = Path.Combine(AppContext.BaseDirectory, "launcher-update.json");
        if (!File.Exists(configPath))
        {
            throw new InvalidOperationException("Configuration du serveur absente. Réinstalle le launcher.");
        }

        Uri manifestUri;
        try
        {
            using var document = JsonDocument.Parse(await File.ReadAllBytesAsync(configPath));
            // A missing property or a non-string value throws here and is wrapped by the generic
            // catch below.
            var manifestText = document.RootElement.GetProperty("manifestUrl").GetString();
            // Embedded user info is rejected as well, so a manifest URL with credentials in it
            // fails the same check.
            if (!Uri.TryCreate(manifestText, UriKind.Absolute, out var parsedManifestUri) ||
                !LauncherHttp.IsAllowedServer(parsedManifestUri) ||
                !string.IsNullOrEmpty(parsedManifestUri.UserInfo))
            {
                throw new SecurityException("Connexion bloquée : le serveur doit fournir une URL HTTPS pour protéger ton mot de passe.");
            }

            manifestUri = parsedManifestUri;
        }
        catch (SecurityException)
        {
            // Rethrown as is, so the generic catch below does not wrap it as a configuration
            // error.
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Configuration de connexion invalide.", ex);
        }

        var authUri = new Uri(manifestUri.GetLeftPart(UriPartial.Authority) + "/api/public/login");
        using var http = LauncherHttp.Create(authUri, TimeSpan.FromSeconds(15));
        using var request = new HttpRequestMessage(HttpMethod.Post, authUri)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new { username, password }),
                Encoding.UTF8,
                "application/json")
        };

        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request);
        }
        catch (TaskCanceledException ex)
        {
            throw new InvalidOperationException("Le serveur de connexion ne répond pas.", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("Connexion sécurisée au serveur impossible.", ex);
        }

        using var _ = response;
        // 401 and 403 are tested before the generic success check so each gets its own message.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new InvalidOperationException("Identifiant ou mot de passe incorrect.");
        }
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new InvalidOperationException("Ce compte est banni.");
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Le serveur de connexion a répondu avec le code {(int)response.StatusCode}.");
        }

        using var responseDocument = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
        // A 2xx alone is not enough: the body must hold a true "ok". A non-JSON body throws
        // JsonException unwrapped, and a non-boolean "ok" throws from GetBoolean.
        if (!responseDocument.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
        {
            throw new InvalidOperationException("Le compte n’a pas pu être authentifié.");
        }
    }
}
