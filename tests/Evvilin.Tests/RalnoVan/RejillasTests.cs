/*
 * Tests the grid tool end to end. ServicioRejillas.Leer sorts the model's grids into vertical and
 * horizontal axes with positions in metres. TrazadoRejillas turns spacings into positions and
 * extended line layouts. ServicioRejillas.Aplicar then creates, renames or deletes grids to match
 * a PeticionRejillas.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers.NivelesRejillas;
using RalnoVan.Services;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The grid tool (CmdCrearRejillas): reads the model's axes and builds the grid from the given spacings.</summary>
    public class RejillasTests
    {
        /// <summary>
        /// Metres per foot; Eje divides metre coordinates by it to get feet.
        /// </summary>
        private const double Pie = 0.3048;

        private static Grid Eje(Document doc, string nombre, double x0, double y0, double x1, double y1)
        {
            var g = Grid.Create(doc, Line.CreateBound(new XYZ(x0 / Pie, y0 / Pie, 0), new XYZ(x1 / Pie, y1 / Pie, 0)));
            g.Name = nombre;
            return g;
        }

        [Fact]
        public void Axes_are_read_by_family_and_a_new_axis_is_created_at_its_spacing_with_its_head()
        {
            var doc = new Document();
            var vista = doc.Add(new ViewPlan { Name = "Planta 1" });
            // Grids 1 and 2 run along y at x 0 and 5 m, so they read as vertical; A runs along x
            // at y 0, drawn from x 6 to -1, so it reads as horizontal.
            var uno = Eje(doc, "1", 0, -1, 0, 9);
            Eje(doc, "2", 5, -1, 5, 9);
            var a = Eje(doc, "A", 6, 0, -1, 0);

            var lectura = ServicioRejillas.Leer(doc);
            Assert.Equal(new[] { "1", "2" }, lectura.Verticales.Select(e => e.Nombre));
            Assert.Equal(5.0, lectura.Verticales[1].PosicionM, 6);
            Assert.Equal("A", Assert.Single(lectura.Horizontales).Nombre);

            // Vertical axes 1, 2, 3 every 5 m from 0; one horizontal A at 0; 1 m beyond the ends.
            var x = TrazadoRejillas.Posiciones(0, new List<double> { 5, 5 });
            var trazo = TrazadoRejillas.Trazar(
                new[] { ("1", x[0]), ("2", x[1]), ("3", x[2]) }, new[] { ("A", 0.0) }, 1.0);
            var peticion = new PeticionRejillas { DiametroM = 0.8, AmbosExtremos = false };
            peticion.Verticales.AddRange(lectura.Verticales.Select(e => new EjeSolicitado { Id = e.Id, Etiqueta = e.Nombre, PosicionM = e.PosicionM }));
            peticion.Verticales.Add(new EjeSolicitado { Etiqueta = "3", PosicionM = 10 });
            // The existing grid A is requested by id under the label B, so it is renamed rather
            // than recreated.
            peticion.Horizontales.Add(new EjeSolicitado { Id = a.Id.Value, Etiqueta = "B", PosicionM = 0 });
            peticion.TrazosVerticales.AddRange(trazo.Verticales);
            peticion.TrazosHorizontales.AddRange(trazo.Horizontales);

            var r = ServicioRejillas.Aplicar(doc, vista, lectura, peticion);

            Assert.True(r.Guardado);
            // One grid created (3), one modified (A to B), none deleted.
            Assert.Equal((1, 1, 0), (r.Creados, r.Modificados, r.Eliminados));
            Assert.Equal("B", a.Name);
            var tres = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().Single(g => g.Name == "3");
            Assert.Equal(10.0, tres.Curve.GetEndPoint(0).X * Pie, 6);
            // The horizontal axis sits at y 0, and lines reach 1 m beyond it, so End1 is at y = 1
            // m.
            Assert.Equal(1.0, tres.Curve.GetEndPoint(1).Y * Pie, 6);
            // AmbosExtremos false leaves the head at End1 only.
            Assert.True(tres.IsBubbleVisibleInView(DatumEnds.End1, vista));
            Assert.False(tres.IsBubbleVisibleInView(DatumEnds.End0, vista));
        }
    }
}
