/*
 * Writes an OxyPlot chart to a new PNG file in the system temp folder and returns its path, and
 * deletes such files later on request. Export runs through the WPF application's dispatcher when
 * the caller is off the UI thread. Any failure during export returns null rather than throwing, so
 * callers must check the path and pass it to DeleteTempFile once the image is no longer needed.
 */
using System;
using System.IO;
using System.Windows;
using App.Resources;
using Diagnostics2;
using OxyPlot;
using OxyPlot.Wpf;

namespace App.BrickEdges
{
    /// <summary>
    /// Exporta graficos a archivos PNG temporales y los borra cuando ya no se necesitan.
    /// </summary>
    public static class PlotImageFiles
    {
        /// <summary>
        /// Exporta el grafico a un PNG en la carpeta temporal.
        /// Si se llama fuera del hilo de la interfaz, la exportacion se hace por el Dispatcher.
        /// </summary>
        /// <returns>Ruta del archivo creado, o null si no hay grafico o la exportacion falla.</returns>
        public static string ExportPlotToPng(PlotModel model, int width = 900, int height = 380, double resolution = 96d)
        {
            if (model == null) return null;
            string ruta = null;

            try
            {
                // A new Guid in the file name keeps concurrent exports from writing to the same
                // file.
                ruta = Path.Combine(Path.GetTempPath(), string.Format(StringTable.GetString452(), Guid.NewGuid()));
                var exporter = new PngExporter { Width = width, Height = height, Resolution = resolution };

                // Disposing the stream before returning flushes the PNG, so the returned path
                // points to a complete image.
                using (var fs = File.Create(ruta))
                {
                    var app = Application.Current;
                    // When Application.Current is null or the caller already has dispatcher
                    // access, the export runs directly on the calling thread.
                    if (app != null && app.Dispatcher != null && !app.Dispatcher.CheckAccess())
                        app.Dispatcher.Invoke(new Action(() => exporter.Export(model, fs)));
                    else
                        exporter.Export(model, fs);
                }
                return ruta;
            }
            catch
            {
                DeleteTempFile(ruta);
                return null;
            }
        }

        /// <summary>Borra el archivo temporal si existe; los errores solo se registran.</summary>
        public static void DeleteTempFile(string ruta)
        {
            // A null or empty path is ignored, so the result of a failed export can be passed here
            // without a check.
            if (string.IsNullOrEmpty(ruta)) return;

            try
            {
                if (File.Exists(ruta)) File.Delete(ruta);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString453(), ex);
            }
        }
    }
}
