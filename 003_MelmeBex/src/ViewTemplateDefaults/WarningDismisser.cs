/*
 * Lets a transaction commit without warning dialogs: the warnings its work raises are deleted
 * before the commit ends, and errors are left for the host to report.
 */
using Autodesk.Revit.DB;

namespace ViewTemplateDefaults
{
    public static class WarningDismisser
    {
        public static void ApplyWarningHandling(Transaction transaction)
        {
            if (transaction == null) return;
            FailureHandlingOptions opciones = transaction.GetFailureHandlingOptions();
            opciones.SetFailuresPreprocessor(new MelmeBex.Helpers.RGNavigator.SuppressAllFailures());
            transaction.SetFailureHandlingOptions(opciones);
        }
    }
}
