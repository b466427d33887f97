namespace QuaviLin;

internal static class Config
{
    public const int Build = 5;
    public const string Version = "1.3.0";

    public const int ConsentementVersion = 2;

    public const string SiteUrl = "https://site-tournoi.example";
    public const string PageAntiCheat = SiteUrl + "/anticheat";
    public const string RelaisUrl = "https://relais-tournoi.example";

    public const int IntervalleHeartbeat = 30;
    public const int IntervalleProcessus = 45;
    public const int IntervalleMateriel = 180;
    public const int IntervalleSignatures = 1800;

    public const int CaptureMinSecondes = 120;
    public const int CaptureMaxSecondes = 300;

    public const string SupabaseUrl = "https://projet-supabase.example";
    public const string ClePublique = "SUPABASE_PUBLISHABLE_KEY";
}
