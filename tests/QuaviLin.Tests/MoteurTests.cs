using System.Reflection;
using QuaviLin.Detections;

namespace QuaviLin.Tests;

// J5, J7, J8 : le moteur de surveillance contre le stand-in.
public class MoteurTests
{
    // Lance le moteur jusqu'à son arrêt (ou la durée donnée) ; retourne son journal, ses arrêts et ses états de match.
    private static async Task<(List<string> journal, List<string> arrets, List<string?> matchs)> Executer(Moteur moteur, int secondes)
    {
        var journal = new List<string>();
        var arrets = new List<string>();
        var matchs = new List<string?>();
        // Handlers are attached before Executer, so no startup line is missed.
        moteur.Journal += journal.Add;
        moteur.SessionTerminee += arrets.Add;
        moteur.EtatMatch += (actif, contexte) => matchs.Add(actif ? contexte : null);
        // The token cancels after the given time. Executer may return earlier on its own when the
        // session ends.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(secondes));
        await moteur.Executer(stop.Token);
        return (journal, arrets, matchs);
    }

    [Fact]
    public async Task Surveillance_SignaleUneFoisEtAfficheLeMatch()
    {
        using var admin = Banc.Regler(Banc.Admin);
        using var triche = Banc.Triche();
        using var api = new Api();
        var moteur = new Moteur(api, await Banc.Session(api, "Surveille"));
        var (journal, arrets, matchs) = await Executer(moteur, 8);

        Assert.Empty(arrets);
        Assert.Contains("Liste des signatures chargée (1).", journal);
        Assert.Equal("ladder", matchs.First());
        Assert.Contains("Match en cours détecté (ladder) : captures d'écran activées.", journal);
        // Exactly one line: repeated scans during the 8 s run report the process once.
        Assert.Single(journal, "Signalé : uac-test-triche.exe");

        // La même détection dans les 30 minutes n'est pas renvoyée.
        var signaler = typeof(Moteur).GetMethod("Signaler", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Signaler is private and called by reflection. Renaming it breaks this test.
        await (Task)signaler.Invoke(moteur, [new List<Detection> { new("signature", 1, "uac-test-triche.exe") }, CancellationToken.None]);
        Assert.Single(journal, "Signalé : uac-test-triche.exe");

        // Un envoi qui échoue ne compte pas : la détection part au suivant.
        var vpn = new List<Detection> { new("vpn", null, "tun0") };
        using (var coupee = Coupee())
        {
            ChampApi.SetValue(moteur, coupee);
            // The failure surfaces as an exception, and the detection is not remembered as sent,
            // so the retry below reports it.
            await Assert.ThrowsAnyAsync<Exception>(() => (Task)signaler.Invoke(moteur, [vpn, CancellationToken.None]));
        }
        ChampApi.SetValue(moteur, api);
        await (Task)signaler.Invoke(moteur, [vpn, CancellationToken.None]);
        Assert.Contains("Signalé : VPN / adaptateur virtuel actif (tun0).", journal);
    }

    [Fact]
    public async Task Signatures_RechargeesApresUneCoupure()
    {
        using var admin = Banc.Regler(Banc.Admin);
        using var api = new Api();
        using var coupee = Coupee();
        var moteur = new Moteur(coupee, await Banc.Session(api, "Coupure"));
        // The working connection comes back after 2 s. The 35 s run leaves room for the signatures
        // to be reloaded after that.
        _ = Task.Delay(2000).ContinueWith(_ => ChampApi.SetValue(moteur, api)); // la connexion revient
        var (journal, _, _) = await Executer(moteur, 35);
        Assert.Contains("Liste des signatures chargée (1).", journal);
    }

    // Le champ du moteur qui tient sa connexion, et une connexion qui ne joint rien.
    private static readonly FieldInfo ChampApi = typeof(Moteur).GetField("api", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// Api must read these variables when it is built, because they are restored as soon as the
    /// constructor returns.
    /// </summary>
    private static Api Coupee()
    {
        using (Banc.Variable("QUAVILIN_SUPABASE_URL", "http://127.0.0.1:1"))
        using (Banc.Variable("QUAVILIN_RELAIS_URL", "http://127.0.0.1:1"))
            return new Api();
    }

    [Fact]
    public async Task Battement_ParLeRelaisPuisParLaBaseQuandIlTombe()
    {
        using var admin = Banc.Regler(Banc.Admin);
        using var api = new Api();
        var jeton = await Banc.Session(api, "Battement");
        object Params() => new { jeton, machine = new { secure_boot = (bool?)null, vpn = false } };

        // Relais seul joignable.
        using (Banc.Variable("QUAVILIN_SUPABASE_URL", "http://127.0.0.1:1"))
        using (var relais = new Api())
            Assert.True((await relais.Battement(Params()))!["en_match"]!.GetValue<bool>());

        // Relais en panne : basculement sur ac_heartbeat.
        using (Banc.Variable("QUAVILIN_RELAIS_URL", "http://127.0.0.1:1"))
        using (var parLaBase = new Api())
            Assert.Equal("ladder", (await parLaBase.Battement(Params()))!["contexte"]!.GetValue<string>());
    }

    [Fact]
    public async Task SessionTerminee_OuverteAilleursOuVersionTropAncienne()
    {
        using var api = new Api();
        using (Banc.Regler(Banc.Admin))
        {
            var ancienne = await Banc.Session(api, "Double");
            // A second session for the same pseudo ends the first one.
            await Banc.Session(api, "Double"); // même pseudo, autre PC : l'ancienne session se termine
            var (_, arrets, _) = await Executer(new Moteur(api, ancienne), 10);
            Assert.StartsWith("Session terminée (ouverte ailleurs ou expirée)", Assert.Single(arrets));
        }
        using (Banc.Regler(Banc.Admin.Replace("\"version_min\": 1", "\"version_min\": 6")))
        {
            var (_, arrets, _) = await Executer(new Moteur(api, await Banc.Session(api, "Ancien")), 10);
            // version_min 6 is above the built version, so the engine stops with the update
            // message.
            Assert.Equal("Cette version est trop ancienne : télécharge la nouvelle version sur " + Config.PageAntiCheat, Assert.Single(arrets));
        }
    }

    [Fact]
    public async Task Fermer_TermineLaSession()
    {
        using var api = new Api();
        var jeton = await Banc.Session(api, "Partant");
        // After Fermer, the token is refused, and the error carries SessionTerminee.
        await new Moteur(api, jeton).Fermer();

        var erreur = await Assert.ThrowsAsync<ErreurApi>(() => api.Rpc("ac_signatures_client", new { jeton }));
        Assert.True(erreur.SessionTerminee);
    }
}
