using System.Diagnostics;

namespace QuaviLin.Tests;

// J10 : le diagnostic hors-ligne écrit chaque ligne et trouve un processus de sa liste.
public class DiagnosticTests
{
    [Fact]
    public void RapportCompletAvecProcessusTrouve()
    {
        var dossier = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quavilin-tests-" + Guid.NewGuid())).FullName;
        var triche = Path.Combine(dossier, "uac-test-triche");
        File.Copy("/bin/sleep", triche);
        using var processus = Process.Start(triche, "60")!;
        try
        {
            var rapport = Path.Combine(dossier, "rapport.txt");
            Diagnostic.Executer(rapport);
            var lignes = File.ReadAllLines(rapport);

            Assert.StartsWith($"QuaviLin {Config.Version} (build {Config.Build})", lignes[0]);
            foreach (var nom in new[] { "Administrateur", "Processus", "Fenetres", "Peripheriques", "Pilotes", "SecureBoot", "Vpn", "Capture", "Processus+Fenetres (2e passage)" })
                Assert.Contains(lignes, l => l.StartsWith(nom + " "));
            Assert.DoesNotContain(lignes, l => l.Contains("ERREUR"));
            Assert.Contains("#1 uac-test-triche.exe", lignes.First(l => l.StartsWith("Processus (")));
        }
        finally
        {
            processus.Kill();
            Directory.Delete(dossier, true);
        }
    }
}
