/*
 * Terrain heights for a shed: the points of a picked topography surface (moved by the link's
 * transform when it lies in a link); the height at a plan position is the inverse-distance mean
 * of the nearest points, or the point's own height when it falls on one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RalnoVan.Helpers.Naves
{
    public sealed class TopographySonda
    {
        private const int Vecinos = 4;
        private readonly List<XYZ> _puntos;

        public TopographySonda(IEnumerable<XYZ> puntos) { _puntos = puntos.ToList(); }

        public int PointCount => _puntos.Count;

        /// <summary>Null when the reference is no topography surface or the surface has fewer than three points.</summary>
        public static TopographySonda? FromElement(Document doc, Reference r)
        {
            TopographySurface? topo;
            Transform t = Transform.Identity;
            if (r.LinkedElementId != ElementId.InvalidElementId && doc.GetElement(r.ElementId) is RevitLinkInstance link)
            {
                topo = link.GetLinkDocument()?.GetElement(r.LinkedElementId) as TopographySurface;
                t = link.GetTotalTransform();
            }
            else topo = doc.GetElement(r.ElementId) as TopographySurface;
            var puntos = topo?.GetPoints();
            if (puntos == null || puntos.Count < 3) return null;
            return new TopographySonda(puntos.Select(t.OfPoint));
        }

        public double ElevacionEn(XYZ p)
        {
            var cercanos = _puntos.Select(q => (q, d: Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y))))
                .OrderBy(x => x.d).Take(Vecinos).ToList();
            if (cercanos[0].d < 1e-6) return cercanos[0].q.Z;
            double suma = cercanos.Sum(x => 1 / x.d);
            return cercanos.Sum(x => x.q.Z / x.d) / suma;
        }
    }
}
