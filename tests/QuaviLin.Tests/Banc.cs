using System.Text.Json.Nodes;

namespace QuaviLin.Tests;

// Le banc d'essai : le stand-in de stubs/serveur, lancé avant les tests (adresses dans les
// variables QUAVILIN_*), et les fenêtres de QuaviLin sur leur propre thread d'interface.
internal static class Banc
{
    public const string Admin = """
        { "version_min": 1, "version_derniere": 5,
          "signatures": [ { "id": 1, "type": "processus", "valeur": "uac-test-triche.exe" } ],
          "matchs": [
            { "id": "m-1", "contexte": "ladder", "titre": "Ladder ouvert", "format": "2v2", "date": null, "selectionne": true },
            { "id": "m-2", "contexte": "cup", "titre": "Cup programmée", "format": "4v4", "date": "2999-01-01T20:00:00Z", "selectionne": true },
            { "id": "m-3", "contexte": "gather", "titre": "Gather sans moi", "format": "5v5", "date": null, "selectionne": false } ] }
        """;

    /// <summary>
    /// Resolved once, when the type is first used. Chercher walks up parent folders from the test
    /// output folder until it finds stubs/serveur/donnees.json, and throws past the root.
    /// </summary>
    private static readonly string Donnees = Chercher(AppDomain.CurrentDomain.BaseDirectory);

    private static string Chercher(string? dossier) =>
        dossier is null ? throw new FileNotFoundException("stubs/serveur/donnees.json")
        : File.Exists(Path.Combine(dossier, "stubs/serveur/donnees.json")) ? Path.Combine(dossier, "stubs/serveur/donnees.json")
        : Chercher(Path.GetDirectoryName(dossier.TrimEnd('/')));

    // Ce que règlent les admins du site, le temps d'un test.
    public static IDisposable Regler(string json)
    {
        // The previous file text is restored on Dispose. Overlapping uses must be disposed in
        // reverse order, or an older state comes back.
        var avant = File.ReadAllText(Donnees);
        File.WriteAllText(Donnees, json);
        return new Rendu(() => File.WriteAllText(Donnees, avant));
    }

    // Une variable d'environnement changée le temps d'un test.
    public static IDisposable Variable(string nom, string? valeur)
    {
        var avant = Environment.GetEnvironmentVariable(nom);
        Environment.SetEnvironmentVariable(nom, valeur);
        return new Rendu(() => Environment.SetEnvironmentVariable(nom, avant));
    }

    /// <summary>
    /// Runs the given restore action on each Dispose call.
    /// </summary>
    private sealed class Rendu(Action rendre) : IDisposable
    {
        public void Dispose() => rendre();
    }

    // Un programme de la liste de signatures qui tourne : une copie de sleep nommée uac-test-triche.
    public static IDisposable Triche()
    {
        var dossier = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quavilin-tests-" + Guid.NewGuid())).FullName;
        // The copy's name is what the process scan sees. This needs /bin/sleep on the machine.
        File.Copy("/bin/sleep", Path.Combine(dossier, "uac-test-triche"));
        var processus = System.Diagnostics.Process.Start(Path.Combine(dossier, "uac-test-triche"), "60")!;
        // The process is killed before its folder is deleted, because its executable lives there.
        return new Rendu(() => { processus.Kill(); processus.Dispose(); Directory.Delete(dossier, true); });
    }

    // Le joueur clique « Autoriser » sur la page de connexion du site.
    public static async Task Autoriser(string demande, string pseudo)
    {
        using var http = new HttpClient();
        var formulaire = new FormUrlEncodedContent(new Dictionary<string, string> { ["demande"] = demande, ["pseudo"] = pseudo });
        var page = await (await http.PostAsync(Config.PageAntiCheat + "/connexion", formulaire)).Content.ReadAsStringAsync();
        Assert.Contains("Autorisé", page);
    }

