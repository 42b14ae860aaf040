/*
 * Revit failure preprocessor that deletes every warning-severity message before the commit
 * finishes, so warning dialogs never appear; errors are left in place. It always returns Continue,
 * even on an empty list or an exception, and a failure to delete one warning is logged and skipped
 * so the remaining messages are still processed.
 */
using System;
using Autodesk.Revit.DB;

namespace MelmeBex.Helpers.RGNavigator
{
    /// <summary>
    /// Revit failure preprocessor that deletes all warnings so no dialogs are shown.
    /// </summary>
    internal sealed class SuppressAllFailures : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            try
            {
                var all = fa.GetFailureMessages();
                if (all == null || all.Count == 0) return FailureProcessingResult.Continue;

                foreach (var f in all)
                {
                    if (f == null) continue;
                    try
                    {
                        if (f.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(f);
                    }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "SuppressAllFailures.PreprocessFailures", ex); }
                }
                return FailureProcessingResult.Continue;
            }
            catch { return FailureProcessingResult.Continue; }
        }
    }
}
