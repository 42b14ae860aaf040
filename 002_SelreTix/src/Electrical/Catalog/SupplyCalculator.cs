/*
 * Scores catalogue fixtures against a Revit family name using keyword tests on normalised text,
 * and keeps the best one only if it earns at least two points. Flow units are summed per segment
 * id across every run that passes through that segment, then written back to each segment. A
 * segment shared by several runs therefore carries the total of all their fixtures. Pipe labels
 * fall back from the system-type parameter to the type name, and to StringTable.GetString56() on
 * any exception. Material names are gathered from every segment of every run, deduplicated and
 * sorted case-insensitively under the current culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using CompletenessCheck;

namespace Electrical.Catalog
{
    /// <summary>Cálculos de suministro sobre tramos de tubería y aparatos.</summary>
    public static class SupplyCalculator
    {
        /// <summary>Nombre del módulo.</summary>
        private const string MODULO = "SelreTix";

        private const int PASOS_MAX = 4000;

        /// <summary>
        /// Busca en el catálogo el aparato que corresponde a un nombre de familia Revit, por palabras clave.
        /// Devuelve null si nada encaja con claridad.
        /// </summary>
        public static FixtureLoad MatchFixture(string nombreFamilia, IList<FixtureLoad> catalogo)
        {
            // A null or blank name, or a null catalogue, returns null before any scoring.
            if (string.IsNullOrWhiteSpace(nombreFamilia) || catalogo == null) return null;
            string asNorm = NormalizeText(nombreFamilia);
            FixtureLoad mejor = null;
            int mejorScore = 0;
            foreach (FixtureLoad ap in catalogo)
            {
                int score = 0;
                // A family-name hit is worth 2 points, and the Tipo tests add 2, 2 and 1, so a
                // fixture can score at most 7.
                if (asNorm.IndexOf(NormalizeText(ap.Aparato), StringComparison.Ordinal) >= 0) score += 2;
                if (!string.IsNullOrEmpty(ap.Tipo))
                {
                    if ((NormalizeText(ap.Tipo)).IndexOf(StringTable.CachedString510(), StringComparison.Ordinal) >= 0 && (asNorm.IndexOf(StringTable.CachedString510(), StringComparison.Ordinal) >= 0 || asNorm.IndexOf(StringTable.CachedString511(), StringComparison.Ordinal) >= 0)) score += 2;
                    if ((NormalizeText(ap.Tipo)).IndexOf(StringTable.CachedString512(), StringComparison.Ordinal) >= 0 && asNorm.IndexOf(StringTable.CachedString512(), StringComparison.Ordinal) >= 0) score += 2;
                    if ((NormalizeText(ap.Tipo)).IndexOf(StringTable.CachedString513(), StringComparison.Ordinal) >= 0 && asNorm.IndexOf(StringTable.CachedString514(), StringComparison.Ordinal) >= 0) score += 1;
                }
                // Strict greater-than keeps the earliest fixture in catalogue order when scores
                // tie.
                if (score > mejorScore) { mejorScore = score; mejor = ap; }
            }
            // With a threshold of 2, the one-point Tipo test alone can never select a fixture: a
            // best score of 1 returns null, while 2 returns the match.
            return mejorScore >= 2 ? mejor : null;
        }

        private static string NormalizeText(string texto)
        {
            // FormD splits accented letters into a base letter plus a combining mark, and the
            // NonSpacingMark filter below drops the marks, so "Ó" ends up as "o".
            string descompuesto = texto.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(descompuesto.Length);
            foreach (char c in descompuesto)
            {
                // Periods are removed entirely, so "W.C." and "wc" normalise to the same text.
                if (c == '.') continue;
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        private static IEnumerable<Connector> GetConnectors(Element e)
        {
            // Family instances expose connectors through MEPModel and MEP curves expose them
            // directly; any other element, or a missing manager, yields an empty sequence.
            ConnectorManager cm = (e as FamilyInstance)?.MEPModel?.ConnectorManager
                                ?? (e as MEPCurve)?.ConnectorManager;
            if (cm?.Connectors == null) yield break;
            foreach (Connector c in cm.Connectors) yield return c;
        }

        /// <summary>Sistema de tuberías del tramo o, si no consta, el nombre de su tipo.</summary>
        public static string GetPipeLabel(Document doc, Pipe tubo)
        {
            try
            {
                Parameter sistema = tubo.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                // AsValueString gives the displayed system name; if it is blank, the element type
                // name is used instead.
                string nombre = sistema?.AsValueString();
                if (!string.IsNullOrWhiteSpace(nombre)) return nombre;
                return (doc.GetElement(tubo.GetTypeId()) as ElementType)?.Name ?? StringTable.GetString56();
            }
            catch (Exception) { return StringTable.GetString56(); }
        }

        /// <summary>
        /// Materiales distintos de los tramos, sin vacíos, ordenados alfabéticamente sin distinguir
        /// mayúsculas y minúsculas.
        /// </summary>
        public static List<string> GetMaterialNames(IEnumerable<PipeRun2> rutas) =>
            (rutas ?? Enumerable.Empty<PipeRun2>())
            .SelectMany(r => r.Tramos)
            .Select(t => t.Material ?? StringTable.GetString56())
            .Where(m => m.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(m => m, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        /// <summary>Unidades de gasto acumuladas por tramo, sumando los aparatos de todas las rutas que lo recorren.</summary>
        public static void DistributeFlowUnits(IList<PipeRun2> rutas)
        {
            // A null list does nothing, and segments keep whatever UnidadesAcumuladas they already
            // had.
            if (rutas == null) return;
            // Totals are keyed by segment id rather than by object, so the same segment listed in
            // several runs accumulates into one entry.
            var acumuladas = new Dictionary<long, double>();
            foreach (PipeRun2 r in rutas)
            {
                // A run with no fixture adds 0, but its segments still get an entry and end up
                // with a defined total.
                double unidades = r.Aparato?.UnidadesGasto ?? 0;
                foreach (PipeSegment t in r.Tramos)
                {
                    // On first sight TryGetValue leaves def at 0. For example, segment 7 in two
                    // runs carrying 1.5 and 2 units totals 3.5.
                    acumuladas.TryGetValue(t.Id, out double def);
                    acumuladas[t.Id] = def + unidades;
                }
            }
            // This second pass runs only after every sum is complete, so every occurrence of a
            // segment gets the final total rather than a partial one.
            foreach (PipeRun2 r in rutas)
                foreach (PipeSegment t in r.Tramos)
                    t.UnidadesAcumuladas = acumuladas.TryGetValue(t.Id, out double ac) ? ac : 0;
        }

        /// <summary>Aparatos sanitarios del modelo, con su tipo (familia y tipo) y su nivel; sin unidades asignadas.</summary>
        public static List<Fixture> ReadFixtures(Document doc)
            => new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType().ToElements()
                .Select(e => new Fixture
                {
                    Id = e.Id.Value,
                    Nombre = e.Name,
                    Tipo = (e as FamilyInstance)?.Symbol is FamilySymbol s ? s.FamilyName + " " + s.Name : doc.GetElement(e.GetTypeId())?.Name ?? e.Name,
                    Nivel = (doc.GetElement(e.LevelId) as Level)?.Name ?? string.Empty
                })
                .ToList();

        /// <summary>
        /// La red desde la tubería de origen: recorre los conectores unidos (hasta PASOS_MAX
        /// elementos) y da una ruta por cada aparato de la lista que alcanza, con los tramos de
        /// tubería que la llevan hasta él, en orden desde el origen.
        /// </summary>
        public static List<PipeRun2> Construir(Document doc, ElementId origen, IDictionary<long, Fixture> aparatos)
        {
            var rutas = new List<PipeRun2>();
            Element inicio = doc.GetElement(origen);
            if (inicio == null) return rutas;
            var vistos = new HashSet<long> { origen.Value };
            var cola = new Queue<(Element Elemento, List<PipeSegment> Camino)>();
            cola.Enqueue((inicio, inicio is Pipe p ? new List<PipeSegment> { Tramo(doc, p, null) } : new List<PipeSegment>()));
            int pasos = 0;
            while (cola.Count > 0 && pasos++ < PASOS_MAX)
            {
                var (elemento, camino) = cola.Dequeue();
                if (aparatos != null && aparatos.TryGetValue(elemento.Id.Value, out Fixture aparato))
                    rutas.Add(new PipeRun2 { Aparato = aparato, Tramos = camino });
                foreach (Connector c in GetConnectors(elemento))
                    foreach (Connector otro in c.AllRefs)
                    {
                        Element vecino = otro.Owner;
                        if (vecino == null || !vistos.Add(vecino.Id.Value)) continue;
                        var siguiente = vecino is Pipe tubo ? new List<PipeSegment>(camino) { Tramo(doc, tubo, otro.Origin) } : camino;
                        cola.Enqueue((vecino, siguiente));
                    }
            }
            return rutas;
        }

        /// <summary>Tramo de cálculo de una tubería, entrando por el punto dado (o por su inicio).</summary>
        private static PipeSegment Tramo(Document doc, Pipe tubo, XYZ entrada)
        {
            Curve curva = (tubo.Location as LocationCurve)?.Curve;
            XYZ a = curva?.GetEndPoint(0) ?? XYZ.Zero, b = curva?.GetEndPoint(1) ?? XYZ.Zero;
            if (entrada != null && entrada.DistanceTo(b) < entrada.DistanceTo(a)) (a, b) = (b, a);
            string material = tubo.get_Parameter(BuiltInParameter.RBS_PIPE_MATERIAL_PARAM)?.AsValueString();
            return new PipeSegment
            {
                Id = tubo.Id.Value,
                Nombre = GetPipeLabel(doc, tubo) + " " + tubo.Id.Value,
                Material = string.IsNullOrWhiteSpace(material) ? (doc.GetElement(tubo.GetTypeId())?.Name ?? string.Empty) : material,
                LargoM = ToMeters(curva?.Length ?? 0),
                DiametroMm = ToMillimeters(GetDiameter(tubo)),
                CotaInicioM = ToMeters(a.Z),
                CotaFinM = ToMeters(b.Z)
            };
        }

        /// <summary>
        /// Cálculo de una ruta tramo a tramo: caudal por las unidades acumuladas (Anexo 3),
        /// velocidad, pérdida de Hazen-Williams con la C del material, y la presión que queda al
        /// final de cada tramo tras la pérdida y el desnivel.
        /// </summary>
        public static PipeRun Calcular(PipeRun2 ruta, PlumbingProject proyecto)
        {
            var resultado = new PipeRun();
            double? presion = proyecto.PresionEntradaM;
            foreach (PipeSegment t in ruta.Tramos)
            {
                PlumbingNorms.LookupResult caudal = PlumbingNorms.LookupPressureHead(t.UnidadesAcumuladas, proyecto.Alimentacion, proyecto.Hunter);
                double? c = proyecto.CoeficienteC.TryGetValue(t.Material ?? string.Empty, out double valor) ? valor : (double?)null;
                var calculo = new SegmentCalculation
                {
                    Tramo = t,
                    CaudalLs = caudal.Ls,
                    CaudalEnRevision = caudal.EnRevision,
                    SinCoeficienteC = c == null,
                    VmaxMs = PlumbingNorms.VelocidadMaxima(t.DiametroMm, proyecto.Velocidades),
                    PresionInicioM = presion
                };
                if (caudal.Ls.HasValue)
                {
                    calculo.VelocidadMs = PlumbingNorms.FlowVelocity(caudal.Ls.Value, t.DiametroMm);
                    calculo.PerdidaM = PlumbingNorms.HeadLoss(t.LargoM, caudal.Ls.Value, t.DiametroMm, c);
                }
                calculo.PresionFinM = presion - calculo.PerdidaM - t.DesnivelM;
                presion = calculo.PresionFinM;
                resultado.Tramos.Add(calculo);
            }
            return resultado;
        }

        /// <summary>
        /// Reparte las unidades por tramo, calcula cada ruta y devuelve la del punto más
        /// desfavorable: la de menor presión final; una que no cierra la presión va primero, y a
        /// igualdad la más larga. Null sin rutas.
        /// </summary>
        public static (PipeRun Calculo, PipeRun2 Ruta)? PeorPunto(IList<PipeRun2> rutas, PlumbingProject proyecto)
        {
            if (rutas == null || rutas.Count == 0) return null;
            DistributeFlowUnits(rutas);
            return rutas.Select(r => (Calculo: Calcular(r, proyecto), Ruta: r))
                .OrderBy(x => x.Calculo.PresionFinalM ?? double.MinValue)
                .ThenByDescending(x => x.Ruta.LargoM)
                .First();
        }

        private static double GetDiameter(Pipe tubo)
        {
            // Any exception while reading Diameter yields 0.
            try { return tubo.Diameter; } catch (Exception) { return 0; }
        }

        private static double ToMeters(double a) =>
            UnitUtils.ConvertFromInternalUnits(a, UnitTypeId.Meters);

        /// <summary>
        /// Revit stores lengths internally in feet; for example, 0.5 converts to 0.1524 m and then
        /// to 152.4 mm.
        /// </summary>
        private static double ToMillimeters(double a) => ToMeters(a) * 1000.0;

        /// <summary>
        /// These are the domestic cold and hot water classifications.
        /// </summary>
        public static readonly MEPSystemClassification[] SistemasAgua = new MEPSystemClassification[]
        {
            MEPSystemClassification.DomesticColdWater,
            MEPSystemClassification.DomesticHotWater
        };
    }
}
