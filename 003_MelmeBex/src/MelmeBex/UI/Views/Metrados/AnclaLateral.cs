using System.Windows;

namespace MelmeBex.UI.Views.Metrados;

/// <summary>
/// Coloca una ventana auxiliar pegada al costado derecho de su ventana propietaria, con su misma
/// altura y su mismo borde superior; si no cabe a la derecha del área de trabajo, al costado izquierdo.
/// </summary>
internal static class AnclaLateral
{
    public static void Junto(Window ventana, Window duenio)
    {
        if (ventana == null || duenio == null) return;
        // A minimised owner has no useful bounds; the panel keeps its place until it is restored.
        if (duenio.WindowState == WindowState.Minimized) return;
        Rect area = SystemParameters.WorkArea;
        double ancho = ventana.ActualWidth > 0 ? ventana.ActualWidth : ventana.Width;
        double izquierda = duenio.Left + duenio.ActualWidth;
        if (izquierda + ancho > area.Right) izquierda = duenio.Left - ancho;
        if (izquierda < area.Left) izquierda = area.Left;
        ventana.Left = izquierda;
        ventana.Top = duenio.Top;
        ventana.Height = duenio.ActualHeight;
    }
}
