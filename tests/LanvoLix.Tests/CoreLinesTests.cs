/*
 * Checks product line rules: port maps and clash checks, the choice of a free port block, line
 * ids, upgrade codes, MSI packed GUIDs and install folder choices. Paths are compared through N so
 * the tests hold on Linux too, and V5 recomputes name-based GUIDs independently so upgrade codes
 * are checked against the spec.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LanvoLix.Core;

namespace LanvoLix.Tests;

public class CoreLinesTests
{
    static string Set(IEnumerable<PortSpec> ports) => PortBlock.ToPortSet(ports);

    // Path.* builds Windows paths with other separators on Linux: compare with '/' only.
    static string N(string p) => Regex.Replace(p.Replace('\\', '/'), "/+", "/");

    static InstalledLine[] Lines(string[] dirs) => dirs.Select((d, i) => new InstalledLine("v26" + i, d, "26." + i)).ToArray();

    [Fact]
    public void Port_check_reports_clashes_and_suggests_the_next_free_block()
    {
        var mine = PortMap.FromToml("[ports]\nui_web = 8773\nmanager = 5000\n");
        var other = PortBlock.FromToml(@"D:\altelor\v262", "[server]\nport = 9999\n[ports]\nui_web = 8773\nnats = 4222\n");
        var listening = new Dictionary<int, string> { [8770] = "api-gateway.exe", [5000] = "python.exe", [4222] = "java" };

        // The own manager port 5000 is held by python.exe, not another install; ui_web and nats
        // clash with the other install's [ports] even though java listens on 4222, so the other
        // install is reported as holder. Port 9999 under [server] is not read, and 8770 held by
        // api-gateway.exe is not reported.
        var clashes = PortBlock.Clashes(mine, other, listening, PortMap.IsAltelorProcess);

        Assert.Equal(
            ["ui_web D:\\altelor\\v262 True", "manager python.exe False", "nats D:\\altelor\\v262 True"],
            clashes.Select(c => $"{c.Mine.Key} {c.Holder} {c.OtherInstall}"));
        // Block 0 is taken, so block 1 is suggested: the 8xxx ports and nats move up 100 and
        // manager moves up 1, e.g. 8773 → 8873, 4222 → 4322, 5000 → 5001.
        Assert.Equal("ui_web=8873;gateway=8870;projects=8871;bridge=8872;mcp=8874;manager=5001;nats=4322;alarm=8190",
            Set(PortBlock.Suggest(other, listening)!));
    }

    /// <summary>
    /// Third row: listening 8773 rules out block 0 and the foreign 5001 rules out block 1, so block
    /// 2 gives 8973 and 5002; in the second row 8090 alone is enough to skip block 0.
    /// </summary>
    [Theory]
    [InlineData(new int[0], new int[0], 8773, 5000)]
    [InlineData(new int[0], new[] { 8090 }, 8873, 5001)]
    [InlineData(new[] { 5001 }, new[] { 8773 }, 8973, 5002)]
    public void Suggest_takes_the_first_block_with_no_port_taken(int[] foreign, int[] listening, int ui, int manager)
    {
        var block = PortBlock.Suggest(foreign.Select(p => new ForeignPort("D:\\x", "k", p)),
            listening.ToDictionary(p => p, _ => "x"))!;
        Assert.Equal(ui, block.Single(p => p.Key == "ui_web").Port);
        Assert.Equal(manager, block.Single(p => p.Key == "manager").Port);
    }

    [Theory]
    [InlineData(49, 13773)]   // blocks 0..49 taken → block 50, the last one looked at
    [InlineData(50, null)]
    public void Suggest_gives_up_past_the_last_block(int lastTaken, int? ui)
    {
        // Listening on the nats port of block i, 4222 + 100 × i, rules that block out; blocks 0 to
        // 50 are tried, so block 50 gives 8773 + 5000 = 13773, and taking it too gives null.
        var listening = Enumerable.Range(0, lastTaken + 1).ToDictionary(i => 4222 + 100 * i, _ => "x");
        var block = PortBlock.Suggest([], listening);
        Assert.Equal(ui, block?.Single(p => p.Key == "ui_web").Port);
    }

    /// <summary>
    /// Only keys directly under [ports] count; [ports.extra] and other sections are skipped,
    /// trailing comments and CRLF are allowed, 0 and anything over 65535 are dropped, and commented
    /// or quoted values are ignored.
    /// </summary>
    [Theory]
    [InlineData("[ports]\nui_web = 8773\r\nnats=4300 # moved\n", "ui_web=8773;nats=4300")]
    [InlineData("ui_web = 8773\n[ports]\nmcp = 8774", "mcp=8774")]
    [InlineData("[ports.extra]\nmcp = 1\n[ports]\nmcp = 2\n[other]\nmcp = 3", "mcp=2")]
    [InlineData("[ports]\na = 0\nb = 65536\nc = 99999\nd = 65535", "d=65535")]
    [InlineData("[ports]\n# mcp = 1\nmcp = \"8774\"", "")]
    public void Foreign_ports_come_from_the_ports_section_only(string toml, string expected)
    {
        var list = PortBlock.FromToml("E:\\other", toml);
        Assert.All(list, p => Assert.Equal("E:\\other", p.Install));
        Assert.Equal(expected, string.Join(";", list.Select(p => $"{p.Key}={p.Port}")));
    }

    [Theory]
    [InlineData("[ports]\nmanager = 5050\nfoo = 1\n", "manager=5050")]
    [InlineData("[server]\nmanager = 5050\n[ports]\nnats = 70000\r\ngateway=9770", "gateway=9770")]
    public void Own_ports_are_the_defaults_overridden_by_the_ports_section(string toml, string changed)
    {
        // Keys and roles keep the defaults' order; unknown keys, other sections and out-of-range
        // values such as 70000 leave the defaults unchanged.
        var ports = PortMap.FromToml(toml);
        Assert.Equal(PortMap.Defaults.Select(p => p.Key + p.Role), ports.Select(p => p.Key + p.Role));
        Assert.Equal(changed, Set(ports.Except(PortMap.Defaults)));
    }

    [Fact]
    public void Busy_lists_the_wanted_ports_someone_listens_on()
    {
        // manager comes before nats, so the result follows the wanted list's order, not port
        // number; 9999 isn't wanted and is ignored.
        var busy = PortMap.Busy(PortMap.Defaults, new Dictionary<int, string> { [4222] = "nats-server", [9999] = "x", [5000] = "python" });
        Assert.Equal(["manager=5000 python", "nats=4222 nats-server"], busy.Select(b => $"{b.Spec.Key}={b.Spec.Port} {b.Owner}"));
    }

    /// <summary>
    /// Matching ignores case and an .exe suffix; "mymanager" and unrelated names don't match.
    /// </summary>
    [Theory]
    [InlineData("nats-server.exe", true)]
    [InlineData("NATS-SERVER", true)]
    [InlineData("ALTELOR-Manager.exe", true)]
    [InlineData("driver-modbus.exe", true)]
    [InlineData("postgres.exe", false)]
    [InlineData("nodejs", false)]
    [InlineData("mymanager", false)]
    public void Altelor_processes_are_recognised_by_name(string name, bool expected)
        => Assert.Equal(expected, PortMap.IsAltelorProcess(name));

    [Fact]
    public void New_line_gets_its_id_codes_and_folder()
    {
        // "27.3.1" becomes "v273"; its upgrade code is stable across calls and survives packing
        // and unpacking, and the default folder reuses D:/ytcc, the root of the existing line.
        var line = ProductLine.FromVersion("27.3.1")!;
        var code = ProductLine.UpgradeCodeFor(line);

        Assert.Equal("v273", line);
        Assert.Equal(code, ProductLine.UpgradeCodeFor("v273"));
        Assert.Equal("{" + code + "}", ProductLine.UnpackGuid(ProductLine.PackedGuid(code)));
        Assert.Equal("D:/ytcc/v273", N(ProductLine.DefaultFolder("C:", line, Lines(["D:/ytcc/v263"]))));
        Assert.Equal("scada_v273_", PurgeRules.DbPrefix(line));
    }

    /// <summary>
    /// Major plus a one-digit minor; a leading "v", a suffix and outer spaces are tolerated, while
    /// a two-digit or missing minor gives null.
    /// </summary>
    [Theory]
    [InlineData("26.3", "v263")]
    [InlineData("v27.3-x64", "v273")]
    [InlineData(" 26.3.1 ", "v263")]
    [InlineData("27.10", null)]
    [InlineData("27", null)]
    public void Line_id_comes_from_major_and_single_digit_minor(string version, string? expected)
        => Assert.Equal(expected, ProductLine.FromVersion(version));

    // RFC 4122 name-based v5 GUID, built from the spec.
    static string V5(string name)
    {
        var ns = Guid.Parse("6F2B9C14-3A7E-4D51-B8C0-2E9A41D7F305").ToByteArray(bigEndian: true);
        var h = SHA1.HashData([.. ns, .. Encoding.UTF8.GetBytes(name)])[..16];
        // The top nibble of byte 6 becomes 5, the version, and the next line sets the top two bits
        // of byte 8 to 10, the RFC 4122 variant.
        h[6] = (byte)(h[6] & 0x0F | 0x50);
        h[8] = (byte)(h[8] & 0x3F | 0x80);
        return new Guid(h, bigEndian: true).ToString("D").ToUpperInvariant();
    }

    [Fact]
    public void Line_upgrade_codes_are_v5_guids_of_the_line_name()
    {
        // The line code hashes "ALTELOR-" plus the line name, and the bundle code adds "-bundle".
        Assert.Equal(V5("ALTELOR-v273"), ProductLine.UpgradeCodeFor("v273"));
        Assert.Equal(V5("ALTELOR-v273-bundle"), ProductLine.BundleUpgradeCodeFor("v273"));
    }

    [Fact]
    public void Legacy_upgrade_codes_never_change()
    {
        // The legacy line maps to fixed codes instead of a v5 hash.
        Assert.Equal("CCDC4410-C52D-4EBA-9AEB-B6D9F58793DF", ProductLine.UpgradeCodeFor("legacy"));
        Assert.Equal("5B0D6E1A-7C3F-4E8B-9A21-3D6F0C4B8E57", ProductLine.BundleUpgradeCodeFor("legacy"));
    }

    [Fact]
    public void Guid_packs_the_msi_way()
    {
        // The first three groups are reversed character by character and each of the last eight
        // bytes has its two hex digits swapped, e.g. 2345 → 3254; output is upper case and
        // unpacking accepts lower case.
        Assert.Equal("87654321DCBA10FE32547698BADCFE10", ProductLine.PackedGuid("{12345678-abcd-EF01-2345-6789ABCDEF01}"));
        Assert.Equal("{12345678-ABCD-EF01-2345-6789ABCDEF01}", ProductLine.UnpackGuid("87654321dcba10fe32547698badcfe10"));
    }

    /// <summary>
    /// 31 characters or a non-hex digit gives null.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("87654321DCBA10FE32547698BADCFE1")]
    [InlineData("87654321DCBA10FE32547698BADCFE1G")]
    public void Bad_packed_guid_is_null(string? packed) => Assert.Null(ProductLine.UnpackGuid(packed));

    /// <summary>
    /// The new line goes under the root most installed lines use, or the drive plus "altelor" when
    /// there are none; in the third row each root is used once and D:/a wins by name.
    /// </summary>
    [Theory]
    [InlineData("C:", new string[0], "C:/altelor/v273")]
    [InlineData("C:", new[] { "D:/a/v261", "E:/b/v262", "E:/b/v263" }, "E:/b/v273")]
    [InlineData("C:", new[] { "E:/b/v262", "D:/a/v261" }, "D:/a/v273")]     // tie: first by name
    public void Default_folder_is_the_most_used_root_plus_the_line(string drive, string[] dirs, string expected)
        => Assert.Equal(expected, N(ProductLine.DefaultFolder(drive, "v273", Lines(dirs))));

    /// <summary>
    /// Case is ignored; true only when no other line's root equals the folder's root, and false
    /// when there are no lines at all.
    /// </summary>
    [Theory]
    [InlineData("D:/ytcc/v273", new string[0], false)]
    [InlineData("d:/YTCC/v273", new[] { "D:/ytcc/v263" }, false)]
    [InlineData("E:/x/v273", new[] { "D:/ytcc/v263" }, true)]
    [InlineData("E:/x/v273", new[] { "D:/ytcc/v263", "E:/x/v262" }, false)]
    public void Root_differs_only_from_a_root_no_other_line_uses(string folder, string[] dirs, bool expected)
        => Assert.Equal(expected, ProductLine.RootDiffersFromOthers(folder, Lines(dirs)));

    /// <summary>
    /// Either folder inside the other clashes, ignoring case; a shared name prefix such as
    /// ALTELOR-Old is not nesting, and an empty folder never clashes.
    /// </summary>
    [Theory]
    [InlineData(@"C:\ALTELOR\v273", @"C:\ALTELOR", true)]
    [InlineData(@"c:\altelor", @"C:\ALTELOR\sub", true)]
    [InlineData(@"C:\ALTELOR-Old", @"C:\ALTELOR", false)]
    [InlineData("", @"C:\ALTELOR", false)]
    public void Legacy_clash_is_a_folder_nested_either_way(string folder, string legacy, bool expected)
        => Assert.Equal(expected, ProductLine.LegacyClash(folder, legacy));
}
