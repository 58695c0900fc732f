namespace ElveNo;

/// <summary>
/// Console start of the launcher: one typed command a run, answers in French.
/// </summary>
internal static class Program
{
    private const string Usage = """
        Utilisation :
          login <identifiant> <mot de passe>   vérifier un compte
          notes                                lire les notes de version
          status                               voir le nombre de joueurs en ligne
        """;

    public static async Task<int> Main(string[] args)
    {
        try
        {
            switch (args)
            {
                case ["login", var username, var password]:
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
                default:
                    Console.WriteLine(Usage);
                    return 1;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
