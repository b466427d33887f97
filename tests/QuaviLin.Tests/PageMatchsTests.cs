using System.Reflection;

namespace QuaviLin.Tests;

// J9 : l'onglet « Mes matchs » : liste, choix d'un match, retour à la détection automatique, refus.
public class PageMatchsTests
{
    [Fact]
    public async Task ListeChoixAutomatiqueEtRefus()
    {
        using var admin = Banc.Regler(Banc.Admin);
        var api = new Api();
        var jeton = await Banc.Session(api, "Joueur");
        PageMatchs? page = null;
        var fin = Banc.Lancer(() =>
        {
            page = new PageMatchs(api);
            Application.Run(new Form { Text = "Mes matchs — test", Controls = { page } });
        });
        var fenetre = Banc.Fenetre("Mes matchs — test");
        var liste = Banc.Sur(fenetre, () => Banc.Controles(page!).OfType<ListView>().Single());
        string[] Lignes() => Banc.Sur(liste, () => liste.Items.Cast<ListViewItem>()
            .Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray());
        string[]? Attendre(string quoi, Func<string[], bool> condition) =>
            Banc.Attendre(() => Lignes() is var l && condition(l) ? l : null, quoi);
        void AttendreBouton(string texte) =>
            Banc.Attendre(() => Banc.Sur(fenetre, () => Banc.Controles(page!).OfType<Button>().Single(b => b.Text == texte).Enabled) ? "" : null, "« " + texte + " » actif");

        Banc.Sur(fenetre, () => page!.Connecter(jeton));
        var lignes = Attendre("la liste", l => l.Length == 3)!;
        Assert.Equal("En cours | Ladder ouvert | Ladder 2v2 | À jouer maintenant | Voir le match", lignes[0]);
        // Only the end of the cup row is fixed; its first column is not checked.
        Assert.EndsWith("| Cup programmée | Cup 4v4 | Programmé | Voir le match", lignes[1]);
        Assert.Equal("En cours | Gather sans moi | Gather 5v5 | Composition à choisir | Voir le match", lignes[2]);

        // « Jouer ce match » sur la cup, puis « Détection automatique ».
        Banc.Sur(liste, () => liste.Items[1].Selected = true);
        // Selecting the row does not enable the button at once, so the test waits before clicking.
        AttendreBouton("Jouer ce match");
        Banc.Cliquer(page!, "Jouer ce match");
        Attendre("le match choisi", l => l[1].Contains("✓ Choisi"));
        Banc.Cliquer(page!, "Détection automatique");
        Attendre("la détection automatique", l => l.Length == 3 && !l.Any(x => x.Contains("✓")));

        // Un match où le joueur n'est pas sélectionné : refus du serveur dans une boîte de message.
        var choisir = typeof(PageMatchs).GetMethod("Choisir", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Choisir shows a modal box, so it is posted with BeginInvoke; a blocking call would not
        // return until the box closed, and the test could never read it.
        fenetre.BeginInvoke(() => choisir.Invoke(page, ["m-3"]));
        var refus = Banc.Fenetre("QuaviLin");
        Assert.Equal("Tu n'es pas sélectionné pour ce match.", Banc.Message(refus));
        Banc.Sur(refus, refus.Close);
        // Comme l'utilisateur, on attend la fin de la boîte (Choisir recharge alors la liste) avant de fermer la fenêtre.
        AttendreBouton("Actualiser");

        // Sans session : invitation à se connecter.
        Banc.Sur(fenetre, () => page!.Connecter(null));
        Assert.Contains("Connecte-toi", Banc.Sur(fenetre, () => string.Join(" ", Banc.Controles(page!).OfType<Label>().Select(l => l.Text))));
        Banc.Sur(fenetre, fenetre.Close);
        // Application.Run returns only once the form is closed; the 10-second bound keeps a stuck
        // UI thread from hanging the test.
        Assert.True(fin.Wait(10000));
        // The API is disposed only after the UI thread has ended, so the page never uses it
        // afterwards.
        api.Dispose();
    }
}
