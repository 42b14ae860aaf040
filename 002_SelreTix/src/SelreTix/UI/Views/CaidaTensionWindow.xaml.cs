/*
 * Builds a voltage-drop check window entirely in code: a standard selector with that standard's
 * feeder limits, resistivity, power-factor and base-section inputs, a summary row, and a circuit
 * table. Choosing a standard loads that region's limits and conductor series and resets the base
 * section. The _cargandoNorma flag keeps selections made by the code itself from re-running that
 * load. The text inputs are read through properties that fall back to fixed defaults when parsing
 * fails or the value is out of range. Each CableCheck becomes a FilaCircuito row whose colours and
 * bar width come from its verdict and occupancy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using SelreTix.Localization;
using System.Windows;
using System.Windows.Media;
using Evvilin.Core.Services;
using SelreTix.Helpers;
using CompletenessCheck;
using Electrical.Catalog;


namespace SelreTix.UI.Views
{
    public partial class CaidaTensionWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// True while the code itself sets CmbNorma.SelectedItem, so Norma_Cambiada ignores that
        /// change instead of reloading limits; the constructor and SellarNorma set it before such
        /// an assignment and clear it after.
        /// </summary>
        private bool _cargandoNorma;

        /// <summary>
        /// These fields are built in InitializeComponent, not from markup, so every one is null
        /// until that call; the constructor runs it first.
        /// </summary>
        internal System.Windows.Controls.ComboBox CmbNorma;
        internal System.Windows.Controls.Button BtnRecargar;
        internal System.Windows.Controls.ItemsControl LstLimites;
        internal System.Windows.Controls.TextBox TxtRho;
        internal System.Windows.Controls.TextBox TxtCosFi;
        internal System.Windows.Controls.TextBox TxtSeccion;
        internal System.Windows.Controls.Button BtnAplicarSeccion;
        internal System.Windows.Controls.TextBlock TxtSerie;
        internal System.Windows.Controls.TextBlock TxtExceden;
        internal System.Windows.Controls.TextBlock TxtAlLimite;
        internal System.Windows.Controls.TextBlock TxtSinDatos;
        internal System.Windows.Controls.TextBlock TxtPeor;
        internal System.Windows.Controls.ListView LstCircuitos;
        internal System.Windows.Controls.Button BtnCopiar;
        internal System.Windows.Controls.Button BtnEjecutar;

        /// <summary>
        /// A field initialiser, so the list exists before the constructor body fills CmbNorma with
        /// it.
        /// </summary>
        private readonly List<RegionEntry> _normas =
            SizingTables.GetRegionOptions();
        private List<FeederSetting> _limites = new();
        private List<double> _serie = new();
        private List<CableCheck> _circuitos = new();

        public CaidaTensionWindow(UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);

            _uiApp = uiApp;
            // Null when no document is open, because ?. stops at a missing ActiveUIDocument.
            _doc = uiApp.ActiveUIDocument?.Document;

            _cargandoNorma = true;
            CmbNorma.ItemsSource = _normas;
            // First throws if no entry matches the selected region, so the option list must
            // contain it.
            CmbNorma.SelectedItem = _normas.First(x =>
                x.Region == SizingTables.ActiveStandard());
            _cargandoNorma = false;

            // Called directly because the guarded selection above did not reach Norma_Cambiada.
            AplicarRegion(SizingTables.ActiveStandard());
            Cargar();
        }

        /// <summary>
        /// Controls are docked in order: title bar, header, limits, parameters and summary stack at
        /// the top, and the footer at the bottom. LstCircuitos is added last, so it fills the
        /// remaining space, since a DockPanel stretches its last child by default. Adding it
        /// earlier would stop it filling the window.
        /// </summary>
        private void InitializeComponent()
        {
            var minimizar = new System.Windows.Controls.Button { Content = "—" };
            minimizar.Click += MinimizeButton_Click;
            var maximizar = new System.Windows.Controls.Button { Content = "□" };
            maximizar.Click += MaximizeButton_Click;
            var cerrar = new System.Windows.Controls.Button { Content = "✕" };
            cerrar.Click += CloseButton_Click;
            var botonesVentana = FilaHorizontal(minimizar, maximizar, cerrar);
            botonesVentana.HorizontalAlignment = HorizontalAlignment.Right;
            var barraTitulo = new System.Windows.Controls.Border { Child = botonesVentana };
            barraTitulo.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;

            CmbNorma = new System.Windows.Controls.ComboBox { MinWidth = 220 };
            CmbNorma.SelectionChanged += Norma_Cambiada;
            BtnRecargar = new System.Windows.Controls.Button { Content = "Recargar" };
            BtnRecargar.Click += BtnRecargar_Click;
            var cabecera = FilaHorizontal(CmbNorma, BtnRecargar);

            LstLimites = new System.Windows.Controls.ItemsControl();

            TxtRho = new System.Windows.Controls.TextBox { MinWidth = 60 };
            TxtCosFi = new System.Windows.Controls.TextBox { MinWidth = 60 };
            TxtSeccion = new System.Windows.Controls.TextBox { MinWidth = 60 };
            BtnAplicarSeccion = new System.Windows.Controls.Button { Content = "Aplicar" };
            BtnAplicarSeccion.Click += BtnAplicarSeccion_Click;
            TxtSerie = new System.Windows.Controls.TextBlock();
            var parametros = FilaHorizontal(TxtRho, TxtCosFi, TxtSeccion, BtnAplicarSeccion, TxtSerie);

            TxtExceden = new System.Windows.Controls.TextBlock();
            TxtAlLimite = new System.Windows.Controls.TextBlock();
            TxtSinDatos = new System.Windows.Controls.TextBlock();
            TxtPeor = new System.Windows.Controls.TextBlock();
            var resumen = FilaHorizontal(TxtExceden, TxtAlLimite, TxtSinDatos, TxtPeor);

            var columnas = new System.Windows.Controls.GridView();
            columnas.Columns.Add(Columna("Panel", nameof(FilaCircuito.Panel)));
            columnas.Columns.Add(Columna("Circuito", nameof(FilaCircuito.Circuito)));
            columnas.Columns.Add(Columna("Tipo", nameof(FilaCircuito.TipoTexto)));
            columnas.Columns.Add(Columna("Fases", nameof(FilaCircuito.FasesTexto)));
            columnas.Columns.Add(Columna("A", nameof(FilaCircuito.AmperiosTexto)));
            columnas.Columns.Add(Columna("Longitud", nameof(FilaCircuito.LongitudTexto)));
            columnas.Columns.Add(Columna("Sección", nameof(FilaCircuito.SeccionTexto)));
            columnas.Columns.Add(Columna("Caída %", nameof(FilaCircuito.CaidaPctTexto)));
            columnas.Columns.Add(Columna("Límite", nameof(FilaCircuito.LimiteTexto)));
            columnas.Columns.Add(Columna("Sección mín.", nameof(FilaCircuito.SeccionMinimaTexto)));
            LstCircuitos = new System.Windows.Controls.ListView { View = columnas };
            LstCircuitos.MouseDoubleClick += Circuito_DobleClic;

            BtnCopiar = new System.Windows.Controls.Button { Content = "Copiar" };
            BtnCopiar.Click += BtnCopiar_Click;
            BtnEjecutar = new System.Windows.Controls.Button { Content = "Ejecutar" };
            BtnEjecutar.Click += BtnEjecutar_Click;
            var pie = FilaHorizontal(BtnCopiar, BtnEjecutar);
            pie.HorizontalAlignment = HorizontalAlignment.Right;

            var raiz = new System.Windows.Controls.DockPanel();
            foreach (var arriba in new UIElement[] { barraTitulo, cabecera, LstLimites, parametros, resumen })
            {
                System.Windows.Controls.DockPanel.SetDock(arriba, System.Windows.Controls.Dock.Top);
                raiz.Children.Add(arriba);
            }
            System.Windows.Controls.DockPanel.SetDock(pie, System.Windows.Controls.Dock.Bottom);
            raiz.Children.Add(pie);
            raiz.Children.Add(LstCircuitos);

            Content = raiz;
        }

        private static System.Windows.Controls.StackPanel FilaHorizontal(params UIElement[] hijos)
        {
            var fila = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(4)
            };
            foreach (var hijo in hijos) fila.Children.Add(hijo);
            return fila;
        }

        private static System.Windows.Controls.GridViewColumn Columna(string cabecera, string ruta) =>
            new System.Windows.Controls.GridViewColumn
            {
                Header = cabecera,
                DisplayMemberBinding = new System.Windows.Data.Binding(ruta)
            };

        /// <summary>
        /// Falls back to 0.0175 when the text does not parse in the current culture or is zero or
        /// negative.
        /// </summary>
        private double Rho => double.TryParse(TxtRho.Text, NumberStyles.Any,
                                              CultureInfo.CurrentCulture, out var r) && r > 0
            ? r : 0.0175;

        /// <summary>
        /// Kept only in the range (0, 1]; a typed 1.2, 0 or empty text gives 0.9.
        /// </summary>
        private double CosFi => double.TryParse(TxtCosFi.Text, NumberStyles.Any,
                                                CultureInfo.CurrentCulture, out var c)
                                && c > 0 && c <= 1
            ? c : 0.9;

        /// <summary>
        /// Any positive number is kept; empty, unparsable or non-positive text gives 4.
        /// </summary>
        private double SeccionBase => double.TryParse(TxtSeccion.Text, NumberStyles.Any,
                                                      CultureInfo.CurrentCulture, out var s)
                                      && s > 0
            ? s : 4;

        private void AplicarRegion(Region region)
        {
            _limites = SizingTables.GetFeederLimits(region);
            _serie = SizingTables.GetConductorSizes(region);

            // Clearing ItemsSource first makes the list redraw even when the same list instance is
            // assigned again, because setting an unchanged value raises no change.
            LstLimites.ItemsSource = null;
            LstLimites.ItemsSource = _limites;

            // Overwrites any section the user typed with the region's base factor, using at most
            // two decimals, so 4.0 shows as 4 and 2.50 as 2.5 (with the culture's separator).
            TxtSeccion.Text = SizingTables.GetBaseFactor(region)
                .ToString("0.##", CultureInfo.CurrentCulture);

            // Joins the series for display, so 1.5, 2.5 and 4 become "1.5  ·  2.5  ·  4 mm²" in a
            // culture that uses a point.
            TxtSerie.Text = string.Join("  ·  ",
                _serie.Select(s => s.ToString("0.##", CultureInfo.CurrentCulture))) + " mm²";
        }

        /// <summary>Fija la sección base a todos los tramos.</summary>
        private void BtnAplicarSeccion_Click(object sender, RoutedEventArgs e)
        {
            if (_circuitos.Count == 0) return;
            // Read once, so every circuit gets the same value; invalid text gives 4 for all of
            // them.
            var seccion = SeccionBase;
            foreach (var c in _circuitos) c.SeccionMm2 = seccion;
            Evaluar();
        }

        private void Norma_Cambiada(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_cargandoNorma) return;
            // Returns on a cleared selection or on any item that is not a RegionEntry.
            if (CmbNorma.SelectedItem is not RegionEntry norma) return;
            // "Personalizado" conserva los límites actuales.
            if (norma.Region == Region.Personalizado) return;
            AplicarRegion(norma.Region);
        }

        /// <summary>
        /// Si el usuario ha tocado los límites, el desplegable deja de decir
        /// una norma que no describe lo que hay en pantalla: pasa a Personalizado.
        /// </summary>
        private void SellarNorma()
        {
            if (CmbNorma.SelectedItem is not RegionEntry norma) return;
            if (norma.Region == Region.Personalizado) return;
            // The combo is left alone while the on-screen limits still match the chosen region's
            // rules; only a mismatch relabels it.
            if (SizingTables.MatchesClearanceRules(_limites, norma.Region)) return;

            // Guarded the same way as in the constructor, so this change made by the code is not
            // handled as a user's choice.
            _cargandoNorma = true;
            CmbNorma.SelectedItem = _normas.First(x =>
                x.Region == Region.Personalizado);
            _cargandoNorma = false;
        }

        /// <summary>
        /// Lee los circuitos eléctricos del modelo (alimentador si alimenta un tablero), les pone
        /// la sección base y los evalúa con la norma y los parámetros de la pantalla.
        /// </summary>
        private void Cargar()
        {
            _circuitos = new List<CableCheck>();
            if (_doc != null)
            {
                double seccion = SeccionBase;
                foreach (ElectricalSystem sistema in new FilteredElementCollector(_doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>())
                {
                    _circuitos.Add(new CableCheck
                    {
                        Id = sistema.Id,
                        Panel = sistema.PanelName,
                        Circuito = string.IsNullOrEmpty(sistema.CircuitNumber) ? sistema.Name : sistema.CircuitNumber,
                        EsAlimentador = sistema.Elements.Any(el => el.Category != null && el.Category.Id.IntegerValue == (int)BuiltInCategory.OST_ElectricalEquipment),
                        Voltios = sistema.Voltage,
                        Polos = sistema.PolesNumber,
                        Amperios = sistema.ApparentCurrent,
                        LongitudM = UnitUtils.ConvertFromInternalUnits(sistema.Length, UnitTypeId.Meters),
                        SeccionMm2 = seccion
                    });
                }
            }
            Evaluar();
        }

        /// <summary>Evalúa cada circuito con los valores de la pantalla y pinta el resumen y la tabla.</summary>
        private void Evaluar()
        {
            foreach (var c in _circuitos) SectionSizing.Evaluate(c, Rho, CosFi, _limites, _serie);
            TxtExceden.Text = _circuitos.Count(c => c.Veredicto == Veredicto.Excede).ToString(CultureInfo.CurrentCulture);
            TxtAlLimite.Text = _circuitos.Count(c => c.Veredicto == Veredicto.AlLimite).ToString(CultureInfo.CurrentCulture);
            TxtSinDatos.Text = _circuitos.Count(c => c.Veredicto == Veredicto.SinDatos).ToString(CultureInfo.CurrentCulture);
            var peor = _circuitos.Where(c => c.Veredicto != Veredicto.SinDatos).OrderByDescending(c => c.CaidaPct).FirstOrDefault();
            TxtPeor.Text = peor == null ? "—" : peor.Circuito + " · " + peor.CaidaPctTexto;
            LstCircuitos.ItemsSource = _circuitos.Select(FilaCircuito.FromCircuito).ToList();
        }

        private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working"))) Evaluar();
        }

        /// <summary>Copia la tabla al portapapeles, separada por tabuladores, para pegarla en una hoja.</summary>
        private void BtnCopiar_Click(object sender, RoutedEventArgs e)
        {
            var texto = new System.Text.StringBuilder();
            foreach (var c in _circuitos)
                texto.AppendLine(string.Join("\t", c.Panel, c.Circuito, c.TipoTexto, c.FasesTexto, c.AmperiosTexto, c.LongitudTexto,
                    c.SeccionTexto, c.CaidaPctTexto, c.LimiteTexto, c.SeccionMinimaTexto, c.VeredictoTexto));
            Clipboard.SetText(texto.ToString());
        }

        private void Circuito_DobleClic(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LstCircuitos.SelectedItem is FilaCircuito fila && fila.Id != ElementId.InvalidElementId)
                VentanaRevit.Enfocar(_uiApp, new List<ElementId> { fila.Id });
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Cargar();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        /// <summary>
        /// Fila de la tabla. Los colores van congelados: WPF no los puede
        /// animar y así no se crean miles de brochas por recálculo.
        /// </summary>
        private sealed class FilaCircuito
        {
            /// <summary>
            /// Static, so all rows share these four instances.
            /// </summary>
            private static readonly Brush Rojo = Congelado("#FF3B30");
            private static readonly Brush Ambar = Congelado("#FF9500");
            private static readonly Brush Verde = Congelado("#22B14C");
            private static readonly Brush Gris = Congelado("#8E8E93");
            /// <summary>
            /// The pixel width that an occupancy of 1 maps to.
            /// </summary>
            private const double ANCHO_LIMITE = 96;

            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            public string Panel { get; set; } = "";
            public string Circuito { get; set; } = "";
            public string TipoTexto { get; set; } = "";
            public string FasesTexto { get; set; } = "";
            public string AmperiosTexto { get; set; } = "";
            public string LongitudTexto { get; set; } = "";
            public string SeccionTexto { get; set; } = "";
            public string CaidaPctTexto { get; set; } = "";
            public string LimiteTexto { get; set; } = "";
            public string SeccionMinimaTexto { get; set; } = "";
            public double AnchoBarra { get; set; }
            public Brush Color { get; set; } = Gris;
            public Brush ColorSeccion { get; set; } = Gris;

            private static Brush Congelado(string hex)
            {
                // ConvertFromString returns an object, hence the cast to Color.
                var brocha = new SolidColorBrush(
                    (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
                brocha.Freeze();
                return brocha;
            }

            public static FilaCircuito FromCircuito(CableCheck c)
            {
                // Any verdict other than the three listed, such as SinDatos, shows grey.
                var color = c.Veredicto switch
                {
                    Veredicto.Excede => Rojo,
                    Veredicto.AlLimite => Ambar,
                    Veredicto.Cumple => Verde,
                    _ => Gris,
                };
                // The bar width is occupancy times 96, with a floor of 2 and no ceiling: 0.5 gives
                // 48, 0.01 gives 2 and 1.25 gives 120, so circuits over the limit draw past the
                // limit width. SinDatos rows get 0. ColorSeccion turns red only when the minimum
                // section is strictly larger than the current one.
                return new FilaCircuito
                {
                    Id = c.Id,
                    Panel = c.Panel,
                    Circuito = c.Circuito,
                    TipoTexto = c.TipoTexto,
                    FasesTexto = c.FasesTexto,
                    AmperiosTexto = c.AmperiosTexto,
                    LongitudTexto = c.LongitudTexto,
                    SeccionTexto = c.SeccionTexto,
                    CaidaPctTexto = c.CaidaPctTexto,
                    LimiteTexto = c.LimiteTexto,
                    SeccionMinimaTexto = c.SeccionMinimaTexto,
                    AnchoBarra = c.Veredicto == Veredicto.SinDatos
                        ? 0 : Math.Max(2, c.Ocupacion * ANCHO_LIMITE),
                    Color = color,
                    ColorSeccion = c.SeccionMinimaMm2 > c.SeccionMm2 ? Rojo : Gris
                };
            }
        }
    }
}
