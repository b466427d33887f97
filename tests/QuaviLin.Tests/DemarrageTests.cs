namespace QuaviLin.Tests;

// J3 : le contrôle de version au démarrage (Program.Main), consentement déjà donné.
public class DemarrageTests
{
    // Chaque démarrage sur un thread neuf, comme un nouveau processus (le mutex est à lui).
    private static Thread Demarrer()
    {
        // Runs the real Main with no arguments, so it goes through the mutex, consent and version
        // check.
        var main = typeof(Config).Assembly.EntryPoint!;
        var thread = new Thread(() => main.Invoke(null, [new string[0]])) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    [Fact]
    public void VersionMinimaleRappelEtServeurInjoignable()
    {
        var dossier = Path.Combine(Path.GetTempPath(), "quavilin-tests-" + Guid.NewGuid());
        using var config = Banc.Variable("XDG_CONFIG_HOME", dossier);
        // Consent is recorded first, so Main goes straight to the version check.
        Consentement.Enregistrer();
        var titre = "QuaviLin " + Config.Version;

        // Sous la version minimale : avertissement, puis le programme se ferme sans fenêtre principale.
        using (Banc.Regler(Banc.Admin.Replace("\"version_min\": 1", "\"version_min\": 6")))
        {
            var thread = Demarrer();
            var avertissement = Banc.Fenetre("Mise à jour obligatoire");
            Banc.Sur(avertissement, avertissement.Close);
            Assert.True(thread.Join(10000));
            // The data assumes the built version number is below 6. Main must return without
            // creating the main window.
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Text == titre);
        }

        // Sous la dernière version : rappel dans le journal.
        using (Banc.Regler(Banc.Admin.Replace("\"version_derniere\": 5", "\"version_derniere\": 6")))
            Assert.Contains("Une nouvelle version est disponible sur " + Config.PageAntiCheat, Fermer(Demarrer(), titre));

        // Serveur injoignable : la fenêtre s'ouvre quand même.
        using (Banc.Variable("QUAVILIN_SUPABASE_URL", "http://127.0.0.1:1"))
            Assert.Contains("Serveur injoignable pour l'instant", Fermer(Demarrer(), titre));

        Directory.Delete(dossier, true);
    }

    // Le journal de la fenêtre principale, puis sa fermeture.
    private static string Fermer(Thread thread, string titre)
    {
        var fenetre = Banc.Fenetre(titre);
        // Waiting for "Programme démarré" makes sure the startup lines, including the reminder,
        // are in the journal before it is returned.
        var journal = Banc.AttendreJournal(fenetre, "Programme démarré");
        Banc.Sur(fenetre, fenetre.Close);
        Assert.True(thread.Join(10000));
        return journal;
    }
}
