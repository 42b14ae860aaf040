/*
 * Wraps an IrregularSectionCanvas (Plan) and re-raises most of its events as the panel's own. It
 * turns the canvas's requests for a bar type, a segment length or a zone into small popups: a
 * context menu, the TxtCota box and the PanelZona strip. Show loads preview data into the canvas,
 * and Read and Write convert between the canvas's CanvasTie objects and CustomStirrup records.
 * AutoPerimeter is shared state: when it is off, Show leaves out the automatic stirrup loops and
 * path, and dropping stirrups on the canvas turns it off. _zonaEnCurso carries the zone chosen in
 * PedirZona over to the Enter handler of TxtZonaCantidad.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using ColumnPlacer = RalnoVan.Helpers.ColumnPlacer;

namespace RalnoVan.UI.Controls
{
    /// <summary>
    /// Panel reutilizable de construccion de seccion irregular.
    /// Contiene el lienzo y el combo Columna|Fundación.
    /// </summary>
    public partial class ColumnSectionPanel : UserControl
    {
        /// <summary>
        /// Stays null until SetFooting is called; FootingCenter returns it unchanged.
        /// </summary>
        private XYZ _footingCenter;
        /// <summary>
        /// True while the constructor runs, so setting SelectedIndex to 0 there does not reach
        /// CmbScope_SelectionChanged, which would change Plan.Scope and reset the zoom.
        /// </summary>
        private bool _loading = true;
        private List<string> _barTypes = new List<string>();
        /// <summary>
        /// Index of the zone whose popup is open, or -1 for none; SalirDeModos resets it, and
        /// ZonaConfigurada is raised only when it is zero or more.
        /// </summary>
        private int _zonaEnCurso = -1;

        /// <summary>
        /// Starts true; Show reads it to decide whether the computed stirrup perimeter is drawn.
        /// </summary>
        public bool AutoPerimeter { get; private set; } = true;

        public ColumnSectionPanel()
        {
            InitializeComponent();
            // Index 0 is the column scope and index 1 the footing scope; CmbScope_SelectionChanged
            // depends on this order.
            CmbScope.ItemsSource = new[] { Lang.Get("IrrCol_ScopeColumn"), Lang.Get("IrrCol_ScopeFooting") };
            CmbScope.SelectedIndex = 0;
            Plan.SelectionEnabled = true;
            Plan.SelectionChanged += (s, e) => SelectionChanged?.Invoke(this, e);
            Plan.BarsMoved += (s, e) => BarsMoved?.Invoke(this, e);
            Plan.HooksChanged += (s, e) => HooksChanged?.Invoke(this, e);
            Plan.BarTypeRequested += (s, i) => PedirDiametro(i);
            Plan.CutsChanged += (s, e) => CutsChanged?.Invoke(this, e);
            Plan.CutEditRequested += (s, a) => PedirCota(a.Item1, a.Item2);
            Plan.ZonaElegida += (s, z) => PedirZona(z);
            Plan.AlmaCambiada += (s, e) => AlmaCambiada?.Invoke(this, e);
            Plan.EstribosCambiados += (s, e) => EstribosCambiados?.Invoke(this, e);
            // The flag is switched off before relaying, so a subscriber that calls Show again
            // already gets no automatic perimeter.
            Plan.EstribosSueltos += (s, e) =>
            {
                SetAutoPerimeter(false);
                EstribosSueltos?.Invoke(this, e);
            };
            _loading = false;
        }

        public IrregularSectionCanvas Canvas => Plan;

        /// <summary>Tipos de barra que se ofrecen en los menús del lienzo.</summary>
        public List<string> BarTypes
        {
            get => _barTypes;
            // Replaces the list reference; PedirZona rebinds the combo's ItemsSource each time it
            // opens, so the new list shows there and in the next bar-type menu.
            set => _barTypes = value;
        }

        public event EventHandler BarTypesChanged;
        /// <summary>Tramos modificados en el lienzo.</summary>
        public event EventHandler CutsChanged;
        public event EventHandler AlmaCambiada;
        public event EventHandler EstribosCambiados;
        /// <summary>Se soltaron estribos en el lienzo: el perímetro automático se apaga.</summary>
        public event EventHandler EstribosSueltos;

        public bool SegmentMode
        {
            get => Plan.SegmentMode;
            set { Plan.SegmentMode = value; Plan.InvalidateVisual(); }
        }

        /// <summary>
        /// Returns the canvas's own list, so changes made through it act on the canvas directly.
        /// </summary>
        public List<(double Desde, double Cm)> Tramos => Plan.Tramos;

        /// <summary>Se fijó la cantidad de barras de una zona, con su tipo de barra.</summary>
        public event EventHandler<(int Zona, string Tipo, int Cantidad)> ZonaConfigurada;

        private void PedirZona(int zona)
        {
            // A negative zone only closes the popup and leaves _zonaEnCurso unchanged.
            if (zona < 0) { PanelZona.Visibility = Visibility.Collapsed; return; }
            _zonaEnCurso = zona;
            CmbZonaBarra.ItemsSource = BarTypes;
            // A previous selection is kept; the first bar type is picked only when nothing is
            // selected yet.
            if (CmbZonaBarra.SelectedItem == null && BarTypes.Count > 0)
                CmbZonaBarra.SelectedIndex = 0;
            // The last typed count is reused; 4 is filled in only when the box is blank.
            if (string.IsNullOrWhiteSpace(TxtZonaCantidad.Text))
                TxtZonaCantidad.Text = "4";
            var a = Plan.CentroDeZona(zona);
            // Places the popup 80 px left of and 16 px above the zone centre, clamped at 0; for
            // example a centre at (50, 10) gives a margin of (0, 0).
            PanelZona.Margin = new Thickness(Math.Max(0, a.X - 80), Math.Max(0, a.Y - 16), 0, 0);
            PanelZona.Visibility = Visibility.Visible;
            TxtZonaCantidad.Focus();
            TxtZonaCantidad.SelectAll();
        }

        private void TxtZonaCantidad_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                PanelZona.Visibility = Visibility.Collapsed;
                Plan.Focus();
                e.Handled = true;
                return;
            }
            if (e.Key != Key.Enter) return;
            // Text that is not a positive integer falls back to 4: "abc" or "0" gives 4, while " 6
            // " gives 6.
            int n = int.TryParse(TxtZonaCantidad.Text.Trim(), out var leido) && leido > 0 ? leido : 4;
            // With no bar type selected the zone is reported with an empty type string.
            string tipo = CmbZonaBarra.SelectedItem as string ?? "";
            PanelZona.Visibility = Visibility.Collapsed;
            Plan.Focus();
            e.Handled = true;
            if (_zonaEnCurso >= 0)
                ZonaConfigurada?.Invoke(this, (_zonaEnCurso, tipo, n));
        }

        public IrregularSectionCanvas.ModoLienzo Modo
        {
            get => Plan.Modo;
            set { Plan.Modo = value; Plan.InvalidateVisual(); }
        }

        /// <summary>
        /// Sale de cualquier modo de dibujo del lienzo y cierra los cuadros
        /// de entrada de cota y de zona.
        /// </summary>
        public void SalirDeModos()
        {
            // The Modo setter also redraws the canvas.
            Modo = IrregularSectionCanvas.ModoLienzo.Nada;
            Plan.CerrarLimite();
            TxtCota.Visibility = Visibility.Collapsed;
            PanelZona.Visibility = Visibility.Collapsed;
            _zonaEnCurso = -1;
        }

        private void PedirCota(System.Windows.Point donde, double cm)
        {
            // Shown rounded to whole units with the invariant culture; for example 32.6 becomes
            // "33".
            TxtCota.Text = System.Math.Round(cm).ToString(CultureInfo.InvariantCulture);
            TxtCota.Margin = new Thickness(Math.Max(0, donde.X - 32), Math.Max(0, donde.Y - 12), 0, 0);
            TxtCota.Visibility = Visibility.Visible;
            TxtCota.Focus();
            TxtCota.SelectAll();
        }

        private void TxtCota_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { TxtCota.Visibility = Visibility.Collapsed; Plan.Focus(); e.Handled = true; return; }
            if (e.Key != Key.Enter) return;
            // A comma is read as a decimal point, so "12,5" gives 12.5; zero, negative or
            // unreadable input just closes the box and leaves the segment unchanged.
            if (double.TryParse(TxtCota.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0) Plan.AjustarUltimoTramo(v);
            TxtCota.Visibility = Visibility.Collapsed;
            Plan.Focus();
            e.Handled = true;
        }
        /// <summary>
        /// Losing focus discards the typed value without applying it.
        /// </summary>
        private void TxtCota_LostFocus(object sender, System.Windows.RoutedEventArgs e)
            => TxtCota.Visibility = Visibility.Collapsed;

        /// <summary>Se pidió la longitud exacta de la barra elegida.</summary>
        public event EventHandler<int> LongitudPedida;

        private void PedirDiametro(int indice)
        {
            var menu = new System.Windows.Controls.ContextMenu();
            // The set-length item appears only when LongitudPedida has a subscriber, and the
            // separator only when bar types follow it; with neither, no menu opens.
            if (LongitudPedida != null) { var largo = new System.Windows.Controls.MenuItem { Header = Lang.Get("Canvas_SetLength") }; largo.Click += (_, _) => LongitudPedida?.Invoke(this, indice); menu.Items.Add(largo); if (BarTypes.Count > 0) menu.Items.Add(new System.Windows.Controls.Separator()); }
            else if (BarTypes.Count == 0) return;
            foreach (var bt in BarTypes)
            {
                var item = new System.Windows.Controls.MenuItem { Header = bt };
                string elegido = bt;
                item.Click += (_, _) =>
                {
                    Plan.Recordar();  // deshacer/rehacer del cambio de barra
                    while (Plan.BarTypeOf.Count < Plan.Bars.Count) Plan.BarTypeOf.Add("");
                    // If the clicked bar belongs to a selection of more than one bar, the type
                    // goes to every selected bar; otherwise only to the clicked bar. Indices
                    // outside the list are skipped.
                    var objetivos = Plan.Selected.Contains(indice) && Plan.Selected.Count > 1
                        ? Plan.Selected.ToList() : new List<int> { indice };
                    foreach (var i in objetivos)
                        if (i >= 0 && i < Plan.BarTypeOf.Count) Plan.BarTypeOf[i] = elegido;
                    BarTypesChanged?.Invoke(this, EventArgs.Empty);
                };
                menu.Items.Add(item);
            }
            menu.PlacementTarget = Plan;
            menu.IsOpen = true;
        }

        /// <summary>Centro de la fundacion.</summary>
        public XYZ FootingCenter => _footingCenter;

        public event EventHandler SelectionChanged;

        public event EventHandler BarsMoved;

        public event EventHandler HooksChanged;

        public void SetFooting(XYZ center, List<ColumnPlacer.Pt2> outline)
        {
            // The outline goes straight to the canvas, and the center is kept only for
            // FootingCenter.
            Plan.Footing = outline;
            _footingCenter = center;
        }

        public void Show(ColumnPreviewData data, double coverMm, IReadOnlyList<ColumnPlacer.Pt2> hookDirs, double hookLengthFt)
        {
            Plan.AxisFrom = data.AxisFrom;
            Plan.AxisTo = data.AxisTo;
            Plan.SetEje(data.Axis);
            Plan.ExtraLoops.Clear();
            // With AutoPerimeter off, neither the stirrup loops nor the stirrup path are loaded,
            // so only user-placed stirrups remain.
            if (AutoPerimeter) Plan.ExtraLoops.AddRange(data.StirrupLoops);
            Plan.ExtraProfiles.Clear();
            Plan.ExtraProfiles.AddRange(data.PlanOnlyLoops);
            Plan.VoidLoops.Clear();
            Plan.VoidLoops.AddRange(data.PlanVoidLoops);
            Plan.OpenPaths.Clear();
            Plan.OpenPaths.AddRange(data.OpenPaths);
            Plan.BarBounds = data.BarBounds;
            Plan.MainDiameterFt = data.MainDiameterFt;
            Plan.StirrupDiameterFt = data.StirrupDiameterFt;
            Plan.HookLengthFt = hookLengthFt;
            Plan.SetSection(data.Profile, AutoPerimeter ? data.StirrupPath : new List<ColumnPlacer.Pt2>(), data.Bars);
            // A null hookDirs leaves the canvas's current hooks as they are.
            if (hookDirs != null) Plan.SetHooks(hookDirs);
            // Counts the profile, plan-only and void points but not open paths; for example a
            // profile of 8 points plus one plan-only loop of 4 gives 12.
            int puntos = data.Profile.Count + data.PlanOnlyLoops.Sum(l => l.Count) + data.PlanVoidLoops.Sum(l => l.Count);
            LblInfo.Text = string.Format(Lang.Get("IrrCol_PlanInfo"), puntos, data.Bars.Count, coverMm);
        }

        public void MostrarAviso(string texto) => LblInfo.Text = texto;

        public void Fit() => Plan.ResetZoom();

        /// <summary>
        /// Pairs X and Y only up to the shorter list, so an extra coordinate on either side is
        /// dropped.
        /// </summary>
        private static List<ColumnPlacer.Pt2> Nodos(CustomStirrup cs)
        {
            var nodos = new List<ColumnPlacer.Pt2>();
            int n = Math.Min(cs.NodoX.Count, cs.NodoY.Count);
            for (int i = 0; i < n; i++)
                nodos.Add(new ColumnPlacer.Pt2(cs.NodoX[i], cs.NodoY[i]));
            return nodos;
        }

        /// <summary>
        /// Keeps a stirrup if it has at least two nodes, or else at least two bars for a tie and
        /// three for any other type; for example a closed stirrup with two bars and no nodes is
        /// dropped. Lists are copied, and the side, angle and length values come from the canvas's
        /// effective values rather than the stored fields.
        /// </summary>
        public List<CustomStirrup> Read() => Plan.CustomStirrups
            .Where(g => g.Nodos.Count >= 2 || (g.IsTie ? g.Bars.Count >= 2 : g.Bars.Count >= 3))
            .Select(g => new CustomStirrup
            {
                BarIndices = new List<int>(g.Bars),
                Type = g.Type,
                Holgura = g.Holgura,
                HolguraLado = new List<double>(g.HolguraLado),
                NodoX = g.Nodos.Select(n => n.X).ToList(),
                NodoY = g.Nodos.Select(n => n.Y).ToList(),
                LadoIni = Plan.LadoEfectivo(g, false),
                LadoFin = Plan.LadoEfectivo(g, true),
                AnguloIni = Plan.AnguloEfectivo(g, false),
                AnguloFin = Plan.AnguloEfectivo(g, true),
                LargoIni = Plan.LargoEfectivo(g, false),
                LargoFin = Plan.LargoEfectivo(g, true)
            })
            .ToList();

        public void Write(IEnumerable<CustomStirrup> stirrups)
        {
            // Replaces every existing canvas stirrup; the lists are copied so later edits on
            // either side do not affect the other.
            Plan.CustomStirrups.Clear();
            foreach (var st in stirrups)
                Plan.CustomStirrups.Add(new IrregularSectionCanvas.CanvasTie
                {
                    Bars = new List<int>(st.BarIndices),
                    Type = st.Type,
                    Holgura = st.Holgura,
                    HolguraLado = new List<double>(st.HolguraLado),
                    Nodos = Nodos(st),
                    LadoIni = st.LadoIni,
                    LadoFin = st.LadoFin,
                    AnguloIni = st.AnguloIni,
                    AnguloFin = st.AnguloFin,
                    LargoIni = st.LargoIni,
                    LargoFin = st.LargoFin
                });
        }

        private void ChkDims_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // IsChecked is nullable, and only an explicit true shows the dimensions.
            Plan.ShowDimensions = ChkDims.IsChecked == true;
            Plan.InvalidateVisual();
        }

        private void CmbScope_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            Plan.Scope = CmbScope.SelectedIndex == 1 ? SectionScope.Footing : SectionScope.Column;
            // Changing the scope also resets the zoom.
            Plan.ResetZoom();
        }

        public void SetAutoPerimeter(bool on)
        {
            // Only sets the flag; the canvas changes on the next call to Show.
            AutoPerimeter = on;
        }

    }
}
