/*
 * Checks the chat's task bundles from start to finish: a discipline factory registers them, the
 * bundle manager looks one up by command code and runs it through an external event, and the test
 * then inspects the document it changed. Run pairs each bundle call with a background loop that
 * raises pending external events every 20 ms, so the awaited result can complete on the test
 * thread. That loop is cancelled and joined before any assertion. The validation and workload
 * tests call a bundle directly on a document, with no event or loop.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Chat;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Chat
{
    // The chat's task bundles: registered by their discipline factory, run by the bundle manager
    // through the external event, as the chat window runs them; the stand-in host runs raised
    // events as Revit does when idle.
    public class ChatBundleTests
    {
        /// <summary>
        /// The event is created from the same handler that is passed to the manager. The loop
        /// starts before the call and is stopped in finally even when the bundle throws, so no loop
        /// outlives the test.
        /// </summary>
        private static BundleExecutionResult Run(string bundle, UIApplication app)
        {
            var handler = new RevitExternalEventHandler();
            var evento = ExternalEvent.Create(handler);
            using (var fin = new CancellationTokenSource())
            {
                var host = Task.Run(() => { while (!fin.IsCancellationRequested) { ExternalEvent.RunPending(app); Thread.Sleep(20); } });
                try { return TasksBundleManager.ExecuteBundleAsync(bundle, app, evento, handler).GetAwaiter().GetResult(); }
                finally { fin.Cancel(); host.Wait(); }
            }
        }

        [Fact]
        public void TheStructuralViewsBundleMakesOnePlanPerLevel()
        {
            // Registration comes before the lookup. The Contains check proves the code is listed
            // under DISCIPLINE_STRUCTURE before Run resolves it by that code.
            StructureBundlesFactory.RegisterAllBundles();
            Assert.Contains(TasksBundleManager.GetBundlesByDiscipline("DISCIPLINE_STRUCTURE"), b => b.CommandCode == "BUNDLE_STRUCT_CREATE_VIEWS_BY_LEVEL");

            var doc = new Document();
            doc.Add(new Level { Name = "Nivel 1", Elevation = 0 });
            doc.Add(new Level { Name = "Nivel 2", Elevation = 10 });
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            // With levels at elevations 0 and 10, success must report two items and leave exactly
            // two plans. The plan names are sorted before comparing, so creation order does not
            // matter.
            var resultado = Run("BUNDLE_STRUCT_CREATE_VIEWS_BY_LEVEL", app);

            Assert.True(resultado.Success, resultado.Message);
            Assert.Equal(2, resultado.SuccessfulItems);
            Assert.Equal(new[] { "Estructural - Nivel 1", "Estructural - Nivel 2" },
                new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Select(v => v.Name).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void ABundleRefusesAModelWithoutLevels()
        {
            // Only validation runs, on a document holding no levels, so no event loop is needed.
            // CanExecute being false is the refusal.
            var validacion = new CreateStructuralViewsByLevelBundle().ValidateAsync(new Document()).GetAwaiter().GetResult();
            Assert.False(validacion.CanExecute);
        }

        [Fact]
        public void TheWallEstimatesCountWallsBesideAnInPlaceWall()
        {
            var muros = new Category { Id = new ElementId(BuiltInCategory.OST_Walls) };
            var doc = new Document();
            doc.Add(new Wall { Category = muros, WallType = new WallType { Function = WallFunction.Exterior } });
            doc.Add(new Wall { Category = muros, WallType = new WallType { Function = WallFunction.Interior } });
            // A wall modelled in place is a family instance in the walls category.
            doc.Add(new FamilyInstance { Category = muros });

            // Each estimate counts only the Wall whose type has its function: the exterior and
            // interior walls split one each. The in-place family instance, although in the walls
            // category, adds to neither count.
            Assert.Equal(1, new DimensionExteriorWallsBundle().EstimateWorkloadAsync(doc).GetAwaiter().GetResult());
            Assert.Equal(1, new DimensionInteriorWallsBundle().EstimateWorkloadAsync(doc).GetAwaiter().GetResult());
        }

        [Fact]
        public void TheWholeStructureDimensionBundleAlsoDimensionsTheFoundations()
        {
            // Registering makes BUNDLE_STRUCT_DIM_ALL resolvable by its code inside Run.
            StructureBundlesFactory.RegisterAllBundles();
            var doc = new Document();
            doc.Add(new ViewPlan { Name = "Cimentación" });
            var zapata = doc.Add(new FamilySymbol());
            foreach (var punto in new[] { new XYZ(0, 0, 0), new XYZ(20, 0, 0) })
            {
                // Two foundations of one type, 20 apart along X, each carry a reference to
                // themselves. With the plan, these are all the model holds, so the single
                // dimension asserted below has only them to come from.
                var cimiento = doc.Add(new FamilyInstance { Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralFoundation) }, TypeId = zapata.Id, Location = new LocationPoint(punto) });
                cimiento.References.Add(new Reference(cimiento));
            }
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var resultado = Run("BUNDLE_STRUCT_DIM_ALL", app);

            Assert.True(resultado.Success, resultado.Message);
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Dimension)));
        }
    }
}
