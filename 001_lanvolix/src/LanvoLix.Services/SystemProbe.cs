/*
 * Reads live machine state for the installer: product and Windows Installer registry entries,
 * service status, running processes, drives, antivirus products, reboot flags and listening TCP
 * ports. All registry reads go through Hklm64, so the 64-bit view is used whatever the process
 * bitness. Most methods catch exceptions and return an empty list, null, false or Missing instead
 * of throwing, so callers treat those values as "unknown". ListeningPorts is the only caller of
 * TcpListeners, which walks the native TCP table filled by GetExtendedTcpTable.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;
using LanvoLix.Core;

namespace LanvoLix.Services;

/// <summary>Makine üzerindeki canlı durum: kayıt, servis, süreç, ağ.</summary>
public static class SystemProbe
{
    public const string PgService = "postgresql-x64-18";
    public const string LegacyService = "ALTELOR";

    /// <summary>
    /// Returns 0 on success. It is called twice: first to learn the buffer size, then to fill the
    /// buffer.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(nint pTcpTable, ref int pdwSize,
                                                   bool bOrder, int ulAf, int tableClass, uint reserved);
    private const int AF_INET = 2, AF_INET6 = 23;
    /// <summary>
    /// Table class 3 selects listening rows that include the owning process id.
    /// </summary>
    private const int TCP_TABLE_OWNER_PID_LISTENER = 3;

    /// <summary>
    /// Each access opens a fresh base key. Registry64 avoids redirection to WOW6432Node from a
    /// 32-bit process.
    /// </summary>
    private static RegistryKey Hklm64 =>
        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    /// <summary>Makinede kayıtlı ALTELOR kurulumları (v2): HKLM\SOFTWARE\TelleLix\ALTELOR\&lt;hat&gt;.</summary>
    public static List<InstalledLine> InstalledLines()
    {
        // Subkeys that fail IsLineId or lack InstallDir are skipped. An exception returns whatever
        // was collected so far, still sorted by Id.
        var lines = new List<InstalledLine>();
        try
        {
            using var root = Hklm64.OpenSubKey(ProductLine.RegistryRoot);
            if (root is null) return lines;
            foreach (var id in root.GetSubKeyNames())
            {
                if (!ProductLine.IsLineId(id)) continue;
                using var k = root.OpenSubKey(id);
                // Whitespace is trimmed first, then trailing backslashes, e.g. "C:\X\ " becomes
                // "C:\X". A value of "\" becomes empty and is skipped.
                var dir = (k?.GetValue("InstallDir") as string)?.Trim().TrimEnd('\\');
                if (string.IsNullOrEmpty(dir)) continue;
                lines.Add(new InstalledLine(id, dir, k?.GetValue("Version") as string));
            }
        }
        catch { }
        return lines.OrderBy(l => l.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>Makinedeki eski tek-hat kurulumunun dizini (HKLM\SOFTWARE\TelleLix\ALTELOR\InstallDir).</summary>
    public static string? LegacyInstallDir()
    {
        try
        {
            // Unlike PreviousInstallDir, this reads InstallDir directly on the root key rather
            // than on a line subkey.
            using var k = Hklm64.OpenSubKey(ProductLine.RegistryRoot);
            var d = (k?.GetValue("InstallDir") as string)?.Trim();
            return string.IsNullOrEmpty(d) ? null : d.TrimEnd('\\');
        }
        catch { return null; }
    }

    /// <summary>Makinede eski tek-hat ürün kaydı var mı (UpgradeCodes'ta V1 yükseltme kodu) ve sürümü.</summary>
    public static (bool present, string? displayVersion) LegacyProduct()
    {
        try
        {
            // Windows Installer stores upgrade codes in packed GUID form. The 32-character value
            // names under that key are the packed product codes; the first one is taken.
            using var uc = Hklm64.OpenSubKey($@"SOFTWARE\Classes\Installer\UpgradeCodes\{
                               ProductLine.PackedGuid(ProductLine.LegacyUpgradeCode)}");
            var code = uc?.GetValueNames().FirstOrDefault(n => n.Length == 32);
            if (code is null) return (false, null);
            // Per-machine installs record their properties under the S-1-5-18 UserData hive.
            // present stays true even if DisplayVersion is missing.
            using var p = Hklm64.OpenSubKey(
                $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\{
                  code}\InstallProperties");
            return (true, (p?.GetValue("DisplayVersion") as string)?.Trim());
        }
        catch { return (false, null); }
    }

    /// <summary>Verilen yükseltme kodlu ürünün kurulu olup olmadığı, ürün kodu ve sürümü.</summary>
    public static (string Code, string? Version)? InstalledProduct(string upgradeCode)
    {
        try
        {
            using var uc = Hklm64.OpenSubKey($@"SOFTWARE\Classes\Installer\UpgradeCodes\{
                               ProductLine.PackedGuid(upgradeCode)}");
            var code = uc?.GetValueNames().FirstOrDefault(n => n.Length == 32);
            var guid = ProductLine.UnpackGuid(code);
            // A product code that does not unpack to a GUID is treated as not installed.
            if (code is null || guid is null) return null;
            using var p = Hklm64.OpenSubKey(
                $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\{
                  code}\InstallProperties");
            return (guid, (p?.GetValue("DisplayVersion") as string)?.Trim());
        }
        catch { return null; }
    }

    public static SvcState Service(string name)
    {
        try
        {
            using var sc = new ServiceController(name);
            // Any state other than Running, including StartPending, reports Stopped. A missing
            // service makes Status throw, which maps to Missing.
            return sc.Status == ServiceControllerStatus.Running ? SvcState.Running : SvcState.Stopped;
        }
        catch (InvalidOperationException) { return SvcState.Missing; }
        catch { return SvcState.Missing; }
    }

    /// <summary>Bu hat için makinede kayıtlı önceki kurulum dizini (Çoklu mod için).</summary>
    public static string? PreviousInstallDir(string line)
    {
        try
        {
            using var k = Hklm64.OpenSubKey(ProductLine.RegistryKey(line));
            var d = (k?.GetValue("InstallDir") as string)?.Trim();
            return string.IsNullOrEmpty(d) ? null : d.TrimEnd('\\');
        }
        catch { return null; }
    }

    public static (string path, string? version)? Node()
    {
        try
        {
            using var k = Hklm64.OpenSubKey(@"SOFTWARE\Node.js");
            var p = k?.GetValue("InstallPath") as string;
            if (string.IsNullOrWhiteSpace(p)) return null;
            var v = k?.GetValue("Version") as string;
            var exe = Path.Combine(p, "node.exe");
            // If the registry has no Version, the version falls back to node.exe's ProductVersion.
            // It stays null if the file is absent too.
            if (v is null && File.Exists(exe))
                v = FileVersionInfo.GetVersionInfo(exe).ProductVersion;
            return (p, v);
        }
        catch { return null; }
    }

    public static async Task<bool> TcpOpenAsync(string host, int port, int timeoutMs)
    {
        try
        {
            using var c = new TcpClient();
            var t = c.ConnectAsync(host, port);
            // Connect races a delay. On timeout, or if the connect faulted, the result is false
            // without awaiting the exception, and disposing the client ends the pending attempt.
            return await Task.WhenAny(t, Task.Delay(timeoutMs)) == t && c.Connected;
        }
        catch { return false; }
    }

    public static long? FreeBytes(string path)
    {
        try
        {
            // Uses the root of the full path, e.g. "D:\data\x" gives "D:\". Roots DriveInfo
            // rejects, and drives that aren't ready, give null.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return null;
            var d = new DriveInfo(root);
            return d.IsReady ? d.AvailableFreeSpace : null;
        }
        catch { return null; }
    }

    public static bool IsNetworkPath(string path)
    {
        try
        {
            // A UNC prefix counts as network without a drive lookup. Otherwise the drive type of
            // the root decides.
            if (path.StartsWith(@"\\")) return true;
            var root = Path.GetPathRoot(path);
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch { return false; }
    }

    public static bool DriveExists(string root)
    {
        // A drive that exists but isn't ready, such as an empty removable drive, reports false.
        try { return new DriveInfo(root).IsReady; }
        catch { return false; }
    }

    /// <summary>Kurulum dizininden çalışan yönetici (*-manager), servis, api-gateway ve nats-server
    /// süreçleri. Yolu okunamayan süreç <paramref name="countUnknown"/> ise sayılır;
    /// <paramref name="installDir"/>=null ise liste boştur.</summary>
    public static List<string> RunningAltelorProcesses(string? installDir, bool countUnknown)
    {
        if (installDir is null) return new List<string>();
        var busy = new List<string>();
        // Names of all running processes ending in "-manager", deduplicated case-insensitively.
        // Each Process is disposed right after its name is read.
        var managers = Process.GetProcesses()
            .Select(q => { using (q) return q.ProcessName; })
            .Where(n => n.EndsWith("-manager", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var name in managers.Concat(new[] { "altelor-service", "api-gateway", "nats-server" }))
        {
            foreach (var p in Process.GetProcessesByName(name))
            {
                using (p)
                {
                    string? path = null;
                    // MainModule can throw for protected or other-bitness processes. In that case
                    // countUnknown decides ownership.
                    try { path = p.MainModule?.FileName; } catch { }  // erişilemezse sahiplik belirsiz
                    var owned = path is null
                        ? countUnknown
                        : path.StartsWith(installDir + @"\", StringComparison.OrdinalIgnoreCase);
                    if (owned) busy.Add(name + ".exe");
                }
            }
        }
        // Several instances of one program add the same name, hence Distinct.
        return busy.Distinct().ToList();
    }

    /// <summary>Kurulu antivirüs ürünleri (SecurityCenter2); okunamazsa null.</summary>
    public static List<string>? Antivirus()
    {
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                @"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct");
            // Returns null when the WMI query fails, so "unknown" is distinct from an empty list
            // meaning no product was reported.
            return s.Get().Cast<System.Management.ManagementObject>()
                    .Select(o => o["displayName"] as string)
                    .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!).Distinct().ToList();
        }
        catch { return null; }
    }

    public static bool RebootPending()
    {
        try
        {
            // Any one of three indicators means a reboot is pending: the servicing RebootPending
            // key, the update RebootRequired key, or a non-empty PendingFileRenameOperations
            // multi-string value.
            using var k1 = Hklm64.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            if (k1 is not null) return true;
            using var k2 = Hklm64.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            if (k2 is not null) return true;
            using var k3 = Hklm64.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
            var pfro = k3?.GetValue("PendingFileRenameOperations") as string[];
            return pfro is { Length: > 0 };
        }
        catch { return false; }
    }

    /// <summary>Dinleyen TCP portları → süreç adı (Uygulama Portları ön denetimi).</summary>
    public static Dictionary<int, string> ListeningPorts()
    {
        var map = new Dictionary<int, string>();
        // IPv4 is read before IPv6, and the first owner of a port wins. A port open on both
        // families therefore reports the IPv4 process. Processes that exited or can't be opened
        // appear as "PID n".
        foreach (var af in new[] { AF_INET, AF_INET6 })
            foreach (var (port, pid) in TcpListeners(af))
            {
                if (map.ContainsKey(port)) continue;
                string name;
                try { using var p = Process.GetProcessById(pid); name = p.ProcessName; }
                catch { name = "PID " + pid; }
                map[port] = name;
            }
        return map;
    }

    private static IEnumerable<(int port, int pid)> TcpListeners(int af)
    {
        int size = 0;
        // The call with a null buffer only reports the required size in bytes.
        GetExtendedTcpTable(0, ref size, false, af, TCP_TABLE_OWNER_PID_LISTENER, 0);
        if (size <= 0) yield break;
        nint buf = Marshal.AllocHGlobal(size);
        try
        {
            // If the table grew between the two calls, this call fails and the enumeration yields
            // nothing.
            if (GetExtendedTcpTable(buf, ref size, false, af, TCP_TABLE_OWNER_PID_LISTENER, 0) != 0) yield break;
            // The table starts with a 4-byte row count, and the rows follow at offset 4.
            int count = Marshal.ReadInt32(buf);
            // An IPv4 row puts the local port at 8 and the pid at 20 (24 bytes). An IPv6 row holds
            // a 16-byte address plus scope id before the port (offset 20) and the pid at 52 (56
            // bytes).
            int rowSize = af == AF_INET ? 24 : 56;  // MIB_TCPROW_OWNER_PID / MIB6ROW
            int portOff = af == AF_INET ? 8 : 20;
            int pidOff = af == AF_INET ? 20 : 52;
            for (int i = 0; i < count; i++)
            {
                nint row = buf + 4 + i * rowSize;
                int raw = Marshal.ReadInt32(row + portOff);
                // The port is stored in network byte order in the low 16 bits. Swapping the two
                // bytes gives the value, e.g. raw 0x5000 becomes 0x0050 = 80.
                int port = ((raw & 0xff) << 8) | ((raw >> 8) & 0xff);
                int pid = Marshal.ReadInt32(row + pidOff);
                yield return (port, pid);
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
    }
}
