/*
 * Runs a loop, once per second until cancelled, that keeps separate timers to refresh a signature
 * list from the server, send a machine heartbeat, scan processes and windows, and scan peripherals
 * and drivers. It then reports new findings and, while the server reports a match, uploads
 * screenshots at random intervals. The signature list, match flag and report history are fields
 * shared across iterations. Events carry log text, match state and the reason the loop stopped.
 * Fermer is a separate best-effort call that closes the session.
 */
using System.Text.Json.Nodes;
using QuaviLin.Detections;

namespace QuaviLin;

internal sealed class Moteur
{
    public event Action<string>? Journal;
    public event Action<bool, string?>? EtatMatch;
    public event Action<string>? SessionTerminee;

    private Api api;
    private string jeton;
    private readonly Random hasard;
    private List<Signature> signatures;
    /// <summary>
    /// Maps the key built by Cle to the time that detection was last reported, so repeats can be
    /// held back for 30 minutes.
    /// </summary>
    private readonly Dictionary<string, DateTime> dejaSignale;
    private bool enMatch;

    public Moteur(Api api, string jeton)
    {
        this.api = api;
        this.jeton = jeton;
        hasard = new Random();
        signatures = new List<Signature>();
        dejaSignale = new Dictionary<string, DateTime>();
    }

