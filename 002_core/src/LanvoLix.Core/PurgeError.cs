/*
 * Reads and renders one result line of a removal run, made of a code, a step, an item and an
 * optional detail after a pipe. Parse matches the line, then turns the code into its number
 * through UninstallErrors.Parse. Display falls back to the table's Turkish or English text when
 * the line carried no detail.
 */
using System;
using System.Text.RegularExpressions;

namespace LanvoLix.Core
{
    /// <summary>Kaldırma sonuç satırı: <c>ALTELOR-UNI-NNN adım öğe | Ayrıntı</c>.</summary>
    public sealed record PurgeError(int Number, string Step, string? Item, string Detail)
    {
        /// <summary>ALTELOR-UNI-NNN biçimli kod.</summary>
        public string Code => UninstallErrors.Format(Number);

        /// <summary>
        /// The step must be lowercase letters and the item a single non-space token. For example,
        /// "ALTELOR-UNI-031 msi - | x" gives step msi, a null item and detail "x".
        /// </summary>
        private static readonly Regex Rx = new(
            @"^(?<c>ALTELOR-UNI-\d{3})\s+(?<s>[a-z]+)\s+(?<i>\S+)(?:\s*\|\s*(?<d>.*))?$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>Sonuç satırını okur; biçim bozuksa <c>null</c>.</summary>
        public static PurgeError? Parse(string? value)
        {
            var m = Rx.Match((value ?? "").Trim());
            if (!m.Success) return null;
            var num = UninstallErrors.Parse(m.Groups["c"].Value);
            if (num is null) return null;
            var item = m.Groups["i"].Value;
            return new PurgeError(
                num.Value,
                m.Groups["s"].Value,
                item == "-" ? null : item,
                m.Groups["d"].Success ? m.Groups["d"].Value.Trim() : "");
        }

        /// <summary>Okunabilir özet (yüzey için TR/EN).</summary>
        public string Display(bool english = false)
        {
            var info = UninstallErrors.Find(Number);
            string d = Detail.Length > 0 ? Detail
                : info is null ? "" : (english ? info.En : info.Tr);
            // With neither a detail nor a table entry, only the bare code is returned.
            return d.Length == 0 ? Code : Code + ": " + d;
        }
    }
}
