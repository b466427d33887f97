// Stand-in des trois serveurs de QuaviLin, qu'on ne peut pas avoir ici : le projet Supabase du
// tournoi (RPC sous rest/v1/rpc, bucket ac-captures), le relais des signes de vie (POST battement)
// et le site (page de connexion, pages des matchs, /anticheat). Un seul port de la boucle locale,
// état en mémoire ; ce que règlent les admins du site (versions, signatures, matchs) est lu à
// chaque requête dans donnees.json, à côté de ce fichier. Usage : dotnet run -- <port>
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

int port = args.Length > 0 ? int.Parse(args[0]) : 54321;
var dossier = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(dossier, "donnees.json")))
    dossier = Path.GetDirectoryName(dossier.TrimEnd('/')) ?? throw new FileNotFoundException("donnees.json");
var donnees = Path.Combine(dossier, "donnees.json");
var captures = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quavilin-captures")).FullName;
var verrou = new object();
var demandes = new Dictionary<string, Demande>();
var sessions = new Dictionary<string, Session>();

var ecoute = new HttpListener();
ecoute.Prefixes.Add($"http://127.0.0.1:{port}/");
ecoute.Start();
Console.WriteLine($"Stand-in QuaviLin sur http://127.0.0.1:{port} (données : {donnees}, captures : {captures})");
while (true)
{
    var contexte = await ecoute.GetContextAsync();
    _ = Task.Run(() => Traiter(contexte));
}

void Traiter(HttpListenerContext c)
{
    try
    {
        var chemin = c.Request.Url!.AbsolutePath.Trim('/');
        var post = c.Request.HttpMethod == "POST";
        if (post && chemin.StartsWith("rest/v1/rpc/"))
            Json(c, Rpc(chemin["rest/v1/rpc/".Length..], Corps(c)));
        else if (post && chemin == "battement")
            Json(c, Battement(Corps(c), "relais"));
        else if (post && chemin.StartsWith("storage/v1/object/ac-captures/"))
            Json(c, Stocker(chemin["storage/v1/object/ac-captures/".Length..], c.Request.InputStream));
        else if (chemin == "anticheat/connexion")
            Html(c, post ? Autoriser(c) : PageConnexion(c.Request.QueryString["demande"]));
        else
            Html(c, $"<h1>Nova Arena</h1><p>Page du site : /{WebUtility.HtmlEncode(chemin)}</p>");
    }
    catch (Exception e)
    {
        Json(c, new JsonObject { ["message"] = e.Message }, e is Refus r ? r.Statut : 400);
    }
}

JsonObject Corps(HttpListenerContext c)
{
    using var lecteur = new StreamReader(c.Request.InputStream, Encoding.UTF8);
    return JsonNode.Parse(lecteur.ReadToEnd())?.AsObject() ?? new JsonObject();
}

void Json(HttpListenerContext c, JsonNode? corps, int statut = 200) =>
    Ecrire(c, corps is null ? 204 : statut, "application/json", corps?.ToJsonString() ?? "");

void Html(HttpListenerContext c, string corps) =>
    Ecrire(c, 200, "text/html; charset=utf-8", $"<!doctype html><meta charset=utf-8><title>Nova Arena</title>{corps}");

void Ecrire(HttpListenerContext c, int statut, string type, string texte)
{
    var octets = Encoding.UTF8.GetBytes(texte);
    c.Response.StatusCode = statut;
    c.Response.ContentType = type;
    c.Response.ContentLength64 = octets.Length;
    c.Response.OutputStream.Write(octets);
    c.Response.Close();
}

JsonObject Admin() => JsonNode.Parse(File.ReadAllText(donnees))!.AsObject();

string? Texte(JsonObject p, string champ) => p[champ]?.GetValue<string>();

Session SessionDe(JsonObject p, string champ)
{
    var jeton = Texte(p, champ);
    if (jeton is null || !sessions.TryGetValue(jeton, out var s) || !s.Active)
        throw new Refus("Session inconnue ou terminée.");
    return s;
}

