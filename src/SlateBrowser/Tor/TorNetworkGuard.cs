/*
 * Confines the dedicated WebView2 runtime used for Tor browsing, and its host process, with
 * Windows Firewall rules so that they can reach only loopback. CheckOverrides refuses WebView2
 * environment variables and registry configuration. Install runs as administrator, rewrites two
 * outbound block rules for each executable, and then calls Verify. Verify checks that the firewall
 * is on for every profile and that each rule still matches what Install writes. Both methods build
 * the rule set from Programs and RuleName, so they always agree on which rules exist.
 */
using Microsoft.Win32;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SlateBrowser.Tor;

public static class TorNetworkGuard
{
    // Loopback (127.0.0.0/8 and ::1) is left out of the blocked ranges.
    public const string RemoteRanges =
        "0.0.0.0-126.255.255.255,128.0.0.0-255.255.255.255,::/128,::2-ffff:ffff:ffff:ffff:ffff:ffff:ffff:ffff";

    public static string RuntimePath => Path.Combine(AppContext.BaseDirectory,
        "TorRuntime", "Microsoft.WebView2.FixedVersionRuntime.153.0.4234.32.x64");

    /// <summary>
    /// Prefers a separate SlateTorHost.exe beside the app. Without it, the running Slate executable
    /// becomes the host, and its rules then restrict that path.
    /// </summary>
    public static string HostPath => File.Exists(Path.Combine(AppContext.BaseDirectory, "SlateTorHost.exe"))
        ? Path.Combine(AppContext.BaseDirectory, "SlateTorHost.exe")
        : Environment.ProcessPath ?? throw new InvalidOperationException("The Slate executable path is unavailable.");

    /// <summary>
    /// The full path is uppercased before hashing with SHA-256, so paths that differ only in case
    /// get the same name. Only the first 24 hex characters (96 bits) of the hash are kept. Each
    /// path gets two names, such as "Slate Tor isolation &lt;24 hex&gt; Internet" and the same name
    /// ending in " UDP".
    /// </summary>
    private static string RuleName(string path, bool udp) =>
        "Slate Tor isolation " + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path
        .GetFullPath(path).ToUpperInvariant()))).Substring(0, 24) + (udp ? " UDP" : " Internet");

    /// <summary>
    /// Collects every .exe at any depth under the runtime folder, plus the host. The folder must
    /// exist, or GetFiles throws.
    /// </summary>
    private static IEnumerable<string> Programs() => Directory.GetFiles(RuntimePath, "*.exe", SearchOption.AllDirectories).Append(HostPath);

    public static void CheckOverrides()
    {
        // Any variable starting with WEBVIEW2_, in any letter case, is refused before the platform
        // or the registry is checked.
        if (Environment.GetEnvironmentVariables().Keys.Cast<string>()
            .Any(k => k.StartsWith("WEBVIEW2_", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Tor cannot start with WebView2 environment overrides.");
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("Tor's network guard needs Windows.");

        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            foreach (var path in new[] { @"Software\Policies\Microsoft\Edge\WebView2",
                @"Software\Microsoft\Edge\WebView2" })
            {
                // OpenSubKey returns null for a missing key. A key that exists but has no values
                // or subkeys is allowed.
                using var key = root.OpenSubKey(path);
                if (key != null && (key.SubKeyCount > 0 || key.ValueCount > 0))
                    throw new InvalidOperationException(
                        "A managed WebView2 override is present. Tor will not bypass device policy or use an unverified configuration.");
            }
    }

    public static void Verify()
    {
        if (!File.Exists(Path.Combine(RuntimePath, "msedgewebview2.exe")) || !File.Exists(HostPath))
            throw new InvalidOperationException("The dedicated Tor runtime is missing. Run build.bat and install the complete package.");

        // Creates the Windows Firewall COM policy and reaches its properties through dynamic
        // dispatch. The outer finally releases it even when a check throws.
        dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"))!;
        try
        {
            // In the firewall API, 1, 2 and 4 are the domain, private and public profiles.
            foreach (var profile in new[] { 1, 2, 4 })
                if (!(bool)policy.FirewallEnabled[profile]) throw new InvalidOperationException("Tor requires Windows Firewall to be enabled on every network profile.");
            // A non-zero state means group policy overrides or limits local rules, so the local
            // rules read here might not be the ones in force.
            if ((int)policy.LocalPolicyModifyState != 0)
                throw new InvalidOperationException("Device policy prevents verification of the Tor network guard.");

            foreach (var program in Programs())
                foreach (var udp in new[] { false, true })
                {
                    dynamic? rule;
                    // Rules.Item throws for an absent name. That case is reported as setup that
                    // has not been run, not as a changed rule.
                    try { rule = policy.Rules.Item(RuleName(program, udp)); }
                    catch (Exception ex) when (ex is COMException or FileNotFoundException)
                    { throw new InvalidOperationException("The Tor network guard needs one-time administrator setup.", ex); }
                    try
                    {
                        // Compares back every field Install writes: enabled, block action (0),
                        // outbound direction (2), all profiles, protocol UDP (17) or any (256),
                        // the same executable ignoring case, and the expected address set.
                        if (!(bool)rule.Enabled || (int)rule.Action != 0 || (int)rule.Direction != 2
                            || (int)rule.Profiles != int.MaxValue || (int)rule.Protocol != (udp ? 17 : 256)
                            || !string.Equals((string)rule.ApplicationName, program, StringComparison.OrdinalIgnoreCase)
                            || !EquivalentRanges((string)rule.RemoteAddresses, udp ? "*" : RemoteRanges))
                            throw new InvalidOperationException("A Tor network guard rule has changed. Tor traffic has been stopped.");
                    }
                    finally { Marshal.FinalReleaseComObject(rule); }
                }
        }
        finally { Marshal.FinalReleaseComObject(policy); }
    }

    /// <summary>
    /// Compares the comma lists as sets, ignoring order, case and duplicates. "::/128" and "::"
    /// count as the same entry, so either spelling passes.
    /// </summary>
    private static bool EquivalentRanges(string left, string right)
        => left.Replace("::/128", "::").Split(',').ToHashSet(StringComparer.OrdinalIgnoreCase)
            .SetEquals(right.Replace("::/128", "::").Split(','));

    public static void Install()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        if (!new System.Security.Principal.WindowsPrincipal(identity)
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
            throw new InvalidOperationException("Administrator permission is required to install Tor's network guard.");

        dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"))!;
        try
        {
            foreach (var program in Programs())
                foreach (var udp in new[] { false, true })
                {
                    var name = RuleName(program, udp);
                    // Removing the rule first lets a reinstall replace it. A COMException for a
                    // missing name is ignored.
                    try { policy.Rules.Remove(name); } catch (COMException) { }
                    dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"))!;
                    try
                    {
                        rule.Name = name; rule.Description = "Restricts only Slate's dedicated Tor host/runtime. Ordinary Slate browsing and the Tor relay client are unaffected.";
                        rule.ApplicationName = program; rule.Protocol = udp ? 17 : 256;
                        rule.Direction = 2; rule.Action = 0; rule.Profiles = int.MaxValue;
                        rule.RemoteAddresses = udp ? "*" : RemoteRanges; rule.Enabled = true;
                        policy.Rules.Add(rule);
                    }
                    finally { Marshal.FinalReleaseComObject(rule); }
                }
        }
        finally { Marshal.FinalReleaseComObject(policy); }

        // Reads the rules back and also rechecks the firewall profiles, so Install fails unless
        // the result is actually in force.
        Verify();
    }
}
