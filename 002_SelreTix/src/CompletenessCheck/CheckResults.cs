/*
 * Holds the result records for three checks: voltage drop per circuit, clashes between elements,
 * and clearance between services. Each record stores raw numbers and derives display text from
 * them, formatted with the current culture and using labels from the string table, some localized
 * through Lang.Get. SectionSizing rounds a required conductor section up to the next entry of a
 * size table. ClashDetector ranks a clash by the kinds of element involved and tests for inclusive
 * bounding-box overlap. It also collects the solids of an element from nested geometry and maps
 * each bounding box onto the integer cells of a fixed cubic grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using SelreTix.Localization;
using App.Text;
using Electrical.Catalog;

namespace CompletenessCheck
{
    /// <summary>
    /// Resultado del chequeo de caida de tension de un circuito electrico.
    /// </summary>
    public sealed class CableCheck
    {
        /// <summary>
        /// Defaults to InvalidElementId, so a record not filled from a model element still holds a
        /// usable ElementId instead of null; the clash and clearance records use the same default.
        /// </summary>
        public Autodesk.Revit.DB.ElementId Id { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;

        public string Panel { get; set; } = StringTable.GetString56();

        public string Circuito { get; set; } = StringTable.GetString56();

        public bool EsAlimentador { get; set; }

        public double Voltios { get; set; }

        /// <summary>
        /// FasesTexto gives one label for 3 or more poles and another for exactly 2; any other
        /// count, including 1, 0 or a negative value, gets the third label.
        /// </summary>
        public int Polos { get; set; }

        public double Amperios { get; set; }

        public double LongitudM { get; set; }

        public double SeccionMm2 { get; set; }

        public double CaidaVoltios { get; set; }

        public double CaidaPct { get; set; }

        /// <summary>
        /// Ocupacion divides CaidaPct by this value, for example 2.4 / 3 = 0.8 and 6 / 3 = 2, which
        /// is capped at 1.35; a limit of zero or less yields 0 and avoids dividing by zero.
        /// </summary>
        public double LimitePct { get; set; }

        /// <summary>
        /// Seccion minima admisible para la corriente del circuito.
        /// </summary>
        public double SeccionMinimaMm2 { get; set; }

        /// <summary>
        /// With SinDatos, CaidaPctTexto and SeccionMinimaTexto show a fixed placeholder instead of
        /// the stored numbers, so leftover zeros are never shown as results; VeredictoTexto treats
        /// any value other than Cumple, AlLimite or Excede the same as SinDatos.
        /// </summary>
        public Veredicto Veredicto { get; set; }

        public string TipoTexto => EsAlimentador ? SelreTix.Localization.Lang.Get(StringTable.GetString308()) : SelreTix.Localization.Lang.Get(StringTable.GetString307());

        public string FasesTexto => Polos >= 3 ? StringTable.GetString311() : Polos == 2 ? StringTable.GetString310() : StringTable.GetString309();

        /// <summary>
        /// Numbers are formatted with CurrentCulture, so the decimal separator follows the user's
        /// regional settings; the unit suffix is added afterwards from the string table.
        /// </summary>
        public string VoltiosTexto => Voltios.ToString(StringTable.GetString269(), (IFormatProvider)global::System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString312();

        public string AmperiosTexto => Amperios.ToString(StringTable.GetString271(), (IFormatProvider)global::System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString313();

        public string LongitudTexto => LongitudM.ToString(StringTable.GetString271(), (IFormatProvider)global::System.Globalization.CultureInfo.CurrentCulture);

        public string SeccionTexto
        {
            // The getter and the setter both use CurrentCulture, so text typed in the user's own
            // number format converts back into SeccionMm2.
            get => SeccionMm2.ToString(StringTable.GetString314(), (IFormatProvider)global::System.Globalization.CultureInfo.CurrentCulture);
            // Text that does not parse, or that parses to zero or less, is ignored and the
            // previous section is kept; "abc" or "0" leave 2.5 unchanged, while "4" sets 4.
            set { if (double.TryParse(value, global::System.Globalization.NumberStyles.Any, (IFormatProvider)global::System.Globalization.CultureInfo.CurrentCulture, out double seccion) && seccion > 0.0) SeccionMm2 = seccion; }
        }

        public string CaidaPctTexto => Veredicto == Veredicto.SinDatos ? StringTable.GetString268() : CaidaPct.ToString(StringTable.GetString267(), (IFormatProvider)global::System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString286();

        /// <summary>
        /// Unlike the drop and minimum-section texts, the limit is shown even when the verdict is
        /// SinDatos.
        /// </summary>
        public string LimiteTexto => LimitePct.ToString(StringTable.GetString271(), (IFormatProvider)global::System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString286();

        public string SeccionMinimaTexto => Veredicto == Veredicto.SinDatos ? StringTable.GetString268() : SeccionMinimaMm2.ToString(StringTable.GetString314(), (IFormatProvider)global::System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString315();

        /// <summary>
        /// Fraccion de la caida consumida por este circuito (0 = nula, 1 = en el limite,
        /// por encima de 1 = excede), acotada a 1.35.
        /// </summary>
        public double Ocupacion => LimitePct <= 0.0 ? 0.0 : Math.Min(1.35, CaidaPct / LimitePct);

        /// <summary>Etiqueta corta de la caida segun el limite reglamentario.</summary>
        public string VeredictoTexto => (Veredicto == Veredicto.Cumple ? SelreTix.Localization.Lang.Get(StringTable.GetString316()) : Veredicto == Veredicto.AlLimite ? SelreTix.Localization.Lang.Get(StringTable.GetString317()) : Veredicto == Veredicto.Excede ? SelreTix.Localization.Lang.Get(StringTable.GetString318()) : SelreTix.Localization.Lang.Get(StringTable.GetString319()));
    }

    /// <summary>
    /// Chequeo de caida de tension por circuito electrico y seleccion de la seccion del conductor.
    /// </summary>
    public static class SectionSizing
    {
        private const string MODULO = "SelreTix";

        private const double AVISO = 0.9;

        /// <summary>
        /// Caída de tensión de un circuito: ΔV = k·ρ·L·I·cosφ / S, con k = √3 en trifásico y 2 en
        /// monofásico. Fija el límite de su tipo (alimentador o derivado), la caída en % de la
        /// tensión, la sección comercial mínima que la deja dentro del límite y el veredicto: excede
        /// sobre el límite, al límite desde el 90 %, cumple por debajo. Sin tensión, corriente,
        /// longitud o sección, sin datos.
        /// </summary>
        public static void Evaluate(CableCheck circuito, double resistividad, double cosFi, IList<FeederSetting> limites, IList<double> secciones)
        {
            FeederSetting limite = limites?.FirstOrDefault(l => l.EsAlimentador == circuito.EsAlimentador);
            circuito.LimitePct = limite?.MaxPct ?? 0;
            if (circuito.Voltios <= 0 || circuito.Amperios <= 0 || circuito.LongitudM <= 0 || circuito.SeccionMm2 <= 0 || resistividad <= 0)
            {
                circuito.Veredicto = Veredicto.SinDatos;
                return;
            }
            double k = circuito.Polos >= 3 ? Math.Sqrt(3.0) : 2.0;
            double numerador = k * resistividad * circuito.LongitudM * circuito.Amperios * cosFi;
            circuito.CaidaVoltios = numerador / circuito.SeccionMm2;
            circuito.CaidaPct = circuito.CaidaVoltios / circuito.Voltios * 100.0;
            circuito.SeccionMinimaMm2 = circuito.LimitePct > 0
                ? SeccionComercial(numerador / (circuito.LimitePct / 100.0 * circuito.Voltios), secciones)
                : circuito.SeccionMm2;
            circuito.Veredicto = circuito.LimitePct <= 0 ? Veredicto.SinDatos
                : circuito.CaidaPct > circuito.LimitePct ? Veredicto.Excede
                : circuito.CaidaPct >= AVISO * circuito.LimitePct ? Veredicto.AlLimite
                : Veredicto.Cumple;
        }

        /// <summary>
        /// Devuelve la primera seccion de la tabla que alcanza la requerida;
        /// si ninguna alcanza, la mayor de la tabla.
        /// </summary>
        private static double SeccionComercial(double requerida, IList<double> tabla)
        {
            /* Sin tabla: redondear hacia arriba a la centesima. */
            if (tabla == null || tabla.Count == 0) return Math.Ceiling(requerida * 100.0) / 100.0;
            // OrderBy sorts a copy, so the table may come in any order and is left untouched; the
            // first entry at or above the requirement is returned. With {6, 1.5, 4, 2.5}, a
            // requirement of 3 gives 4 and exactly 2.5 gives 2.5; with no table, 2.341 becomes
            // 2.35.
            foreach (var x in tabla.OrderBy(x => x))
                if (x >= requerida) return x;
            // Reached only when every entry is below the requirement, so the result can be smaller
            // than requerida: with the same table, 10 returns 6.
            return tabla.Max();
        }
    }

    /// <summary>
    /// Interferencia detectada entre dos elementos MEP.
    /// </summary>
    public sealed class ClashResult
    {
        public Autodesk.Revit.DB.ElementId IdA { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        public Autodesk.Revit.DB.ElementId IdB { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        public string NombreA { get; set; } = StringTable.GetString56();
        public string NombreB { get; set; } = StringTable.GetString56();
        public string CategoriaA { get; set; } = StringTable.GetString56();

        public string CategoriaB { get; set; } = StringTable.GetString56();

        public string Nivel { get; set; } = StringTable.GetString56();

        public double VolumenLitros { get; set; }

        public Prioridad Prioridad { get; set; }

        /// <summary>Motivo de la prioridad asignada.</summary>
        public string Motivo { get; set; } = StringTable.GetString56();

        public string VolumenTexto => VolumenLitros.ToString(StringTable.GetString271(), (IFormatProvider)global::System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString328();

        public string PrioridadTexto => Prioridad == Prioridad.Critico ? SelreTix.Localization.Lang.Get(StringTable.GetString329()) : Prioridad == Prioridad.Alto ? SelreTix.Localization.Lang.Get(StringTable.GetString330()) : Prioridad == Prioridad.Medio ? SelreTix.Localization.Lang.Get(StringTable.GetString331()) : SelreTix.Localization.Lang.Get(StringTable.GetString332());
    }

    /// <summary>
    /// Deteccion de interferencias entre elementos MEP. Cada elemento se reparte en
    /// celdas segun su caja envolvente.
    /// </summary>
    public static class ClashDetector
    {
        private const string MODULO = "SelreTix";

        /// <summary>Tamaño de la celda de partición en pies (2 m ≈ 6.5 ft).</summary>
        private const double CELDA_PIES = 6.5;

        /// <summary>Tope de pares detectados.</summary>
        private const int TOPE_PAREJAS = 60000;

        /// <summary>Descarta solapamientos menores a esta cantidad de litros.</summary>
        private const double MINIMO_LITROS = 0.05;

        /// <summary>
        /// Asigna prioridad y motivo al choque: estructura, luego gravedad, luego ductos;
        /// el resto queda con prioridad baja.
        /// </summary>
        /// <summary>Pies cúbicos en litros.</summary>
        private const double LITROS_POR_PIE3 = 28.316846592;

        /// <summary>
        /// Interferencias entre los elementos (y la estructura, si se pide): se comparan solo los
        /// pares que comparten celda, cuyas cajas se solapan y que no están conectados entre sí. El
        /// volumen es el de la intersección de sus sólidos; si alguno no tiene sólidos, el del
        /// solape de las cajas. Por debajo de MINIMO_LITROS no cuenta. Se ordenan por prioridad y
        /// volumen, y se corta en TOPE_PAREJAS comparaciones.
        /// </summary>
        public static List<ClashResult> Detect(Autodesk.Revit.DB.Document doc, IEnumerable<Element> elementos, bool incluirEstructura)
        {
            var todos = (elementos ?? Enumerable.Empty<Element>()).ToList();
            if (incluirEstructura)
                todos.AddRange(new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(new ElementMulticategoryFilter(CategoriasEstructura))
                    .Where(e => todos.All(t => t.Id != e.Id)));
            var lista = new List<(ClashElement Datos, Element Elemento)>();
            foreach (Element e in todos)
            {
                BoundingBoxXYZ caja = e.get_BoundingBox(null);
                if (caja == null) continue;
                var categoria = e.Category == null ? BuiltInCategory.INVALID : (BuiltInCategory)e.Category.Id.IntegerValue;
                var datos = new ClashElement
                {
                    Id = e.Id,
                    Nombre = e.Name,
                    CategoriaNombre = e.Category?.Name ?? StringTable.GetString56(),
                    Nivel = (doc.GetElement(e.LevelId) as Level)?.Name ?? StringTable.GetString56(),
                    Caja = caja,
                    EsEstructura = CategoriasEstructura.Contains(categoria),
                    EsDucto = categoria == BuiltInCategory.OST_DuctCurves || categoria == BuiltInCategory.OST_FlexDuctCurves || categoria == BuiltInCategory.OST_DuctFitting,
                    PorGravedad = PorGravedadCat.Contains(categoria)
                };
                var gestor = (e as MEPCurve)?.ConnectorManager ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (gestor != null)
                    foreach (Connector c in gestor.Connectors)
                        foreach (Connector r in c.AllRefs)
                            if (r.Owner != null) datos.Conectados.Add(r.Owner.Id);
                lista.Add((datos, e));
            }
            var celdas = new Dictionary<(int, int, int), List<int>>();
            for (int i = 0; i < lista.Count; i++)
                foreach (var celda in Celdas(lista[i].Datos))
                {
                    if (!celdas.TryGetValue(celda, out var indices)) celdas[celda] = indices = new List<int>();
                    indices.Add(i);
                }
            var vistos = new HashSet<(int, int)>();
            var choques = new List<ClashResult>();
            foreach (List<int> indices in celdas.Values)
                for (int a = 0; a < indices.Count && vistos.Count < TOPE_PAREJAS; a++)
                    for (int b = a + 1; b < indices.Count; b++)
                    {
                        int i = Math.Min(indices[a], indices[b]), j = Math.Max(indices[a], indices[b]);
                        if (!vistos.Add((i, j))) continue;
                        ClashElement p = lista[i].Datos, q = lista[j].Datos;
                        if (p.EsEstructura && q.EsEstructura) continue;
                        if (p.Conectados.Contains(q.Id) || q.Conectados.Contains(p.Id) || !CajasSeSolapan(p, q)) continue;
                        double litros = Volumen(lista[i].Elemento, lista[j].Elemento, p, q) * LITROS_POR_PIE3;
                        if (litros < MINIMO_LITROS) continue;
                        var choque = new ClashResult { IdA = p.Id, IdB = q.Id, NombreA = p.Nombre, NombreB = q.Nombre, CategoriaA = p.CategoriaNombre, CategoriaB = q.CategoriaNombre, Nivel = p.Nivel, VolumenLitros = litros };
                        AsignarPrioridad(p, q, choque);
                        choques.Add(choque);
                    }
            return choques.OrderBy(c => c.Prioridad).ThenByDescending(c => c.VolumenLitros).ToList();
        }

        private static double Volumen(Element a, Element b, ClashElement p, ClashElement q)
        {
            var solidosA = new List<Solid>();
            var solidosB = new List<Solid>();
            GeometryElement geoA = a.get_Geometry(new Options()), geoB = b.get_Geometry(new Options());
            if (geoA != null) RecolectarSolidos(geoA, solidosA);
            if (geoB != null) RecolectarSolidos(geoB, solidosB);
            if (solidosA.Count == 0 || solidosB.Count == 0)
            {
                double dx = Math.Min(p.Caja.Max.X, q.Caja.Max.X) - Math.Max(p.Caja.Min.X, q.Caja.Min.X);
                double dy = Math.Min(p.Caja.Max.Y, q.Caja.Max.Y) - Math.Max(p.Caja.Min.Y, q.Caja.Min.Y);
                double dz = Math.Min(p.Caja.Max.Z, q.Caja.Max.Z) - Math.Max(p.Caja.Min.Z, q.Caja.Min.Z);
                return Math.Max(0, dx) * Math.Max(0, dy) * Math.Max(0, dz);
            }
            double volumen = 0;
            foreach (Solid sa in solidosA)
                foreach (Solid sb in solidosB)
                {
                    try { volumen += BooleanOperationsUtils.ExecuteBooleanOperation(sa, sb, BooleanOperationsType.Intersect)?.Volume ?? 0; }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                }
            return volumen;
        }

        private static void AsignarPrioridad(ClashElement primero, ClashElement segundo, ClashResult resultado)
        {
            // The rules run in order and each one returns, so the first match decides: a gravity
            // pipe against a wall is Critico, not Alto. Every rule checks both elements, so
            // swapping them does not change the result.
            if (primero.EsEstructura || segundo.EsEstructura) { resultado.Prioridad=Prioridad.Critico; resultado.Motivo=SelreTix.Localization.Lang.Get(StringTable.GetString337()); return; }
            if (primero.PorGravedad || segundo.PorGravedad) { resultado.Prioridad=Prioridad.Alto; resultado.Motivo=SelreTix.Localization.Lang.Get(StringTable.GetString338()); return; }
            // Medio applies only when neither element is structure or gravity and at least one is
            // a duct, such as a duct against a cable tray.
            bool hayDucto = primero.EsDucto || segundo.EsDucto; if (hayDucto) { resultado.Prioridad=Prioridad.Medio; resultado.Motivo=SelreTix.Localization.Lang.Get(StringTable.GetString339()); return; }
            // The fallback when no flag is set on either element, such as a conduit against a
            // cable tray.
            resultado.Prioridad=Prioridad.Bajo; resultado.Motivo=SelreTix.Localization.Lang.Get(StringTable.GetString340());
        }

        /// <summary>
        /// The comparisons are inclusive on all three axes, so boxes that only share a face, edge
        /// or corner count as overlapping; both Caja fields must be set, or reading Min throws.
        /// </summary>
        private static bool CajasSeSolapan(ClashElement a, ClashElement c) => a.Caja.Min.X <= c.Caja.Max.X && a.Caja.Max.X >= c.Caja.Min.X && a.Caja.Min.Y <= c.Caja.Max.Y && a.Caja.Max.Y >= c.Caja.Min.Y && a.Caja.Min.Z <= c.Caja.Max.Z && a.Caja.Max.Z >= c.Caja.Min.Z;

        /// <summary>
        /// Appends to the caller's list instead of returning a new one, so several calls with the
        /// same list accumulate solids.
        /// </summary>
        private static void RecolectarSolidos(Autodesk.Revit.DB.GeometryElement geometria, System.Collections.Generic.List<Autodesk.Revit.DB.Solid> solidos)
        {
            foreach (Autodesk.Revit.DB.GeometryObject objeto in geometria)
            {
                Autodesk.Revit.DB.Solid solido = objeto as Autodesk.Revit.DB.Solid;
                // Solids with a volume of 1e-9 or less are dropped, which removes the empty solids
                // that element geometry can contain; continue skips the instance test for a solid.
                if (solido != null) { if (solido.Volume > 1e-9) solidos.Add(solido); continue; }
                Autodesk.Revit.DB.GeometryInstance instancia = objeto as Autodesk.Revit.DB.GeometryInstance;
                // GetInstanceGeometry returns family geometry in model coordinates, and the
                // recursion reaches instances nested inside instances; objects that are neither
                // solids nor instances, such as curves, are ignored.
                if (instancia != null) { Autodesk.Revit.DB.GeometryElement interna = instancia.GetInstanceGeometry(); if (interna != null) RecolectarSolidos(interna, solidos); }
            }
        }

        /// <summary>
        /// Per-element snapshot used by the detector; Caja starts null and must be set before
        /// CajasSeSolapan or Celdas run on the element.
        /// </summary>
        private sealed class ClashElement
        {
            public Autodesk.Revit.DB.ElementId Id = Autodesk.Revit.DB.ElementId.InvalidElementId;
            public string Nombre = StringTable.GetString56();
            public string CategoriaNombre = StringTable.GetString56();
            public string Nivel = StringTable.GetString56();
            public Autodesk.Revit.DB.BoundingBoxXYZ Caja = null;
            public bool EsEstructura, EsDucto, PorGravedad;
            /// <summary>
            /// Starts as an empty set, so it is never null even when nothing is added.
            /// </summary>
            public System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId> Conectados = new System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId>();
        }

        public static readonly Autodesk.Revit.DB.BuiltInCategory[] CategoriasMep = { Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves, Autodesk.Revit.DB.BuiltInCategory.OST_FlexPipeCurves, Autodesk.Revit.DB.BuiltInCategory.OST_PipeFitting, Autodesk.Revit.DB.BuiltInCategory.OST_PipeAccessory, Autodesk.Revit.DB.BuiltInCategory.OST_DuctCurves, Autodesk.Revit.DB.BuiltInCategory.OST_FlexDuctCurves, Autodesk.Revit.DB.BuiltInCategory.OST_DuctFitting, Autodesk.Revit.DB.BuiltInCategory.OST_Conduit, Autodesk.Revit.DB.BuiltInCategory.OST_CableTray, Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment };

        public static readonly Autodesk.Revit.DB.BuiltInCategory[] CategoriasEstructura = { Autodesk.Revit.DB.BuiltInCategory.OST_Walls, Autodesk.Revit.DB.BuiltInCategory.OST_Floors, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns, Autodesk.Revit.DB.BuiltInCategory.OST_Columns, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFoundation };

        /// <summary>
        /// Lists only straight and flexible pipes; pipe fittings and accessories are not included.
        /// </summary>
        private static readonly Autodesk.Revit.DB.BuiltInCategory[] PorGravedadCat = { Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves, Autodesk.Revit.DB.BuiltInCategory.OST_FlexPipeCurves };

        /// <summary>
        /// Celdas de la particion que ocupa la caja envolvente del elemento.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.ValueTuple<int, int, int>> Celdas(ClashElement elemento)
        {
            // Math.Floor rather than a plain cast keeps negative coordinates correct: -1 ft gives
            // floor(-0.154) = -1, while a cast would give 0 and merge the cells on either side of
            // the origin.
            int minX = (int)Math.Floor(elemento.Caja.Min.X / CELDA_PIES);
            int maxX = (int)Math.Floor(elemento.Caja.Max.X / CELDA_PIES);
            int minY = (int)Math.Floor(elemento.Caja.Min.Y / CELDA_PIES);
            int maxY = (int)Math.Floor(elemento.Caja.Max.Y / CELDA_PIES);
            int minZ = (int)Math.Floor(elemento.Caja.Min.Z / CELDA_PIES);
            int maxZ = (int)Math.Floor(elemento.Caja.Max.Z / CELDA_PIES);
            // Yields every cell from min to max on each axis, lazily. A box from X 7 to 14 ft
            // covers cells 1 and 2 (7/6.5 = 1.08, 14/6.5 = 2.15), and a box spanning two cells on
            // each axis yields 8 cells, so the count grows with the product of the three spans.
            for (int x = minX; x <= maxX; x++)
            for (int y = minY; y <= maxY; y++)
            for (int z = minZ; z <= maxZ; z++) yield return (x, y, z);
        }
    }

    /// <summary>Separacion medida entre dos servicios frente a la minima exigida.</summary>
    public sealed class ServiceClearance
    {
        public Autodesk.Revit.DB.ElementId IdA { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        public Autodesk.Revit.DB.ElementId IdB { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        public string NombreA { get; set; } = StringTable.GetString56();
        public string NombreB { get; set; } = StringTable.GetString56();
        public EndpointKind ServicioA { get; set; }
        public EndpointKind ServicioB { get; set; }
        public double RealMm { get; set; }
        public double MinMm { get; set; }
        public string Nivel { get; set; } = StringTable.GetString56();
        /// <summary>
        /// Both service labels come from CableRouting.ToLabel for the stored EndpointKind.
        /// </summary>
        public string ServicioATexto => CableRouting.ToLabel(ServicioA);
        public string ServicioBTexto => CableRouting.ToLabel(ServicioB);
        public string RealTexto => RealMm.ToString(StringTable.GetString269(), (IFormatProvider)global::System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString270();
        public string MinTexto => MinMm.ToString(StringTable.GetString269(), (IFormatProvider)global::System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString270();
        /// <summary>
        /// Shows MinMm minus RealMm, so a minimum of 50 with a measured 32 shows 18; when the
        /// measured value exceeds the minimum, the text is negative.
        /// </summary>
        public string FaltaTexto => (MinMm - RealMm).ToString(StringTable.GetString269(), (IFormatProvider)global::System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString270();
        /// <summary>
        /// True when the measured separation is 0.5 mm or less, which includes zero and any
        /// negative value.
        /// </summary>
        public bool SeTocan => RealMm <= 0.5;
    }
}
