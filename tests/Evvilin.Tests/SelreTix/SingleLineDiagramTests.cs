/*
 * Tests PanelDrawing: ReadTree builds a tree of panels from electrical systems, where a circuit
 * whose elements include another panel makes that panel a child, and Draw lays the tree out in a
 * drafting view. The test adds a drafting view family type and a text note type before drawing.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using DrainVent;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Single-line diagram: the distribution tree read from the circuits, drawn in a drafting view.
    public class SingleLineDiagramTests
    {
        private static FamilyInstance Tablero(Document doc, string nombre) =>
            doc.Add(new FamilyInstance { Name = nombre, Category = new Category { Id = new ElementId(BuiltInCategory.OST_ElectricalEquipment), Name = "Equipos" } });

        [Fact]
        public void FeederMakesTheSubPanelAChildAndEachPanelIsDrawnAsABox()
        {
            var doc = new Document();
            doc.Add(new ViewFamilyType { ViewFamily = ViewFamily.Drafting });
            doc.Add(new TextNoteType());
            FamilyInstance general = Tablero(doc, "TG"), secundario = Tablero(doc, "TD-1");
            // The feeder runs from TG to TD-1 at 5000 VA and a second TG circuit carries 1000 VA,
            // so TG shows 2 circuits and 6000 VA; TD-1's own 800 VA is not added to TG.
            var alimentador = doc.Add(new ElectricalSystem { BaseEquipment = general, ApparentLoad = 5000, Voltage = 380 });
            alimentador.Elements.Insert(secundario);
            doc.Add(new ElectricalSystem { BaseEquipment = general, ApparentLoad = 1000 });
            doc.Add(new ElectricalSystem { BaseEquipment = secundario, ApparentLoad = 800 });

            var raices = PanelDrawing.ReadTree(doc);
            ViewReport informe = PanelDrawing.Draw(doc, raices, "Unifilar", 50);

            Assert.Single(raices);
            Assert.Equal("TG", raices[0].Nombre);
            Assert.Equal(2, raices[0].Circuitos);
            Assert.Equal(6000, raices[0].CargaVA);
            Assert.Equal("TD-1", raices[0].Hijos.Single().Nombre);
            // Both panels are drawn with 10 lines in all and no errors, in a view named as passed.
            Assert.Equal(2, informe.Tableros);
            Assert.Equal(10, informe.Lineas);
            Assert.Empty(informe.Errores);
            Assert.Equal("Unifilar", informe.NombreVista);
        }
    }
}
