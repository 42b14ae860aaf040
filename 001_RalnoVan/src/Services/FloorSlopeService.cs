/*
 * Makes a floor from a boundary read off a drawing. The floor's sketch lies on its level, so the
 * loops are laid flat at the level's elevation; when the drawn outer boundary is not flat (a 3D
 * polyline) the floor takes the slope between its lowest and highest points, with the slope arrow
 * running from the one to the other in plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Services
{
    public static class FloorSlopeService
    {
        /// <summary>Heights closer than this (about 3 mm) count as flat.</summary>
        private const double TolPlano = 0.01;

        public static Floor CreateFloorWithSlope(Document doc, CurveLoop outer, List<CurveLoop> inner, ElementId floorTypeId, ElementId levelId)
        {
            double z = (doc.GetElement(levelId) as Level)?.Elevation ?? 0;
            var perfil = new List<CurveLoop> { Aplanar(outer, z) };
            perfil.AddRange(inner.Select(l => Aplanar(l, z)));

            var pts = outer.Select(c => c.GetEndPoint(0)).ToList();
            var bajo = pts.OrderBy(p => p.Z).First();
            var alto = pts.OrderBy(p => p.Z).Last();
            double recorrido = Math.Sqrt((alto.X - bajo.X) * (alto.X - bajo.X) + (alto.Y - bajo.Y) * (alto.Y - bajo.Y));
            if (alto.Z - bajo.Z < TolPlano || recorrido < TolPlano)
                return Floor.Create(doc, perfil, floorTypeId, levelId);

            var flecha = Line.CreateBound(new XYZ(bajo.X, bajo.Y, z), new XYZ(alto.X, alto.Y, z));
            return Floor.Create(doc, perfil, floorTypeId, levelId, false, flecha, (alto.Z - bajo.Z) / recorrido);
        }

        private static CurveLoop Aplanar(CurveLoop loop, double z)
        {
            var plano = new List<Curve>();
            foreach (var c in loop)
            {
                var a = c.GetEndPoint(0); var b = c.GetEndPoint(1);
                var p0 = new XYZ(a.X, a.Y, z); var p1 = new XYZ(b.X, b.Y, z);
                if (c is Line) plano.Add(Line.CreateBound(p0, p1));
                else plano.Add(c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z - a.Z))));
            }
            return CurveLoop.Create(plano);
        }
    }
}
