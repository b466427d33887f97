namespace QuaviLin;

// Numéro de build, comparé aux versions minimale et dernière annoncées par le serveur.
internal static class Version
{
    public const int Numero = Config.Build;
}
