/*
 * Runs when the add-in's ExternalEvent is raised: Execute checks for an application, an active UI
 * document and its document, requires the document to be writable, and asks the user before
 * working on a model with no saved path. It then hands the document to
 * GridParameterWriter.ApplyGridParameters. A failed check records a step, shows an error or
 * warning dialog and returns without changes. Exceptions from the checks and the writer are caught
 * by type, logged through Diagnostics2.ErrorLogger.LogException and shown to the user.
 */
using System;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Resources;

namespace Addin.BrickPlacement
{
    /// <summary>Handler que aplica os parâmetros de grids no documento ativo via ExternalEvent</summary>
    internal class DocumentOperationHandler : IExternalEventHandler
    {
        /// <summary>
        /// Revit calls this in its API context once the ExternalEvent is raised, which is where
        /// changes to the document are allowed.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                // Progress steps go to LogException with the same first argument that Log2.Log
                // passes.
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5844());

                if (app == null)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5845());
                    ShowError(StringTable.PooledString5846(), StringTable.PooledString5847());
                    return;
                }

                // Without an active UI document there is no model to work on; this case gets its
                // own message before the document itself is checked.
                if (app.ActiveUIDocument == null)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5848());
                    ShowError(StringTable.PooledString5849(), StringTable.PooledString5850());
                    return;
                }

                Document? doc = app.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5851());
                    ShowError(StringTable.PooledString5852(), StringTable.PooledString5853());
                    return;
                }

                // A read-only document is reported as a warning rather than an error, and the
                // handler returns before the writer is created.
                if (doc.IsReadOnly)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5854());
                    ShowWarning(StringTable.PooledString5855(), StringTable.PooledString5856());
                    return;
                }

                // An empty or whitespace PathName means the model has never been saved to a file,
                // so the user must confirm before work continues.
                if (string.IsNullOrWhiteSpace(doc.PathName))
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5857());

                    var confirmDialog = new TaskDialog(StringTable.PooledString5858());
                    confirmDialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
                    confirmDialog.MainInstruction = StringTable.PooledString5859();
                    confirmDialog.MainContent = StringTable.PooledString5860();
                    confirmDialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
                    // No is the default button, so pressing Enter does not proceed.
                    confirmDialog.DefaultButton = TaskDialogResult.No;

                    TaskDialogResult resposta = confirmDialog.Show();
                    // Any answer other than Yes, including closing the dialog, ends the run
                    // without applying parameters.
                    if (resposta != TaskDialogResult.Yes)
                    {
                        Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5861());
                        return;
                    }
                }

                // The document title is recorded before the writer starts, so the log shows which
                // model was processed.
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5862() + doc.Title);

                var writer = new GridParameterWriter();
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5863());
                // Any exception from the writer goes straight to the catch blocks below; the step
                // after this call is recorded only on success.
                writer.ApplyGridParameters(doc);
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5864());
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancellation is logged with null in place of the exception and shown in a plain
                // OK dialog rather than through ShowError.
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5865(), StringTable.GetString5013(), null);
                TaskDialog.Show(StringTable.PooledString5866(), StringTable.PooledString5867(), TaskDialogCommonButtons.Ok);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                // Catch clauses are tried top to bottom, so Revit's own exception types are
                // handled before the general ones, and the Exception clause must stay last.
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5865(), StringTable.PooledString5868() + ex.Message, ex);
                ShowError(StringTable.PooledString5869(), StringTable.PooledString5870() + ex.Message);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5865(), StringTable.PooledString5871() + ex.Message, ex);
                ShowError(StringTable.PooledString5872(), StringTable.PooledString5873() + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                // This dialog shows fixed text only; the exception message goes to the log but not
                // to the user.
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5865(), StringTable.PooledString5874() + ex.Message, ex);
                ShowError(StringTable.PooledString5875(), StringTable.PooledString5876());
            }
            catch (IOException ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5865(), StringTable.PooledString5877() + ex.Message, ex);
                ShowError(StringTable.PooledString5878(), StringTable.PooledString5879() + ex.Message);
            }
            catch (NullReferenceException ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5865(), StringTable.PooledString5880() + ex.Message, ex);
                ShowError(StringTable.PooledString5881(), StringTable.PooledString5882() + ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure is logged twice: once with type name and message, once with
                // the stack trace.
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5865(), StringTable.PooledString5883() + ex.GetType().Name + StringTable.GetString1370() + ex.Message, ex);
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5865(), StringTable.PooledString5884() + ex.StackTrace, ex);

                var errorDialog = new TaskDialog(StringTable.PooledString5885());
                errorDialog.MainIcon = TaskDialogIcon.TaskDialogIconError;
                errorDialog.MainInstruction = StringTable.PooledString5886();
                // The main content shows only the short type name and the message; the full type
                // name, inner exception and stack trace go in the expandable section.
                errorDialog.MainContent = StringTable.PooledString5839() + ex.GetType().Name + StringTable.PooledString5887() + ex.Message;

                var details = new StringBuilder();
                details.AppendLine(StringTable.PooledString5888());
                details.AppendLine();
                details.AppendLine(StringTable.PooledString5889() + ex.GetType().FullName);
                details.AppendLine(StringTable.PooledString5840() + ex.Message);
                details.AppendLine();

                // Only the first inner exception is reported; deeper nesting is not walked.
                if (ex.InnerException != null)
                {
                    details.AppendLine(StringTable.PooledString5890());
                    details.AppendLine(StringTable.PooledString5891() + ex.InnerException.GetType().Name);
                    details.AppendLine(StringTable.PooledString5840() + ex.InnerException.Message);
                    details.AppendLine();
                }

                details.AppendLine(StringTable.PooledString5892());
                details.AppendLine(ex.StackTrace);

                errorDialog.ExpandedContent = details.ToString();
                errorDialog.Show();
            }
        }

        public string GetName() => StringTable.PooledString5893();

        /// <summary>
        /// Every failed check goes through here; if the TaskDialog cannot be built or shown, the
        /// catch falls back to Diagnostics2.Dialogs.MessageIcon with instruction and content joined
        /// into one string, and the dialog's own exception is dropped.
        /// </summary>
        private void ShowError(string instruction, string content)
        {
            try
            {
                var dialog = new TaskDialog(StringTable.PooledString5894());
                dialog.MainIcon = TaskDialogIcon.TaskDialogIconError;
                dialog.MainInstruction = instruction;
                dialog.MainContent = content;
                dialog.CommonButtons = TaskDialogCommonButtons.Ok;
                dialog.Show();
            }
            catch
            {
                Diagnostics2.Dialogs.ShowInfo(StringTable.PooledString5843(), instruction + StringTable.PooledString5837() + content, null);
            }
        }

        /// <summary>
        /// Same fallback pattern as ShowError, with a warning icon and the same title as the
        /// unsaved-model confirmation.
        /// </summary>
        private void ShowWarning(string instruction, string content)
        {
            try
            {
                var dialog = new TaskDialog(StringTable.PooledString5858());
                dialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
                dialog.MainInstruction = instruction;
                dialog.MainContent = content;
                dialog.CommonButtons = TaskDialogCommonButtons.Ok;
                dialog.Show();
            }
            catch
            {
                Diagnostics2.Dialogs.ShowInfo(StringTable.PooledString5895(), instruction + StringTable.PooledString5837() + content, null);
            }
        }
    }
}
