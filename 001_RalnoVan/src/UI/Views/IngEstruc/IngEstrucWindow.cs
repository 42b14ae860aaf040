/*
 * The structural engineering window that CmdIngEstruc opens, built in code: on opening it reads
 * the document's structural model with RevitModelExtractor and shows it in tabs: SeismicView
 * (seismic and live loads), DiagramsView (member force diagrams), Render3DView (the 3D viewer, third
 * tab as its own comment places it), SectionsView, DisplacementsView,
 * DesignRCView and VerificationView. The seismic tab's
 * «Analizar combinaciones E.060» runs LoadCombinationService.RunAllCombinations on the model and
 * the diagrams are redrawn from the envelope it leaves active; the status line shows the run's
 * summary or the error that stopped it. «Aplicar y re-analizar» in the sections tab runs the same
 * analysis; loads applied in the seismic tab refresh the views; a bar picked in the 3D viewer
 * becomes the diagrams tab's element.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models.IngEstruc;
using RalnoVan.Services.IngEstruc;

namespace RalnoVan.UI.Views.IngEstruc
{
    public sealed class IngEstrucWindow : Window
    {
        private readonly Document _doc;
        private readonly SeismicView _seismic = new SeismicView();
        private readonly DiagramsView _diagrams = new DiagramsView();
        private readonly Render3DView _render3d = new Render3DView();
        private readonly SectionsView _sections = new SectionsView();
        private readonly DisplacementsView _displacements = new DisplacementsView();
        private readonly DesignRCView _design = new DesignRCView();
        private readonly VerificationView _verification = new VerificationView();
        private readonly TextBlock _estado = new TextBlock { Margin = new Thickness(8, 4, 8, 4) };
        private StructuralModel? _model;

        public IngEstrucWindow(Document doc)
        {
            _doc = doc;
            Title = Lang.Get("IngEstruc_IngEstruc");
            Width = 1100;
            Height = 760;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var tabs = new TabControl();
            tabs.Items.Add(new TabItem { Header = "Sismo y cargas", Content = _seismic });
            tabs.Items.Add(new TabItem { Header = "Diagramas", Content = _diagrams });
            tabs.Items.Add(new TabItem { Header = "3D", Content = _render3d });
            tabs.Items.Add(new TabItem { Header = "Secciones", Content = _sections });
            tabs.Items.Add(new TabItem { Header = "Desplazamientos", Content = _displacements });
            tabs.Items.Add(new TabItem { Header = "Diseño", Content = _design });
            tabs.Items.Add(new TabItem { Header = "Verificación", Content = _verification });
            _seismic.RunCombinationsRequested += (s, e) => Analizar();
            _seismic.ModelLoadsChanged += (s, e) => Mostrar();
            _sections.ReanalyzeRequested += (s, e) => Analizar();
            _render3d.ElementSelected += (s, id) => _diagrams.SelectElement(id);

            var raiz = new DockPanel();
            DockPanel.SetDock(_estado, Dock.Bottom);
            raiz.Children.Add(_estado);
            raiz.Children.Add(tabs);
            Content = raiz;

            Loaded += (s, e) => Importar();
        }

        private void Importar()
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                _model = new RevitModelExtractor(_doc).Extract();
                _estado.Text = _model.Status;
                _seismic.UpdateView(_model);
                _diagrams.UpdateView(_model, null!);
                Mostrar();
            }
        }

        private void Mostrar()
        {
            _render3d.UpdateView(_model);
            _sections.UpdateView(_model!);
            _displacements.UpdateView(_model!);
            _design.UpdateView(_model);
            _verification.UpdateView(_model!);
        }

        private void Analizar()
        {
            if (_model == null) return;
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                try
                {
                    var resumen = LoadCombinationService.RunAllCombinations(_model);
                    _estado.Text = resumen.Message;
                }
                catch (InvalidOperationException ex)
                {
                    _estado.Text = ex.Message;
                    MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // The active results are the envelope, which belongs to no single load case.
                _diagrams.UpdateView(_model, null!);
                Mostrar();
            }
        }
    }
}
