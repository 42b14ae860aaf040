/*
 * Runs ModelAnalyzer and AutoFixService on in-memory documents. An identical-instances warning
 * comes back as an issue that can be fixed automatically, and fixing it deletes the second element
 * the warning names. The unused-view check and the unused-view cleanup both leave alone sheets,
 * views placed through viewports and schedules placed on sheets. The async calls are waited on
 * synchronously with GetAwaiter().GetResult().
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Services.Chat;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Chat
{
    public class AutoFixTests
    {
        [Fact]
        public void AnIdenticalInstancesWarningIsFoundAndTheCopyDeleted()
        {
            var doc = new Document();
            var primero = doc.Add(new Wall());
            var copia = doc.Add(new Wall());
            // The warning lists the two walls in this order; the fix is expected to keep the first
            // and delete the second.
            doc.Warnings.Add(new FailureMessage("There are identical instances in the same place.", new[] { primero.Id, copia.Id }));
            var ui = new UIApplication(new Application());

            // Performance and standards checks are off, so the warning should be the only issue.
            var analisis = new ModelAnalyzer(doc, ui).AnalyzeModelAsync(includePerformance: false, includeStandards: false)
                .GetAwaiter().GetResult();
            var problema = Assert.Single(analisis.Issues);
            Assert.Equal(IssueCategory.Warning, problema.Category);
            Assert.True(problema.CanAutoFix);

            // With duplicate, unused-view and purge fixes off, the single result comes from the
            // warning issue, and its ModifiedElementIds hold only the integer id of the deleted
            // copy.
            var arreglos = new AutoFixService(doc, ui).ApplyAutoFixesAsync(analisis.Issues,
                fixDuplicates: false, fixUnusedViews: false, purgeUnused: false).GetAwaiter().GetResult();

            var arreglo = Assert.Single(arreglos);
            Assert.True(arreglo.Success, arreglo.ErrorMessage);
            Assert.Equal(new[] { copia.Id.IntegerValue }, arreglo.ModifiedElementIds.ToArray());
            Assert.NotNull(doc.GetElement(primero.Id));
            Assert.Null(doc.GetElement(copia.Id));
        }

        [Fact]
        public void SheetsAndTheSchedulesOnThemAreNotReportedAsUnusedViews()
        {
            // Eleven sheets, each showing one plan through a viewport and one schedule.
            var doc = new Document();
            // Eleven sheets, eleven plans and eleven schedules. Plans are placed through Viewport
            // and schedules through ScheduleSheetInstance, so both kinds of link must count as
            // use.
            for (int i = 1; i <= 11; i++)
            {
                var hoja = doc.Add(new ViewSheet { Name = "Hoja " + i, SheetNumber = "A" + (100 + i), ViewType = ViewType.DrawingSheet });
                var planta = doc.Add(new ViewPlan { Name = "Nivel " + i });
                doc.Add(new Viewport { SheetId = hoja.Id, ViewId = planta.Id });
                var tabla = doc.Add(new ViewSchedule { Name = "Tabla " + i, ViewType = ViewType.Schedule });
                doc.Add(new ScheduleSheetInstance { ScheduleId = tabla.Id, OwnerViewId = hoja.Id });
            }

            // Performance checks are on and standards checks off; the unused-views issue is
            // recognised by the end of its title.
            var analisis = new ModelAnalyzer(doc, new UIApplication(new Application())).AnalyzeModelAsync(includePerformance: true, includeStandards: false)
                .GetAwaiter().GetResult();

            Assert.DoesNotContain(analisis.Issues, i => i.Title.EndsWith("vistas no utilizadas"));
        }

        [Fact]
        public void UnusedViewRemovalKeepsSheetsAndWhatTheyShow()
        {
            var doc = new Document();
            var hoja = doc.Add(new ViewSheet { Name = "Planta", SheetNumber = "A101", ViewType = ViewType.DrawingSheet });
            var colocada = doc.Add(new ViewPlan { Name = "Nivel 1" });
            doc.Add(new Viewport { SheetId = hoja.Id, ViewId = colocada.Id });
            var tabla = doc.Add(new ViewSchedule { Name = "Puertas", ViewType = ViewType.Schedule });
            doc.Add(new ScheduleSheetInstance { ScheduleId = tabla.Id, OwnerViewId = hoja.Id });
            // Nivel 2 is the only view on no sheet, so it alone must be removed.
            var suelta = doc.Add(new ViewPlan { Name = "Nivel 2" });

            // The issue list is empty and only fixUnusedViews is on, so the cleanup finds unused
            // views in the document itself rather than in the reported issues.
            new AutoFixService(doc, new UIApplication(new Application())).ApplyAutoFixesAsync(new List<ModelIssue>(),
                fixWarnings: false, fixDuplicates: false, fixUnusedViews: true, purgeUnused: false).GetAwaiter().GetResult();

            Assert.NotNull(doc.GetElement(hoja.Id));
            Assert.NotNull(doc.GetElement(colocada.Id));
            Assert.NotNull(doc.GetElement(tabla.Id));
            Assert.Null(doc.GetElement(suelta.Id));
        }
    }
}
