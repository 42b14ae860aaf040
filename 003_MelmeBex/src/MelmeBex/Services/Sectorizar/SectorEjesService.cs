/*
 * Assigns each target element a sector name from the straight grids in the selection, treating
 * grids as up to two families of parallel lines. Each grid becomes an offset along its family's
 * normal, and each element's location point is projected onto the same normal. That projection is
 * compared with the sorted offsets to get a band index. The band indices in the two directions are
 * then combined into the name. It returns null and fills the error when there are no usable grids
 * or when they run in more than two directions.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Helpers.Sectorizar;
using MelmeBex.Localization;
using Autodesk.Revit.DB;

namespace MelmeBex.Services.Sectorizar;

public static class SectorEjesService
{
    /// <summary>
    /// Used both to merge grids whose directions differ by less than this angle and to fold angles
    /// just under π back to near 0.
    /// </summary>
    private const double ToleranciaAngulo = Math.PI / 180.0;   // 1 °

    /// <summary>
    /// A set of parallel grids sharing one direction, with the normal along which their offsets are
    /// measured.
    /// </summary>
    private sealed class Familia
    {
        /// <summary>
        /// The angle of the first grid that created the family, in [0, π); later grids join if
        /// their angle is within the tolerance of it.
        /// </summary>
        public double Angulo;
        /// <summary>
        /// True when the normal points mainly along X, meaning the grids run mainly along Y and cut
        /// the plan into columns.
        /// </summary>
        public bool EsColumna => Math.Abs(Normal.X) >= Math.Abs(Normal.Y);
        public XYZ Normal = XYZ.BasisX;
        /// <summary>
        /// Each grid name with its signed offset along Normal; any point on a straight grid
        /// projects to the same value.
        /// </summary>
        public List<(string Nombre, double Eje)> Ejes = new();
    }

    public static PlanEjes? Planificar(
        Document doc, ICollection<ElementId> seleccion, IEnumerable<ElementId> objetivo,
        string prefijo, out string error)
    {
        error = string.Empty;

        // Solo ejes "lineales" (Grid con curva Line); los arcos se ignoran.
        var familias = new List<Familia>();
        foreach (var grid in seleccion.Select(id => doc.GetElement(id)).OfType<Grid>())
        {
            if (grid.Curve is not Line li) continue;
            var dir = new XYZ(li.Direction.X, li.Direction.Y, 0);
            if (dir.GetLength() < 1e-9) continue;
            dir = dir.Normalize();

            // Ángulo en [0, π): las dos direcciones opuestas cuentan igual.
            double ang = Math.Atan2(dir.Y, dir.X);
            // Opposite directions map to one angle: direction (−1,0) gives atan2 = π, which the
            // next line folds to 0; direction (0,−1) gives −π/2, which becomes π/2.
            if (ang < 0) ang += Math.PI;
            if (ang >= Math.PI - ToleranciaAngulo) ang -= Math.PI;

            var fam = familias.FirstOrDefault(f => Math.Abs(f.Angulo - ang) < ToleranciaAngulo);
            if (fam is null)
            {
                // Normal = dirección rotada 90°; se fija hacia +X/+Y.
                var n = new XYZ(-dir.Y, dir.X, 0);
                // Flip so the dominant component is positive: a grid along +Y gives n = (−1,0),
                // flipped to (1,0). This keeps offsets increasing toward +X or +Y whichever way
                // the grid was drawn.
                if (Math.Abs(n.X) >= Math.Abs(n.Y) ? n.X < 0 : n.Y < 0) n = n.Negate();
                fam = new Familia { Angulo = ang, Normal = n };
                familias.Add(fam);
            }
            var p = li.GetEndPoint(0);
            fam.Ejes.Add((grid.Name, p.X * fam.Normal.X + p.Y * fam.Normal.Y));
        }

        if (familias.Count == 0) { error = Lang.Get("Sectorizar_SeleccioneEjes"); return null; }
        // Three or more distinct directions cannot be expressed as columns × rows, so planning
        // stops with an error.
        if (familias.Count > 2)  { error = Lang.Get("Sectorizar_EjesMasDeDosDirecciones"); return null; }

        // Columnas = la familia cuya normal está más alineada con el eje X.
        var columnas = familias.OrderByDescending(f => Math.Abs(f.Normal.X)).First();
        var filasFam = familias.Count == 2 ? familias.First(f => f != columnas) : null;
        // Un solo sistema de ejes: es la dirección de las columnas si lo es,
        // y la de las filas si no.
        if (filasFam is null && !columnas.EsColumna) { filasFam = columnas; columnas = null!; }

        var valsCol = columnas is null ? new List<double>()
            : columnas.Ejes.Select(x => x.Eje).OrderBy(x => x).ToList();
        var valsFil = filasFam is null ? new List<double>()
            : filasFam.Ejes.Select(x => x.Eje).OrderBy(x => x).ToList();
        // N grids split the axis into N+1 bands; three column grids give four columns, and a
        // missing direction gives one band.
        int nCol = valsCol.Count + 1, nFil = valsFil.Count + 1;

        var plan = new PlanEjes
        {
            Columnas = columnas is null ? ""
                : string.Join(", ", columnas.Ejes.OrderBy(x => x.Eje).Select(x => x.Nombre)),
            Filas = filasFam is null ? ""
                : string.Join(", ", filasFam.Ejes.OrderBy(x => x.Eje).Select(x => x.Nombre)),
        };

        foreach (var id in objetivo)
        {
            // Un elemento inexistente o sin ubicación se cuenta aparte
            // y no aborta la asignación.
            var el = doc.GetElement(id);
            var p = el is null ? null : Punto(el);
            if (p is null) { plan.SinUbicacion++; continue; }
            // Each direction with no family contributes band 0. Otherwise the element's projection
            // onto that family's normal is placed among the sorted offsets.
            int banda = columnas is null ? 0
                : SectorizarMath.Banda(p.X * columnas.Normal.X + p.Y * columnas.Normal.Y, valsCol);
            int zona = filasFam is null ? 0
                : SectorizarMath.Banda(p.X * filasFam.Normal.X + p.Y * filasFam.Normal.Y, valsFil);
            // Keyed by element id, so a repeated id in the target list keeps only its last
            // assignment.
            plan.Asignacion[id] = SectorizarMath.NombreSector(prefijo, banda, nCol, zona, nFil);
        }

        // The list of sector names actually used, once each, ordered with the natural comparison.
        plan.Sectores = plan.Asignacion.Values.Distinct()
            .OrderBy(s => s, Comparer<string>.Create(SectorizarMath.CompararNatural)).ToList();
        return plan;
    }

    /// <summary>
    /// Returns the location point, or the curve's midpoint by normalized parameter 0.5. Failing
    /// both, it returns the centre of the model bounding box, or null when there is none.
    /// </summary>
    private static XYZ? Punto(Element e)
    {
        return e.Location switch
        {
            LocationPoint lp => lp.Point,
            LocationCurve lc when lc.Curve is not null => lc.Curve.Evaluate(0.5, true),
            _ => e.get_BoundingBox(null) is { } bb ? (bb.Min + bb.Max) / 2 : null,
        };
    }
}
