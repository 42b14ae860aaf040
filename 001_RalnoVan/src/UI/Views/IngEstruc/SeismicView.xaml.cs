/*
 * Computes and shows the static seismic load for an imported structural model, applies the story
 * forces to it, and edits and applies per-story live loads. UpdateView must run first: it stores
 * the model that every button handler works on, loads the saved parameters, fills hn when it is
 * empty and rebuilds the live-load table. Calculating stores a result whose positive base shear
 * enables applying it. Any later parameter change disables applying again until the next
 * calculation. The two events let the host react after loads change or when combinations are
 * requested.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Localization;
using RalnoVan.Models.IngEstruc;
using RalnoVan.Services.IngEstruc;
using RalnoVan.Helpers;

namespace RalnoVan.UI.Views.IngEstruc
{
    public partial class SeismicView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Null until UpdateView receives a model; every handler returns early while it is null.
        /// </summary>
        private StructuralModel? _model;
        /// <summary>
        /// Last calculation result; applying it is allowed only while its V is positive.
        /// </summary>
        private RalnoVan.Services.IngEstruc.SeismicResult? _lastResult;
        /// <summary>
        /// Rows bound to DgCargaViva, so edits made in the grid are written straight into these
        /// objects.
        /// </summary>
        private List<LiveLoadStory> _liveTable = new List<LiveLoadStory>();

        public event EventHandler? RunCombinationsRequested;
        public event EventHandler? ModelLoadsChanged;

        public SeismicView()
        {
            InitializeComponent();
            WindowConfigService.Attach(this);
        }

        /// <summary>
        /// The busy overlay is disposed when the using block ends.
        /// </summary>
        public void UpdateView(StructuralModel? model)
        {
            using (BusyOverlay.Show(RalnoVan.Localization.Lang.Get("Busy_Working")))
            {
            _model = model;
            _lastResult = null;
            BtnAplicarSismo.IsEnabled = false;
            DgPisos.ItemsSource = null;
          
            LoadParams();
            // Reuses the Auto button handler to fill hn only when the box is empty, so a value
            // typed by the user or restored by LoadParams is kept.
            if (model != null && string.IsNullOrWhiteSpace(TxtHn.Text)) BtnHnAuto_Click(this, new System.Windows.RoutedEventArgs());

            // Tabla de carga viva: se reconstruye con cada modelo importado
            _liveTable = model != null ? LiveLoadService.BuildStoryTable(model) : new List<LiveLoadStory>();
            DgCargaViva.ItemsSource = _liveTable;
        }
        }

        public IReadOnlyList<LiveLoadStory> CurrentLiveTable() => _liveTable;

        public SeismicParams CurrentParams()
        {
            // Tries invariant culture first to match the format written by the Auto button. If
            // that gives zero or fails, it retries with the current culture. For example, "12,5"
            // fails here but becomes 12.5 in a culture that uses a comma as the decimal separator.
            _ = double.TryParse(TxtHn.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double hn);
            if (hn <= 0) _ = double.TryParse(TxtHn.Text, out hn);
            // Zone is the index plus one (Zona 1..4). The enum casts clamp a missing selection
            // (-1) to the first value.
            return new SeismicParams
            {
                Zone = CmbZona.SelectedIndex + 1,
                Soil = (SoilType)Math.Max(0, CmbSuelo.SelectedIndex),
                Use = (BuildingUse)Math.Max(0, CmbUso.SelectedIndex),
                System = (StructuralSystem)Math.Max(0, CmbSistema.SelectedIndex),
                Hn = hn,
                Ia = FactorDe(CmbIa),
                Ip = FactorDe(CmbIp)
            };
        }

        // Factor guardado en el Tag del ítem seleccionado; 1.0 si no hay un valor válido.
        private static double FactorDe(ComboBox cmb)
        {
            if (!(cmb?.SelectedItem is ComboBoxItem item)) return 1.0;
            // For example, the item with Tag "0.90" yields 0.90. A missing Tag, unparsable text or
            // a value of zero or less yields 1.0.
            return double.TryParse(item.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double factor) && factor > 0
                ? factor
                : 1.0;
        }

        /// <summary>
        /// Selects the item whose Tag equals the factor within 1e-9. If none matches, it falls back
        /// to the first (regular) item. For example, 0.85 selects "0.85", but 0.80 selects "Regular
        /// (1.00)".
        /// </summary>
        private static void SeleccionarFactor(ComboBox cmb, double factor)
        {
            if (cmb == null) return;
            foreach (var obj in cmb.Items)
            {
                if (!(obj is ComboBoxItem item)) continue;
                if (double.TryParse(item.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double valor)
                    && Math.Abs(valor - factor) < 1e-9)
                {
                    cmb.SelectedItem = item;
                    return;
                }
            }
            cmb.SelectedIndex = 0;
        }

        // Parámetros sísmicos persistidos por archivo de proyecto.
        private string ParamsPath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evvilin", "IngEstruc");
            // Creating the folder on every call means the path returned can always be written to.
            Directory.CreateDirectory(dir);
            var nombre = _model?.ProjectName ?? "default";
            // For example, project "Casa:A" gives "seismic_Casa_A.json". Without a model or
            // project name, "default" is used.
            foreach (var c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, '_');
            return Path.Combine(dir, "seismic_" + nombre + ".json");
        }

        // Cualquier cambio de marco/zona/suelo/Hn deja los resultados desactualizados:
        // se invalida el resultado y se exige volver a calcular antes de aplicar.
        private void Params_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Setting SelectedIndex in markup raises SelectionChanged during InitializeComponent,
            // before the control is loaded. This guard keeps that from saving defaults or touching
            // controls that are not yet assigned.
            if (!this.IsLoaded) return;

            BtnAplicarSismo.IsEnabled = false;
            ActualizarRCompuesto();
            SaveParams();
        }

        // ── Altura desde la nube de nodos ───
        private void BtnHnAuto_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_model == null || _model.NodeCount == 0) return;
            double zmin = _model.Nodes.Min(n => n.Z);
            double zmax = _model.Nodes.Max(n => n.Z);
            // Node Z is divided by 1000, so coordinates are taken as millimetres. For example, Z
            // from 0 to 12500 gives "12.50" m.
            TxtHn.Text = ((zmax - zmin) / 1000.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }

        // ═══ CALCULAR SISMO ESTÁTICO ═══
        private void BtnCalcular_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using (BusyOverlay.Show(RalnoVan.Localization.Lang.Get("Busy_Working")))
            {
            if (_model == null || _model.NodeCount == 0)
            {
                System.Windows.MessageBox.Show("Importe el modelo desde Revit antes de calcular el sismo.", "Sin modelo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var prm = CurrentParams();
            // Parameters are saved only here and on parameter changes, so the file reflects what
            // was last calculated or edited.
            _lastResult = RalnoVan.Services.IngEstruc.SeismicService.ComputeStaticSeismic(_model, prm);
            SaveParams();

            LstWarnings.ItemsSource = _lastResult.Warnings;

            // Converts the centre-of-mass coordinates from millimetres to metres for the grid.
            // Heights, weights and forces are shown as returned.
            var rows = _lastResult.Stories.Select(s => new StoryRow
            {
                Index = s.Index,
                HeightM = s.HeightM,
                WeightKN = s.WeightKN,
                ForceKN = s.ForceKN,
                CmXm = s.CmX / 1000.0,
                CmYm = s.CmY / 1000.0,
                CmNodeId = s.CmNodeId
            }).ToList();

            DgPisos.ItemsSource = rows;

            // A base shear of zero or less is treated as no result: applying stays disabled and
            // the subtitle keeps its previous text.
            if (_lastResult.V > 0)
            {
                TxtResultadoV.Text =
                    $"V = {_lastResult.V:F1} kN   ·   T = {_lastResult.T:F2} s   ·   " +
                    $"C = {_lastResult.C:F2}   ·   ZUCS/R = {_lastResult.ZUCS_R:F4}";
                BtnAplicarSismo.IsEnabled = true;
                TxtSubtitle.Text = _lastResult.Summary;
            }
            else
            {
                TxtResultadoV.Text = RalnoVan.Localization.Lang.Get("Fem_NoCalculado");
                BtnAplicarSismo.IsEnabled = false;
            }
        }
        }

        // ═══ APLICAR SÍSMO AL MODELO (fuerzas en nodos, ambos sentidos) ═══
        private void BtnAplicarSismo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using (BusyOverlay.Show(RalnoVan.Localization.Lang.Get("Busy_Working")))
            {
            if (_model == null || _lastResult == null || _lastResult.V <= 0) return;

            RalnoVan.Services.IngEstruc.SeismicService.ApplyToModel(_model, _lastResult);
            // Counts only stories that received a positive force, which is the number reported to
            // the user.
            int nPisos = _lastResult.Stories.Count(s => s.ForceKN > 0);
            TxtSubtitle.Text = $"Fuerzas sísmicas aplicadas: {nPisos} piso(s) en Sx y Sy — " +
                               "ejecute «Analizar combinaciones E.060» para incluirlas.";
            // Tells the host that the model's loads changed, so it can refresh whatever depends on
            // them.
            ModelLoadsChanged?.Invoke(this, EventArgs.Empty);
        }
        }

        // ═══ TABLA DE CARGA VIVA POR PISO ═══
        private void BtnAreaAuto_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using (BusyOverlay.Show(RalnoVan.Localization.Lang.Get("Busy_Working")))
            {
            if (_model == null) return;
            // The rebuilt table recomputes areas, but q values already in the table are copied
            // over by matching StoryIndex. Stories that did not exist before keep whatever q the
            // service sets.
            var rebuilt = LiveLoadService.BuildStoryTable(_model);
            // Conservar las sobrecargas ya editadas por el usuario
            foreach (var s in rebuilt)
            {
                var prev = _liveTable.FirstOrDefault(t => t.StoryIndex == s.StoryIndex);
                if (prev != null) s.Q_kNm2 = prev.Q_kNm2;
            }
            _liveTable = rebuilt;
            // Clearing the source first makes the grid drop its current rows before it binds the
            // new list.
            DgCargaViva.ItemsSource = null;
            DgCargaViva.ItemsSource = _liveTable;
        }
        }

        private void BtnAplicarViva_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using (BusyOverlay.Show(RalnoVan.Localization.Lang.Get("Busy_Working")))
            {
            if (_model == null)
            {
                System.Windows.MessageBox.Show("Importe el modelo antes de aplicar la carga viva.", "Sin modelo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // Confirmar cualquier edición en curso de la grilla
            DgCargaViva.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);

            // Returns how many beams received load; zero means nothing changed, and no event is
            // raised.
            int n = LiveLoadService.ApplyToModel(_model, _liveTable);
            if (n == 0)
            {
                System.Windows.MessageBox.Show("No se aplicó ninguna carga (revise q y áreas tributarias).", "Sin cargas", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            TxtSubtitle.Text = $"Carga viva aplicada sobre {n} viga(s) — " +
                               "ejecute «Analizar combinaciones E.060» para incluirla.";
            ModelLoadsChanged?.Invoke(this, EventArgs.Empty);
        }
        }

        // ═══ RUN COMBINATIONS ═══
        private void BtnRunCombos_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only raises the event; the combination analysis is run by whoever subscribes to it.
            RunCombinationsRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Display row for DgPisos that holds the centre-of-mass coordinates in metres, since the
        /// story data keeps them in millimetres.
        /// </summary>
        private sealed class StoryRow
        {
            public int Index { get; set; }
            public double HeightM { get; set; }
            public double WeightKN { get; set; }
            public double ForceKN { get; set; }
            public double CmXm { get; set; }
            public double CmYm { get; set; }
            public int CmNodeId { get; set; }
        }
    }
}
