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

        public bool IsNearBox(double x, double y, double margen)
        {
            // Checks X and Y only, widened by margen, and ignores Z. Example: Min (0,0), Max
            // (10,5) and margen 1 accept the point (10.5, 6).
            return x >= Min.X - margen && x <= Max.X + margen && y >= Min.Y - margen && y <= Max.Y + margen;
        }

        public bool IntersectsBox(XYZ minimo, XYZ maximo)
        {
            return Max.X >= minimo.X && Min.X <= maximo.X && Max.Y >= minimo.Y && Min.Y <= maximo.Y && Max.Z >= minimo.Z && Min.Z <= maximo.Z;
        }
    }
}
