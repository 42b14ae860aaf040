/*
 * Frame of a straight wall along its axis: X runs along the location line from its start, Y across
 * the wall and Z up. Bbox gives the wall's bounding box in that frame, in feet.
 */
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Services.MuroEspecial;

public static class DescomponerEjeX
{
    /// <summary>Null when the wall has no straight location line.</summary>
    public static Transform? Marco(Wall muro)
    {
        if (muro.Location is not LocationCurve { Curve: Line eje }) return null;
        XYZ x = (eje.GetEndPoint(1) - eje.GetEndPoint(0)).Normalize();
        if (x.IsZeroLength()) return null;
        return new Transform { Origin = eje.GetEndPoint(0), BasisX = x, BasisY = XYZ.BasisZ.CrossProduct(x), BasisZ = XYZ.BasisZ };
    }

    /// <summary>Lowest and highest corner of the wall's box in the frame; null without a box.</summary>
    public static (XYZ, XYZ)? Bbox(Wall muro, Transform marco)
    {
        BoundingBoxXYZ? caja = muro.get_BoundingBox(null);
        if (caja is null) return null;
        Transform inverso = marco.Inverse;
        var esquinas = (from x in new[] { caja.Min.X, caja.Max.X }
                        from y in new[] { caja.Min.Y, caja.Max.Y }
                        from z in new[] { caja.Min.Z, caja.Max.Z }
                        select inverso.OfPoint(new XYZ(x, y, z))).ToList();
        return (new XYZ(esquinas.Min(p => p.X), esquinas.Min(p => p.Y), esquinas.Min(p => p.Z)),
                new XYZ(esquinas.Max(p => p.X), esquinas.Max(p => p.Y), esquinas.Max(p => p.Z)));
    }
}
