using System.Globalization;
using System.Text.Json;
using LanvoLix.Core;

namespace LanvoLix.Tests;

public class CoreSetupTests
{
    static readonly string[] Known = ["DrvModbus", "DrvOpcUa", "DrvS7", "DrvIec104"];

    [Fact]
    public void Drivers_from_the_command_line_give_the_size_and_exes()
    {
        // The total is core plus the chosen drivers: 1000 + 100 + 50 = 1150. The unpicked 7 bytes
        // are not counted.
        var m = FeatureManifest.Parse("""
            {"coreBytes":1000,"drivers":[{"id":"DrvModbus","bytes":100},{"id":"DrvS7","bytes":50},{"id":"DrvOpcUa","bytes":7}]}
            """);
        // Short names such as "modbus" and full ids both resolve.
        var picked = DriverSelection.Parse("modbus;DrvS7", m.Drivers.Select(d => d.Id).ToList(), out var unknown);

        Assert.Empty(unknown);
        Assert.Equal(1150, m.TotalBytes(picked));
        Assert.Equal(["driver-modbus.exe", "driver-s7.exe"], picked.Select(DriverSelection.ExeName).Order());
    }

    /// <summary>
    /// An empty spec selects all and "None" selects none. Tokens split on commas, semicolons and
    /// spaces, ignore case and '-' or '_', and may be exe names. "Main" and "Drivers" are skipped
    /// without being reported. Unknown tokens are reported in order even when ALL is present.
    /// </summary>
    [Theory]
    [InlineData("", "DrvIec104,DrvModbus,DrvOpcUa,DrvS7", "")]
    [InlineData("None", "", "")]
    [InlineData("DRVMODBUS", "DrvModbus", "")]
    [InlineData("S7, opc-ua  iec_104", "DrvIec104,DrvOpcUa,DrvS7", "")]
    [InlineData("Main,Drivers,Modbus", "DrvModbus", "")]
    [InlineData("driver-modbus.exe,driver-s7.exe", "DrvModbus,DrvS7", "")]
    [InlineData("Modbus,bogus;s8", "DrvModbus", "bogus,s8")]
    [InlineData("bogus,ALL", "DrvIec104,DrvModbus,DrvOpcUa,DrvS7", "bogus")]
    public void Driver_spec_selects_known_drivers(string spec, string selected, string unknown)
    {
        var hs = DriverSelection.Parse(spec, Known, out var bad);
        Assert.Equal(selected, string.Join(",", hs.Order(StringComparer.Ordinal)));
        Assert.Equal(unknown, string.Join(",", bad));
    }

    /// <summary>
    /// The "Drv" prefix goes, the rest is lowercased and underscores drop: DrvIec_104 gives
    /// driver-iec104.exe.
    /// </summary>
    [Theory]
    [InlineData("DrvOpcUa", "driver-opcua.exe")]
    [InlineData("DrvIec_104", "driver-iec104.exe")]
    public void Exe_name_is_driver_dash_short_name(string id, string exe) => Assert.Equal(exe, DriverSelection.ExeName(id));

    /// <summary>
    /// A zero or negative core size is rejected just like bad JSON.
    /// </summary>
    [Theory]
    [InlineData("null")]
    [InlineData("""{"coreBytes":0}""")]
    [InlineData("""{"coreBytes":-5}""")]
    [InlineData("not json")]
    public void Feature_manifest_without_core_size_is_rejected(string json)
        => Assert.ThrowsAny<JsonException>(() => FeatureManifest.Parse(json));

    /// <summary>
    /// Below 1 MB, sizes show in KB rounded up, so 1025 bytes show as 2 KB. Below 1 GB, MB round
    /// up. GB show one decimal with the culture's separator, so 1610612736 bytes show as 1.5 GB.
    /// </summary>
    [Theory]
    [InlineData(0, "", "0 KB")]
    [InlineData(1025, "", "2 KB")]
    [InlineData(1048575, "", "1024 KB")]
    [InlineData(1048576, "", "1 MB")]
    [InlineData(1073741823, "", "1024 MB")]
    [InlineData(1610612736, "", "1.5 GB")]
    [InlineData(1610612736, "tr-TR", "1,5 GB")]
    public void Size_rounds_up_kb_and_mb_and_shows_gb_with_one_decimal(long bytes, string culture, string expected)
        => Assert.Equal(expected, SizeFormat.Format(bytes, CultureInfo.GetCultureInfo(culture)));

    /// <summary>
    /// The empty root entry matches nothing, since C:\ALTELOR passes. Only C:\ and D:\ count as
    /// existing drives.
    /// </summary>
    static PathIssue Check(string path) => InstallPath.Validate(path,
        [@"C:\Program Files", "", @"C:\Program Files (x86)"], @"C:\Windows", d => d is @"C:\" or @"D:\");

    [Fact]
    public void Chosen_folder_is_checked_and_normalized()
    {
        // Normalizing uppercases the drive letter, turns slashes into backslashes, collapses
        // doubled separators and drops the trailing one.
        Assert.Equal(PathIssue.None, Check("d:/altelor//v273/"));
        Assert.Equal(@"D:\altelor\v273", InstallPath.Normalize("d:/altelor//v273/"));
    }

    /// <summary>
    /// The first rule broken is reported. A colon past the drive and NUL are invalid, and
    /// "C:ALTELOR" is drive-relative. Windows and Program Files match whole folders without case,
    /// so "Program Files-Old" passes. Outer spaces are trimmed.
    /// </summary>
    [Theory]
    [InlineData("   ", PathIssue.Empty)]
    [InlineData(@"\\srv\share\ALTELOR", PathIssue.Network)]
    [InlineData(@"C:\a*b", PathIssue.InvalidChars)]
    [InlineData(@"C:\a:b", PathIssue.InvalidChars)]
    [InlineData("C:\\a\0b", PathIssue.InvalidChars)]
    [InlineData(@"ALTELOR\v273", PathIssue.NotAbsolute)]
    [InlineData("C:ALTELOR", PathIssue.NotAbsolute)]
    [InlineData(@"C:\", PathIssue.DriveRoot)]
    [InlineData(@"Q:\ALTELOR", PathIssue.NoDrive)]
    [InlineData(@"c:/windows/ALTELOR", PathIssue.Windows)]
    [InlineData(@"C:\Program Files\ALTELOR", PathIssue.ProgramFiles)]
    [InlineData(@"C:\PROGRAM FILES (X86)", PathIssue.ProgramFiles)]
    [InlineData(@"C:\Program Files-Old\ALTELOR", PathIssue.None)]
    [InlineData(@" C:\ALTELOR ", PathIssue.None)]
    public void Folder_issue_is_the_first_rule_broken(string path, PathIssue issue) => Assert.Equal(issue, Check(path));

    /// <summary>
    /// A folder counts as under itself. A trailing separator and letter case make no difference,
    /// and a sibling that shares a name prefix is not under.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Releases\x", @"C:\Releases", true)]
    [InlineData(@"c:\releases", @"C:\Releases\", true)]
    [InlineData(@"C:\Releases-Old", @"C:\Releases", false)]
    public void Under_compares_whole_folder_names(string path, string parent, bool expected)
        => Assert.Equal(expected, InstallPath.IsUnder(path, parent));
}
