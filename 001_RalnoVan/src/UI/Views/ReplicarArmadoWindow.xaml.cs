/*
 * Searches for elements that match a source element and lets the user tick which ones receive its
 * reinforcement. A search runs on open and whenever the scope radio buttons change; results start
 * all ticked, and those that already have bars get a warning. The ticked Ids and the replace
 * choice are exposed as properties for the caller once the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Services;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RalnoVan.UI.Views
{
    public partial class ReplicarArmadoWindow : Window
    {
        private readonly Document _doc;
        private readonly Element _origen;
        private List<ReplicateReinforcementService.GemeloCandidato> _gemelos
            = new List<ReplicateReinforcementService.GemeloCandidato>();

        public List<ElementId> Seleccionados { get; } = new List<ElementId>();
        public bool Reemplazar { get; private set; }

        public ReplicarArmadoWindow(Document doc, Element origen, int barras)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);
            _doc = doc;
            _origen = origen;
            TxtOrigen.Text = string.Format(Lang.Get("Rep_Source"), origen.Name, barras);
            // Searching waits for Loaded, after _doc and _origen have been set.
            Loaded += (_, __) => Buscar();
        }

        private void Alcance_Checked(object sender, RoutedEventArgs e)
        {
            // The radio checked in XAML raises Checked during InitializeComponent, before _doc and
            // _origen are set; the guard skips that call.
            if (IsLoaded) Buscar();
        }

        private void Buscar()
        {
            // Vista wins over Nivel; with neither checked the scope is Modelo.
            var alcance = RbVista.IsChecked == true ? ReplicateReinforcementService.Alcance.Vista
                        : RbNivel.IsChecked == true ? ReplicateReinforcementService.Alcance.Nivel
                        : ReplicateReinforcementService.Alcance.Modelo;
            // Disposing the overlay hides it once the search returns.
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                _gemelos = ReplicateReinforcementService.BuscarGemelos(_doc, _origen, alcance);
            }
            foreach (var g in _gemelos)
            {
                g.Marcado = true;
                g.Aviso = g.BarrasActuales > 0 ? Lang.Get("Rep_HasRebar") : string.Empty;
            }
            Refrescar();
            // The select-all box shows checked whenever there is at least one result, since all
            // were just ticked.
            ChkTodos.IsChecked = _gemelos.Any();
            TxtVacio.Visibility = _gemelos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Refrescar()
        {
            // Resetting to null makes the list rebuild its rows so ticks changed in code are
            // shown.
            LstGemelos.ItemsSource = null;
            LstGemelos.ItemsSource = _gemelos;
            Actualizar();
        }

        private void Actualizar()
        {
            int marcados = _gemelos.Count(g => g.Marcado);
            TxtResumen.Text = string.Format(Lang.Get("Rep_Found"), marcados, _gemelos.Count);
            // Run stays disabled while nothing is ticked.
            BtnRun.IsEnabled = marcados > 0;
        }

        /// <summary>
        /// Click fires after the toggle, so the TwoWay binding has already updated Marcado and the
        /// count is current.
        /// </summary>
        private void Item_Click(object sender, RoutedEventArgs e) => Actualizar();

        private void ChkTodos_Click(object sender, RoutedEventArgs e)
        {
            bool on = ChkTodos.IsChecked == true;
            foreach (var g in _gemelos) g.Marcado = on;
            Refrescar();
        }

        private void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            Seleccionados.Clear();
            foreach (var g in _gemelos)
                if (g.Marcado) Seleccionados.Add(g.Id);
            Reemplazar = ChkReemplazar.IsChecked == true;
            // Returns true only when at least one Id was collected.
            DialogResult = Seleccionados.Count > 0;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
