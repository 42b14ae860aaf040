/*
 * Scans views, sheets, levels, grids and non-in-place families for empty names, names with extra
 * spaces and (for views only) names that look like copies, and adds one report item per finding.
 * Findings that carry a cleaned name in NombreCorregido can later be passed to Corregir, which
 * renames each element in its own sub-transaction inside one transaction. CheckName does the
 * shared name checks, and SafeName and EsInterna filter or read elements without letting a failing
 * element stop the scan. The returned list is always sorted by severity, then group, then detail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Localization;
using RalnoVan.VelteTec.Interfaces;
using RalnoVan.VelteTec.Logging;
using RalnoVan.VelteTec.Logica;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.Services
{
    /// <summary>
    /// Verifica el nombrado de los elementos generales del modelo (vistas, planos,
    /// niveles, ejes, familias) y permite corregirlo de forma puntual.
    /// </summary>
    public class NamingCheckerService : INamingCheckerService
    {
        private readonly ILogger _logger = Logger.Instance;

        // ------------------------------------------------------------------
        //  Verificación
        // ------------------------------------------------------------------

        public IList<SmartReportItem> CheckNaming(Document doc)
        {
            var items = new List<SmartReportItem>();
            // A null document yields an empty list, not an exception.
            if (doc == null) return items;

            // One catch covers all five scans, so an exception stops the rest of the scan, but the
            // items collected so far are still sorted and returned.
            try
            {
                // ---- Vistas ------------------------------------------------
                foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                {
                    // Templates and sheets are left out here; sheets get their own pass below with
                    // sheet-specific rules.
                    if (v.IsTemplate || v is ViewSheet) continue;
                    // Undefined, browser and internal view types are not user views and would only
                    // add noise.
                    if (EsInterna(v)) continue;

                    CheckName(items, Lang.Get("SNC_Vista"), v, copias: true);
                }

                // ---- Planos ------------------------------------------------
                foreach (ViewSheet sh in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
                {
                    // Placeholder sheets are skipped, so only real sheets are reported.
                    if (sh.IsPlaceholder) continue;

                    CheckName(items, Lang.Get("SNC_Plano"), sh, copias: false);

                    // For sheets the element name is the sheet title, so this value feeds both
                    // messages below.
                    string famName = SafeName(sh);

                    // A missing sheet number is Critical. Otherwise, a title that is still a
                    // default such as "Unnamed" or "Sin nombre" is Medium, and that message shows
                    // the number because the title itself says nothing.
                    if (string.IsNullOrWhiteSpace(sh.SheetNumber))
                        items.Add(new SmartReportItem(
                            Lang.Get("SNC_Plano"),
                            string.Format(Lang.Get("SNC_SinNumero"), famName),
                            ReportSeverity.Critical, new[] { sh.Id }));
                    else if (EsNombrePorDefectoDeLamina(famName))
                        items.Add(new SmartReportItem(
                            Lang.Get("SNC_Plano"),
                            string.Format(Lang.Get("SNC_SinNombrar"), sh.SheetNumber),
                            ReportSeverity.Medium, new[] { sh.Id }));
                }

                // ---- Niveles -----------------------------------------------
                foreach (Level l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
                    CheckName(items, Lang.Get("SNC_Nivel"), l, false);

                // ---- Ejes --------------------------------------------------
                foreach (Grid g in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
                    CheckName(items, Lang.Get("SNC_Eje"), g, false);

                // ---- Familias ----------------------------------------------
                foreach (Family f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>())
                {
                    // In-place families are skipped here; they are counted by the quality audit
                    // instead.
                    if (f.IsInPlace) continue;

                    CheckName(items, Lang.Get("SNC_Familia"), f, false);
                }

                _logger.Information(nameof(NamingCheckerService), $"Incidencias de nombrado: {items.Count}");
            }
            catch (Exception ex)
            {
                _logger.Error(nameof(NamingCheckerService), "Error al verificar nombrado", ex);
            }

            // Severity sorts descending, so Critical findings come first; ties break on group and
            // then detail, ignoring case.
            return items
                .OrderByDescending(i => i.Severity)
                .ThenBy(i => i.Group, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.Detail, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Revisa el nombre de un elemento y anota lo que haya que decir.
        /// El caso típico de una copia es «Sección 1 copia 1»: el nombre no
        /// está mal, pero conviene avisar. Por eso nace baja.
        /// </summary>
        private static void CheckName(List<SmartReportItem> items, string group, Element e, bool copias)
        {
            // SafeName turns an element whose Name throws into an empty string, so that element is
            // reported as empty instead of aborting the scan.
            string name = SafeName(e);
            ElementId[] id = new[] { e.Id };

            // An empty name returns right away, so it never also gets a spacing or copy finding.
            if (string.IsNullOrWhiteSpace(name))
            {
                items.Add(new SmartReportItem(group, Lang.Get("SNC_Vacio"), ReportSeverity.Critical, id));
                return;
            }

            // Only when the cleaned form differs is a finding added, and it carries the cleaned
            // text so Corregir can apply it.
            string clean = ReglasVelteTec.LimpiarNombre(name);
            if (clean != name)
            {
                // Un espacio doble podría ser intención; con huecos a los
                // lados ya no: es un descuido evidente. De ahí dos severidades.
                bool extremos = name != name.Trim();
                // For example, " Nivel 1" differs from its trimmed form and is Medium, while
                // "Nivel  1" is equal when trimmed and is Low.
                items.Add(new SmartReportItem(
                    group,
                    string.Format(Lang.Get(extremos ? "SNC_Extremos" : "SNC_Dobles"), name),
                    extremos ? ReportSeverity.Medium : ReportSeverity.Low, id)
                { NombreCorregido = clean });
            }

            // Runs even after a spacing finding, so one element can yield two items.
            if (copias && ReglasVelteTec.EsNombreDeCopia(name))
                items.Add(new SmartReportItem(
                    group,
                    string.Format(Lang.Get("SNC_Copia"), name),
                    ReportSeverity.Low, id));
        }

        // ------------------------------------------------------------------
        //  Corrección
        // ------------------------------------------------------------------

        public int Corregir(Document doc, IEnumerable<SmartReportItem> items, out int fallidos)
        {
            fallidos = 0;
            int ok = 0;

            // In this case and when nothing qualifies, fallidos stays 0 and nothing is written to
            // the model.
            if (doc == null || items == null) return 0;

            // Solo las incidencias que traen un nombre nuevo y apuntan a un elemento.
            var cuales = items
                .Where(i => i != null && !string.IsNullOrEmpty(i.NombreCorregido) && i.HasElements)
                .ToList();

            // Returning here avoids opening an empty transaction.
            if (cuales.Count == 0) return 0;

            // All renames share one outer transaction, and each rename runs in its own
            // sub-transaction so a rejected name undoes only that element.
            using (Transaction tx = new Transaction(doc, "Corregir nombres (SNC)"))
            {
                tx.Start();

                foreach (SmartReportItem it in cuales)
                {
                    // Only the first id is used; CheckName always creates items with exactly one
                    // id.
                    Element e = doc.GetElement(it.ElementIds[0]);
                    if (e == null)
                    {
                        fallidos++;
                        continue;
                    }

                    // A deleted or missing element was already counted as failed without opening a
                    // sub-transaction.
                    using (SubTransaction st = new SubTransaction(doc))
                    {
                        try
                        {
                            st.Start();
                            e.Name = it.NombreCorregido;
                            st.Commit();
                            ok++;
                        }
                        catch (Exception ex)
                        {
                            // The rollback only runs if the sub-transaction is still open, so a
                            // failure in Start or Commit does not cause a second error.
                            if (st.HasStarted() && !st.HasEnded()) st.RollBack();
                            fallidos++;
                            _logger.Warning(nameof(NamingCheckerService),
                                $"No se pudo renombrar {e.Id} a '{it.NombreCorregido}': {ex.Message}");
                        }
                    }
                }

                // If every rename failed, the outer transaction is rolled back so no empty change
                // is committed.
                if (ok > 0) tx.Commit();
                else tx.RollBack();
            }

            _logger.Information(nameof(NamingCheckerService), $"Nombres corregidos: {ok}, fallidos: {fallidos}");
            return ok;
        }

        private static bool EsNombrePorDefectoDeLamina(string nombre)
        {
            // Comparison is trimmed and lower-case, so "  UNNAMED " matches.
            string n = (nombre ?? string.Empty).Trim().ToLowerInvariant();
            return n == "unnamed" || n == "sin nombre" || n == "unbenannt" || n == "sans nom";
        }

        /// <summary>Vistas internas del sistema que no conviene revisar.</summary>
        private static bool EsInterna(View v)
        {
            // Only these four view types count as internal; every other type is checked.
            switch (v.ViewType)
            {
                case ViewType.Undefined:
                case ViewType.ProjectBrowser:
                case ViewType.SystemBrowser:
                case ViewType.Internal:
                    return true;
                default:
                    return false;
            }
        }

        private static string SafeName(Element e)
        {
            // Catches exceptions from reading Name and also maps a null element or null name to an
            // empty string.
            try { return e?.Name ?? string.Empty; }
            catch { return string.Empty; }
        }
    }
}
