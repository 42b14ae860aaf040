/*
 * The second pass of ColumnModelingWindow: after regeneration each placed column is measured in its
 * family's own frame (its geometry at the lowest level, turned back by the placement angle), which
 * gives the profile's corners about its own centre and how far that centre lies from the insertion
 * point. A column whose geometry cannot be read is not measured (null) and stays as placed.
 * Registrar notes, once per type, a measured size that differs from the drawn one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    public sealed class Ajustee
    {
        /// <summary>About 5 mm: sizes closer than this agree.</summary>
        private const double TolMedidaFt = 5 / 304.8;

        private readonly List<string> _avisos = new List<string>();

        public IReadOnlyList<string> Avisos => _avisos;

        /// <summary>A measured profile in the family's frame.</summary>
        public sealed class Plano
        {
            public List<XYZ> Esquinas { get; set; } = new List<XYZ>();
            /// <summary>Profile centre minus insertion point, in the family's frame.</summary>
            public XYZ DesfaseLocal { get; set; } = XYZ.Zero;
            public double AnchoFt { get; set; }
            public double AltoFt { get; set; }

            /// <summary>True when the profile matches the drawn size better with width and height swapped.</summary>
            public bool Invertido(double anchoFt, double altoFt) =>
                Math.Abs(AnchoFt - altoFt) + Math.Abs(AltoFt - anchoFt) < Math.Abs(AnchoFt - anchoFt) + Math.Abs(AltoFt - altoFt);
        }

        public Plano? Medir(FamilyInstance inst, XYZ punto, double angulo)
        {
            var pts = new List<XYZ>();
            var geo = inst?.get_Geometry(new Options());
            if (geo == null) return null;
            foreach (var obj in geo)
            {
                var hijos = obj is GeometryInstance gi ? gi.GetInstanceGeometry().Cast<GeometryObject>() : new[] { obj };
                foreach (var h in hijos)
                    if (h is Solid s)
                        foreach (Edge e in s.Edges) pts.AddRange(e.Tessellate());
            }
            if (pts.Count < 3) return null;
            double zMin = pts.Min(p => p.Z);
            var local = pts.Where(p => p.Z - zMin < 1e-4).Select(p => Rotar(p - punto, -angulo)).ToList();
            double x0 = local.Min(p => p.X), x1 = local.Max(p => p.X), y0 = local.Min(p => p.Y), y1 = local.Max(p => p.Y);
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            return new Plano
            {
                AnchoFt = x1 - x0,
                AltoFt = y1 - y0,
                DesfaseLocal = new XYZ(cx, cy, 0),
                Esquinas = local.Select(p => new XYZ(Math.Round(p.X - cx, 6), Math.Round(p.Y - cy, 6), 0)).Distinct(new PorValor()).ToList(),
            };
        }

        /// <summary>
        /// Quarter turns (0 to 3) that bring the measured corners closest to the drawn ones.
        /// </summary>
        public static int GiroEntre(List<XYZ> medidas, List<XYZ> dibujadas)
        {
            if (medidas.Count == 0 || dibujadas.Count == 0) return 0;
            int mejor = 0; double menor = double.MaxValue;
            for (int k = 0; k < 4; k++)
            {
                double suma = medidas.Select(m => Rotar(m, k * Math.PI / 2))
                    .Sum(m => dibujadas.Min(d => d.DistanceTo(m)));
                if (suma < menor - 1e-9) { menor = suma; mejor = k; }
            }
            return mejor;
        }

        /// <summary>A plan vector turned by <paramref name="angulo"/> about Z.</summary>
        public static XYZ Rotar(XYZ v, double angulo)
        {
            double c = Math.Cos(angulo), s = Math.Sin(angulo);
            return new XYZ(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z);
        }

        public void Registrar(string tipo, double anchoFt, double altoFt, bool girado, Plano plan)
        {
            double a = girado ? plan.AltoFt : plan.AnchoFt, b = girado ? plan.AnchoFt : plan.AltoFt;
            if (Math.Abs(a - anchoFt) <= TolMedidaFt && Math.Abs(b - altoFt) <= TolMedidaFt) return;
            string aviso = $"{tipo}: {Math.Round(a * 304.8)}x{Math.Round(b * 304.8)} ≠ {Math.Round(anchoFt * 304.8)}x{Math.Round(altoFt * 304.8)}";
            if (!_avisos.Contains(aviso)) _avisos.Add(aviso);
        }

        private sealed class PorValor : IEqualityComparer<XYZ>
        {
            public bool Equals(XYZ a, XYZ b) => a.IsAlmostEqualTo(b);
            public int GetHashCode(XYZ p) => 0;
        }
    }
}
