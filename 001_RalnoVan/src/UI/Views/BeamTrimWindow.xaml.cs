/*
 * Each mode is a radio button inside a bordered card. Clicking anywhere on a card checks its
 * button, and both Checked and Loaded call ResaltarSeleccion, which gives the chosen card a blue
 * border and returns the other to its XAML gray. Execute maps the axis button to EjeColumna and
 * anything else to CaraColumna.
 */
using System.Windows;
using RalnoVan.Helpers;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    // Ventana del recorte de vigas en columnas. Se inicializa con la cantidad de vigas
    // seleccionadas y entrega el modo elegido en la propiedad Modo cuando el usuario confirma.
    public partial class BeamTrimWindow : Window
    {
        /// <summary>
        /// Matches RbFace being checked in the XAML; it stays CaraColumna when the dialog is
        /// cancelled.
        /// </summary>
        public TrimMode Modo { get; private set; } = TrimMode.CaraColumna;

        public BeamTrimWindow(int cantidadVigas)
        {
            InitializeComponent();
            WindowConfigService.Attach(this); // Recordar posición y tamaño
            // The localized text is used as a format string, with the beam count as its only
            // argument.
            TxtCount.Text = string.Format(Lang.Get("TrimBeam_Count"), cantidadVigas);
            Loaded += (_, _) => ResaltarSeleccion();
        }

        private void Modo_Checked(object sender, RoutedEventArgs e) => ResaltarSeleccion();

        private void ResaltarSeleccion()
        {
            // RbFace's initial check can raise Checked while the XAML is still loading, before
            // later cards exist; this guard skips that call and the Loaded handler repeats it.
            if (CardFace == null || CardAxis == null || RbAxis == null) return;
            bool eje = RbAxis.IsChecked == true;
            Resaltar(CardFace, !eje);
            Resaltar(CardAxis, eje);
        }

        private void Resaltar(System.Windows.Controls.Border tarjeta, bool activa)
        {
            // The brush is a resource reference, so it follows the MacOSBlue resource; ClearValue
            // brings back the LightGray set in XAML.
            if (activa)
                tarjeta.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "MacOSBlue");
            else
                tarjeta.ClearValue(System.Windows.Controls.Border.BorderBrushProperty);
        }

        // Clicar la tarjeta completa, no sólo el círculo: la opción elegida se resalta, el resto no.
        private void CardFace_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => RbFace.IsChecked = true;

        private void CardAxis_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => RbAxis.IsChecked = true;

        private void BtnExecute_Click(object sender, RoutedEventArgs e)
        {
            Modo = RbAxis.IsChecked == true ? TrimMode.EjeColumna : TrimMode.CaraColumna;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
