/*
 * Writes report rows to a CSV file and an HTML file in a fixed reports folder under the user's
 * Documents. Exportar lists the items once, builds a shared base name from the cleaned code and a
 * timestamp, then calls WriteCsv and WriteHtml in that order. Both writers escape every text
 * field, create the target folder if it is missing, and overwrite any file already at the path.
 * Only the CSV has the element-id column; the HTML shows group, detail and a coloured severity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RalnoVan.Localization;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.Services.Export
{
    /// <summary>
    /// Vuelca los ítems de un informe a CSV y HTML en UTF-8; el CSV lleva BOM para que
    /// Excel respete los acentos. Las cabeceras siguen el idioma de la interfaz.
    /// </summary>
    public static class SmartReportExporter
    {
        /// <summary>Carpeta por defecto para los informes exportados.</summary>
        public static string DefaultDirectory
        {
            get
            {
                string documentos = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // If GetFolderPath returns an empty string for Documents, the temp folder is used
                // instead, so the path is never built on an empty root.
                if (string.IsNullOrEmpty(documentos))
                    documentos = Path.GetTempPath();
                // The folder is not created here; WriteCsv and WriteHtml each create it just
                // before they write.
                return Path.Combine(documentos, "Evvilin", "Informes");
            }
        }

        /// <summary>Exporta el informe como CSV y HTML. Devuelve la ruta del HTML generado.</summary>
        public static string Exportar(string codigo, string title, string subtitle, IEnumerable<SmartReportItem> items)
        {
            // A null sequence becomes an empty report, and listing it once means both writers see
            // the same rows even if the source can only be enumerated once.
            var filas = (items ?? Enumerable.Empty<SmartReportItem>()).ToList();
            string dir  = DefaultDirectory;
            // The stamp only goes down to the second, so two exports with the same code in the
            // same second get the same name and the second export overwrites the first.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // For example, the code "A/B" loses the slash in Limpio and gives "AB_" followed by
            // the stamp, with no extension yet.
            string baseName = Path.Combine(dir, Limpio(codigo) + "_" + stamp);

            // The CSV is written first, and no exception is caught here. If it fails, the HTML is
            // never written and the caller gets no path.
            WriteCsv(filas, baseName + ".csv");
            return WriteHtml(title, subtitle, filas, baseName + ".html");
        }

        public static string WriteCsv(IEnumerable<SmartReportItem> items, string path)
        {
            var sb = new StringBuilder();
            // The header texts come from Lang.Get, so the column names follow the current
            // interface language at the time of the export.
            sb.AppendLine(Csv(Lang.Get("RPT_ColGrupo")) + "," + Csv(Lang.Get("RPT_ColDetalle")) + ","
                          + Csv(Lang.Get("RPT_ColSeveridad")) + "," + Csv(Lang.Get("RPT_ColIds")));
            // A null sequence gives a file that holds only the header row.
            foreach (var it in items ?? Enumerable.Empty<SmartReportItem>())
                sb.AppendLine(Csv(it.Group) + "," + Csv(it.Detail) + "," + Csv(it.SeverityText) + "," + Csv(Ids(it)));

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // WriteAllText replaces any existing file, and the true argument makes the encoding
            // emit the BOM.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return path;
        }

        public static string WriteHtml(string title, string subtitle, IEnumerable<SmartReportItem> items, string path)
        {
            var filas = (items ?? Enumerable.Empty<SmartReportItem>()).ToList();
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
            sb.AppendLine("<title>" + Html(title) + "</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:'Segoe UI',Arial,sans-serif;margin:32px;color:#1d1d1f;}");
            sb.AppendLine("h1{font-size:20px;margin:0 0 4px;} .sub{color:#6e6e73;margin:0 0 16px;font-size:13px;}");
            sb.AppendLine("table{border-collapse:collapse;width:100%;font-size:13px;}");
            sb.AppendLine("th,td{text-align:left;padding:8px 10px;border-bottom:1px solid #e0e0e0;vertical-align:top;}");
            sb.AppendLine("th{background:#f5f5f7;} .sev{font-weight:600;white-space:nowrap;}");
            sb.AppendLine("</style></head><body>");
            sb.AppendLine("<h1>" + Html(title) + "</h1>");
            // The time shown is read again here, so it can differ from the timestamp in the file
            // name by the time the CSV took to write.
            sb.AppendLine(string.Format("<p class=\"sub\">{0} &middot; {1:yyyy-MM-dd HH:mm}</p>", Html(subtitle), DateTime.Now));
            sb.AppendLine("<table><thead><tr><th>" + Html(Lang.Get("RPT_ColGrupo")) + "</th><th>" + Html(Lang.Get("RPT_ColDetalle")) + "</th><th>" + Html(Lang.Get("RPT_ColSeveridad")) + "</th></tr></thead><tbody>");
            // SeverityColor goes into the style attribute as it is, without passing through Html.
            // It yields one of the four fixed hex colours in SmartReportItem.
            foreach (var it in filas)
                sb.AppendLine("<tr><td>" + Html(it.Group) + "</td><td>" + Html(it.Detail) + "</td><td class=\"sev\" style=\"color:" + it.SeverityColor + "\">" + Html(it.SeverityText) + "</td></tr>");
            sb.AppendLine("</tbody></table></body></html>");

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // No BOM here, because the meta charset tag already declares UTF-8.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            return path;
        }

        // ── Auxiliares ────────────────────────────────────────────────────────────────────────────

        private static string Ids(SmartReportItem it) =>
            it?.ElementIds == null || it.ElementIds.Count == 0
                ? string.Empty
                : string.Join(";", it.ElementIds.Select(i => i.ToString()));

        private static string Limpio(string s)
        {
            // A null or blank code gives the default base name "Informe".
            if (string.IsNullOrWhiteSpace(s)) return "Informe";
            var invalidos = System.IO.Path.GetInvalidFileNameChars();
            // Invalid characters are removed rather than replaced, so "A:B" becomes "AB". A code
            // made only of invalid characters becomes empty, and the name then starts with "_".
            return new string(s.Where(c => !invalidos.Contains(c)).ToArray());
        }

        private static string Csv(string s)
        {
            s = s ?? string.Empty;
            // The semicolon is in the list because Ids joins ids with ";", so a row with ids 12
            // and 34 is written as "12;34" inside quotes. A field like a"b becomes "a""b".
            if (s.Contains(",") || s.Contains("\"") || s.Contains("\n") || s.Contains(";"))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        private static string Html(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // "&" is replaced first so that the entities made by the later replacements are not
            // escaped a second time: "<a&b>" becomes "&lt;a&amp;b&gt;".
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
