using System.Reflection;

namespace QuaviLin.Tests;

// J4 : « Se connecter via le site », autorisation sur la page du site, surveillance lancée.
public class ConnexionTests
{
    /// <summary>
    /// The replaced text unselects the ladder match, leaving only m-2 and m-3, so Close is not held
    /// up by a confirmation.
    /// </summary>
    [Fact]
    public async Task DemandeAutoriseeSurLeSite()
    {
        // Pas de match ouvert : fermer ne demande pas de confirmation.
        using var admin = Banc.Regler(Banc.Admin.Replace("\"date\": null, \"selectionne\": true", "\"date\": null, \"selectionne\": false"));
        var fin = Banc.Lancer(() => Application.Run(new FenetrePrincipale(null)));
        var fenetre = Banc.Fenetre("QuaviLin " + Config.Version);
        Banc.Cliquer(fenetre, "Se connecter via le site");

        // urlConnexion is private and read by reflection on the UI thread. Renaming the field
        // breaks this test.
        var url = Banc.Attendre(() => Banc.Sur(fenetre, () => typeof(FenetrePrincipale)
            .GetField("urlConnexion", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(fenetre) as string), "la page de connexion");
        Assert.StartsWith(Config.PageAntiCheat + "/connexion?demande=", url);
        Assert.Contains("Code de vérification", Banc.Journal(fenetre));
        // The request id is everything after the first '='. For example, "...?demande=ab%2Bc"
        // gives "ab+c".
        await Banc.Autoriser(Uri.UnescapeDataString(url.Substring(url.IndexOf('=') + 1)), "Testeur");

        Banc.AttendreJournal(fenetre, "Connecté en tant que Testeur.");
        Banc.AttendreJournal(fenetre, "Liste des signatures chargée (1).");
        Banc.Sur(fenetre, fenetre.Close);
        Assert.True(fin.Wait(10000));
    }
}
