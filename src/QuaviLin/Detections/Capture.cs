using System.Runtime.InteropServices;

namespace QuaviLin.Detections;

// L'écran de la fenêtre active, en JPEG.
internal static class Capture
{
    private const int LargeurMax = 1600; // Assez pour lire les indices.
    private const int TailleMax = 900 * 1024;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    public static byte[]? Prendre()
    {
        var écran = Screen.FromHandle(GetForegroundWindow()).Bounds;
        if (écran.Width <= 0 || écran.Height <= 0) return null;
        using var complet = new Bitmap(écran.Width, écran.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(complet))
            g.CopyFromScreen(écran.Location, Point.Empty, écran.Size);

        // Réduction si besoin, puis JPEG qui baisse la qualité jusqu'à tenir la taille.
        double facteur = Math.Min(1.0, (double)LargeurMax / écran.Width);
        int w = (int)(écran.Width * facteur), h = (int)(écran.Height * facteur);
        using var mini = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(mini))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(complet, 0, 0, w, h);
        }
        var encodeur = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
            .First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        foreach (long qualité in new long[] { 60, 45, 30, 20 })
        {
            using var ms = new MemoryStream();
            using var p = new System.Drawing.Imaging.EncoderParameters(1);
            p.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                System.Drawing.Imaging.Encoder.Quality, qualité);
            mini.Save(ms, encodeur, p);
            if (ms.Length <= TailleMax) return ms.ToArray();
        }
        return null;
    }
}
