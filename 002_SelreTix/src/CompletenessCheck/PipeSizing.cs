/*
 * Rates a pipe's declared diameter against the load it carries, using a table of pipe sizes.
 * Evaluate reads the load and the declared diameter from a SizingResult and writes back the
 * smallest diameter that would carry the load and a verdict. The load is a flow in L/s when the
 * european flag is set, and fixture units otherwise. Each table row's capacity is read in the same
 * unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Electrical.Catalog;

namespace CompletenessCheck
{
    public static class PipeSizing
    {
        private const string MODULO = "SelreTix";

        private const double VERTICALIDAD = 0.9;
        private const double MISMO_EJE_PIES = 1.0;
        private const double AVISO = 0.9;

        /// <summary>
        /// Element categories this check covers: pipes, flexible pipes, pipe fittings and plumbing
        /// fixtures.
        /// </summary>
        public static readonly BuiltInCategory[] Categorias = new BuiltInCategory[]
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PlumbingFixtures
        };

        /// <summary>
        /// True when the two points lie within MISMO_EJE_PIES of each other in both X and Y. Z is
        /// ignored, so points stacked at different heights still match.
        /// </summary>
        private static bool SameAxis(XYZ a, XYZ c) => Math.Abs(a.X - c.X) <= MISMO_EJE_PIES && Math.Abs(a.Y - c.Y) <= MISMO_EJE_PIES;

        /// <summary>
        /// Aparatos sanitarios del alcance agrupados por tipo. Las unidades que el usuario ya
        /// puso a un tipo en la carga anterior se conservan.
        /// </summary>
        public static List<DuctSystemEntry> CountFixtures(Document doc, IEnumerable<Element> elementos, IList<DuctSystemEntry> previos)
        {
            List<DuctSystemEntry> tipos = new List<DuctSystemEntry>();
            foreach (IGrouping<ElementId, Element> grupo in Fixtures(elementos).GroupBy(e => e.GetTypeId()))
            {
                DuctSystemEntry tipo = new DuctSystemEntry
                {
                    TipoId = grupo.Key,
                    Nombre = doc?.GetElement(grupo.Key)?.Name ?? grupo.First().Name,
                    Cuantos = grupo.Count()
                };
                DuctSystemEntry anterior = previos?.FirstOrDefault(p => p.TipoId == grupo.Key);
                if (anterior != null)
                {
                    tipo.Unidades = anterior.Unidades;
                    anterior.DuPorSistema.CopyTo(tipo.DuPorSistema, 0);
                }
                tipos.Add(tipo);
            }
            return tipos.OrderBy(t => t.Nombre).ToList();
        }

        /// <summary>
        /// Un resultado por montante: los tubos verticales del mismo sistema sobre un mismo eje
        /// forman un montante, y cada aparato carga al montante de su sistema más cercano en
        /// planta. La carga son unidades de descarga, o bajo el método europeo el caudal
        /// Qww = K·√(ΣDU) del sistema elegido.
        /// </summary>
        public static List<SizingResult> SizeStacks(Document doc, IEnumerable<Element> elementos, IList<DuctSystemEntry> aparatos, IList<PipeSizeRow> tabla, SizingMethod metodo, int sistema, double k)
        {
            List<Element> lista = (elementos ?? Enumerable.Empty<Element>()).ToList();
            List<Montante> montantes = new List<Montante>();
            foreach (Pipe tubo in lista.OfType<Pipe>())
            {
                if (!((tubo.Location as LocationCurve)?.Curve is Line linea)) continue;
                if (Math.Abs(linea.Direction.Z) < VERTICALIDAD) continue;
                XYZ bajo = linea.GetEndPoint(0).Z <= linea.GetEndPoint(1).Z ? linea.GetEndPoint(0) : linea.GetEndPoint(1);
                string nombre = tubo.MEPSystem?.Name ?? string.Empty;
                Montante m = montantes.FirstOrDefault(x => x.Resultado.Sistema == nombre && SameAxis(x.Eje, bajo));
                if (m == null) montantes.Add(m = new Montante { Resultado = new SizingResult { Sistema = nombre, Metodo = metodo }, Eje = bajo });
                if (bajo.Z <= m.Eje.Z)
                {
                    m.Eje = bajo;
                    m.Resultado.NivelInferior = (doc?.GetElement(tubo.LevelId) as Level)?.Name ?? m.Resultado.NivelInferior;
                }
                m.Resultado.Tramos.Add(tubo.Id);
                m.Resultado.AlturaM += linea.Length * 0.3048;
                m.Resultado.DiametroMm = Math.Max(m.Resultado.DiametroMm, tubo.Diameter * 304.8);
            }

            int columna = sistema >= 0 && sistema <= 3 ? sistema : 0;
            foreach (Element aparato in Fixtures(lista))
            {
                XYZ punto = (aparato.Location as LocationPoint)?.Point;
                if (punto == null) continue;
                string nombre = aparato.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsString() ?? string.Empty;
                Montante m = montantes
                    .Where(x => nombre.Length == 0 || x.Resultado.Sistema == nombre)
                    .OrderBy(x => Math.Pow(x.Eje.X - punto.X, 2) + Math.Pow(x.Eje.Y - punto.Y, 2))
                    .FirstOrDefault();
                if (m == null) continue;
                DuctSystemEntry tipo = aparatos?.FirstOrDefault(t => t.TipoId == aparato.GetTypeId());
                m.Resultado.Aparatos++;
                m.Resultado.Unidades += tipo?.Unidades ?? 0.0;
                m.Du += tipo?.DuPorSistema[columna] ?? 0.0;
            }

            bool europeo = metodo == SizingMethod.CaudalEuropeo;
            foreach (Montante m in montantes)
            {
                if (europeo) m.Resultado.CaudalLs = k * Math.Sqrt(m.Du);
                Evaluate(m.Resultado, tabla, europeo);
            }
            return montantes.Select(m => m.Resultado).ToList();
        }

        /// <summary>Un montante mientras se arma: su resultado, el pie del eje y la suma de DU.</summary>
        private sealed class Montante
        {
            public SizingResult Resultado;
            public XYZ Eje;
            public double Du;
        }

        private static IEnumerable<Element> Fixtures(IEnumerable<Element> elementos)
            => (elementos ?? Enumerable.Empty<Element>()).Where(e => e.Category?.Id?.IntegerValue == (int)BuiltInCategory.OST_PlumbingFixtures);

        private static void Evaluate(SizingResult result, IList<PipeSizeRow> rows, bool european)
        {
            // A null table is treated as empty. Rows are sorted by ascending diameter, so the
            // "first row" and "last row" searches below find the smallest and largest candidates.
            List<PipeSizeRow> ordered = (rows ?? new List<PipeSizeRow>()).OrderBy(row => row.DiametroMm).ToList();
            double carga = european ? result.CaudalLs : result.Unidades;

            double CapacityOf(PipeSizeRow row) => european ? row.MaxFlowLs : row.UnidadesMax;
            bool HasCapacity(PipeSizeRow row) => CapacityOf(row) > 0.0;
            bool MeetsLoad(PipeSizeRow row) => CapacityOf(row) >= carga;
            bool MatchesDiameter(PipeSizeRow row) => Math.Abs(row.DiametroMm - result.DiametroMm) < 1.0;
            bool FitsDiameter(PipeSizeRow row) => row.DiametroMm <= result.DiametroMm;

            if (carga <= 0.0)
            {
                result.Veredicto = Verdict.SinAparatos;
                result.DiametroNecesarioMm = 0.0;
            }
            else
            {
                // Reaching the else branch means at least one row exists, so indexing ordered[0]
                // and ordered[Count - 1] stays within range.
                bool anyCapacity = ordered.Any(HasCapacity);
                if (!anyCapacity)
                {
                    result.Veredicto = Verdict.SinAparatos;
                    result.DiametroNecesarioMm = 0.0;
                }
                else
                {
                    PipeSizeRow needed = ordered.FirstOrDefault(MeetsLoad);
                    // When no row can carry the load, the largest diameter in the table is
                    // reported as the required one.
                    result.DiametroNecesarioMm = (needed != null) ? needed.DiametroMm : ordered[ordered.Count - 1].DiametroMm;
                    PipeSizeRow current = ordered.FirstOrDefault(MatchesDiameter);
                    // Capacity comes from the row within 1 mm of the declared diameter. Failing
                    // that, it comes from the largest row not above it, and then from the smallest
                    // row. Example with rows 20 mm → 0.5 and 25 mm → 1.0 L/s: a declared 22 mm
                    // uses 0.5.
                    double capacity = (current != null) ? CapacityOf(current) : CapacityOf(ordered.LastOrDefault(FitsDiameter) ?? ordered[0]);
                    if (!(capacity <= 0.0) && !(carga > capacity))
                    {
                        // Example: load 0.95 against capacity 1.0 is at least 90%, so the verdict
                        // is Justo. A load of 0.8 gives Suficiente.
                        result.Veredicto = (carga >= capacity * AVISO) ? Verdict.Justo : Verdict.Suficiente;
                    }
                    else
                    {
                        result.Veredicto = Verdict.Insuficiente;
                    }
                }
            }
        }
    }
}
