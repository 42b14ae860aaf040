/*
 * Compares a linked model's levels and grids with the host's by name using
 * LinkClearanceCollector.CollectLinkClearances. Each row carries a match status, the id of the
 * matching host element and whether it can be fixed. ApplyLinkClearances then takes the fixable
 * rows, creating missing levels and grids and moving levels whose elevation differs. Linked
 * elevations are read through the link's transform, and a link without a loaded document, or an id
 * that is not a link, yields no rows.
 */
using System.Linq;
using App.Layout;
using Autodesk.Revit.DB;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Levels and grids against a linked model (CmdSincronizarNivelesEjes): compared by name, then brought in.
    public class LevelGridSyncTests
    {
        private const double Pie = 0.3048;

        /// <summary>
        /// Creates a level at an elevation given in metres, converted to feet, and names it.
        /// </summary>
        private static Level Nivel(Document doc, string nombre, double metros)
        {
            var nivel = Level.Create(doc, metros / Pie);
            nivel.Name = nombre;
            return nivel;
        }

        /// <summary>
        /// Creates a grid along y from 0 to 20 at the given x, which is used directly in feet.
        /// </summary>
        private static Grid Eje(Document doc, string nombre, double x)
        {
            var eje = Grid.Create(doc, Line.CreateBound(new XYZ(x, 0, 0), new XYZ(x, 20, 0)));
            eje.Name = nombre;
            return eje;
        }

        [Fact]
        public void LinkedLevelsAndGridsAreComparedByNameAndTheFixableOnesBroughtIn()
        {
            var vinculado = new Document();
            Nivel(vinculado, "Piso 1", 0.0);
            // Lower case here, yet row 1 pairs it with the host's "Piso 2", so names are matched
            // without regard to case.
            Nivel(vinculado, "piso 2", 3.2);
            Nivel(vinculado, "Azotea", 6.4);
            Eje(vinculado, "A", 0);
            Eje(vinculado, "B", 10);

            var doc = new Document();
            Nivel(doc, "Piso 1", 0.0);
            // At 3.0 m against the linked 3.2 m, this level is found but differs.
            Level piso2 = Nivel(doc, "Piso 2", 3.0);
            // At x 1 against the linked x 0, grid A differs, and a grid that differs is not
            // fixable.
            Eje(doc, "A", 1);
            var vinculo = doc.Add(new RevitLinkInstance { LinkDocument = vinculado, Name = "Estructuras" });

            var filas = LinkClearanceCollector.CollectLinkClearances(doc, vinculo.Id);

            // Levels first, then grids; within each, equal before different before missing.
            Assert.Equal(new[] { "Piso 1", "piso 2", "Azotea", "A", "B" }, filas.Select(f => f.Nombre));
            Assert.Equal(new[] { MatchStatus.Igual, MatchStatus.Difiere, MatchStatus.Falta, MatchStatus.Difiere, MatchStatus.Falta },
                filas.Select(f => f.Estado).ToArray());
            Assert.Equal(piso2.Id, filas[1].IdAqui);
            // A grid that differs can't be moved here; a level that differs can.
            Assert.Equal(new[] { false, true, true, false, true }, filas.Select(f => f.SePuedeArreglar).ToArray());

            // Fixes three rows: "piso 2" is moved, and "Azotea" and grid "B" are created.
            var resumen = LinkClearanceCollector.ApplyLinkClearances(doc, filas.Where(f => f.SePuedeArreglar));

            Assert.Equal(1, resumen.NivelesCreados);
            Assert.Equal(1, resumen.NivelesAjustados);
            Assert.Equal(1, resumen.EjesCreados);
            Assert.Equal(0, resumen.Fallidos);
            // The host level now sits at the linked 3.2 m, and its name is left as it was.
            Assert.Equal(3.2, piso2.Elevation * Pie, 6);
            // A fresh comparison after the changes finds every level equal.
            Assert.All(LinkClearanceCollector.CollectLinkClearances(doc, vinculo.Id).Where(f => f.Tipo == ElementKind.Nivel),
                f => Assert.Equal(MatchStatus.Igual, f.Estado));
        }

        [Fact]
        public void LinkedElevationsAreTakenThroughTheLinkPlacement()
        {
            var vinculado = new Document();
            Nivel(vinculado, "Piso 1", 0.0);
            var doc = new Document();
            Nivel(doc, "Piso 1", 0.5);
            // Raises the link by 0.5 m, so the linked level at 0 lands at 0.5 m and equals the
            // host's level at 0.5 m.
            var vinculo = doc.Add(new RevitLinkInstance { LinkDocument = vinculado, Transform = Transform.CreateTranslation(new XYZ(0, 0, 0.5 / Pie)) });

            LinkedClearanceItem fila = Assert.Single(LinkClearanceCollector.CollectLinkClearances(doc, vinculo.Id));

            Assert.Equal(MatchStatus.Igual, fila.Estado);
        }

        [Fact]
        public void LinkWithoutLoadedModelOrAnotherElementGivesNoRows()
        {
            var doc = new Document();
            Level nivel = Nivel(doc, "Piso 1", 0.0);
            // A link instance with no linked document.
            var descargado = doc.Add(new RevitLinkInstance());

            Assert.Empty(LinkClearanceCollector.CollectLinkClearances(doc, descargado.Id));
            // The id of a level, not a link instance, also gives an empty result.
            Assert.Empty(LinkClearanceCollector.CollectLinkClearances(doc, nivel.Id));
        }
    }
}
