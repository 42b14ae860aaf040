/*
 * Holds an element with its transform, its bounding corners and a class. It builds the element's
 * solids on first access to Solidos and caches them for later reads.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using MelmeBex.Models.Cuantificacion;
using MelmeBex.Helpers.Cuantificacion;

namespace Finishes
{
    internal sealed class ElementBounds
    {
        public Element Elemento = null;
        public Transform Transformada;
        public XYZ Min = XYZ.Zero;
        public XYZ Max = XYZ.Zero;
        public PieceClass Clase;
        private List<Solid> _solidos;

        public List<Solid> Solidos => _solidos ?? (_solidos = SolidBuilder.GetElementSolids(Elemento, Transformada));

        public bool IsNearBox(double a, double b, double c)
        {
            // Checks X and Y only, widened by the margin c, and ignores Z. Example: Min (0,0), Max
            // (10,5) and c 1 accept the point (10.5, 6).
            return a >= Min.X - c && a <= Max.X + c && b >= Min.Y - c && b <= Max.Y + c;
        }

        public bool IntersectsBox(XYZ a, XYZ b)
        {
            return Max.X >= a.X && Min.X <= b.X && Max.Y >= a.Y && Min.Y <= b.Y && Max.Z >= a.Z && Min.Z <= b.Z;
        }
    }
}