// Un match est ouvert 15 minutes avant sa date (sans date : en cours).
bool Ouvert(JsonNode m) =>
    Texte(m.AsObject(), "date") is not { } date || DateTimeOffset.UtcNow >= DateTimeOffset.Parse(date).AddMinutes(-15);

bool Selectionne(JsonNode m) => m["selectionne"]?.GetValue<bool>() ?? false;

JsonNode? Rpc(string fonction, JsonObject p)
{
    lock (verrou)
    {
        switch (fonction)
        {
            case "ac_infos":
            {
                var admin = Admin();
                return new JsonObject { ["version_min"] = admin["version_min"]?.DeepClone(), ["version_derniere"] = admin["version_derniere"]?.DeepClone() };
            }
            case "ac_creer_demande":
            {
                var demande = Guid.NewGuid().ToString();
                var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
                demandes[demande] = new Demande(Texte(p, "p_secret") ?? throw new Refus("Secret manquant."), code, DateTime.UtcNow);
                Console.WriteLine($"Demande de connexion {demande} (code {code}, {Texte(p, "p_systeme")})");
                return new JsonObject { ["demande"] = demande, ["code"] = code };
            }
            case "ac_attendre_demande":
            {
                if (!demandes.TryGetValue(Texte(p, "p_demande") ?? "", out var d) || d.Secret != Texte(p, "p_secret"))
                    throw new Refus("Demande inconnue.");
                if (d.Session is { } s) return new JsonObject { ["statut"] = "ok", ["token"] = s.Jeton, ["pseudo"] = s.Pseudo };
                return new JsonObject { ["statut"] = d.Expiree ? "expiree" : "attente" };
            }
            case "ac_signatures_client":
                SessionDe(p, "jeton");
                return Admin()["signatures"]?.DeepClone() ?? new JsonArray();
            case "ac_heartbeat":
                return Battement(p, "base");
            case "ac_signaler":
            {
                var s = SessionDe(p, "jeton");
                foreach (var d in p["detections"]?.AsArray() ?? [])
                    Console.WriteLine($"Détection de {s.Pseudo} : {d?["type"]} #{d?["signature_id"]} {d?["valeur"]}");
                return null;
            }
            case "ac_preparer_capture":
            {
                var s = SessionDe(p, "jeton");
                return JsonValue.Create($"{s.Jeton[..8]}/{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.jpg");
            }
            case "ac_capture_envoyee":
            {
                var s = SessionDe(p, "jeton");
                Console.WriteLine($"Capture de {s.Pseudo} : {Texte(p, "chemin")} ({p["taille"]} octets)");
                return null;
            }
            case "ac_fermer_session":
            {
                var s = SessionDe(p, "jeton");
                s.Active = false;
                Console.WriteLine($"Session de {s.Pseudo} fermée");
                return null;
            }
            case "ac_mes_matchs":
            {
                var s = SessionDe(p, "p_jeton");
                var liste = new JsonArray();
                foreach (var m in Admin()["matchs"]?.AsArray() ?? [])
                    liste.Add(new JsonObject
                    {
                        ["match_id"] = m!["id"]?.DeepClone(), ["contexte"] = m["contexte"]?.DeepClone(),
                        ["titre"] = m["titre"]?.DeepClone(), ["format"] = m["format"]?.DeepClone(), ["date"] = m["date"]?.DeepClone(),
                        ["selectionne"] = Selectionne(m), ["ouvert"] = Ouvert(m), ["choisi"] = Texte(m.AsObject(), "id") == s.Match,
                    });
                return liste;
            }
            case "ac_choisir_match":
            {
                var s = SessionDe(p, "p_jeton");
                var id = Texte(p, "p_match");
                if (id is not null)
                {
                    var m = Admin()["matchs"]?.AsArray().FirstOrDefault(m => Texte(m!.AsObject(), "id") == id)
                        ?? throw new Refus("Match introuvable.");
                    if (!Selectionne(m)) throw new Refus("Tu n'es pas sélectionné pour ce match.");
                }
                s.Match = id;
                Console.WriteLine($"{s.Pseudo} joue : {id ?? "détection automatique"}");
                return null;
            }
            default:
                throw new Refus($"Fonction {fonction} inconnue.", 404);
        }
    }
}

