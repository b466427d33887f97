/*
 * Checks the local Windows machine against signatures, each scan keeping only signatures of its
 * own Type: running process names, visible window titles, present device IDs and running driver
 * services. Two further checks read the Secure Boot flag and look for an active VPN-like network
 * adapter. Signature scans return Detection records carrying the matching signature's Id and a
 * display value, and return an empty list at once when no signature of their type is given. Many
 * operating-system failures are caught per item or per scan, giving fewer results rather than an
 * exception.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace QuaviLin.Detections;

/// <summary>
/// Every Detection built here has Type "signature"; Valeur is the text reported for the hit, such
/// as a process name with ".exe" or a truncated window title.
/// </summary>
internal sealed record Detection(string Type, long? SignatureId, string Valeur);

internal static partial class Analyse
{
    /// <summary>
    /// Signature values lose any ".exe" because ProcessName has none, so "Tool.EXE" matches a
    /// process "tool" and is reported as "tool.exe"; TryAdd keeps the first signature when two
    /// values reduce to the same name.
    /// </summary>
    public static List<Detection> Processus(IReadOnlyList<Signature> signatures)
    {
        var parNom = new Dictionary<string, Signature>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in signatures.Where(s => s.Type == "processus"))
            parNom.TryAdd(SansExtension(s.Valeur, ".exe"), s);

        var found = new List<Detection>();
        if (parNom.Count == 0) return found;

        foreach (var p in Process.GetProcesses())
        {
            // Each Process is disposed after its check, matched or not.
            using (p)
            {
                string nom;
                try { nom = p.ProcessName; }
                catch { continue; } // processus protégés / déjà terminés
                if (parNom.TryGetValue(nom, out var sig))
                    found.Add(new Detection("signature", sig.Id, nom + ".exe"));
            }
        }
        return found;
    }

    /// <summary>
    /// Titles are gathered first, then each distinct title is tested against every window signature
    /// as a case-insensitive substring, so one title can yield one detection per matching
    /// signature.
    /// </summary>
    public static List<Detection> Fenetres(IReadOnlyList<Signature> signatures)
    {
        var sigs = signatures.Where(s => s.Type == "fenetre").ToList();
        var found = new List<Detection>();
        if (sigs.Count == 0) return found;

        var titres = new List<string>();
        EnumWindows((h, _) =>
        {
            // The callback returns true on every path so enumeration goes on through all windows.
            if (!IsWindowVisible(h)) return true;
            int len = GetWindowTextLengthW(h);
            // Empty titles and titles over 500 characters are skipped; the buffer has one extra
            // slot for the terminating null and only the n copied characters are kept.
            if (len <= 0 || len > 500) return true;
            var buf = new char[len + 1];
            int n = GetWindowTextW(h, buf, buf.Length);
            if (n > 0) titres.Add(new string(buf, 0, n));
            return true;
        }, IntPtr.Zero);

        foreach (var titre in titres.Distinct())
            foreach (var sig in sigs)
                if (titre.Contains(sig.Valeur, StringComparison.OrdinalIgnoreCase))
                    found.Add(new Detection("signature", sig.Id, Couper(titre, 200)));

        return found;
    }

    public static List<Detection> Peripheriques(IReadOnlyList<Signature> signatures)
    {
        var sigs = signatures.Where(s => s.Type == "usb").ToList();
        var found = new List<Detection>();
        if (sigs.Count == 0) return found;

        var vidpids = new HashSet<string>();
        var vids = new HashSet<string>();
        foreach (var id in IdentifiantsPeripheriques())
        {
            // IDs are uppercased first because the pattern only accepts uppercase hex; a vendor
            // key is always recorded, a vendor+product key only when a PID part follows.
            var m = RegexVidPid().Match(id.ToUpperInvariant());
            if (!m.Success) continue;
            vids.Add("VID_" + m.Groups[1].Value);
            if (m.Groups[2].Success) vidpids.Add("VID_" + m.Groups[1].Value + "&PID_" + m.Groups[2].Value);
        }

        foreach (var sig in sigs)
        {
            // A signature such as "vid_1234 & pid_abcd" becomes "VID_1234&PID_ABCD" and must match
            // a full pair, while "VID_1234" matches any device of that vendor.
            var cle = sig.Valeur.ToUpperInvariant().Replace(" ", "");
            bool match = cle.Contains("PID_") ? vidpids.Contains(cle) : vids.Contains(cle);
            if (match) found.Add(new Detection("signature", sig.Id, cle));
        }
        return found;
    }

    /// <summary>
    /// Each running driver is matched by its service name, then by its image file name without
    /// extension; the reported value appends the file name when the registry gave one.
    /// </summary>
    public static List<Detection> Pilotes(IReadOnlyList<Signature> signatures)
    {
        var parNom = new Dictionary<string, Signature>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in signatures.Where(s => s.Type == "pilote"))
            parNom.TryAdd(SansExtension(s.Valeur, ".sys"), s);

        var found = new List<Detection>();
        if (parNom.Count == 0) return found;

        IReadOnlyList<System.ServiceProcess.ServiceController> services;
        // If the driver list can't be read, nothing is reported.
        try { services = System.ServiceProcess.ServiceController.GetDevices(); }
        catch { return found; }

        foreach (var svc in services)
        {
            using (svc)
            {
                try
                {
                    // Non-running drivers are skipped, and an exception on one service skips only
                    // that service.
                    if (svc.Status != System.ServiceProcess.ServiceControllerStatus.Running) continue;
                    string? fichier = FichierPilote(svc.ServiceName);
                    if (parNom.TryGetValue(svc.ServiceName, out var sig)
                        || (fichier != null && parNom.TryGetValue(fichier, out sig)))
                        found.Add(new Detection("signature", sig.Id,
                            fichier != null ? svc.ServiceName + " (" + fichier + ".sys)" : svc.ServiceName));
                }
                catch { }
            }
        }
        return found;
    }

    public static bool? SecureBoot()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            // Value 1 gives true, any other integer false; a missing key, missing or non-integer
            // value, or read error gives null, keeping "unknown" distinct from "off".
            return k?.GetValue("UEFISecureBootEnabled") is int v ? v == 1 : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Lowercase substrings matched against an adapter's lowercased name and description; one hit
    /// flags the adapter.
    /// </summary>
    private static readonly string[] MotsVpn =
    [
        "vpn", "tap-windows", "tap adapter", "wintun", "wireguard", "openvpn", "nordlynx",
        "protonvpn", "mullvad", "expressvpn", "surfshark", "cyberghost", "windscribe",
        "hotspot shield", "zerotier", "hamachi", "radmin vpn", "tailscale", "softether",
        "fortinet", "cisco anyconnect", "globalprotect", "pangp", "sstp", "l2tp", "pptp", "ikev2",
    ];

    /// <summary>
    /// Returns the description, cut to 200 characters, of the first up adapter that is PPP or
    /// contains a keyword, or null if none does or enumeration fails.
    /// </summary>
    public static string? Vpn()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                string blob = (nic.Name + " " + nic.Description).ToLowerInvariant();
                // Virtual switch, Hyper-V and loopback adapters are excluded before the keyword
                // test, even when their text also contains a keyword.
                if (blob.Contains("vethernet") || blob.Contains("hyper-v") || blob.Contains("loopback")) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ppp || MotsVpn.Any(blob.Contains))
                    return Couper(nic.Description, 200);
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Trims, then removes the extension only at the end, ignoring case: " Foo.SYS " with ".sys"
    /// gives "Foo", while "sysmon" is unchanged.
    /// </summary>
    private static string SansExtension(string nom, string extension)
    {
        nom = nom.Trim();
        return nom.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
            ? nom[..^extension.Length] : nom;
    }

    private static string Couper(string s, int max) => s.Length > max ? s[..max] : s;

    private static string? FichierPilote(string service)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service);
            if (k?.GetValue("ImagePath") is not string img || img.Length == 0) return null;
            // Surrounding quotes are stripped first, so a quoted "\SystemRoot\...\abc.sys" still
            // yields "abc".
            return Path.GetFileNameWithoutExtension(img.Trim('"'));
        }
        catch { return null; }
    }

    // GeneratedRegex(@"VID_([0-9A-F]{4})(?:&PID_([0-9A-F]{4}))?") : UsbIdRegex (UsbIdRegex.cs), net48 n'a pas le générateur.
    private static partial Regex RegexVidPid();

    private static List<string> IdentifiantsPeripheriques()
    {
        var ids = new List<string>();
        // A zero or -1 handle means the device list couldn't be built, so an empty list is
        // returned.
        nint set = SetupDiGetClassDevsW(IntPtr.Zero, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
        if (set == IntPtr.Zero || set == (nint)(-1)) return ids;
        try
        {
            // cbSize must hold the struct size before the first enumeration call or SetupAPI
            // rejects it.
            var info = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
            var buf = new char[512];
            for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref info); i++)
            {
                // req includes the terminating null, hence req - 1 characters; an ID too long for
                // the 512-character buffer fails the call and is skipped.
                if (SetupDiGetDeviceInstanceIdW(set, ref info, buf, buf.Length, out int req) && req > 1)
                    ids.Add(new string(buf, 0, req - 1));
                // Caps the loop at 5002 devices even if enumeration keeps succeeding.
                if (i > 5000) break;
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        return ids;
    }

    // --- P/Invoke -----------------------------------------------------------------
    private const uint DIGCF_PRESENT = 0x2, DIGCF_ALLCLASSES = 0x4;

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        /// <summary>
        /// Pointer-sized so the struct's size matches SetupAPI's in both 32- and 64-bit processes.
        /// </summary>
        public nint Reserved;
    }

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint SetupDiGetClassDevsW(nint classGuid, string? enumerator, nint parent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(nint ensemble, uint index, ref SP_DEVINFO_DATA info);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInstanceIdW(
        nint ensemble, ref SP_DEVINFO_DATA info, [Out] char[] id, int taille, out int requis);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint ensemble);

    private delegate bool EnumWindowsProc(nint h, nint l);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc rappel, nint l);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint h);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLengthW(nint h);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint h, [Out] char[] texte, int max);
}
