/*
 * Runs full updates by writing release files into the fixture's data folder, which the server
 * reads on every request. Each run starts the built launcher as a separate process and then
 * inspects the game folder it filled. A second pass changes one file and deletes another to check
 * that only the changed file is fetched and the removed one is deleted. Another test swaps the
 * trusted public key and expects the correctly signed manifest to be refused.
 */
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography;

namespace ElveNo.Tests;

[Collection("server")]
public sealed class UpdateTests(ServerFixture server)
{
    private string Release(string path) => Path.Combine(server.Data, "release", path);

    [Fact]
    public async Task UpdateFillsTheGameFolderThenFetchesOnlyTheChangedFileAndDeletesTheRemovedOne()
    {
        Write(Release("version.txt"), "1.0");
        Write(Release("game/a.txt"), "a");
        Write(Release("game/cartes/b.txt"), "b");
        Write(Release("game/c.txt"), "c");
        // The game folder sits inside the fixture's data folder, so Dispose removes it with the
        // rest.
        var game = Path.Combine(server.Data, "jeu");

        await RunUpdateAsync(game);
        Assert.Equal("b", File.ReadAllText(Path.Combine(game, "cartes/b.txt")));
        // The installed-state file records what was applied, which is why the next availability
        // check reports no update.
        Assert.True(File.Exists(Path.Combine(game, ".evderix-installed.json")));
        Assert.False(await LauncherUpdateService.IsUpdateAvailableAsync(game));

        // New content changes a.txt's SHA-256 in the manifest, and the deletion drops c.txt from
        // it and moves the release folder's Last-Modified forward.
        Write(Release("game/a.txt"), "a2");
        File.Delete(Release("game/c.txt"));
        var output = await RunUpdateAsync(game);
        // Progress lines name each file fetched, so b.txt missing from the output shows the
        // unchanged file was skipped.
        Assert.Contains("a.txt", output);
        Assert.DoesNotContain("b.txt", output);
        Assert.Equal("a2", File.ReadAllText(Path.Combine(game, "a.txt")));
        Assert.False(File.Exists(Path.Combine(game, "c.txt")));
        Assert.False(Directory.Exists(Path.Combine(game, ".evderix-update-staging")));
    }

    [Fact]
    public async Task ManifestSignedWithAnotherKeyIsRefused()
    {
        Write(Release("version.txt"), "1.0");
        Write(Release("game/a.txt"), "a");
        var key = Environment.GetEnvironmentVariable("LAUNCHER_UPDATE_PUBLIC_KEY");
        // A fresh P-256 key cannot verify a signature made with the server's key.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Environment.SetEnvironmentVariable("LAUNCHER_UPDATE_PUBLIC_KEY", other.ExportSubjectPublicKeyInfoPem());
        try
        {
            // The manifest is valid apart from the key, so the only reason for refusal is the
            // signature check.
            var refused = await Assert.ThrowsAsync<SecurityException>(() => LauncherUpdateService.CheckForUpdatesAsync(
                Path.Combine(server.Data, "jeu"), new Progress<UpdateProgress>()));
            Assert.Equal("Signature du manifeste invalide : mise à jour refusée.", refused.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("LAUNCHER_UPDATE_PUBLIC_KEY", key);
        }
    }

    private static void Write(string path, string text)
    {
        // Parent folders such as game/cartes are created first because WriteAllText does not
        // create them.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Runs the launcher's update command with stubs/ on PATH, as README does, and returns what it
    /// printed once both the launcher and the apply helper it started have exited.
    /// </summary>
    private static async Task<string> RunUpdateAsync(string game)
    {
        // Launcher.dll is started through dotnet from the test output folder, where
        // launcher-update.json points at the server.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Launcher.dll"), "update", game])
        {
            RedirectStandardOutput = true
        };
        // stubs comes first so it is searched before the inherited PATH entries.
        start.Environment["PATH"] = Path.Combine(ServerFixture.Root, "stubs") + Path.PathSeparator + start.Environment["PATH"];
        using var launcher = Process.Start(start)!;
        // The helper inherits the launcher's output, so it closes when both are done.
        var output = await launcher.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromMinutes(2));
        await launcher.WaitForExitAsync();
        Assert.Equal(0, launcher.ExitCode);
        Assert.Contains("Installation de la mise à jour lancée", output);
        return output;
    }
}