    public async Task Executer(CancellationToken stop)
    {
        // The timers are staggered: signatures and heartbeat run on the first pass, apps after 5 s
        // and hardware after 10 s. The capture time stays null until a match is seen.
        var prochaineMachine = DateTime.UtcNow;
        var prochaineApps = DateTime.UtcNow.AddSeconds(5);
        var prochainMateriel = DateTime.UtcNow.AddSeconds(10);
        var prochainRefreshSig = DateTime.UtcNow;
        DateTime? prochaineCapture = null;
        bool? secureBoot = null;
        string? vpn = null;

        while (!stop.IsCancellationRequested)
        {
            try
            {
                var maintenant = DateTime.UtcNow;
                var detections = new List<Detection>();

                if (maintenant >= prochainRefreshSig)
                {
                    // Setting a 30 s retry before loading means that if ChargerSignatures throws,
                    // the generic handler leaves the next attempt 30 s away instead of one second.
                    prochainRefreshSig = maintenant.AddSeconds(30);
                    await ChargerSignatures(stop);
                    prochainRefreshSig = maintenant.AddSeconds(Config.IntervalleSignatures);
                }

                if (maintenant >= prochaineMachine)
                {
                    prochaineMachine = maintenant.AddSeconds(Config.IntervalleHeartbeat);
                    secureBoot = Analyse.SecureBoot();
                    vpn = Analyse.Vpn();
                    // Only whether a VPN was found is sent here; its name goes out through the vpn
                    // detection.
                    var reponse = await api.Battement(new { jeton, machine = new { secure_boot = secureBoot, vpn = vpn != null } }, stop);
                    bool enMatchActuel = reponse?["en_match"]?.GetValue<bool>() ?? false;
                    string? contexte = reponse?["contexte"]?.GetValue<string>();
                    // A missing version_min counts as 0, so the loop stops only when the server
                    // sets a minimum above Version.Numero.
                    if ((reponse?["version_min"]?.GetValue<int>() ?? 0) > Version.Numero)
                    {
                        SessionTerminee?.Invoke("Cette version est trop ancienne : télécharge la nouvelle version sur " + Config.PageAntiCheat);
                        break;
                    }
                    if (enMatchActuel != enMatch)
                    {
                        enMatch = enMatchActuel;
                        Journal?.Invoke(enMatch ? $"Match en cours détecté ({contexte}) : captures d'écran activées." : "Plus de match en cours : captures d'écran arrêtées.");
                    }
                    // Raised on every heartbeat, not only when the state changes.
                    EtatMatch?.Invoke(enMatch, contexte);
                    // While a match continues, an already scheduled time is kept. A new random
                    // time is drawn when a match starts, and the time is cleared outside a match.
                    prochaineCapture = enMatch ? (prochaineCapture ?? ProchaineCapture(maintenant)) : null;
                    // An unknown Secure Boot state (null) is not reported.
                    if (secureBoot == false) detections.Add(new Detection("secure_boot", null, "désactivé"));
                    if (vpn != null) detections.Add(new Detection("vpn", null, vpn));
                }

                if (maintenant >= prochaineApps)
                {
                    prochaineApps = maintenant.AddSeconds(Config.IntervalleProcessus);
                    // The scan uses the list reference taken here; ChargerSignatures assigns a new
                    // list rather than changing this one.
                    var sigs = signatures;
                    var resultat = await Task.Run(() =>
                    {
                        var r = new List<Detection>();
                        r.AddRange(Analyse.Processus(sigs));
                        r.AddRange(Analyse.Fenetres(sigs));
                        return r;
                    }, stop);
                    detections.AddRange(resultat);
                }

                if (maintenant >= prochainMateriel)
                {
                    prochainMateriel = maintenant.AddSeconds(Config.IntervalleMateriel);
                    var sigs = signatures;
                    var resultat = await Task.Run(() =>
                    {
                        var r = new List<Detection>();
                        r.AddRange(Analyse.Peripheriques(sigs));
                        r.AddRange(Analyse.Pilotes(sigs));
                        return r;
                    }, stop);
                    detections.AddRange(resultat);
                }

                // Called on every pass; Signaler returns without a request when nothing new was
                // found.
                await Signaler(detections, stop);

                if (enMatch && prochaineCapture is { } pc && maintenant >= pc)
                {
                    prochaineCapture = ProchaineCapture(maintenant);
                    await EnvoyerCapture(stop);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (ErreurApi ex) when (ex.SessionTerminee)
            {
                SessionTerminee?.Invoke("Session terminée (ouverte ailleurs ou expirée). Génère un nouveau code sur ton profil.");
                break;
            }
            catch (Exception ex)
            {
                Journal?.Invoke("Problème de connexion, nouvel essai dans 30 s (" + ex.Message + ")");
                // Any other error only pushes back the heartbeat by 30 s; the scan timers keep
                // their schedule.
                prochaineMachine = DateTime.UtcNow.AddSeconds(30);
            }

            try { await Task.Delay(1000, stop); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Random.Next excludes its upper bound, hence +1. With a minimum of 60 and a maximum of 180,
    /// the delay is 60 to 180 seconds inclusive.
    /// </summary>
    private DateTime ProchaineCapture(DateTime depuis) => depuis.AddSeconds(hasard.Next(Config.CaptureMinSecondes, Config.CaptureMaxSecondes + 1));

    private async Task ChargerSignatures(CancellationToken stop)
    {
        JsonNode? r = await api.Rpc("ac_signatures_client", new { jeton }, stop);
        var liste = new List<Signature>();
        // A null response becomes an empty list, which replaces the current signatures. A missing
        // id, type or valeur throws and leaves the old list in place.
        foreach (var el in r?.AsArray() ?? new JsonArray())
        {
            if (el != null)
                liste.Add(new Signature(el["id"]!.GetValue<long>(), el["type"]!.GetValue<string>(), el["valeur"]!.GetValue<string>()));
        }
        signatures = liste;
        Journal?.Invoke($"Liste des signatures chargée ({liste.Count}).");
    }

    private async Task Signaler(List<Detection> detections, CancellationToken stop)
    {
        var maintenant = DateTime.UtcNow;
        var nouvelles = new List<Detection>();
        // Duplicates within one pass are collapsed on type, signature id and value.
        foreach (var d in detections.DistinctBy(d => (d.Type, d.SignatureId, d.Valeur)))
        {
            var cle = Cle(d);
            // A detection reported 10 minutes ago is skipped; one reported 31 minutes ago is sent
            // again.
            if (dejaSignale.TryGetValue(cle, out var dernier) && maintenant - dernier < TimeSpan.FromMinutes(30)) continue;
            nouvelles.Add(d);
        }
        if (nouvelles.Count == 0) return;
        var tableau = new JsonArray();
        // At most 50 entries go into one request.
        foreach (var d in nouvelles.Take(50))
        {
            tableau.Add(new JsonObject
            {
                ["type"] = d.Type,
                ["signature_id"] = d.SignatureId,
                ["valeur"] = d.Valeur
            });
        }
        await api.Rpc("ac_signaler", new { jeton, detections = tableau }, stop);
        // Timestamps are written only after ac_signaler returns. A failed request records nothing,
        // so the same findings are sent on a later pass.
        foreach (var d in nouvelles)
        {
            dejaSignale[Cle(d)] = maintenant;
            Journal?.Invoke(d.Type switch
            {
                "secure_boot" => "Signalé : Secure Boot désactivé.",
                "vpn" => "Signalé : VPN / adaptateur virtuel actif (" + d.Valeur + ").",
                _ => "Signalé : " + d.Valeur
            });
        }
    }

    // Clé d'une détection dans dejaSignale.
    private static string Cle(Detection d) => $"{d.Type}|{d.SignatureId}|{d.Valeur}";

    private async Task EnvoyerCapture(CancellationToken stop)
    {
        JsonNode? reponse = await api.Rpc("ac_preparer_capture", new { jeton }, stop);
        // The server answers with a string path when it wants a capture; any other reply skips it.
        if (reponse?.GetValueKind() != System.Text.Json.JsonValueKind.String) return;
        string chemin = reponse.GetValue<string>();
        byte[]? jpeg;
        // A capture failure is logged and ends this attempt without reaching the loop's error
        // handler.
        try { jpeg = Detections.Capture.Prendre(); }
        catch (Exception ex) { Journal?.Invoke("Capture impossible : " + ex.Message); return; }
        if (jpeg == null) return;
        await api.EnvoyerCapture(chemin, jpeg, stop);
        // The upload is confirmed with the same path and the byte size.
        await api.Rpc("ac_capture_envoyee", new { jeton, chemin, taille = jpeg.Length }, stop);
        // Integer division: 153600 bytes shows as 150 Ko.
        Journal?.Invoke($"Capture d'écran envoyée ({jpeg.Length / 1024} Ko).");
    }

    public async Task Fermer()
    {
        // This uses its own 5 s token, independent of the loop's token, and any error is ignored.
        using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await api.Rpc("ac_fermer_session", new { jeton }, delai.Token); } catch { }
    }
}
