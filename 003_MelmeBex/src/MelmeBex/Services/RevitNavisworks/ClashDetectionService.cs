/*
 * Finds pairs of clashing elements in a Revit document and turns clashes imported from outside
 * into the same ClashItem rows. RunPorCategorias collects non-type elements of two categories and
 * drops those CuentaParaChoques rejects. For each A element it keeps only the B elements whose
 * bounding box touches A's box grown by the tolerance, then runs an exact solid intersection on
 * those candidates, marking true hits "Choque" and near misses "Holgura". Run covers lists of
 * built-in categories with exact intersection only and no tolerance. DesdeNavisworks resolves
 * imported ids to elements. All three read the document given at construction and share SafeName
 * and LevelName.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Evvilin.Bridge;
using MelmeBex.Models.RevitNavisworks;

namespace MelmeBex.Services.RevitNavisworks
{
    /// <summary>
    /// Clash detection via BoundingBoxIntersectsFilter + ElementIntersectsElementFilter.
    ///
    /// Pattern: For each element in Set A, create ElementIntersectsElementFilter,
    /// apply to collector of Set B elements.
    /// </summary>
    public sealed class ClashDetectionService
    {
        /// <summary>
        /// Every query runs against this document, which the constructor guarantees is non-null.
        /// </summary>
        private readonly Document _doc;

        public ClashDetectionService(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>
        /// Convierte los choques simulados (NavisworksBridge) en <see cref="ClashItem"/>
        /// para poblar la misma lista que la Clash Detection local. Resuelve cada id a su
        /// elemento y deja nombre, categoría, nivel y ubicación — <b>sin</b> la vista de
        /// ID de elemento: en clashes importados de Navisworks la columna/filtros se
        /// sustituyen por la vista Localizar.
        /// </summary>
        public List<ClashItem> DesdeNavisworks(IEnumerable<ChoqueNavis> choques)
        {
            var items = new List<ClashItem>();
            // Numbering is 1-based and counts only clashes whose two ids resolve, so skipped
            // records leave no gap in Index.
            int idx = 1;
            foreach (var c in choques)
            {
                Element a = _doc.GetElement(new ElementId(c.IdA));
                Element b = _doc.GetElement(new ElementId(c.IdB));
                if (a == null || b == null) continue; // el id no existe en este modelo

                // The centre stays at the origin when either element has no bounding box or
                // reading a box throws.
                XYZ center = XYZ.Zero;
                try
                {
                    var boxA = a.get_BoundingBox(null);
                    var boxB = b.get_BoundingBox(null);
                    // The centre is the midpoint of the two box centres: with A centred at (0,0,0)
                    // and B at (2,0,0) it is (1,0,0).
                    if (boxA != null && boxB != null)
                        center = ((boxA.Min + boxA.Max) / 2.0 + (boxB.Min + boxB.Max) / 2.0) / 2.0;
                }
                catch (Exception ex) { Helpers.RevitNavisworks.RevitNavisworksLogger.Error("ClashDetectionService.DesdeNavisworks", ex); }

                // A negative DistanciaM means penetration and gives "Choque"; zero or positive
                // gives "Holgura". The absolute value goes from metres to whole millimetres, so
                // -0.0123 becomes "12 mm".
                items.Add(new ClashItem
                {
                    Index = idx++,
                    ElementIdA = c.IdA,
                    CategoryA = a.Category?.Name ?? "—",
                    NameA = SafeName(a),
                    LevelA = LevelName(a),
                    ElementIdB = c.IdB,
                    CategoryB = b.Category?.Name ?? "—",
                    NameB = SafeName(b),
                    LevelB = LevelName(b),
                    Severity = c.DistanciaM < 0 ? "Choque" : "Holgura",
                    CenterPoint = center,
                    Distance = $"{Math.Abs(c.DistanciaM) * 1000:F0} mm",
                    Origen = "Navisworks",
                    Prueba = c.Prueba,
                    Estado = EstadoLegible(c.Estado)
                });
            }
            return items;
        }
        /// <summary>
        /// Maps the four known status strings to localized labels and returns any other value
        /// unchanged, including null.
        /// </summary>
        private static string EstadoLegible(string estado)
        {
            switch (estado)
            {
                case "New": return Localization.Lang.Get("NAV_EstadoNuevo");
                case "Active": return Localization.Lang.Get("NAV_EstadoActivo");
                case "Reviewed": return Localization.Lang.Get("NAV_EstadoRevisado");
                case "Approved": return Localization.Lang.Get("NAV_EstadoAprobado");
                default: return estado;
            }
        }

        // ---- Run por dos categorías (flujo Navisworks-style) ----

        /// <summary>
        /// Run clash detection entre los elementos de dos <b>cualesquiera</b>
        /// categorías del modelo (Categoría A vs Categoría B), separadas por tipo.
        /// Prueba por elemento de A un filtro de intersección <b>geométrica exacta</b>
        /// (<see cref="ElementIntersectsElementFilter"/>) contra todos los de B — así
        /// detecta choques reales rotados, no solo por caja envolvente.
        /// </summary>
        public ClashRunResult RunPorCategorias(ElementId catA, ElementId catB,
                                                double toleranciaPies, string testName = "Choques",
                                                int maxResults = 5000)
        {
            // The timing covers element collection as well as testing, and it is also recorded on
            // the early return.
            var sw = Stopwatch.StartNew();
            var result = new ClashRunResult { TestName = testName };

            // Set A stays as elements because each one must seed its own intersection filter. Set
            // B is kept as ids because the collectors below are seeded from an id list.
            var setA = new FilteredElementCollector(_doc).OfCategoryId(catA)
                .WhereElementIsNotElementType().ToElements()
                .Where(CuentaParaChoques).ToList();
            var idsB = new FilteredElementCollector(_doc).OfCategoryId(catB)
                .WhereElementIsNotElementType().ToElements()
                .Where(CuentaParaChoques).Select(e => e.Id).ToList();
            result.SetACount = setA.Count;
            result.SetBCount = idsB.Count;

            // If either side is empty, the result carries the counts and duration but no clashes.
            if (setA.Count == 0 || idsB.Count == 0)
            {
                sw.Stop(); result.Duration = sw.Elapsed;
                return result;
            }

            // Pair keys put the smaller id first, so 42 against 17 and 17 against 42 both give
            // "17-42". This matters when both categories are the same and every pair is met from
            // each side.
            var seen = new HashSet<string>();
            int idx = 1;

            foreach (var elemA in setA)
            {
                // maxResults is checked here and inside the inner loop, so the list never grows
                // past it.
                if (result.Clashes.Count >= maxResults) break;
                // Elements whose box is missing or cannot be read are skipped entirely.
                var boxA = SafeBox(elemA);
                if (boxA == null) continue;

                // Candidatos = elementos de B cuya caja envolvente (ampliada por la
                // tolerancia) toca la de A. Solo SOBRE esos se corre el filtro geométrico
                // exacto — las cajas de Revit solo acotan, no definen el cruce.
                var candidates = Candidatos(elemA, boxA, idsB, toleranciaPies);
                if (candidates.Count == 0) continue; // ni caja siquiera se acerca — nada que comprobar

                // If the exact test throws, this set stays empty. The candidates can then still be
                // reported as "Holgura" when the tolerance is positive.
                var exactos = new HashSet<ElementId>();
                try
                {
                    foreach (var id in new FilteredElementCollector(_doc, candidates)
                        .WherePasses(new ElementIntersectsElementFilter(elemA))
                        .ToElementIds())
                        exactos.Add(id);
                }
                catch (Exception ex)
                {
                    Helpers.RevitNavisworks.RevitNavisworksLogger.Info($"Prueba geométrica sobre {elemA.Id.ElementIdToLong()}: {ex.Message}");
                }

                foreach (var idB in candidates)
                {
                    if (result.Clashes.Count >= maxResults) break;
                    // When A and B are the same category, A finds itself among its candidates.
                    if (elemA.Id == idB) continue;

                    // A candidate counts as a real clash only if the exact solid intersection
                    // returned it. Otherwise it merely lies within the grown box.
                    bool hardClash = exactos.Contains(idB);
                    if (!hardClash && toleranciaPies <= 0) continue; // tolerancia 0 = solo choques reales

                    long a = elemA.Id.ElementIdToLong(), b = idB.ElementIdToLong();
                    string pairKey = a < b ? $"{a}-{b}" : $"{b}-{a}";
                    // The first time a pair is met decides its severity, and later repeats are
                    // dropped.
                    if (!seen.Add(pairKey)) continue;

                    var elemB = _doc.GetElement(idB);
                    if (elemB == null) continue;
                    var boxB = SafeBox(elemB);
                    if (boxB == null) continue;

                    // The distance runs between box centres in feet, not between surfaces, and
                    // 304.8 turns it into millimetres: 0.5 ft becomes "152 mm".
                    var cpt = ((boxA.Min + boxA.Max) / 2 + (boxB.Min + boxB.Max) / 2) / 2;
                    double dist = ((boxA.Min + boxA.Max) / 2).DistanceTo((boxB.Min + boxB.Max) / 2);

                    result.Clashes.Add(new ClashItem
                    {
                        Index = idx++,
                        ElementIdA = a, CategoryA = elemA.Category?.Name ?? "—",
                        NameA = SafeName(elemA), LevelA = LevelName(elemA),
                        ElementIdB = b, CategoryB = elemB.Category?.Name ?? "—",
                        NameB = SafeName(elemB), LevelB = LevelName(elemB),
                        Severity = hardClash ? "Choque" : "Holgura",
                        CenterPoint = cpt,
                        Distance = $"{dist * 304.8:F0} mm"
                    });
                }
            }

            sw.Stop();
            result.Duration = sw.Elapsed;
            // This count matches the literal "Choque" set above, so both must be changed together.
            int hard = result.Clashes.Count(c => c.Severity == "Choque");
            Helpers.RevitNavisworks.RevitNavisworksLogger.Info(
                $"Choques '{testName}': {hard} reales y {result.Clashes.Count - hard} de holgura " +
                $"entre {setA.Count} y {idsB.Count} elementos ({sw.ElapsedMilliseconds} ms).");
            return result;
        }

        /// <summary>Elementos de B cuya caja (ampliada por la tolerancia) toca la de A.</summary>
        private ICollection<ElementId> Candidatos(Element elementoA, BoundingBoxXYZ cajaA,
                                                  IList<ElementId> idsB, double tolerancia)
        {
            try
            {
                // The box grows by the tolerance on all six faces. With a tolerance of 0.1 ft, a
                // box from (0,0,0) to (1,1,1) becomes (-0.1,-0.1,-0.1) to (1.1,1.1,1.1). A zero
                // tolerance leaves it as it is.
                var outline = new Outline(
                    new XYZ(cajaA.Min.X - tolerancia, cajaA.Min.Y - tolerancia, cajaA.Min.Z - tolerancia),
                    new XYZ(cajaA.Max.X + tolerancia, cajaA.Max.Y + tolerancia, cajaA.Max.Z + tolerancia));
                return new FilteredElementCollector(_doc, idsB)
                    .WherePasses(new BoundingBoxIntersectsFilter(outline))
                    .ToElementIds();
            }
            catch (Exception ex)
            {
                Helpers.RevitNavisworks.RevitNavisworksLogger.Info($"Filtro rápido sobre {elementoA.Id.ElementIdToLong()}: {ex.Message}");
                // An empty list makes the caller skip this A element.
                return new List<ElementId>();
            }
        }

        /// <summary>
        /// Indica si un elemento debe participar en la detección de choques.
        /// Se omiten los elementos que no se relacionan espacialmente en el modelo vinculado:
        /// elementos auxiliares de diseño (<see cref="DesignOption"/>) que no están en la opción
        /// principal, y cotas/referencias anotativas
        /// (<c>AnalyticalElementSupportsAnalyticalRelationship</c>), sin responsabilidad de obra.
        /// Evita falsos positivos por la intersección de sus cajas auxiliares.
        /// </summary>
        private static bool CuentaParaChoques(Element e)
        {
            // Null or deleted elements never take part.
            if (e == null || !e.IsValidObject) return false;
            var option = e.DesignOption;
            // Keeps elements that belong to no design option or to the primary option.
            if (option != null && !option.IsPrimary) return false;
            // -1012101 = BuiltInParameter.AnalyticalElementSupportsAnalyticalRelationship.
            // Las cotas (Dimension) y referencias analíticas quedan en él; los elementos
            // analíticos "de verdad" (muros estructurales, vigas…) lo dejan vacío.
            var soporta = e.get_Parameter((BuiltInParameter)(-1012101));
            // The element is excluded only when this parameter exists, has a value and holds a
            // valid element id. Without the parameter, the element is kept.
            if (soporta != null && soporta.HasValue && soporta.AsElementId() != ElementId.InvalidElementId)
                return false;
            return true;
        }

        private static BoundingBoxXYZ SafeBox(Element e)
        {
            // Any exception yields null, which every caller treats as "skip this element".
            try { return e.get_BoundingBox(null); } catch { return null; }
        }

        /// <summary>
        /// Tests each element of set A against all of set B with exact intersection only, with no
        /// box prefilter and no tolerance. Every hit is listed with severity "Active" and without
        /// centre point or distance.
        /// </summary>
        public ClashRunResult Run(
            IEnumerable<BuiltInCategory> setACategories,
            IEnumerable<BuiltInCategory> setBCategories,
            string testName = "Structure vs MEP",
            int maxResults = 5000)
        {
            var sw = Stopwatch.StartNew();
            var result = new ClashRunResult { TestName = testName };

            var setAElements = CollectElements(setACategories);
            var setBElements = CollectElements(setBCategories);

            result.SetACount = setAElements.Count;
            result.SetBCount = setBElements.Count;

            if (setAElements.Count == 0 || setBElements.Count == 0)
            {
                sw.Stop();
                result.Duration = sw.Elapsed;
                return result;
            }

            var bIds = setBElements.Select(e => e.Id).ToList();
            int idx = 1;

            foreach (var elemA in setAElements)
            {
                if (result.Clashes.Count >= maxResults) break;

                List<ElementId> intersecting;
                try
                {
                    var filter = new ElementIntersectsElementFilter(elemA);
                    var matches = new FilteredElementCollector(_doc, bIds)
                        .WherePasses(filter)
                        .ToElementIds();
                    // A null or empty match list moves on to the next A element.
                    intersecting = matches != null ? matches.ToList() : null;
                }
                catch
                {
                    continue; // elemento sin BoundingBox o sin geometría sólida — se omite
                }
                if (intersecting == null || intersecting.Count == 0) continue;

                foreach (var idB in intersecting)
                {
                    if (result.Clashes.Count >= maxResults) break;
                    var elemB = _doc.GetElement(idB);
                    if (elemB == null) continue;

                    long aId = elemA.Id.ElementIdToLong();
                    long bId = elemB.Id.ElementIdToLong();

                    result.Clashes.Add(new ClashItem
                    {
                        Index = idx++,
                        ElementIdA = aId,
                        CategoryA = elemA.Category?.Name ?? "—",
                        NameA = SafeName(elemA),
                        LevelA = LevelName(elemA),
                        ElementIdB = bId,
                        CategoryB = elemB.Category?.Name ?? "—",
                        NameB = SafeName(elemB),
                        LevelB = LevelName(elemB),
                        Severity = "Active"
                    });
                }
            }

            sw.Stop();
            result.Duration = sw.Elapsed;
            Helpers.RevitNavisworks.RevitNavisworksLogger.Info(
                $"Clash detection '{testName}': {result.Clashes.Count} clashes between " +
                $"{setAElements.Count}↔{setBElements.Count} elements ({sw.ElapsedMilliseconds}ms).");
            return result;
        }

        /// <summary>
        /// Concatenates the elements of all given categories in order. A category whose query
        /// throws is logged and left out, and the rest are still collected.
        /// </summary>
        private List<Element> CollectElements(IEnumerable<BuiltInCategory> cats)
        {
            var all = new List<Element>();
            foreach (var cat in cats)
            {
                try
                {
                    var elems = new FilteredElementCollector(_doc)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Where(CuentaParaChoques);
                    all.AddRange(elems);
                }
                catch (Exception ex) { Helpers.RevitNavisworks.RevitNavisworksLogger.Error("ClashDetectionService.CollectElements", ex); }
            }
            return all;
        }

        private static string SafeName(Element e)
        {
            // Falls back to "id" plus the numeric id, for example "id12345", when the name is
            // empty or reading it throws.
            try { return string.IsNullOrEmpty(e.Name) ? $"id{e.Id.ElementIdToLong()}" : e.Name; }
            catch { return $"id{e.Id.ElementIdToLong()}"; }
        }

        private static string LevelName(Element e)
        {
            try
            {
                // Elements without a level, or whose level cannot be read, show "—".
                if (e.LevelId == null || e.LevelId == ElementId.InvalidElementId) return "—";
                var lvl = e.Document.GetElement(e.LevelId);
                return lvl?.Name ?? "—";
            }
            catch { return "—"; }
        }

        // Common category pairs for convenience
        public static readonly BuiltInCategory[] StructureCategories = new[]
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Roofs,
        };

        /// <summary>
        /// Preset category lists meant to be passed as sets to Run.
        /// </summary>
        public static readonly BuiltInCategory[] MepCategories = new[]
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_LightingFixtures,
        };

        /// <summary>
        /// Clashes is get-only, so runs add to the list created with the result.
        /// </summary>
        public sealed class ClashRunResult
        {
            public string TestName { get; set; } = "";
            public int SetACount { get; set; }
            public int SetBCount { get; set; }
            public TimeSpan Duration { get; set; }
            public List<ClashItem> Clashes { get; } = new List<ClashItem>();
        }
    }
}
