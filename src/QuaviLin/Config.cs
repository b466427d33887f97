/*
 * Holds the client's fixed build and version numbers, polling intervals, capture bounds and server
 * addresses; the three addresses are read from environment variables on every property access and
 * fall back to built-in defaults.
 */
namespace QuaviLin;

internal static class Config
{
    public const int Build = 5;
    public const string Version = "1.3.0";

    public const int ConsentementVersion = 2;

    // Adresses des serveurs : QUAVILIN_SITE_URL, QUAVILIN_RELAIS_URL et QUAVILIN_SUPABASE_URL
    // les pointent ailleurs (ex. le stand-in local de stubs/serveur).
    public static string SiteUrl => Adresse("QUAVILIN_SITE_URL", "https://site-tournoi.example");
    public static string PageAntiCheat => SiteUrl + "/anticheat";
    public static string RelaisUrl => Adresse("QUAVILIN_RELAIS_URL", "https://relais-tournoi.example");

    public const int IntervalleHeartbeat = 30;
    public const int IntervalleProcessus = 45;
    public const int IntervalleMateriel = 180;
    public const int IntervalleSignatures = 1800;

    public const int CaptureMinSecondes = 120;
    public const int CaptureMaxSecondes = 300;

    public static string SupabaseUrl => Adresse("QUAVILIN_SUPABASE_URL", "https://projet-supabase.example");
    public const string ClePublique = "SUPABASE_PUBLISHABLE_KEY";

    private static string Adresse(string variable, string defaut) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } v ? v.TrimEnd('/') : defaut;
}
