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
            doc.Warnings.Add(new FailureMessage("There are identical instances in the same place.", new[] { primero.Id, copia.Id }));
            var ui = new UIApplication(new Application());

            var analisis = new ModelAnalyzer(doc, ui).AnalyzeModelAsync(includePerformance: false, includeStandards: false)
                .GetAwaiter().GetResult();
            var problema = Assert.Single(analisis.Issues);
            Assert.Equal(IssueCategory.Warning, problema.Category);
            Assert.True(problema.CanAutoFix);

            var arreglos = new AutoFixService(doc, ui).ApplyAutoFixesAsync(analisis.Issues,
                fixDuplicates: false, fixUnusedViews: false, purgeUnused: false).GetAwaiter().GetResult();

            var arreglo = Assert.Single(arreglos);
            Assert.True(arreglo.Success, arreglo.ErrorMessage);
            Assert.Equal(new[] { copia.Id.IntegerValue }, arreglo.ModifiedElementIds.ToArray());
            Assert.NotNull(doc.GetElement(primero.Id));
            Assert.Null(doc.GetElement(copia.Id));
        }
    }
}
