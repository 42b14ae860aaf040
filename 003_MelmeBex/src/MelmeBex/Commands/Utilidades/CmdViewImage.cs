/*
 * Exports the active graphic view to an image file in one of two ways chosen in an options window.
 * One is a screen region captured through ImageCapture; the other is the view's visible region
 * exported through the document's image export. Schedules and the project browser are refused
 * before any window opens. For the full export, the detail level can be raised to fine in its own
 * transaction and is always put back afterwards. Errors are shown and logged, and the command then
 * reports Cancelled rather than Failed.
 */
using System;
using System.IO;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.UI.Views;
using Diagnostics2;
using Lang = MelmeBex.Localization.Lang;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Exporta la vista activa a imagen: completa (ExportImage) o recortada a una
    /// zona elegida en pantalla (ImageCapture).
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdViewImage : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            // No busy indicator is opened here; Completa opens one only around the export itself.
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive) return Result.Cancelled;
            }
            try
            {
                var uiapp = commandData.Application;
                var doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null) return Result.Cancelled;

                var view = doc.ActiveView;
                if (view == null || view.ViewType == ViewType.Schedule
                    || view.ViewType == ViewType.ProjectBrowser)
                {
                    Dialogs.Show(Lang.Get("Util_ViewImage"), Lang.Get("Util_ViewImage_NeedGraphic"), null);
                    return Result.Cancelled;
                }

                var ventana = new ViewImageWindow();
                var hwnd = uiapp.MainWindowHandle;
                if (hwnd != IntPtr.Zero) new WindowInteropHelper(ventana).Owner = hwnd;
                // Closing the options window without confirming cancels before any file dialog.
                if (ventana.ShowDialog() != true) return Result.Cancelled;

                return ventana.Recortar ? Recorte(view, ventana) : Completa(doc, view, ventana);
            }
            catch (Exception ex)
            {
                Dialogs.Show(Lang.Get("Util_ViewImage"),
                    string.Format(Lang.Get("VI_Error"), ex.Message), Dialogs.MessageIcon.Error);
                ErrorLogger.Error("Utilidades", "CmdViewImage.Execute", ex.Message, ex);
                return Result.Cancelled;
            }
        }

        // ---------- Recorte de una zona de pantalla ----------
        private static Result Recorte(View view, ViewImageWindow opts)
        {
            // Bitmap primero: si no hay captura, no se abre ningún diálogo de guardado.
            using var bmp = ImageCapture.CapturarZona();
            if (bmp == null) return Result.Cancelled;

            // The suggested name is the sanitized view name plus the chosen extension, and the
            // filter offers only that format.
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = FilterFor(opts.Extension),
                FileName = Sanitize(view.Name) + "." + opts.Extension,
                AddExtension = true
            };
            if (sfd.ShowDialog() != true) return Result.Cancelled;

            ImageCapture.GuardarJpg(bmp, sfd.FileName, opts.Extension);

            // The bitmap is still usable here because the using declaration disposes it only when
            // the method returns; the message gives its pixel size and the file name.
            Dialogs.Show(Lang.Get("Util_ViewImage"),
                string.Format(Lang.Get("VI_SnipDone"), bmp.Width, bmp.Height, Path.GetFileName(sfd.FileName)),
                Dialogs.MessageIcon.Information);
            return Result.Succeeded;
        }

        // ---------- Imagen de la vista completa (ExportImage) ----------
        private static Result Completa(Document doc, View view, ViewImageWindow opts)
        {
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = FilterFor(opts.Extension),
                FileName = Sanitize(view.Name) + "." + opts.Extension,
                AddExtension = true
            };
            if (sfd.ShowDialog() != true) return Result.Cancelled;

            // The extension is removed because the export's file type supplies it; for
            // C:\out\Planta.png the path passed on is C:\out\Planta.
            var path = Path.Combine(Path.GetDirectoryName(sfd.FileName),
                                    Path.GetFileNameWithoutExtension(sfd.FileName));
            // Exports the current visible region fitted to the page, at 600 dpi when HighDpi is
            // set and 300 otherwise, with PixelSize applied along FitDirection.
            var opcs = new ImageExportOptions
            {
                ExportRange = ExportRange.VisibleRegionOfCurrentView,
                FilePath = path,
                HLRandWFViewsFileType = opts.FileType,
                ShadowViewsFileType = opts.FileType,
                ImageResolution = opts.HighDpi ? ImageResolution.DPI_600 : ImageResolution.DPI_300,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = opts.PixelSize,
                FitDirection = opts.Direction
            };

            using (ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // Restaurar runs in finally, so a detail level raised for the export is set back
                // even when the export throws.
                var detalleOriginal = Afinar(doc, view, opts.FineDetail);
                try { doc.ExportImage(opcs); }
                finally { Restaurar(doc, view, detalleOriginal); }
            }

            Dialogs.Show(Lang.Get("Util_ViewImage"),
                string.Format(Lang.Get("VI_Done"), opts.PixelSize, Path.GetDirectoryName(sfd.FileName)),
                Dialogs.MessageIcon.Information);
            return Result.Succeeded;
        }

        // Detalle fino de forma segura: devuelve el nivel original para poder restaurarlo.
        private static ViewDetailLevel? Afinar(Document doc, View view, bool detalleFino)
        {
            // Returns null when fine detail is not wanted, is already set, or the change did not
            // commit or threw; null tells Restaurar there is nothing to undo.
            if (!detalleFino || view.DetailLevel == ViewDetailLevel.Fine) return null;
            try
            {
                using var tx = new Transaction(doc, "Vista a Imagen — detalle fino");
                tx.Start();
                var original = view.DetailLevel;
                view.DetailLevel = ViewDetailLevel.Fine;
                return tx.Commit() == TransactionStatus.Committed ? original : (ViewDetailLevel?)null;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Utilidades", "CmdViewImage.Afinar", ex);
                return null;
            }
        }

        private static void Restaurar(Document doc, View view, ViewDetailLevel? original)
        {
            // The restore uses its own transaction, and a failure is only logged, so it cannot
            // replace an exception thrown by the export.
            if (original == null) return;
            try
            {
                using var tx = new Transaction(doc, "Vista a Imagen — restaurar detalle");
                tx.Start();
                view.DetailLevel = original.Value;
                tx.Commit();
            }
            catch (Exception ex) { ErrorLogger.LogException("Utilidades", "CmdViewImage.Restaurar", ex); }
        }

        /// <summary>
        /// Any extension other than jpg or tif gets the PNG filter.
        /// </summary>
        private static string FilterFor(string ext) => ext switch
        {
            "jpg" => "JPEG|*.jpg",
            "tif" => "TIFF|*.tif",
            _ => "PNG|*.png"
        };

        /// <summary>
        /// Replaces each character that is invalid in file names with an underscore, so Planta 1/2
        /// becomes Planta 1_2; a blank result falls back to Vista.
        /// </summary>
        private static string Sanitize(string s)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return string.IsNullOrWhiteSpace(s) ? "Vista" : s.Trim();
        }
    }
}
