/*
 * Builds the configuration form for one industrial shed and keeps a shared NaveIndustrialConfig in
 * step with its controls. At construction it creates the profile and covering combos in code,
 * fills every control from the config, and only then hooks form-wide change events. From that
 * point each edit runs a lenient read back into the config and recomputes the live summary. That
 * summary locks frame spacing, eave height and slope whenever the picked supports already fix
 * them. The pick buttons hide the window while supports or terrain are chosen in the Revit model
 * and store the result in the session. Generate does a strict read and queues a cloned config,
 * together with copies of the session data, on the Revit event handler.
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
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Helpers.Naves;
using RalnoVan.Localization;
using RalnoVan.Models;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Formulario de configuración de una nave industrial.
    ///
    /// SOLID: únicamente captura la configuración y la sesión de selección; no genera
    /// geometría ni habla con la base de datos. Al confirmar, encola el comando
    /// <see cref="NaveEventHandler"/>.
    /// </summary>
    public partial class NaveConfigView : UserControl
    {
        /// <summary>
        /// Roof type chosen before the form opens; it never changes during the view's life and is
        /// stamped onto the config on every read.
        /// </summary>
        private readonly NaveTipologia _tipologia;
        /// <summary>
        /// Shared config instance, mutated in place by every read of the controls; only generation
        /// works on a clone of it.
        /// </summary>
        private readonly NaveIndustrialConfig _config;
        /// <summary>
        /// Selection session holding the picked supports, the optional terrain probe and its point
        /// count; the summary and generation both read it.
        /// </summary>
        private readonly NaveTaskSession _sesion;

        /// <summary>
        /// Stays null until Inyectar runs; until then Doc is null and the pick and generate buttons
        /// only warn.
        /// </summary>
        private UIApplication? _uiApp;
        private NaveEventHandler? _handler;

        // Combos de perfiles y coberturas creados por código.
        private ComboBox? _cmbColumna, _cmbCordon, _cmbCelosia, _cmbCorrea, _cmbArriostre, _cmbTirante, _cmbPerno;
        /// <summary>
        /// Steel grade combo; its items are plain strings, so it is selected and read by text
        /// rather than by a catalog object.
        /// </summary>
        private ComboBox? _cmbMaterial;
        /// <summary>
        /// Further combos created in code; the base-wall thickness combo holds strings, the others
        /// hold catalog profiles.
        /// </summary>
        private ComboBox? _cmbCorreaMuro, _cmbCorreaAlero, _cmbColumnaHastial, _cmbEspesorZocalo;
        /// <summary>
        /// Running cell index for PanelPerfiles; each added combo takes the next cell, two per row.
        /// </summary>
        private int _celdaPerfil;
        /// <summary>
        /// Same running cell index, but for PanelCoberturas, which fills its own grid independently
        /// of the profile grid.
        /// </summary>
        private int _celdaCobertura;
        /// <summary>
        /// Covering combos, each bound to a list of NaveCobertura objects and shown by Descripcion.
        /// </summary>
        private ComboBox? _cmbTecho, _cmbMuro, _cmbClaraboya, _cmbAislamiento;
        /// <summary>
        /// True while the constructor fills controls, so that any field-change callback skips the
        /// summary refresh.
        /// </summary>
        private bool _cargando;

        /// <summary>
        /// The order matters: InitializeComponent creates the named controls, the combos must exist
        /// and hold items before values are selected into them, and change events are hooked only
        /// after loading, so filling never triggers a refresh.
        /// </summary>
        public NaveConfigView(NaveTipologia tipologia, NaveIndustrialConfig config, NaveTaskSession sesion)
        {
            _tipologia = tipologia;
            _config    = config;
            _sesion    = sesion;

            // Must run before anything touches TxtTitulo, PanelPerfiles or the other XAML-named
            // controls, which are null until then.
            InitializeComponent();

            _cargando = true;
            // Builds the profile grid first and then the covering grid, since ConstruirPerfiles
            // ends by calling ConstruirCoberturas.
            ConstruirPerfiles();
            CargarConexiones();
            AplicarTipologia();
            // Runs after the combos and the connection list are populated; otherwise the
            // Seleccionar helpers find no ItemsSource and return without selecting anything.
            VolcarConfigAControles();
            _cargando = false;

            EngancharCambios();
            // First refresh after loading: sets the button captions and applies any locks that an
            // existing session selection already implies.
            RefrescarResumen();
        }

        /// <summary>
        /// Recalcula el resumen (contador, paso de pórticos bloqueado…) siempre que cambia el
        /// texto de una caja, se marca o desmarca un check o cambia la selección de un combo.
        /// </summary>
        private void EngancharCambios()
        {
            // Un solo manejador por evento enrutado, a nivel del control: cualquier caja,
            // check o combo del formulario dispara el resumen sin suscribirlos uno a uno.
            AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                new System.Windows.Controls.TextChangedEventHandler((_, _) => AlCambiarCampo()));
            // A check box raises Checked or Unchecked depending on its new state, so both events
            // are needed to catch every toggle.
            AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent,
                new System.Windows.RoutedEventHandler((_, _) => AlCambiarCampo()));
            AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent,
                new System.Windows.RoutedEventHandler((_, _) => AlCambiarCampo()));
            // SelectionChanged bubbles, so this also covers the combos added in code to
            // PanelPerfiles and PanelCoberturas.
            AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent,
                new System.Windows.Controls.SelectionChangedEventHandler((_, _) => AlCambiarCampo()));
        }

        private void AlCambiarCampo()
        {
            // Ignora los cambios mientras se vuelca la configuración a los controles.
            if (_cargando) return;
            // Each keystroke therefore reruns the whole summary, including the lenient read and
            // the alignment computation.
            RefrescarResumen();
        }

        /// <summary>Recibe el contexto de Revit y el manejador que ejecuta la generación.</summary>
        public void Inyectar(UIApplication uiApp, NaveEventHandler handler)
        {
            // Both values are needed before picking or generating; the handler is the only route
            // by which generation reaches Revit.
            _uiApp = uiApp;
            _handler = handler;
        }

        /// <summary>
        /// Null when there is no injected application or no open document; both pick handlers check
        /// for that before doing anything.
        /// </summary>
        private Document? Doc => _uiApp?.ActiveUIDocument?.Document;

        // ---------------------------------------------------------------------
        //  Tipología: título, icono y campos de pendiente o flecha
        // ---------------------------------------------------------------------
        private void AplicarTipologia()
        {
            // The resource key is built from the suffix, for example DosAguas gives
            // "Naves_RoofGable" and Parabolica gives "Naves_RoofArch".
            TxtTitulo.Text = Lang.Get("Naves_Roof" + SufijoTipologia(_tipologia));
            // The string is WPF path markup: lines for flat roofs and a quadratic curve for the
            // arch, drawn in a 20 by 16 box.
            IconoTipologia.Data = Geometry.Parse(TrazoIcono(_tipologia));

            // El arco necesita flecha y segmentación; las planas sólo pendiente.
            bool arco = _tipologia == NaveTipologia.Parabolica;
            // One shared label serves both modes; Bloquear later dims this same label when the
            // slope is locked.
            LblPendienteFlecha.Text = Lang.Get(arco ? "Naves_ArcRise" : "Naves_Slope");
            // A collapsed box is skipped by the strict read in Leer, so the field from the other
            // roof type never blocks generation.
            TxtPendiente.Visibility = Visibilidad(!arco);
            TxtFlecha.Visibility = Visibilidad(arco);
            LblSegmentos.Visibility = Visibilidad(arco);
            TxtSegmentos.Visibility = Visibilidad(arco);
        }

        /// <summary>
        /// Collapsed rather than Hidden, so that the hidden fields take no space in the WrapPanel.
        /// </summary>
        private static Visibility Visibilidad(bool visible) =>
            visible ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Every value not listed, Parabolica included, falls back to the arch suffix; the icon
        /// switch below uses the same fallback.
        /// </summary>
        private static string SufijoTipologia(NaveTipologia t) => t switch
        {
            NaveTipologia.DosAguas      => "Gable",
            NaveTipologia.UnAgua        => "Mono",
            NaveTipologia.TresAguas     => "Three",
            NaveTipologia.CuatroAguas   => "Hip",
            _                           => "Arch",
        };

        private static string TrazoIcono(NaveTipologia t) => t switch
        {
            NaveTipologia.DosAguas    => "M1,13 L10,3 L19,13",
            NaveTipologia.UnAgua      => "M1,13 L19,3",
            NaveTipologia.TresAguas   => "M1,13 L7,4 L19,4 L19,13",
            NaveTipologia.CuatroAguas => "M1,13 L7,4 L13,4 L19,13",
            _                         => "M1,13 Q10,-2 19,13",
        };

        // ---------------------------------------------------------------------
        //  Perfiles y coberturas: combos creados por código en dos columnas,
        //  rellenos con su catálogo.
        // ---------------------------------------------------------------------
        private void ConstruirPerfiles()
        {
            // Placed first, so the material combo takes cell 0, the left side of row 0; the column
            // profile then takes the right side of row 0, and so on in call order.
            _cmbMaterial = AgregarCombo(Lang.Get("Naves_Material"));
            // ToList gives a List<string>, which is the IEnumerable<string> that Seleccionar
            // checks for before it selects anything.
            _cmbMaterial.ItemsSource = NaveIndustrialConfig.MaterialOptions.ToList();

            _cmbColumna   = AgregarComboPerfil(Lang.Get("Naves_ProfileColumn"), NavePerfilCatalogo.Estructurales);
            _cmbCordon    = AgregarComboPerfil(Lang.Get("Naves_ProfileChord"), NavePerfilCatalogo.Estructurales);
            _cmbCelosia   = AgregarComboPerfil(Lang.Get("Naves_ProfileWeb"), NavePerfilCatalogo.Arriostres);
            _cmbCorrea    = AgregarComboPerfil(Lang.Get("Naves_ProfilePurlin"), NavePerfilCatalogo.Correas);
            _cmbCorreaMuro = AgregarComboPerfil(Lang.Get("Naves_ProfileWallGirt"), NavePerfilCatalogo.Correas);
            _cmbCorreaAlero = AgregarComboPerfil(Lang.Get("Naves_ProfileEaveStrut"), NavePerfilCatalogo.Estructurales);
            _cmbColumnaHastial = AgregarComboPerfil(Lang.Get("Naves_ProfileGablePost"), NavePerfilCatalogo.Estructurales);
            _cmbArriostre = AgregarComboPerfil(Lang.Get("Naves_ProfileBracing"), NavePerfilCatalogo.Arriostres);
            _cmbTirante   = AgregarComboPerfil(Lang.Get("Naves_ProfileTie"), NavePerfilCatalogo.Tirantes);
            _cmbPerno     = AgregarComboPerfil(Lang.Get("Naves_ProfileBolt"), NavePerfilCatalogo.Pernos);
            // Coverings go into their own grid with their own counter, so their rows start at 0
            // regardless of how many profile rows exist.
            ConstruirCoberturas();
        }

        private void ConstruirCoberturas()
        {
            _cmbTecho = AgregarComboCobertura(Lang.Get("Naves_RoofSheeting"), NaveCoberturaCatalogo.Techo);
            _cmbMuro = AgregarComboCobertura(Lang.Get("Naves_WallSheeting"), NaveCoberturaCatalogo.Muro);
            _cmbClaraboya = AgregarComboCobertura(Lang.Get("Naves_Skylights"), NaveCoberturaCatalogo.Traslucidas);
            _cmbAislamiento = AgregarComboCobertura(Lang.Get("Naves_Insulation"), NaveCoberturaCatalogo.Aislamientos);
            // Plain cell with no DisplayMemberPath, because its items are strings that display as
            // they are.
            _cmbEspesorZocalo = AgregarCeldaCobertura(Lang.Get("Naves_BaseWallThickness"));
            _cmbEspesorZocalo.ItemsSource = NaveAlbanileria.Espesores.ToList();
        }

        private ComboBox AgregarComboCobertura(string etiqueta, IReadOnlyList<NaveCobertura> catalogo)
        {
            ComboBox combo = AgregarCeldaCobertura(etiqueta);
            // The copy is a List<NaveCobertura>, matching the type test in SeleccionarCobertura.
            combo.ItemsSource = catalogo.ToList();
            combo.DisplayMemberPath = nameof(NaveCobertura.Descripcion);
            return combo;
        }

        private ComboBox AgregarCeldaCobertura(string etiqueta)
        {
            // Cell 0 lands in row 0 at columns 0 and 1, cell 1 in row 0 at columns 3 and 4, and
            // cell 2 in row 1 at columns 0 and 1; column 2 is the 16-pixel gap declared in the
            // XAML.
            int fila = _celdaCobertura / 2;
            int columnaBase = _celdaCobertura % 2 == 0 ? 0 : 3;
            _celdaCobertura++;
            // Adds Auto-height rows until the target row exists; a new row is needed only on even
            // cells.
            while (PanelCoberturas.RowDefinitions.Count <= fila)
                PanelCoberturas.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = new TextBlock
            {
                Text = etiqueta,
                Margin = new Thickness(0, 0, 8, 6),
                Style = TryFindResource("FieldLabelStyle") as Style,
            };
            Grid.SetRow(label, fila);
            Grid.SetColumn(label, columnaBase);

            var combo = new ComboBox
            {
                Height = 24,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 6),
                Style = TryFindResource("ProfessionalComboBoxStyle") as Style,
            };
            Grid.SetRow(combo, fila);
            Grid.SetColumn(combo, columnaBase + 1);

            PanelCoberturas.Children.Add(label);
            PanelCoberturas.Children.Add(combo);
            return combo;
        }

        private ComboBox AgregarCombo(string etiqueta)
        {
            // Same two-column layout as AgregarCeldaCobertura, applied to PanelPerfiles and its
            // counter.
            int fila = _celdaPerfil / 2;
            int columnaBase = _celdaPerfil % 2 == 0 ? 0 : 3;
            _celdaPerfil++;

            while (PanelPerfiles.RowDefinitions.Count <= fila)
                PanelPerfiles.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = new TextBlock
            {
                Text = etiqueta,
                Margin = new Thickness(0, 0, 8, 6),
                Style = TryFindResource("FieldLabelStyle") as Style,
            };
            Grid.SetRow(label, fila);
            Grid.SetColumn(label, columnaBase);

            var combo = new ComboBox
            {
                Height = 24,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 6),
                Style = TryFindResource("ProfessionalComboBoxStyle") as Style,
            };
            Grid.SetRow(combo, fila);
            Grid.SetColumn(combo, columnaBase + 1);

            PanelPerfiles.Children.Add(label);
            PanelPerfiles.Children.Add(combo);
            return combo;
        }

        private ComboBox AgregarComboPerfil(string etiqueta, IReadOnlyList<NavePerfil> catalogo)
        {
            ComboBox combo = AgregarCombo(etiqueta);
            // The copy is a List<NavePerfil>; SeleccionarPerfil only selects when ItemsSource can
            // be treated as IEnumerable<NavePerfil>.
            combo.ItemsSource = catalogo.ToList();
            combo.DisplayMemberPath = nameof(NavePerfil.Descripcion);
            return combo;
        }

        private void CargarConexiones()
        {
            // The XAML shows this combo through Label (DisplayMemberPath), while Valor carries the
            // enum that is written back to the config.
            CmbConexion.ItemsSource = new List<Opcion>
            {
                new(NaveConnectionType.Soldada,  Lang.Get("Naves_ConnWelded")),
                new(NaveConnectionType.Apernada, Lang.Get("Naves_ConnBolted")),
            };
        }

        private void SeleccionarConexion(NaveConnectionType tipo)
        {
            // Returns without selecting if the list was never loaded, which is why
            // CargarConexiones runs before the config is applied.
            if (CmbConexion.ItemsSource is not IEnumerable<Opcion> opciones) return;
            // An enum value missing from the list selects the first option, welded, instead of
            // leaving the combo empty.
            CmbConexion.SelectedItem = opciones.FirstOrDefault(o => o.Valor == tipo) ?? opciones.FirstOrDefault();
        }

        // ---------------------------------------------------------------------
        //  Configuración ⇄ Controles
        // ---------------------------------------------------------------------
        private void VolcarConfigAControles()
        {
            // An automatic value shows as an empty box, and LeerAuto reads an empty box back as
            // automatic, so the round trip keeps the flag.
            TxtPendiente.Text = _config.PendienteAutomatica ? string.Empty : F(_config.PendientePct, 1);
            TxtFlecha.Text = _config.FlechaAutomatica ? string.Empty : F(_config.FlechaArcoM, 2);
            // Integers are written with the invariant culture; decimals go through F, which also
            // uses invariant text with a dot.
            TxtSegmentos.Text = _config.SegmentosArco.ToString(CultureInfo.InvariantCulture);
            TxtAlturaAlero.Text = F(_config.AlturaAleroM, 2);
            TxtVuelo.Text = F(_config.VueloAleroM, 2);
            TxtSobrecimiento.Text = F(_config.SobrecimientoM, 2);
            TxtSepPorticos.Text = F(_config.SeparacionPorticosM, 2);
            TxtPeralteCercha.Text = _config.PeralteAutomatico ? string.Empty : F(_config.PeralteCerchaM, 2);
            TxtPaneles.Text = _config.PanelesPorFaldon.ToString(CultureInfo.InvariantCulture);
            TxtLargoComercial.Text = F(_config.LongitudComercialM, 2);
            TxtSepCorreas.Text = F(_config.SeparacionCorreasM, 2);
            TxtSepCorreasMuro.Text = F(_config.SeparacionCorreasMuroM, 2);
            TxtInicioCorreasMuro.Text = F(_config.InicioCorreasMuroM, 2);
            TxtSepHastial.Text = F(_config.SeparacionColumnasHastialM, 2);
            TxtSepClaraboyas.Text = F(_config.SeparacionClaraboyasM, 2);
            TxtAlturaZocalo.Text = F(_config.AlturaZocaloM, 2);
            TxtAlturaFascia.Text = F(_config.AlturaFasciaM, 2);
            TxtAnchoPorton.Text = F(_config.AnchoPortonM, 2);
            TxtAltoPorton.Text = F(_config.AltoPortonM, 2);
            TxtAnchoPuerta.Text = F(_config.AnchoPuertaM, 2);
            TxtAltoPuerta.Text = F(_config.AltoPuertaM, 2);
            TxtAnchoVentana.Text = F(_config.AnchoVentanaM, 2);
            TxtAltoVentana.Text = F(_config.AltoVentanaM, 2);
            TxtAlfeizar.Text = F(_config.AlfeizarVentanaM, 2);
            TxtSepVentanas.Text = F(_config.SeparacionVentanasM, 2);
            TxtAltoCelosia.Text = F(_config.AltoCelosiaM, 2);
            TxtVueloMarquesina.Text = F(_config.VueloMarquesinaM, 2);
            // Plate fields are millimetres and use 0 decimals, so 12.6 displays as "13".
            TxtEspesorPlaca.Text = F(_config.EspesorPlacaBaseMm, 0);
            TxtVoladoPlaca.Text = F(_config.VoladoPlacaBaseMm, 0);
            TxtPernosPorPlaca.Text = _config.PernosPorPlaca.ToString(CultureInfo.InvariantCulture);
            TxtLargoPerno.Text = F(_config.LongitudPernoM, 2);
            TxtAnchoCanaleta.Text = F(_config.AnchoCanaletaM, 2);
            TxtPeralteCanaleta.Text = F(_config.PeralteCanaletaM, 2);
            // Three decimals here, so 0.1 shows as "0.100" rather than being rounded to two
            // places.
            TxtDiamBajante.Text = F(_config.DiamBajanteM, 3);

            // IsChecked takes the config booleans directly; the reverse read maps an indeterminate
            // state to false.
            ChkCelosia.IsChecked = _config.CerchaCelosia;
            ChkCorreas.IsChecked = _config.GenerarCorreas;
            ChkTirantes.IsChecked = _config.GenerarTirantes;
            ChkArriostres.IsChecked = _config.GenerarArriostres;
            ChkCorreasMuro.IsChecked = _config.GenerarCorreasMuro;
            ChkHastial.IsChecked = _config.GenerarPorticoHastial;
            ChkPuntales.IsChecked = _config.GenerarPuntales;
            ChkSoldaduras.IsChecked = _config.GenerarSoldaduras;
            ChkCoberturaTecho.IsChecked = _config.GenerarCoberturaTecho;
            ChkCoberturaMuro.IsChecked = _config.GenerarCoberturaMuro;
            ChkClaraboyas.IsChecked = _config.GenerarClaraboyas;
            ChkAislamiento.IsChecked = _config.GenerarAislamiento;
            ChkZocalo.IsChecked = _config.GenerarZocalo;
            ChkFascia.IsChecked = _config.GenerarFascia;
            ChkFijaciones.IsChecked = _config.GenerarFijaciones;
            ChkRemates.IsChecked = _config.GenerarRemates;
            ChkPortones.IsChecked = _config.GenerarPortones;
            ChkPuertaPeatonal.IsChecked = _config.GenerarPuertaPeatonal;
            ChkVentanas.IsChecked = _config.GenerarVentanas;
            ChkCelosias.IsChecked = _config.GenerarCelosias;
            ChkMarquesina.IsChecked = _config.GenerarMarquesina;
            ChkEnrollable.IsChecked = _config.PortonEnrollable;
            ChkPlacas.IsChecked = _config.GenerarPlacasBase;
            ChkCartelas.IsChecked = _config.GenerarCartelas;
            ChkDrenaje.IsChecked = _config.GenerarDrenaje;
            ChkReemplazar.IsChecked = _config.ReemplazarExistente;

            // Every selection below matches by value or name and falls back to the first item, so
            // a config naming an unknown profile still ends with a valid selection.
            SeleccionarConexion(_config.TipoConexion);
            Seleccionar(_cmbMaterial, _config.MaterialAcero);
            SeleccionarPerfil(_cmbColumna, _config.PerfilColumna);
            SeleccionarPerfil(_cmbCordon, _config.PerfilCordon);
            SeleccionarPerfil(_cmbCelosia, _config.PerfilCelosia);
            SeleccionarPerfil(_cmbCorrea, _config.PerfilCorrea);
            SeleccionarPerfil(_cmbCorreaMuro, _config.PerfilCorreaMuro);
            SeleccionarPerfil(_cmbCorreaAlero, _config.PerfilCorreaAlero);
            SeleccionarPerfil(_cmbColumnaHastial, _config.PerfilColumnaHastial);
            SeleccionarCobertura(_cmbTecho, _config.CoberturaTecho);
            SeleccionarCobertura(_cmbMuro, _config.CoberturaMuro);
            SeleccionarCobertura(_cmbClaraboya, _config.Claraboya);
            SeleccionarCobertura(_cmbAislamiento, _config.Aislamiento);
            Seleccionar(_cmbEspesorZocalo, _config.EspesorZocalo);
            SeleccionarPerfil(_cmbArriostre, _config.PerfilArriostre);
            SeleccionarPerfil(_cmbTirante, _config.PerfilTirante);
            SeleccionarPerfil(_cmbPerno, _config.PerfilPerno);
        }

        /// <summary>
        /// Vuelca los controles a la configuración. <paramref name="estricto"/> = true al
        /// generar (pide valores) y false al refrescar (tolera campos momentáneamente vacíos:
        /// el refresco se dispara mientras se escribe).
        ///
        /// Devuelve false si un campo está fuera de rango, para abortar la generación y enfocar
        /// el culpable.
        /// </summary>
        private bool VolcarControlesAConfig(bool estricto)
        {
            // Stamped on every read, so the config always carries this view's roof type even if it
            // arrived with another.
            _config.Tipologia = _tipologia;
            // Combined with &=, which evaluates every call, so valid fields still reach the config
            // after an earlier field fails.
            bool ok = true;

            // Slope in percent, 0 to 300; "auto" or an empty box sets PendienteAutomatica and
            // leaves PendientePct untouched.
            ok &= LeerAuto(TxtPendiente, "Naves_Slope", 0, 300, estricto,
                v => _config.PendientePct = v, a => _config.PendienteAutomatica = a);
            // Arch rise in metres; for flat roofs this box is collapsed, and its auto flag is
            // still set from its text.
            ok &= LeerAuto(TxtFlecha, "Naves_ArcRise", 0.1, 60, estricto,
                v => _config.FlechaArcoM = v, a => _config.FlechaAutomatica = a);
            // The cast truncates, so "4.9" is stored as 4 segments; the range check runs before
            // the cast.
            ok &= Leer(TxtSegmentos, "Naves_ArcSegments", 4, 60, estricto,
                v => _config.SegmentosArco = (int)v);
            ok &= Leer(TxtAlturaAlero, "Naves_EaveHeight", 0.5, 60, estricto,
                v => _config.AlturaAleroM = v);
            ok &= Leer(TxtVuelo, "Naves_Overhang", 0, 5, estricto,
                v => _config.VueloAleroM = v);
            ok &= Leer(TxtSobrecimiento, "Naves_Pedestal", 0, 10, estricto,
                v => _config.SobrecimientoM = v);
            ok &= Leer(TxtSepPorticos, "Naves_FrameSpacing", 0.5, 60, estricto,
                v => _config.SeparacionPorticosM = v);
            // Truss depth accepts "auto" in the same way; PanelesPorFaldon below is truncated like
            // the segment count.
            ok &= LeerAuto(TxtPeralteCercha, "Naves_TrussDepth", 0.1, 8, estricto,
                v => _config.PeralteCerchaM = v, a => _config.PeralteAutomatico = a);
            ok &= Leer(TxtPaneles, "Naves_TrussPanels", 1, 40, estricto,
                v => _config.PanelesPorFaldon = (int)v);
            ok &= Leer(TxtLargoComercial, "Naves_StockLength", 1, 24, estricto,
                v => _config.LongitudComercialM = v);
            ok &= Leer(TxtSepCorreas, "Naves_PurlinSpacing", 0.2, 10, estricto,
                v => _config.SeparacionCorreasM = v);
            ok &= Leer(TxtSepCorreasMuro, "Naves_WallGirtSpacing", 0.3, 10, estricto,
                v => _config.SeparacionCorreasMuroM = v);
            ok &= Leer(TxtInicioCorreasMuro, "Naves_WallGirtStart", 0, 10, estricto,
                v => _config.InicioCorreasMuroM = v);
            ok &= Leer(TxtSepHastial, "Naves_GablePostSpacing", 1, 20, estricto,
                v => _config.SeparacionColumnasHastialM = v);
            ok &= Leer(TxtSepClaraboyas, "Naves_SkylightSpacing", 1, 100, estricto,
                v => _config.SeparacionClaraboyasM = v);
            ok &= Leer(TxtAlturaZocalo, "Naves_BaseWallHeight", 0.1, 5, estricto,
                v => _config.AlturaZocaloM = v);
            ok &= Leer(TxtAlturaFascia, "Naves_FasciaHeight", 0.1, 3, estricto,
                v => _config.AlturaFasciaM = v);
            ok &= Leer(TxtAnchoPorton, "Naves_DoorWidth", 1, 20, estricto,
                v => _config.AnchoPortonM = v);
            ok &= Leer(TxtAltoPorton, "Naves_DoorHeight", 1.5, 12, estricto,
                v => _config.AltoPortonM = v);
            ok &= Leer(TxtAnchoPuerta, "Naves_PersonWidth", 0.6, 3, estricto,
                v => _config.AnchoPuertaM = v);
            ok &= Leer(TxtAltoPuerta, "Naves_PersonHeight", 1.6, 4, estricto,
                v => _config.AltoPuertaM = v);
            ok &= Leer(TxtAnchoVentana, "Naves_WindowWidth", 0.4, 10, estricto,
                v => _config.AnchoVentanaM = v);
            ok &= Leer(TxtAltoVentana, "Naves_WindowHeight", 0.3, 6, estricto,
                v => _config.AltoVentanaM = v);
            ok &= Leer(TxtAlfeizar, "Naves_WindowSill", 0, 10, estricto,
                v => _config.AlfeizarVentanaM = v);
            ok &= Leer(TxtSepVentanas, "Naves_WindowSpacing", 1, 60, estricto,
                v => _config.SeparacionVentanasM = v);
            ok &= Leer(TxtAltoCelosia, "Naves_LouverHeight", 0.2, 4, estricto,
                v => _config.AltoCelosiaM = v);
            ok &= Leer(TxtVueloMarquesina, "Naves_CanopyOverhang", 0.3, 6, estricto,
                v => _config.VueloMarquesinaM = v);
            // Plate thickness and plate overhang are in millimetres (4–80 and 10–400); the
            // neighbouring fields are metres.
            ok &= Leer(TxtEspesorPlaca, "Naves_PlateThickness", 4, 80, estricto,
                v => _config.EspesorPlacaBaseMm = v);
            ok &= Leer(TxtVoladoPlaca, "Naves_PlateOverhang", 10, 400, estricto,
                v => _config.VoladoPlacaBaseMm = v);
            // Bolts per plate, 2 to 16, truncated to an integer like the other count fields.
            ok &= Leer(TxtPernosPorPlaca, "Naves_PlateBolts", 2, 16, estricto,
                v => _config.PernosPorPlaca = (int)v);
            ok &= Leer(TxtLargoPerno, "Naves_BoltLength", 0.1, 3, estricto,
                v => _config.LongitudPernoM = v);
            ok &= Leer(TxtAnchoCanaleta, "Naves_GutterWidth", 0.05, 3, estricto,
                v => _config.AnchoCanaletaM = v);
            ok &= Leer(TxtPeralteCanaleta, "Naves_GutterDepth", 0.05, 3, estricto,
                v => _config.PeralteCanaletaM = v);
            ok &= Leer(TxtDiamBajante, "Naves_DownspoutDiameter", 0.02, 1, estricto,
                v => _config.DiamBajanteM = v);

            // IsChecked is a nullable bool; comparing it with true turns both null and false into
            // false.
            _config.CerchaCelosia = ChkCelosia.IsChecked == true;
            _config.GenerarCorreas = ChkCorreas.IsChecked == true;
            _config.GenerarTirantes = ChkTirantes.IsChecked == true;
            _config.GenerarArriostres = ChkArriostres.IsChecked == true;
            _config.GenerarCorreasMuro = ChkCorreasMuro.IsChecked == true;
            _config.GenerarPorticoHastial = ChkHastial.IsChecked == true;
            _config.GenerarPuntales = ChkPuntales.IsChecked == true;
            _config.GenerarSoldaduras = ChkSoldaduras.IsChecked == true;
            _config.GenerarCoberturaTecho = ChkCoberturaTecho.IsChecked == true;
            _config.GenerarCoberturaMuro = ChkCoberturaMuro.IsChecked == true;
            _config.GenerarClaraboyas = ChkClaraboyas.IsChecked == true;
            _config.GenerarAislamiento = ChkAislamiento.IsChecked == true;
            _config.GenerarZocalo = ChkZocalo.IsChecked == true;
            _config.GenerarFascia = ChkFascia.IsChecked == true;
            _config.GenerarFijaciones = ChkFijaciones.IsChecked == true;
            _config.GenerarRemates = ChkRemates.IsChecked == true;
            _config.GenerarPortones = ChkPortones.IsChecked == true;
            _config.GenerarPuertaPeatonal = ChkPuertaPeatonal.IsChecked == true;
            _config.GenerarVentanas = ChkVentanas.IsChecked == true;
            _config.GenerarCelosias = ChkCelosias.IsChecked == true;
            _config.GenerarMarquesina = ChkMarquesina.IsChecked == true;
            _config.PortonEnrollable = ChkEnrollable.IsChecked == true;
            _config.GenerarPlacasBase = ChkPlacas.IsChecked == true;
            _config.GenerarCartelas = ChkCartelas.IsChecked == true;
            _config.GenerarDrenaje = ChkDrenaje.IsChecked == true;
            _config.ReemplazarExistente = ChkReemplazar.IsChecked == true;

            // With no selection, the pattern fails and the config keeps its previous value instead
            // of receiving null.
            if (CmbConexion.SelectedItem is Opcion conexion)
                _config.TipoConexion = conexion.Valor;
            if (_cmbMaterial?.SelectedItem is string material)
                _config.MaterialAcero = material;
            // Perfil returns null for a missing combo or an empty selection, so the property
            // pattern only assigns a real profile.
            if (Perfil(_cmbColumna) is { } col) _config.PerfilColumna = col;
            if (Perfil(_cmbCordon) is { } cor) _config.PerfilCordon = cor;
            if (Perfil(_cmbCelosia) is { } cel) _config.PerfilCelosia = cel;
            if (Perfil(_cmbCorrea) is { } cre) _config.PerfilCorrea = cre;
            if (Perfil(_cmbCorreaMuro) is { } corM) _config.PerfilCorreaMuro = corM;
            if (Perfil(_cmbCorreaAlero) is { } corA) _config.PerfilCorreaAlero = corA;
            if (Perfil(_cmbColumnaHastial) is { } colH) _config.PerfilColumnaHastial = colH;
            if (_cmbTecho?.SelectedItem is NaveCobertura techo) _config.CoberturaTecho = techo;
            if (_cmbMuro?.SelectedItem is NaveCobertura muro) _config.CoberturaMuro = muro;
            if (_cmbClaraboya?.SelectedItem is NaveCobertura claraboya) _config.Claraboya = claraboya;
            if (_cmbAislamiento?.SelectedItem is NaveCobertura aislamiento) _config.Aislamiento = aislamiento;
            if (_cmbEspesorZocalo?.SelectedItem is string espesor) _config.EspesorZocalo = espesor;
            if (Perfil(_cmbArriostre) is { } arr) _config.PerfilArriostre = arr;
            if (Perfil(_cmbTirante) is { } tir) _config.PerfilTirante = tir;
            if (Perfil(_cmbPerno) is { } per) _config.PerfilPerno = per;

            // In lenient mode this is true even with bad fields, since Leer tolerates them; only
            // the strict read can return false.
            return ok;
        }

        /// <summary>
        /// Shared by every profile combo read; a non-NavePerfil item also yields null.
        /// </summary>
        private static NavePerfil? Perfil(ComboBox? combo) => combo?.SelectedItem as NavePerfil;

        private static void Seleccionar(ComboBox? combo, string valor)
        {
            if (combo?.ItemsSource is not IEnumerable<string> items) return;
            // Case-insensitive match, so a stored value that differs only in letter case still
            // selects the catalog string.
            var encontrado = items.FirstOrDefault(v => string.Equals(v, valor, StringComparison.OrdinalIgnoreCase));
            // If no item matches, the first one is selected; with an empty list that first item is
            // null, which clears the selection.
            combo.SelectedItem = encontrado ?? items.FirstOrDefault();
        }

        private static void SeleccionarCobertura(ComboBox? combo, NaveCobertura? cobertura)
        {
            if (combo?.ItemsSource is not IEnumerable<NaveCobertura> items) return;
            // Matches by Nombre, not by reference, so a profile object from a saved config still
            // selects the equivalent catalog entry; a null config value compares with a null name.
            var encontrado = items.FirstOrDefault(c => c.Nombre == cobertura?.Nombre);
            combo.SelectedItem = encontrado ?? items.FirstOrDefault();
        }

        private static void SeleccionarPerfil(ComboBox? combo, NavePerfil? perfil)
        {
            if (combo?.ItemsSource is not IEnumerable<NavePerfil> items) return;
            // Same name-based match as coverings; with no match the first catalog profile is
            // chosen.
            var encontrado = items.FirstOrDefault(p => p.Nombre == perfil?.Nombre);
            combo.SelectedItem = encontrado ?? items.FirstOrDefault();
        }

        /// <summary>
        /// Lee una caja numérica y, si está vacía o fuera de rango, avisa con el nombre del
        /// campo y enfoca la que falla. Devuelve false para abortar con mensaje claro.
        /// </summary>
        private bool Leer(TextBox box, string claveEtiqueta, double min, double max, bool estricto,
            Action<double> asignar)
        {
            // Commas become dots, so "2,5" and "2.5" both parse as 2.5 under the invariant
            // culture; for eave height, 2.5 lies within 0.5–60 and is assigned.
            string texto = (box.Text ?? string.Empty).Replace(',', '.').Trim();
            // Both bounds are inclusive: 0 is accepted for the overhang (0–5), but 0.4 is rejected
            // for eave height (0.5–60).
            if (double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                && v >= min && v <= max)
            {
                // The setter runs only on success; a failed parse or an out-of-range value leaves
                // the config at its previous value.
                asignar(v);
                return true;
            }

            // Al generar (estricto) el campo activo del panel debe estar relleno y válido.
            if (!estricto) return true;
            if (box.Visibility != Visibility.Visible) return true;   // campo oculto (de otra tipología)

            // The message receives the localized field name, the minimum and the maximum as format
            // arguments, for example eave height with 0.5 and 60.
            Avisar(string.Format(Lang.Get("Naves_InvalidField"), Lang.Get(claveEtiqueta), min, max));
            // Focus and SelectAll put the cursor in the failing box with its text selected, so
            // typing replaces the bad value.
            box.Focus();
            box.SelectAll();
            return false;
        }

        // Caja vacía o "auto": el valor se marca como automático y no se lee.
        private bool LeerAuto(TextBox box, string claveEtiqueta, double min, double max, bool estricto,
            Action<double> asignar, Action<bool> automatico)
        {
            // Unlike Leer, this check does not swap commas; it only decides between automatic and
            // a typed value.
            string texto = (box.Text ?? string.Empty).Trim();
            if (texto.Length == 0
                || string.Equals(texto, "auto", StringComparison.OrdinalIgnoreCase))
            {
                automatico(true);
                return true;
            }
            // The flag is cleared before validation, so typed text that does not parse leaves
            // automatic off while the numeric value stays as it was.
            automatico(false);
            return Leer(box, claveEtiqueta, min, max, estricto, asignar);
        }

        /// <summary>
        /// Fixed-point with the invariant culture, for example F(3.5, 2) gives "3.50" and F(0.1, 3)
        /// gives "0.100", always with a dot.
        /// </summary>
        private static string F(double v, int decimales) => v.ToString("F" + decimales, CultureInfo.InvariantCulture);

        private void OnWindowMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // DragMove is valid only while the left button is down; GetWindow is null when the
            // control is not hosted in a window.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                Window.GetWindow(this)?.DragMove();
        }

        private void OnSeleccionarClick(object sender, RoutedEventArgs e)
        {
            // Both the UI document and its Document are needed: the first for picking, the second
            // for the filter and for resolving references.
            UIDocument? uidoc = _uiApp?.ActiveUIDocument;
            Document? doc = Doc;
            if (uidoc == null || doc == null)
            {
                Avisar(Lang.Get("Naves_NoRevitContext"));
                return;
            }

            Window? ventana = Window.GetWindow(this);
            try
            {
                // The window is hidden so that the Revit view can be reached during the pick; the
                // finally block always shows it again.
                ventana?.Hide();
                // Multi-element pick limited by NaveSupportSelectionFilter; the user confirms with
                // Finish, and cancelling throws OperationCanceledException.
                IList<Reference> refs = uidoc.Selection.PickObjects(
                    ObjectType.Element, new NaveSupportSelectionFilter(doc),
                    Lang.Get("Naves_SelectSupports"));

                int desdeVinculo = 0;
                var soportes = new List<BuildComponentAdapter>();
                foreach (Reference r in refs)
                {
                    // A reference with no linked id whose element is a RevitLinkInstance points at
                    // the whole link rather than at an element inside it, so it is counted and
                    // skipped.
                    if (r.LinkedElementId == ElementId.InvalidElementId && doc.GetElement(r.ElementId) is RevitLinkInstance)
                    {
                        desdeVinculo++;
                        continue;
                    }
                    // References the adapter cannot turn into a support return null and are
                    // dropped silently.
                    BuildComponentAdapter? a = SupportAdapter.Create(doc, r);
                    if (a != null) soportes.Add(a);
                }

                // Needs at least two usable supports; the message explains link picks when some
                // were skipped, and otherwise asks for two.
                if (soportes.Count < 2)
                {
                    Avisar(desdeVinculo > 0
                        ? Lang.Get("Naves_SelectInsideLink")
                        : string.Format(Lang.Get("Naves_NeedMoreSupports"), 2));
                    return;
                }

                // Al reabrir, añadir en lugar de reemplazar sería inútil: re-escogería los mismos.
                _sesion.Soportes.Clear();
                _sesion.Soportes.AddRange(soportes);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancelling is not an error: nothing is stored, and the finally block restores
                // the window and the summary.
                Log.Debug("NaveConfigView: selección cancelada.");
            }
            catch (Exception ex)
            {
                // Any other failure is logged and shown with its own message; the previous
                // selection is kept.
                Log.Warn("NaveConfigView.OnSeleccionarClick: " + ex.Message);
                Avisar(ex.Message);
            }
            finally
            {
                // Runs on every path, including the early returns, so the window never stays
                // hidden and the buttons reflect the session.
                ventana?.Show();
                RefrescarResumen();
            }
        }

        // ---------------------------------------------------------------------
        //  Topografía: superficie de terreno opcional que se pasa al generador.
        // ---------------------------------------------------------------------
        private void OnTopografiaClick(object sender, RoutedEventArgs e)
        {
            UIDocument? uidoc = _uiApp?.ActiveUIDocument;
            Document? doc = Doc;
            if (uidoc == null || doc == null)
            {
                Avisar(Lang.Get("Naves_NoRevitContext"));
                return;
            }

            Window? ventana = Window.GetWindow(this);
            try
            {
                ventana?.Hide();
                // Single pick limited by NaveTopographySelectionFilter; cancelling throws
                // OperationCanceledException like the supports pick.
                Reference r = uidoc.Selection.PickObject(
                    ObjectType.Element, new NaveTopographySelectionFilter(doc),
                    Lang.Get("Naves_SelectTopography"));

                // The same whole-link test as for supports; a picked link instance is refused
                // rather than probed.
                if (r.LinkedElementId == ElementId.InvalidElementId && doc.GetElement(r.ElementId) is RevitLinkInstance)
                {
                    Avisar(Lang.Get("Naves_SelectInsideLink"));
                    return;
                }

                // FromElement returns null when no probe can be built from the element, and the
                // existing terrain is then kept.
                TopographySonda? sonda = TopographySonda.FromElement(doc, r);
                if (sonda == null)
                {
                    Avisar(Lang.Get("Naves_TopographyFailed"));
                    return;
                }

                // The probe and its point count are stored together; the summary shows this count
                // on the terrain button.
                _sesion.Topografia = sonda;
                _sesion.TopografiaPuntos = sonda.PointCount;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                Log.Debug("NaveConfigView: topografía cancelada.");
            }
            catch (Exception ex)
            {
                // Unlike the supports pick, the exception text is only logged, and the user sees
                // the generic terrain failure message.
                Log.Warn("NaveConfigView.OnTopografiaClick: " + ex.Message);
                Avisar(Lang.Get("Naves_TopographyFailed"));
            }
            finally
            {
                ventana?.Show();
                RefrescarResumen();
            }
        }

        // ---------------------------------------------------------------------
        //  Generar
        // ---------------------------------------------------------------------
        private void OnGenerarClick(object sender, RoutedEventArgs e)
        {
            // The strict read writes every valid field into _config, warns and focuses a bad
            // visible field, and stops generation if any failed.
            if (!VolcarControlesAConfig(estricto: true)) return;

            // Checked after validation, so field errors are reported before a missing selection.
            if (!_sesion.TieneSeleccion)
            {
                Avisar(string.Format(Lang.Get("Naves_NeedMoreSupports"), 2));
                return;
            }
            // The handler and application come from Inyectar; without them nothing can be queued.
            if (_handler == null || _uiApp == null)
            {
                Avisar(Lang.Get("Naves_NoRevitContext"));
                return;
            }

            // Copias: la generación corre después, en el contexto de Revit.
            var soportes = _sesion.Soportes.ToList();
            // The clone also carries UsarPosicionesReales, which the last summary refresh set on
            // _config.
            NaveIndustrialConfig config = _config.Clonar();
            // The captured probe is whatever terrain the session holds now; later picks do not
            // affect this queued run.
            TopographySonda? sonda = _sesion.Topografia;

            // The lambda runs later in Revit's context; the result callback uses Dispatcher.Invoke
            // to get back onto the form's UI thread before calling MostrarResultado.
            _handler.Encolar("Generar nave", app =>
                NaveGenerationRunner.Ejecutar(app, soportes, config, sonda,
                    res => Dispatcher.Invoke(() => MostrarResultado(res))));
        }

        private static void Avisar(string mensaje) => EvvilinDialog.Show("Evvilin", mensaje);

        /// <summary>Tally of a generation run: pieces, weight, replaced and failed pieces, the takeoff lines and any warnings.</summary>
        private void MostrarResultado(NaveGenerationResult res)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{res.Total} {Lang.Get("Naves_PiecesCreated")} — {res.PesoTotalKg.ToString("N1", CultureInfo.InvariantCulture)} kg");
            if (res.Reemplazados > 0) sb.AppendLine($"{res.Reemplazados} {Lang.Get("Naves_PiecesReplaced")}");
            if (res.Fallidos > 0) sb.AppendLine($"{res.Fallidos} {Lang.Get("CAD_Failed")}");
            if (res.Detalle.Length > 0) sb.AppendLine().AppendLine(res.Detalle);
            foreach (var w in res.Warnings) sb.AppendLine(w);
            Log.Info("Naves: " + sb.ToString().Replace(Environment.NewLine, " | "));
            EvvilinDialog.Show("Evvilin", sb.ToString().TrimEnd());
            RefrescarResumen();
        }

        // ---------------------------------------------------------------------
        //  Resumen en vivo: textos de los botones y bloqueo de los campos que
        //  fija la selección.
        // ---------------------------------------------------------------------
        public void RefrescarResumen()
        {
            // Columns and footings are counted separately for the button caption, next to the
            // total number of supports.
            int postes = _sesion.Soportes.Count(s => s.IsColumn);
            int zapatas = _sesion.Soportes.Count(s => s.IsFooting);
            // With no supports, the button invites a pick; otherwise its caption shows the total,
            // the column count and the footing count.
            BtnSeleccionar.Content = _sesion.Soportes.Count == 0
                ? Lang.Get("Naves_PickSupports")
                : string.Format(Lang.Get("Naves_SupportsChosen"), _sesion.Soportes.Count, postes, zapatas);

            // The terrain caption shows the point count stored together with the probe.
            BtnTopografia.Content = _sesion.Topografia == null
                ? Lang.Get("Naves_PickTopography")
                : string.Format(Lang.Get("Naves_TopographyChosen"), _sesion.TopografiaPuntos);

            // Lenient read, so the alignment sees the latest typed values; half-typed or empty
            // fields keep their previous config values.
            VolcarControlesAConfig(estricto: false);

            // PASO DE PÓRTICOS = CONSECUENCIA DE LA POSICIÓN REAL. Si los soportes son columnas
            // ya colocadas, el paso es el de la edificación: los pórticos intermedios caen
            // donde ESTÁN las columnas y la caja no manda.
            if (!_sesion.TieneSeleccion)
            {
                Desbloquear();
                return;
            }

            // The tolerance of 0.05 m is given in feet, Revit's internal length unit: 0.05 /
            // 0.3048 = 0.16404199 ft.
            NaveAlignment? alineacion = PorticoGenerator.AlineacionCanonica(_sesion.Soportes, _config,
                0.16404199475065617);   // 0,05 m en pies
            // When no alignment can be found, all three fields are editable again, as they are
            // without a selection.
            if (alineacion == null)
            {
                _config.UsarPosicionesReales = false;
                Desbloquear();
                return;
            }

            bool reales = alineacion.HasRealIntermediateFrames;
            _config.UsarPosicionesReales = reales;   // el generador usa la MISMA decisión
            // Frame spacing is locked only when real intermediate frames exist; the tooltip then
            // explains the lock.
            Bloquear(TxtSepPorticos, LblSepPorticos, reales, "Naves_FrameSpacingLocked");
            // Eave height is locked when it comes from the placed columns.
            Bloquear(TxtAlturaAlero, LblAlturaAlero, alineacion.EaveFromRealColumns, "Naves_EaveHeightLocked");

            // La pendiente queda bloqueada cuando se deriva de las columnas.
            bool desnivelado = alineacion.SlopeFromColumnsPct.HasValue;
            // When unlocked, the slope box keeps the "auto" tooltip passed as the free key.
            Bloquear(TxtPendiente, LblPendienteFlecha, desnivelado, "Naves_SlopeLocked", "Naves_AutoFieldTip");
        }

        // claveLibre (opcional): aviso mientras la caja está EDITABLE — la caja de pendiente
        // admite "auto".
        private static void Bloquear(TextBox caja, TextBlock etiqueta, bool bloqueado, string claveTip,
            string? claveLibre = null)
        {
            // A disabled box still keeps its text and is still read by Leer; only editing is
            // blocked.
            caja.IsEnabled = !bloqueado;
            etiqueta.Opacity = bloqueado ? 0.5 : 1.0;
            // The tooltip shows the lock reason when locked; when editable it shows the free-key
            // text, or nothing when no key was given.
            caja.ToolTip = bloqueado ? Lang.Get(claveTip)
                : claveLibre == null ? (object?)null : Lang.Get(claveLibre);
        }

        private void Desbloquear()
        {
            // The empty lock key is never looked up, because the lock flag is false; only the
            // slope box keeps its "auto" tooltip.
            Bloquear(TxtSepPorticos, LblSepPorticos, false, string.Empty);
            Bloquear(TxtAlturaAlero, LblAlturaAlero, false, string.Empty);
            Bloquear(TxtPendiente, LblPendienteFlecha, false, string.Empty, "Naves_AutoFieldTip");
        }

        // ---------------------------------------------------------------------
        //  Elemento del combo de conexión
        // ---------------------------------------------------------------------
        private sealed class Opcion
        {
            /// <summary>
            /// Item of the connection combo: Label is what the XAML displays, and Valor is the enum
            /// that SeleccionarConexion matches and the read copies into TipoConexion.
            /// </summary>
            public Opcion(NaveConnectionType valor, string label) { Valor = valor; Label = label; }
            public NaveConnectionType Valor { get; }
            public string Label { get; }
        }
    }
}
