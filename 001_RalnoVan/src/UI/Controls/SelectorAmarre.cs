/*
 * Builds three combo boxes in code for tie type, wire gauge and tie pattern. It preselects them
 * from the stored AmarreConfig and saves that same config object on every selection change. The
 * _cargando flag blocks saving while the constructor sets the initial selections. Once loaded, the
 * control takes its enabled state from a checkbox named ChkWireTies in the host window.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Localization;
using RalnoVan.Services;

namespace RalnoVan.UI.Controls
{
    public sealed class SelectorAmarre : UserControl
    {
        // Tipos de amarre que se ofrecen en el selector.
        private static readonly AmarreAlambre.TipoAmarre[] Tipos =
        {
            AmarreAlambre.TipoAmarre.Simple, AmarreAlambre.TipoAmarre.VueltaYSimple,
            AmarreAlambre.TipoAmarre.Doble, AmarreAlambre.TipoAmarre.Cruz,
            AmarreAlambre.TipoAmarre.Ocho, AmarreAlambre.TipoAmarre.Silla,
            AmarreAlambre.TipoAmarre.SillaConVuelta, AmarreAlambre.TipoAmarre.SillaDobleVuelta
        };

        private readonly ComboBox _tipo = new ComboBox();
        private readonly ComboBox _calibre = new ComboBox();
        private readonly ComboBox _patron = new ComboBox();
        /// <summary>
        /// Loaded once per control; Guardar changes and saves this same instance.
        /// </summary>
        private readonly AmarreConfig _config = AmarreConfig.Cargar();
        /// <summary>
        /// Stays true until the constructor finishes, so the SelectionChanged events raised by the
        /// initial SelectedIndex assignments do not save anything.
        /// </summary>
        private bool _cargando = true;

        public SelectorAmarre()
        {
            Combo(_tipo, Tipos.Select(t => WireTieService.NombreTipo(false, t)),
                "Amarre_TipoTip");
            Combo(_calibre, EspecificacionAlambre.Todos.Select(c => string.Format(Lang.Get("Amarre_Calibre"), c.Numero,
                c.DiametroMm.ToString("0.00", CultureInfo.InvariantCulture))), "Amarre_CalibreTip");
            Combo(_patron, new[] { Lang.Get("Amarre_Todas"), Lang.Get("Amarre_Alternadas") }, "Amarre_PatronTip");
            // If the stored type is not in Tipos, IndexOf returns −1 and the first type is
            // selected.
            _tipo.SelectedIndex = Math.Max(0, Array.IndexOf(Tipos, _config.Tipo));
            _calibre.SelectedIndex = Math.Max(0, EspecificacionAlambre.Todos.ToList()
                .FindIndex(c => c.Numero == _config.Calibre));
            // Any pattern other than Alternadas shows the first option.
            _patron.SelectedIndex = _config.Patron == AmarreConfig.PatronAmarre.Alternadas ? 1 : 0;
            var grid = new Grid();
            var columna = 0;
            // The columns get star widths in the ratio 1.6 : 1.2 : 1.2, with a fixed 5 px column
            // before the second and third, so the combos land in columns 0, 2 and 4.
            foreach (var (combo, ancho) in new[] { (_tipo, 1.6), (_calibre, 1.2), (_patron, 1.2) })
            {
                if (columna > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ancho, GridUnitType.Star) });
                Grid.SetColumn(combo, grid.ColumnDefinitions.Count - 1);
                grid.Children.Add(combo);
                columna++;
            }
            Content = grid;
            _cargando = false;
            // The window and its named elements can only be looked up after the control has
            // loaded.
            Loaded += (_, _) => Enlazar();
        }

        private void Combo(ComboBox combo, System.Collections.Generic.IEnumerable<string> opciones, string ayuda)
        {
            combo.ItemsSource = opciones.ToList();
            combo.ToolTip = Lang.Get(ayuda);
            combo.SetResourceReference(StyleProperty, "ProfessionalComboBoxStyle");
            combo.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "ProfessionalComboBoxItemStyle");
            combo.SelectionChanged += (_, _) => Guardar();
        }

        private void Enlazar()
        {
            // If there is no window, or no CheckBox named ChkWireTies, the control keeps its
            // current enabled state.
            if (Window.GetWindow(this)?.FindName("ChkWireTies") is not CheckBox casilla) return;
            casilla.Checked += (_, _) => IsEnabled = casilla.IsChecked == true;
            casilla.Unchecked += (_, _) => IsEnabled = casilla.IsChecked == true;
            // Syncs the state once, because the handlers only react to later changes.
            IsEnabled = casilla.IsChecked == true;
        }

        private void Guardar()
        {
            if (_cargando) return;
            // Math.Max turns a missing selection (−1) into index 0, so the first entry is saved
            // instead of throwing.
            _config.Tipo = Tipos[Math.Max(0, _tipo.SelectedIndex)];
            _config.Calibre = EspecificacionAlambre.Todos[Math.Max(0, _calibre.SelectedIndex)].Numero;
            _config.Patron = _patron.SelectedIndex == 1 ? AmarreConfig.PatronAmarre.Alternadas
                : AmarreConfig.PatronAmarre.Todas;
            _config.Guardar();
        }
    }
}
