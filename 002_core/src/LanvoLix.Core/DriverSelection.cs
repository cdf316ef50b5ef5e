namespace LanvoLix.Core;

/// <summary>Sürücü seçimi (MSI özelliği değeri) ayrıştırma yardımcıları.</summary>
public static class DriverSelection
{
    /// <summary>
    /// Seçim metnini bilinen sürücü id'lerine çevirir. Boş ya da "ALL" hepsini, "NONE" hiçbirini seçer.
    /// Öğeler virgül, noktalı virgül veya boşlukla ayrılır; tam id, <c>Drv{kısa}</c>, <c>{kısa}</c> ve exe adı
    /// (<c>driver-{kısa}.exe</c>) kabul edilir. Tanınmayanlar <paramref name="unknown"/> listesine eklenir.
    /// </summary>
    public static HashSet<string> Parse(string spec, IReadOnlyCollection<string> known, out List<string> unknown)
    {
        unknown = new List<string>();
        // The set ignores case, so a token given twice in different case is added once; the items
        // stored are always the spellings from known.
        var hs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var s = (spec ?? "").Trim();
        // "NONE" counts only as the whole text; inside a list it is looked up like any other id
        // and, with no match, goes to unknown.
        if (s.Length == 0 || s.Equals("ALL", StringComparison.OrdinalIgnoreCase))
        { hs.UnionWith(known); return hs; }
        if (s.Equals("NONE", StringComparison.OrdinalIgnoreCase)) return hs;

        // A space also splits, so "Drv A" is read as the two tokens "Drv" and "A".
        foreach (var raw in s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = raw.Trim();
            if (t.Equals("Main", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Drivers", StringComparison.OrdinalIgnoreCase)) continue;  // üst özellikler; işaretleme gereksiz
            if (t.Equals("ALL", StringComparison.OrdinalIgnoreCase)) { hs.UnionWith(known); continue; }
            // The first entry of known that matches wins, so the order of known decides between
            // ids with the same short name. Example: "driver-mod_bus.exe" and "DrvModBus" both
            // shorten to "modbus".
            var hit = known.FirstOrDefault(k => k.Equals(t, StringComparison.OrdinalIgnoreCase)
                        || k.Equals("Drv" + t, StringComparison.OrdinalIgnoreCase)
                        || Short(k).Equals(Short(t), StringComparison.OrdinalIgnoreCase));
            if (hit != null) hs.Add(hit); else unknown.Add(t);
        }
        return hs;
    }

    /// <summary>Id'den "driver-"/"drv" önekini, tire ve alt çizgileri atıp küçük harfli kısa adı döndürür.</summary>
    public static string Short(string id)
    {
        // Example: " Driver-Mod_Bus.exe " gives "modbus". An empty id gives "".
        var x = id.Trim().ToLowerInvariant();
        if (x.StartsWith("driver-")) x = x[7..];
        else if (x.StartsWith("drv")) x = x[3..];
        if (x.EndsWith(".exe")) x = x[..^4];
        return x.Replace("-", "").Replace("_", "");
    }

    /// <summary>Özelliğe karşılık gelen sürücü exe adı.</summary>
    public static string ExeName(string featureId) => "driver-" + Short(featureId) + ".exe";
}
