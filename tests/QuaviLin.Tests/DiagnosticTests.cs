namespace QuaviLin.Tests;

// J10 : le diagnostic hors-ligne écrit chaque ligne et trouve un processus de sa liste.
public class DiagnosticTests
{
    [Fact]
    public void RapportCompletAvecProcessusTrouve()
    {
        var rapport = Path.GetTempFileName();
        // The fake process stays alive until Executer has returned.
        using (Banc.Triche())
            Diagnostic.Executer(rapport);
        var lignes = File.ReadAllLines(rapport);
        File.Delete(rapport);

        Assert.StartsWith($"QuaviLin {Config.Version} (build {Config.Build})", lignes[0]);
        // Each check writes one line that starts with its name and a space. No line may contain
        // ERREUR.
        foreach (var nom in new[] { "Administrateur", "Processus", "Fenetres", "Peripheriques", "Pilotes", "SecureBoot", "Vpn", "Capture", "Processus+Fenetres (2e passage)" })
            Assert.Contains(lignes, l => l.StartsWith(nom + " "));
        Assert.DoesNotContain(lignes, l => l.Contains("ERREUR"));
        Assert.Contains("#1 uac-test-triche.exe", lignes.First(l => l.StartsWith("Processus (")));
    }
}
