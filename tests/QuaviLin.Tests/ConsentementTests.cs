namespace QuaviLin.Tests;

// J2 : le consentement enregistré n'est plus demandé, une version plus ancienne l'est à nouveau.
public class ConsentementTests
{
    [Fact]
    public void EnregistreRelu_VersionAncienneRedemandee()
    {
        var dossier = Path.Combine(Path.GetTempPath(), "quavilin-tests-" + Guid.NewGuid());
        // With XDG_CONFIG_HOME set, ApplicationData points into the temp folder. The assert on
        // fichier checks this.
        using (Banc.Variable("XDG_CONFIG_HOME", dossier))
        {
            Assert.False(Consentement.DejaAccepte());
            Consentement.Enregistrer();
            Assert.True(Consentement.DejaAccepte());

            var fichier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaviLin", "consentement.json");
            Assert.StartsWith(dossier, fichier);
            // A stored version 1 counts as older than the current consent, so it must be asked
            // again.
            File.WriteAllText(fichier, "{\"version\":1}");
            Assert.False(Consentement.DejaAccepte());
        }
        Directory.Delete(dossier, true);
    }
}
