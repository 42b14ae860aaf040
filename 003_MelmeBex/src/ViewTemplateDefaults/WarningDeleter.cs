/*
 * Hooks into a transaction's commit to delete every warning, counting each one, and to apply the
 * standard resolution to any other failure that has one.
 */
using Autodesk.Revit.DB;

namespace ViewTemplateDefaults;

public sealed class WarningDeleter : IFailuresPreprocessor
{
    public int Avisos { get; private set; }

    /// <summary>
    /// Call before the transaction commits, and keep the returned instance to read Avisos
    /// afterwards.
    /// </summary>
    public static WarningDeleter Attach(Transaction transaction)
    {
        var preprocessor = new WarningDeleter();
        var failureHandlingOptions = transaction.GetFailureHandlingOptions();
        failureHandlingOptions.SetFailuresPreprocessor(preprocessor);
        // Also clears pending failures when the transaction rolls back.
        failureHandlingOptions.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(failureHandlingOptions);
        return preprocessor;
    }

    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        var hasUnresolved = false;
        var failureMessages = failuresAccessor.GetFailureMessages();
        foreach (FailureMessageAccessor item in failureMessages)
        {
            if (item.GetSeverity() == FailureSeverity.Warning)
            {
                failuresAccessor.DeleteWarning(item);
                Avisos++;
            }
            else if (item.HasResolutions())
            {
                failuresAccessor.ResolveFailure(item);
                hasUnresolved = true;
            }
        }

        // ProceedWithCommit makes Revit check failures again after resolutions were applied;
        // Continue means only warnings were handled.
        return hasUnresolved ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
    }
}
