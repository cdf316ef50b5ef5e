using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanvoLix.Core
{
    /// <summary>Kaldırma işlemi seçenekleri.</summary>
    /// <param name="Scope">Kaldırma kapsamı.</param>
    /// <param name="Projects">Yedeklenecek / veritabanından çıkarılacak projeler. <c>null</c> = tamamı.</param>
    /// <param name="DropDatabases">Projelerin veritabanları da düşürülür mü?</param>
    /// <param name="ContinueOnError">Bir adım başarısız olursa kaldırma sürdürülür mü?</param>
    public sealed record RemovalOptions(RemovalScope Scope, IReadOnlyList<string>? Projects,
                                        bool DropDatabases, bool ContinueOnError)
    {
        /// <summary>Kullanıcı verisiyle ilgili mi?</summary>
        public bool IsPurge => Scope != RemovalScope.Program;

        /// <summary>Kaldırma betiğine geçen kapsam değişkeni.</summary>
        public string ScopeArg => RemovalModes.ScopeArg(Scope);

        /// <summary>Kaldırma betiğine geçen proje listesi.</summary>
        public string ProjectsArg => Projects is null ? "*" : string.Join(",", Projects);
    }

    /// <summary>Kaldırma kapsamlarının wizard sorusu / komut satırı biçimi.</summary>
    public static class RemovalModes
    {
        /// <summary>Kapsamın kaldırma komut satırındaki karşılığı.</summary>
        public static string ScopeArg(RemovalScope s) => s switch
        {
            RemovalScope.Full => "full",
            RemovalScope.Backup => "backup",
            _ => "program",
        };

        /// <summary>Açık çağrım göstergeleri: 1 / true / yes (küçük harfe indirilerek).</summary>
        public static bool IsTrue(string? v)
        {
            // Null, blank and any other word, e.g. "on" or "2", count as false.
            string n = (v ?? "").Trim().ToLowerInvariant();
            return n == "1" || n == "true" || n == "yes";
        }

        /// <summary>
        /// Names must start with a lowercase letter and be 1–63 characters of lowercase letters,
        /// digits or underscores. Uppercase is rejected, not lowered.
        /// </summary>
        private static readonly Regex Slug = new("^[a-z][a-z0-9_]{0,62}$",
                                                 RegexOptions.Compiled
                                                 | RegexOptions.CultureInvariant);

        /// <summary>
        /// Virgülle ayrılmış proje listesini ayrıştırır. Boş / '*' → <c>null</c>
        /// (yedeklenmiş tüm projeler). Geçersiz bir ad belirlenimci bir hata
        /// verir: sessizce atlamak yanlış veritabanını düşürmeye yol açardı.
        /// </summary>
        public static IReadOnlyList<string>? ParseProjects(string? spec, out string? error)
        {
            error = null;
            string s = (spec ?? "").Trim();
            if (s.Length == 0 || s == "*")
                return null;   // null = yedeklenmiş tüm projeler

            var list = new List<string>();
            foreach (string part in s.Split(new[] { ',', ';' },
                                            StringSplitOptions.RemoveEmptyEntries))
            {
                string p = part.Trim();
                // RemoveEmptyEntries keeps whitespace-only pieces such as the middle of "a, ,b";
                // they are skipped here.
                if (p.Length == 0)
                    continue;
                // The first invalid name rejects the whole list with error 93 and a null return.
                // Callers must check error before reading null as "all projects".
                if (!Slug.IsMatch(p))
                {
                    error = UninstallErrors.Format(93) + ": gecersiz proje adi: " + p;
                    return null;
                }
                // Duplicates are dropped and first-seen order is kept: "a,b,a" gives [a, b].
                if (!list.Contains(p))
                    list.Add(p);
            }
            // Input made only of separators, such as ",;", also ends as null, meaning every
            // project, the same as "*".
            return list.Count == 0 ? null : list;
        }

        /// <summary>
        /// Komut satırı değişkenlerinden seçenekleri kurar. Belirlenimci ve
        /// sabit hata numarası verir (90 parametre, 93 proje listesi).
        /// </summary>
        public static RemovalOptions? FromVariables(string? mode, string? projects,
                                                    string? continueOnError,
                                                    string? purge, string? purgeDb,
                                                    out string? error)
        {
            error = null;
            // Read before the mode so that every returned option set carries it.
            bool cont = IsTrue(continueOnError);
            // Lowercased here, so "FULL" is accepted; the error message below repeats the raw
            // value.
            string m = (mode ?? "").Trim().ToLowerInvariant();

            // Geriye uyum: MODE verilmediyse PURGE gerçek bir gösterge olmalıdır;
            // bilinmeyen bir MODE artık sessizce "program" değil, 90 hatasıdır.
            if (m.Length == 0 && !IsTrue(purge))
                return new RemovalOptions(RemovalScope.Program, Array.Empty<string>(), false, cont);

            switch (m)
            {
                case "":
                    // Geriye uyum: PURGE verildi → yedeklenmiş tüm projeler.
                    return new RemovalOptions(RemovalScope.Backup, null, IsTrue(purgeDb), cont);
                case "program":
                    // Use an empty array, not null. Null would mean every project and make
                    // ProjectsArg send "*"; this sends an empty string.
                    return new RemovalOptions(RemovalScope.Program, Array.Empty<string>(), false, cont);
                case "full":
                    // Full always drops databases; PURGEDB is read only on the legacy path without
                    // MODE.
                    return new RemovalOptions(RemovalScope.Full, Array.Empty<string>(), true, cont);
                case "backup":
                    var list = ParseProjects(projects, out error);
                    // Test error, not the list, because a null list is a valid "all backed-up
                    // projects".
                    if (error is not null) return null;
                    return new RemovalOptions(RemovalScope.Backup, list, true, cont);
                default:
                    error = UninstallErrors.Format(90) + ": gecersiz MODE: " + mode +
                            " (program | full | backup)";
                    return null;
            }
        }

        /// <summary>Kapsama göre adım sırası (Durdur→Yedek→MSI→DB→Kayıt→Dosya).</summary>
        public static IReadOnlyList<string> Steps(RemovalScope scope) => scope switch
        {
            RemovalScope.Full => new[] { "durdur", "msi", "db", "kayit", "dosya" },
            RemovalScope.Backup => new[] { "durdur", "yedek", "msi", "db", "kayit", "dosya" },
            _ => new[] { "durdur", "msi", "kayit" },
        };
    }
}
