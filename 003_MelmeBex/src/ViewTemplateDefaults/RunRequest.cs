/*
 * Carries one queued job: the document, its parameters, the mode, and the callback that receives
 * the matching result.
 */
using System;
using Autodesk.Revit.DB;

namespace ViewTemplateDefaults
{
    public class RunRequest
    {
        public PorticoParameters Parameters { get; set; }
        public Document Document { get; set; }
        public WallMode Mode { get; set; }
        public Action<WallResult2> WallCallback { get; set; }
        public Action<BuildResult> PorticoCallback { get; set; }
    }
}
