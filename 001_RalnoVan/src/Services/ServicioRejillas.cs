/*
 * Reads the model's straight grids into two families along the prevailing grid angle
 * (MarcoRejillas) with their positions in metres in that frame, and applies the window's request:
 * existing axes are renamed and moved to their new position, new ones are created along their
 * traced line, removed ones are deleted, and in the view each axis shows its head at the end of
 * its trace (both ends with AmbosExtremos). All in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using RalnoVan.Helpers.NivelesRejillas;

namespace RalnoVan.Services
{
    public static class ServicioRejillas
    {
        private const double PiesPorMetro = 1 / 0.3048;

        public static LecturaRejillas Leer(Document doc)
        {
            var r = new LecturaRejillas();
            var ejes = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().ToList();
            var rectos = ejes.Where(g => g.Curve is Line).ToList();
            foreach (var g in ejes.Except(rectos)) r.NombresAjenos.Add(g.Name);

            // Se clasifica por la normal: su componente da la posición del eje.
            var normales = rectos.Select(g => Normal((Line)g.Curve)).ToList();
            r.Angulo = MarcoRejillas.AnguloDominante(normales);
            double cos = Math.Cos(r.Angulo), sin = Math.Sin(r.Angulo);

            var largoV = new List<double>();
            var largoH = new List<double>();
            for (int i = 0; i < rectos.Count; i++)
            {
                var linea = (Line)rectos[i].Curve;
                var familia = MarcoRejillas.Clasificar(normales[i].X, normales[i].Y, r.Angulo);
                var (u0, v0) = EnMarco(linea.GetEndPoint(0), cos, sin);
                var (u1, v1) = EnMarco(linea.GetEndPoint(1), cos, sin);
                if (familia == FamiliaEje.Vertical)
                {
                    r.Verticales.Add(new EjeExistente { Id = rectos[i].Id.Value, Nombre = rectos[i].Name, PosicionM = u0 });
                    largoV.Add(v0); largoV.Add(v1);
                }
                else if (familia == FamiliaEje.Horizontal)
                {
                    r.Horizontales.Add(new EjeExistente { Id = rectos[i].Id.Value, Nombre = rectos[i].Name, PosicionM = v0 });
                    largoH.Add(u0); largoH.Add(u1);
                }
                else r.NombresAjenos.Add(rectos[i].Name);
            }
            r.Verticales.Sort((a, b) => a.PosicionM.CompareTo(b.PosicionM));
            r.Horizontales.Sort((a, b) => a.PosicionM.CompareTo(b.PosicionM));
            if (largoV.Count > 0) r.LargoVerticales = new RangoEje(largoV.Min(), largoV.Max());
            if (largoH.Count > 0) r.LargoHorizontales = new RangoEje(largoH.Min(), largoH.Max());
            return r;
        }

        private static (double X, double Y) Normal(Line l)
        {
            var d = l.Direction;
            return (-d.Y, d.X);
        }

        /// <summary>Punto del proyecto (pies) a coordenadas del marco (m).</summary>
        private static (double U, double V) EnMarco(XYZ p, double cos, double sin) =>
            ((p.X * cos + p.Y * sin) / PiesPorMetro, (-p.X * sin + p.Y * cos) / PiesPorMetro);

        /// <summary>Coordenadas del marco (m) a punto del proyecto (pies).</summary>
        private static XYZ DelMarco(double u, double v, double cos, double sin) =>
            new XYZ((u * cos - v * sin) * PiesPorMetro, (u * sin + v * cos) * PiesPorMetro, 0);

        public static ResultadoRejillas Aplicar(Document doc, View vista, LecturaRejillas lectura, PeticionRejillas peticion)
        {
            var r = new ResultadoRejillas();
            double cos = Math.Cos(lectura.Angulo), sin = Math.Sin(lectura.Angulo);
            var previas = lectura.Verticales.Concat(lectura.Horizontales).ToDictionary(e => e.Id, e => e.PosicionM);

            using var tx = new Transaction(doc, "Crear rejillas");
            tx.Start();

            if (peticion.Eliminados.Count > 0)
                r.Eliminados = doc.Delete(peticion.Eliminados.Select(id => new ElementId(id)).ToList()).Count;

            // Primero se apartan los nombres que cambian, para que dos ejes puedan intercambiarlos.
            var todos = peticion.Verticales.Select((e, i) => (e, peticion.TrazosVerticales[i], true))
                .Concat(peticion.Horizontales.Select((e, i) => (e, peticion.TrazosHorizontales[i], false))).ToList();
            foreach (var (eje, _, _) in todos)
                if (eje.Id.HasValue && doc.GetElement(new ElementId(eje.Id.Value)) is Grid g && g.Name != eje.Etiqueta)
                    g.Name = g.Name + " (" + eje.Id.Value + ")";

            foreach (var (eje, trazo, vertical) in todos)
            {
                try
                {
                    Grid? grid;
                    if (eje.Id.HasValue && (grid = doc.GetElement(new ElementId(eje.Id.Value)) as Grid) != null)
                    {
                        bool cambio = grid.Name != eje.Etiqueta;
                        double antes = previas.TryGetValue(eje.Id.Value, out var p) ? p : eje.PosicionM;
                        double delta = eje.PosicionM - antes;
                        if (Math.Abs(delta) > 1e-6)
                        {
                            var mover = vertical ? DelMarco(delta, 0, cos, sin) : DelMarco(0, delta, cos, sin);
                            ElementTransformUtils.MoveElement(doc, grid.Id, mover);
                            cambio = true;
                        }
                        grid.Name = eje.Etiqueta;
                        if (cambio) r.Modificados++;
                    }
                    else
                    {
                        grid = Grid.Create(doc, Line.CreateBound(
                            DelMarco(trazo.X0, trazo.Y0, cos, sin), DelMarco(trazo.X1, trazo.Y1, cos, sin)));
                        grid.Name = eje.Etiqueta;
                        r.Creados++;
                    }
                    Burbujas(grid, vista, peticion.AmbosExtremos);
                }
                catch (Exception ex)
                {
                    r.Avisos.Add(eje.Etiqueta + ": " + ex.Message);
                }
            }

            r.Guardado = CierreDeTransaccion.Cerrar(tx, "ServicioRejillas.Aplicar");
            return r;
        }

        /// <summary>La cabeza va al final del trazo; con ambos extremos, también al inicio.</summary>
        private static void Burbujas(Grid grid, View vista, bool ambos)
        {
            if (vista == null) return;
            grid.ShowBubbleInView(DatumEnds.End1, vista);
            if (ambos) grid.ShowBubbleInView(DatumEnds.End0, vista);
            else grid.HideBubbleInView(DatumEnds.End0, vista);
        }
    }
}
