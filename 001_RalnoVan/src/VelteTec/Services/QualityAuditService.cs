/*
 * Builds a read-only quality inventory of the model: warning count, placed views without template,
 * unplaced views, imported CAD, in-place family instances and duplicate view names. RunAudit
 * computes the set of placed view ids once and shares it between the two view checks, then runs
 * each check through Probar so one failing check is logged and the others still run. Most checks
 * pass their element list to Agregar, which builds one report item with the total count, the first
 * few names and up to 500 ids. The results are sorted by severity, then by number of ids, then by
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Localization;
using RalnoVan.VelteTec.Interfaces;
using RalnoVan.VelteTec.Logging;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.Services
{
    /// <summary>
    /// Auditoría de calidad del modelo completo.
    ///
    ///   · Advertencias de Revit.
    ///   · Vistas colocadas sin plantilla.
    ///   · Vistas sin colocar en ningún plano.
    ///   · Planos vacíos.
    ///   · Habitaciones.
    ///   · Importaciones CAD.
    ///   · Familias in situ.
    ///   · Nombres de vista duplicados.
    ///
    /// No hay nada que corregir: es un inventario.
    /// </summary>
    public partial class QualityAuditService : IQualityAuditService
    {
        private readonly ILogger _logger = Logger.Instance;
        /// <summary>
        /// Detail text lists at most this many names and adds "…" when there are more.
        /// </summary>
        private const int MaxNombres = 6;    // en el detalle, una línea visible
        /// <summary>
        /// Caps the ids stored per item, so a huge model cannot produce an unbounded selection.
        /// </summary>
        private const int MaxIds = 500;      // tope de elementos por incidencia

        public IList<SmartReportItem> RunAudit(Document doc)
        {
            var items = new List<SmartReportItem>();
            if (doc == null) return items;

            // Each Probar call catches and logs its own exception, so the order of the checks does
            // not decide whether a later check runs.
            Probar(() => AuditWarnings(doc, items), "Advertencias");

            // VistasColocadas runs outside Probar, so an exception from it is not caught here. Its
            // result is reused by the next two checks.
            var colocadas = VistasColocadas(doc);
            Probar(() => AuditViewsWithoutTemplate(doc, items, colocadas), "SinPlantilla");
            Probar(() => AuditUnplacedViews(doc, items, colocadas), "NoColocadas");
            Probar(() => AuditEmptySheets(doc, items), "PlanosVacios");
            Probar(() => AuditRooms(doc, items), "Habitaciones");
            Probar(() => AuditImportedCad(doc, items), "Cad");
            Probar(() => AuditInPlace(doc, items), "InSitu");
            Probar(() => AuditDuplicateViewNames(doc, items), "Duplicados");

            // Within one severity, items with more ids come first, so the largest problems lead.
            return items
                .OrderByDescending(i => i.Severity)
                .ThenByDescending(i => i.ElementIds.Count)
                .ThenBy(i => i.Group, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Logs a failure with the check's name and swallows it, so RunAudit always returns
        /// whatever the other checks found.
        /// </summary>
        private void Probar(Action revision, string nombre)
        {
            try { revision(); }
            catch (Exception ex)
            {
                _logger.Error(nameof(QualityAuditService), "Falló la revisión " + nombre, ex);
            }
        }

        // ------------------------------------------------------------------
        //  Advertencias
        // ------------------------------------------------------------------

        /// <summary>
        /// Las advertencias de Revit, contadas. Pasan a alta cuando superan
        /// 50 o una por cada 200 elementos del modelo, lo que sea mayor.
        /// </summary>
        private void AuditWarnings(Document doc, List<SmartReportItem> items)
        {
            // No item is added when the model has no warnings.
            var warnings = doc.GetWarnings();
            if (warnings.Count == 0) return;

            // Counts only instances, not types, as the base for the threshold.
            int elementos = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount();
            // Integer division: with 30,000 elements the limit is 150, and with 8,000 it is 40, so
            // the floor of 50 applies. A count above the limit becomes High, otherwise Medium.
            int limite = Math.Max(50, elementos / 200);

            items.Add(new SmartReportItem(
                Lang.Get("SQA_Advertencias"),
                string.Format(Lang.Get("SQA_AdvertenciasDet"), warnings.Count),
                warnings.Count > limite ? ReportSeverity.High : ReportSeverity.Medium));
        }

        // ------------------------------------------------------------------
        //  Vistas
        // ------------------------------------------------------------------

        /// <summary>
        /// Solo las que están en un plano, que es donde la plantilla importa de
        /// verdad.
        /// </summary>
        private void AuditViewsWithoutTemplate(Document doc, List<SmartReportItem> items,
            HashSet<ElementId> colocadas)
        {
            // A view must be on a sheet, be of a type that accepts templates and have no template
            // assigned. Placed 3D views pass this filter because AdmitePlantilla does not exclude
            // them.
            var sinPlantilla = Vistas(doc)
                .Where(v => colocadas.Contains(v.Id) && AdmitePlantilla(v)
                    && v.ViewTemplateId == ElementId.InvalidElementId)
                .ToList();

            Agregar(items, Lang.Get("SQA_SinPlantilla"), sinPlantilla, ReportSeverity.Medium);
        }

        private void AuditUnplacedViews(Document doc, List<SmartReportItem> items,
            HashSet<ElementId> colocadas)
        {
            // Sin las vistas que tienen dependientes.
            var sinColocar = Vistas(doc).Where(v => SeDocumenta(v)
                && !colocadas.Contains(v.Id) && !EsDependienteOPrincipal(v)).ToList();

            // Uses the narrow SeDocumenta, so 3D views, schedules, legends and renders are never
            // reported as unplaced.
            Agregar(items, Lang.Get("SQA_NoColocada"), sinColocar, ReportSeverity.Low);
        }

        /// <summary>
        /// Importaciones CAD en lugar de vínculos.
        /// </summary>
        private void AuditImportedCad(Document doc, List<SmartReportItem> items)
        {
            // Only instances that are not links are counted as imports.
            var importadas = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance))
                .Cast<ImportInstance>().Where(i => !i.IsLinked).Cast<Element>().ToList();

            // Each import is shown by its category name, falling back to its element name when it
            // has no category.
            Agregar(items, Lang.Get("SQA_CadImportado"), importadas, ReportSeverity.Medium,
                e => e.Category?.Name ?? SafeName(e));
        }

        /// <summary>
        /// Familias creadas in situ. Son legítimas de vez en cuando; el aviso
        /// se da por encima de las 10.
        /// </summary>
        private void AuditInPlace(Document doc, List<SmartReportItem> items)
        {
            // Counts instances, not families, so one in-place family placed twice counts as two.
            var inSitu = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>().Where(fi => fi.Symbol?.Family != null && fi.Symbol.Family.IsInPlace)
                .Cast<Element>().ToList();

            // Eleven or more instances are needed to produce an item.
            if (inSitu.Count <= 10) return;

            Agregar(items, Lang.Get("SQA_InSitu"), inSitu, ReportSeverity.Low);
        }

        /// <summary>
        /// Vistas con nombres repetidos, sin distinguir mayúsculas.
        /// </summary>
        private void AuditDuplicateViewNames(Document doc, List<SmartReportItem> items)
        {
            // Views are grouped by name ignoring case, so "Planta 1" and "PLANTA 1" are one group,
            // keyed by the first spelling found. Blank names are never treated as duplicates.
            var grupos = Vistas(doc)
                .GroupBy(v => SafeName(v), StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() > 1)
                .ToList();

            if (grupos.Count == 0) return;

            // Ids from all groups are combined and capped at 500 in total.
            var ids = grupos.SelectMany(g => g.Select(v => v.Id)).Take(MaxIds).ToList();
            // Each group appears as its name and count, for example «Planta 1» ×3, for up to six
            // groups.
            string nombres = string.Join(", ",
                grupos.Take(MaxNombres).Select(g => $"«{g.Key}» ×{g.Count()}"));
            // The leading number in the detail is the number of duplicate groups, not the number
            // of views.
            if (grupos.Count > MaxNombres) nombres += "…";

            items.Add(new SmartReportItem(
                Lang.Get("SQA_NombreDuplicado"),
                $"{grupos.Count}: {nombres}",
                ReportSeverity.Low, ids));
        }

        // ------------------------------------------------------------------
        //  Editor
        // ------------------------------------------------------------------

        /// <summary>
        /// Añade el grupo con el recuento total, pero en el detalle solo los
        /// nombres de los primeros.
        /// </summary>
        /// <param name="nombre">Nombre legible de cada elemento del detalle; si no,
        /// el del sistema.</param>
        private void Agregar(List<SmartReportItem> items, string grupo, IEnumerable<Element> lista,
            ReportSeverity severidad, Func<Element, string> nombre = null)
        {
            // The sequence is materialised once, so it is not enumerated again for the count, the
            // names and the ids.
            var elementos = lista != null ? lista.ToList() : null;
            if (elementos == null || elementos.Count == 0) return;

            // A null selector falls back to the element's own name.
            nombre = nombre ?? SafeName;
            // Blank names are dropped after taking the first six, so the detail may list fewer
            // than six names.
            string nombres = string.Join(", ",
                elementos.Take(MaxNombres).Select(nombre).Where(n => !string.IsNullOrWhiteSpace(n)));
            if (elementos.Count > MaxNombres) nombres += "…";

            // For example, 8 views give "8: n1, …, n6…"; if all six names are blank, the detail is
            // just "8".
            string detalle = string.IsNullOrEmpty(nombres) ? elementos.Count.ToString()
                : $"{elementos.Count}: {nombres}";

            // The count in the detail is the full total, while the ids stop at MaxIds.
            items.Add(new SmartReportItem(grupo, detalle, severidad,
                elementos.Take(MaxIds).Select(e => e.Id)));
        }

        // ------------------------------------------------------------------
        //  Apoyo
        // ------------------------------------------------------------------

        private static IEnumerable<View> Vistas(Document doc)
        {
            // Uses the wide filter, so 3D views, schedules, legends and renders also count toward
            // duplicate names and template checks.
            return new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && !(v is ViewSheet) && SeDocumenta(v, true));
        }

        /// <summary>
        /// Plantas, techos, alzados, cortes, detalles y vistas de dibujo.
        /// </summary>
        private static bool SeDocumenta(View v) => SeDocumenta(v, false);

        /// <param name="incluirTablas">Si también cuentan las 3D, las tablas,
        /// las leyendas y los renders.</param>
        private static bool SeDocumenta(View v, bool incluirTablas)
        {
            // Any view type not listed here, such as sheets or browsers, is treated as not
            // documented.
            switch (v.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.Elevation:
                case ViewType.DraftingView:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                case ViewType.Section:
                case ViewType.Detail:
                    return true;
                // These types are included only by the wide filter used in Vistas.
                case ViewType.ThreeD:
                case ViewType.Schedule:
                case ViewType.Legend:
                case ViewType.Rendering:
                    return incluirTablas;
                default:
                    return false;
            }
        }

        /// <summary>Leyendas, vistas de dibujo, tablas y renders no admiten plantilla y su ausencia sería ruido.</summary>
        private static bool AdmitePlantilla(View v)
        {
            // Floor plans, sections, 3D and other view types still count as accepting a template.
            return v.ViewType != ViewType.Legend && v.ViewType != ViewType.DraftingView
                && v.ViewType != ViewType.Schedule && v.ViewType != ViewType.Rendering;
        }

        /// <summary>Si la vista tiene vistas dependientes.</summary>
        private static bool EsDependienteOPrincipal(View v)
        {
            // Only views that have dependents return true. An exception returns false, which lets
            // the view be reported as unplaced.
            try { return v.GetDependentViewIds().Count > 0; }
            catch { return false; }
        }

        /// <summary>«Room», «Habitación»… o vacío.</summary>
        private static bool EsNombrePorDefectoDeHabitacion(string nombre)
        {
            // Trimmed, lower-case comparison; an empty or null name also counts as a default name.
            string n = (nombre ?? string.Empty).Trim().ToLowerInvariant();
            return n.Length == 0 || n == "room" || n == "habitación" || n == "habitacion"
                || n == "raum" || n == "pièce" || n == "piece";
        }

        /// <summary>
        /// Same guard as in the naming service: null elements, null names or a throwing Name all
        /// become an empty string.
        /// </summary>
        private static string SafeName(Element e)
        {
            try { return e?.Name ?? string.Empty; }
            catch { return string.Empty; }
        }
    }
}
