/*
 * Audits building-services elements for completeness and scores the model. CollectElements gathers
 * non-type elements of the given categories from the current selection, the whole model or the
 * active view. BuildReport then runs three checks over that group and counts each element with at
 * least one error-level finding once toward a percentage score. Static fields initialize in
 * declaration order, so the combined list and the required-parameter table are built from the
 * network and equipment arrays declared above them. ParametroVacio decides when a parameter is
 * blank, Hallazgo turns an element into a finding row, and UnitConverter turns feet into meters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SelreTix.Localization;

namespace CompletenessCheck
{
    // AutherQualityService.cs
    // Auditoría de calidad de los sistemas de red: elementos sin sistema, elementos sin conexión y
    // parámetros indispensables vacíos.

    /// <summary>Resultado de una auditoría: grupos de hallazgos y puntuación de salud del modelo.</summary>
    public sealed class CompletenessReport
    {
        /// <summary>
        /// Each check's findings default to empty arrays, so a report whose checks were not
        /// assigned has zero findings rather than null lists.
        /// </summary>
        public IReadOnlyList<ValidationFinding> SinSistema { get; set; } = Array.Empty<ValidationFinding>();
        public IReadOnlyList<ValidationFinding> SinConexion { get; set; } = Array.Empty<ValidationFinding>();
        public IReadOnlyList<ValidationFinding> ParametrosVacios { get; set; } = Array.Empty<ValidationFinding>();
        /// <summary>
        /// Number of audited elements, the denominator of Score.
        /// </summary>
        public int TotalElementos { get; set; }

        // Un elemento con varios defectos cuenta como uno solo: el informe habla de elementos, no de defectos
        public int ElementosConProblema { get; set; }

        /// <summary>
        /// Clamped at zero so the score can never go negative. For example, 40 elements with 3
        /// problem elements give 37 healthy ones and a Score of round(3700 / 40, 1) = 92.5.
        /// </summary>
        public int ElementosSanos => Math.Max(0, TotalElementos - ElementosConProblema);

        // El modelo vacío se considera impecable; el resto, la proporción de elementos sin problemas
        public double Score => TotalElementos == 0 ? 100.0 : Math.Round(ElementosSanos * 100.0 / TotalElementos, 1);
    }

    public static partial class CompletenessChecker
    {
        private const string MODULO = "SelreTix";

        /// <summary>Categorías de red: conductos, tuberías, tubos y bandejas, con sus piezas y accesorios.</summary>
        public static readonly BuiltInCategory[] CategoriasRed =
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting
        };

        /// <summary>Categorías de equipamiento: terminales, equipos mecánicos y eléctricos, aparatos, rociadores y luminarias.</summary>
        public static readonly BuiltInCategory[] CategoriasEquipo =
        {
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_Sprinklers,
            BuiltInCategory.OST_LightingFixtures
        };

        /// <summary>Categorías que componen el alcance de calidad: red y equipamiento.</summary>
        public static readonly BuiltInCategory[] CategoriasTodas = CategoriasRed.Concat(CategoriasEquipo).ToArray();

        // Tubos y bandejas no pertenecen a ningún sistema por diseño, así que se excluyen de esta comprobación.
        private static readonly HashSet<BuiltInCategory> SinSistemaPorDiseño = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting
        };

        // Parámetros indispensables por grupo de categorías.
        private static readonly (BuiltInCategory[] categorias, BuiltInParameter[] parametros)[] ParametrosRequeridos =
        {
            (new[]
             {
                 BuiltInCategory.OST_DuctCurves,
                 BuiltInCategory.OST_FlexDuctCurves,
                 BuiltInCategory.OST_PipeCurves,
                 BuiltInCategory.OST_FlexPipeCurves }, new[]
             {
                 BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
                 BuiltInParameter.RBS_SYSTEM_NAME_PARAM,
                 BuiltInParameter.RBS_START_LEVEL_PARAM }),
            (new[]
             {
                 BuiltInCategory.OST_Conduit,
                 BuiltInCategory.OST_CableTray }, new[]
             {
                 BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
                 BuiltInParameter.RBS_START_LEVEL_PARAM }),
            (new[]
             {
                 BuiltInCategory.OST_DuctFitting,
                 BuiltInCategory.OST_DuctAccessory,
                 BuiltInCategory.OST_PipeFitting,
                 BuiltInCategory.OST_PipeAccessory,
                 BuiltInCategory.OST_ConduitFitting,
                 BuiltInCategory.OST_CableTrayFitting }, new[]
             {
                 BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
                 BuiltInParameter.ALL_MODEL_MARK }),
            (CategoriasEquipo, new[]
             {
                 BuiltInParameter.ALL_MODEL_MARK,
                 BuiltInParameter.ALL_MODEL_TYPE_MARK,
                 BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS })
        };

        /// <summary>
        /// Runs the three checks over one materialized group and totals the result. A null sequence
        /// gives an empty report with a Score of 100.
        /// </summary>
        public static CompletenessReport BuildReport(Document doc, IEnumerable<Element> elementos)
        {
            // Materializing once keeps the three checks and the count on the same elements and
            // avoids enumerating a lazy query several times. An input that is already a list is
            // used as is, not copied.
            IList<Element> grupo = elementos as IList<Element> ?? (elementos?.ToList() ?? new List<Element>());

            var resultado = new CompletenessReport
            {
                SinSistema = ElementosSinSistema(doc, grupo),
                SinConexion = ElementosSinConexion(doc, grupo),
                ParametrosVacios = ParametrosVacios(doc, grupo),
                TotalElementos = grupo.Count
            };

            // Hallazgos distintos: un elemento puede repetirse entre grupos y debe contar solo una vez
            var conProblema = new HashSet<ElementId>();

            // Warnings are skipped here, so an element whose findings are all warnings still
            // counts as healthy. Because the set is keyed by ElementId, error findings for ids 5,
            // 5 and 9 count as 2 elements.
            foreach (IReadOnlyList<ValidationFinding> lista in new[] { resultado.SinSistema, resultado.SinConexion, resultado.ParametrosVacios })
                foreach (ValidationFinding h in lista)
                    if (h.Severidad == IssueSeverity.Error) conProblema.Add(h.Id);

            // Solo los errores degradan la nota del modelo; los avisos cuentan en la lista.
            resultado.ElementosConProblema = conProblema.Count;

            return resultado;
        }

        /// <summary>
        /// Recoge los elementos de red en un ámbito: la selección, el modelo entero o solo la vista activa.
        /// </summary>
        public static List<Element> CollectElements(Document doc, UIDocument uidoc, BuiltInCategory[] categorias, ScopeKind filtro)
        {
            // A null document yields an empty list for every scope.
            if (doc == null) return new List<Element>();

            // One multicategory filter is shared by all three scopes, so each returns the same
            // categories.
            var multicategoria = new ElementMulticategoryFilter(categorias.ToList());

            switch (filtro)
            {
                // Selection scope restricts the collector to the currently selected ids. With no
                // UI document or nothing selected it returns empty before building a collector,
                // because the id-list collector does not accept an empty set.
                case ScopeKind.Seleccion:
                    ICollection<ElementId> seleccion = uidoc?.Selection.GetElementIds() ?? new List<ElementId>();
                    if (seleccion.Count == 0) return new List<Element>();
                    return new FilteredElementCollector(doc, seleccion.ToList())
                        .WhereElementIsNotElementType()
                        .WherePasses(multicategoria)
                        .ToList();
                case ScopeKind.Modelo:
                    return new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType()
                        .WherePasses(multicategoria)
                        .ToList();
                // Any scope value other than Seleccion and Modelo falls here and gathers only
                // elements visible in the active view. No UI document or no active view gives an
                // empty list.
                default:
                    View vista = uidoc?.ActiveView;
                    if (vista == null) return new List<Element>();
                    return new FilteredElementCollector(doc, vista.Id)
                        .WhereElementIsNotElementType()
                        .WherePasses(multicategoria)
                        .ToList();
            }
        }

        // ── Comprobaciones ───────────────────────────────────────────────────────────────

        // Un valor se considera vacío tanto cuando está a cero como cuando hace referencia a un
        // identificador no válido (ElementId.InvalidElementId) o nulo.
        private static bool ParametroVacio(Parameter p)
        {
            // A parameter that has never been given a value is empty regardless of its storage
            // type.
            if (!p.HasValue) return true;
            switch (p.StorageType)
            {
                case StorageType.String:
                    return string.IsNullOrWhiteSpace(p.AsString());
                case StorageType.Integer:
                    // An integer parameter set to 0 is reported the same as an unset one.
                    return p.AsInteger() == 0;
                case StorageType.Double:
                    // Doubles within 1e-9 of zero count as empty, which absorbs floating-point
                    // noise around zero.
                    return Math.Abs(p.AsDouble()) < 1e-9;
                case StorageType.ElementId:
                    ElementId id = p.AsElementId();
                    // Any id whose ToLongId value is not above zero counts as empty, so negative
                    // ids are treated like InvalidElementId.
                    return id == null || !(ElementIdConverter.ToLongId(id) > 0L);
                // Storage types without a branch, such as None, count as empty.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Builds one finding row, reading name, category and level each through Seguro. A missing
        /// category, or an element whose LevelId does not resolve to a Level, falls back to the
        /// calidad.categoria.sin text.
        /// </summary>
        private static ValidationFinding Hallazgo(Document doc, Element e, string detalle, string grupo, IssueSeverity severidad) => new ValidationFinding
        {
            Id = e.Id,
            Nombre = Seguro(() => e.Name),
            Categoria = Seguro(() => e.Category?.Name ?? Lang.Get("calidad.categoria.sin")),
            Nivel = Seguro(() => (doc.GetElement(e.LevelId) as Level)?.Name ?? Lang.Get("calidad.categoria.sin")),
            Detalle = detalle,
            Grupo = grupo,
            Severidad = severidad
        };
    }

    internal static class UnitConverter
    {
        /// <summary>
        /// The international foot in meters, so 10 ft converts to 3.048 m.
        /// </summary>
        private const double PiesAMetros = 0.3048;

        public static double FeetToMeters(double pies) => pies * PiesAMetros;
    }
}
