/*
 * Parses one command from the arguments, awaits the matching launcher service once, prints the
 * outcome and returns 0; any other argument shape prints the usage text and returns 1. Failures
 * are handled in one place: an exception from any service is caught, its message goes to standard
 * error and the exit code is 1. The update command passes a nested reporter that prints each
 * progress report as a line.
 */
namespace ElveNo;

/// <summary>
/// Console start of the launcher: one typed command a run, answers in French.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The closing quotes set how much indentation the raw string drops, so the printed text starts
    /// flush at "Utilisation".
    /// </summary>
    private const string Usage = """
        Utilisation :
          login <identifiant> <mot de passe>   vérifier un compte
          notes                                lire les notes de version
          status                               voir le nombre de joueurs en ligne
          check <dossier du jeu>               savoir si une mise à jour est disponible
          update <dossier du jeu>              installer la mise à jour
        """;

    public static async Task<int> Main(string[] args)
    {
        try
        {
            // List patterns match the exact number of arguments, so "login x" with two elements or
            // "notes extra" misses every case and reaches the usage branch.
            switch (args)
            {
                case ["login", var username, var password]:
                    // The call returns no value here; success means no exception, while a wrong
                    // password or a ban throws and its message is printed by the catch below.
                    await LauncherAuthenticationService.ValidateCredentialsAsync(username, password);
                    Console.WriteLine($"Connexion réussie : bienvenue, {username} !");
                    return 0;
                case ["notes"]:
                    foreach (var note in await LauncherNewsService.GetNotesAsync())
                    {
                        Console.WriteLine($"{note.Version} – {note.Title} ({note.Date})\n{note.Body}\n");
                    }
                    return 0;
                case ["status"]:
                    Console.WriteLine($"Joueurs en ligne : {await LauncherPublicStatusService.GetOnlineCountAsync()}");
                    return 0;
                // The folder is made absolute against the current directory before it reaches the
                // service.
                case ["check", var gameRoot]:
                    Console.WriteLine(await LauncherUpdateService.IsUpdateAvailableAsync(Path.GetFullPath(gameRoot))
                        ? "Une mise à jour est disponible."
                        : "Le jeu est à jour.");
                    return 0;
                case ["update", var gameRoot]:
                    var result = await LauncherUpdateService.CheckForUpdatesAsync(Path.GetFullPath(gameRoot), new ConsoleProgress());
                    // On ApplyStarted the launcher exits so the helper can replace the files.
                    Console.WriteLine(result.State == UpdateState.ApplyStarted
                        ? "Installation de la mise à jour lancée : le launcher se ferme."
                        : "Le jeu est à jour.");
                    return 0;
                default:
                    Console.WriteLine(Usage);
                    return 1;
            }
        }
        catch (Exception ex)
        {
            // Only the message is shown, which is why the services throw French user-facing texts.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Prints each progress report at once, in order: percent, file and speed.
    /// </summary>
    private sealed class ConsoleProgress : IProgress<UpdateProgress>
    {
        /// <summary>
        /// Percent is right-aligned to three characters and the speed is divided by 1024, so
        /// 1048576 bytes per second prints as 1024 Ko/s.
        /// </summary>
        public void Report(UpdateProgress value) => Console.WriteLine(
            $"{value.Percent,3} %  {value.CurrentFile}  {value.BytesPerSecond / 1024} Ko/s  {value.Message}");
    }
}
