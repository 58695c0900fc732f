/*
 * Sets up one shared test environment. It writes account and note data into a fresh temporary
 * folder, exports the server certificate's SHA-256 and the update public key through environment
 * variables, picks a free loopback port and writes launcher-update.json beside the test binaries.
 * It then runs the server project with dotnet and blocks until the port accepts a connection.
 * These variables and the config file belong to the whole test process, so any test that changes
 * them must restore them. Dispose kills the server and deletes the data folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ElveNo.Tests;

/// <summary>
/// Starts the stand-in server on a free loopback port with a data folder of its own, and points the
/// launcher's settings and its launcher-update.json at it.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string Stub = Path.Combine(Root, "stubs", "GameServer");
    public string Data { get; } = Directory.CreateTempSubdirectory("launcher-data-").FullName;
    public string ManifestUrl { get; }
    private readonly Process _server;

    public ServerFixture()
    {
        // Two accounts exist so the status test can log in with one the login test does not use;
        // accounts without "banned" deserialize to false.
        File.WriteAllText(Path.Combine(Data, "accounts.json"), """
            [{"username":"alice","password":"pw"},{"username":"carol","password":"pw"},
             {"username":"bruno","password":"pw","banned":true}]
            """);
        // The second note leaves out date and body on purpose; the notes test expects empty
        // strings for them.
        File.WriteAllText(Path.Combine(Data, "notes.json"), """
            [{"version":"1.1","title":"Donjons","date":"2026-12-01","body":"Nord"},{"version":"1.0","title":"Lancement"}]
            """);

        // The pinned value is the upper-case hex SHA-256 of the certificate's raw DER bytes.
        using (var cert = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(Stub, "cert.pfx"), null))
        {
            Environment.SetEnvironmentVariable("LAUNCHER_SERVER_CERT_SHA256", Convert.ToHexString(SHA256.HashData(cert.RawData)));
        }
        // The public key comes from the same private PEM the server signs manifests with, so valid
        // signatures verify.
        Environment.SetEnvironmentVariable("LAUNCHER_UPDATE_PUBLIC_KEY", PublicKeyOf(Path.Combine(Stub, "update-key.pem")));
        // Port 0 lets the system choose a free port, and the listener is stopped at once so the
        // server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // An IP literal is used because the pin check rejects a host name such as localhost.
        Environment.SetEnvironmentVariable("LAUNCHER_SERVER_IP", "127.0.0.1");
        Environment.SetEnvironmentVariable("LAUNCHER_SERVER_PORT", port.ToString());
        ManifestUrl = $"https://127.0.0.1:{port}/api/public/manifest";
        WriteConfig(ManifestUrl);

        // The server is run with --no-build, so it must use the build configuration the tests were
        // built with.
        var configuration = typeof(ServerFixture).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        _server = Process.Start("dotnet",
            ["run", "--no-build", "-c", configuration, "--project", Stub, "--", port.ToString(), Data]);
        // Polls every 200 ms; the exception filter lets the SocketException escape after 60
        // seconds, so a server that never starts fails the fixture instead of hanging it.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(200))
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline) { }
        }
    }

    public static string PublicKeyOf(string privateKeyPem)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(privateKeyPem));
        return key.ExportSubjectPublicKeyInfoPem();
    }

    public static void WriteConfig(string manifestUrl) => File.WriteAllText(
        Path.Combine(AppContext.BaseDirectory, "launcher-update.json"), $$"""{"manifestUrl": "{{manifestUrl}}"}""");

    public void Dispose()
    {
        // dotnet run starts the server as a child process, so the whole tree is killed to free the
        // port.
        _server.Kill(entireProcessTree: true);
        Directory.Delete(Data, recursive: true);
    }

    /// <summary>
    /// Walks up one folder at a time; at the file-system root GetDirectoryName returns null and
    /// Path.Combine throws, so the walk cannot loop forever.
    /// </summary>
    private static string FindRoot(string folder) =>
        Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder)!);
}

/// <summary>
/// Test classes in the "server" collection share one fixture instance and do not run in parallel
/// with each other.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
