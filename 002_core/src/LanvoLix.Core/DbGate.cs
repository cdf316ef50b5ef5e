namespace LanvoLix.Core;

/// <summary>
/// Veritabanı sayfasının Node sürümü ve ilerleme kararları; sayfa yalnızca bu metotların sonucunu gösterir.
/// </summary>
public static class DbGate
{
    /// <summary>Gereken en düşük Node ana sürümü.</summary>
    public const int MinNodeMajor = 20;

    /// <summary>Node bulunduysa ve ana sürüm okunamıyor ya da <see cref="MinNodeMajor"/> veya üstündeyse true.</summary>
    public static bool NodeReady(bool found, string version)
    {
        if (!found) return false;
        // A version whose first part is not a number (null, empty, "lts") counts as ready, so only
        // a parsed major below 20 blocks. For example, "v18.19.0" reads as 18 and returns false.
        return !int.TryParse(
                   (version ?? "").TrimStart('v', 'V').Split('.')[0],
                   out int major)
               || major >= MinNodeMajor;
    }

    /// <summary>Bu sayfadan ileri geçmek güvenli mi:
    /// <list type="bullet">
    /// <item><description>Test sürerken geçilmez.</description></item>
    /// <item><description>Test geçtiyse parola ne olursa olsun geçilir.</description></item>
    /// <item><description>Aksi halde parola boşsa, mevcut yapılandırma varsa ve bu yapılandırma sınanamıyorsa geçilir.</description></item>
    /// </list></summary>
    public static bool CanContinue(bool testing, bool testPassed, bool passwordEmpty,
                                   bool existingConfig, bool canTestExisting)
        => !testing && (testPassed || (passwordEmpty && existingConfig && !canTestExisting));
}
