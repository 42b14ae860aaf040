/*
 * Code-behind for the fixture numbering dialog. It reads the scope, the group prefixes and a
 * recipe (separator, digit count, start number, restart per level, order), shows a sample number,
 * and shows counts for the current proposal. Every change to the recipe or the scope, and the
 * reload button, goes through Invalidar. Invalidar discards the proposal and disables Ejecutar, so
 * Ejecutar can never act on numbers that no longer match what is on screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CompletenessCheck;
using Electrical.Catalog;
using SelreTix.Helpers;
using SelreTix.Localization;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Ventana de AutoNumeración de Puntos. El alcance y las recetas se eligen aquí,
    /// la posición se llena y los números se previsualizan <b>antes</b> de tocar
    /// nada.
    /// </summary>
    public partial class AutoNumeradoPuntosWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// The default category rules are bound directly to LstGrupos. The checkbox and prefix
        /// bindings are two-way, so edits change these same objects.
        /// </summary>
        private List<CategoryLabelSetting> _grupos = ElementRouteOrdering.DefaultCategoryRules();
        /// <summary>
        /// The previewed changes. Each update's Cambia and Pisa flags drive both the counters and
        /// the row colours.
        /// </summary>
        private List<ParameterUpdate> _propuesta = new List<ParameterUpdate>();

        public AutoNumeradoPuntosWindow(UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this, new string[0]);

            _uiApp = uiApp;
            // Null when there is no active UI document.
            _doc = uiApp.ActiveUIDocument?.Document;
            CmbAlcance.ItemsSource = new[] { Lang.Get("MEP_ScopeActiveView"), Lang.Get("MEP_ScopeWholeModel"), Lang.Get("MEP_ScopeSelection") };
            // Setting the index raises SelectionChanged, but Alcance_Cambiado returns early
            // because the window is not loaded yet.
            CmbAlcance.SelectedIndex = 0;
            LstGrupos.ItemsSource = _grupos;
            PintarEjemplo();
        }

        private ScopeKind AlcanceActual
        {
            get
            {
                // The indices follow the ItemsSource order set in the constructor. Any other
                // value, including -1 for no selection, falls back to the active view.
                switch (CmbAlcance.SelectedIndex)
                {
                    case 1: return ScopeKind.Modelo;
                    case 2: return ScopeKind.Seleccion;
                    default: return ScopeKind.VistaActiva;
                }
            }
        }

        /// <summary>
        /// IsChecked is a nullable bool, so both unchecked and indeterminate give Serpentina.
        /// </summary>
        private RouteOrder OrdenActual =>
            RbRecorrido.IsChecked == true ? RouteOrder.Recorrido : RouteOrder.Serpentina;

        /// <summary>
        /// Values outside 1 to 6 and unparsable text fall back to 2: "9" and "abc" both give 2.
        /// </summary>
        private int Digitos =>
            int.TryParse(TxtDigitos.Text, out var n) && n >= 1 && n <= 6 ? n : 2;

        /// <summary>
        /// Negative or unparsable values fall back to 1: "-3" gives 1, while "0" stays 0.
        /// </summary>
        private int Desde =>
            int.TryParse(TxtDesde.Text, out var n) && n >= 0 ? n : 1;

        private string Separador => TxtSeparador.Text ?? "";

        private void Marcar()
        {
            // New means changed without overwriting. Pisados counts every overwrite, and Iguales
            // counts every unchanged entry.
            int nuevos = _propuesta.Count(p => p.Cambia && !p.Pisa);
            int pisados = _propuesta.Count(p => p.Pisa);
            int iguales = _propuesta.Count(p => !p.Cambia);
            TxtNuevos.Text = nuevos.ToString(CultureInfo.CurrentCulture);
            TxtPisados.Text = pisados.ToString(CultureInfo.CurrentCulture);
            TxtIguales.Text = iguales.ToString(CultureInfo.CurrentCulture);
        }

        private void PintarEjemplo()
        {
            var grupo = _grupos.FirstOrDefault(g => g.Activo);
            string prefijo = grupo?.Prefijo ?? "";
            // The format string is Digitos zeros. With prefix "LV", separator "-", 3 digits and
            // start 7 the sample is "LV-007". A start wider than the pad is not cut: 123 with "00"
            // shows "123".
            TxtEjemplo.Text = prefijo + Separador + Desde.ToString(new string('0', Digitos), CultureInfo.InvariantCulture);
        }

        private void Receta_Cambio(object sender, TextChangedEventArgs e)
        {
            // Before the window is loaded, including while InitializeComponent applies the XAML
            // defaults, controls such as BtnEjecutar may not be assigned yet.
            if (!IsLoaded) return;
            Invalidar();
        }

        private void Receta_Marcado(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            Invalidar();
        }

        private void Invalidar()
        {
            PintarEjemplo();
            // Ejecutar is disabled on every recipe or scope change, even when there is no proposal
            // to drop.
            BtnEjecutar.IsEnabled = false;
            // una propuesta hecha con otra receta ya no representa la pantalla.
            if (_propuesta.Count > 0)
            {
                _propuesta = new List<ParameterUpdate>();
                LstPreview.ItemsSource = null;
                Marcar();
            }
        }

        /// <summary>Reúne los elementos del alcance y arma la propuesta con la receta de la pantalla.</summary>
        private void BtnPrevisualizar_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) return;
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                List<Element> elementos = CompletenessChecker.CollectElements(_doc, _uiApp.ActiveUIDocument,
                    ElementRouteOrdering.ToBuiltInCategories(_grupos), AlcanceActual);
                _propuesta = ElementRouteOrdering.Propose(_doc, elementos, _grupos, Separador, Digitos, Desde, ChkPorNivel.IsChecked == true, OrdenActual);
                LstPreview.ItemsSource = _propuesta.Select(FilaPunto.De).ToList();
                Marcar();
                BtnEjecutar.IsEnabled = _propuesta.Any(p => p.Cambia);
            }
        }

        /// <summary>Escribe la propuesta en el modelo, en una sola transacción, y la descarta.</summary>
        private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null || _propuesta.Count == 0) return;
            using (var t = new Transaction(_doc, Lang.Get("AutoNumeradoPuntos_Title")))
            {
                t.Start();
                ApplyResult resultado = ElementRouteOrdering.Apply(_doc, _propuesta);
                t.Commit();
                Log.Info("AutoNumeradoPuntos: " + resultado.Agregados + " numerados, " + resultado.Fallidos + " fallidos");
            }
            Invalidar();
        }

        /// <summary>Doble clic en una fila: selecciona el elemento y lleva la vista hasta él.</summary>
        private void Punto_DobleClic(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LstPreview.SelectedItem is FilaPunto fila && fila.Id != ElementId.InvalidElementId)
                VentanaRevit.Enfocar(_uiApp, new List<ElementId> { fila.Id });
        }

        private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Invalidar();

        private void Alcance_Cambiado(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            // al cambiar de alcance, la propuesta anterior ya no representa la
            // pantalla: cae la previsualización y hay que regenerar.
            Invalidar();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        /// <summary>Fila de la previsualización con el color según el efecto del cambio.</summary>
        private sealed class FilaPunto
        {
            /// <summary>
            /// The brushes are frozen once and shared by all rows. They use the same hex colours as
            /// the counter labels in the XAML.
            /// </summary>
            private static readonly Brush Verde = Congelado("#22B14C");
            private static readonly Brush Ambar = Congelado("#FF9500");
            private static readonly Brush Gris = Congelado("#8E8E93");

            private static Brush Congelado(string hex)
            {
                var brush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
                brush.Freeze();
                return brush;
            }

            /// <summary>
            /// Gray has priority: an unchanged entry is gray even if it is flagged as an overwrite.
            /// A blank current value is shown as an em dash.
            /// </summary>
            public static FilaPunto De(ParameterUpdate p) => new FilaPunto
            {
                Id = p.TargetId,
                Nombre = p.Nombre,
                Categoria = p.Categoria,
                Nivel = p.Nivel,
                Actual = string.IsNullOrWhiteSpace(p.Actual) ? "—" : p.Actual,
                Nuevo = p.Nuevo,
                Color = !p.Cambia ? Gris : p.Pisa ? Ambar : Verde
            };

            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            public string Nombre { get; set; } = "";
            public string Categoria { get; set; } = "";
            public string Nivel { get; set; } = "";
            public string Actual { get; set; } = "";
            public string Nuevo { get; set; } = "";
            public Brush Color { get; set; } = Gris;
        }
    }
}
