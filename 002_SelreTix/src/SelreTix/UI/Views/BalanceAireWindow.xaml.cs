/*
 * Shows, for each room, the supply air against the return and extract air, and colours each row by
 * its verdict. The constructor fills the scope combo, selects the whole model and calls Cargar.
 * The reload button and a change of scope load again. Each BalanceEntry becomes a FilaEspacio row
 * that holds preformatted text, a verdict colour and a deviation bar drawn to the left or the
 * right.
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

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Balance de aire por espacio: caudal impulsion frente a caudal extracción y
    /// retorno por espacio, contra su tolerancia.
    /// </summary>
    public partial class BalanceAireWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;

        private List<Element> _elementos = new List<Element>();
        private List<BalanceEntry> _espacios
            = new List<BalanceEntry>();

        public BalanceAireWindow(UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);

            _uiApp = uiApp;
            // Null when Revit has no active document, because of the ?. access, so code that reads
            // _doc must allow for that.
            _doc = uiApp.ActiveUIDocument?.Document;

            // The order of these items fixes the index mapping in AlcanceActual: 0 is the active
            // view, 1 the whole model and 2 the selection.
            CmbAlcance.ItemsSource = new[] { Localization.Lang.Get("MEP_ScopeActiveView"), Localization.Lang.Get("MEP_ScopeWholeModel"), Localization.Lang.Get("MEP_ScopeSelection") };
            // Setting the index raises SelectionChanged before the window is loaded, so
            // Alcance_Cambiado returns early and the explicit Cargar call below does the first
            // load.
            CmbAlcance.SelectedIndex = 1;

            Cargar();
        }

        // ── Datos ─────────────────────────────────────────────────────────────────

        private ScopeKind AlcanceActual
        {
            get
            {
                // Index 0 and -1 (nothing selected) both fall through to the default, the active
                // view.
                switch (CmbAlcance.SelectedIndex)
                {
                    case 1:  return ScopeKind.Modelo;
                    case 2:  return ScopeKind.Seleccion;
                    default: return ScopeKind.VistaActiva;
                }
            }
        }

        private double Tolerancia
        {
            get
            {
                double valor;
                // Parsed with the user's culture, so "12,5" reads as 12.5 where the comma is the
                // decimal mark. Unparsable text, zero or a negative value all give the default of
                // 10.
                return double.TryParse(TxtTolerancia.Text,
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.CurrentCulture, out valor) && valor > 0
                    ? valor
                    : 10d;
            }
        }

        /// <summary>Reúne los terminales de aire del alcance y calcula el balance.</summary>
        private void Cargar()
        {
            _elementos = _doc == null
                ? new List<Element>()
                : CompletenessChecker.CollectElements(_doc, _uiApp.ActiveUIDocument, BalanceOrdering.Categorias, AlcanceActual);
            Calcular();
        }

        /// <summary>Balance por espacio con la tolerancia de la pantalla; pinta filas y contadores.</summary>
        private void Calcular()
        {
            _espacios = BalanceOrdering.Balance(_doc, _elementos, Tolerancia);
            LstEspacios.ItemsSource = _espacios.Select(FilaEspacio.De).ToList();
            TxtOk.Text = _espacios.Count(r => r.Veredicto == AirVerdict.Equilibrado).ToString();
            TxtFuera.Text = _espacios.Count(r => r.Veredicto == AirVerdict.EnPresion || r.Veredicto == AirVerdict.EnDepresion).ToString();
            TxtSinEspacio.Text = _elementos.OfType<FamilyInstance>().Count(t => t.Space == null && t.Room == null).ToString();
        }

        private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyOverlay.Show(Localization.Lang.Get("Busy_Working"))) Calcular();
        }

        /// <summary>Copia el balance al portapapeles, separado por tabuladores.</summary>
        private void BtnCopiar_Click(object sender, RoutedEventArgs e)
        {
            var texto = new System.Text.StringBuilder();
            foreach (BalanceEntry r in _espacios)
                texto.AppendLine(string.Join("\t", r.Nombre, r.Nivel, r.ImpulsionTexto, r.RetornoTexto, r.ExtraccionTexto, r.DiferenciaTexto, r.PorcentajeTexto, r.VeredictoTexto));
            Clipboard.SetText(texto.ToString());
        }

        private void Espacio_DobleClic(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LstEspacios.SelectedItem is FilaEspacio fila && fila.Id != ElementId.InvalidElementId)
                VentanaRevit.Enfocar(_uiApp, new List<ElementId> { fila.Id });
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Cargar();

        private void Alcance_Cambiado(object sender, SelectionChangedEventArgs e)
        {
            // The using block disposes the overlay once the reload finishes or the early return is
            // taken.
            using (BusyOverlay.Show(Localization.Lang.Get("Busy_Working"), ""))
            {
            if (!this.IsLoaded) return;
            Cargar();
            }
        }

        // ── Fila del listado ──────────────────────────────────────────────────────

        private sealed class FilaEspacio
        {
            /// <summary>
            /// Scale from deviation to bar width: a Desvio of 0.25 gives 0.25 × 64 = 16.
            /// </summary>
            private const double MEDIO = 64d;

            /// <summary>
            /// Frozen brushes are immutable, so one static instance per colour is shared by every
            /// row.
            /// </summary>
            private static readonly Brush Azul   = Congelado("#0A84FF");
            private static readonly Brush Ambar  = Congelado("#FF9500");
            private static readonly Brush Verde  = Congelado("#22B14C");
            private static readonly Brush Gris   = Congelado("#8E8E93");

            public ElementId Id                { get; set; } = ElementId.InvalidElementId;
            public string    Nombre            { get; set; } = "";
            public string    Nivel             { get; set; } = "";
            public string    ImpulsionTexto    { get; set; } = "";
            public string    RetornoTexto      { get; set; } = "";
            public string    ExtraccionTexto   { get; set; } = "";
            public string    DiferenciaTexto   { get; set; } = "";
            public string    PorcentajeTexto   { get; set; } = "";
            public string    DifusoresTexto    { get; set; } = "";
            public Brush     Color             { get; set; } = Gris;
            public double    AnchoIzquierda    { get; set; }
            public double    AnchoDerecha      { get; set; }

            private static Brush Congelado(string hex)
            {
                // ConvertFromString throws on text that is not a colour; only the fixed literals
                // above are passed to it.
                var brush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex)); brush.Freeze(); return brush;
            }

            public static FilaEspacio De(BalanceEntry r)
            {
                // Rooms with no air get no bar. Otherwise the width has a floor of 2 so that a
                // tiny deviation stays visible: a Desvio of 0.01 gives 0.64, which is raised to 2.
                double ancho = r.Veredicto == AirVerdict.SinAire
                    ? 0d
                    : Math.Max(2d, r.Desvio * MEDIO);
                // A positive difference puts the bar on the right, and zero or a negative
                // difference puts it on the left. At most one of the two widths is non-zero.
                bool enDerecha = r.DiferenciaLs > 0d;

                // Verdict colours: a pressurised room is blue, a depressurised one amber, a
                // balanced one green, and any other verdict, including no air, grey.
                return new FilaEspacio
                {
                    Id              = r.Id,
                    Nombre          = r.Nombre,
                    Nivel           = r.Nivel,
                    ImpulsionTexto  = r.ImpulsionTexto,
                    RetornoTexto    = r.RetornoTexto,
                    ExtraccionTexto = r.ExtraccionTexto,
                    DiferenciaTexto = r.DiferenciaTexto,
                    PorcentajeTexto = r.PorcentajeTexto,
                    DifusoresTexto  = r.DifusoresTexto,
                    AnchoDerecha    = enDerecha ? ancho : 0d,
                    AnchoIzquierda  = enDerecha ? 0d    : ancho,
                    Color           = r.Veredicto == AirVerdict.EnPresion   ? Azul
                                    : r.Veredicto == AirVerdict.EnDepresion ? Ambar
                                    : r.Veredicto == AirVerdict.Equilibrado ? Verde
                                    : Gris
                };
            }
        }


        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        /// <summary>
        /// Any state other than maximised, including minimised, switches to maximised.
        /// </summary>
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
