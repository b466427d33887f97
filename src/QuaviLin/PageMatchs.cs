using System.Drawing;
using System.Globalization;
using System.Text.Json.Nodes;

namespace QuaviLin;

// Onglet « Matchs » : les matchs en cours ou programmés, avec le choix du
// match joué. Un match choisi se joue ; sans choix, le programme le détecte
// automatiquement.
internal sealed class PageMatchs : UserControl
{
    /// <summary>
    /// Selectionne, Ouvert and Choisi come from the server and drive colours, status text and which
    /// buttons are enabled.
    /// </summary>
    private sealed record Match(
        string Id, string Contexte, string Titre, string Format,
        DateTime? Date, bool Selectionne, bool Ouvert, bool Choisi);

    private readonly Api api;
    private readonly ListView liste = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
        MultiSelect = false, HideSelection = false, ShowItemToolTips = true,
    };
    private readonly Label info = new()
    {
        Dock = DockStyle.Top, Height = 46, Padding = new Padding(8, 4, 8, 0),
        ForeColor = Color.DimGray,
    };
    private readonly Button choisir = new()
        { Text = "Jouer ce match", AutoSize = true, Height = 34, Enabled = false };
    private readonly Button automatique = new()
        { Text = "Détection automatique", AutoSize = true, Height = 34, Enabled = false };
    private readonly Button actualiser = new()
        { Text = "Actualiser", AutoSize = true, Height = 34, Enabled = false };
    /// <summary>
    /// Refreshes the list every 60 s, only while a session exists.
    /// </summary>
    private readonly System.Windows.Forms.Timer minuterie = new() { Interval = 60000 };
    // Colonne du lien : le bouton, comme sur les pages du site.
    private const int ColonnePage = 4;
    /// <summary>
    /// Item whose button cell is hovered; cleared whenever the items are replaced.
    /// </summary>
    private ListViewItem? survol;

    private string? jeton;
    private bool occupe;

    public event Action<string>? Journal;

    public PageMatchs(Api api)
    {
        this.api = api;
        Dock = DockStyle.Fill;

        // Comme le site : le lien s'ouvre dans ton navigateur.
        liste.Columns.Add("Date", 155);
        liste.Columns.Add("Match", 270);
        liste.Columns.Add("Mode", 95);
        liste.Columns.Add("État", 175);
        liste.Columns.Add("Page", 115);

        var barre = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(6, 5, 6, 0),
        };
        barre.Controls.AddRange([choisir, automatique, actualiser]);
        Controls.Add(liste);
        Controls.Add(info);
        Controls.Add(barre);

        liste.SelectedIndexChanged += (_, _) => MajBoutons();
        liste.DoubleClick += async (_, _) =>
        {
            // A double-click on the button cell only opens the page and does not also choose the
            // match.
            if (choisir.Enabled && BoutonSous(liste.PointToClient(Control.MousePosition)) is null)
                await Choisir(Selection?.Id);
        };

        // Dessin des cases : fond, texte, et bouton avec halo de survol.
        liste.OwnerDraw = true;
        liste.DrawColumnHeader += (_, e) => e.DrawDefault = true;
        // Rows are painted entirely by DessinerCase, cell by cell.
        liste.DrawItem += (_, e) => e.DrawDefault = false;
        liste.DrawSubItem += DessinerCase;
        liste.MouseMove += (_, e) =>
        {
            var ligne = BoutonSous(e.Location);
            liste.Cursor = ligne is null ? Cursors.Default : Cursors.Hand;
            Survoler(ligne);
        };
        liste.MouseLeave += (_, _) => Survoler(null);
        liste.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left && BoutonSous(e.Location)?.Tag is Match match)
                FenetrePrincipale.Ouvrir(Adresse(match));
        };

        choisir.Click += async (_, _) => await Choisir(Selection?.Id);
        // Passing null removes the chosen match.
        automatique.Click += async (_, _) => await Choisir(null);
        actualiser.Click += async (_, _) => await Charger();
        minuterie.Tick += async (_, _) => await Charger();
        Connecter(null);
    }

    private Match? Selection =>
        liste.SelectedItems.Count == 1 ? liste.SelectedItems[0].Tag as Match : null;

    /// <summary>
    /// Replaces the session; null empties the list and stops the timer. A load still running for
    /// the old token is discarded and restarted from its finally block.
    /// </summary>
    public void Connecter(string? nouveauJeton)
    {
        jeton = nouveauJeton;
        survol = null;
        liste.Items.Clear();
        minuterie.Enabled = jeton is not null; // Inactif sans session.
        info.Text = jeton is null
            ? "Connecte-toi (onglet Accueil) pour voir tes matchs."
            : "Chargement…";
        MajBoutons();
        if (jeton is not null) _ = Charger();
    }

    private void MajBoutons()
    {
        var possible = jeton is not null && !occupe;
        // Only a match whose lineup is set and that is not already chosen can be picked.
        choisir.Enabled = possible && Selection is { Selectionne: true, Choisi: false };
        automatique.Enabled = possible &&
            liste.Items.Cast<ListViewItem>().Any(i => i.Tag is Match { Choisi: true });
        actualiser.Enabled = possible;
    }

    private async Task Choisir(string? match)
    {
        // Read before the await, since Charger rebuilds the items.
        var titre = Selection?.Titre;
        var jeton = this.jeton;
        // occupe serialises Choisir and Charger; the buttons stay disabled meanwhile.
        if (jeton is null || occupe) return;
        occupe = true;
        MajBoutons();
        try
        {
            await api.Rpc(
                "ac_choisir_match",
                new { p_jeton = jeton, p_match = match });
            Journal?.Invoke(match is null
                ? "Match choisi retiré : détection automatique."
                : $"Match choisi : {titre}.");
        }
        catch (Exception e)
        {
            MessageBox.Show(this, e.Message, "QuaviLin",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { occupe = false; }
        // occupe is reset first, otherwise Charger would return at once.
        await Charger();
    }

    private async Task Charger()
    {
        // Captured so a reply for a previous session can be recognised and dropped.
        var jeton = this.jeton;
        if (jeton is null || occupe) return;
        occupe = true; // Pas de charge double si l'utilisateur spam « Actualiser ».
        MajBoutons();
        try
        {
            var reponse = await api.Rpc(
                "ac_mes_matchs",
                new { p_jeton = jeton });
            if (IsDisposed || jeton != this.jeton) return; // Déconnecté entre-temps.

            // Le match sélectionné : on le garde s'il figure encore dans la liste.
            var sélectionné = Selection?.Id;
            var matchs = new List<Match>();
            foreach (var m in reponse?.AsArray() ?? [])
                if (m is not null)
                {
                    // Dates are parsed invariantly with their offset and shown in local time; a
                    // null date shows as « En cours ».
                    var date = m["date"]?.GetValue<string>();
                    matchs.Add(new Match(
                        m["match_id"]!.GetValue<string>(),
                        m["contexte"]!.GetValue<string>(),
                        m["titre"]!.GetValue<string>(),
                        m["format"]?.GetValue<string>() ?? "",
                        date is null ? null : DateTimeOffset.Parse(date, CultureInfo.InvariantCulture).LocalDateTime,
                        m["selectionne"]!.GetValue<bool>(),
                        m["ouvert"]!.GetValue<bool>(),
                        m["choisi"]!.GetValue<bool>()));
                }

            // The hovered item is about to be removed.
            survol = null;
            liste.BeginUpdate();
            liste.Items.Clear();
            foreach (var match in matchs)
            {
                // Cell order must match the columns added in the constructor; the last cell is the
                // button caption.
                var item = new ListViewItem(
                    [
                        match.Date?.ToString("ddd d MMM HH:mm", CultureInfo.GetCultureInfo("fr-FR")) ?? "En cours",
                        match.Titre,
                        $"{Mode(match.Contexte)} {match.Format}".Trim(),
                        Etat(match),
                        "Voir le match",
                    ])
                {
                    Tag = match,
                    ToolTipText = match.Titre,
                };
                if (match.Choisi)
                {
                    item.Font = new Font(liste.Font, FontStyle.Bold);
                    item.ForeColor = Color.SeaGreen;
                }
                else if (!match.Selectionne)
                    item.ForeColor = Color.Gray;
                // Restores the selection by Id across the rebuild.
                item.Selected = match.Id == sélectionné;
                liste.Items.Add(item);
            }
            liste.EndUpdate();

            var choisi = matchs.FirstOrDefault(m => m.Choisi);
            info.Text = matchs.Count == 0
                ? "Aucun match en cours ou programmé."
                : choisi is not null
                    ? choisi.Ouvert
                        ? $"Anti-cheat lancé pour : {choisi.Titre}"
                        : $"Prêt pour : {choisi.Titre} — surveillance 15 min avant le match."
                    : "Sélectionne le match que tu vas jouer. Sans choix, le match est détecté automatiquement.";
        }
        catch (Exception e)
        {
            if (!IsDisposed && jeton == this.jeton) info.Text = "Liste indisponible : " + e.Message;
        }
        finally
        {
            occupe = false;
            if (!IsDisposed)
            {
                MajBoutons(); // Pas avant : c'est lui qui rallume « Jouer ce match ».
                // If Connecter ran during the load with a new token, its own Charger returned
                // because occupe was set; reload for that token now.
                if (this.jeton is not null && this.jeton != jeton) _ = Charger();
            }
        }
    }

    // Même page que le site pour chaque contexte.
    private static string Adresse(Match m) => m.Contexte == "gather"
        ? Config.SiteUrl + "/gather"
        : Config.SiteUrl + "/rencontre/" + Uri.EscapeDataString(m.Id);

    // La ligne du bouton sous le pointeur, s'il y en a un.
    private ListViewItem? BoutonSous(Point p)
    {
        var hit = liste.HitTest(p);
        // Only the Page column counts as a button.
        return hit.Item is not null && hit.SubItem is not null
            && hit.Item.SubItems.IndexOf(hit.SubItem) == ColonnePage
            ? hit.Item : null;
    }

    // Le halo : la case du bouton se redessine quand le pointeur entre et sort.
    private void Survoler(ListViewItem? ligne)
    {
        if (survol == ligne) return;
        var précédente = survol;
        survol = ligne;
        // An item no longer in the list has a null ListView and is skipped.
        foreach (var l in new[] { précédente, ligne })
            if (l?.ListView is not null) liste.Invalidate(l.SubItems[ColonnePage].Bounds);
    }

    private void DessinerCase(object? sender, DrawListViewSubItemEventArgs e)
    {
        if (e.Item is null || e.SubItem is null) return;
        var surligne = e.Item.Selected;
        // La première colonne couvre toute la ligne : on s'en tient à sa largeur.
        var zone = e.ColumnIndex == 0
            ? new Rectangle(e.Bounds.X, e.Bounds.Y, liste.Columns[0].Width, e.Bounds.Height)
            : e.Bounds;
        using (var fond = new SolidBrush(surligne ? SystemColors.Highlight : liste.BackColor))
            e.Graphics.FillRectangle(fond, zone);

        if (e.ColumnIndex == ColonnePage)
        {
            // Le bouton, à l'état « survolé » sous le pointeur.
            var bouton = Rectangle.Inflate(e.Bounds, -2, -1);
            ButtonRenderer.DrawButton(
                e.Graphics, bouton, e.SubItem.Text, liste.Font, false,
                survol == e.Item ? System.Windows.Forms.VisualStyles.PushButtonState.Hot
                    : System.Windows.Forms.VisualStyles.PushButtonState.Normal);
        }
        else
        {
            TextRenderer.DrawText(
                e.Graphics, e.SubItem.Text, e.Item.Font, Rectangle.Inflate(zone, -4, 0),
                surligne ? SystemColors.HighlightText : e.Item.ForeColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// Any unknown context shows as Ladder.
    /// </summary>
    private static string Mode(string contexte) => contexte switch
    {
        "gather" => "Gather",
        "cup" => "Cup",
        _ => "Ladder",
    };

    private static string Etat(Match m) => m.Selectionne
        ? (m.Choisi ? (m.Ouvert ? "✓ Choisi, actif" : "✓ Choisi") : (m.Ouvert ? "À jouer maintenant" : "Programmé"))
        : "Composition à choisir";

    protected override void Dispose(bool disposing)
    {
        // The timer is not in Controls, so it is disposed here.
        if (disposing) minuterie.Dispose();
        base.Dispose(disposing);
    }
}
