/*
 * Hosts the industrial shed editor. The constructor fills one config per roof type and then loads
 * the starting type. Each type button reloads the editor through CargarTipologia. The two
 * title-bar buttons queue named jobs on a NaveEventHandler, and each job builds a NaveModelBuilder
 * from the application it receives. Failed jobs are logged as warnings, and the handler is
 * disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using RalnoVan.Helpers;
using RalnoVan.Helpers.Naves;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views
{
    public partial class NavesWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly NaveEventHandler _handler;
        private readonly NaveTaskSession _sesion = new NaveTaskSession();
        /// <summary>
        /// Holds one entry per NaveTipologia value, all created in the constructor, so every type
        /// already has a config when CargarTipologia runs.
        /// </summary>
        private readonly Dictionary<NaveTipologia, NaveIndustrialConfig> _configs =
            new Dictionary<NaveTipologia, NaveIndustrialConfig>();
        private readonly Dictionary<NaveTipologia, NaveConfigView> _vistas =
            new Dictionary<NaveTipologia, NaveConfigView>();

        public NavesWindow(UIApplication uiApp, NaveTipologia inicial = NaveTipologia.DosAguas)
        {
            // A null application throws here, before any UI is built.
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            InitializeComponent();
            WindowConfigService.Attach(this);

            _handler = NaveEventHandler.Crear();
            _handler.TrabajoFallido += (nombre, ex) => Log.Warn($"NavesWindow: '{nombre}' falló — {ex.Message}");
            // This must run before CargarTipologia(inicial) at the end of the constructor, so the
            // initial type finds its config.
            foreach (NaveTipologia t in Enum.GetValues(typeof(NaveTipologia)))
                _configs[t] = new NaveIndustrialConfig { Tipologia = t };
            // The handler lives exactly as long as the window, so jobs cannot be queued on a
            // disposed handler.
            Closed += (_, __) => _handler.Dispose();
            CargarTipologia(inicial);
        }

        /// <summary>
        /// Shows the form of one typology: each typology keeps its own form and config, made on first
        /// use; all share the window's selection session, so a form shown again refreshes its summary.
        /// </summary>
        public void CargarTipologia(NaveTipologia tipologia)
        {
            if (!_vistas.TryGetValue(tipologia, out var vista))
            {
                vista = new NaveConfigView(tipologia, _configs[tipologia], _sesion);
                vista.Inyectar(_uiApp, _handler);
                _vistas[tipologia] = vista;
            }
            else vista.RefrescarResumen();
            MainContentHost.Content = vista;
        }

        private void OnDosAguasClick(object sender, RoutedEventArgs e) => CargarTipologia(NaveTipologia.DosAguas);
        private void OnUnAguaClick(object sender, RoutedEventArgs e) => CargarTipologia(NaveTipologia.UnAgua);
        private void OnTresAguasClick(object sender, RoutedEventArgs e) => CargarTipologia(NaveTipologia.TresAguas);
        private void OnCuatroAguasClick(object sender, RoutedEventArgs e) => CargarTipologia(NaveTipologia.CuatroAguas);
        private void OnParabolicaClick(object sender, RoutedEventArgs e) => CargarTipologia(NaveTipologia.Parabolica);

        private void CustomTitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// The work is queued rather than run here. The lambda receives its application from the
        /// handler, and the job name is what TrabajoFallido reports in the log.
        /// </summary>
        private void EliminarNaves_Click(object sender, RoutedEventArgs e) =>
            _handler.Encolar("Eliminar naves", app => new RalnoVan.Helpers.Naves.NaveModelBuilder(app).EliminarNaves());
        private void Metrado_Click(object sender, RoutedEventArgs e) =>
            _handler.Encolar("Metrado de naves", app => new RalnoVan.Helpers.Naves.NaveModelBuilder(app).GenerarMetrado());
    }
}
