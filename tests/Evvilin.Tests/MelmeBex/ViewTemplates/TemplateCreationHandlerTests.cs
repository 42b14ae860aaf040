/*
 * Checks two pieces of view-template code: TemplateCreationHandler run on a document that has no
 * levels, and the view kinds that ViewTemplateService assigns.
 */
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Commands.ViewTemplates;
using MelmeBex.Models.ViewTemplates;
using Xunit;

namespace Evvilin.Tests.MelmeBex.ViewTemplates
{
    public class TemplateCreationHandlerTests
    {
        [Fact]
        public void Execute_OnDocumentWithoutLevels_ReportsErrorsInSummary()
        {
            var doc = new Document { Title = "Plantillas" };
            var uiApp = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(doc) };
            ResumenPlantillas resumen = null;
            string error = null;
            // OnCompleted and OnError only record what they receive, which lets the test tell
            // which path the handler took.
            var handler = new TemplateCreationHandler
            {
                TemplatesToCreate = new List<ViewTemplateConfiguration> { new ViewTemplateConfiguration("Arquitectura", TemplateDiscipline.Architecture) },
                OnCompleted = r => resumen = r,
                OnError = e => error = e
            };

            handler.Execute(uiApp);

            // The missing levels must show up as errors inside the summary passed to OnCompleted,
            // not as a call to OnError.
            Assert.Null(error);
            Assert.NotNull(resumen);
            Assert.True(resumen.ConErrores);
        }
    }
}

namespace Evvilin.Tests.MelmeBex.ViewTemplates
{
    public class ViewTemplateServiceKindTests
    {
        [Fact]
        public void GetViewKind_CountsEngineeringPlansAsPlansAndSkipsTemplates()
        {
            // An engineering plan counts as a plan view, while a template, even of a floor plan,
            // gets no kind at all.
            Assert.Equal(TipoVista.Planta, DocumentCache.ViewTemplateService.GetViewKind(new View { ViewType = ViewType.EngineeringPlan }));
            Assert.Null(DocumentCache.ViewTemplateService.GetViewKind(new View { ViewType = ViewType.FloorPlan, IsTemplate = true }));
        }
    }
}
