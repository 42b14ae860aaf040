/*
 * Written from its callers (AcabadosWindow, AcabadosManualCrearView): ties a finish checkbox to
 * the fields and combos it switches on and off.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace MelmeBex.UI.Views
{
    public class CheckBoxBinder
    {
        /// <summary>Habilita o atenúa unos controles con su casilla.</summary>
        public void Activa(ToggleButton casilla, params UIElement[] controles)
        {
            void Aplicar()
            {
                // Only an explicit true enables the fields; an indeterminate state disables them.
                foreach (var c in controles) c.IsEnabled = casilla.IsChecked == true;
            }
            casilla.Checked += (s, e) => Aplicar();
            casilla.Unchecked += (s, e) => Aplicar();
            casilla.Loaded += (s, e) => Aplicar();
        }

        public void Enlazar(ToggleButton casilla, params UIElement[] controles) => Activa(casilla, controles);
    }
}
