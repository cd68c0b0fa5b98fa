using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace DorviTec.Net;

/// <summary>
/// Stable, anonymous machine fingerprint: the OS machine id (registry MachineGuid / Linux
/// machine-id) and physical MACs, each salted and hashed — no MAC is ever sent or stored raw.
/// Best effort: when no source is available the Value is empty.
/// </summary>
public static class HardwareId
{
    /// <summary>
    /// Part of every hashed input; changing it changes every fingerprint.
    /// </summary>
    private const string Salt = "DorviTec|hw|v1|";
    /// <summary>
    /// Built once per process. An empty result is cached as well, because "" is not null.
    /// </summary>
    private static string? _value;

    /// <summary>The stable hashed fingerprint (comma-joined per-source parts).</summary>
    public static string Value => _value ??= Build();

    /// <summary>"kind:hash" for one salted SHA-256 source hash, truncated to 24 hex.</summary>
    private static string Hash(string kind, string v) =>
        kind + ":" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(Salt + kind + "|" + v.Trim().ToLowerInvariant()))
        )[..24].ToLowerInvariant();

    /// <summary>
    /// The machine id comes first, then MACs, up to 6 parts in total. With a machine id present, at
    /// most 5 MACs are included.
    /// </summary>
    private static string Build()
    {
        var parts = new List<string>();
        try
        {   // the OS machine id: registry MachineGuid on Windows, /etc/machine-id on Linux
            string? g = null;
            // On Linux the first existing file wins; the dbus path is read only when
            // /etc/machine-id is absent.
            if (OperatingSystem.IsWindows())
                g = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            else
                foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                    if (g == null && File.Exists(f)) g = File.ReadAllText(f);
            // Hash trims and lowercases, so a trailing newline in the file does not change the
            // result.
            if (!string.IsNullOrWhiteSpace(g)) parts.Add(Hash("pc", g));
        }
        catch { }
        // Each source has its own try, so a failure reading the machine id still leaves the MACs,
        // and the reverse.
        try
        {   // a physical adapter MAC (skip virtual/VPN/loopback, local-admin bit set)
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                var desc = (n.Description ?? "").ToLowerInvariant();
                if (desc.Contains("virtual") || desc.Contains("vpn") || desc.Contains("hyper-v") || desc.Contains("vmware") ||
                    desc.Contains("loopback") || desc.Contains("bluetooth") || desc.Contains("tap-") || desc.Contains("wintun") || desc.Contains("wireguard")) continue;
                var b = n.GetPhysicalAddress()?.GetAddressBytes();
                if (b == null || b.Length != 6 || b.All(x => x == 0)) continue;   // empty/all-zero MAC
                // Bit 1 of the first octet marks a locally administered address.
                if ((b[0] & 2) != 0) continue;   // locally-administered (no burned-in MAC)
                var p = Hash("mac", Convert.ToHexString(b));
                // The same MAC seen on two adapters is counted once.
                if (!parts.Contains(p)) parts.Add(p);
                if (parts.Count >= 6) break;     // a small bounded set
            }
        }
        catch { }
        // Empty when no source yielded anything; Parse returns an empty array for that.
        return string.Join(",", parts);
    }

    /// <summary>Server side: the well-formed hash parts of an untrusted fingerprint,
    /// deduplicated, at most 6.</summary>
    public static string[] Parse(string? s)
    {
        // The length cap rejects oversized input before splitting.
        if (string.IsNullOrEmpty(s) || s.Length > 400) return [];
        return s.Split(',').Select(x => x.Trim()).Where(x =>
        {   // a known prefix followed by hex digits
            if (!(x.StartsWith("pc:") || x.StartsWith("mac:"))) return false;
            // 27 fits "pc:" plus 24 hex digits and 28 fits "mac:" plus 24.
            int L = x.Length; if (L < 27 || L > 28) return false;     // "pc:" or "mac:" + 24
            for (int i = x.IndexOf(':') + 1; i < x.Length; i++) if (!Uri.IsHexDigit(x[i])) return false;
            return true;
        }).Distinct().Take(6).ToArray();
    }
}
