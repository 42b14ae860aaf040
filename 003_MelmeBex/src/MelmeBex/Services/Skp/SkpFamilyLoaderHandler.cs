/*
 * External event handler App registers for the SketchUp-to-family conversion. Its work is
 * SkpToFamilyService.CreateFamily, which is not in the build yet; until then no job is queued.
 */
using Autodesk.Revit.UI;

namespace MelmeBex.Services.Skp
{
    public class SkpFamilyLoaderHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
        }

        public string GetName() => nameof(SkpFamilyLoaderHandler);
    }
}
