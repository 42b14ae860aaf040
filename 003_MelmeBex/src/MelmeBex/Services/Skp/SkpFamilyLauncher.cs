/*
 * Holds the handler and ExternalEvent pair App registers for turning a SketchUp file into a
 * family on Revit's thread. The job queue (SkpJob, Queue) comes with SkpToFamilyService, which is
 * not in the build yet.
 */
using Autodesk.Revit.UI;

namespace MelmeBex.Services.Skp
{
    public static class SkpFamilyLauncher
    {
        public static SkpFamilyLoaderHandler? Handler { get; set; }
        public static ExternalEvent? Event { get; set; }
    }
}
