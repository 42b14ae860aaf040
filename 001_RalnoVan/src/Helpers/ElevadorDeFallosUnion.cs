/*
 * Failure preprocessor for the joining commands: warnings posted on commit are counted in Avisos
 * and deleted, so the commit goes through; errors are left to Revit.
 */
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    internal sealed class ElevadorDeFallosUnion : IFailuresPreprocessor
    {
        public int Avisos { get; private set; }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accesor)
        {
            foreach (FailureMessageAccessor falla in accesor.GetFailureMessages())
            {
                if (falla.GetSeverity() != FailureSeverity.Warning) continue;
                Avisos++;
                accesor.DeleteWarning(falla);
            }
            return FailureProcessingResult.Continue;
        }
    }
}
