using System.Windows;

namespace RalnoVan.UI.Controls
{
    /// <summary>
    /// Canvas de alzado (vista longitudinal) de una viga.
    /// </summary>
    public sealed partial class BeamElevationCanvas : FrameworkElement
    {
        /// <summary>Distancia en pantalla entre dos puntos.</summary>
        private static double Distancia(Point a, Point b) => (a - b).Length;

        /// <summary>Ítem del menú que aplica una longitud o variante y repinta.</summary>
        private void OpcionLongitud(System.Windows.Controls.ContextMenu menu, string texto, System.Action aplicar)
        {
            var item = new System.Windows.Controls.MenuItem { Header = texto };
            item.Click += (_, _) => { aplicar(); InvalidateVisual(); };
            menu.Items.Add(item);
        }
    }
}
