/*
 * Opens the AI chat window, either from this button's Execute or from any caller holding a
 * UIApplication, through the static OpenFromUiApp. The suite service is checked first; the chat
 * window hides instead of closing, so a window already built is shown and brought forward again.
 * The external events the chat raises into the host (its command handler and the SoffIA bridge
 * handler) are created here, in the host's API context, once per session.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Agent.Interop;
using MelmeBex.Helpers.Chat;
using MelmeBex.Localization;
using MelmeBex.Services.SoffIA;
using MelmeBex.UI.Views;
using Diagnostics2;
using ViewTemplateDefaults;

namespace MelmeBex.Commands.Chat
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class PushButton : IExternalCommand
    {
        // Referencia a la ventana para evitar duplicados
        private static ChatWindow _currentWindow;
        private static ExternalEvent _externalEvent;
        private static RevitExternalEventHandler _externalEventHandler;

        /// <summary>Handler of the SoffIA bridge, created with the first window.</summary>
        internal static SoffIARevitHandler SoffIAHandler { get; private set; }

        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            Result result = OpenFromUiApp(commandData.Application, out string msg);
            // An empty message from OpenFromUiApp leaves the host's message unchanged.
            if (!string.IsNullOrEmpty(msg)) message = msg;
            return result;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            try
            {
                if (!SuiteServiceHost.IsServiceActive)
                {
                    SuiteServiceHost.ShowPortal();
                    if (!SuiteServiceHost.IsServiceActive)
                    {
                        return Result.Cancelled;
                    }
                }

                // The chat reads the model's levels off the host's thread, so they are cached here.
                ChatBotContextOptimizer.Instance.UpdateFromDocument(uiApp.ActiveUIDocument?.Document);

                // Si la ventana ya existe (oculta o minimizada), traerla al frente
                if (_currentWindow != null)
                {
                    _currentWindow.Show();
                    if (_currentWindow.WindowState == System.Windows.WindowState.Minimized)
                        _currentWindow.WindowState = System.Windows.WindowState.Normal;
                    _currentWindow.Activate();
                    _currentWindow.AsegurarVozSiSeMuestra();
                    return Result.Succeeded;
                }

                if (_externalEventHandler == null)
                {
                    _externalEventHandler = new RevitExternalEventHandler();
                    _externalEvent = ExternalEvent.Create(_externalEventHandler);
                }
                if (SoffIAHandler == null) SoffIAHandler = new SoffIARevitHandler(uiApp);

                _currentWindow = new ChatWindow(uiApp, _externalEvent, _externalEventHandler);
                _currentWindow.Closed += (s, e) => _currentWindow = null;
                // Modeless: the chat raises its work into the host through the external events.
                _currentWindow.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Dialogs.Show("Error", "Error:\n" + ex.Message, null);
                return Result.Failed;
            }
        }
    }
}
