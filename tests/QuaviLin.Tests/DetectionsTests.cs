using QuaviLin.Detections;

namespace QuaviLin.Tests;

// J5/J6/J10 : fenêtres, périphériques USB et capture (stand-ins de stubs/win32 sous Mono).
public class DetectionsTests
{
    [Fact]
    public void Fenetres_TitreDUneFenetreAffichee()
    {
        var fin = Banc.Lancer(() => Application.Run(new Form { Text = "Explorateur de fichiers — test" }));
        var fenetre = Banc.Fenetre("Explorateur de fichiers — test");

        // Signature 3 matches the shown title whatever the case. Valeur holds the full window
        // title, not the signature text.
        var trouvees = Analyse.Fenetres([new(3, "fenetre", "explorateur"), new(9, "fenetre", "Cheat Engine")]);
        Banc.Sur(fenetre, fenetre.Close);
        Assert.True(fin.Wait(10000));

        Assert.Equal("Explorateur de fichiers — test", Assert.Single(trouvees, d => d.SignatureId == 3).Valeur);
        Assert.DoesNotContain(trouvees, d => d.SignatureId == 9);
    }

    [Fact]
    public void Peripheriques_VidSeulOuVidEtPid()
    {
        var dossier = Path.Combine(Path.GetTempPath(), "quavilin-usb-" + Guid.NewGuid());
        void Appareil(string nom, string vid, string pid)
        {
            Directory.CreateDirectory(Path.Combine(dossier, nom));
            File.WriteAllText(Path.Combine(dossier, nom, "idVendor"), vid + "\n");
            File.WriteAllText(Path.Combine(dossier, nom, "idProduct"), pid + "\n");
        }
        Appareil("1-1", "046d", "c077");
        Appareil("1-2", "ffff", "0001");
        // A name with ':' is a USB interface with no idVendor file, and must be skipped without
        // error.
        Directory.CreateDirectory(Path.Combine(dossier, "1-1:1.0")); // interface, pas un appareil
        Environment.SetEnvironmentVariable("SETUPAPI_USB_DEVICES", dossier);
        try
        {
            // Expected: a VID alone matches any product of that vendor (1), and spaces and case
            // are ignored (2). VID and PID must both match: 3 has the wrong PID, 4 matches. An
            // unknown vendor (5) never matches.
            var trouvees = Analyse.Peripheriques(
            [
                new(1, "usb", "vid_046d"), new(2, "usb", "VID_046D & PID_C077"), new(3, "usb", "VID_046D&PID_0001"),
                new(4, "usb", "VID_FFFF&PID_0001"), new(5, "usb", "VID_1234"),
            ]);
            Assert.Equal([1L, 2L, 4L], trouvees.Select(d => d.SignatureId!.Value).OrderBy(i => i));
            // The hit is reported upper-case as VID_xxxx&PID_xxxx, with the trailing newline of
            // the files gone.
            Assert.Contains(trouvees, d => d.Valeur == "VID_046D&PID_C077");
        }
        finally
        {
            Environment.SetEnvironmentVariable("SETUPAPI_USB_DEVICES", null);
            Directory.Delete(dossier, true);
        }
    }

    [Fact]
    public void Capture_JpegDeMoinsDe900Ko()
    {
        var jpeg = Capture.Prendre();

        Assert.NotNull(jpeg);
        Assert.InRange(jpeg!.Length, 1, 900 * 1024);
        // A JPEG starts with the bytes FF D8. The size must be between 1 and 921,600 bytes.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
    }
}
