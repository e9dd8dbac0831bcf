/*
 * Formats sizes, map and speed-camera versions, percentages, speeds and durations as Spanish text
 * for the customer. Decimal commas come from formatting with the invariant culture and then
 * swapping '.' for ','.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EvvoMex
{
    // Textos de tamaños, versiones y tiempos tal como los lee el cliente (coma decimal).
    internal static class Util
    {
        static readonly string[] Unidades = { "bytes", "KB", "MB", "GB", "TB" };
        static readonly string[] Meses = { "enero", "febrero", "marzo", "abril", "mayo", "junio", "julio",
                                           "agosto", "septiembre", "octubre", "noviembre", "diciembre" };
        static readonly string[] Trimestres = { "1er", "2º", "3er", "4º" };

        // 850 bytes, 12 KB, 1,5 MB, 3,2 GB. La unidad sube cuando el número redondeado llega a 1024.
        public static string Tam(long bytes)
        {
            double v = bytes; int u = 0;
            // Divides by 1024 while the value, rounded as it will be printed (whole for bytes and
            // KB, one decimal above), still reaches 1024, and never goes past TB. Example: 1572864
            // becomes 1536 KB and then 1.5, shown as "1,5 MB".
            while (u < Unidades.Length - 1 && Math.Round(Math.Abs(v), u < 2 ? 0 : 1) >= 1024) { v /= 1024; u++; }
            return v.ToString(u < 2 ? "0" : "0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " " + Unidades[u];
        }

        // Sin la palabra del proveedor de mapas: "HERE 2026.06" -> "2026.06".
        public static string SinMarca(string version)
        {
            // Removes a leading run of letters and the spaces after it, but only when a digit
            // follows; any other string comes back just trimmed.
            return version == null ? null : Regex.Replace(version.Trim(), @"^[A-Za-z]+\s+(?=\d)", "");
        }

        // Como lo entiende el cliente: "HERE 2026.06" -> "junio 2026", "2026.Q1" -> "1er trimestre 2026".
        public static string VersionBonita(string version)
        {
            if (version == null) return "";
            string v = SinMarca(version);
            // A year followed by .Q1 to .Q4 becomes a quarter. A year with a two-digit month and
            // an optional trailing letter becomes a month name, but only for months 1 to 12.
            Match m = Regex.Match(v, @"^(\d{4})\.Q([1-4])$", RegexOptions.IgnoreCase);
            if (m.Success) return Trimestres[int.Parse(m.Groups[2].Value) - 1] + " trimestre " + m.Groups[1].Value;
            m = Regex.Match(v, @"^(\d{4})\.(\d{2})[A-Za-z]?$");
            int mes;
            if (m.Success && (mes = int.Parse(m.Groups[2].Value)) >= 1 && mes <= 12) return Meses[mes - 1] + " " + m.Groups[1].Value;
            // Anything that matches neither pattern, such as month 13, comes back trimmed with its
            // brand word still in it.
            return version.Trim();
        }

        public static int Pct(long hecho, long total)
        {
            if (total <= 0) return 0;
            // Double arithmetic keeps hecho*100 from overflowing a long. The result is clamped to
            // 0..100 and truncated, so 1 of 3 gives 33.
            return (int)Math.Max(0, Math.Min(100, hecho * 100.0 / total));
        }

        public static string Velocidad(double bytesPorSegundo)
        {
            return Tam((long)bytesPorSegundo) + "/s";
        }

        // "45 s", "3 min 20 s", "1 h 5 min".
        public static string Duracion(double segundos)
        {
            // NaN and negatives count as 0, and the value is capped at 360000 s. Hour output drops
            // the seconds: 3599 gives "59 min 59 s" and 3600 gives "1 h".
            long s = double.IsNaN(segundos) || segundos < 0 ? 0 : (long)Math.Min(Math.Round(segundos), 360000);
            if (s < 60) return s + " s";
            if (s < 3600) return s / 60 + " min" + (s % 60 > 0 ? " " + s % 60 + " s" : "");
            return s / 3600 + " h" + (s % 3600 / 60 > 0 ? " " + s % 3600 / 60 + " min" : "");
        }
    }
}