    // Une session ouverte comme le fait le programme : demande, autorisation, attente.
    public static async Task<string> Session(Api api, string pseudo)
    {
        // The same secret must be sent to ac_attendre_demande below, or the wait is not matched to
        // this request.
        var demande = (await api.Rpc("ac_creer_demande", new { p_secret = "secret", p_jeux = 5, p_version = 2, p_systeme = "test" }))!["demande"]!.GetValue<string>();
        await Autoriser(demande, pseudo);
        JsonNode? etat = await api.Rpc("ac_attendre_demande", new { p_demande = demande, p_secret = "secret" });
        return etat!["token"]!.GetValue<string>();
    }

    // Mono lie le contexte de synchronisation de WinForms au premier thread d'interface (ses
    // « await » y reprennent) : les interfaces des tests passent l'une après l'autre par ce
    // thread STA, qui le crée avant tout autre.
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> AFaire = [];

    /// <summary>
    /// The consumer thread starts first, and an empty Control is created on it and waited for. This
    /// makes it the first UI thread, before any test form.
    /// </summary>
    static Banc()
    {
        var file = AFaire;
        // A background thread does not keep the test run alive. Actions run one at a time, in the
        // order added.
        var thread = new Thread(() => { foreach (var action in file.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Lancer(() => new Control().Dispose()).Wait();
    }

    public static Task Lancer(Action action)
    {
        // An exception from the action comes back through the task. A task that never ends means
        // an earlier action, such as Application.Run, still holds the thread.
        var fin = new TaskCompletionSource<bool>();
        AFaire.Add(() =>
        {
            try { action(); fin.SetResult(true); }
            catch (Exception e) { fin.SetException(e); }
        });
        return fin.Task;
    }

    // Attend qu'une condition donne un résultat (20 s au plus).
    public static T Attendre<T>(Func<T?> condition, string quoi) where T : class
    {
        // Polls every 200 ms for at most 20 s. The condition runs on the calling thread, so reads
        // of controls go through Sur.
        var limite = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < limite)
        {
            if (condition() is { } resultat) return resultat;
            Thread.Sleep(200);
        }
        throw new TimeoutException("Jamais vu : " + quoi);
    }

    public static Form Fenetre(string titre) => Attendre(() =>
    {
        // Forms that are created but not yet shown are skipped.
        try { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == titre && f.Visible); }
        catch (InvalidOperationException) { return null; } // liste modifiée pendant la lecture
    }, "la fenêtre " + titre);

    // Le texte d'une boîte de message de Mono, qu'elle dessine elle-même.
    public static string Message(Form boite) =>
        (string)boite.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(boite);

    /// <summary>
    /// Invoke runs f on the control's UI thread and blocks until it returns. Exceptions reach the
    /// caller.
    /// </summary>
    public static T Sur<T>(Control c, Func<T> f) => (T)c.Invoke(f);

    public static void Sur(Control c, Action a) => c.Invoke(a);

    /// <summary>
    /// All descendants depth-first, each child before its own children. The root itself is not
    /// included.
    /// </summary>
    public static IEnumerable<Control> Controles(Control c) => c.Controls.Cast<Control>().SelectMany(e => Controles(e).Prepend(e));

    /// <summary>
    /// Throws unless the form holds exactly one ListBox.
    /// </summary>
    public static string Journal(Form f) => Sur(f, () => string.Join("\n", Controles(f).OfType<ListBox>().Single().Items.Cast<string>()));

    // Attend une ligne du journal de la fenêtre principale ; retourne tout le journal.
    public static string AttendreJournal(Form f, string texte) =>
        Attendre(() => Journal(f) is var j && j.Contains(texte) ? j : null, "« " + texte + " » au journal");

    /// <summary>
    /// Throws unless exactly one button carries that text.
    /// </summary>
    public static void Cliquer(Control racine, string texte) =>
        Sur(racine, () => Controles(racine).OfType<Button>().Single(b => b.Text == texte).PerformClick());
}
