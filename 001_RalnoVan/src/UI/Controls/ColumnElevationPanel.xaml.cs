/*
 * Wraps a ColumnViewCanvas with a view selector, a Fit button and a lap row that starts hidden,
 * and passes host data into the canvas. Show and ShowCustomStirrups clear the canvas's collections
 * before filling them, so repeated calls replace earlier data rather than adding to it, and both
 * end with Refresh. Fit and a view change both reset the canvas view. The two events pass straight
 * through to the canvas's own events. ConectarTraslapes reveals the lap row and hands its controls
 * to a TraslapeColumnaUi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Helpers;
using RalnoVan.Models;
using ColumnPlacer = RalnoVan.Helpers.ColumnPlacer;

namespace RalnoVan.UI.Controls
{
    /// <summary>
    /// Panel reutilizable: ComboBox vista + Fit + ColumnViewCanvas interactivo.
    /// El consumidor alimenta el canvas con Show / ShowCustomStirrups y reacciona a
    /// StirrupsChanged o BarsStretched.
    /// </summary>
    public partial class ColumnElevationPanel : UserControl
    {
        /// <summary>
        /// Blocks CmbView_SelectionChanged while the constructor sets the first selection, so no
        /// mode is pushed to the canvas during construction.
        /// </summary>
        private bool _loading = true;

        public ColumnElevationPanel()
        {
            InitializeComponent();
            CmbView.ItemsSource = new string[]
            {
                Localization.Lang.Get("IrrCol_ViewFront"), Localization.Lang.Get("IrrCol_ViewRight"),
                Localization.Lang.Get("IrrCol_ViewBack"), Localization.Lang.Get("IrrCol_ViewLeft"),
                Localization.Lang.Get("IrrCol_ViewPlan"), Localization.Lang.Get("IrrCol_ViewIso")
            };
            // The combo index is cast to ColumnViewMode, so the list order has to follow that
            // enum; index 5 is the isometric entry.
            CmbView.SelectedIndex = 5;
            _loading = false;
        }

        /// <summary>Canvas interno expuesto al host.</summary>
        public ColumnViewCanvas Canvas => Elevation;

        public event EventHandler StirrupsChanged
        {
            add => Elevation.StirrupsChanged += value;
            remove => Elevation.StirrupsChanged -= value;
        }

        public event EventHandler BarsStretched
        {
            add => Elevation.BarsStretched += value;
            remove => Elevation.BarsStretched -= value;
        }

        public void Show(ColumnPreviewData data, IReadOnlyList<double> stirrupZs, IReadOnlyList<ColumnStory> stories,
            IReadOnlyList<ColumnPlacer.Pt2> hookDirs, double hookLengthFt,
            IReadOnlyList<(double zInf, double zSup)> beams = null, string label = null)
        {
            Elevation.Beams.Clear();
            if (beams != null) Elevation.Beams.AddRange(beams);
            Elevation.HostLabel = label ?? "";
            Elevation.Interactive = true;
            Elevation.Stories.Clear();
            Elevation.Stories.AddRange(stories);
            // When stories exist they set the vertical range and data's own limits are ignored.
            // For example, stories 0–3 and 3–6.5 give a range of 0 to 6.5. With no stories,
            // data.ZBottom and data.ZTop are used.
            double zb = data.ZBottom, zt = data.ZTop;
            if (Elevation.Stories.Count > 0)
            {
                zb = Elevation.Stories.Min(s => s.ZBottom);
                zt = Elevation.Stories.Max(s => s.ZTop);
            }
            Elevation.ZBottom = zb;
            Elevation.ZTop = zt;
            Elevation.Profile = data.Profile;
            Elevation.StirrupPath = data.StirrupPath;
            Elevation.ExtraLoops.Clear();
            Elevation.ExtraLoops.AddRange(data.StirrupLoops);
            Elevation.OpenLoops.Clear();
            Elevation.OpenLoops.AddRange(data.OpenLoops);
            Elevation.DrawBars = data.DrawVerticalBars;
            Elevation.Bars = data.Bars;
            Elevation.MainDiameterFt = data.MainDiameterFt;
            Elevation.StirrupDiameterFt = data.StirrupDiameterFt;
            Elevation.HookLengthFt = hookLengthFt;
            Elevation.HookDirs.Clear();
            Elevation.HookDirs.AddRange(hookDirs);
            Elevation.StirrupZs.Clear();
            Elevation.StirrupZs.AddRange(stirrupZs);
            Elevation.Refresh();
        }

        /// <summary>Pinta estribos irregulares definidos por nodos con forma libre.</summary>
        public void ShowCustomStirrups(IReadOnlyList<IrregularSectionCanvas.CanvasTie> definiciones, IReadOnlyList<ColumnPlacer.Pt2> bars, double grip)
        {
            Elevation.CustomStirrups.Clear();
            foreach (var d in definiciones)
            {
                // Explicit nodes win when there are two or more. Otherwise the entries are bar
                // indices looked up in bars, and out-of-range ones are dropped; for example,
                // indices {0, 7} with 4 bars yield only bars[0].
                var nodosPlan = d.Nodos.Count >= 2 ? new List<ColumnPlacer.Pt2>(d.Nodos)
                    : d.Bars.Where(i => i >= 0 && i < bars.Count).Select(i => bars[i]).ToList();
                if (d.IsTie)
                {
                    if (nodosPlan.Count >= 2)
                        Elevation.CustomStirrups.Add(new ColumnViewCanvas.ViewTie { Points = nodosPlan, Type = d.Type });
                }
                else if (nodosPlan.Count >= 3)
                {
                    if (d.Nodos.Count >= 3) // en bucle: el polígono ya es el estribo
                    {
                        Elevation.CustomStirrups.Add(new ColumnViewCanvas.ViewTie { Points = nodosPlan, Type = d.Type });
                    }
                    else
                    {
                        // Built from bars, the stirrup is traced through them and wrapped with
                        // grip. If wrapping returns fewer than three points, the unwrapped stirrup
                        // is drawn instead.
                        var s = IrregularColumnGeometry.StirrupThrough(nodosPlan);
                        var w = IrregularColumnGeometry.WrapAround(s, grip);
                        Elevation.CustomStirrups.Add(new ColumnViewCanvas.ViewTie { Points = w.Count >= 3 ? w : s, Type = d.Type });
                    }
                }
            }
            Elevation.Refresh();
        }

        public void Fit() => Elevation.ResetView();

        /// <summary>Habilita y conecta los traslapes.</summary>
        internal TraslapeColumnaUi ConectarTraslapes(IColumnLapConfig cfg, Action refrescar)
        {
            // The row is collapsed in the XAML and becomes visible only through this call.
            FilaTraslape.Visibility = Visibility.Visible;
            return new TraslapeColumnaUi(ChkLap, CmbLapType, TxtStockLength, Elevation, cfg, refrescar);
        }

        private void CmbView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            // Math.Max turns the -1 index of an empty selection into mode 0. The view is then
            // reset for the new projection, the same as Fit.
            Elevation.Mode = (ColumnViewMode)Math.Max(0, CmbView.SelectedIndex);
            Elevation.ResetView();
        }

        private void BtnFit_Click(object sender, RoutedEventArgs e) => Fit();
    }
}
