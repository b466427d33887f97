/*
 * Runs each check of Analyse against a fixed signature list held only in memory. Each check is
 * timed and its result is appended as one line to a text report, which is written to the given
 * file at the end.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using QuaviLin.Detections;

namespace QuaviLin;

// Diagnostic local (hors-ligne) pour valider les detections sans base :
// signatures bidon (processus, fenetre, USB VID_FFFF, pilote), SecureBoot, VPN, capture.
// Le rapport est ecrit dans le fichier donne.
internal static class Diagnostic
{
    public static void Executer(string fichier)
    {
        // The list pairs names that should match nothing with ordinary system names that should
        // match. It mixes upper-case and lower-case USB values.
        var sigs = new List<Signature>
        {
            new(1, "processus", "uac-test-triche.exe"),
            new(2, "processus", "explorer"),
            new(3, "fenetre", "Explor"),
            new(4, "usb", "VID_FFFF"),
            new(5, "usb", "vid_046d"),
            new(6, "pilote", "disk.sys"),
        };

        var rapport = new StringBuilder();
        rapport.AppendLine($"QuaviLin {Config.Version} (build {Config.Build}) - diagnostic {DateTime.Now}");
        rapport.AppendLine("Administrateur : " + new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator));

        // Catches a check's exception and writes it as its result, so the remaining checks still
        // run. CPU time is the change in the whole process's processor time. Detection lists
        // become "#id value" entries joined by " | ", and an empty list gives empty text.
        void Record(string nom, Func<object?> f)
        {
            var cpuAvant = Process.GetCurrentProcess().TotalProcessorTime;
            var chrono = Stopwatch.StartNew();
            object? sortie;
            try { sortie = f(); } catch (Exception e) { sortie = "ERREUR " + e.GetType().Name + " : " + e.Message; }
            var cpu = (Process.GetCurrentProcess().TotalProcessorTime - cpuAvant).TotalMilliseconds;
            string texte = sortie is IEnumerable<Detection> liste
                ? string.Join(" | ", liste.Select(x => $"#{x.SignatureId} {x.Valeur}"))
                : sortie?.ToString() ?? "null";
            rapport.AppendLine($"{nom} ({chrono.ElapsedMilliseconds} ms, CPU {cpu:0} ms) : {texte}");
        }

        Record("Processus", () => Analyse.Processus(sigs));
        Record("Fenetres", () => Analyse.Fenetres(sigs));
        Record("Peripheriques", () => Analyse.Peripheriques(sigs));
        Record("Pilotes", () => Analyse.Pilotes(sigs));
        Record("SecureBoot", () => Analyse.SecureBoot());
        Record("Vpn", () => Analyse.Vpn());
        Record("Capture", () =>
        {
            var jpeg = Capture.Prendre();
            // Integer division truncates, so 150000 bytes reads as 146 Ko.
            return jpeg == null ? "rien" : $"{jpeg.Length / 1024} Ko";
        });
        // ToList forces the lazy Concat to run inside the timing, before the CPU time is read.
        Record("Processus+Fenetres (2e passage)", () => Analyse.Processus(sigs).Concat(Analyse.Fenetres(sigs)).ToList());

        File.WriteAllText(fichier, rapport.ToString());
    }
}
