/*
 * Builds a small document of columns and a footing carrying different rebar, then runs
 * ServicioMapaAvance over the whole model. It checks the per-category rows, each element's state,
 * the global percentage, and how many elements Pintar overrides in the active view. The same
 * service instance handles both steps, and Pintar receives the result that Calcular returned.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The progress map (CmdMapaAvance): each element's reinforcement state, counted per category and painted.</summary>
    public class MapaAvanceTests
    {
        /// <summary>
        /// Adds a family instance whose category carries both the built-in id and the name the
        /// result rows are expected to be grouped by.
        /// </summary>
        private static FamilyInstance Pieza(Document doc, BuiltInCategory cat, string nombre) =>
            doc.Add(new FamilyInstance { Category = new Category { Id = new ElementId(cat), Name = nombre } });

        /// <summary>
        /// A bar is tied to the element it reinforces only through HostId, with the style deciding
        /// whether it counts as a main bar or a stirrup.
        /// </summary>
        private static void Barra(Document doc, Element host, RebarStyle estilo) =>
            doc.Add(new Rebar { HostId = host.Id, Style = estilo });

        [Fact]
        public void Columns_need_bars_and_stirrups_to_count_as_complete()
        {
            var doc = new Document();
            // Pintar paints the active view, so one has to exist before painting.
            doc.ActiveView = doc.Add(new ViewPlan { Name = "Planta 1" });
            var completa = Pieza(doc, BuiltInCategory.OST_StructuralColumns, "Pilares");
            var parcial = Pieza(doc, BuiltInCategory.OST_StructuralColumns, "Pilares");
            var vacia = Pieza(doc, BuiltInCategory.OST_StructuralColumns, "Pilares");
            var zapata = Pieza(doc, BuiltInCategory.OST_StructuralFoundation, "Cimentación");
            // The complete column gets both a standard bar and a stirrup; the partial column gets
            // only a standard bar; the empty column gets nothing.
            Barra(doc, completa, RebarStyle.Standard);
            Barra(doc, completa, RebarStyle.StirrupTie);
            Barra(doc, parcial, RebarStyle.Standard);
            // The footing gets only a standard bar, yet it is expected to be complete, so the
            // bar-plus-stirrup rule applies to columns.
            Barra(doc, zapata, RebarStyle.Standard);

            var servicio = new ServicioMapaAvance(doc);
            var r = servicio.Calcular(new OpcionesAvance { Alcance = AlcanceAvance.Modelo, Columnas = true, Cimentaciones = true });

            Assert.Equal(new[] { "Pilares", "Cimentación" }, r.Filas.Select(f => f.Grupo));
            var pilares = r.Filas[0];
            Assert.Equal((1, 1, 1), (pilares.Completo, pilares.Parcial, pilares.SinArmar));
            Assert.Equal(EstadoAvance.Completo, r.Estados[zapata.Id]);
            // Two complete elements (one column and the footing) out of four give 50.
            Assert.Equal(50.0, r.PorcentajeGlobal);

            // With soloPendientes, only the partial and the empty column are painted.
            Assert.Equal(2, servicio.Pintar(doc.ActiveView, r, soloPendientes: true));
            // The element with no bars is expected to get 220 in the red channel of its projection
            // line colour.
            Assert.Equal(220, doc.ActiveView.GetElementOverrides(vacia.Id).ProjectionLineColor.Red);
        }
    }
}
