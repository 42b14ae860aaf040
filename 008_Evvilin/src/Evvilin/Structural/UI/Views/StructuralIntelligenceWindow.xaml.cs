/*
 * Code-behind for a borderless window with four tabbed panels: structural validation,
 * reinforcement, model quality checks and automatic correction. The click handlers route into
 * shared helpers, so the tabs switch through ActivarTab and the nine export buttons go through one
 * exporter per result set with a format value. Picking a row in the validation or correction grid
 * selects that element in the active model through the service hub given to the constructor. The
 * fields hold the latest element list and results, and the progress bar is shown and reset through
 * MostrarProgreso.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Core;
using Evvilin.Structural;
using Evvilin.Structural.Models.StructuralIntelligence;
using Evvilin.Structural.Localization;
using UDB = Autodesk.Revit.DB;
using UAPP = Autodesk.Revit.UI;

namespace Evvilin.Structural.UI.Views
{
    /// <summary>
    /// Ventana principal de Structural Intelligence
    /// </summary>
    public partial class StructuralIntelligenceWindow : Window
    {
        #region Campos

        /// <summary>
        /// Source of the document service used for element selection; set once in the constructor
        /// and never replaced.
        /// </summary>
        private readonly StructuralServiceHub _factory;
        /// <summary>
        /// Nullable because no element list or result exists when the window is constructed; each
        /// stays null until something assigns it.
        /// </summary>
        private List<ElementoEstructural>? _elementosCache;
        private ResultadoIntelligence? _ultimaValidacion;
        private ResultadoIntelligence? _ultimoQA;
        private List<InfoArmadura>? _ultimasArmaduras;
        private List<ResumenArmaduraDto>? _ultimoResumenArmaduras;
        private List<ArmaduraPorHostDto>? _ultimoResumenPorHost;
        private ResultadoCorreccion? _ultimaCorreccion;

        #endregion

        #region Constructor

        public StructuralIntelligenceWindow(StructuralServiceHub factory)
        {
            _factory = factory;

            InitializeComponent();
            // Runs after InitializeComponent so the named controls already exist when the window
            // is attached.
            ControlStateStore.Attach(this, Array.Empty<string>());

            // Aplicar titulo traducido
            Title = Evvilin.Structural.Localization.Lang.Get("SI_Title");

            // Loading is deferred to the Loaded event, so that work happens once the window is
            // shown and not while it is being constructed.
            Loaded += MainWindow_Loaded;
        }

        #endregion

        #region Navegacion

        private void TabValidacion_Click(object sender, RoutedEventArgs e) => ActivarTab(TabActivo.Validacion);
        private void TabRefuerzo_Click(object sender, RoutedEventArgs e) => ActivarTab(TabActivo.Refuerzo);
        private void TabQA_Click(object sender, RoutedEventArgs e) => ActivarTab(TabActivo.CalidadBIM);
        private void TabAutoFix_Click(object sender, RoutedEventArgs e) => ActivarTab(TabActivo.AutoCorreccion);

        /// <summary>
        /// Every button and panel is first reset to the inactive look, because values set directly
        /// on a control persist. Without the reset, a tab highlighted earlier would stay white
        /// after another one is picked.
        /// </summary>
        private void ActivarTab(TabActivo tab)
        {
            PanelValidacion.Visibility = Visibility.Collapsed;
            PanelRefuerzo.Visibility = Visibility.Collapsed;
            PanelQA.Visibility = Visibility.Collapsed;
            PanelAutoFix.Visibility = Visibility.Collapsed;

            // FindResource throws if the key is missing, so the SegmentedTabButton style in the
            // window resources must keep that name.
            var baseTabStyle = (Style)FindResource("SegmentedTabButton");
            TabValidacion.Style = baseTabStyle;
            TabRefuerzo.Style = baseTabStyle;
            TabQA.Style = baseTabStyle;
            TabAutoFix.Style = baseTabStyle;

            TabValidacion.Background = Brushes.Transparent;
            TabRefuerzo.Background = Brushes.Transparent;
            TabQA.Background = Brushes.Transparent;
            TabAutoFix.Background = Brushes.Transparent;

            // Inactive tabs get a muted grey text. A new brush is made for each button rather than
            // one shared instance.
            TabValidacion.Foreground = new SolidColorBrush(Color.FromRgb(142, 142, 147));
            TabRefuerzo.Foreground = new SolidColorBrush(Color.FromRgb(142, 142, 147));
            TabQA.Foreground = new SolidColorBrush(Color.FromRgb(142, 142, 147));
            TabAutoFix.Foreground = new SolidColorBrush(Color.FromRgb(142, 142, 147));

            TabValidacion.Effect = null;
            TabRefuerzo.Effect = null;
            TabQA.Effect = null;
            TabAutoFix.Effect = null;

            // For a value outside the four listed cases, the Validacion button is highlighted, but
            // the panel switch below makes no panel visible.
            var activeBtn = tab switch
            {
                TabActivo.Validacion => TabValidacion,
                TabActivo.Refuerzo => TabRefuerzo,
                TabActivo.CalidadBIM => TabQA,
                TabActivo.AutoCorreccion => TabAutoFix,
                _ => TabValidacion
            };

            activeBtn.Background = Brushes.White;
            activeBtn.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            activeBtn.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 3,
                Opacity = 0.12,
                ShadowDepth = 0,
                Color = System.Windows.Media.Colors.Black
            };

            // Exactly one panel becomes visible, since all four were collapsed above.
            switch (tab)
            {
                case TabActivo.Validacion: PanelValidacion.Visibility = Visibility.Visible; break;
                case TabActivo.Refuerzo: PanelRefuerzo.Visibility = Visibility.Visible; break;
                case TabActivo.CalidadBIM: PanelQA.Visibility = Visibility.Visible; break;
                case TabActivo.AutoCorreccion: PanelAutoFix.Visibility = Visibility.Visible; break;
            }
        }

        #endregion

        #region Seleccion de Elementos

        /// <summary>
        /// SelectedItem can be null, for example when the grid is cleared, and ElementoId is
        /// nullable here. Both cases are skipped, so only a finding tied to an element changes the
        /// model selection.
        /// </summary>
        private void GridValidacion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var item = GridValidacion.SelectedItem as HallazgoValidacion;
                if (item != null && item.ElementoId.HasValue)
                {
                    var elementId = ElementIdConversions.LongToElementId(item.ElementoId.Value);
                    var uidoc = _factory.DocumentService.UIDocument;
                    // Replaces the current model selection with this single element instead of
                    // adding to it.
                    uidoc.Selection.SetElementIds(new List<UDB.ElementId> { elementId });
                }
            }
            catch (Exception ex)
            {
                // A failed selection is only logged as a warning, so a stale or invalid id cannot
                // crash the window.
                FileLogger.WriteWarning("No se pudo seleccionar elemento: " + ex.Message);
            }
        }

        private void GridCorrecciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var item = GridCorrecciones.SelectedItem as CorreccionAplicada;
                // Here ElementoId is a plain number, and only values above zero are passed on. For
                // example, 0 or -1 leave the current selection unchanged.
                if (item != null && item.ElementoId > 0)
                {
                    var elementId = ElementIdConversions.LongToElementId(item.ElementoId);
                    var uidoc = _factory.DocumentService.UIDocument;
                    uidoc.Selection.SetElementIds(new List<UDB.ElementId> { elementId });
                }
            }
            catch (Exception ex)
            {
                FileLogger.WriteWarning("No se pudo seleccionar elemento: " + ex.Message);
            }
        }

        #endregion

        #region Exportacion

        /// <summary>
        /// Each group of three buttons maps one result set to the CSV, HTML or text format, keeping
        /// the format choice out of the exporters.
        /// </summary>
        private void BtnExportarValidacionCSV_Click(object sender, RoutedEventArgs e)
            => ExportarValidacion(FormatoReporte.CSV);

        private void BtnExportarValidacionHTML_Click(object sender, RoutedEventArgs e)
            => ExportarValidacion(FormatoReporte.HTML);

        private void BtnExportarValidacionTXT_Click(object sender, RoutedEventArgs e)
            => ExportarValidacion(FormatoReporte.Texto);

        private void BtnExportarArmaduraCSV_Click(object sender, RoutedEventArgs e)
            => ExportarArmaduras(FormatoReporte.CSV);

        private void BtnExportarArmaduraHTML_Click(object sender, RoutedEventArgs e)
            => ExportarArmaduras(FormatoReporte.HTML);

        private void BtnExportarArmaduraTXT_Click(object sender, RoutedEventArgs e)
            => ExportarArmaduras(FormatoReporte.Texto);

        private void BtnExportarQACSV_Click(object sender, RoutedEventArgs e)
            => ExportarQA(FormatoReporte.CSV);

        private void BtnExportarQAHTML_Click(object sender, RoutedEventArgs e)
            => ExportarQA(FormatoReporte.HTML);

        private void BtnExportarQATXT_Click(object sender, RoutedEventArgs e)
            => ExportarQA(FormatoReporte.Texto);

        #endregion

        #region UI Helpers

        /// <summary>
        /// Hiding the bar also resets its value to 0, so the next operation starts from an empty
        /// bar instead of the last percentage.
        /// </summary>
        private void MostrarProgreso(bool visible)
        {
            BarraProgreso.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible)
            {
                ProgresoBar.Value = 0;
            }
        }

        /// <summary>
        /// The window has no system title bar, so dragging is done here. Only a single click starts
        /// DragMove, which leaves double-clicks without a drag.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1) DragMove();
        }

        private void CerrarVentana_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        #endregion
    }
}
