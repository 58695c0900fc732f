/*
 * Calls the login, notes and status services directly against the shared server. It also checks
 * that a manifest URL off the pinned endpoint is refused.
 */
using System.Security;

namespace ElveNo.Tests;

[Collection("server")]
public sealed class ServiceTests(ServerFixture server)
{
    [Fact]
    public async Task LoginIsAcceptedAndWrongPasswordAndBanGetTheirMessages()
    {
        await LauncherAuthenticationService.ValidateCredentialsAsync("alice", "pw");
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(
            () => LauncherAuthenticationService.ValidateCredentialsAsync("alice", "non"));
        Assert.Equal("Identifiant ou mot de passe incorrect.", wrong.Message);
        var banned = await Assert.ThrowsAsync<InvalidOperationException>(
            () => LauncherAuthenticationService.ValidateCredentialsAsync("bruno", "pw"));
        Assert.Equal("Ce compte est banni.", banned.Message);
    }

    [Fact]
    public async Task NotesAreReadAndMissingFieldsComeEmpty()
    {
        // Record equality compares each note field by field, including the empty strings that
        // missing fields become.
        Assert.Equal(
            [new LauncherNote("1.1", "Donjons", "2026-12-01", "Nord"), new LauncherNote("1.0", "Lancement", "", "")],
            await LauncherNewsService.GetNotesAsync());
    }

    [Fact]
    public async Task StatusCountsEachAccountThatLoggedInOnce()
    {
        // The count is read first because other tests have already logged accounts in; since the
        // server counts each username once, two logins add one.
        var before = await LauncherPublicStatusService.GetOnlineCountAsync();
        await LauncherAuthenticationService.ValidateCredentialsAsync("carol", "pw");
        await LauncherAuthenticationService.ValidateCredentialsAsync("carol", "pw");
        Assert.Equal(before + 1, await LauncherPublicStatusService.GetOnlineCountAsync());
    }

    [Fact]
    public async Task ManifestUrlOffThePinIsRefusedBeforeAnyRequest()
    {
        var port = Environment.GetEnvironmentVariable("LAUNCHER_SERVER_PORT");
        try
        {
            // The URLs differ from the pin in turn by host name, by plain http and by embedded
            // credentials, and each must throw.
            foreach (var url in new[] { $"https://localhost:{port}/", $"http://127.0.0.1:{port}/", $"https://u:p@127.0.0.1:{port}/" })
            {
                ServerFixture.WriteConfig(url);
                await Assert.ThrowsAsync<SecurityException>(LauncherNewsService.GetNotesAsync);
            }
        }
        finally
        {
            // The real URL is written back even when an assertion fails, so later tests in the
            // collection still reach the server.
            ServerFixture.WriteConfig(server.ManifestUrl);
        }
    }
}
