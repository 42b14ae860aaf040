/*
 * Reviews the reinforcement of the structural elements in a scope (active view, selection or
 * model) against the checks ticked in the review window: concrete cover of each bar, stirrups in
 * columns and beams, longitudinal steel ratio of columns, clear and maximum spacing of bar sets,
 * and elements without any rebar. Each problem is one finding (error or warning) naming the
 * element, its level, the rule, the measured value and the code clause it rests on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RalnoVan.Core
{
    /// <summary>
    /// Use it by building a Resultado with a document and Opciones, then calling Ejecutar; every
    /// enabled check appends its findings to one list.
    /// </summary>
    public static class RebarReviewScanner
    {
        /// <summary>
        /// Seleccion reviews the ids passed to Ejecutar; Vista reviews the active view, or the
        /// whole model when there is no active view; Modelo reviews the whole model.
        /// </summary>
        public enum Alcance { Vista, Seleccion, Modelo }

        /// <summary>
        /// Id is always the host element, even when Detalle names one of its bars.
        /// </summary>
        public sealed class Hallazgo
        {
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            /// <summary>
            /// False marks a warning, which only the no-rebar check and the over-450 mm spacing
            /// check produce.
            /// </summary>
            public bool EsError { get; set; }
            /// <summary>Filled by the window in the interface language.</summary>
            public string Severidad { get; set; } = "";
            public string Elemento { get; set; } = "";
            /// <summary>
            /// Name of the element's level, or empty when its LevelId resolves to no element.
            /// </summary>
            public string Ubicacion { get; set; } = "";
            public string Regla { get; set; } = "";
            public string Detalle { get; set; } = "";
            public string Norma { get; set; } = "";
        }

        /// <summary>
        /// Runs the review: it holds the document and options, and Revisados is set by each call to
        /// Ejecutar.
        /// </summary>
        public sealed class Resultado
        {
            /// <summary>
            /// Each flag turns one check on; by default all checks are on and the scope is the
            /// active view.
            /// </summary>
            public sealed class Opciones
            {
                public Alcance Alcance { get; set; } = Alcance.Vista;
                public bool Recubrimiento { get; set; } = true;
                public bool Estribos { get; set; } = true;
                public bool Cuantia { get; set; } = true;
                public bool Espaciamiento { get; set; } = true;
                public bool SinArmadura { get; set; } = true;
            }

            /// <summary>
            /// Revit lengths are in feet, so 0.15 ft × 304.8 = 45.72 mm.
            /// </summary>
            private const double FtToMm = 304.8;
            /// <summary>
            /// Only elements of these five categories are reviewed; rebar hosted by anything else
            /// is ignored.
            /// </summary>
            private static readonly BuiltInCategory[] Anfitriones =
            {
                BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors,
            };

            private readonly Document _doc;
            private readonly Opciones _opciones;

            /// <summary>Structural elements reviewed by the last run.</summary>
            public int Revisados { get; private set; }

            public Resultado(Document doc, Opciones opciones)
            {
                _doc = doc;
                _opciones = opciones;
            }

            /// <summary>
            /// Bars are matched to each element by host id. An element without bars gets at most
            /// the no-rebar warning and skips every other check.
            /// </summary>
            public List<Hallazgo> Ejecutar(ICollection<ElementId> seleccion)
            {
                // Collected from the whole document whatever the scope, so a bar outside the
                // active view still counts for a host inside it.
                List<Rebar> barras = new FilteredElementCollector(_doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();
                List<Element> elementos = Elementos(seleccion);
                Revisados = elementos.Count;
                var hallazgos = new List<Hallazgo>();
                foreach (Element e in elementos)
                {
                    List<Rebar> propias = barras.Where(b => b.GetHostId() == e.Id).ToList();
                    if (propias.Count == 0)
                    {
                        if (_opciones.SinArmadura)
                            hallazgos.Add(Nuevo(e, false, "Sin armadura", "0 barras", "ACI 318-19 9.6 / 10.6"));
                        continue;
                    }
                    bool columna = Es(e, BuiltInCategory.OST_StructuralColumns);
                    bool viga = Es(e, BuiltInCategory.OST_StructuralFraming);
                    if (_opciones.Recubrimiento) Recubrimiento(e, propias, columna || viga, hallazgos);
                    // The tie check is satisfied by any single bar of StirrupTie style on the
                    // column or beam.
                    if (_opciones.Estribos && (columna || viga) && !propias.Any(b => b.Style == RebarStyle.StirrupTie))
                        hallazgos.Add(Nuevo(e, true, "Estribos", "Sin estribos ni ganchos", "ACI 318-19 25.7"));
                    // The steel ratio check runs on columns only.
                    if (_opciones.Cuantia && columna) Cuantia(e, propias, hallazgos);
                    if (_opciones.Espaciamiento) Espaciamiento(e, propias, hallazgos);
                }
                return hallazgos;
            }

            private List<Element> Elementos(ICollection<ElementId> seleccion)
            {
                IEnumerable<Element> todos;
                if (_opciones.Alcance == Alcance.Seleccion)
                {
                    // A selected bar stands for its host.
                    todos = seleccion.Select(id => _doc.GetElement(id))
                        .Select(e => e is Rebar r ? _doc.GetElement(r.GetHostId()) : e)
                        .Where(e => e != null);
                }
                else if (_opciones.Alcance == Alcance.Vista && _doc.ActiveView != null)
                    todos = new FilteredElementCollector(_doc, _doc.ActiveView.Id).WhereElementIsNotElementType();
                else
                    todos = new FilteredElementCollector(_doc).WhereElementIsNotElementType();
                // Deduplicated by id, because selecting a host and its bar, or two bars of one
                // host, yields the same element more than once.
                return todos.Where(e => Anfitriones.Any(c => Es(e, c)))
                    .GroupBy(e => e.Id).Select(g => g.First()).ToList();
            }

            /// <summary>
            /// Cover measured from the bar surface to the nearest face of the element's box:
            /// at least 40 mm in columns and beams, 20 mm in slabs, walls and footings' tops
            /// (ACI 318-19 Table 20.6.1.3.1, not exposed to weather).
            /// </summary>
            private void Recubrimiento(Element e, List<Rebar> barras, bool columnaOViga, List<Hallazgo> hallazgos)
            {
                // The box is taken in model coordinates; an element without one is skipped by this
                // check.
                BoundingBoxXYZ? caja = e.get_BoundingBox(null);
                if (caja == null) return;
                double minimo = columnaOViga ? 40.0 : 20.0;
                foreach (Rebar b in barras)
                {
                    double radio = Diametro(b) / 2.0;
                    // Only the end points of each centreline curve are measured, so a curve's
                    // interior points are never tested.
                    IList<Curve> curvas = b.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
                    if (curvas.Count == 0) continue;
                    // An end point 0.15 ft from the nearest face gives 45.72 mm; a 16 mm bar then
                    // has 45.72 − 8 = 37.7 mm of cover, which is under 40 mm in a beam and gives
                    // an error.
                    double menor = curvas.SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) })
                        .Min(p => DistanciaACara(p, caja)) * FtToMm - radio;
                    if (menor < minimo)
                        hallazgos.Add(Nuevo(e, true, "Recubrimiento",
                            string.Format(CultureInfo.InvariantCulture, "Barra {0}: {1:F0} mm < {2:F0} mm", b.Id, menor, minimo),
                            "ACI 318-19 20.6.1.3"));
                }
            }

            /// <summary>Longitudinal steel of a column between 1 % and 8 % of the gross section.</summary>
            private void Cuantia(Element e, List<Rebar> barras, List<Hallazgo> hallazgos)
            {
                BoundingBoxXYZ? caja = e.get_BoundingBox(null);
                if (caja == null) return;
                // The gross area is the plan footprint of the element's box in X and Y. A 0.984 ft
                // square gives about 300 × 300 = 90000 mm².
                double ag = (caja.Max.X - caja.Min.X) * (caja.Max.Y - caja.Min.Y) * FtToMm * FtToMm;
                if (ag <= 0) return;
                // Only Standard-style bars count, and each set counts at least one position. Eight
                // 16 mm bars give 8 × 201.1 = 1608.5 mm², and 1608.5 / 90000 = 1.79 %, which
                // passes.
                double acero = barras.Where(b => b.Style == RebarStyle.Standard)
                    .Sum(b => Math.Max(1, b.NumberOfBarPositions) * Math.PI * Math.Pow(Diametro(b), 2) / 4.0);
                double rho = acero / ag;
                if (rho < 0.01 || rho > 0.08)
                    hallazgos.Add(Nuevo(e, true, "Cuantia",
                        string.Format(CultureInfo.InvariantCulture, "{0:P2} fuera de 1 % - 8 %", rho), "ACI 318-19 10.6.1.1"));
            }

            /// <summary>
            /// Clear distance between bars of a set at least the larger of 25 mm and the bar
            /// diameter; centre spacing of a set at most 450 mm.
            /// </summary>
            private void Espaciamiento(Element e, List<Rebar> barras, List<Hallazgo> hallazgos)
            {
                foreach (Rebar b in barras)
                {
                    // A single bar has no spacing to check.
                    if (b.NumberOfBarPositions < 2) continue;
                    double s = b.GetShapeDrivenAccessor().Spacing * FtToMm;
                    if (s <= 0) continue;
                    double d = Diametro(b);
                    // With a 40 mm spacing and a 16 mm bar, the clear distance is 24 mm, under the
                    // 25 mm minimum: that is an error, and the 450 mm warning is not checked.
                    double libre = s - d, minimo = Math.Max(25.0, d);
                    if (libre < minimo)
                        hallazgos.Add(Nuevo(e, true, "Espaciamiento",
                            string.Format(CultureInfo.InvariantCulture, "Barra {0}: libre {1:F0} mm < {2:F0} mm", b.Id, libre, minimo),
                            "ACI 318-19 25.2.1"));
                    else if (s > 450.0)
                        hallazgos.Add(Nuevo(e, false, "Espaciamiento",
                            string.Format(CultureInfo.InvariantCulture, "Barra {0}: {1:F0} mm > 450 mm", b.Id, s),
                            "ACI 318-19 7.7.2.3"));
                }
            }

            /// <summary>
            /// Nominal diameter in mm. It is 0 when the type is not a RebarBarType, so such a bar
            /// adds nothing to the steel ratio and its cover is measured to its centreline.
            /// </summary>
            private double Diametro(Rebar b) =>
                ((_doc.GetElement(b.GetTypeId()) as RebarBarType)?.BarNominalDiameter ?? 0) * FtToMm;

            /// <summary>
            /// Smallest of the six distances to the box faces; it goes negative when the point lies
            /// outside the box.
            /// </summary>
            private static double DistanciaACara(XYZ p, BoundingBoxXYZ caja) =>
                new[] { p.X - caja.Min.X, caja.Max.X - p.X, p.Y - caja.Min.Y, caja.Max.Y - p.Y, p.Z - caja.Min.Z, caja.Max.Z - p.Z }.Min();

            /// <summary>
            /// An element with no category never matches.
            /// </summary>
            private static bool Es(Element e, BuiltInCategory c) => e.Category?.Id == new ElementId(c);

            /// <summary>
            /// Elemento joins category, name and id so that each finding names its element on its
            /// own.
            /// </summary>
            private Hallazgo Nuevo(Element e, bool error, string regla, string detalle, string norma) => new Hallazgo
            {
                Id = e.Id,
                EsError = error,
                Elemento = $"{e.Category?.Name} {e.Name} [{e.Id}]",
                Ubicacion = _doc.GetElement(e.LevelId)?.Name ?? "",
                Regla = regla,
                Detalle = detalle,
                Norma = norma,
            };
        }
    }
}
