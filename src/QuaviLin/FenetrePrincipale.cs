/*
 * Main window of a tray-resident client that signs the user in through a browser page and then
 * runs a background Moteur until disconnection. Connecter asks the server for a request, opens the
 * login page and polls until the server answers "ok" or "expiree", or until about five minutes
 * pass. On success, Demarrer starts Moteur.Executer on a thread-pool task and routes the engine's
 * events back to the UI thread through SurInterface. Deconnecter, OnFormClosing and the engine's
 * own end-of-session event all go through Arreter, which clears the shared fields moteur and
 * enMatch and cancels arret.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuaviLin;

sealed class FenetrePrincipale : Form
{
    /// <summary>
    /// Symbol set for the 48-character random secret generated in Connecter.
    /// </summary>
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    readonly Api api = new();
    readonly PageMatchs matchs;
    readonly Label etat = new()
    {
        AutoSize = false, Height = 48, Dock = DockStyle.Top,
        Font = new Font("Segoe UI", 12, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(8, 0, 0, 0)
    };
    readonly Label detail = new()
    {
        AutoSize = false, Height = 28, Dock = DockStyle.Top,
        Padding = new Padding(10, 0, 0, 0), ForeColor = Color.DimGray
    };
    readonly Button connecter = new() { Text = "Se connecter via le site", AutoSize = true, Height = 34, Padding = new Padding(8, 0, 8, 0) };
    readonly Button annuler = new() { Text = "Annuler", Width = 100, Height = 34, Visible = false };
    readonly Button deconnecter = new() { Text = "Déconnecter", Width = 120, Height = 34, Visible = false };
    readonly Label codeVerif = new()
    {
        AutoSize = true, Font = new Font("Consolas", 20, FontStyle.Bold), ForeColor = Color.MediumPurple,
        Visible = false, Padding = new Padding(4, 2, 0, 0)
    };
    readonly LinkLabel lienPage = new() { Text = "Rouvrir la page", AutoSize = true, Visible = false, Padding = new Padding(0, 10, 0, 0) };
    readonly ListBox journal = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9), IntegralHeight = false };
    readonly NotifyIcon icone = new() { Icon = SystemIcons.Shield, Text = "QuaviLin", Visible = true };

    /// <summary>
    /// A non-null moteur means connected. A non-null attente means a login request is pending, and
    /// Connecter uses it to refuse a second concurrent attempt. Cancelling arret stops the running
    /// engine loop.
    /// </summary>
    Moteur? moteur;
    CancellationTokenSource? arret, attente;
    string? urlConnexion;
    Task? boucle;
    /// <summary>
    /// The tray "Quitter" item sets quitter only after its own confirmation, so OnFormClosing does
    /// not ask a second time.
    /// </summary>
    bool enMatch, quitter;

    public FenetrePrincipale(string? avertissement)
    {
        Text = "QuaviLin " + Config.Version;
        Icon = SystemIcons.Shield;
        Width = 880; Height = 480; MinimumSize = new Size(480, 360);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10);

        var haut = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(8, 6, 8, 0) };
        haut.Controls.AddRange(new Control[] { connecter, codeVerif, annuler, deconnecter, lienPage });
        var titre = new Label { Text = "Journal (ce que fait le programme)", Dock = DockStyle.Top, Height = 24, Padding = new Padding(8, 4, 0, 0), ForeColor = Color.DimGray };

        matchs = new PageMatchs(api);
        matchs.Journal += Ecrire;

        var pageAccueil = new TabPage("Accueil") { UseVisualStyleBackColor = true };
        // Docked controls are laid out from the last added to the first, so etat sits at the very
        // top, followed by detail, haut and titre, and journal fills the remaining space.
        pageAccueil.Controls.AddRange(new Control[] { journal, titre, haut, detail, etat });
        var pageMatchs = new TabPage("Mes matchs") { UseVisualStyleBackColor = true };
        pageMatchs.Controls.Add(matchs);
        var onglets = new TabControl { Dock = DockStyle.Fill };
        onglets.TabPages.AddRange(new[] { pageAccueil, pageMatchs });
        Controls.Add(onglets);

        AcceptButton = connecter;
        connecter.Click += async (_, _) => await Connecter();
        annuler.Click += (_, _) => attente?.Cancel();
        deconnecter.Click += async (_, _) => await Deconnecter("Déconnecté.");
        lienPage.LinkClicked += (_, _) => { if (urlConnexion != null) Ouvrir(urlConnexion); };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Ouvrir", null, (_, _) => Afficher());
        menu.Items.Add("Quitter", null, (_, _) => { if (ConfirmerFermeture()) { quitter = true; Close(); } });
        icone.ContextMenuStrip = menu;
        icone.DoubleClick += (_, _) => Afficher();

        // Minimizing hides the window entirely and leaves only the tray icon. Afficher brings it
        // back.
        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
                icone.ShowBalloonTip(2000, "QuaviLin", "Toujours actif ici. Clic droit pour quitter.", ToolTipIcon.Info);
            }
        };

        // When the Windows session ends, this gives the engine up to three seconds to close its
        // session.
        Microsoft.Win32.SystemEvents.SessionEnding += (_, _) => moteur?.Fermer().Wait(3000);
        AfficherEtat();
        Ecrire("Programme démarré. Aucune vérification tant que tu n'es pas connecté.");
        if (avertissement != null) Ecrire(avertissement);
    }

    // ---- connexion -------------------------------------------------------

    async Task Connecter()
    {
        // Clicks made while a request is already pending are ignored.
        if (attente != null) return;
        var annulation = new CancellationTokenSource();
        attente = annulation;
        connecter.Enabled = false;
        try
        {
            // The secret stays on this machine. It is sent when the request is created and again
            // with every poll, which ties the polls to this particular request.
            var secret = System.Security.Cryptography.RandomNumberGenerator.GetString(Alphabet, 48);

            var demandeJson = await api.Rpc("ac_creer_demande", new
            {
                p_secret = secret,
                p_jeux = 5,
                p_version = 2,
                p_systeme = Environment.OSVersion.VersionString,
            }, annulation.Token);

            var demande = demandeJson?["demande"]?.GetValue<string>() ?? throw new ErreurApi("Réponse inattendue du serveur.");
            // If the server sends no code, "????" is shown instead. A missing request id, by
            // contrast, aborts with an error.
            var code = demandeJson?["code"]?.GetValue<string>() ?? "????";
            urlConnexion = Config.PageAntiCheat + "/connexion?demande=" + Uri.EscapeDataString(demande);

            codeVerif.Text = code;
            AfficherAttente(true);
            Ecrire("Page de connexion ouverte dans ton navigateur. Code de vérification : " + code + ".");
            Ouvrir(urlConnexion);

            // The deadline is 5 min 10 s from now. At one poll every two seconds, that allows at
            // most about 155 polls, fewer if the network calls are slow.
            var limite = DateTime.UtcNow.AddMinutes(5).AddSeconds(10);
            while (DateTime.UtcNow < limite)
            {
                // The delay comes before the first poll. Cancelling the token from the Annuler
                // button ends it with OperationCanceledException, which the first catch handles.
                await Task.Delay(2000, annulation.Token);
                var etatJson = await api.Rpc("ac_attendre_demande", new { p_demande = demande, p_secret = secret }, annulation.Token);
                var statut = etatJson?["statut"]?.GetValue<string>();
                if (statut == "ok")
                {
                    var jeton = etatJson?["token"]?.GetValue<string>() ?? throw new ErreurApi("Réponse inattendue du serveur.");
                    var pseudo = etatJson?["pseudo"]?.GetValue<string>() ?? "?";
                    AfficherAttente(false);
                    Demarrer(jeton, pseudo);
                    Afficher();
                    return;
                }
                // "expiree" leads to the same message as the local timeout. Any other status keeps
                // the loop polling.
                if (statut == "expiree") break;
            }
            Ecrire("Demande expirée (5 minutes). Clique à nouveau sur « Se connecter via le site ».");
        }
        catch (OperationCanceledException) when (annulation.IsCancellationRequested)
        {
            Ecrire("Connexion annulée.");
        }
        catch (Exception erreur)
        {
            Ecrire("Connexion impossible : " + erreur.Message);
        }
        finally
        {
            // This block also runs after a successful login. By then moteur is set, so the
            // connected display written by Demarrer is not reset.
            annulation.Dispose();
            attente = null;
            urlConnexion = null;
            connecter.Enabled = true;
            if (moteur == null) { AfficherAttente(false); AfficherEtat(); }
        }
    }

    void Demarrer(string jeton, string pseudo)
    {
        moteur = new Moteur(api, jeton);
        // These events come from the background task, so every handler marshals its work onto the
        // UI thread.
        moteur.Journal += message => SurInterface(() => Ecrire(message));
        moteur.EtatMatch += (actif, contexte) => SurInterface(() => { enMatch = actif; AfficherEtat(pseudo, contexte); });
        // The engine ended the session by itself. Its state is cleared before the modal box
        // appears, so the UI already shows "not connected" behind it.
        moteur.SessionTerminee += raison => SurInterface(() =>
        {
            Arreter();
            Ecrire(raison);
            AfficherEtat();
            MessageBox.Show(this, raison, "QuaviLin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        });

        arret = new CancellationTokenSource();
        // Locals keep the task bound to this engine and token even after Arreter nulls the field.
        var moteurActif = moteur;
        var jetonArret = arret.Token;
        boucle = Task.Run(() => moteurActif.Executer(jetonArret));
        matchs.Connecter(jeton);
        Ecrire("Connecté en tant que " + pseudo + ". Anti-cheat actif.");
        AfficherEtat(pseudo);
    }

    /// <summary>
    /// Arreter neither waits for the loop nor calls Fermer. Callers that need a clean close keep
    /// their own reference and call Fermer afterwards.
    /// </summary>
    void Arreter()
    {
        arret?.Cancel();
        moteur = null;
        enMatch = false;
        matchs.Connecter(null);
    }

    async Task Deconnecter(string message)
    {
        if (moteur == null) return;
        if (!ConfirmerFermeture()) return;
        // The engine is copied first because Arreter sets the field to null.
        var m = moteur;
        Arreter();
        await m.Fermer();
        Ecrire(message);
        AfficherEtat();
    }

    bool ConfirmerFermeture()
    {
        // A prompt appears only when connected and in a match. "No" is the default button.
        if (moteur == null || !enMatch) return true;
        return MessageBox.Show(
            this,
            "Tu es en match : fermer l'anti-cheat maintenant crée une alerte visible par les administrateurs.\n\nFermer quand même ?",
            "QuaviLin", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Fermeture utilisateur : demander confirmation. Autres fermetures (fin de session
        // Windows, etc.) : passer outre et fermer la session proprement.
        if (!quitter && e.CloseReason == CloseReason.UserClosing && !ConfirmerFermeture())
        {
            e.Cancel = true;
            return;
        }
        // Any pending login is cancelled first, then the engine is stopped through the same path
        // as Deconnecter.
        attente?.Cancel();
        var m = moteur;
        Arreter();
        if (m != null)
        {
            // Fermer runs on the thread pool and is waited on for at most six seconds. Timeouts
            // and exceptions are ignored so the window closes regardless.
            try { Task.Run(m.Fermer).Wait(TimeSpan.FromSeconds(6)); } catch { }
        }
        icone.Visible = false;
        icone.Dispose();
        api.Dispose();
        base.OnFormClosing(e);
    }

    // ---- interface -------------------------------------------------------

    void AfficherAttente(bool oui)
    {
        // A call with false hides the waiting controls but leaves the text unchanged. Callers then
        // call Demarrer or AfficherEtat to rewrite it.
        connecter.Visible = !oui && moteur == null;
        codeVerif.Visible = annuler.Visible = lienPage.Visible = oui;
        if (oui)
        {
            etat.Text = "◌ En attente de ton autorisation sur le site…";
            etat.ForeColor = Color.DarkOrange;
            detail.Text = "Vérifie que le code est le même sur le site, puis clique « Autoriser ».";
        }
    }

    void AfficherEtat(string? pseudo = null, string? contexte = null)
    {
        var actif = moteur != null;
        // The connect button stays hidden while a request is pending, even though no engine exists
        // yet.
        connecter.Visible = !actif && attente == null;
        deconnecter.Visible = actif;
        if (!actif)
        {
            etat.Text = "○ Non connecté";
            etat.ForeColor = Color.DimGray;
            detail.Text = "Clique « Se connecter via le site » : ton navigateur s'ouvre sur Tournoi Exemple.";
        }
        else
        {
            // The context text is shown only while a match is active. It arrives through the
            // EtatMatch event.
            etat.Text = enMatch ? "● Actif — en match (" + contexte + ")" : "● Actif";
            etat.ForeColor = Color.SeaGreen;
            // The pseudo is known only on calls made from Demarrer and EtatMatch. Calls without it
            // drop the "Compte" part.
            detail.Text = (pseudo != null ? "Compte : " + pseudo + ". " : "") + (enMatch ? "Captures d'écran au hasard pendant le match." : "Pas de match en cours : aucune capture.");
        }
        icone.Text = actif ? "QuaviLin — actif" : "QuaviLin — non connecté";
    }

    void Ecrire(string message)
    {
        // The newest line goes on top. Past 200 entries, the oldest ones at the bottom are
        // removed.
        journal.Items.Insert(0, $"{DateTime.Now:HH:mm:ss}  {message}");
        while (journal.Items.Count > 200) journal.Items.RemoveAt(journal.Items.Count - 1);
    }

    void SurInterface(Action action)
    {
        // BeginInvoke throws when the window handle no longer exists. Such late events are
        // silently dropped.
        if (IsDisposed) return;
        try { BeginInvoke(action); } catch (InvalidOperationException) { }
    }

    void Afficher()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    public static void Ouvrir(string url)
    {
        // UseShellExecute lets the system open the URL in the default browser. Any failure is
        // ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
