/*
 * Cuts each chosen beam where it crosses structural columns, at the column axis or at both column
 * faces (TrimMode). Cuts closer than a small tolerance to a beam end are skipped. Beams that host
 * reinforcement are left whole, since splitting them would leave the bars on one piece only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.UI.Views;

namespace RalnoVan.Helpers
{
    public static class BeamTrimService
    {
        private const double Tolerancia = 0.01; // pies

        public static BeamTrimResult TrimEstribos(Document doc, IList<ElementId> vigas, TrimMode modo)
        {
            var resultado = new BeamTrimResult();
            foreach (ElementId id in vigas)
            {
                try
                {
                    if (doc.GetElement(id) is not FamilyInstance viga
                        || viga.Location is not LocationCurve lc || lc.Curve is not Line eje)
                    {
                        resultado.Errores++;
                        continue;
                    }

                    if (new FilteredElementCollector(doc).OfClass(typeof(Rebar))
                        .Cast<Rebar>().Any(r => r.GetHostId() == id))
                    {
                        resultado.ConArmadura++;
                        continue;
                    }

                    List<double> cortes = Cortes(doc, viga, eje, modo);
                    if (cortes.Count == 0)
                    {
                        resultado.SinCambios++;
                        continue;
                    }

                    // From the far end back: the original keeps the start piece, so each cut is
                    // taken as a ratio of what is left of it.
                    double largo = eje.Length;
                    resultado.Piezas.Add(id);
                    foreach (double d in cortes.OrderByDescending(c => c))
                    {
                        resultado.Piezas.Add(viga.Split(d / largo));
                        largo = d;
                    }
                    resultado.Procesadas++;
                }
                catch (Exception ex)
                {
                    Log.Error($"BeamTrimService: viga {id}", ex);
                    resultado.Errores++;
                }
            }
            return resultado;
        }

        /// <summary>
        /// Distances from the beam start where it is cut, one per column axis or two per column
        /// (its faces along the beam), without the ones at the beam ends.
        /// </summary>
        internal static List<double> Cortes(Document doc, FamilyInstance viga, Line eje, TrimMode modo)
        {
            var cortes = new List<double>();
            BoundingBoxXYZ caja = viga.get_BoundingBox(null);
            if (caja == null) return cortes;

            XYZ inicio = eje.GetEndPoint(0);
            XYZ dir = eje.Direction;
            double largo = eje.Length;
            var columnas = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(new Outline(caja.Min, caja.Max)));

            foreach (Element col in columnas)
            {
                if (modo == TrimMode.EjeColumna)
                {
                    if (col.Location is LocationPoint lp)
                        cortes.Add((lp.Point - inicio).DotProduct(dir));
                    continue;
                }
                BoundingBoxXYZ bc = col.get_BoundingBox(null);
                if (bc == null) continue;
                double a = (bc.Min - inicio).DotProduct(dir), b = (bc.Max - inicio).DotProduct(dir);
                double c = (new XYZ(bc.Min.X, bc.Max.Y, bc.Min.Z) - inicio).DotProduct(dir);
                double e = (new XYZ(bc.Max.X, bc.Min.Y, bc.Min.Z) - inicio).DotProduct(dir);
                cortes.Add(Math.Min(Math.Min(a, b), Math.Min(c, e)));
                cortes.Add(Math.Max(Math.Max(a, b), Math.Max(c, e)));
            }

            var utiles = new List<double>();
            foreach (double d in cortes.Where(d => d > Tolerancia && d < largo - Tolerancia).OrderBy(d => d))
                if (utiles.Count == 0 || d - utiles[utiles.Count - 1] > Tolerancia) utiles.Add(d);
            return utiles;
        }
    }
}
