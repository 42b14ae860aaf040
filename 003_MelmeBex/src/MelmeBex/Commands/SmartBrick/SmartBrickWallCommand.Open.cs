/*
 * Opens the brick-wall panel, from Execute or from the chat. After the suite service check, an
 * open panel is brought forward; otherwise an open model is required, and a single selected wall
 * prefills the panel with its axis and height (bricks then go into that wall). The panel is
 * modeless, so it is shown and kept in _window until it closes.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.BrickEdges;
using MelmeBex.Commands.Utilidades;
using MelmeBex.Localization;
using MelmeBex.UI.Views.SmartBrick;
using Diagnostics2;

namespace MelmeBex.Commands.SmartBrick
{
    public partial class SmartBrickWallCommand
    {
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                if (_window != null && _window.IsLoaded)
                {
                    _window.Activate();
                    if (_window.WindowState == System.Windows.WindowState.Minimized)
                        _window.WindowState = System.Windows.WindowState.Normal;
                    return Result.Succeeded;
                }

                var uidoc = uiApp.ActiveUIDocument;
                if (uidoc?.Document == null)
                {
                    Dialogs.Show("Evvilin", Lang.Get("Common_NoDocument"), null);
                    return Result.Cancelled;
                }

                // Un único muro seleccionado: el panel se abre sobre él.
                var ids = uidoc.Selection.GetElementIds();
                var muro = ids.Count == 1 ? uidoc.Document.GetElement(ids.First()) as Wall : null;
                _window = muro != null
                    ? new SmartBrickWallView(uiApp, BrickWallBuilder.BuildWallAxis(muro), muro.Id, BrickWallBuilder.GetWallHeightM(muro))
                    : new SmartBrickWallView(uiApp);
                _window.Closed += (s, e) => _window = null;
                UtilUi.Own(_window, uiApp);
                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Dialogs.Show(Lang.Get("Common_Error"), ex.Message, Dialogs.MessageIcon.Error);
                return Result.Failed;
            }
        }
    }
}
