/*
 * Lets the user choose a standard and a scope, shows the front, side and top clearance criteria in
 * force, and lists each equipment item as a card coloured by whether those clearances are free.
 * Selecting a card shows the elements that invade that item in the second list. The constructor
 * fills both combos, binds the criteria list and loads the results. Picking a standard replaces
 * the criteria table. The _cargandoNorma flag lets code change the standard combo without
 * Norma_Cambiada replacing the table in response.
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
using SelreTix.Localization;
using Electrical.Catalog;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Ventana del comprobador de accesos para mantenimiento: pide el alcance, muestra los
    /// criterios que se aplican y lista los equipos con su ficha de si están libres o
    /// invadidos. Este archivo solo gestiona el estado de la ventana.
    /// </summary>
    public partial class ClearancesMantenimientoWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// True only while code itself assigns CmbNorma.SelectedItem, so Norma_Cambiada returns
        /// early; every such assignment is wrapped between setting it true and false.
        /// </summary>
        private bool _cargandoNorma;

        /// <summary>
        /// The table starts from Quantifier.LoadElements() rather than from the selected standard,
        /// and is replaced only when the user picks a non-custom standard.
        /// </summary>
        private List<ClearanceRule> _criterios = Quantifier.LoadElements();
        private List<Element> _elementos = new();

        /// <summary>Las normas disponibles para los accesos.</summary>
        private readonly List<RegionEntry> _normas = SizingTables.GetRegionOptions();

        public ClearancesMantenimientoWindow(UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);
            _uiApp = uiApp;
            // Null when there is no active UI document.
            _doc = uiApp.ActiveUIDocument?.Document;

            // The order of these entries must match the indices that AlcanceActual maps: 0 active
            // view, 1 whole model, 2 selection.
            CmbAlcance.ItemsSource = new[]
            {
                Lang.Get("MEP_ScopeActiveView"),
                Lang.Get("MEP_ScopeWholeModel"),
                Lang.Get("MEP_ScopeSelection"),
            };
            CmbAlcance.SelectedIndex = 0;

            _cargandoNorma = true;
            CmbNorma.ItemsSource = _normas;
            // First throws if no entry matches the current region, so the options list must
            // contain it.
            CmbNorma.SelectedItem = _normas.First(x => x.Region == SizingTables.ActiveStandard());
            _cargandoNorma = false;

            LstCriterios.ItemsSource = _criterios;
            Cargar();
        }

        /// <summary>
        /// Any index other than 1 or 2, including -1 for no selection, falls back to the active
        /// view.
        /// </summary>
        private ScopeKind AlcanceActual => CmbAlcance.SelectedIndex switch
        {
            1 => ScopeKind.Modelo,
            2 => ScopeKind.Seleccion,
            _ => ScopeKind.VistaActiva,
        };

        /// <summary>La ficha visual de un equipo: sus holguras traducidas a verde o rojo.</summary>
        private sealed class FichaEquipo
        {
            /// <summary>
            /// Static and frozen, so all cards share the same three brushes.
            /// </summary>
            private static readonly Brush Rojo = Congelado("#FF3B30");
            private static readonly Brush Verde = Congelado("#22B14C");
            private static readonly Brush Gris = Congelado("#8E8E93");

            public FichaEquipo(ElementClearance equipo) => Equipo = equipo;

            public ElementClearance Equipo { get; }

            public string Nombre => Equipo.Nombre;
            /// <summary>
            /// Only the category when the level is empty; otherwise the category and level are
            /// joined by a middle dot.
            /// </summary>
            public string Sub => string.IsNullOrEmpty(Equipo.Nivel)
                ? Equipo.Categoria
                : Equipo.Categoria + "  ·  " + Equipo.Nivel;
            public string Veredicto => Equipo.Cumple
                ? Lang.Get("Man_Libre")
                : string.Format(Lang.Get("Man_Invasores"), Equipo.Invasores.Count);

            /// <summary>Una holgura a 0 no se pinta de rojo: no hay nada que vigilar ahí.</summary>
            public Brush ColorFrente => Equipo.Criterio.FrenteM <= 0 ? Gris : Color(Equipo.FrenteLibre);
            public Brush ColorLados => Equipo.Criterio.LadosM <= 0 ? Gris : Color(Equipo.LadosLibres);
            public Brush ColorArriba => Equipo.Criterio.ArribaM <= 0 ? Gris : Color(Equipo.ArribaLibre);
            /// <summary>
            /// The border follows the overall verdict, even when some of the three dots are grey.
            /// </summary>
            public Brush Borde => Equipo.Cumple ? Verde : Rojo;

            private static Brush Color(bool cumple) => cumple ? Verde : Rojo;
            private static Brush Congelado(string hex)
            {
                var pincel = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
                pincel.Freeze();
                return pincel;
            }
        }

        /// <summary>Muestra los invasores del equipo elegido.</summary>
        private void Equipo_Seleccionado(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection, for example after the equipment list is reloaded, empties the
            // invader list and shows the placeholder title.
            if (LstEquipos.SelectedItem is not FichaEquipo ficha)
            {
                LstInvasores.ItemsSource = null;
                TxtInvasoresTitulo.Text = Lang.Get("Man_SinSeleccion");
                return;
            }

            LstInvasores.ItemsSource = ficha.Equipo.Invasores;
            TxtInvasoresTitulo.Text = ficha.Equipo.Invasores.Count == 0
                ? string.Format(Lang.Get("Man_FichaLibre"), ficha.Nombre)
                : string.Format(Lang.Get("Man_FichaInvadida"), ficha.Nombre, ficha.Equipo.Invasores.Count);
        }

        /// <summary>
        /// Carga los criterios de la norma elegida; la personalizada deja la tabla como está.
        /// </summary>
        private void Norma_Cambiada(object sender, SelectionChangedEventArgs e)
        {
            if (_cargandoNorma) return;
            if (CmbNorma.SelectedItem is not RegionEntry norma) return;
            // The custom entry keeps whatever values are already in the table.
            if (norma.Region == Region.Personalizado) return;

            _criterios = SizingTables.GetSpaceClearances(norma.Region);
            // Clearing first makes the control rebuild even if the same list instance is returned.
            LstCriterios.ItemsSource = null;
            LstCriterios.ItemsSource = _criterios;
        }

        /// <summary>Sella la norma con «Personalizado» si se retocan las medidas a mano.</summary>
        private void SellarNorma()
        {
            if (CmbNorma.SelectedItem is not RegionEntry norma) return;
            if (norma.Region == Region.Personalizado) return;
            // The header is sealed only once the table no longer matches the selected standard.
            if (SizingTables.MatchesClearanceRules(_criterios, norma.Region)) return;

            _cargandoNorma = true;
            // Requires a custom entry in _normas, or First throws.
            CmbNorma.SelectedItem = _normas.First(x => x.Region == Region.Personalizado);
            _cargandoNorma = false;
        }

        /// <summary>Reúne los equipos del alcance y mira qué invade su espacio de servicio.</summary>
        private void Cargar()
        {
            _elementos = _doc == null
                ? new List<Element>()
                : CompletenessChecker.CollectElements(_doc, _uiApp.ActiveUIDocument, Quantifier.Categorias, AlcanceActual);
            Verificar();
        }

        private void Verificar()
        {
            SellarNorma();
            List<ElementClearance> equipos = _doc == null ? new List<ElementClearance>() : Quantifier.Check(_doc, _elementos, _criterios);
            LstEquipos.ItemsSource = equipos.Select(e => new FichaEquipo(e)).ToList();
            LstInvasores.ItemsSource = null;
            TxtInvasoresTitulo.Text = Lang.Get("Man_SinSeleccion");
        }

        private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working"))) Verificar();
        }

        private void Equipo_DobleClic(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LstEquipos.SelectedItem is FichaEquipo ficha)
                VentanaRevit.Enfocar(_uiApp, new List<ElementId> { ficha.Equipo.Id });
        }

        private void Invasor_DobleClic(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LstInvasores.SelectedItem is CeilingFaceInfo invasor)
                VentanaRevit.Enfocar(_uiApp, new List<ElementId> { invasor.Id });
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Cargar();

        private void Alcance_Cambiado(object sender, SelectionChangedEventArgs e)
        {
            // Setting SelectedIndex in the constructor raises this before the window is loaded;
            // the IsLoaded check leaves the first load to the constructor's own Cargar call.
            using var _ = BusyOverlay.Show(Lang.Get("Busy_Working"));
            if (!IsLoaded) return;
            Cargar();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
