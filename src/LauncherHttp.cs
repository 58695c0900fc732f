/*
 * Builds HttpClients that talk only to one pinned HTTPS host and port and accept its certificate
 * only by SHA-256 fingerprint. The host, port and fingerprint come from environment variables or
 * built-in defaults, re-read on every access. Create rejects other endpoints up front, and its
 * validation callback rechecks each request's URI before comparing fingerprints.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ElveNo;

internal static class LauncherHttp
{
    // The build's pinned server; LAUNCHER_SERVER_IP, LAUNCHER_SERVER_PORT and
    // LAUNCHER_SERVER_CERT_SHA256 point the pin elsewhere, read at each use.
    private static string TestServerIp =>
        Environment.GetEnvironmentVariable("LAUNCHER_SERVER_IP") ?? "203.0.113.10";
    /// <summary>
    /// A set but non-numeric value makes int.Parse throw on every access.
    /// </summary>
    private static int TestServerPort =>
        Environment.GetEnvironmentVariable("LAUNCHER_SERVER_PORT") is { } port ? int.Parse(port) : 3443;
    private static string TestServerCertificateSha256 =>
        Environment.GetEnvironmentVariable("LAUNCHER_SERVER_CERT_SHA256") ??
        "EDC6AB3E9BD3C390DB6D23ADF9BB8E8D53CCC9207F7C5FDB2C61B40E6B8E3527";

    public static HttpClient Create(Uri endpoint, TimeSpan timeout)
    {
        if (!IsAllowedServer(endpoint))
        {
            throw new InvalidOperationException("L’adresse du serveur Nordhaven ne correspond pas au build de test.");
        }

        // Redirects are turned off, so a response cannot move the request to another host.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback =
                (request, certificate, _, errors) =>
                {
                    var requestUri = request?.RequestUri;
                    // The request must still target the exact scheme, host and port the client was
                    // created for.
                    if (certificate is null ||
                        requestUri is null ||
                        requestUri.Scheme != Uri.UriSchemeHttps ||
                        !IsAllowedServer(requestUri) ||
                        !SameEndpoint(endpoint, requestUri))
                    {
                        return false;
                    }

                    // Trust rests on this fingerprint alone; the chain and policy errors passed in
                    // are not consulted.
                    var actual = SHA256.HashData(certificate.GetRawCertData());
                    var expected = Convert.FromHexString(TestServerCertificateSha256);
                    return CryptographicOperations.FixedTimeEquals(actual, expected);
                }
        };

        return new HttpClient(handler) { Timeout = timeout };
    }

    public static bool IsAllowedServer(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps &&
        string.Equals(uri.Host, TestServerIp, StringComparison.OrdinalIgnoreCase) &&
        uri.Port == TestServerPort;

    private static bool SameEndpoint(Uri expected, Uri actual)
    {
        return string.Equals(expected.Scheme, actual.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(expected.Host, actual.Host, StringComparison.OrdinalIgnoreCase) &&
               expected.Port == actual.Port;
    }
}