// Signe de vie (relais ou RPC ac_heartbeat) : le match choisi s'il est ouvert, sinon un match
// ouvert où le joueur est sélectionné.
JsonNode Battement(JsonObject p, string voie)
{
    lock (verrou)
    {
        var s = SessionDe(p, "jeton");
        var admin = Admin();
        var matchs = admin["matchs"]?.AsArray().Where(m => m is not null && Ouvert(m)).ToList() ?? [];
        var match = matchs.FirstOrDefault(m => Texte(m!.AsObject(), "id") == s.Match) ?? matchs.FirstOrDefault(m => Selectionne(m!));
        Console.WriteLine($"Battement ({voie}) de {s.Pseudo} : {p["machine"]?.ToJsonString()}");
        return new JsonObject
        {
            ["en_match"] = match is not null,
            ["contexte"] = match?["contexte"]?.DeepClone(),
            ["version_min"] = admin["version_min"]?.DeepClone(),
        };
    }
}

JsonNode Stocker(string chemin, Stream contenu)
{
    var fichier = Path.GetFullPath(Path.Combine(captures, chemin));
    if (!fichier.StartsWith(captures + Path.DirectorySeparatorChar)) throw new Refus("Chemin invalide.");
    Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
    try
    {
        using var sortie = new FileStream(fichier, FileMode.CreateNew);
        contenu.CopyTo(sortie);
    }
    catch (IOException) when (File.Exists(fichier)) { throw new Refus("Le fichier existe déjà.", 409); }
    Console.WriteLine($"Capture reçue : {fichier} ({new FileInfo(fichier).Length / 1024} Ko)");
    return new JsonObject { ["Key"] = "ac-captures/" + chemin };
}

string PageConnexion(string? id)
{
    lock (verrou)
    {
        if (id is null || !demandes.TryGetValue(id, out var d) || d.Expiree) return "<p>Demande inconnue ou expirée.</p>";
        return $"""
            <h1>Connexion de QuaviLin</h1>
            <p>Code affiché dans le programme : <b>{d.Code}</b></p>
            <form method=post><input type=hidden name=demande value="{id}">
            <label>Pseudo <input name=pseudo required></label> <button>Autoriser</button></form>
            """;
    }
}

// « Autoriser » : ouvre la session que ac_attendre_demande remet au programme.
string Autoriser(HttpListenerContext c)
{
    using var lecteur = new StreamReader(c.Request.InputStream, Encoding.UTF8);
    var formulaire = HttpUtility.ParseQueryString(lecteur.ReadToEnd());
    var pseudo = formulaire["pseudo"]?.Trim();
    lock (verrou)
    {
        if (!demandes.TryGetValue(formulaire["demande"] ?? "", out var d) || d.Expiree || d.Session is not null)
            return "<p>Demande inconnue, expirée ou déjà autorisée.</p>";
        if (string.IsNullOrEmpty(pseudo)) return "<p>Pseudo manquant.</p>";
        foreach (var ancienne in sessions.Values.Where(s => s.Pseudo == pseudo)) ancienne.Active = false;
        d.Session = new Session(Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(), pseudo);
        sessions[d.Session.Jeton] = d.Session;
        Console.WriteLine($"Session ouverte pour {pseudo}");
        return $"<p>Autorisé : {WebUtility.HtmlEncode(pseudo)} est connecté. Retourne dans QuaviLin.</p>";
    }
}

sealed class Refus(string message, int statut = 400) : Exception(message)
{
    public int Statut => statut;
}

sealed record Demande(string Secret, string Code, DateTime Creation)
{
    public Session? Session { get; set; }
    public bool Expiree => DateTime.UtcNow - Creation > TimeSpan.FromMinutes(5);
}

sealed class Session(string jeton, string pseudo)
{
    public string Jeton => jeton;
    public string Pseudo => pseudo;
    public bool Active { get; set; } = true;
    public string? Match { get; set; }
}
