/*
 * Shows the shared-parameter changes computed for MEP elements in the chosen scope and lets the
 * user tick which ones to apply. The constructor captures the active document and runs Analizar at
 * once. The scope radio buttons and Recargar rerun Analizar. The two marking buttons only change
 * each entry's Aplicar flag and rebind the list, so nothing is recomputed.
 */
using System.Collections.Generic;
using System.Linq;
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
                c.Aplicar = c.Accion == ParameterAction.Quitar || c.Accion == ParameterAction.Agregar;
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

        /// <summary>Reúne los elementos MEP del alcance, calcula los cambios y muestra el resumen.</summary>
        private void Analizar()
        {
            List<Element> elementos = _doc == null
                ? new List<Element>()
                : CompletenessChecker.CollectElements(_doc, _uiApp.ActiveUIDocument, SharedParameterManager.Categorias, AlcanceActual);
            _cambios = _doc == null ? new List<SharedParameterEntry>() : SharedParameterManager.Analizar(_doc, elementos);
            int agregar = _cambios.Count(c => c.Accion == ParameterAction.Agregar);
            TxtResumen.Text = string.Format(Localization.Lang.Get("Est_Resumen"),
                _cambios.Count(c => c.Accion == ParameterAction.Quitar), _cambios.Count(c => c.Accion == ParameterAction.Revisar),
                agregar, SharedParameterManager.SetProfesional.Count - agregar, elementos.Count);
            Refrescar();
        }

        /// <summary>Aplica lo marcado tras confirmarlo (avisando si algo tiene datos) y vuelve a analizar.</summary>
        private void BtnAplicar_Click(object sender, RoutedEventArgs e)
        {
            List<SharedParameterEntry> marcados = _cambios.Where(c => c.Aplicar).ToList();
            string titulo = Localization.Lang.Get("Est_TxGrupo");
            if (_doc == null || marcados.Count == 0)
            {
                MessageBox.Show(Localization.Lang.Get("Est_NadaMarcado"), titulo);
                return;
            }
            int conDatos = marcados.Count(c => c.ConValor > 0);
            string pregunta = conDatos > 0
                ? string.Format(Localization.Lang.Get("Est_ConfirmarConDatos"), marcados.Count, conDatos)
                : string.Format(Localization.Lang.Get("Est_Confirmar"), marcados.Count);
            if (!Helpers.VentanaRevit.Preguntar(titulo, pregunta)) return;
            try
            {
                var (quitados, agregados, fallidos) = SharedParameterManager.Aplicar(_uiApp.Application, _doc, marcados);
                MessageBox.Show(string.Format(Localization.Lang.Get("Est_Aplicado"), quitados, agregados, fallidos), titulo);
            }
            catch (System.IO.IOException ex)
            {
                Helpers.Log.Warn("EstandarizarParametros: " + ex.Message);
                MessageBox.Show(Localization.Lang.Get("Est_RespaldoFallo"), titulo);
            }
            catch (System.UnauthorizedAccessException ex)
            {
                Helpers.Log.Warn("EstandarizarParametros: " + ex.Message);
                MessageBox.Show(Localization.Lang.Get("Est_RespaldoFallo"), titulo);
            }
            Analizar();
        }

        /// <summary>Abre Cuantificación en la suite; si no está, dice por qué.</summary>
        private void BtnAbrirCuant_Click(object sender, RoutedEventArgs e)
        {
            if (!FacadeBridge.OpenQuantities(_uiApp, out string aviso)) MessageBox.Show(aviso, Localization.Lang.Get("Est_TxGrupo"));
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        // ── Barra propia de la ventana ──
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
