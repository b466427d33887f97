using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuaviLin;

// Erreur renvoyee par la base (message deja en francais, destine a l'utilisateur).
internal sealed class ErreurApi : Exception
{
    public ErreurApi(string message) : base(message) { }
    // La session est morte en base : le service doit arreter d'envoyer des
    // captures et demander une nouvelle connexion.
    public bool SessionTerminee => Message.Contains("Session inconnue ou terminée");
}

// Client des fonctions Supabase du projet (RPC publiques pour client non authentifie).
internal sealed class Api : IDisposable
{
    private readonly HttpClient http;
    // Serveur relais pour les signes de vie.
    private readonly HttpClient relais;
    // Tant que cette date n'est pas passee, les signes de vie passent par la RPC ac_heartbeat. Non persistee.
    private DateTime relaisEnPauseJusqua = DateTime.MinValue;

    // Adresse du site (avant « /anticheat »).
    public static string Base => Config.SiteUrl;

    public Api()
    {
        http = new HttpClient
        {
            BaseAddress = new Uri(Config.SupabaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(20),
        };
        http.DefaultRequestHeaders.Add("apikey", Config.ClePublique);
        // Anciennes cles anon (JWT) acceptees aussi en Bearer.
        if (Config.ClePublique.StartsWith("eyJ"))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Config.ClePublique);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("QuaviLin/" + Config.Version);

        // Timeout plus court (8 s contre 20 s sur la voie base) : le relais est un chemin secondaire remplaçable.
        relais = new HttpClient
        {
            BaseAddress = new Uri(Config.RelaisUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(8),
        };
        relais.DefaultRequestHeaders.UserAgent.ParseAdd("QuaviLin/" + Config.Version);
    }

    // Appelle une RPC : retourne null (reponse 204) ou le JSON de reponse.
    public async Task<JsonNode?> Rpc(string fonction, object parametres, CancellationToken annulation = default)
    {
        // The body is JSON from the given object; a non-success status throws ErreurApi with the
        // base's message, or else the status name (e.g. "BadRequest").
        var corps = new StringContent(JsonSerializer.Serialize(parametres), Encoding.UTF8, "application/json");
        using var reponse = await http.PostAsync("rest/v1/rpc/" + fonction, corps, annulation);
        var texte = await reponse.Content.ReadAsStringAsync(annulation);
        if (!reponse.IsSuccessStatusCode)
            throw new ErreurApi(MessageErreur(texte, reponse.StatusCode.ToString()));
        // An empty or blank body (204) gives null rather than a parse error.
        return string.IsNullOrWhiteSpace(texte) ? null : JsonNode.Parse(texte);
    }

    // Message d'erreur renvoye par la base, sinon le code HTTP.
    private static string MessageErreur(string texte, string defaut)
    {
        try
        {
            var doc = JsonNode.Parse(texte);
            // "message" wins over "error"; if neither is a string, the status name is used.
            return doc?["message"]?.GetValue<string>() ?? doc?["error"]?.GetValue<string>() ?? defaut;
        }
        catch { return defaut; }
    }

    // Signe de vie, par le relais en priorite.
    // Meme contrat d'exception que Rpc() pour les deux voies.
    public async Task<JsonNode?> Battement(object parametres, CancellationToken annulation = default)
    {
        // While the relay is paused, heartbeats skip it and go straight to the RPC.
        if (DateTime.UtcNow < relaisEnPauseJusqua)
            return await Rpc("ac_heartbeat", parametres, annulation);

        try
        {
            var corps = new StringContent(JsonSerializer.Serialize(parametres), Encoding.UTF8, "application/json");
            using var reponse = await relais.PostAsync("battement", corps, annulation);
            var texte = await reponse.Content.ReadAsStringAsync(annulation);
            if (reponse.IsSuccessStatusCode)
                return string.IsNullOrWhiteSpace(texte) ? null : JsonNode.Parse(texte);
            var erreur = new ErreurApi(MessageErreur(texte, reponse.StatusCode.ToString()));
            // Only a dead session is thrown from the relay; any other error status falls through
            // to the Supabase fallback.
            if (erreur.SessionTerminee) throw erreur;
        }
        catch (ErreurApi e) when (e.SessionTerminee) { throw; }  // Session terminee : pas de basculement vers Supabase.
        catch (OperationCanceledException) when (annulation.IsCancellationRequested) { throw; }
        catch { }  // TaskCanceled, HttpRequestException DNS/TLS, JsonException : basculement.

        // One relay failure pauses it for 5 minutes: a failure at 12:00 sends every heartbeat
        // until 12:05 through ac_heartbeat.
        relaisEnPauseJusqua = DateTime.UtcNow.AddMinutes(5);
        return await Rpc("ac_heartbeat", parametres, annulation);
    }

    // Capture dans le bucket prive : POST direct au Storage REST, auth par apikey
    // (le client n'est pas connecte a Supabase).
    public async Task EnvoyerCapture(string chemin, byte[] jpeg, CancellationToken annulation = default)
    {
        var contenu = new ByteArrayContent(jpeg);
        contenu.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        using var requete = new HttpRequestMessage(HttpMethod.Post, "storage/v1/object/ac-captures/" + chemin)
        { Content = contenu };
        // With upsert off, an existing object at the same path is not overwritten and the upload
        // fails with ErreurApi.
        requete.Headers.Add("x-upsert", "false");
        using var reponse = await http.SendAsync(requete, annulation);
        if (!reponse.IsSuccessStatusCode)
            throw new ErreurApi(MessageErreur(await reponse.Content.ReadAsStringAsync(annulation), reponse.StatusCode.ToString()));
    }

    public void Dispose() { http.Dispose(); relais.Dispose(); }
}
