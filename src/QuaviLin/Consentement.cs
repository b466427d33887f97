/*
 * Keeps the user's consent in a small JSON file under the roaming application data folder and
 * shows the dialog that asks for it. DejaAccepte and Enregistrer share that file and the current
 * Config.ConsentementVersion, so raising that constant makes every earlier acceptance count as
 * missing. Demander only reports the user's choice; the acceptance is stored only by a separate
 * call to Enregistrer.
 */
using System.Text.Json;

namespace QuaviLin;

// Consentement utilisateur : obligatoire avant toute collecte.
internal static class Consentement
{
    /// <summary>
    /// A verbatim string keeps whatever line breaks the source file has, which is why Demander
    /// normalizes them before display.
    /// </summary>
    public const string Texte =
@"QUAVILIN — CE QUI EST COLLECTÉ ET POURQUOI

QuaviLin sert à garantir des matchs équitables sur Nova Arena (gather, ladders, cups). Il fonctionne seulement quand tu le lances et que tu le relies à ton compte en te connectant via le site.

CE QUI EST VÉRIFIÉ SUR TON PC (pendant que le programme est ouvert)
• Les NOMS des programmes en cours et les TITRES des fenêtres, comparés à une liste de logiciels de triche connus.
• Les identifiants des périphériques USB branchés (fabricant / modèle), pour repérer les adaptateurs de triche (type Cronus Zen, XIM).
• Les noms des pilotes chargés, comparés à la liste.
• Si Secure Boot est activé, et si un VPN / adaptateur réseau virtuel est actif.

CE QUI EST ENVOYÉ À NOVA ARENA
• Un signe de vie toutes les 30 secondes (le programme est ouvert, Secure Boot oui/non, VPN oui/non).
• Uniquement ce qui correspond à la liste : le nom du programme, de la fenêtre, du périphérique ou du pilote trouvé. La liste complète de tes programmes n'est JAMAIS envoyée.
• PENDANT TES MATCHS SEULEMENT : des captures de l'écran où se trouve le jeu, à un moment au hasard (toutes les 2 à 5 minutes), en JPEG compressé.
• Ta version de Windows et la version du programme.

CE QUI N'EST JAMAIS FAIT
• Aucun accès au jeu : le programme n'ouvre, ne lit et ne modifie jamais Call of Duty (protégé par Ricochet).
• Aucun pilote, aucun droit administrateur.
• Aucune lecture de tes fichiers, de ton historique, de tes messages ou de tes mots de passe.

QUI VOIT CES DONNÉES ET COMBIEN DE TEMPS
• Les administrateurs et les modérateurs de Nova Arena (alertes et captures), uniquement pour vérifier les matchs et les litiges.
• Tout est effacé automatiquement au bout de 30 jours.
• Le signe de vie passe par notre serveur relais (OVHcloud, situé à Singapour), qui ne garde rien : il le transmet à notre base de données (Supabase), où tout est stocké.
• Tu peux refuser : tu ne pourras simplement pas jouer les matchs où l'anti-cheat est obligatoire. Tu peux retirer ton accord en fermant le programme et en supprimant le dossier %APPDATA%\QuaviLin. Pour toute demande (accès, effacement), contacte un administrateur sur le Discord de Nova Arena.

Détails complets : https://nova-arena.example/anticheat";

    /// <summary>
    /// The path is rebuilt on each access and points into the same QuaviLin folder that the text
    /// tells the user to delete to withdraw consent.
    /// </summary>
    private static string Fichier => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaviLin", "consentement.json");

    /// <summary>
    /// Returns true only when the stored version is at least the current one. For example, a stored
    /// 1 against a current 2 gives false, so the user is asked again. A missing file, invalid JSON,
    /// a missing "version" property or a non-integer value all end in false.
    /// </summary>
    public static bool DejaAccepte()
    {
        try
        {
            if (!File.Exists(Fichier)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(Fichier));
            return doc.RootElement.GetProperty("version").GetInt32() >= Config.ConsentementVersion;
        }
        catch { return false; }
    }

    /// <summary>
    /// Creates the folder if needed and overwrites any earlier file. The timestamp is written but
    /// never read back by DejaAccepte. File errors are not caught here.
    /// </summary>
    public static void Enregistrer()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Fichier)!);
        File.WriteAllText(Fichier, JsonSerializer.Serialize(new { version = Config.ConsentementVersion, horodatage = DateTime.UtcNow }));
    }

    // Boite de dialogue de consentement : texte visible, boutons J'accepte / Je refuse.
    // Retourne true si l'utilisateur accepte.
    public static bool Demander()
    {
        // The using disposes the form after ShowDialog returns, because a dialog shown modally is
        // not disposed when it closes.
        using var fenetre = new Form
        {
            Text = "QuaviLin — Consentement",
            Width = 720,
            Height = 640,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            Icon = SystemIcons.Shield,
        };
        // Collapsing CRLF to LF first and then expanding every LF avoids producing CR CR LF. A
        // multiline TextBox only breaks lines on CRLF.
        var texte = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Text = Texte.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10),
            BackColor = SystemColors.Window,
        };
        // With right-to-left flow, the first button added sits rightmost, so "J'accepte" appears
        // to the right of "Je refuse".
        var boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var accepter = new Button { Text = "J'accepte", Width = 140, Height = 32, DialogResult = DialogResult.OK };
        var refuser = new Button { Text = "Je refuse", Width = 140, Height = 32, DialogResult = DialogResult.Cancel };
        boutons.Controls.Add(accepter);
        boutons.Controls.Add(refuser);
        // The filling TextBox is added before the bottom panel so the panel claims its strip first
        // and the text does not run under the buttons.
        fenetre.Controls.Add(texte);
        fenetre.Controls.Add(boutons);
        // Escape, or closing the window, yields Cancel, which counts as a refusal like the refuse
        // button.
        fenetre.AcceptButton = accepter;
        fenetre.CancelButton = refuser;
        // Le texte s'affiche depuis le haut (sinon la scrollbar demarre au milieu).
        fenetre.Shown += (_, _) =>
        {
            texte.SelectionStart = 0;
            texte.SelectionLength = 0;
            // With the refuse button focused, an immediate Enter presses that button rather than
            // accepting.
            refuser.Focus();
        };

        // Only the accept button sets OK, so any other way of closing returns false.
        return fenetre.ShowDialog() == DialogResult.OK;
    }
}
