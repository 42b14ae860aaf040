/*
 * Tests LiveLocationReader.LeerFicha, which builds an element's sheet: a level with where it came
 * from, the nearest grids in two directions with distances in metres, and warnings. The model has
 * levels at 0 and 10 ft, grids A and B along Y at x = 0 and 20, and grids 1 and 2 along X at y = 0
 * and 30.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Commands.ParamLoc;
using RalnoVan.Models;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The location panel's reading of an element: its level and its nearest grids.</summary>
    public class ParamLocTests
    {
        private static Document Modelo()
        {
            var doc = new Document();
            doc.Add(new Level { Name = "N1", Elevation = 0 });
            doc.Add(new Level { Name = "N2", Elevation = 10 });
            doc.Add(new Grid { Name = "A", Curve = Line.CreateBound(new XYZ(0, -50, 0), new XYZ(0, 50, 0)) });
            doc.Add(new Grid { Name = "B", Curve = Line.CreateBound(new XYZ(20, -50, 0), new XYZ(20, 50, 0)) });
            doc.Add(new Grid { Name = "1", Curve = Line.CreateBound(new XYZ(-50, 0, 0), new XYZ(50, 0, 0)) });
            doc.Add(new Grid { Name = "2", Curve = Line.CreateBound(new XYZ(-50, 30, 0), new XYZ(50, 30, 0)) });
            return doc;
        }

        /// <summary>
        /// Adds a string parameter holding the given value to the element.
        /// </summary>
        private static Parameter Texto(Element e, string nombre, string valor = "")
        {
            var p = new Parameter(nombre, StorageType.String);
            p.Set(valor);
            e.Parameters.Add(p);
            return p;
        }

        [Fact]
        public void An_element_without_level_takes_the_level_below_it_and_its_nearest_grids_of_two_directions()
        {
            var doc = Modelo();
            // No LevelId is set; the point at z = 12 ft lies above N2 at 10 ft.
            var col = doc.Add(new FamilyInstance { Location = new LocationPoint(new XYZ(3, 1, 12)) });
            // The level parameter says N1 although the element sits above N2.
            Texto(col, ParamLocService.ParametroNivel, "N1");

            FichaElemento ficha = new LiveLocationReader(doc).LeerFicha(col.Id)!;

            Assert.Equal(("N2", OrigenNivel.Elevacion), (ficha.Nivel, ficha.NivelOrigen));
            // Grid 1 is 1 ft away and A is 3 ft away, so the closer grid is listed first.
            Assert.Equal("1 / A", ficha.Ejes.Etiqueta);
            // Distances are in metres: 1 ft is 0.3048.
            Assert.Equal(0.3048, ficha.Ejes.DistanciaPrimario, 6);
            Assert.Equal(3 * 0.3048, ficha.Ejes.DistanciaSecundario, 6);
            // The elevation level N2 disagrees with the parameter's N1, which raises a warning.
            Assert.True(ficha.NivelDifiere);
            Assert.Contains(ficha.Avisos, a => a.Nivel == AvisoNivel.Advertencia);
        }

        [Fact]
        public void The_own_level_wins_then_the_host_level()
        {
            var doc = Modelo();
            var n1 = doc.Add(new Level { Name = "Sotano", Elevation = -10 });
            // The beam's own LevelId points to Sotano even though its point sits above N2, and
            // that level wins.
            var viga = doc.Add(new FamilyInstance { LevelId = n1.Id, Location = new LocationPoint(new XYZ(19, 29, 15)) });
            // A bar with no location takes its level from its host beam.
            var barra = doc.Add(new Rebar { HostId = viga.Id });

            var lector = new LiveLocationReader(doc);

            Assert.Equal(("Sotano", OrigenNivel.Parametro), (lector.LeerFicha(viga.Id)!.Nivel, lector.LeerFicha(viga.Id)!.NivelOrigen));
            var fb = lector.LeerFicha(barra.Id)!;
            Assert.Equal(("Sotano", OrigenNivel.Anfitrion), (fb.Nivel, fb.NivelOrigen));
            // With no location of its own, the bar has no coordinates.
            Assert.False(fb.TieneCoordenadas);
        }

        [Fact]
        public void Below_every_level_the_lowest_is_taken_and_without_grids_the_document_is_warned()
        {
            var doc = new Document();
            doc.Add(new Level { Name = "N1", Elevation = 0 });
            // The footing lies at −5 ft, below the only level.
            var zap = doc.Add(new FamilyInstance { Location = new LocationPoint(new XYZ(0, 0, -5)) });

            var lector = new LiveLocationReader(doc);

            Assert.Equal("N1", lector.LeerFicha(zap.Id)!.Nivel);
            // The model has no grids, so the label is empty.
            Assert.Equal("", lector.LeerFicha(zap.Id)!.Ejes.Etiqueta);
            Assert.Contains(lector.AvisosDocumento, a => a.Nivel == AvisoNivel.Advertencia);
            // An unknown id gives null.
            Assert.Null(lector.LeerFicha(new ElementId(99999)));
        }
    }
}
