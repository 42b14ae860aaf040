/*
 * Collects the modelling options, checks them, hides itself while the user picks faces in Revit,
 * then loads the picked references and a settings snapshot into the shared handler from
 * EncofraFlujo and starts it. The Elegir caras button stays disabled from launch until the handler
 * calls Terminado with its result. The Volver button hands control back to EncofraFlujo.Modo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Localization;
using MelmeBex.Models.EncofraModelado;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Modo "Encofra / Caras de sólidos": pick N caras/superficies de elementos de modelo ya
    /// existentes (masas, columnas, muros) y lanza el modelado sobre las caras elegidas.
    /// </summary>
    public partial class EncofraCarasWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;

        public EncofraCarasWindow(UIApplication uiApp)
        {
            InitializeComponent();
            ContractDocuments.ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
            // A null application is rejected at once, but the active document may be missing;
            // BtnCaras_Click checks for that before any picking.
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            _uiDoc = uiApp.ActiveUIDocument;
            _doc = _uiDoc?.Document;
            // Combos are filled before AplicarOpciones so that their enabled state matches the
            // checkboxes as soon as the window opens.
            EncofraUiComun.CargarTipos(CmbMuro, CmbSuelo);
            AplicarOpciones();
        }

        private void Opciones_Changed(object sender, RoutedEventArgs e) => AplicarOpciones();

        private void AplicarOpciones()
        {
            bool generico = ChkGenerico.IsChecked == true;
            CmbMuro.IsEnabled = !generico;
            CmbSuelo.IsEnabled = !generico;
            // TxtAltura is declared after ChkAltura in the XAML, so a Checked event raised while
            // the XAML is still loading could arrive before the text box exists.
            if (TxtAltura != null) TxtAltura.IsEnabled = ChkAltura.IsChecked == true;
        }

        private void BtnCaras_Click(object sender, RoutedEventArgs e)
        {
            if (_uiDoc == null || _doc == null) { Diagnostics2.Dialogs.Warning(Lang.Get("Common_RevitContextUnavail"), Title); return; }

            // Outside generic-model mode at least one of the wall or floor types is needed; either
            // one alone is enough.
            if (ChkGenerico.IsChecked != true && CmbMuro.SelectedItem == null && CmbSuelo.SelectedItem == null)
            {
                Diagnostics2.Dialogs.Warning(Lang.Get("EncofraM_PickTypeFirst"), Title);
                return;
            }
            // With the height limit on, text that is empty, unparsable or not above zero yields 0
            // and is rejected here, before any picking.
            if (ChkAltura.IsChecked == true && AlturaPies() <= 0)
            {
                Diagnostics2.Dialogs.Warning(Lang.Get("EncofraM_BadHeight"), Title);
                return;
            }

            IList<Reference> seleccion = null;
            var filtro = new EncofraFiltroCaras(_doc, ChkVinculos.IsChecked == true);

            // The window is hidden so the user can reach the Revit view; the finally block brings
            // it back on every path, including cancel and error.
            Hide();
            try
            {
                try
                {
                    // Picking points on elements is tried first; if Revit rejects that mode with
                    // an ArgumentException, the same pick is retried on whole faces.
                    seleccion = _uiDoc.Selection.PickObjects(ObjectType.PointOnElement, filtro, Lang.Get("EncofraM_PickFacesPrompt"));
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    // Alternativa: selección directa de caras.
                    seleccion = _uiDoc.Selection.PickObjects(ObjectType.Face, filtro,
                        Lang.Get("EncofraM_PickFacesPrompt"));
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { seleccion = null; }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("EncofraModelado", "EncofraCarasWindow.BtnCaras_Click", ex.Message, ex);
            }
            finally { Show(); Activate(); }

            // Pressing Esc, a logged error and an empty pick all leave the selection null or empty
            // and end here with the same warning.
            if (seleccion == null || seleccion.Count == 0)
            {
                Diagnostics2.Dialogs.Warning(Lang.Get("EncofraM_NoSelection"), Title);
                return;
            }

            // All handler fields are set before LanzarModelado, and the button is disabled so a
            // second run cannot start before Terminado turns it back on.
            var manejador = EncofraFlujo.ManejadorModelado;
            manejador.Documento = EncofraFlujo.ClaveDocumento(_doc);
            manejador.AlTerminar = Terminado;
            manejador.Referencias = seleccion;
            manejador.Ajustes = Ajustes();
            BtnCaras.IsEnabled = false;
            EncofraFlujo.LanzarModelado();
        }

        /// <summary>
        /// Reads the controls at click time; a type left unselected gives a null id and a thickness
        /// of 0.
        /// </summary>
        private EncofraModeladoSettings Ajustes()
        {
            EncofraTipoItem muro = CmbMuro.SelectedItem as EncofraTipoItem;
            EncofraTipoItem suelo = CmbSuelo.SelectedItem as EncofraTipoItem;
            return new EncofraModeladoSettings
            {
                Modo = EncofraModo.Caras,
                // La forma viene de la cara elegida.
                Categoria = EncofraCategoria.Columnas,
                ModeloGenerico = ChkGenerico.IsChecked == true,
                PermitirUnion = ChkUnion.IsChecked == true,
                ReemplazarExistente = ChkReemplazar.IsChecked == true,
                AlturaMaximaPies = AlturaPies(),
                IncluirVinculos = ChkVinculos.IsChecked == true,
                TipoMuroId = muro?.Id,
                TipoSueloId = suelo?.Id,
                EspesorMuroPies = muro?.EspesorPies ?? 0,
                EspesorSueloPies = suelo?.EspesorPies ?? 0
            };
        }

        /// <summary>
        /// Returns the limit in feet, or 0 when the limit is off or invalid. A comma is turned into
        /// a dot so both separators work: "2,5" becomes 2.5 m, and 2.5 / 0.3048 gives about 8.20
        /// ft.
        /// </summary>
        private double AlturaPies()
        {
            if (ChkAltura.IsChecked != true) return 0;
            string txt = (TxtAltura.Text ?? string.Empty).Trim().Replace(',', '.');
            double metros;
            return double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out metros) && metros > 0
                ? metros / 0.3048 : 0;
        }

        /// <summary>
        /// Dispatcher.Invoke runs the update on the window's thread; once the window has closed,
        /// the result is dropped and no message is shown.
        /// </summary>
        private void Terminado(EncofraModeladoResultado r) =>
            Dispatcher.Invoke(() =>
            {
                if (!IsLoaded) return;
                BtnCaras.IsEnabled = true;
                EncofraUiComun.Mostrar(r, Title);
            });

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed; such failures are logged
            // and do not reach the user.
            try { DragMove(); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "EncofraCarasWindow.TitleBar_MouseLeftButtonDown", ex); }
        }

        private void BtnVolver_Click(object sender, RoutedEventArgs e) => EncofraFlujo.Modo(_uiApp);

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    }
}
