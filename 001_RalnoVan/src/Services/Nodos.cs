/*
 * The solid of a tie's wire: each straight piece of each path becomes a cylinder of the wire's
 * radius (a circular profile extruded along the piece), in feet, in the tie's own frame. A piece
 * the host cannot extrude is left out.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;

namespace RalnoVan.Services
{
    public static class Nodos
    {
        private const double FtMm = 304.8;

        public static IList<GeometryObject> Barridos(List<List<PuntoMm>> caminos, double radioMm, ElementId material)
        {
            var solidos = new List<GeometryObject>();
            double r = radioMm / FtMm;
            var opciones = new SolidOptions(material ?? ElementId.InvalidElementId, ElementId.InvalidElementId);
            foreach (List<PuntoMm> camino in caminos)
                for (int i = 1; i < camino.Count; i++)
                {
                    XYZ p = Pie(camino[i - 1]), q = Pie(camino[i]);
                    double largo = p.DistanceTo(q);
                    if (largo < 1e-6 || r <= 0) continue;
                    XYZ eje = (q - p).Normalize();
                    XYZ x = Math.Abs(eje.Z) < 0.9 ? eje.CrossProduct(XYZ.BasisZ).Normalize() : eje.CrossProduct(XYZ.BasisX).Normalize();
                    XYZ y = eje.CrossProduct(x);
                    try
                    {
                        var perfil = CurveLoop.Create(new List<Curve>
                        {
                            Arc.Create(p, r, 0, Math.PI, x, y),
                            Arc.Create(p, r, Math.PI, 2 * Math.PI, x, y),
                        });
                        solidos.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { perfil }, eje, largo, opciones));
                    }
                    catch (Exception ex) { Log.Debug("Nodos.Barridos: " + ex.Message); }
                }
            return solidos;
        }

        private static XYZ Pie(PuntoMm p) => new XYZ(p.X / FtMm, p.Y / FtMm, p.Z / FtMm);
    }
}
