/*
 * External event handler that ViewTemplateManager.EnsureHandlers registers for analysing and
 * creating a view set. The work is DocumentCache/ViewTemplateService, which is not in the build
 * yet; the handler carries only what App's start needs.
 */
using Autodesk.Revit.UI;

namespace MelmeBex.Commands.ViewTemplates
{
    public class JuegoDeVistasHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
        }

        public string GetName() => nameof(JuegoDeVistasHandler);
    }
}
