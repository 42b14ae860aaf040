/*
 * Shows the shared-parameter changes computed for MEP elements in the chosen scope and lets the
 * user tick which ones to apply. The constructor captures the active document and runs Analizar at
 * once. The scope radio buttons and Recargar rerun Analizar. The two marking buttons only change
 * each entry's Aplicar flag and rebind the list, so nothing is recomputed.
 */
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CompletenessCheck;
using Electrical.Catalog;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Ficha de "Estandarizar parámetros MEP": calcula qué parámetros sobran / faltan / es
    /// preciso revisar en los elementos MEP del alcance y aplica los cambios marcados.
    /// </summary>
    public partial class EstandarizarParametrosWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// Starts empty, so the marking buttons and Refrescar work on an empty list until Analizar
        /// fills it.
        /// </summary>
        private List<SharedParameterEntry> _cambios = new List<SharedParameterEntry>();

        public EstandarizarParametrosWindow(UIApplication uiApp)
        {
            InitializeComponent();
            Helpers.WindowConfigService.Attach(this);
            _uiApp = uiApp;
            // Holds null when there is no active UI document, because of the null-conditional
            // access.
            _doc = uiApp.ActiveUIDocument?.Document;
            Analizar();
        }

        private ScopeKind AlcanceActual =>
            RbSeleccion.IsChecked == true ? ScopeKind.Seleccion :
            RbTodoModelo.IsChecked == true ? ScopeKind.TodoModelo : ScopeKind.VistaActiva;

        private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Analizar();

        private void Alcance_Checked(object sender, RoutedEventArgs e)
        {
            // Before the window has loaded, the handler returns without analysing and leaves the
            // first run to the constructor. The busy overlay is still created and disposed.
            using (var __busy = Helpers.BusyOverlay.Show(Localization.Lang.Get("Busy_Working"), "")) { if (!IsLoaded) return; Analizar(); }
        }

        private void MarcarQuitables_Click(object sender, RoutedEventArgs e)
        {
            // Ticks entries whose action is Quitar or Agregar and unticks every other entry, so
            // items to review or keep are cleared even if the user had ticked them.
            foreach (var c in _cambios)
                c.Aplicar = c.Accion == ParametroAccion.Quitar || c.Accion == ParametroAccion.Agregar;
            Refrescar();
        }

        private void DesmarcarTodo_Click(object sender, RoutedEventArgs e)
        {
            foreach (var c in _cambios) c.Aplicar = false;
            Refrescar();
        }

        private void Refrescar()
        {
            // Setting ItemsSource to null first makes the ListView rebuild its rows. Assigning the
            // same list instance again would not be a change, so the new Aplicar values would not
            // show.
            LstCambios.ItemsSource = null;
            LstCambios.ItemsSource = _cambios;
        }

        // ── Barra propia de la ventana ──
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
