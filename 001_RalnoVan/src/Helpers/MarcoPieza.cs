/*
 * Builds a plan-aligned frame for a structural element: a horizontal X axis, a Y axis square to it
 * in plan, the centre, the extents along both axes and the height range. De takes X from the
 * element's location curve, or from the wall's curve for a wall foundation, and otherwise from the
 * family instance's transform. It then projects sampled geometry points onto X, Y and Z. Evaluar
 * and EjeRecto read position and direction along an axis on their own, and the Es tests classify
 * an element by category.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    public sealed class MarcoPieza
    {
        private const double TolEje = 1e-4;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Curve? _eje;

        public XYZ Centro { get; }

        public XYZ EjeX { get; }

        public XYZ EjeY { get; }

        public double LargoX { get; }

        public double LargoY { get; }

        public double ZMin { get; }

        public double ZMax { get; }

        public Curve? Eje => _eje;

        public double Alto => ZMax - ZMin;

        private MarcoPieza(XYZ centro, XYZ ejeX, XYZ ejeY, double largoX,
            double largoY, double zMin, double zMax, Curve? eje)
        {
            Centro = centro;
            EjeX = ejeX;
            EjeY = ejeY;
            LargoX = largoX;
            LargoY = largoY;
            ZMin = zMin;
            ZMax = zMax;
            _eje = eje;
        }

        /// <summary>
        /// Returns null only when the element has no bounding box. A curve gives X from its start
        /// to its end, so X may point either way; other elements get the canonical form from
        /// Canonica. A direction with no horizontal part falls back to model X.
        /// </summary>
        public static MarcoPieza? De(Element pieza)
        {
            BoundingBoxXYZ? bb = pieza.get_BoundingBox(null);
            if (bb == null)
            {
                return null;
            }

            Curve? curva = EjeDe(pieza);
            XYZ? ejeX = curva != null ? Horizontal(Direccion(curva)) : Canonica(Horizontal(DireccionPropia(pieza)));
            ejeX ??= XYZ.BasisX;
            // Z cross X turns X a quarter turn counterclockwise in plan, so (1,0,0) gives (0,1,0),
            // and the three axes stay orthonormal.
            XYZ ejeY = XYZ.BasisZ.CrossProduct(ejeX).Normalize();

            // Puntos always returns at least eight points, so these starting extremes are always
            // replaced.
            double xMin = double.MaxValue;
            double xMax = double.MinValue;
            double yMin = double.MaxValue;
            double yMax = double.MinValue;
            double zMin = double.MaxValue;
            double zMax = double.MinValue;

            foreach (XYZ p in Puntos(pieza, bb))
            {
                double x = p.DotProduct(ejeX);
                double y = p.DotProduct(ejeY);
                if (x < xMin) xMin = x;
                if (x > xMax) xMax = x;
                if (y < yMin) yMin = y;
                if (y > yMax) yMax = y;
                if (p.Z < zMin) zMin = p.Z;
                if (p.Z > zMax) zMax = p.Z;
            }

            // Because the axes are orthonormal, adding each axis times its mid-range coordinate
            // rebuilds the centre in model coordinates. Example: with EjeX = (1,0,0), x from 2 to
            // 5 and y from -1 to 1 give LargoX 3, LargoY 2 and a centre at x 3.5, y 0.
            XYZ centro = ejeX * ((xMin + xMax) / 2)
                       + ejeY * ((yMin + yMax) / 2)
                       + XYZ.BasisZ * ((zMin + zMax) / 2);

            return new MarcoPieza(centro, ejeX, ejeY, xMax - xMin, yMax - yMin, zMin, zMax, curva);
        }

        /// <summary>
        /// Clamps t to 0..1 and evaluates at that normalised parameter. The direction is the
        /// tangent there, or the start-to-end chord if derivatives throw, flattened to plan. A
        /// vertical tangent returns model X.
        /// </summary>
        public static (XYZ Punto, XYZ EjeX) Evaluar(Curve eje, double t)
        {
            double param = Math.Max(0, Math.Min(1, t));
            XYZ punto = eje.Evaluate(param, true);
            XYZ tangente;
            try
            {
                tangente = eje.ComputeDerivatives(param, true).BasisX;
            }
            catch (System.Exception ex)
            {
                Log.Debug($"MarcoPieza.Evaluar: {ex.GetType().Name}: {ex.Message}");
                tangente = eje.GetEndPoint(1) - eje.GetEndPoint(0);
            }

            return (punto, Horizontal(tangente) ?? XYZ.BasisX);
        }

        /// <summary>
        /// Gives a start point, a unit direction and a length. When the axis curve's end points
        /// differ, these come from the chord, which keeps any slope. Otherwise they come from the
        /// bounding box along its longer plan side, with X winning ties, starting at the box
        /// minimum and centred across and in height. With no box, the result is zero length at the
        /// origin.
        /// </summary>
        public static (XYZ Inicio, XYZ EjeX, double Largo) EjeRecto(Element pieza)
        {
            Curve? eje = EjeDe(pieza);
            if (eje != null)
            {
                XYZ inicio = eje.GetEndPoint(0);
                XYZ direccion = eje.GetEndPoint(1) - inicio;
                if (direccion.GetLength() > 1e-6)
                {
                    return (inicio, direccion.Normalize(), direccion.GetLength());
                }
            }

            BoundingBoxXYZ? bb = pieza.get_BoundingBox(null);
            if (bb == null)
            {
                return (XYZ.Zero, XYZ.BasisX, 0);
            }

            double largoX = bb.Max.X - bb.Min.X;
            double largoY = bb.Max.Y - bb.Min.Y;
            XYZ centro = (bb.Min + bb.Max) / 2;
            return largoX >= largoY
                ? (new XYZ(bb.Min.X, centro.Y, centro.Z), XYZ.BasisX, largoX)
                : (new XYZ(centro.X, bb.Min.Y, centro.Z), XYZ.BasisY, largoY);
        }

        public static bool EsColumna(Element pieza) =>
            (BuiltInCategory)(pieza.Category?.Id.Value ?? 0L) == BuiltInCategory.OST_StructuralColumns;

        public static bool EsViga(Element pieza) =>
            (BuiltInCategory)(pieza.Category?.Id.Value ?? 0L) == BuiltInCategory.OST_StructuralFraming;

        public static bool EsCimentacion(Element pieza) =>
            (BuiltInCategory)(pieza.Category?.Id.Value ?? 0L) == BuiltInCategory.OST_StructuralFoundation;

        /// <summary>
        /// Curves of length 1e-6 or less are ignored. Any API exception is logged and treated as no
        /// axis.
        /// </summary>
        private static Curve? EjeDe(Element pieza)
        {
            try
            {
                if (pieza.Location is LocationCurve ubicacion
                    && ubicacion.Curve != null
                    && ubicacion.Curve.Length > 1e-6)
                {
                    return ubicacion.Curve;
                }

                if (pieza is WallFoundation zapata
                    && pieza.Document.GetElement(zapata.WallId) is Wall muro
                    && muro.Location is LocationCurve ubicacionMuro
                    && ubicacionMuro.Curve != null
                    && ubicacionMuro.Curve.Length > 1e-6)
                {
                    return ubicacionMuro.Curve;
                }
            }
            catch (System.Exception ex)
            {
                Log.Debug($"MarcoPieza.EjeDe: {ex.GetType().Name}: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Returns the unnormalised chord. When the end points coincide, it falls back to the plan
        /// tangent at mid-parameter.
        /// </summary>
        private static XYZ Direccion(Curve eje)
        {
            XYZ direccion = eje.GetEndPoint(1) - eje.GetEndPoint(0);
            return direccion.GetLength() > 1e-6
                ? direccion
                : Evaluar(eje, 0.5).EjeX;
        }

        private static XYZ DireccionPropia(Element pieza)
        {
            try
            {
                if (pieza is FamilyInstance instancia)
                {
                    return instancia.GetTransform().BasisX;
                }
            }
            catch (System.Exception ex)
            {
                Log.Debug($"MarcoPieza.DireccionPropia: {ex.GetType().Name}: {ex.Message}");
            }

            return XYZ.BasisX;
        }

        /// <summary>
        /// Snaps any direction within TolEje of a model axis to model X, including one along Y.
        /// Otherwise it flips the direction so its X part is positive, so a direction and its
        /// opposite give the same frame: (-0.6,-0.8,0) becomes (0.6,0.8,0).
        /// </summary>
        private static XYZ? Canonica(XYZ? x)
        {
            if (x == null)
            {
                return null;
            }

            if (Math.Abs(x.X) < TolEje || Math.Abs(x.Y) < TolEje)
            {
                return XYZ.BasisX;
            }

            return x.X < 0 ? x.Negate() : x;
        }

        /// <summary>
        /// Returns null when the vector is vertical or zero, that is, when its plan part is shorter
        /// than 1e-6.
        /// </summary>
        private static XYZ? Horizontal(XYZ v)
        {
            XYZ h = new XYZ(v.X, v.Y, 0);
            return h.GetLength() < 1e-6 ? null : h.Normalize();
        }

        /// <summary>
        /// Collects tessellated edge points from fine-detail solids, or the eight corners of the
        /// model-aligned box when the geometry yields none. With the corners, extents along a
        /// rotated EjeX measure the box rather than the element.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<XYZ> Puntos(Element pieza, BoundingBoxXYZ bb)
        {
            var lista = new System.Collections.Generic.List<XYZ>();
            try
            {
                Options opciones = new Options
                {
                    DetailLevel = ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = false
                };
                Recolectar(pieza.get_Geometry(opciones), lista);
            }
            catch (System.Exception ex)
            {
                Log.Debug($"MarcoPieza.Puntos: {ex.GetType().Name}: {ex.Message}");
            }

            if (lista.Count > 0)
            {
                return lista;
            }

            var esquinas = new System.Collections.Generic.List<XYZ>();
            double[] xs = [bb.Min.X, bb.Max.X];
            double[] ys = [bb.Min.Y, bb.Max.Y];
            double[] zs = [bb.Min.Z, bb.Max.Z];
            foreach (double x in xs)
            {
                foreach (double y in ys)
                {
                    foreach (double z in zs)
                    {
                        esquinas.Add(new XYZ(x, y, z));
                    }
                }
            }

            return esquinas;
        }

        /// <summary>
        /// Skips solids with volume of 1e-9 or less and object types other than solids and
        /// instances. It recurses into nested instances through their instance geometry, which is
        /// already placed in model coordinates.
        /// </summary>
        private static void Recolectar(GeometryElement? geometria, System.Collections.Generic.List<XYZ> puntos)
        {
            if (geometria == null)
            {
                return;
            }

            foreach (GeometryObject obj in geometria)
            {
                switch (obj)
                {
                    case Solid solido when solido.Volume > 1e-9:
                        foreach (Edge arista in solido.Edges)
                        {
                            puntos.AddRange(arista.Tessellate());
                        }

                        break;

                    case GeometryInstance instancia:
                        Recolectar(instancia.GetInstanceGeometry(), puntos);
                        break;
                }
            }
        }
    }
}
