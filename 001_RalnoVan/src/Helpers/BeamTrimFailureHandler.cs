/*
 * Failure preprocessor for CmdTrimBeams: warnings posted while the beams are split (joins, short
 * pieces) are deleted so the commit goes through; errors are left to Revit.
 */
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    internal sealed class BeamTrimFailureHandler : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accesor)
        {
            foreach (FailureMessageAccessor falla in accesor.GetFailureMessages())
            {
                if (falla.GetSeverity() == FailureSeverity.Warning)
                    accesor.DeleteWarning(falla);
            }
            return FailureProcessingResult.Continue;
        }
    }
}
