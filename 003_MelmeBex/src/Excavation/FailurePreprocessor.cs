/*
 * Filters Revit failure messages during a model change: warnings are deleted silently, while each
 * error's description text is collected in Errores.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Excavation;

/// Clase auxiliar que maneja errores y advertencias durante el procesamiento de documentos.
public sealed class FailurePreprocessor : IFailuresPreprocessor
{
    public List<string> Errores => _errores;

    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        bool tieneFallo = false;
        foreach (FailureMessageAccessor msg in failuresAccessor.GetFailureMessages())
        {
            if (msg.GetSeverity() == FailureSeverity.Warning)
                failuresAccessor.DeleteWarning(msg);
            else
            {
                tieneFallo = true;
                Errores.Add(msg.GetDescriptionText());
            }
        }
        // A single error rolls back the whole change; warnings alone let it continue.
        return tieneFallo? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
    }

    private readonly List<string> _errores = [];
}
