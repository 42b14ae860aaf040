/*
 * Reads the image file twice: first for its pixel size only, then for a full decode scaled so its
 * longer side is at most lado. It then re-encodes the result as JPEG at quality 85 inside a
 * ToolImage. Any failure is logged and returns null.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace MelmeBex.Mcp
{
    /// <summary>
    /// Reduce una imagen obtenida de Revit antes de enviarla al agente: un JPEG
    /// cuyo lado mayor no pasa de 1568 píxeles.
    /// </summary>
    public static class McpImagen
    {
        public const int LadoDeVistaPrevia = 1568;

        /// <returns>La versión reducida en JPEG, o null si no se puede leer.</returns>
        public static ToolImage VistaPrevia(string ruta, int lado = LadoDeVistaPrevia)
        {
            try
            {
                int ancho, alto;
                using (var flujo = File.OpenRead(ruta))
                {
                    // DelayCreation with no caching reads the frame size without decoding the
                    // pixels.
                    var decodificador = BitmapDecoder.Create(
                        flujo, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    var marco = decodificador.Frames[0];
                    ancho = marco.PixelWidth;
                    alto = marco.PixelHeight;
                }

                var imagen = new BitmapImage();
                using (var flujo = File.OpenRead(ruta))
                {
                    imagen.BeginInit();
                    // OnLoad decodes everything during EndInit, so closing the stream after the
                    // using block is fine.
                    imagen.CacheOption = BitmapCacheOption.OnLoad;
                    imagen.StreamSource = flujo;
                    // DecodePixelWidth reduce durante la lectura.
                    if (Math.Max(ancho, alto) > lado)
                    {
                        if (ancho >= alto) imagen.DecodePixelWidth = lado;
                        else imagen.DecodePixelHeight = lado;
                    }
                    imagen.EndInit();
                }
                imagen.Freeze();

                var codificador = new JpegBitmapEncoder { QualityLevel = 85 };
                // Converting to Bgr24 drops any alpha channel before JPEG encoding.
                codificador.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(
                    imagen, System.Windows.Media.PixelFormats.Bgr24, null, 0)));

                using (var memoria = new MemoryStream())
                {
                    codificador.Save(memoria);
                    return new ToolImage(memoria.ToArray(), "image/jpeg");
                }
            }
            catch (Exception ex)
            {
                McpLog.Debug("Vista previa de " + Path.GetFileName(ruta) + ": " + ex.Message);
                return null;
            }
        }
    }
}
