/*
 * Checks the colorizing core against an in-memory Revit model. Modelo builds a document whose
 * active plan view holds four rebar elements; each carries a double "Diámetro" and a string
 * "Partición" parameter, and one bar has neither value set. Each test first scans through
 * Coloreador.Escanear with a request naming one parameter. It then hands the resulting groups, and
 * the parameter the scan resolved, to Coloreador.Aplicar, or it reads the range bounds of the
 * groups. Escanear has to run first because Aplicar works only on what it returns.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan;
using RalnoVan.Core.Coloreado;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The Colorizador's core: groups the bars of a category by a parameter and paints the groups in the view.</summary>
    public class ColorizadorTests
    {
        /// <summary>
        /// One shared category with the OST_Rebar id, so every bar falls into the single category
        /// the scan reports.
        /// </summary>
        private static readonly Category Armadura = new Category { Id = new ElementId(BuiltInCategory.OST_Rebar), Name = "Armadura estructural" };

        /// <summary>
        /// Both parameters are always attached, but a value is set only when one is given. A null
        /// therefore leaves the bar without a value, and the scan puts it in a no-value group.
        /// </summary>
        private static Rebar Barra(Document doc, double? diametro, string? particion)
        {
            var bar = doc.Add(new Rebar { Category = Armadura });
            var d = new Parameter("Diámetro", StorageType.Double) { Id = new ElementId(1001) };
            if (diametro.HasValue) d.Set(diametro.Value);
            var p = new Parameter("Partición", StorageType.String) { Id = new ElementId(1002) };
            if (particion != null) p.Set(particion);
            bar.Parameters.Add(d);
            bar.Parameters.Add(p);
            return bar;
        }

        /// <summary>
        /// Diameters 12, 16, 12 and none give three groups of sizes 2, 1 and 1. The UIApplication
        /// gets a null Application, so only its ActiveUIDocument, tied to the document's active
        /// view, can be used.
        /// </summary>
        private static UIApplication Modelo(out Document doc)
        {
            doc = new Document();
            doc.ActiveView = doc.Add(new ViewPlan { Name = "Planta 1" });
            Barra(doc, 12, "P1");
            Barra(doc, 16, "P2");
            Barra(doc, 12, "P1");
            Barra(doc, null, null);
            return new UIApplication(null!) { ActiveUIDocument = new UIDocument(doc) { ActiveView = doc.ActiveView } };
        }

        [Fact]
        public void Bars_are_grouped_by_value_and_each_group_is_painted_in_the_active_view()
        {
            var app = Modelo(out var doc);

            var r = Coloreador.Escanear(app, new PeticionEscaneo { Nivel = NivelEscaneo.Todo, Parametro = "Diámetro" });

            Assert.Equal("", r.Error);
            Assert.Equal((long)BuiltInCategory.OST_Rebar, Assert.Single(r.Categorias!).Id);
            Assert.Equal(new[] { "Diámetro", "Partición" }, r.Parametros!.Select(p => p.Clave));
            Assert.True(r.Escaneo.Numerico);
            // The groups are 12 (two bars), 16 (one bar) and the no-value bar, which comes last.
            Assert.Equal(new[] { 2, 1, 1 }, r.Escaneo.Grupos.Select(g => g.Ids.Count));
            Assert.True(r.Escaneo.Grupos[2].SinValor);

            // The color is set on the group before Aplicar. Take(1) passes only the diameter-12
            // group, so exactly its two bars are painted.
            r.Escaneo.Grupos[0].Color = (255, 0, 0);
            var apl = Coloreador.Aplicar(app.ActiveUIDocument, r.Escaneo.Grupos.Take(1).ToList(), r.Parametro!, ModoColoreado.Elementos, false);

            Assert.Equal(2, apl.Elementos);
            Assert.Equal("Planta 1", apl.Vista);
            // The override read back from the view for the group's first bar shows the red
            // component that was set.
            var pintado = doc.ActiveView.GetElementOverrides(r.Escaneo.Grupos[0].Ids[0]);
            Assert.Equal(255, pintado.ProjectionLineColor.Red);
        }

        [Fact]
        public void Numeric_values_with_ranges_split_into_equal_parts_between_lowest_and_highest()
        {
            var app = Modelo(out _);

            // With Partes = 2 the span from 12 to 16 splits into two ranges of 2, starting at 12
            // and at 14. Bar 16 falls in the second range, and the no-value group has no lower
            // bound.
            var r = Coloreador.Escanear(app, new PeticionEscaneo { Nivel = NivelEscaneo.Valores, Parametro = "Diámetro", Rangos = true, Partes = 2 });

            Assert.Null(r.Categorias);
            Assert.Equal(new double?[] { 12, 14, null }, r.Escaneo.Grupos.Select(g => g.Desde));
            Assert.Equal(new[] { 2, 1, 1 }, r.Escaneo.Grupos.Select(g => g.Ids.Count));
        }

        [Fact]
        public void Filter_mode_makes_one_view_filter_per_value_and_paints_groups_without_value_element_by_element()
        {
            var app = Modelo(out var doc);
            var r = Coloreador.Escanear(app, new PeticionEscaneo { Nivel = NivelEscaneo.Todo, Parametro = "Partición" });

            // Partición has the values P1 and P2 plus one bar without a value. The expected result
            // is a filter for each value and element-by-element painting for the single no-value
            // bar.
            var apl = Coloreador.Aplicar(app.ActiveUIDocument, r.Escaneo.Grupos, r.Parametro!, ModoColoreado.Filtros, true);

            Assert.Equal(2, apl.Filtros);
            Assert.Equal(1, apl.PorElemento);
            Assert.Equal(2, doc.ActiveView.GetFilters().Count);

            // Resetting every scanned id returns an empty error and removes the view filters that
            // Aplicar added.
            Assert.Equal("", Coloreador.Restablecer(app.ActiveUIDocument, r.Escaneo.Grupos.SelectMany(g => g.Ids).ToList()));
            Assert.Empty(doc.ActiveView.GetFilters());
        }
    }
}
