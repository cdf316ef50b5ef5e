/*
 * Holds the fixed table of removal error numbers, each with a step name and Turkish and English
 * texts, and converts between a number and its ALTELOR-UNI-NNN code. Format pads the number to
 * three digits with the invariant culture, so 31 becomes ALTELOR-UNI-031; Parse reverses this.
 * Find scans All linearly and returns null for an unlisted number. Group only divides by ten and
 * never consults the table, so 53 gives 5 even though its entry's step is kayit. A number above
 * 999 formats to four or more digits, which Parse then rejects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanvoLix.Core
{
    /// <summary>Kaldırma hata numarası tablosu tek satırı: numara + adım + TR/EN açıklama.</summary>
    public sealed record UninstallErrorInfo(int Number, string Step, string Tr, string En)
    {
        /// <summary>ALTELOR-UNI-NNN biçimli kod.</summary>
        public string Code => UninstallErrors.Format(Number);
    }

    /// <summary>
    /// Kaldırma hata numaraları (bölüm düzeni).
    /// Biçim: <c>ALTELOR-UNI-NNN</c>. Tip başına numara:
    ///   10–11 durdur · 20–27 yedek · 30–31 msi · 40–43 db · 50–53 dosya ·
    ///   90–93 parametre.
    /// </summary>
    public static class UninstallErrors
    {
        /// <summary>Kod öneki.</summary>
        public const string Prefix = "ALTELOR-UNI-";

        /// <summary>Numaranın kod biçimi (ALTELOR-UNI-031).</summary>
        public static string Format(int number)
            => Prefix + number.ToString("000", CultureInfo.InvariantCulture);

        /// <summary>Kod biçiminden numarayı çıkarır; bilinmiyorsa <c>null</c>.</summary>
        public static int? Parse(string? code)
        {
            // Null becomes an empty string and surrounding whitespace is trimmed, so "
            // ALTELOR-UNI-031 " still matches. A null or empty code fails the match and yields
            // null.
            var m = CodeRx.Match((code ?? "").Trim());
            // ALTELOR-UNI-031 yields 31. The result is not checked against All, so an unlisted
            // code such as ALTELOR-UNI-999 still yields 999, and only Find shows it as unknown.
            return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// The pattern is anchored at both ends, so any trailing text fails. A digit count other
        /// than three, as in ALTELOR-UNI-31, also fails. The prefix is written out here rather than
        /// taken from Prefix, and the match is case-sensitive, so a lowercase code returns null.
        /// </summary>
        private static readonly Regex CodeRx = new(@"^ALTELOR-UNI-(\d{3})$",
                                                   RegexOptions.Compiled
                                                   | RegexOptions.CultureInvariant);

        /// <summary>Tüm bilinen numaralar.</summary>
        public static readonly IReadOnlyList<UninstallErrorInfo> All = new[]
        {
            // 10–11 durdur
            new UninstallErrorInfo(10, "durdur", "Servis zamanında durmadı", "The service did not stop in time"),
            new UninstallErrorInfo(11, "durdur", "ALTELOR süreçleri kapatılamadı", "ALTELOR processes could not be closed"),

            // 20–27 yedek
            new UninstallErrorInfo(20, "yedek", "Proje listesi okunamadı", "The project list could not be read"),
            new UninstallErrorInfo(21, "yedek", "Proje yedeklenemedi", "A project could not be backed up"),
            new UninstallErrorInfo(22, "yedek", "Yedek doğrulanamadı (manifest.json yok)", "The backup could not be verified (no manifest.json)"),
            new UninstallErrorInfo(23, "yedek", "Yedek için yer yetmiyor", "Not enough space for the backup"),
            new UninstallErrorInfo(24, "yedek", "altelor-manager.exe bulunamadı", "altelor-manager.exe was not found"),
            new UninstallErrorInfo(25, "yedek", "Önceki yedekler kopyalanamadı", "Earlier backups could not be copied"),
            new UninstallErrorInfo(26, "yedek", "Ayarlar (config) yedeğe kopyalanamadı", "Settings (config) could not be copied to the backup"),
            new UninstallErrorInfo(27, "yedek", "Seçilen proje kayıt defterinde yok", "The selected project is not in the registry"),

            // 30–31 msi
            new UninstallErrorInfo(30, "msi", "Ürün kodu geçersiz", "Invalid product code"),
            new UninstallErrorInfo(31, "msi", "Program kaldırılamadı (msiexec)", "The program could not be removed (msiexec)"),

            // 40–43 db
            new UninstallErrorInfo(40, "db", "Veritabanları denetlenemedi", "The databases could not be checked"),
            new UninstallErrorInfo(41, "db", "Veritabanına bağlı oturum var", "The database has connected sessions"),
            new UninstallErrorInfo(42, "db", "Veritabanı silinemedi", "The database could not be dropped"),
            new UninstallErrorInfo(43, "db", "Veritabanı adı kurala uymuyor", "The database name does not match the rule"),

            // 50–53 dosya
            new UninstallErrorInfo(50, "dosya", "Kurulum klasörü tam silinemedi", "The installation folder could not be fully deleted"),
            new UninstallErrorInfo(51, "dosya", "Klasör ALTELOR kurulumu olarak doğrulanamadı, silinmedi", "The folder could not be verified as a ALTELOR installation and was not deleted"),
            new UninstallErrorInfo(52, "dosya", "Klasör silme betiği bulunamadı", "The folder removal script was not found"),
            new UninstallErrorInfo(53, "kayit", "Paket kaydı silinemedi", "The package registration could not be removed"),

            // 90–93 parametre
            new UninstallErrorInfo(90, "parametre", "Geçersiz parametre", "Invalid parameter"),
            new UninstallErrorInfo(91, "parametre", "Yedek / günlük klasörü hazırlanamadı", "The backup / log folder could not be prepared"),
            new UninstallErrorInfo(92, "parametre", "Sürdürme durumu okunamadı ya da uyumsuz", "The resume state could not be read or does not match"),
            new UninstallErrorInfo(93, "parametre", "Geçersiz proje listesi", "Invalid project list"),
        };

        /// <summary>Numaraya göre tablo satırı; yoksa <c>null</c>.</summary>
        public static UninstallErrorInfo? Find(int number)
            => All.FirstOrDefault(e => e.Number == number);

        /// <summary>Numaranın bölümü (ör. 31 → 3, 43 → 4).</summary>
        public static int Group(int number) => number / 10;
    }
}
