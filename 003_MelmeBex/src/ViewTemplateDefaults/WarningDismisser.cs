/*
 * Written from its callers (CeilingBuilder2, WallFinBuilder, ViewportSplitter, AsistenteViewTemplates,
 * ViewTemplateService): ApplyWarningHandling is called right after Transaction.Start and makes the
 * transaction delete warnings silently, so a batch of changes is not stopped by warning dialogs.
 */
using Autodesk.Revit.DB;

namespace ViewTemplateDefaults
{
    internal static class WarningDismisser
    {
        public static void ApplyWarningHandling(Transaction transaction)
        {
            FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new WarningSwallower());
            options.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(options);
        }

        private sealed class WarningSwallower : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                foreach (FailureMessageAccessor msg in a.GetFailureMessages())
                {
                    if (msg.GetSeverity() == FailureSeverity.Warning)
                        a.DeleteWarning(msg);
                }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
