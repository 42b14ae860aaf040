/*
 * External event handler that ViewTemplateManager.EnsureHandlers registers for creating view
 * templates. The creation itself is DocumentCache/ViewTemplateService, which is not in the build
 * yet; the handler carries only what App's start needs.
 */
using Autodesk.Revit.UI;

namespace MelmeBex.Commands.ViewTemplates
{
    public class TemplateCreationHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
        }

        public string GetName() => nameof(TemplateCreationHandler);
    }
}
