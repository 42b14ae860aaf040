/*
 * Gallery thumbnails for the ceiling window: lays out a CieloCanvas off-screen at the requested
 * size, in the isometric view, and renders it to a frozen bitmap.
 */
#nullable disable
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelmeBex.Models.CieloPlafon;

namespace MelmeBex.UI.Controls
{
    public static class CieloDibujo
    {
        /// <summary>Miniatura de un diseño; el resultado puede ser null (solo el recinto).</summary>
        public static ImageSource Miniatura(Recinto recinto, CieloResultado resultado, ParametrosCielo parametros, int ancho, int alto)
        {
            var lienzo = new CieloCanvas { Width = ancho, Height = alto };
            lienzo.Measure(new Size(ancho, alto));
            lienzo.Arrange(new Rect(0, 0, ancho, alto));
            lienzo.Mostrar(recinto, resultado, parametros);
            lienzo.UpdateLayout();
            var bmp = new RenderTargetBitmap(ancho, alto, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(lienzo);
            bmp.Freeze();
            return bmp;
        }
    }
}
