/*
 * Turns a picked ceiling or floor into a flat outline in meters, in a local frame aligned with its
 * longest edge. PickCeilingOrRoof supplies the element, and TryBuildCeiling takes the largest
 * downward-facing planar face as the underside. It tessellates that face's edge loops and picks
 * the loop of greatest area as the outline. Every loop is projected into the rotated frame and
 * shifted so the outline's minimum corner sits at zero. The result is a CeilingRegion, which keeps
 * the frame's origin, axis and height so CeilingRegion.ToWorldPoint can map local points back to
 * model coordinates in feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using App.BrickEdges;
using App.Resources;
using MelmeBex.Localization;
using MelmeBex.Models.CieloPlafon;


namespace Finishes
{
    public sealed class CeilingRegion
    {
        /// <summary>
        /// Converts between the meters of the local outline and the feet used for model
        /// coordinates.
        /// </summary>
        public const double PiesPorMetro = 3.280839895013123;

        readonly ElementId id;
        readonly string nombre;
        readonly bool esLosa;
        readonly Recinto recinto;
        readonly XYZ origen; readonly XYZ axisX;
        readonly XYZ axisY; readonly double height;

        public CeilingRegion(ElementId id, string nombre, bool esLosa, Recinto recinto, XYZ origen, XYZ axisX, double height)
        { this.id = id; this.nombre = nombre; this.esLosa = esLosa; this.recinto = recinto; this.origen = origen; this.axisX = axisX;
          // AxisY is AxisX turned 90 degrees counterclockwise in plan, so the two axes always form
          // a right-handed frame in the XY plane.
          this.axisY = new XYZ(-axisX.Y, axisX.X, 0); this.height = height; }

        public ElementId Id => id;
        public string Nombre => nombre;
        public bool EsLosa => esLosa;
        public Recinto Recinto => recinto;
        public XYZ Origen => origen;
        public XYZ AxisX => axisX;
        public XYZ AxisY => axisY;
        public double Height => height;

        /// <summary>
        /// Rotates a local point in meters by the frame axes, scales it to feet and adds the
        /// origin; descuelgue is in meters and lowers Z below Height. Example: origin (10,5), AxisX
        /// (1,0,0), point (1,2) gives X = 10 + 1*3.2808 = 13.28 and Y = 5 + 2*3.2808 = 11.56.
        /// </summary>
        public XYZ ToWorldPoint(PuntoXY punto, double descuelgue) =>
            new XYZ(Origen.X + (AxisX.X * punto.X + AxisY.X * punto.Y) * PiesPorMetro,
                    Origen.Y + (AxisX.Y * punto.X + AxisY.Y * punto.Y) * PiesPorMetro,
                    Height - descuelgue * PiesPorMetro);
    }

    public static class CeilingExtractor
    {
        /// <summary>
        /// Accepts ceilings and floors only; a null element or null category compares unequal, so
        /// it returns false.
        /// </summary>
        public static bool IsCeilingOrRoof(Element elemento) =>
            elemento?.Category?.GetBuiltInCategory() == BuiltInCategory.OST_Ceilings
            || elemento?.Category?.GetBuiltInCategory() == BuiltInCategory.OST_Floors;

    public static Element PickCeilingOrRoof(UIDocument uidoc, string mensaje)
    {
        Document doc = uidoc.Document;
        ICollection<ElementId> ids = uidoc.Selection.GetElementIds();
        // A single preselected element that qualifies is reused without prompting; any other
        // selection falls through to an interactive pick restricted by CeilingSelectionFilter.
        if (ids.Count == 1)
        {
            Element actual = doc.GetElement(ids.First());
            if (actual != null && IsCeilingOrRoof(actual)) return actual;
        }
        Reference referencia = uidoc.Selection.PickObject(ObjectType.Element, new CeilingSelectionFilter(), mensaje);
        return doc.GetElement(referencia.ElementId);
    }

        public static bool TryBuildCeiling(Element elemento, out CeilingRegion techo, out string error)
        {
        // The error starts at a default code and is overwritten by each specific failure;
        // GetErrorMessage turns these codes into text.
        techo = null; error = StringTable.DecodedString195();
        if (!IsCeilingOrRoof(elemento)) { error = StringTable.GetCachedString6272(); return false; }
        PlanarFace caraInferior = null; double areaMax = 0;
        try
        {
            Options opciones = new Options
            { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };
            foreach (Solid solido in GetSolids(elemento.get_Geometry(opciones)))
                foreach (Face cara in solido.Faces)
                {
                    if (!(cara is PlanarFace plana)) continue;
                    // Keeps only faces whose normal points almost straight down (Z of -0.999 or
                    // lower), and of those the one with the largest area.
                    if (plana.FaceNormal.Z > -0.999) continue;
                    if (plana.Area > areaMax) { areaMax = plana.Area; caraInferior = plana; }
                }
        }
        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString6273(), ex.Message, ex); }
        if (caraInferior == null) { error = StringTable.GetCachedString6274(); return false; }

        List<List<XYZ>> lazos3d = new List<List<XYZ>>();
        foreach (CurveLoop lazoCurvas in caraInferior.GetEdgesAsCurveLoops())
        {
            List<XYZ> pts = new List<XYZ>();
            foreach (Curve curva in lazoCurvas)
            {
                IList<XYZ> tess = curva.Tessellate();
                // The last tessellated point of each curve is skipped because it repeats the first
                // point of the next curve in the loop.
                for (int i = 0; i < tess.Count - 1; i++) pts.Add(tess[i]);
            }
            if (pts.Count >= 3) lazos3d.Add(pts);
        }
        if (lazos3d.Count == 0) { error = StringTable.GetCachedString6274(); return false; }

        // The outer boundary is taken to be the loop with the largest absolute plan area, so the
        // orientation of the loops does not matter.
        List<XYZ> lazoExt = lazos3d.OrderByDescending(l => Math.Abs(SignedArea(l))).First();
        double lazoZ = lazoExt.Average(p => p.Z);

        // Picks the direction of the longest edge in plan as the local X axis; BasisX remains only
        // if every edge has zero plan length.
        XYZ axis = XYZ.BasisX; double maxLen = 0;
        for (int i = 0; i < lazoExt.Count; i++)
        {
            XYZ p1 = lazoExt[i], p2 = lazoExt[(i + 1) % lazoExt.Count];
            XYZ d2 = new XYZ(p2.X - p1.X, p2.Y - p1.Y, 0);
            if (d2.GetLength() > maxLen) { maxLen = d2.GetLength(); axis = d2.Normalize(); }
        }
        // Flips the axis so X is positive, or Y is positive when X is about zero, which makes the
        // frame the same whichever way the edge was traversed.
        if (axis.X < -1e-9 || (Math.Abs(axis.X) < 1e-9 && axis.Y < 0)) axis = axis.Negate();
        XYZ axisY = new XYZ(-axis.Y, axis.X, 0);

        // Takes coordinates along the rotated axes by dot product. With axis (0.6,0.8) and axisY
        // (-0.8,0.6), the point (10,0) becomes (6,-8).
        PuntoXY ProjectPoint(XYZ punto) => new PuntoXY(punto.X * axis.X + punto.Y * axis.Y, punto.X * axisY.X + punto.Y * axisY.Y);
        List<PuntoXY> pts2d = lazoExt.Select(ProjectPoint).ToList();
        double minX = pts2d.Min(p => p.X), minY = pts2d.Min(p => p.Y);

        // Holes use the outline's minX and minY, so they stay aligned with it; simplification uses
        // a 0.002 m tolerance.
        List<PuntoXY> CleanLoop(List<PuntoXY> puntos) =>
            PolygonGeometry.SimplifyPolygon(puntos.Select(ToMeters).ToList(), 0.002);
        PuntoXY ToMeters(PuntoXY punto) =>
            new PuntoXY((punto.X - minX) / CeilingRegion.PiesPorMetro, (punto.Y - minY) / CeilingRegion.PiesPorMetro);

        // Rebuilds the world XY of local point (0,0) from minX and minY, so ToWorldPoint of (0,0)
        // returns this origin.
        XYZ origen = new XYZ(axis.X * minX + axisY.X * minY, axis.Y * minX + axisY.Y * minY, lazoZ);
        List<PuntoXY> contorno = CleanLoop(pts2d);
        // Excludes the outer loop by reference, forces holes counterclockwise, and drops any hole
        // that falls below three points after cleaning.
        List<IReadOnlyList<PuntoXY>> huecos = lazos3d
            .Where(l => l != lazoExt)
            .Select(l => PolygonGeometry.EnsureCounterClockwise(CleanLoop(l.Select(ProjectPoint).ToList())))
            .Where(h => h.Count >= 3)
            .ToList<IReadOnlyList<PuntoXY>>();
        if (contorno.Count < 3) { error = StringTable.GetCachedString6274(); return false; }

        Recinto recinto = new Recinto(contorno, huecos);
        // Regions whose Recinto reports Ancho or Largo under 0.8 are rejected.
        if (recinto.Ancho < 0.8 || recinto.Largo < 0.8)
        { error = StringTable.GetString4917(); return false; }

        bool esLosa = elemento.Category?.GetBuiltInCategory() == BuiltInCategory.OST_Floors;
        techo = new CeilingRegion(elemento.Id, elemento.Name, esLosa, recinto, origen, axis, lazoZ);
        return true;
    }

        private sealed class CeilingSelectionFilter : ISelectionFilter
        {
        public bool AllowElement(Element elemento) => CeilingExtractor.IsCeilingOrRoof(elemento);
            /// <summary>
            /// Returning false for references limits picking to whole elements.
            /// </summary>
            public bool AllowReference(Reference referencia, XYZ punto) => false;
        }

        public static string GetErrorMessage(string codigo)
    {
        // Case guards are used because the codes come from method calls rather than constants; any
        // other code gets the generic message.
        switch (codigo)
        {
            case var _ when codigo == StringTable.GetCachedString6272():  return Lang.Get(StringTable.GetCachedString6275());
            case var _ when codigo == StringTable.GetString4917(): return Lang.Get(StringTable.GetCachedString6276());
            default:                          return Lang.Get(StringTable.GetCachedString6277());
        }
    }

        /// <summary>
        /// Yields solids with non-zero volume and recurses into instances, whose instance geometry
        /// is already placed in model coordinates; null geometry yields nothing.
        /// </summary>
        private static IEnumerable<Solid> GetSolids(GeometryElement geometria)
        {
            if (geometria == null) yield break;
            foreach (GeometryObject objeto in geometria)
            {
                if (objeto is Solid solido && solido.Volume > 1e-9) { yield return solido; continue; }
                if (objeto is GeometryInstance instancia)
                    foreach (Solid interno in GetSolids(instancia.GetInstanceGeometry()))
                        yield return interno;
            }
        }

        /// <summary>
        /// Shoelace formula on X and Y only, ignoring Z; it is positive for counterclockwise loops.
        /// </summary>
        private static double SignedArea(List<XYZ> puntos)
        {
            double suma = 0;
            for (int i = 0; i < puntos.Count; i++)
            {
                XYZ actual = puntos[i], siguiente = puntos[(i + 1) % puntos.Count];
                suma += actual.X * siguiente.Y - siguiente.X * actual.Y;
            }
            return suma / 2;
        }
        }
    }
