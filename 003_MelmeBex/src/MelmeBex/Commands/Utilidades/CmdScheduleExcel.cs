/*
 * Lists the model's schedule views, lets the user pick which to export and with which options,
 * reads each picked schedule into data, and hands the data to the exporter to write a workbook. It
 * then reports the number of sheets, the number of rows and the file name, and opens the file on
 * request. Here the licence check runs before the busy indicator, and the indicator wraps only the
 * reading and the export, so the dialogs never run beneath it. The suggested path and the project
 * name are computed before the picker window opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Annotations;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using ViewTemplateDefaults;
using Dialogs = Diagnostics2.Dialogs;
using ErrorLogger = Diagnostics2.ErrorLogger;
using MessageIcon = Diagnostics2.Dialogs.MessageIcon;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Entrada del comando «Exportar tablas a Excel»: lista las tablas del modelo,
    /// pide cuáles exportar, genera el libro y avisa del resultado.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdScheduleExcel : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // COMUTADOR OPERATIVO: sin licencia se abre el portal y, si se cierra sin
            // activar, se sale. Se comprueba antes de tocar el documento.
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive) return Result.Cancelled;
            }

            try
            {
                UIApplication uiApp = commandData.Application;
                Document doc = uiApp.ActiveUIDocument?.Document;
                if (doc is null) return Result.Cancelled;

                // When there are no schedules, a notice is shown and the command cancels before
                // any window opens.
                List<ViewSchedule> tablas = ScheduleReader.ListSchedules(doc);
                if (tablas.Count == 0)
                {
                    Dialogs.ShowPretty(Lang.Get("Util_SchedExcel"), Lang.Get("Util_SchedExcel_None"), default(MessageIcon?));
                    return Result.Cancelled;
                }

                // La que estuviera abierta aparece marcada y con la casilla ya puesta.
                long abierta = doc.ActiveView is ViewSchedule activa ? ModelExtensions.ElementIdToLong(activa.Id) : 0;

                // abierta is 0 when the active view is not a schedule, so nothing starts marked.
                // The window also receives a suggested path and the project name for the workbook.
                var ventana = new TablaExcelWindow(tablas, abierta, RutaSugerida(doc), Proyecto(doc));
                IntPtr owner = uiApp.MainWindowHandle;
                if (owner != IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(ventana) { Owner = owner };

                // A true dialog result and the Aceptado flag are both needed to go on.
                if (ventana.ShowDialog() != true || !ventana.Aceptado) return Result.Cancelled;

                // Solo se leen las tablas marcadas, en el orden de la lista.
                ExportResult resultado;
                using (BusyIndicator.Begin2(Lang.Get("Util_SchedExcel_Busy"), ""))
                {
                    // Filtering tablas keeps the order given by ScheduleReader rather than the
                    // order in which boxes were ticked. The match is made on the id converted to
                    // long.
                    List<ViewSchedule> marcadas = tablas
                        .Where(t => ventana.Seleccion.Contains(ModelExtensions.ElementIdToLong(t.Id))).ToList();
                    var leidas = new List<ScheduleData>(marcadas.Count);
                    foreach (ViewSchedule t in marcadas) leidas.Add(ScheduleReader.ReadSchedule(t));
                    // The path and the options come from the window, not from the suggestion made
                    // earlier.
                    resultado = ExcelExporter.Export(leidas, ventana.Ruta, ventana.Opciones);
                }

                // An export failure shows the exporter's own message and returns Cancelled, not
                // Failed.
                if (!resultado.Exito)
                {
                    Dialogs.Show(Lang.Get("Util_SchedExcel"), resultado.Mensaje, MessageIcon.Error);
                    return Result.Cancelled;
                }

                // The summary gives sheets, rows and the file name only. For example, 3 sheets,
                // 120 rows and 1 skipped empty schedule produce the summary followed by " · " and
                // the skipped-empty note.
                string mensaje = string.Format(CultureInfo.CurrentCulture,
                    Lang.Get("Util_SchedExcel_Summary"), resultado.Hojas, resultado.Filas,
                    Path.GetFileName(resultado.Ruta));
                if (resultado.Vacias > 0)
                    mensaje += " · " + string.Format(CultureInfo.CurrentCulture,
                        Lang.Get("Util_SchedExcel_SkippedEmpty"), resultado.Vacias);
                Dialogs.Show(Lang.Get("Util_SchedExcel"), mensaje, MessageIcon.Info);

                // Tras el aviso se abre el archivo, si se pidió.
                if (ventana.Opciones.AbrirAlTerminar) Abrir(resultado.Ruta);

                // The file is opened only after the notice has been closed.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The error is logged, and its text is also returned to the host through message.
                ErrorLogger.LogError("TablaExcel", "CmdScheduleExcel.Execute", ex.Message, ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Nombre del proyecto para el rótulo del libro; si no lo hay, el título
        /// del documento.
        /// </summary>
        private static string Proyecto(Document doc)
        {
            // The project name is used when it is not blank, and the document title otherwise. Any
            // exception gives an empty string.
            try
            {
                string fichero = doc.ProjectInformation?.Name ?? string.Empty;
                return string.IsNullOrWhiteSpace(fichero) ? doc.Title ?? string.Empty : fichero;
            }
            catch (Exception) { return string.Empty; }
        }

        private static string RutaSugerida(Document doc)
        {
            // The title is cleaned for use as a file name. For example, the title "Tower:A"
            // becomes "Tower_A - <suffix>.xlsx".
            string nombre = Limpiar(doc.Title) + " - " + Lang.Get("Util_SchedExcel_FileSuffix") + ".xlsx";
            try
            {
                // A saved model suggests its own folder. An unsaved model, whose PathName is
                // empty, suggests the Personal folder.
                string carpeta = !string.IsNullOrWhiteSpace(doc.PathName)
                    ? Path.GetDirectoryName(doc.PathName) ?? string.Empty
                    : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // The folder is used only if it exists. Otherwise, or if an exception is thrown,
                // the path falls back to the Personal folder.
                if (Directory.Exists(carpeta)) return Path.Combine(carpeta, nombre);
            }
            catch (Exception ex) { ErrorLogger.LogException("TablaExcel", "CmdScheduleExcel.RutaSugerida", ex); }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), nombre);
        }

        private static void Abrir(string ruta)
        {
            // UseShellExecute opens the file with the application associated with it. A failure is
            // only logged.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true }); }
            catch (Exception ex) { ErrorLogger.LogException("TablaExcel", "CmdScheduleExcel.Abrir", ex); }
        }

        private static string Limpiar(string texto)
        {
            string sucio = texto ?? string.Empty;
            // Each character that is invalid in a file name becomes an underscore. Null, empty or
            // whitespace-only input becomes "Proyecto".
            foreach (char c in Path.GetInvalidFileNameChars()) sucio = sucio.Replace(c, '_');
            sucio = sucio.Trim();
            return sucio.Length == 0 ? "Proyecto" : sucio;
        }
    }
}
