/*
 * Reinforces openings in walls and slabs. Each opening is read as a rectangle in its host's plane
 * (wall: along the wall and up; slab: its two plan axes). Edge bars run parallel to each side,
 * BarrasPorLado of them, the first at the cover plus half a bar from the edge and the next ones
 * SeparacionMm further out, prolonged ProlongacionMm past both corners. Diagonal bars of length
 * DiagonalMm cross each corner at 45 degrees, at the same first distance from it. All bars are
 * clipped to the host less the cover, and lie in the host's mid-plane, or in both faces at the
 * cover when AmbasCaras is set. An opening with no wall or slab host is counted and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Acciones.RefuerzoVanos;

namespace RalnoVan.Helpers
{
    /// <summary>Barras de borde y diagonales alrededor de huecos en muros y losas.</summary>
    public sealed class VanosService
    {
        private const double FtMm = 304.8;

        private readonly Document _doc;

        public VanosService(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        public ResultadoVanos Generar(IList<ElementId> ids, OpcionesVano opciones)
        {
            var resultado = new ResultadoVanos();
            var borde = opciones.Bordes ? RebarUtils.FindBarType(_doc, opciones.TipoBorde) : null;
            var diagonal = opciones.Diagonales ? RebarUtils.FindBarType(_doc, opciones.TipoDiagonal) : null;

            foreach (var id in ids)
            {
                if (!(_doc.GetElement(id) is Element vano)) continue;
                Element? anfitrion = Anfitrion(vano);
                var plano = anfitrion == null ? null : Plano.De(anfitrion);
                if (plano == null) { resultado.SinAnfitrion++; continue; }

                var puntos = Puntos(vano);
                if (puntos.Count == 0) continue;
                double a0 = puntos.Min(p => p.DotProduct(plano.A)), a1 = puntos.Max(p => p.DotProduct(plano.A));
                double b0 = puntos.Min(p => p.DotProduct(plano.B)), b1 = puntos.Max(p => p.DotProduct(plano.B));

                int barras = 0;
                if (borde != null)
                    barras += Colocar(anfitrion!, plano, borde, opciones, Bordes(a0, a1, b0, b1, borde, opciones));
                if (diagonal != null)
                    barras += Colocar(anfitrion!, plano, diagonal, opciones, Diagonales(a0, a1, b0, b1, diagonal, opciones));

                if (barras > 0) resultado.Vanos++;
                resultado.Barras += barras;
            }

            ArmaduraSegura.Recolocar(_doc);
            return resultado;
        }

        /// <summary>Distancia del primer eje de barra al borde: recubrimiento más media barra.</summary>
        private static double Primera(RebarBarType tipo, OpcionesVano o) =>
            o.RecubrimientoMm / FtMm + tipo.BarDiameterFt() / 2;

        /// <summary>Tramos (a, b) de las barras de borde, en el plano del anfitrión.</summary>
        private static List<(double A0, double B0, double A1, double B1)> Bordes(
            double a0, double a1, double b0, double b1, RebarBarType tipo, OpcionesVano o)
        {
            var tramos = new List<(double, double, double, double)>();
            double l = o.ProlongacionMm / FtMm;
            for (int k = 0; k < Math.Max(1, o.BarrasPorLado); k++)
            {
                double d = Primera(tipo, o) + k * o.SeparacionMm / FtMm;
                tramos.Add((a0 - l, b0 - d, a1 + l, b0 - d));
                tramos.Add((a0 - l, b1 + d, a1 + l, b1 + d));
                tramos.Add((a0 - d, b0 - l, a0 - d, b1 + l));
                tramos.Add((a1 + d, b0 - l, a1 + d, b1 + l));
            }
            return tramos;
        }

        /// <summary>Una barra a 45° por esquina, perpendicular a la bisectriz y centrada en ella.</summary>
        private static List<(double A0, double B0, double A1, double B1)> Diagonales(
            double a0, double a1, double b0, double b1, RebarBarType tipo, OpcionesVano o)
        {
            var tramos = new List<(double, double, double, double)>();
            double d = Primera(tipo, o) / Math.Sqrt(2);
            double m = o.DiagonalMm / FtMm / 2 / Math.Sqrt(2);
            foreach (var (ca, cb, sa, sb) in new[] { (a0, b0, -1.0, -1.0), (a1, b0, 1.0, -1.0), (a1, b1, 1.0, 1.0), (a0, b1, -1.0, 1.0) })
            {
                double pa = ca + sa * d, pb = cb + sb * d;
                tramos.Add((pa - sb * m, pb + sa * m, pa + sb * m, pb - sa * m));
            }
            return tramos;
        }

        private int Colocar(Element anfitrion, Plano plano, RebarBarType tipo, OpcionesVano o,
            List<(double A0, double B0, double A1, double B1)> tramos)
        {
            int hechas = 0;
            double r = o.RecubrimientoMm / FtMm;
            double minimo = 2 * tipo.BarDiameterFt();
            foreach (double n in plano.Capas(o.AmbasCaras, r + tipo.BarDiameterFt() / 2))
            {
                foreach (var t in tramos)
                {
                    var recorte = Recortar(t, plano.AMin + r, plano.AMax - r, plano.BMin + r, plano.BMax - r);
                    if (recorte == null) continue;
                    var (pa, pb, qa, qb) = recorte.Value;
                    if (Math.Sqrt((qa - pa) * (qa - pa) + (qb - pb) * (qb - pb)) < minimo) continue;

                    var barra = ArmaduraSegura.Crear(_doc, RebarStyle.Standard, tipo, null, null, anfitrion, plano.N,
                        new List<Curve> { Line.CreateBound(plano.Punto(pa, pb, n), plano.Punto(qa, qb, n)) },
                        RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
                    if (barra != null) hechas++;
                }
            }
            return hechas;
        }

        /// <summary>El tramo dentro del rectángulo [aMin, aMax] x [bMin, bMax], o null (Liang-Barsky).</summary>
        private static (double, double, double, double)? Recortar((double A0, double B0, double A1, double B1) t,
            double aMin, double aMax, double bMin, double bMax)
        {
            double da = t.A1 - t.A0, db = t.B1 - t.B0, u0 = 0, u1 = 1;
            foreach (var (p, q) in new[] { (-da, t.A0 - aMin), (da, aMax - t.A0), (-db, t.B0 - bMin), (db, bMax - t.B0) })
            {
                if (Math.Abs(p) < 1e-12) { if (q < 0) return null; continue; }
                double u = q / p;
                if (p < 0) u0 = Math.Max(u0, u); else u1 = Math.Min(u1, u);
                if (u0 > u1) return null;
            }
            return (t.A0 + u0 * da, t.B0 + u0 * db, t.A0 + u1 * da, t.B0 + u1 * db);
        }

        /// <summary>El muro o la losa del hueco: el anfitrión que declara, o el que lo contiene.</summary>
        private Element? Anfitrion(Element vano)
        {
            Element? propio = vano switch
            {
                Opening o => o.Host,
                FamilyInstance f => f.Host,
                _ => null
            };
            if (propio is Wall || propio is Floor) return propio;

            BoundingBoxXYZ? caja = vano.get_BoundingBox(null);
            if (caja == null) return null;
            XYZ centro = (caja.Min + caja.Max) / 2;
            var punto = new Outline(centro - new XYZ(1e-3, 1e-3, 1e-3), centro + new XYZ(1e-3, 1e-3, 1e-3));
            return new FilteredElementCollector(_doc)
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(punto))
                .FirstOrDefault(e => e.Id != vano.Id && (e is Wall || e is Floor));
        }

        /// <summary>El contorno del hueco: su rectángulo o sus curvas, si no las esquinas de su caja.</summary>
        private static List<XYZ> Puntos(Element vano)
        {
            var puntos = new List<XYZ>();
            if (vano is Opening o)
            {
                if (o.BoundaryRect != null) puntos.AddRange(o.BoundaryRect);
                if (puntos.Count == 0 && o.BoundaryCurves != null)
                    foreach (Curve c in o.BoundaryCurves) { puntos.Add(c.GetEndPoint(0)); puntos.Add(c.GetEndPoint(1)); }
            }
            if (puntos.Count > 0) return puntos;

            BoundingBoxXYZ? caja = vano.get_BoundingBox(null);
            if (caja == null) return puntos;
            foreach (double x in new[] { caja.Min.X, caja.Max.X })
                foreach (double y in new[] { caja.Min.Y, caja.Max.Y })
                    foreach (double z in new[] { caja.Min.Z, caja.Max.Z })
                        puntos.Add(new XYZ(x, y, z));
            return puntos;
        }

        /// <summary>
        /// El plano del anfitrión: ejes A y B en el plano, N normal, los límites en A y B, y el
        /// plano medio y el espesor a lo largo de N.
        /// </summary>
        private sealed class Plano
        {
            public XYZ A { get; private set; } = XYZ.BasisX;
            public XYZ B { get; private set; } = XYZ.BasisZ;
            public XYZ N { get; private set; } = XYZ.BasisY;
            public double AMin { get; private set; }
            public double AMax { get; private set; }
            public double BMin { get; private set; }
            public double BMax { get; private set; }
            public double Medio { get; private set; }
            public double Espesor { get; private set; }

            public static Plano? De(Element anfitrion)
            {
                var marco = MarcoPieza.De(anfitrion);
                if (marco == null) return null;
                double ca = marco.Centro.DotProduct(marco.EjeX);
                if (anfitrion is Wall)
                    return new Plano
                    {
                        A = marco.EjeX, B = XYZ.BasisZ, N = marco.EjeY,
                        AMin = ca - marco.LargoX / 2, AMax = ca + marco.LargoX / 2,
                        BMin = marco.ZMin, BMax = marco.ZMax,
                        Medio = marco.Centro.DotProduct(marco.EjeY), Espesor = marco.LargoY,
                    };
                if (anfitrion is Floor)
                {
                    double cb = marco.Centro.DotProduct(marco.EjeY);
                    return new Plano
                    {
                        A = marco.EjeX, B = marco.EjeY, N = XYZ.BasisZ,
                        AMin = ca - marco.LargoX / 2, AMax = ca + marco.LargoX / 2,
                        BMin = cb - marco.LargoY / 2, BMax = cb + marco.LargoY / 2,
                        Medio = (marco.ZMin + marco.ZMax) / 2, Espesor = marco.Alto,
                    };
                }
                return null;
            }

            /// <summary>Una capa en el plano medio, o una por cara a <paramref name="aCara"/> de ella.</summary>
            public IEnumerable<double> Capas(bool ambasCaras, double aCara)
            {
                double h = Espesor / 2 - aCara;
                if (!ambasCaras || h <= 0) return new[] { Medio };
                return new[] { Medio - h, Medio + h };
            }

            public XYZ Punto(double a, double b, double n) => A * a + B * b + N * n;
        }
    }
}
