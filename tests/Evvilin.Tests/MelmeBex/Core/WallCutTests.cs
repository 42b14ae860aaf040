/*
 * Runs PurgeExternalHandler.Execute against a UIApplication, sometimes with an active document
 * holding one wall and one structural framing element. It reads the outcome only through the
 * OnDone and OnError callbacks. A finished run hands a WallCutReport to OnDone, while the stops
 * shown here arrive at OnError as bracketed keys.
 */
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ViewTemplateDefaults;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Core
{
    // Cutting walls with structural elements (PurgeExternalHandler, WallCutter).
    public class WallCutTests
    {
        /// <summary>
        /// The active UIDocument is set on the application, so the handler can reach the document
        /// from the app alone.
        /// </summary>
        private static (UIApplication app, Document doc) Session()
        {
            var doc = new Document();
            var app = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(doc) };
            return (app, doc);
        }

        private static Category Cat(BuiltInCategory bic) => new Category { Id = new ElementId(bic) };

        [Fact]
        public void Walls_the_host_does_not_let_be_cut_are_skipped_with_a_reason()
        {
            var (app, doc) = Session();
            doc.Add(new Wall { Name = "Muro", Category = Cat(BuiltInCategory.OST_Walls) });
            doc.Add(new FamilyInstance { Name = "Viga", Category = Cat(BuiltInCategory.OST_StructuralFraming) });
            WallCutReport hecho = null;
            string error = null;
            // No Options are given, so the handler runs with its defaults. The framing element is
            // the only candidate cutter, and the wall is expected to be counted as skipped with
            // exactly one reason.
            var handler = new PurgeExternalHandler { OnDone = r => hecho = r, OnError = e => error = e };

            handler.Execute(app);

            Assert.Null(error);
            Assert.NotNull(hecho);
            // The stand-in host allows no solid cut, so the wall is passed over, not cut.
            Assert.Equal(1, hecho.Skipped);
            Assert.Single(hecho.SkipReasons);
            Assert.Equal(0, hecho.WallsCut);
        }

        [Fact]
        public void Without_elements_of_the_chosen_category_nothing_is_cut_and_the_user_is_told()
        {
            var (app, doc) = Session();
            doc.Add(new Wall { Name = "Muro", Category = Cat(BuiltInCategory.OST_Walls) });
            doc.Add(new FamilyInstance { Name = "Viga", Category = Cat(BuiltInCategory.OST_StructuralFraming) });
            string error = null;
            bool hecho = false;
            // The chosen category is structural columns, and the document holds none. OnDone is
            // therefore never called, and the no-others key arrives at OnError instead.
            var handler = new PurgeExternalHandler
            {
                Options = new CategoryFilter { Categoria = BuiltInCategory.OST_StructuralColumns },
                OnDone = _ => hecho = true,
                OnError = e => error = e
            };

            handler.Execute(app);

            Assert.False(hecho);
            Assert.Equal("[PurgeErrNoOthers]", error);
        }

        [Fact]
        public void Without_an_open_document_the_handler_only_reports_it()
        {
            // No ActiveUIDocument is set, so the only outcome is the no-document key.
            var app = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            string error = null;
            new PurgeExternalHandler { OnError = e => error = e }.Execute(app);
            Assert.Equal("[PurgeErrNoDocument]", error);
        }
    }
}
