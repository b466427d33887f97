namespace QuaviLin;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Sous-processus pour les détections qui exigent la session
        // interactive de l'utilisateur.
        if (args.Length == 2 && args[0] == "--diagnostic")
        {
            Diagnostic.Executer(args[1]);
            return;
        }
        // A named mutex in the user's session lets a second launch see premiereInstance false and
        // leave. The diagnostic branch runs before it, so that sub-process can start while the
        // main instance holds the mutex.
        using var mutex = new Mutex(true, "Local\\QuaviLin", out bool premiereInstance);
        if (!premiereInstance)
        {
            MessageBox.Show("QuaviLin est déjà ouvert (regarde près de l'horloge).",
                "QuaviLin");
            return;
        }
        ApplicationConfiguration.Initialize();
        // Consentement obligatoire avant toute collecte.
        if (!Consentement.DejaAccepte())
        {
            if (!Consentement.Demander())
            {
                MessageBox.Show(
                    "Tu as refusé : le programme se ferme sans rien collecter.",
                    "QuaviLin");
                return;
            }
            // Consent is recorded only after acceptance. A refusal returns before any server call
            // or collection.
            Consentement.Enregistrer();
        }
        string? rappelMaj = null;
        try
        {
            using var api = new Api();
            var infos = Task.Run(() => api.Rpc("ac_infos", new { })).GetAwaiter().GetResult(); // Hors du contexte WinForms : pas d'interblocage.
            // A missing field counts as 0, so an empty answer triggers neither the forced update
            // nor the reminder.
            int min = infos?["version_min"]?.GetValue<int>() ?? 0;
            int dernière = infos?["version_derniere"]?.GetValue<int>() ?? 0;
            if (Version.Numero < min)
            {
                MessageBox.Show(
                    """
                    Cette version d'QuaviLin est trop ancienne.
                    Télécharge la nouvelle version sur la page qui va s'ouvrir.
                    """,
                    "Mise à jour obligatoire", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                FenetrePrincipale.Ouvrir($"{Api.Base}/anticheat");
                return;
            }
            if (Version.Numero < dernière)
                rappelMaj = $"Une nouvelle version est disponible sur {Api.Base}/anticheat";
        }
        catch (Exception e)
        {
            // Any failure here still opens the main window, with the reason shown as its reminder
            // line.
            rappelMaj = $"Serveur injoignable pour l'instant ({e.Message}). Vérifie ta connexion.";
        }
        Application.Run(new FenetrePrincipale(rappelMaj));
    }
}
