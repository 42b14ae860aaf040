/*
 * Failures preprocessor that only records: the ids of the elements in failing errors (Culpables)
 * and the first error text (Motivo). Warnings are deleted; errors are left so the commit fails
 * and the caller can retry without the culprits.
 */
using System.Collections.Generic;
using Annotations;
using Autodesk.Revit.DB;

namespace Addin.BrickPlacement
{
    public sealed class FailureCollector : IFailuresPreprocessor
    {
        public HashSet<long> Culpables { get; } = new HashSet<long>();

        public string Motivo { get; private set; } = string.Empty;

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            foreach (FailureMessageAccessor f in failuresAccessor.GetFailureMessages())
            {
                if (f.GetSeverity() == FailureSeverity.Warning) { failuresAccessor.DeleteWarning(f); continue; }
                if (Motivo.Length == 0) Motivo = f.GetDescriptionText() ?? string.Empty;
                foreach (ElementId id in f.GetFailingElementIds() ?? new List<ElementId>())
                    Culpables.Add(ModelExtensions.ElementIdToLong(id));
            }
            return FailureProcessingResult.Continue;
        }
    }
}
