/*
 * Checks UnusedElementFinder against a small Document. CollectUnused must list only the families,
 * types, views, view templates and filters that nothing references, each tagged with its kind, and
 * it must honour the group switches in PurgeOptions. DeleteElements must report how many ids it
 * removed and how many remain. The identity lambda k => k is passed as the last argument, so the
 * discipline comes back as its raw key, and that key is what the assertions compare.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Excavation;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Core
{
    // The model purge (PurgaModelo): what counts as unused, and the deletion it reports.
    public class PurgeModelTests
    {
        [Fact]
        public void Unused_families_types_views_templates_and_filters_are_listed_and_used_ones_are_not()
        {
            // Mesa has type A placed by an instance and type B unplaced. Silla has one unplaced
            // type, C. The whole family Silla is listed as unused, but the five-item count shows
            // that C is not listed on its own as well.
            var doc = new Document();
            var mesa = doc.Add(new Family { Name = "Mesa" });
            var mesaA = doc.Add(new FamilySymbol { Name = "A", Family = mesa });
            doc.Add(new FamilySymbol { Name = "B", Family = mesa });
            doc.Add(new FamilyInstance { TypeId = mesaA.Id });
            var silla = doc.Add(new Family { Name = "Silla" });
            doc.Add(new FamilySymbol { Name = "C", Family = silla });

            // T1 is used because Planta 1 names it as its template, while no view points at T2.
            var plantillaUsada = doc.Add(new ViewPlan { Name = "T1", IsTemplate = true });
            doc.Add(new ViewPlan { Name = "T2", IsTemplate = true });
            // Planta 1 is kept by its viewport on sheet A-101, and Planta 3 by being the active
            // view of the UIDocument. Planta 2 is on neither, so it is the only unused view.
            var enHoja = doc.Add(new ViewPlan { Name = "Planta 1", ViewTemplateId = plantillaUsada.Id });
            doc.Add(new ViewPlan { Name = "Planta 2", Discipline = ViewDiscipline.Structural });
            var activa = doc.Add(new ViewPlan { Name = "Planta 3" });
            var hoja = doc.Add(new ViewSheet { Name = "A-101" });
            doc.Add(new Viewport { SheetId = hoja.Id, ViewId = enHoja.Id });
            var filtroUsado = doc.Add(new ParameterFilterElement { Name = "F1" });
            doc.Add(new ParameterFilterElement { Name = "F2" });
            // Adding F1 to a view is what makes it used; F2 is attached nowhere.
            enHoja.AddFilter(filtroUsado.Id);
            var uidoc = new UIDocument(doc) { ActiveView = activa };

            var items = UnusedElementFinder.CollectUnused(doc, uidoc, new PurgeOptions(), k => k);

            // ToDictionary throws on a repeated name, so this step also checks that no element is
            // listed twice.
            var porNombre = items.ToDictionary(i => i.Nombre, i => i.Tipo);
            Assert.Equal(UnusedKinds.ItemKind.Familia, porNombre["Silla"]);
            Assert.Equal(UnusedKinds.ItemKind.Tipo, porNombre["B"]);
            Assert.Equal(UnusedKinds.ItemKind.Vista, porNombre["Planta 2"]);
            Assert.Equal(UnusedKinds.ItemKind.PlantillaVista, porNombre["T2"]);
            Assert.Equal(UnusedKinds.ItemKind.Filtro, porNombre["F2"]);
            Assert.Equal(5, items.Count);   // Mesa, A, Planta 1, Planta 3 (active), the sheet, T1 and F1 stay
            // The Structural discipline given to Planta 2 surfaces as this key because the
            // translator returns its input unchanged.
            Assert.Equal("PM_DiscStructural", items.Single(i => i.Nombre == "Planta 2").Disciplina);
        }

        [Fact]
        public void Switched_off_groups_are_not_searched()
        {
            var doc = new Document();
            var silla = doc.Add(new Family { Name = "Silla" });
            doc.Add(new FamilySymbol { Name = "C", Family = silla });
            doc.Add(new ViewPlan { Name = "Planta 2" });

            // Families, templates and filters are switched off, so only views are searched. The
            // unused family Silla is therefore not reported, and Planta 2 is the single item.
            var items = UnusedElementFinder.CollectUnused(doc, new UIDocument(doc),
                new PurgeOptions { Familias = false, Plantillas = false, Filtros = false }, k => k);

            Assert.Equal("Planta 2", Assert.Single(items).Nombre);
            // With no document and no UI document, the finder returns an empty list rather than
            // throwing.
            Assert.Empty(UnusedElementFinder.CollectUnused(null, null, new PurgeOptions(), k => k));
        }

        [Fact]
        public void Deletion_counts_what_went_and_skips_ids_already_gone()
        {
            var doc = new Document();
            var a = doc.Add(new ViewPlan { Name = "Planta 2" });
            var b = doc.Add(new ParameterFilterElement { Name = "F2" });
            // No element added to this document carries this id, so it shows how an absent id is
            // handled within a batch.
            var ausente = new ElementId(999L);

            // The tuple is (deleted, remaining). Both existing ids go and nothing is left over,
            // while the absent id adds to neither count.
            var (borrados, quedan) = UnusedElementFinder.DeleteElements(doc, new List<ElementId> { a.Id, b.Id, ausente });

            Assert.Equal(2, borrados);
            Assert.Equal(0, quedan);
            Assert.Null(doc.GetElement(a.Id));
        }
    }
}
