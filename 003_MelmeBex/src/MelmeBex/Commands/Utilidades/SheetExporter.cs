/*
 * Holds the export dialog's choices and turns them into PDF exports of sheets. Export builds a
 * fresh PDFExportOptions from SheetExportSettings for each call to Document.Export, either once
 * for all sheets or once per sheet, and names files through SanitizeFileName. OrderBySchedule
 * produces the list Export takes: it follows the row order of a sheet schedule and appends the
 * sheets the schedule does not list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Lang = MelmeBex.Localization.Lang;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>Ajustes del diálogo Exportar Planos.</summary>
    public sealed class SheetExportSettings
    {
        /// <summary>
        /// Every hide option and colour output default to on, and Combine defaults to a single PDF.
        /// Folder and BaseName start empty, and an empty BaseName ends up as the localized default
        /// file name.
        /// </summary>
        public string Folder { get; set; } = "";
        public string BaseName { get; set; } = "";
        public bool Combine { get; set; } = true;
        public bool HideCropBoundaries { get; set; } = true;
        public bool HideScopeBoxes { get; set; } = true;
        public bool HideReferencePlanes { get; set; } = true;
        public bool HideUnreferencedTags { get; set; } = true;
        public bool ColorOutput { get; set; } = true;
        public bool FitToPage { get; set; } = true;
    }

    internal static class SheetExporter
    {
        /// <summary>Exporta los planos en el orden indicado. Combinado produce un solo PDF; si no, uno por plano.</summary>
        internal static int Export(Document doc, IList<ViewSheet> ordered, SheetExportSettings cfg, out string error)
        {
            error = string.Empty;
            int done = 0;
            try
            {
                // In combined mode one call exports all sheets, so done is either every sheet or,
                // if the call throws or reports failure, 0 with the message in error.
                if (cfg.Combine)
                {
                    var o = BuildOptions(cfg);
                    o.Combine = true;
                    o.FileName = SanitizeFileName(cfg.BaseName);
                    if (doc.Export(cfg.Folder, ordered.Select(s => s.Id).ToList(), o)) done = ordered.Count;
                    else error = "PDF export did not complete.";
                }
                else
                {
                    foreach (ViewSheet sheet in ordered)
                    {
                        // Each sheet gets its own options object and a file name made of the sheet
                        // number, a dash and the sheet name, e.g. A-101 - Ground Floor.
                        var o = BuildOptions(cfg);
                        o.Combine = false;
                        o.FileName = SanitizeFileName(sheet.SheetNumber + " - " + sheet.Name);
                        // A sheet that fails is skipped, and logged when it throws, so done counts
                        // only the sheets that exported, and error stays empty.
                        try { if (doc.Export(cfg.Folder, new List<ElementId> { sheet.Id }, o)) done++; }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "CmdPrintSheets.Export", "[PrintSheets] " + sheet.SheetNumber + ": " + ex.Message, ex); }
                    }
                }
            }
            catch (Exception ex) { error = ex.Message; }
            // The count of finished sheets is returned even when error is set.
            return done;
        }

        /// <summary>Limpia un nombre para usarlo como archivo (quita caracteres inválidos de Windows).</summary>
        internal static string SanitizeFileName(string raw)
        {
            // Each character that Windows forbids in file names becomes an underscore and the
            // result is trimmed, e.g. A-101 / Plan: Level 1 becomes A-101 _ Plan_ Level 1. Null,
            // blank or whitespace-only input gets the localized default name.
            if (string.IsNullOrWhiteSpace(raw)) return Lang.Get("Util_PRN_DefaultName");
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            var sb = new char[raw.Length];
            for (int i = 0; i < raw.Length; i++) sb[i] = invalid.Contains(raw[i]) ? '_' : raw[i];
            string s = new string(sb).Trim();
            return string.IsNullOrEmpty(s) ? Lang.Get("Util_PRN_DefaultName") : s;
        }

        /// <summary>Opciones de PDF compartidas; la orientación se decide por plano.</summary>
        private static PDFExportOptions BuildOptions(SheetExportSettings cfg)
        {
            return new PDFExportOptions
            {
                PaperFormat = ExportPaperFormat.Default,            // formato del folio de cada plano
                PaperOrientation = PageOrientationType.Auto,
                ZoomType = cfg.FitToPage ? ZoomType.FitToPage : ZoomType.Zoom,
                ColorDepth = cfg.ColorOutput ? ColorDepthType.Color : ColorDepthType.BlackLine,
                RasterQuality = RasterQualityType.High,             // 300 PPP
                HideCropBoundaries = cfg.HideCropBoundaries,
                HideScopeBoxes = cfg.HideScopeBoxes,
                HideReferencePlane = cfg.HideReferencePlanes,
                HideUnreferencedViewTags = cfg.HideUnreferencedTags,
                StopOnError = false,
            };
        }

        /// <summary>
        /// Reads one body cell as trimmed text and returns empty on any failure, so a bad cell
        /// simply matches no sheet number.
        /// </summary>
        private static string CeldaTexto(ViewSchedule schedule, int fila, int columna)
        {
            try { return (schedule.GetCellText(SectionType.Body, fila, columna) ?? string.Empty).Trim(); }
            catch { return string.Empty; }
        }

        internal static List<ViewSheet> OrderBySchedule(ViewSchedule schedule, IList<ViewSheet> sheets)
        {
            // Sheets are indexed by number, ignoring case. Sheets without a number are never
            // indexed and always land in the tail, and a later sheet with a repeated number
            // replaces the earlier one.
            var porNumero = new Dictionary<string, ViewSheet>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in sheets) if (!string.IsNullOrEmpty(s.SheetNumber)) porNumero[s.SheetNumber] = s;
            var ordered = new List<ViewSheet>();
            var usados = new HashSet<ElementId>();
            // A failure reading the table is logged, and every sheet then comes from the tail in
            // number order.
            try
            {
                TableSectionData data = schedule.GetTableData().GetSectionData(SectionType.Body);
                int mejorColumna = -1, mejorConteo = 0;
                // The column holding the most cells that match a sheet number is taken as the
                // number column; a tie keeps the earlier column because the count must be strictly
                // greater.
                for (int c = data.FirstColumnNumber; c <= data.LastColumnNumber; c++)
                {
                    int conteo = 0;
                    for (int r = data.FirstRowNumber; r <= data.LastRowNumber; r++) if (porNumero.ContainsKey(CeldaTexto(schedule, r, c))) conteo++;
                    if (conteo > mejorConteo) { mejorConteo = conteo; mejorColumna = c; }
                }
                // Rows are walked top to bottom and each sheet is added once, with the HashSet
                // dropping repeats. If no cell matches any number, the column stays -1 and the
                // order comes wholly from the tail.
                if (mejorColumna >= 0) for (int r = data.FirstRowNumber; r <= data.LastRowNumber; r++)
                    { if (porNumero.TryGetValue(CeldaTexto(schedule, r, mejorColumna), out ViewSheet s) && usados.Add(s.Id)) ordered.Add(s); }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "CmdPrintSheets.OrderBySchedule", "[PrintSheets] esquema: " + ex.Message, ex); }
            // Sheets the schedule did not place follow in sheet-number order. Example: a schedule
            // listing A-102 then A-101, with sheets, gives,
            //
            foreach (var s in sheets.OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase))
                if (!usados.Contains(s.Id)) ordered.Add(s);
            return ordered;
        }
    }
}
