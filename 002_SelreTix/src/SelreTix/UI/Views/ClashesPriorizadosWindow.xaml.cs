/*
 * Builds a clash list window in code, with scope radio buttons, four priority chips that show
 * counts, and a table of clashes. _todos holds every row and _filtro selects at most one priority.
 * Aplicar rebuilds the visible list from these two fields, and PintarChips then dims the chips
 * outside the filter. Clicking the active chip again clears the filter. Each ClashResult becomes a
 * FilaClash row, coloured by priority, with a bar scaled against the largest volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Evvilin.Core.Services;
using SelreTix.Helpers;
using SelreTix.Localization;
using CompletenessCheck;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Clashes priorizados por severidad.
    /// </summary>
    public partial class ClashesPriorizadosWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// Null shows every clash; otherwise only clashes of that priority are listed.
        /// </summary>
        private Prioridad? _filtro;

        internal Button BtnRecargar;
        internal RadioButton RbVistaActiva;
        internal RadioButton RbTodoModelo;
        internal RadioButton RbSeleccion;
        internal CheckBox ChkEstructura;
        internal Border ChipCritico;
        internal TextBlock TxtCritico;
        internal Border ChipAlto;
        internal TextBlock TxtAlto;
        internal Border ChipMedio;
        internal TextBlock TxtMedio;
        internal Border ChipBajo;
        internal TextBlock TxtBajo;
        internal ListView LstClashes;
        internal Button BtnSeleccionar;
        internal Button BtnEjecutar;

        private List<Element> _elementos = new List<Element>();
        /// <summary>
        /// Every row from the last load; the filter only ever selects from it, so clearing the
        /// filter restores the full list.
        /// </summary>
        private List<FilaClash> _todos = new List<FilaClash>();

        public ClashesPriorizadosWindow(UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);

            _uiApp = uiApp;
            _doc = uiApp.ActiveUIDocument?.Document;

            Cargar();
        }

        /// <summary>
        /// RbVistaActiva is checked in its initialiser, before Checked is subscribed, so that
        /// default fires no handler. LstClashes is added last, so the DockPanel gives it the
        /// remaining space.
        /// </summary>
        private void InitializeComponent()
        {
            var minimizar = new Button { Content = "—" };
            minimizar.Click += MinimizeButton_Click;
            var maximizar = new Button { Content = "□" };
            maximizar.Click += MaximizeButton_Click;
            var cerrar = new Button { Content = "✕" };
            cerrar.Click += CloseButton_Click;
            var botonesVentana = FilaHorizontal(minimizar, maximizar, cerrar);
            botonesVentana.HorizontalAlignment = HorizontalAlignment.Right;
            var barraTitulo = new Border { Child = botonesVentana };
            barraTitulo.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;

            BtnRecargar = new Button { Content = "Recargar" };
            BtnRecargar.Click += BtnRecargar_Click;
            RbVistaActiva = new RadioButton { Content = "Vista activa", GroupName = "Alcance", IsChecked = true };
            RbVistaActiva.Checked += Alcance_Checked;
            RbTodoModelo = new RadioButton { Content = "Todo el modelo", GroupName = "Alcance" };
            RbTodoModelo.Checked += Alcance_Checked;
            RbSeleccion = new RadioButton { Content = "Selección", GroupName = "Alcance" };
            RbSeleccion.Checked += Alcance_Checked;
            ChkEstructura = new CheckBox { Content = "Estructura" };
            var cabecera = FilaHorizontal(BtnRecargar, RbVistaActiva, RbTodoModelo, RbSeleccion, ChkEstructura);

            TxtCritico = new TextBlock();
            ChipCritico = CrearChip(Prioridad.Critico, TxtCritico);
            TxtAlto = new TextBlock();
            ChipAlto = CrearChip(Prioridad.Alto, TxtAlto);
            TxtMedio = new TextBlock();
            ChipMedio = CrearChip(Prioridad.Medio, TxtMedio);
            TxtBajo = new TextBlock();
            ChipBajo = CrearChip(Prioridad.Bajo, TxtBajo);
            var chips = FilaHorizontal(ChipCritico, ChipAlto, ChipMedio, ChipBajo);

            var columnas = new GridView();
            columnas.Columns.Add(Columna("Prioridad", nameof(FilaClash.PrioridadTexto)));
            columnas.Columns.Add(Columna("Elemento A", nameof(FilaClash.NombreA)));
            columnas.Columns.Add(Columna("Elemento B", nameof(FilaClash.NombreB)));
            columnas.Columns.Add(Columna("Volumen", nameof(FilaClash.VolumenTexto)));
            columnas.Columns.Add(Columna("Motivo", nameof(FilaClash.Motivo)));
            columnas.Columns.Add(Columna("Nivel", nameof(FilaClash.Nivel)));
            LstClashes = new ListView { View = columnas };
            LstClashes.SelectionChanged += Clash_Seleccion;
            LstClashes.MouseDoubleClick += Clash_DobleClic;

            BtnSeleccionar = new Button { Content = "Seleccionar", IsEnabled = false };
            BtnSeleccionar.Click += BtnSeleccionar_Click;
            BtnEjecutar = new Button { Content = "Ejecutar" };
            BtnEjecutar.Click += BtnEjecutar_Click;
            var pie = FilaHorizontal(BtnSeleccionar, BtnEjecutar);
            pie.HorizontalAlignment = HorizontalAlignment.Right;

            var raiz = new DockPanel();
            foreach (var arriba in new UIElement[] { barraTitulo, cabecera, chips })
            {
                DockPanel.SetDock(arriba, System.Windows.Controls.Dock.Top);
                raiz.Children.Add(arriba);
            }
            DockPanel.SetDock(pie, System.Windows.Controls.Dock.Bottom);
            raiz.Children.Add(pie);
            raiz.Children.Add(LstClashes);

            Content = raiz;
        }

        /// <summary>
        /// The priority's integer value is stored as a string in Tag, and Chip_Clic parses it back
        /// to learn which chip was clicked.
        /// </summary>
        private Border CrearChip(Prioridad nivel, TextBlock texto)
        {
            var chip = new Border
            {
                Tag = ((int)nivel).ToString(),
                BorderThickness = new Thickness(2),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(2),
                Child = texto
            };
            chip.MouseLeftButtonUp += Chip_Clic;
            return chip;
        }

        private static StackPanel FilaHorizontal(params UIElement[] hijos)
        {
            var fila = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(4)
            };
            foreach (var hijo in hijos) fila.Children.Add(hijo);
            return fila;
        }

        private static GridViewColumn Columna(string cabecera, string ruta) =>
            new GridViewColumn
            {
                Header = cabecera,
                DisplayMemberBinding = new System.Windows.Data.Binding(ruta)
            };

        private ScopeKind AlcanceActual => RbSeleccion.IsChecked == true
            ? ScopeKind.Seleccion
            : RbTodoModelo.IsChecked == true
                ? ScopeKind.TodoModelo
                : ScopeKind.VistaActiva;

        /// <summary>
        /// Counts each priority over the whole list passed in, regardless of the current filter; a
        /// priority with no clashes shows 0.
        /// </summary>
        private void Marcar(List<ClashResult> choques)
        {
            TxtCritico.Text = choques.Count(c => c.Prioridad == Prioridad.Critico).ToString();
            TxtAlto.Text = choques.Count(c => c.Prioridad == Prioridad.Alto).ToString();
            TxtMedio.Text = choques.Count(c => c.Prioridad == Prioridad.Medio).ToString();
            TxtBajo.Text = choques.Count(c => c.Prioridad == Prioridad.Bajo).ToString();
        }

        private void Chip_Clic(object sender, MouseButtonEventArgs e)
        {
            // Returns without change if the sender or its Tag does not carry a parsable priority.
            if (sender is not Border borde || borde.Tag is not string tag
                || !int.TryParse(tag, out var nivel)) return;

            var pulsado = (Prioridad)nivel;
            // Toggles the filter. With filter Alto, clicking Alto gives null and clicking Medio
            // switches to Medio.
            _filtro = _filtro == pulsado ? null : pulsado;
            Aplicar();
            PintarChips();
        }

        private void Aplicar()
        {
            // The filtered view is a new list each time, while the unfiltered view is _todos
            // itself.
            LstClashes.ItemsSource = _filtro.HasValue
                ? _todos.Where(f => f.Prioridad == _filtro.Value).ToList()
                : _todos;

            // La selección se pierde con la lista reconstruida.
            BtnSeleccionar.IsEnabled = false;
        }

        private void PintarChips()
        {
            // Each hex colour matches that priority's row colour in FilaClash.
            var chips = new (Border Borde, Prioridad Nivel, string Senal)[]
            {
                (ChipCritico, Prioridad.Critico, "#FF3B30"),
                (ChipAlto, Prioridad.Alto, "#FF9500"),
                (ChipMedio, Prioridad.Medio, "#0A84FF"),
                (ChipBajo, Prioridad.Bajo, "#8E8E93"),
            };

            foreach (var (borde, nivel, senal) in chips)
            {
                // With no filter, every chip counts as chosen and keeps full colour.
                var elegido = !_filtro.HasValue || _filtro == nivel;
                // A chosen chip gets a new frozen brush on each repaint; the others use the
                // MacOSGray2 resource, and FindResource throws if that key is not found.
                borde.BorderBrush = elegido
                    ? FilaClash.Congelado(senal)
                    : (Brush)FindResource("MacOSGray2");
                borde.Opacity = elegido ? 1.0 : 0.55;
            }
        }

        /// <summary>
        /// The button is enabled only while a FilaClash row is selected.
        /// </summary>
        private void Clash_Seleccion(object sender, SelectionChangedEventArgs e) =>
            BtnSeleccionar.IsEnabled = LstClashes.SelectedItem is FilaClash;

        private void Clash_DobleClic(object sender, MouseButtonEventArgs e)
        {
            // Acts only when a row is selected, so double-clicking empty space does nothing.
            if (LstClashes.SelectedItem is FilaClash) BtnSeleccionar_Click(sender, e);
        }
        /// <summary>Reúne los elementos MEP del alcance y busca sus interferencias.</summary>
        private void Cargar()
        {
            _elementos = _doc == null
                ? new List<Element>()
                : CompletenessChecker.CollectElements(_doc, _uiApp.ActiveUIDocument, ClashDetector.CategoriasMep, AlcanceActual);
            Detectar();
        }

        private void Detectar()
        {
            List<ClashResult> choques = _doc == null ? new List<ClashResult>() : ClashDetector.Detect(_doc, _elementos, ChkEstructura.IsChecked == true);
            double mayor = choques.Count == 0 ? 0 : choques.Max(c => c.VolumenLitros);
            _todos = choques.Select(c => FilaClash.FromClash(c, mayor)).ToList();
            Marcar(choques);
            Aplicar();
            PintarChips();
        }

        private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working"))) Detectar();
        }

        /// <summary>Selecciona los dos elementos de la interferencia elegida y lleva la vista hasta ellos.</summary>
        private void BtnSeleccionar_Click(object sender, RoutedEventArgs e)
        {
            if (LstClashes.SelectedItem is FilaClash fila)
                VentanaRevit.Enfocar(_uiApp, new List<ElementId> { fila.IdA, fila.IdB });
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Cargar();
        private void Alcance_Checked(object sender, RoutedEventArgs e)
        {
            // The using declaration disposes the overlay when the method returns, including on the
            // early return.
            using var busy = BusyOverlay.Show(Lang.Get("Busy_Working"), "");
            if (!IsLoaded) return;   // no antes de InitializeComponent
            Cargar();
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        /// <summary>
        /// Fila de la tabla. Los colores van congelados: WPF no los puede
        /// animar y, sin congelar, cada fila crea y destruye su brocha.
        /// </summary>
        private sealed class FilaClash
        {
            /// <summary>
            /// Static, so all rows share these four instances.
            /// </summary>
            private static readonly Brush Rojo = Congelado("#FF3B30");
            private static readonly Brush Ambar = Congelado("#FF9500");
            private static readonly Brush Azul = Congelado("#0A84FF");
            private static readonly Brush Gris = Congelado("#8E8E93");

            public ElementId IdA { get; set; } = ElementId.InvalidElementId;
            public ElementId IdB { get; set; } = ElementId.InvalidElementId;
            public string NombreA { get; set; } = "";
            public string NombreB { get; set; } = "";
            public double AnchoBarra { get; set; }
            public Brush Color { get; set; } = Gris;
            public Prioridad Prioridad { get; set; }
            public string PrioridadTexto { get; set; } = "";
            public string VolumenTexto { get; set; } = "";
            public string Motivo { get; set; } = "";
            public string Nivel { get; set; } = "";

            /// <summary>
            /// Internal so that PintarChips can colour the chip borders with the same frozen
            /// brushes.
            /// </summary>
            internal static Brush Congelado(string hex)
            {
                var brocha = new SolidColorBrush(
                    (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
                brocha.Freeze();
                return brocha;
            }

            public static FilaClash FromClash(ClashResult c, double mayorLitros)
            {
                // The bar width is the volume's share of mayorLitros scaled to 56 and clamped to
                // the range 3 to 56. With mayorLitros 10, a 5 L clash gives 28, 0.1 L gives 3, and
                // 10 L or more gives 56.
                var fila = new FilaClash
                {
                    IdA = c.IdA,
                    IdB = c.IdB,
                    NombreA = c.NombreA,
                    NombreB = c.NombreB,
                    Prioridad = c.Prioridad,
                    PrioridadTexto = c.PrioridadTexto,
                    VolumenTexto = c.VolumenTexto,
                    Motivo = c.Motivo,
                    Nivel = c.Nivel,
                    AnchoBarra = Math.Max(3,
                        Math.Min(56, c.VolumenLitros / mayorLitros * 56)),
                };
                // Bajo and any other priority show grey.
                fila.Color = c.Prioridad switch
                {
                    Prioridad.Critico => Rojo,
                    Prioridad.Alto => Ambar,
                    Prioridad.Medio => Azul,
                    _ => Gris,
                };
                return fila;
            }
        }
    }
}
