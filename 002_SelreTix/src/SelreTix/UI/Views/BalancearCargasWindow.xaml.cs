/*
 * Lists the installation's panels with the load on each phase, the imbalance and a suggested move,
 * and shows the circuits of the selected panel. Each Panel becomes a FilaTablero row. The row
 * keeps its panel in Origen, so selecting it lists that panel's circuits by slot without another
 * lookup. The reload button clears the panel list, the circuit list, the title and both counters.
 * Limite reads the imbalance limit from its text box and defaults to 10.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CompletenessCheck;
using SelreTix.Helpers;
using Panel = CompletenessCheck.Panel;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Balancea las cargas de los cuadros de la instalación repartiéndolas entre fases.
    /// Resume los desequilibrios del proyecto y, al elegir un cuadro, muestra su
    /// reparto por fase antes de aplicar la propuesta.
    /// </summary>
    public partial class BalancearCargasWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document      _doc;

        private List<Panel> _tableros =
            new List<Panel>();

        public BalancearCargasWindow(UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);

            _uiApp = uiApp;
            // Null when Revit has no active document, because of the ?. access.
            _doc   = uiApp.ActiveUIDocument?.Document;

            // Texto is static, so replacing it with the theme brush changes the neutral colour for
            // every FilaTablero built afterwards, in any window. The change is skipped when the
            // resource is missing or is not a Brush.
            if (TryFindResource("MacOSText") is Brush negro) FilaTablero.Texto = negro;
        }

        private double Limite
        {
            get
            {
                double valor;
                // Culture-aware parse: blank, unparsable, zero or negative text falls back to 10.
                return double.TryParse(TxtLimite.Text,
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.CurrentCulture, out valor) && valor > 0
                    ? valor
                    : 10d;
            }
        }


        private void Tablero_Seleccionado(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, or an item that is not a FilaTablero, empties the circuit list and
            // shows the no-selection title.
            if (!(LstTableros.SelectedItem is FilaTablero escogido))
            {
                LstCircuitos.ItemsSource = null;
                TxtCircuitosTitulo.Text  = Localization.Lang.Get("Bal_SinSeleccion");
                return;
            }

            // Los circuitos se muestran ordenados por su número de slot.
            LstCircuitos.ItemsSource = escogido.Origen.Circuitos.OrderBy(c => c.Slot).ToList();
            // The count covers all of the panel's circuits, the same set that the sorted list
            // above shows.
            TxtCircuitosTitulo.Text  = string.Format(Localization.Lang.Get("Bal_CircuitosDe"),
                                                     escogido.Nombre, escogido.Origen.Circuitos.Count);
        }


        /// <summary>
        /// Lee los tableros del modelo con los circuitos que salen de cada uno, reparte sus cargas
        /// entre fases y los lista con su desbalance frente al límite.
        /// </summary>
        private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) return;
            using (SelreTix.Helpers.BusyOverlay.Show(Localization.Lang.Get("Busy_Working")))
            {
                var porTablero = new Dictionary<long, Panel>();
                foreach (var sistema in new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem)).Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>())
                {
                    Element equipo = sistema.BaseEquipment;
                    if (equipo == null) continue;
                    if (!porTablero.TryGetValue(equipo.Id.Value, out Panel tablero))
                        porTablero[equipo.Id.Value] = tablero = new Panel { Id = equipo.Id, Nombre = equipo.Name, LimitePct = Limite };
                    tablero.Circuitos.Add(PhaseFormatting.ToCircuit(sistema.Id, sistema.CircuitNumber, sistema.PolesNumber, sistema.ApparentLoad, tablero.NumeroDeFases));
                }
                _tableros = porTablero.Values.OrderBy(t => t.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
                foreach (Panel t in _tableros) PhaseFormatting.Distribute(t);
                LstTableros.ItemsSource = _tableros.Select(FilaTablero.De).ToList();
                TxtDesbalanceados.Text = _tableros.Count(t => !t.SinCarga && !t.Cumple).ToString();
                TxtEquilibrados.Text = _tableros.Count(t => !t.SinCarga && t.Cumple).ToString();
            }
        }

        private void Tablero_DobleClic(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LstTableros.SelectedItem is FilaTablero fila && fila.Origen.Id != ElementId.InvalidElementId)
                SelreTix.Helpers.VentanaRevit.Enfocar(_uiApp, new List<ElementId> { fila.Origen.Id });
        }

        private void Circuito_DobleClic(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LstCircuitos.SelectedItem is Circuit circuito && circuito.Id != ElementId.InvalidElementId)
                SelreTix.Helpers.VentanaRevit.Enfocar(_uiApp, new List<ElementId> { circuito.Id });
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void BtnRecargar_Click(object sender, RoutedEventArgs e)
        {
            // A new list replaces the old one instead of clearing it, so any earlier reference to
            // the previous list keeps its contents.
            _tableros = new List<Panel>();
            LstTableros.ItemsSource  = null;
            LstCircuitos.ItemsSource = null;
            TxtCircuitosTitulo.Text  = Localization.Lang.Get("Bal_SinSeleccion");
            // Both counters go back to "0" to match the now empty panel list.
            TxtDesbalanceados.Text   = TxtEquilibrados.Text = "0";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)    => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        /// <summary>
        /// Any state other than maximised, including minimised, switches to maximised.
        /// </summary>
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        /// <summary>
        /// Fila del listado de cuadros. El desglose por fase se pinta con tres
        /// barras cuya anchura recoge la fracción de la carga de cada fase.
        /// </summary>
        private sealed class FilaTablero
        {
            /// <summary>
            /// Scale for each phase bar: a phase with a share of 0.5 gets 0.5 × 258 = 129.
            /// </summary>
            private const double ANCHO = 258d;
            private static readonly Brush Rojo  = Congelado("#FF3B30");
            private static readonly Brush Verde = Congelado("#22B14C");
            /// <summary>
            /// Static and writable so the window constructor can swap in the theme brush. It is
            /// read as the default for Color and again in De.
            /// </summary>
            internal static Brush Texto = Congelado("#1D1D1F");

            /// <summary>
            /// The setter is private, so only De assigns the panel. The new Panel() default stays
            /// only when a row is built without De.
            /// </summary>
            public Panel Origen { get; private set; }
                = new Panel();

            public string Nombre          { get; set; } = "";
            public string FaseA           { get; set; } = "";
            public string FaseB           { get; set; } = "";
            public string FaseC           { get; set; } = "";
            public string DesbalanceTexto { get; set; } = "";

            /// <summary>Qué fase descargar hacia cuál; vacío si no hace falta.</summary>
            public string Sugerencia      { get; set; } = "";
            public Brush  Color           { get; set; } = Texto;
            public double AnchoA          { get; set; }
            public double AnchoB          { get; set; }
            public double AnchoC          { get; set; }

            private static Brush Congelado(string hex)
            {
                var brush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex)); brush.Freeze(); return brush;
            }

            public static FilaTablero De(Panel t)
            {
                string sugerencia = "";
                // A suggestion is written only for a panel that has load and fails the limit;
                // unloaded or compliant panels keep an empty string. It names a move from the most
                // loaded phase to the least loaded one.
                if (!t.SinCarga && !t.Cumple)
                {
                    sugerencia = string.Format(Localization.Lang.Get("Bal_Mover"),
                        PhaseFormatting.PhaseName(t.FaseMasCargada),
                        PhaseFormatting.PhaseName(t.FaseMenosCargada));
                }

                // FaseC shows a dash on panels with fewer than three phases, while AnchoC still
                // takes PhaseShare(2). The colour checks SinCarga first, so an unloaded panel is
                // neutral whatever Cumple says. Otherwise the row is green when it complies and
                // red when it does not.
                return new FilaTablero
                {
                    Origen          = t,
                    Nombre          = t.Nombre,
                    FaseA           = t.FormatPhase(0),
                    FaseB           = t.FormatPhase(1),
                    FaseC           = t.NumeroDeFases >= 3 ? t.FormatPhase(2) : "—",
                    DesbalanceTexto = t.DesbalanceTexto,
                    Sugerencia      = sugerencia,
                    AnchoA          = t.PhaseShare(0) * ANCHO,
                    AnchoB          = t.PhaseShare(1) * ANCHO,
                    AnchoC          = t.PhaseShare(2) * ANCHO,
                    Color           = t.SinCarga ? Texto
                                    : t.Cumple   ? Verde
                                    : Rojo
                };
            }
        }
    }
}
