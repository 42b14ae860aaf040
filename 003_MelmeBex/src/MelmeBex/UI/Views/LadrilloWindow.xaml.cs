/*
 * Runs a dialog that sizes lightening bricks for one selected floor slab and hands the placement
 * to a Revit external event. The constructor fills the brick list from the catalogue or from model
 * families, and the four bar selectors from the model's bar types. It then reads the slab's bounds
 * and thickness, and that thickness picks the catalogue type and height. Change handlers keep the
 * spacing, splice, temperature and spacer labels in step with the inputs, using _rellenando and
 * _escribiendoTemperatura to ignore changes the code makes itself. Apply builds a
 * SlabRebarSettings, stores a BrickLayout on the shared handler, closes the window and raises the
 * event, and the handler later reports to OnPlacementCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading;
using Addin.BrickPlacement;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelmeBex.Models.Ladrillo;
using ContractDocuments;
using Dialogs = Diagnostics2.Dialogs;
using ErrorLogger = Diagnostics2.ErrorLogger;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana simple para colocar ladrillos de alivio en una losa seleccionada (port PyRevit)
    /// </summary>
    public partial class LadrilloWindow : System.Windows.Window
    {
        /// <summary>
        /// _uiApp is kept for opening the quantities command; _uiDoc and _doc are taken from its
        /// active document once, at construction.
        /// </summary>
        private readonly UIApplication _uiApp;
        private readonly UIDocument _uiDoc;
        /// <summary>
        /// _doc is the document that every collector, element lookup and placement uses; the
        /// constructor throws when it is null, so the rest of the class can assume it.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Set only by the slab constructors; while it is null, the estimates do nothing and Apply
        /// refuses to run.
        /// </summary>
        private Element _selectedSlab;
        /// <summary>
        /// Model coordinates in Revit feet; it stays null when neither the bounding box nor the
        /// geometry gives one, and Apply then stays disabled.
        /// </summary>
        private BoundingBoxXYZ? _slabBounds;
        /// <summary>
        /// _slabLength and _slabWidth are the plan extents along model X and Y in meters; the
        /// joist-span label shows one or the other depending on the direction.
        /// </summary>
        private double _slabLength;
        private double _slabWidth;

        /// <summary>
        /// Catálogo de tipos de ladrillo: dimensiones, vigueta y materiales por altura
        /// de losa.
        /// </summary>
        private CatalogoLadrillo _catalogo = CatalogoLadrillo.DeFabrica();
        /// <summary>
        /// Filled only in family mode; in catalogue mode it stays empty.
        /// </summary>
        private List<Family> _familias = new List<Family>();
        /// <summary>
        /// Slab thickness in meters; 0 means unknown, and callers then fall back to the type's
        /// first height or to a 0.20 m default.
        /// </summary>
        private double _espesorLosaM;
        /// <summary>
        /// Raised while the code fills combos or writes dimension boxes, so the SelectionChanged
        /// handlers return early instead of reapplying a type halfway through a fill.
        /// </summary>
        private bool _rellenando;
        /// <summary>
        /// Raised only while UpdateSpliceInfo writes the automatic spacing, so
        /// TxtSepTemperatura_TextChanged does not revalidate that write.
        /// </summary>
        private bool _escribiendoTemperatura;

        /// <summary>
        /// True cuando los tipos y medidas salen de las familias del modelo abierto
        /// y no del catálogo.
        /// </summary>
        private readonly bool _modoFamilia;

        // Lista de diámetros de acero disponibles
        private List<RebarBarType>? _rebarTypes;
        /// <summary>
        /// One diameter in millimeters per combo item, in the same order as the items, so
        /// IndiceDesde can turn a diameter into a SelectedIndex.
        /// </summary>
        private readonly List<double> _diametrosMM = new List<double>();

        // ExternalEvent (como PyRevit)
        private static ExternalEvent? _externalEvent;
        /// <summary>
        /// Static: the first window creates the handler and its event, later windows reuse them,
        /// and each new window rebinds OnCompleted to itself.
        /// </summary>
        private static BrickPlacementHandler? _handler;
        /// <summary>
        /// Revit lengths are in feet; multiplying gives meters, e.g. 10 ft × 0.3048 = 3.048 m.
        /// </summary>
        private const double FEET_TO_METERS = 0.3048;

        /// <summary>
        /// Records whether steel was requested at Apply, because the report arrives after the
        /// window has closed.
        /// </summary>
        private bool _conAceroUltimo = true;
        /// <summary>
        /// Turns true on the first manual click on the positive-continuity box, and from then on
        /// SugerirContinuo no longer overwrites the box.
        /// </summary>
        private bool _continuoTocado;

        // Control de colapso/expansión de ventana
        private bool _isCollapsed = false;
        /// <summary>
        /// _expandedHeight and _expandedWidth are the size ExpandWindow restores; CollapseWindow
        /// refreshes them before shrinking.
        /// </summary>
        private double _expandedHeight;
        private double _expandedWidth;
        private const double CollapsedHeight = 50;
        private const double CollapsedWidth = 450;
        /// <summary>
        /// The window's position before collapsing; ExpandWindow goes back there only when both
        /// coordinates are positive.
        /// </summary>
        private System.Windows.Point _lastPosition;

        /// <summary>
        /// Catalogue mode with no slab, so Apply stays disabled as the markup sets it.
        /// </summary>
        public LadrilloWindow(UIApplication uiApp) : this(uiApp, false)
        {
        }

        /// <param name="modoFamilia">
        /// True: los tipos y medidas vienen de las familias del modelo abierto y no
        /// del catálogo.
        /// </param>
        public LadrilloWindow(UIApplication uiApp, bool modoFamilia)
        {
            // Must run first, because every step below reads or fills the named controls.
            InitializeComponent();
            // These control names are passed to the persistence helper so their values carry over
            // between openings.
            var campos = new List<string>
            {
                "TxtBrickLength", "TxtBrickWidth", "TxtBrickHeight", "TxtJoistSpacing",
                "TxtSepTemperatura", "ChkTempE060", "TxtNombreMaterial",
                "ChkPositivoContinuo", "ChkNegativoContinuo"
            };
            // The brick and height lists are persisted only in catalogue mode; in family mode
            // their items are model families and types that are filled at run time.
            if (!modoFamilia)
            {
                campos.AddRange(new[] { "CmbBrickFamily", "CmbBrickType" });
            }
            ControlStatePersistence.AttachPersistence(this, campos.ToArray());
            Title = MelmeBex.Localization.Lang.Get("Btn_Ladrillo");
            _modoFamilia = modoFamilia;

            // A null application throws at once; a missing active document is checked just below
            // and throws InvalidOperationException.
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            _uiDoc = uiApp.ActiveUIDocument;
            _doc = _uiDoc?.Document;

            if (_doc == null)
                throw new InvalidOperationException("No hay un documento activo en Revit");

            // Initialize ExternalEvent once
            if (_handler == null)
            {
                _handler = new BrickPlacementHandler();
                _externalEvent = ExternalEvent.Create(_handler);
            }
            // Because of this rebinding, the report of any placement goes to the window built most
            // recently.
            _handler.OnCompleted = OnPlacementCompleted;

            // Family mode lists the model's families and hides the material box; catalogue mode
            // fills the list from the catalogue and selects its first type.
            if (_modoFamilia)
            {
                CargarFamilias();

                if (BorderMaterial != null) BorderMaterial.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                CargarCatalogo();
            }

            // By this point the brick list has already set TxtBrickHeight, which the
            // UpdateSpliceInfo call at the end of loading reads for the temperature spacing.
            LoadRebarTypes();

            // Applies the steel checkbox's initial state to the steel and spacer tabs.
            SincronizarTabsAcero();

            // Guardar tamaño expandido inicial
            _expandedHeight = this.Height;
            // The size from the markup becomes the size to restore after a collapse.
            _expandedWidth = this.Width;
        }

        /// <summary>
        /// Catalogue mode with a slab; delegates to the full constructor.
        /// </summary>
        public LadrilloWindow(UIApplication uiApp, Element selectedSlab) : this(uiApp, selectedSlab, false)
        {
        }

        /// <summary>
        /// The base constructor runs first, so the lists and bar types are already filled when
        /// ApplySelectedSlab picks a type by thickness.
        /// </summary>
        public LadrilloWindow(UIApplication uiApp, Element selectedSlab, bool modoFamilia) : this(uiApp, modoFamilia)
        {
            // A null slab leaves the window in its slab-less state.
            if (selectedSlab != null)
            {
                _selectedSlab = selectedSlab;
                ApplySelectedSlab();
            }
        }

        /// <summary>
        /// Aplica la losa seleccionada y calcula dimensiones
        /// </summary>
        private void ApplySelectedSlab()
        {
            // Obtener bounding box para calcular dimensiones
            _slabBounds = _selectedSlab.get_BoundingBox(null);
            // When there is no bounding box for a null view, the box of the element's own geometry
            // is tried next, with non-visible objects included.
            if (_slabBounds == null)
            {
                // Fallback: obtener geometría completa
                var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true };
                var geometry = _selectedSlab.get_Geometry(options);
                if (geometry != null)
                {
                    _slabBounds = geometry.GetBoundingBox();
                }
            }
            
            // Without bounds nothing else is computed, and Apply stays disabled.
            if (_slabBounds == null) return;

            // IMPORTANTE: El bounding box debe estar en coordenadas del modelo
            // Si hay una transformación, debemos aplicarla
            if (_slabBounds.Transform != null && !_slabBounds.Transform.IsIdentity)
            {
                // After this conversion the box has an identity transform, so the extents below
                // are measured along the model axes.
                _slabBounds = TransformBoundsToModelCoords(_slabBounds);
            }

            // A box running from X = 0 to X = 32.81 ft gives a length of about 10.00 m.
            _slabLength = Math.Abs(_slabBounds.Max.X - _slabBounds.Min.X) * FEET_TO_METERS;
            _slabWidth = Math.Abs(_slabBounds.Max.Y - _slabBounds.Min.Y) * FEET_TO_METERS;

            // Leer el espesor integral de la losa (las capas, no solo el bounding
            // box): de él sale el tipo de ladrillo y la altura de cada uno.
            var espesor = EspesorRealLosa();
            // Stores the thickness and, in catalogue mode, selects the best type, which in turn
            // fills the dimension boxes.
            AjustarAlEspesor(espesor);
            // Apply is enabled only once a slab's bounds are known.
            BtnApply.IsEnabled = true;

            // Actualizar UI cuando termine de cargar
            Loaded += (s, e) =>
            {
                // The labels and the continuity suggestion wait until the window has loaded;
                // SugerirContinuo may run BrickLayout.Generate on the model behind a busy
                // indicator.
                UpdatePreview();
                UpdateEstimates();
                SugerirContinuo();
            };
        }

        // Elegido a mano: la sugerencia ya no lo cambia.
        private void ChkPositivoContinuo_Click(object sender, System.Windows.RoutedEventArgs e) => _continuoTocado = true;

        /// <summary>
        /// Qué sugirió la última vez para cada dirección del tendido: recorrer el
        /// modelo es lo caro.
        /// </summary>
        private readonly Dictionary<DirectionSettings, ContinuityOptions> _sugerencias
            = new Dictionary<DirectionSettings, ContinuityOptions>();

        /// <summary>
        /// Sets the positive-continuity box from BrickLayout.Generate for the current joist
        /// direction, unless the user has already clicked the box.
        /// </summary>
        private void SugerirContinuo()
        {
            if (_selectedSlab == null || _slabBounds == null || ChkPositivoContinuo == null) return;
            if (_continuoTocado) return;

            var tendido = DireccionElegida();
            // Results are cached per direction, so switching among automatic, X and Y computes
            // each one at most once per window.
            if (!_sugerencias.TryGetValue(tendido, out var s))
            {
                using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
                {
                    s = BrickLayout.Generate(_doc, _selectedSlab, _slabBounds, tendido);
                    _sugerencias[tendido] = s;
                }
            }

            // When Generate gave a reason, the tooltip adds a localized text whose key ends with
            // the MotivoContinuo name.
            ChkPositivoContinuo.IsChecked = s.Continuo;
            ChkPositivoContinuo.ToolTip = MelmeBex.Localization.Lang.Get("Ladrillo_PositiveContinuousTooltip")
                + (s.Motivo.HasValue
                     ? "\n\n" + MelmeBex.Localization.Lang.Get(
                           "Ladrillo_Continuous_" + ((MotivoContinuo)s.Motivo).ToString())
                     : "");
        }

        /// <summary>
        /// Altura de los dados: el recubrimiento para los del acero y la altura bajo
        /// la temperatura para los otros.
        /// </summary>
        private void ActualizarAltoDados()
        {
            if (LblDadoAltura == null) return;

            // Cover is typed in centimeters and converted to meters; an empty or non-positive
            // entry counts as 2 cm.
            var recubrimiento = GetDoubleValue(TxtRecubrimientoLibre, 2.0) / 100.0;
            var partes = new List<string>();

            if (ChkDados?.IsChecked == true)
            {
                // The spacer height under the bars is the cover itself, e.g. a cover of 2.5 cm
                // shows as "2.5".
                partes.Add((recubrimiento * 100).ToString("0.#"));
            }
            if (ChkDadosTemperatura?.IsChecked == true)
            {
                // Spacers under the temperature mesh need the slab thickness; with a thickness of
                // 0, the height is 0 and shows as a dash.
                var espesor = EspesorRealLosa();
                var alto = espesor > 0
                    ? DadoRecubrimiento.AltoBajoTemperatura(
                          espesor,
                          GetDoubleValue(TxtBrickHeight, 0.15),
                          recubrimiento,
                          Math.Max(GetSelectedDiameter(CmbBastonDiameter), GetSelectedDiameter(CmbBalancinDiameter)),
                          GetSelectedDiameter(CmbTemperaturaDiameter))
                    : 0;
                // Heights below 5 mm show as a dash instead of a number.
                partes.Add(alto >= 0.005 ? (alto * 100).ToString("0.##") : "—");
            }

            // With both boxes checked the label reads like "2 | 3.5 cm"; with neither checked it
            // is a single dash.
            LblDadoAltura.Text = partes.Count == 0
                ? "—"
                : string.Join(" | ", partes) + " cm";
        }

        /// <summary>
        /// Animación de colapso (minimizar a pestaña)
        /// </summary>
        private void CollapseWindow()
        {
            // Collapsing an already collapsed window does nothing.
            if (_isCollapsed) return;

            // The position and size are saved before the animations change them.
            _lastPosition = new System.Windows.Point(Left, Top);
            _expandedHeight = Height;
            _expandedWidth = Width;

            var heightAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = Height,
                To = CollapsedHeight,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };

            var widthAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = Width,
                To = CollapsedWidth,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };

            // Only the height animation's completion flips the state, hides the content and
            // footer, and parks the bar 20 px from the top right of the work area.
            heightAnimation.Completed += (s, e) =>
            {
                _isCollapsed = true;
                MainContentGrid.Visibility = System.Windows.Visibility.Collapsed;
                if (FooterBar != null) FooterBar.Visibility = System.Windows.Visibility.Collapsed;
                Left = System.Windows.SystemParameters.WorkArea.Right - CollapsedWidth - 20;
                Top = 20;
            };

            BeginAnimation(HeightProperty, heightAnimation);
            BeginAnimation(WidthProperty, widthAnimation);
        }

        /// <summary>
        /// Animación de expansión
        /// </summary>
        private void ExpandWindow()
        {
            if (!_isCollapsed) return;

            // The content is shown before the window grows, so it is visible during the animation.
            MainContentGrid.Visibility = System.Windows.Visibility.Visible;
            if (FooterBar != null) FooterBar.Visibility = System.Windows.Visibility.Visible;

            var heightAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = CollapsedHeight,
                To = _expandedHeight,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };

            var widthAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = CollapsedWidth,
                To = _expandedWidth,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };

            heightAnimation.Completed += (s, e) =>
            {
                _isCollapsed = false;
                // A saved position with a zero or negative coordinate is not reused; the window is
                // centered in the work area instead.
                if (_lastPosition.X > 0 && _lastPosition.Y > 0)
                {
                    Left = _lastPosition.X;
                    Top = _lastPosition.Y;
                }
                else
                {
                    Left = (System.Windows.SystemParameters.WorkArea.Width - _expandedWidth) / 2;
                    Top = (System.Windows.SystemParameters.WorkArea.Height - _expandedHeight) / 2;
                }
            };

            BeginAnimation(HeightProperty, heightAnimation);
            BeginAnimation(WidthProperty, widthAnimation);
        }

        private void Btn_Toggle_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_isCollapsed)
                ExpandWindow();
            else
                CollapseWindow();
        }

        // ---------------- Alcance de los aceros ----------------
        //
        // Las pestañas de acero y dados se muestran solo si se modela el acero.

        private bool ConAcero => ChkModelarAcero?.IsChecked == true;

        private void ChkModelarAcero_Changed(object sender, System.Windows.RoutedEventArgs e)
            => SincronizarTabsAcero();

        private void SincronizarTabsAcero()
        {
            // The steel, negative-steel and spacer tabs all follow the steel box together.
            var visible = ConAcero ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (TabAcero != null) TabAcero.Visibility = visible;
            if (TabAceroNegativo != null) TabAceroNegativo.Visibility = visible;
            if (TabDados != null) TabDados.Visibility = visible;

            // Sin acero, se vuelve a la primera pestaña.
            if (!ConAcero && TabsLadrillo != null && TabsLadrillo.SelectedIndex > 0)
                TabsLadrillo.SelectedIndex = 0;
        }

        /// <summary>
        /// Spacers under the bars need steel to be modelled; spacers under the temperature mesh
        /// also need temperature steel checked, even when their own box is ticked.
        /// </summary>
        private bool ConDados => ConAcero && ChkDados?.IsChecked == true;
        private bool ConDadosTemperatura => ConAcero && ChkTemperatura?.IsChecked == true && ChkDadosTemperatura?.IsChecked == true;

        private void ChkDados_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // The spacer size grid and the wire option stay enabled while either spacer box is
            // ticked, whatever the steel box says.
            var activo = ChkDados?.IsChecked == true || ChkDadosTemperatura?.IsChecked == true;
            if (GridDados != null) GridDados.IsEnabled = activo;
            if (ChkDadoAlambre != null) ChkDadoAlambre.IsEnabled = activo;
            ActualizarAltoDados();
        }

        private void TxtRecubrimientoLibre_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            => ActualizarAltoDados();

        private void ChkTemperatura_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // The temperature diameter can be edited only while temperature steel is on;
            // UpdateSpliceInfo then sets the spacing box and its automatic toggle to match.
            if (CmbTemperaturaDiameter != null) CmbTemperaturaDiameter.IsEnabled = ChkTemperatura?.IsChecked == true;
            UpdateSpliceInfo();
        }

        /// <summary>
        /// Carga el catálogo. Si no se puede, conserva el catálogo de fábrica que ya
        /// tiene puesto el campo: el comando debe seguir funcionando.
        /// </summary>
        private void CargarCatalogo()
        {
            try
            {
                // The factory catalogue is replaced only when Cargar returns; if it throws, the
                // factory catalogue stays in place.
                try
                {
                    _catalogo = CatalogoLadrillo.Cargar();
                }
                catch (Exception exCarga)
                {
                    Logger2.LogError(exCarga, "No se pudo cargar el catálogo de aligerantes");
                    Dialogs.ShowWarning("No se pudo cargar el catálogo de aligerantes", Title, null);
                }

                // Filling under the guard keeps each Add from triggering AplicarTipo.
                _rellenando = true;
                CmbBrickFamily.Items.Clear();
                foreach (var tipo in _catalogo.Tipos)
                    CmbBrickFamily.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = tipo.Etiqueta, Tag = tipo });
                _rellenando = false;

                // Selecting index 0 after the guard drops fires the family SelectionChanged
                // handler, which runs AplicarTipo for the first type.
                if (CmbBrickFamily.Items.Count > 0)
                {
                    CmbBrickFamily.SelectedIndex = 0;
                    Logger2.LogInfo($"Catálogo de aligerantes: {_catalogo.Tipos.Count} tipos.");
                }
            }
            catch (Exception ex)
            {
                // The guard is reset here as well, because the exception may come from inside the
                // fill.
                _rellenando = false;
                Logger2.LogError(ex, "No se pudo cargar el catálogo de aligerantes");
                Dialogs.ShowWarning("No se pudo cargar el catálogo de aligerantes", Title, null);
            }
        }

        /// <summary>
        /// Always null in family mode, where the list items carry Family objects instead of
        /// catalogue types.
        /// </summary>
        private MelmeBex.Models.Ladrillo.TipoLadrillo? TipoElegido => (CmbBrickFamily?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as MelmeBex.Models.Ladrillo.TipoLadrillo;
        /// <summary>
        /// Non-null only in family mode, where the height combo's tags are FamilySymbol objects.
        /// </summary>
        private Autodesk.Revit.DB.FamilySymbol? FamiliaElegida => (CmbBrickType?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as Autodesk.Revit.DB.FamilySymbol;

        // ---------------------------------------------------------------
        // Modo Familia
        // ---------------------------------------------------------------

        /// <summary>
        /// Lista las familias del proyecto que pueden servir de ladrillo.
        /// </summary>
        private void CargarFamilias()
        {
            using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    // Familias de modelo con tipos, colocables por nivel o por plano de
                    // trabajo, sin las que la propia aplicación gestiona.
                    var todas = new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>()
                        .Where(f => f.GetFamilySymbolIds().Count > 0)
                        .Where(f => f.FamilyCategory != null && f.FamilyCategory.CategoryType == CategoryType.Model)
                        .Where(f => f.FamilyPlacementType == FamilyPlacementType.OneLevelBased
                                 || f.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted
                                 || f.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased)
                        .Where(f => !VoidFamilyFactory.IsManagedFamilyName(f.Name)
                                 && !(f.Name ?? "").EndsWith(" (inclinable)"))
                        .ToList();

                    // Primero los que se llaman igual que el ladrillo; si no hay ninguno,
                    // los modelos genéricos para no dejar la lista vacía.
                    string[] pistas = { "ladrillo", "brick", "bovedilla", "block", "bloque",
                                        "techo", "caseton", "cason", "hourdis", "pignatta",
                                        "lajota", "aligera" };
                    // Names are lowercased and matched by substring, e.g. "Ladrillo techo 15"
                    // matches both "ladrillo" and "techo"; the result is sorted by name.
                    _familias = todas
                        .Where(f => pistas.Any(k => (f.Name ?? "").ToLowerInvariant().Contains(k)))
                        .OrderBy(f => f.Name)
                        .ToList();

                    bool porNombre = _familias.Count > 0;
                    if (!porNombre)
                    {
                        // The fallback keeps only families whose category id equals the fixed
                        // value compared here, again sorted by name.
                        _familias = todas
                            .Where(f => f.FamilyCategory != null && ModelExtensions.ElementIdToLong(f.FamilyCategory.Id) == -2000151L)
                            .OrderBy(f => f.Name)
                            .ToList();
                    }

                    _rellenando = true;
                    CmbBrickFamily.Items.Clear();
                    // The type list is cleared too, so it never shows the types of a family that
                    // is no longer listed.
                    CmbBrickType?.Items.Clear();
                    foreach (var f in _familias)
                        CmbBrickFamily.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = f.Name, Tag = f });
                    _rellenando = false;

                    // With no candidate at all, a notice is shown and both lists stay empty.
                    if (CmbBrickFamily.Items.Count == 0)
                    {
                        Dialogs.ShowInfo(
                            MelmeBex.Localization.Lang.Get("Ladrillo_NoFamilies"),
                            Title, null);
                        return;
                    }

                    // Selecting the first family triggers CargarTiposDeFamilia through the
                    // SelectionChanged handler.
                    CmbBrickFamily.SelectedIndex = 0;

                    // The user is told when the list comes from the category fallback and not from
                    // the name hints.
                    if (!porNombre)
                    {
                        Dialogs.ShowInfo(
                            "Ninguna familia se llama como un ladrillo: se listan los " +
                            $"{_familias.Count} modelo(s) genérico(s) del proyecto.",
                            Title, null);
                    }
                }
                catch (Exception ex)
                {
                    _rellenando = false;
                    Logger2.LogError(ex, "No se pudieron listar las familias del proyecto");
                    Dialogs.ShowInfo(MelmeBex.Localization.Lang.Get("Ladrillo_NoFamilies"),
                                    Title, null);
                }
            }
        }

        /// <summary>
        /// Tipos de la familia elegida: cada tipo es una variante (largo, ancho, alto).
        /// </summary>
        private void CargarTiposDeFamilia()
        {
            // Each FamilySymbol of the selected family becomes an item tagged with that symbol;
            // ids that do not resolve to a FamilySymbol are skipped.
            if (CmbBrickType == null) return;
            var familia = (CmbBrickFamily?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as Family;
            if (familia == null) return;

            _rellenando = true;
            try
            {
                CmbBrickType.Items.Clear();
                foreach (var id in familia.GetFamilySymbolIds())
                {
                    if (_doc.GetElement(id) is FamilySymbol s)
                        CmbBrickType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = s.Name, Tag = s });
                }
            }
            finally
            {
                // The finally block resets the guard even if a lookup throws; otherwise every
                // later selection change would be ignored.
                _rellenando = false;
            }

            // Index 0 is set after the guard drops, so the type handler reads that type's
            // dimensions; the call below reads them once more.
            if (CmbBrickType.Items.Count > 0) CmbBrickType.SelectedIndex = 0;

            MedidasDeLaFamilia();
            UpdatePreview();
            UpdateEstimates();
        }

        /// <summary>
        /// Largo, ancho y alto salen de los parámetros que la familia ya trae.
        /// </summary>
        private void MedidasDeLaFamilia()
        {
            // Dimensions that are not found leave the boxes as they were, because only positive
            // readings overwrite them.
            var tipo = FamiliaElegida;
            if (tipo == null) return;

            // Each dimension takes the first positive double parameter whose lowercased name
            // contains one of its hints.
            var largo = Parametro(tipo, "largo", "length", "longitud");
            var ancho = Parametro(tipo, "ancho", "width");
            var alto  = Parametro(tipo, "alto", "altura", "height", "espesor");

            _rellenando = true;
            try
            {
                // Values are written with two decimals in invariant culture, e.g. 0.3 m becomes
                // "0.30", the form GetDoubleValue parses back.
                if (largo > 0 && TxtBrickLength != null) TxtBrickLength.Text = largo.ToString("F2", CultureInfo.InvariantCulture);
                if (ancho > 0 && TxtBrickWidth != null) TxtBrickWidth.Text = ancho.ToString("F2", CultureInfo.InvariantCulture);
                if (alto  > 0 && TxtBrickHeight != null) TxtBrickHeight.Text = alto.ToString("F2", CultureInfo.InvariantCulture);
            }
            finally
            {
                _rellenando = false;
            }
        }

        /// <summary>
        /// Lee el primer parámetro de longitud cuyo nombre contenga alguna de las
        /// pistas, en metros. En pies viene de Revit; aquí se pasa a metros.
        /// </summary>
        private static double Parametro(FamilySymbol s, params string[] pistas)
        {
            try
            {
                // Parameters are scanned in the order Revit returns them; the first double-valued
                // match with a positive value wins, and matches valued zero are skipped.
                foreach (Parameter p in s.Parameters)
                {
                    if (p?.Definition == null || p.StorageType != StorageType.Double) continue;
                    var nombre = p.Definition.Name.ToLowerInvariant();
                    if (!pistas.Any(k => nombre.Contains(k))) continue;
                    var pies = p.AsDouble();
                    // For example, 0.984252 ft × 0.3048 gives 0.30 m.
                    if (pies > 0) return pies * FEET_TO_METERS;
                }
            }
            catch (Exception ex)
            {
                // A failure while reading is only logged and yields 0, which callers treat as not
                // found.
                Logger2.LogDebug($"Leyendo medidas de la familia: {ex.Message}");
            }
            return 0;
        }

        /// <summary>
        /// Elige el tipo y fija las dimensiones que el catálogo dice para ese espesor.
        /// Lo llama la ventana al abrirse; el usuario puede elegir otro a mano.
        /// </summary>
        private void AjustarAlEspesor(double espesorM)
        {
            // The thickness is stored in every mode, because AplicarTipo, AvisarSiNoEncaja, the
            // height combo and Apply read it later.
            _espesorLosaM = espesorM;
            if (_modoFamilia || espesorM <= 0 || CmbBrickFamily == null) return;

            // MejorPara picks the catalogue type for this thickness; when it returns null, the
            // current selection is left as it is.
            var tipo = _catalogo.MejorPara(espesorM);
            if (tipo == null) return;

            for (int i = 0; i < CmbBrickFamily.Items.Count; i++)
            {
                // Items are matched to the chosen type by Clave.
                if ((CmbBrickFamily.Items[i] as System.Windows.Controls.ComboBoxItem)?.Tag is MelmeBex.Models.Ladrillo.TipoLadrillo t
                    && t.Clave == tipo.Clave)
                {
                    // Si ya estaba elegido, no dispara el evento de cambio: se aplica ahora
                    if (CmbBrickFamily.SelectedIndex == i) AplicarTipo();
                    else CmbBrickFamily.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Rellena las alturas que existen para este tipo y pone sus dimensiones.
        /// </summary>
        private void AplicarTipo()
        {
            // Catalogue mode only; in family mode the heights come from the family's types.
            if (_modoFamilia) return;
            var tipo = TipoElegido;
            if (tipo == null || CmbBrickType == null) return;

            _rellenando = true;
            try
            {
                CmbBrickType.Items.Clear();

                // Without a known slab thickness, the slab thickness that goes with the type's
                // first height is used to compute the automatic height.
                var espesor = _espesorLosaM > 0 ? _espesorLosaM : tipo.EspesorLosaPara(tipo.AlturasM.FirstOrDefault());
                var alturaAuto = tipo.AlturaParaLosa(espesor);
                // The first item is tagged null and means automatic; its label gives the height
                // and slab in whole centimeters, e.g. 15 cm for a 20 cm slab.
                CmbBrickType.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = _espesorLosaM > 0
                        ? $"Automático  —  {alturaAuto * 100:F0} cm (losa {_espesorLosaM * 100:F0} cm)"
                        : "Automático (según la losa)",
                    Tag = null
                });

                // Each listed height is tagged with its value in meters, and
                // CmbBrickType_SelectionChanged copies that value into the height box.
                foreach (var h in tipo.AlturasM)
                {
                    CmbBrickType.Items.Add(new System.Windows.Controls.ComboBoxItem
                    {
                        Content = string.Format(MelmeBex.Localization.Lang.Get("Ladrillo_SlabOf"), (h * 100).ToString("F0"), (tipo.EspesorLosaPara(h) * 100).ToString("F0")),
                        Tag = h
                    });
                }

                // This selection happens under the guard, so the height box is set directly below
                // instead of through the handler.
                CmbBrickType.SelectedIndex = 0;

                if (TxtBrickLength != null) TxtBrickLength.Text = tipo.LargoM.ToString("F2", CultureInfo.InvariantCulture);
                if (TxtBrickWidth  != null) TxtBrickWidth.Text  = tipo.AnchoM.ToString("F2", CultureInfo.InvariantCulture);
                if (TxtJoistSpacing != null) TxtJoistSpacing.Text = tipo.ViguetaM.ToString("F2", CultureInfo.InvariantCulture);
                // The height box is written only when the automatic height is positive; otherwise
                // its previous value stays.
                if (TxtBrickHeight != null && alturaAuto > 0) TxtBrickHeight.Text = alturaAuto.ToString("F2", CultureInfo.InvariantCulture);
                if (TxtNombreMaterial != null) TxtNombreMaterial.Text = tipo.Material;
            }
            finally
            {
                _rellenando = false;
            }

            // The cell label, the fit warning and the estimates run after the guard has dropped.
            MostrarCeldas(tipo);
            AvisarSiNoEncaja(tipo);
            UpdatePreview();
            UpdateEstimates();
        }

        private void MostrarCeldas(MelmeBex.Models.Ladrillo.TipoLadrillo? tipo)
        {
            if (LblCeldas == null) return;
            // Solid types, or no type, show the solid label; hollow types show cells across by
            // cells high, e.g. "3×2".
            LblCeldas.Text = tipo == null || !tipo.EsHueco
                ? MelmeBex.Localization.Lang.Get("Ladrillo_Solid")
                : string.Format("{0}×{1}", tipo.CeldasAncho, tipo.CeldasAlto);
        }

        private void AvisarSiNoEncaja(MelmeBex.Models.Ladrillo.TipoLadrillo tipo)
        {
            // No warning is given without a known thickness.
            if (_espesorLosaM <= 0) return;
            var alto = tipo.AlturaParaLosa(_espesorLosaM);
            // Torta is the concrete left above the brick: a 0.20 m slab with a 0.15 m brick leaves
            // 0.05 m.
            var torta = _espesorLosaM - alto;
            // The tolerance is asymmetric: falling 5 mm short of TortaM already warns, but only
            // more than 20 mm above it does, e.g. TortaM 0.05 warns at 0.044 or at 0.071.
            if (torta < tipo.TortaM - 0.005)
                Dialogs.ShowInfo($"Losa de {_espesorLosaM * 100:F0} cm: el {tipo.Nombre} de {alto * 100:F0} cm " +
                                $"deja solo {torta * 100:F0} cm de torta.", Title, null);
            else if (torta > tipo.TortaM + 0.020)
                Dialogs.ShowInfo($"Losa de {_espesorLosaM * 100:F0} cm: con {tipo.Nombre} de {alto * 100:F0} cm " +
                                $"quedan {torta * 100:F0} cm de torta.", Title, null);
        }

        /// <summary>
        /// Espesor de la losa: el ancho del compuesto del tipo o, sin compuesto, el
        /// espesor que declara el tipo. Si no se lee, el bounding box funciona como
        /// respaldo.
        /// </summary>
        private double EspesorRealLosa()
        {
            try
            {
                // Only a Floor whose type is a HostObjAttributes is read this way; any other
                // element goes straight to the bounding box.
                if (_selectedSlab is Floor floor && floor.FloorType is HostObjAttributes tipo)
                {
                    var compuesto = tipo.GetCompoundStructure();
                    if (compuesto != null)
                    {
                        // The compound structure's width is in feet; 1 cm or less is rejected and
                        // the next source is tried.
                        var metros = compuesto.GetWidth() * FEET_TO_METERS;
                        if (metros > 0.01) return metros;
                    }

                    // Pisos sin compuesto: el espesor que declara el tipo
                    var param = ((Element)floor.FloorType)?.get_Parameter(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM);
                    if (param != null)
                    {
                        var metros = param.AsDouble() * FEET_TO_METERS;
                        if (metros > 0.01) return metros;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger2.LogDebug($"Espesor real de la losa: {ex.Message}");
            }

            // The last fallback is the vertical extent of the bounds in meters; without bounds it
            // returns 0, which callers treat as unknown.
            return _slabBounds != null
                ? Math.Abs(_slabBounds.Max.Z - _slabBounds.Min.Z) * FEET_TO_METERS
                : 0;
        }
        
        /// <summary>
        /// Obtiene un valor double de un TextBox (seguro, sin warnings)
        /// </summary>
        private double GetDoubleValue(System.Windows.Controls.TextBox textBox, double defaultValue)
        {
            // The comma becomes a dot, so both decimal marks work: "0,25" reads as 0.25.
            if (textBox == null) return defaultValue;
            var text = textBox.Text?.Replace(",", ".") ?? string.Empty;
            if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            {
                // Zero, negative and unparsable text all return the default, so callers never get
                // a non-positive number from here.
                return result > 0 ? result : defaultValue;
            }
            return defaultValue;
        }
        
        /// <summary>
        /// Carga los tipos de barras de acero del documento
        /// </summary>
        private void LoadRebarTypes()
        {
            using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
            // Los cuatro selectores de acero
            var combos = new[] { CmbPositiveDiameter, CmbBastonDiameter, CmbBalancinDiameter, CmbTemperaturaDiameter };

            try
            {
                // Sorting by nominal diameter means IndiceDesde, which takes the first match,
                // lands on the smallest diameter large enough.
                _rebarTypes = new FilteredElementCollector(_doc)
                    .OfClass(typeof(RebarBarType))
                    .Cast<RebarBarType>()
                    .OrderBy(r => ModelExtensions.GetBarNominalDiameter(r))
                    .ToList();

                // All four combos get the same items in the same order, matching _diametrosMM
                // index for index.
                foreach (var c in combos) c.Items.Clear();
                _diametrosMM.Clear();

                if (_rebarTypes.Count == 0)
                {
                    // El modelo no trae tipos de barra: se listan los comerciales y se
                    // crean al aplicar.
                    Logger2.LogWarning("No se encontraron tipos de acero (RebarBarType) en el modelo: se crearán al aplicar", null);
                    // Each commercial bar is tagged with its diameter in meters as a double, which
                    // GetSelectedDiameter returns unchanged; the label marks the bar as new.
                    foreach (var (d, nombre) in BrickLayout.BarrasComerciales)
                    {
                        _diametrosMM.Add(d * 1000);
                        foreach (var c in combos)
                            c.Items.Add(new System.Windows.Controls.ComboBoxItem
                            {
                                Content = $"{nombre} (Ø{d * 1000:F1} mm, nuevo)",
                                Tag = d,
                            });
                    }
                }
                // Model types are tagged with the RebarBarType itself, and the label shows its
                // nominal diameter in millimeters, e.g. 0.02625 ft ≈ 8.0 mm.
                foreach (var barType in _rebarTypes)
                {
                    double diametroMm = ModelExtensions.GetBarNominalDiameter(barType) * FEET_TO_METERS * 1000;
                    _diametrosMM.Add(diametroMm);
                    var displayName = $"{barType.Name} (Ø{diametroMm:F1} mm)";
                    foreach (var c in combos)
                        c.Items.Add(new System.Windows.Controls.ComboBoxItem
                        {
                            Content = displayName,
                            Tag = barType
                        });
                }
                
                // Main bars default to the first diameter of at least 7.5 mm and temperature bars
                // to at least 6 mm: with 6, 8 and 12 mm available, that gives 8 mm and 6 mm.
                var defaultIndex = IndiceDesde(7.5);
                CmbPositiveDiameter.SelectedIndex = defaultIndex;
                CmbBastonDiameter.SelectedIndex = defaultIndex;
                CmbBalancinDiameter.SelectedIndex = defaultIndex;
                CmbTemperaturaDiameter.SelectedIndex = IndiceDesde(6);
                
                // Recomputes the splice label and the temperature spacing now that diameters are
                // selected.
                UpdateSpliceInfo();
                
                Logger2.LogInfo($"Tipos de acero encontrados: {_rebarTypes.Count}");
            }
            catch (Exception ex)
            {
                // On failure the combos keep whatever they held; GetSelectedDiameter answers 8 mm
                // for an empty selection.
                Logger2.LogError(ex, "Error cargando tipos de acero");
            }
            }
        }

        /// <summary>
        /// Primer tipo de barra que iguala o supera el diámetro pedido.
        /// </summary>
        private int IndiceDesde(double diametroMinimoMM)
        {
            // The 0.05 mm slack lets 7.95 mm count as 8 mm; if no diameter reaches the request,
            // index 0 is used.
            for (int i = 0; i < _diametrosMM.Count; i++)
                if (_diametrosMM[i] >= diametroMinimoMM - 0.05) return i;
            return 0;
        }

        /// <summary>
        /// Divisor ln/k de un selector de corte (Corte de baston / Corte de balancin).
        /// </summary>
        private static double Divisor(System.Windows.Controls.ComboBox combo, double porDefecto)
        {
            // The tag holds the k of ln/k as text, so "4" gives 4; no selection, unparsable text
            // or a non-positive value all return the default.
            var texto = (combo?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            return double.TryParse(texto, System.Globalization.NumberStyles.Any,
                       System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0
                ? v : porDefecto;
        }

        /// <summary>
        /// Gets diameter in meters from selected combo item
        /// </summary>
        private double GetSelectedDiameter(System.Windows.Controls.ComboBox combo)
        {
            // Model bar types give their nominal diameter, converted from feet to meters.
            if (combo?.SelectedItem is System.Windows.Controls.ComboBoxItem item 
                && item.Tag is RebarBarType barType)
            {
                // El diámetro nominal viene en pies.
                return ModelExtensions.GetBarNominalDiameter(barType) * FEET_TO_METERS;
            }
            else if (combo?.SelectedItem is System.Windows.Controls.ComboBoxItem numItem 
                     && numItem.Tag is double d)
            {
                // Commercial items already carry meters.
                return d;
            }
            // An empty or untagged selection counts as 0.008 m.
            return 0.008;
        }
        
        /// <summary>
        /// Updates splice info
        /// </summary>
        private void UpdateSpliceInfo()
        {
            try
            {
                var dPositive = GetSelectedDiameter(CmbPositiveDiameter);
                var dBaston = GetSelectedDiameter(CmbBastonDiameter);
                // Splice lengths come from AceroAligerado.Traslape for the positive bar and for
                // the bastón bar.
                var positiveSplice = AceroAligerado.Traslape(dPositive);
                var bastonSplice = AceroAligerado.Traslape(dBaston);
                // Within 5 mm of each other they show as one value, e.g. "45 cm"; otherwise as
                // "+45 | -60 cm".
                if (LblSpliceInfo != null) LblSpliceInfo.Text = Math.Abs(positiveSplice - bastonSplice) < 0.005
                    ? $"{positiveSplice * 100:F0} cm"
                    : $"+{positiveSplice * 100:F0} | -{bastonSplice * 100:F0} cm";

                // Separación de la malla de temperatura/contracción (E.060 9.9.1):
                // modo E.060 (automático) o valor manual validado.
                if (TxtSepTemperatura != null)
                {
                    var sepE060 = SeparacionTemperaturaE060();
                    var conTemp = ChkTemperatura?.IsChecked == true;
                    // A null E.060 box counts as checked, so automatic spacing is the default
                    // state.
                    var e060 = ChkTempE060?.IsChecked != false;
                    if (ChkTempE060 != null) ChkTempE060.IsEnabled = conTemp;
                    // The spacing box can be edited only with temperature steel on and automatic
                    // spacing off.
                    TxtSepTemperatura.IsEnabled = conTemp && !e060;
                    if (e060)
                    {
                        // The guard keeps the TextChanged handler from revalidating this write;
                        // for example, 0.25 m is written as "25".
                        _escribiendoTemperatura = true;
                        TxtSepTemperatura.Text = (sepE060 * 100).ToString("F0", CultureInfo.InvariantCulture);
                        _escribiendoTemperatura = false;
                    }
                    // Validation runs in both modes, comparing any manual entry with the automatic
                    // value as the maximum.
                    ValidarSeparacionTemperatura(sepE060);
                }

                // The temperature spacer height also depends on the diameters, so it is refreshed
                // here.
                ActualizarAltoDados();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Views", "LadrilloWindow.UpdateSpliceInfo", ex);
            }
        }

        /// <summary>
        /// Separación del acero de temperatura por la cuantía mínima (0,0018) sobre
        /// el concreto encima del ladrillo (losa − ladrillo).
        /// </summary>
        private double SeparacionTemperaturaE060()
        {
            var espesor = EspesorRealLosa();
            // Concrete above the brick, e.g. 0.20 − 0.15 = 0.05 m; with an unknown thickness, 0.05
            // m is used.
            var alto = espesor > 0 ? espesor - GetDoubleValue(TxtBrickHeight, 0.15) : 0.05;
            // Less than 3 cm is also replaced by 0.05 m, e.g. a 0.17 m slab with a 0.15 m brick.
            if (alto < 0.03) alto = 0.05;
            // AceroAligerado.SeparacionTemperatura turns the temperature bar diameter and this
            // concrete depth into a spacing in meters.
            return AceroAligerado.SeparacionTemperatura(GetSelectedDiameter(CmbTemperaturaDiameter), alto);
        }

        /// <summary>
        /// Separación manual del acero de temperatura en METROS.
        /// 0 ⇒ automática (E.060), o valor fuera de 5–60 cm.
        /// </summary>
        private double SeparacionTemperaturaManual()
        {
            // Returns 0 whenever automatic spacing is on, which includes a null E.060 box.
            if (ChkTempE060?.IsChecked != false || TxtSepTemperatura == null) return 0;
            var text = TxtSepTemperatura.Text?.Replace(",", ".") ?? string.Empty;
            // Only 5–60 cm inclusive is accepted: "25" gives 0.25 m, while "70" or "abc" give 0.
            return double.TryParse(text, System.Globalization.NumberStyles.Any,
                       System.Globalization.CultureInfo.InvariantCulture, out var cm) && cm >= 5 && cm <= 60
                ? cm / 100.0 : 0;
        }

        private void ValidarSeparacionTemperatura(double e060)
        {
            if (TxtSepTemperatura == null) return;
            var e060On = ChkTempE060?.IsChecked != false;
            var manual = SeparacionTemperaturaManual();
            // A manual value above the automatic one is over the limit, e.g. 35 cm against 30 cm;
            // the 1e-6 keeps equal values from being flagged through rounding.
            var excede = !e060On && manual > e060 + 1e-6;
            // The red border marks a manual entry that is unreadable, out of range or over the
            // limit; in automatic mode the border is cleared.
            if (!e060On && manual <= 0 || excede)
                TxtSepTemperatura.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "MacOSRed");
            else TxtSepTemperatura.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
            // Only the over-limit case gets the tooltip that shows the maximum in centimeters.
            TxtSepTemperatura.ToolTip = excede
                ? string.Format(MelmeBex.Localization.Lang.Get("Ladrillo_TemperatureOverMax"), e060 * 100)
                : MelmeBex.Localization.Lang.Get("Ladrillo_TemperatureSpacingTooltip");
        }

        private void ChkTempE060_Changed(object sender, System.Windows.RoutedEventArgs e) => UpdateSpliceInfo();

        private void TxtSepTemperatura_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Writes made by UpdateSpliceInfo are skipped; typing by the user is checked against
            // the current automatic spacing.
            if (_escribiendoTemperatura) return;
            ValidarSeparacionTemperatura(SeparacionTemperaturaE060());
        }
        
        /// <summary>
        /// Updates preview with current parameters
        /// </summary>
        private void UpdatePreview()
        {
            // The preview consists only of the estimate labels.
            UpdateEstimates();
        }

        private DirectionSettings DireccionElegida()
        {
            var tag = (CmbJoistDirection?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            // "X" and "Y" map to the two axes; any other tag, or no selection, means automatic.
            return tag switch
            {
                "X" => DirectionSettings.EjeX,
                "Y" => DirectionSettings.EjeY,
                _ => DirectionSettings.Automatica,
            };
        }

        /// <summary>
        /// Updates estimates display
        /// </summary>
        private void UpdateEstimates()
        {
            // Without a slab the labels keep their placeholder dashes.
            if (_selectedSlab == null) return;
            
            try
            {
                // Calcular espaciamientos con ladrillo como separador
                var brickWidth = GetDoubleValue(TxtBrickWidth, 0.30);
                var joistSpacing = GetDoubleValue(TxtJoistSpacing, 0.10);
                
                //   @ = ancho + vigueta        primer = ancho + ½ vigueta
                var separacion  = brickWidth + joistSpacing;
                // With 0.30 m bricks and 0.10 m joists the spacing is 0.40 m, shown as "@ 40 cm",
                // and the first bar is at 0.35 m, shown as "35 cm".
                var primerAcero = brickWidth + joistSpacing / 2;
                
                if (LblAutoSpacing != null)
                    LblAutoSpacing.Text = $"@ {separacion * 100:F0} cm";
                if (LblFirstRebarOffset != null)
                    LblFirstRebarOffset.Text = $"{primerAcero * 100:F0} cm";
                
                // Luz entre apoyos de las viguetas.
                if (LblLuzVigueta != null)
                {
                    // X shows the slab's X extent and Y its Y extent; automatic shows the shorter
                    // of the two as an approximation.
                    LblLuzVigueta.Text = DireccionElegida() switch
                    {
                        DirectionSettings.EjeX      => $"{_slabLength:F2} m",
                        DirectionSettings.EjeY      => $"{_slabWidth:F2} m",
                        _                           => $"≈ {Math.Min(_slabLength, _slabWidth):F2} m (apoyos)",
                    };
                }
                
                // The splice and temperature labels are refreshed with every estimate update.
                UpdateSpliceInfo();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Views", "LadrilloWindow.UpdateEstimates", ex);
            }
        }
        
        /// <summary>
        /// Prepara los parámetros y delega la colocación al handler del ExternalEvent.
        /// </summary>
        private void BtnApply_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A slab must have been passed in; otherwise a notice is shown and nothing is queued.
            if (_selectedSlab == null)
            {
                Dialogs.Show(MelmeBex.Localization.Lang.Get("Ladrillo_Notice"), MelmeBex.Localization.Lang.Get("Ladrillo_SelectSlabFirst"),
                                Dialogs.MessageIcon.Info);
                return;
            }

            // Family mode also needs a selected family type.
            if (_modoFamilia && FamiliaElegida == null)
            {
                Dialogs.Show(MelmeBex.Localization.Lang.Get("Ladrillo_Notice"),
                                MelmeBex.Localization.Lang.Get("Ladrillo_NoFamilies"), Dialogs.MessageIcon.Info);
                return;
            }

            // El tipo sale del lote por el espesor de la losa; una elección a mano
            // sobreescribe y solo aporta las dimensiones que el usuario retoca.
            var tipo = TipoElegido ?? _catalogo.MejorPara(_espesorLosaM > 0 ? _espesorLosaM : 0.20);
            // In family mode TipoElegido is always null, so the catalogue type for the slab
            // thickness, or for 0.20 m when it is unknown, is used; if both are null, Apply stops
            // here.
            if (tipo == null)
            {
                Dialogs.Show(MelmeBex.Localization.Lang.Get("Ladrillo_Notice"),
                                MelmeBex.Localization.Lang.Get("Ladrillo_SelectBrickType"), Dialogs.MessageIcon.Info);
                return;
            }

            try
            {
                var diameter = GetSelectedDiameter(CmbPositiveDiameter);
                var bastonDiameter = GetSelectedDiameter(CmbBastonDiameter);
                var balancinDiameter = GetSelectedDiameter(CmbBalancinDiameter);
                var brickWidth = GetDoubleValue(TxtBrickWidth, 0.30);
                var joistSpacing = GetDoubleValue(TxtJoistSpacing, 0.10);

                // Longitud de varilla: entre 1 y 20 m
                var barLength = GetDoubleValue(TxtBarLength, 9.0);
                // Bar length is clamped without a message: 0.5 becomes 1 m and 25 becomes 20 m;
                // ValidateBarLength only colors the box.
                if (barLength < 1.0) barLength = 1.0;
                if (barLength > 20.0) barLength = 20.0;

                // Recubrimiento de aceros a libre flexión (positivo y negativo)
                var recubrimientoLibre = GetDoubleValue(TxtRecubrimientoLibre, 2.0) / 100.0;

                // Every length here is in meters: cover and spacer side are entered in centimeters
                // and divided by 100, and spacer spacing is entered in meters.
                var parameters = new SlabRebarSettings
                {
                    DireccionViguetas = DireccionElegida(),
                    BrickLength = GetDoubleValue(TxtBrickLength, 0.30),
                    BrickWidth = brickWidth,
                    BrickHeight = GetDoubleValue(TxtBrickHeight, 0.15),
                    MaterialName = (TxtNombreMaterial?.Text ?? "").Trim(),
                    VaciarLosa = true,
                    // Solo en modo familia: valdría nulo en cualquier otro caso
                    SimboloFamilia = _modoFamilia ? FamiliaElegida : null,
                    JoistSpacing = joistSpacing,
                    BarLength = barLength,
                    PositiveDiameter = diameter,
                    NegativeDiameter = bastonDiameter,
                    BastonDiameter = bastonDiameter,
                    BalancinDiameter = balancinDiameter,
                    // Divisores de corte elegidos a mano
                    DivisorBaston = Divisor(CmbCorteBaston, 4),
                    DivisorBalancin = Divisor(CmbCorteBalancin, 3),
                    PlaceTemperature = ConAcero && ChkTemperatura?.IsChecked == true,
                    TemperatureDiameter = GetSelectedDiameter(CmbTemperaturaDiameter),
                    TemperatureSpacing = SeparacionTemperaturaManual(),
                    Cover = recubrimientoLibre,
                    PlacePositive = ConAcero,
                    PlaceNegative = ConAcero,
                    PositivoContinuo = ConAcero && ChkPositivoContinuo?.IsChecked == true,
                    NegativoContinuo = ChkNegativoContinuo?.IsChecked != false,
                    PlaceDados = ConDados,
                    PlaceDadosTemperatura = ConDadosTemperatura,
                    DadoLado = GetDoubleValue(TxtDadoLado, 5.0) / 100.0,
                    DadoSeparacion = GetDoubleValue(TxtDadoSeparacion, 1.0),
                    DadoAlambre = ChkDadoAlambre?.IsChecked == true,
                    AutoSplice = true,
                };
                // Runs before the debug lines that print FirstRebarOffset and PositiveSpacing, and
                // before Validate.
                parameters.ApplyJoistDefaults();

                // DIAGNÓSTICO: logar valores calculados
                Logger2.LogDebug($"--- COLOCACIÓN INTELIGENTE DE ACERO ---");
                Logger2.LogDebug($"Longitud varilla: {barLength:F1}m");
                Logger2.LogDebug($"Primer acero desde borde: {parameters.FirstRebarOffset * 100:F0}cm (ladrillo + ½ vigueta)");
                Logger2.LogDebug($"Separacion entre aceros: {parameters.PositiveSpacing * 100:F0}cm (ladrillo + vigueta)");
                Logger2.LogDebug($"Acero positivo: {diameter * 1000:F1}mm");
                Logger2.LogDebug($"Bastón Ø{bastonDiameter * 1000:F1}mm ln/{parameters.DivisorBaston:0} | Balancín Ø{balancinDiameter * 1000:F1}mm ln/{parameters.DivisorBalancin:0}");
                Logger2.LogDebug($"Recubrimiento: {recubrimientoLibre * 100:F1}cm");
                
                // A failed validation shows its message and keeps the window open, with nothing
                // queued.
                if (!parameters.Validate(out var errorMsg))
                {
                    Dialogs.Show("Error de validacion", errorMsg, Dialogs.MessageIcon.Warning);
                    return;
                }
                
                Logger2.LogInfo("Iniciando colocación de ladrillos...");
                Logger2.LogDebug($"Ladrillo: {parameters.BrickLength}x{parameters.BrickWidth}x{parameters.BrickHeight}m");
                Logger2.LogDebug($"Vigueta spacing: {parameters.JoistSpacing}m");
                Logger2.LogDebug($"Dirección viguetas: {parameters.DireccionViguetas}");
                
                // Delegar al handler
                _conAceroUltimo = ConAcero; // el reporte debe reflejar aquello por lo que se eligió el comando
                // The layout is built now, with a token that is never cancelled, and the handler
                // runs it when the event is processed.
                _handler.Placer = new BrickLayout(_doc, _selectedSlab, _slabBounds, parameters, tipo, default(CancellationToken));
                
                // The window closes before the event is raised; the report still reaches
                // OnPlacementCompleted through the handler's callback.
                Close();
                _externalEvent.Raise();
            }
            catch (Exception ex)
            {
                Logger2.LogError(ex, "Error preparando colocación");
                Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), $"Error al preparar la colocación:\n{ex.Message}",
                                Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Reporte del fin de colocación: se muestra en el hilo de la interfaz.
        /// </summary>
        private void OnPlacementCompleted(PlacementReport result)
        {
            // A null report is ignored.
            if (result == null) return;
            Logger2.LogInfo($"Colocación completada: {(result.Success ? "éxito" : "Error")}");
            try
            {
                // The callback may arrive off the UI thread, so the dialog goes through the
                // application dispatcher whenever the current thread has no access.
                var disp = System.Windows.Application.Current?.Dispatcher;
                Action reportar = () =>
                {
                    if (result.Success)
                    {
                        var mensaje = $"Ladrillos: {result.BricksPlaced:N0}";
                        if (result.BricksCut > 0) mensaje += $" (cortados en escuadra: {result.BricksCut:N0})";
                        if (result.Direccion.Length > 0) mensaje += $"\nViguetas {result.Direccion}";

                        // When voiding was requested and bricks were placed but no slab cut
                        // succeeded, the message explains that the concrete volume still includes
                        // the bricks.
                        if (result.SlabCuts > 0)       mensaje += $"\nLadrillos que vacían la losa: {result.SlabCuts:N0}";
                        else if (result.VaciadoPedido && result.BricksPlaced > 0)
                            mensaje += "\n\nNO se pudo abrir el hueco en la losa. Los ladrillos quedan modelados, " +
                                       "pero el concreto de la losa seguirá contando el volumen que ocupan. " +
                                       "El motivo exacto está en el registro.";
                        // Steel lines appear only if steel was requested at Apply, read from
                        // _conAceroUltimo because the checkbox belongs to a window that has
                        // closed.
                        if (_conAceroUltimo)
                        {
                            mensaje += "\n" + string.Format(MelmeBex.Localization.Lang.Get("Ladrillo_ResultSteel"), result.PositivesPlaced, result.BastonsPlaced, result.BalancinsPlaced);
                            if (result.PositivosContinuos > 0) mensaje += "\n" + string.Format(MelmeBex.Localization.Lang.Get("Ladrillo_ResultContinuous"), result.PositivosContinuos);
                            if (result.PositivosDelVecino > 0) mensaje += "\n" + string.Format(MelmeBex.Localization.Lang.Get("Ladrillo_ResultFromNeighbor"), result.PositivosDelVecino);
                            if (result.VoladosPlaced > 0) mensaje += "\n" + string.Format(MelmeBex.Localization.Lang.Get("Ladrillo_ResultCantilever"), result.VoladosPlaced);
                            if (result.TemperaturePlaced > 0) mensaje += "\n" + string.Format(MelmeBex.Localization.Lang.Get("Ladrillo_ResultTemperature"), result.TemperaturePlaced);
                            if (result.DadosPlaced > 0) mensaje += "\n" + string.Format(MelmeBex.Localization.Lang.Get("Ladrillo_ResultDados"), result.DadosPlaced);
                            if (result.DadosTemperaturaPlaced > 0) mensaje += "\n" + string.Format(MelmeBex.Localization.Lang.Get("Ladrillo_ResultDadosTemperatura"), result.DadosTemperaturaPlaced);
                        }
                        if (result.BarTypesCreated > 0) mensaje += $"\nSe crearon {result.BarTypesCreated} tipo(s) de barra: el modelo no tenía.";
                        mensaje += $"\nTiempo: {result.Duration.TotalSeconds:F1}s";
                        // Each notice from the placement is appended as its own paragraph.
                        foreach (var aviso in result.Avisos) mensaje += $"\n\n{aviso}";
                        if (_conAceroUltimo && result.RebarsPlaced == 0 && result.BricksPlaced > 0)
                            mensaje += "\n\nNo se colocó acero. Revise que la losa pueda alojar armadura (estructural); el motivo está en el registro.";

                        // Aviso si faltó el acero o no se pudo vaciar la losa
                        var faltoArmado = _conAceroUltimo && result.RebarsPlaced == 0 && result.BricksPlaced > 0;
                        // The icon is a warning when steel was expected but none was placed, or
                        // when voiding was requested and no cut was made; otherwise it is success.
                        Dialogs.Show("EVVILIN - Ladrillo", mensaje,
                                        (faltoArmado || (result.SlabCuts == 0 && result.VaciadoPedido))
                                            ? Dialogs.MessageIcon.Warning : Dialogs.MessageIcon.Success);
                    }
                    else
                    {
                        // A failed placement shows only the handler's error message.
                        Dialogs.Show("EVVILIN - Ladrillo", "Error: " + result.ErrorMessage, Dialogs.MessageIcon.Error);
                    }
                };

                // Invoke waits until the report has been shown on the UI thread.
                if (disp != null && !disp.CheckAccess()) disp.Invoke(reportar);
                else reportar();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Views", "LadrilloWindow.OnPlacementCompleted", ex);
            }
        }
        
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A left press that no control handles drags the borderless window.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        private void Btn_Exit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private void Btn_Minimize_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        // ===== CUANTIFICACIÓN DESDE LADRILLO =====

        /// <summary>
        /// Abre la cuantificación si el modelo tiene aligerantes.
        /// </summary>
        private void BtnCuantificar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Counting first avoids opening quantities on a model that has no bricks.
                var n = BrickElementWriter.CollectBrickElements(_doc).Count();
                if (n == 0)
                {
                    Dialogs.ShowInfo(MelmeBex.Localization.Lang.Get("Ladrillo_NothingToQuantify"), Title, null);
                    return;
                }

                // OpenFromUiApp reports failure through its result and message; an empty message
                // is replaced by a generic text.
                var result = MelmeBex.Commands.Cuantificacion.Command.OpenFromUiApp(_uiApp, out var message);
                if (result != Result.Succeeded)
                {
                    Dialogs.ShowWarning(string.IsNullOrWhiteSpace(message) ? MelmeBex.Localization.Lang.Get("Ladrillo_QuantifyFailed") : message, Title, null);
                    return;
                }

                // On success, the number of bricks found is reported.
                Dialogs.Show($"{n:N0} aligerante(s) en el modelo.", Title, (double?)null);
            }
            catch (Exception ex)
            {
                Logger2.LogError(ex, "No se pudo abrir Cuantificación desde Ladrillo");
                Dialogs.ShowWarning(MelmeBex.Localization.Lang.Get("Ladrillo_QuantifyFailed"), Title, null);
            }
        }

        private void BtnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private void CmbJoistDirection_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A direction change refreshes the labels and, once the window has loaded, the
            // continuity suggestion, taken from the cache when already computed.
            UpdatePreview();
            UpdateEstimates();
            if (IsLoaded) SugerirContinuo();
        }
        
        private void CmbBrickFamily_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Fills made by the code are ignored; a pick by the user reloads the family's types or
            // applies the catalogue type.
            if (_rellenando) return;
            if (_modoFamilia) CargarTiposDeFamilia();
            else AplicarTipo();
        }

        private void CmbBrickType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignored during fills and before the height box exists.
            if (_rellenando || TxtBrickHeight == null) return;

            if (_modoFamilia)
            {
                // En la familia no hay tipo de lote: la altura del tipo la marca
                // la familia al elegirlo, así que se lee del parámetro.
                MedidasDeLaFamilia();
                UpdatePreview();
                UpdateEstimates();
                return;
            }

            // «Auto» vale null: se deja que el lote reparta la altura según el espesor
            var tipo = TipoElegido;
            if (tipo == null) return;

            // A height item sets that height; the automatic item, tagged null, recomputes the
            // height from the slab thickness with AlturaParaLosa.
            var alto = (CmbBrickType?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag is double h
                ? h
                : tipo.AlturaParaLosa(_espesorLosaM);
            // A zero height leaves the box unchanged.
            if (alto > 0) TxtBrickHeight.Text = alto.ToString("F2", CultureInfo.InvariantCulture);

            UpdatePreview();
            UpdateEstimates();
        }

        private void CmbDiameter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Diameter changes affect splices, the temperature spacing and the spacer height.
            UpdateSpliceInfo();
            UpdatePreview();
        }

        private void TxtBarLength_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ValidateBarLength();
            UpdateSpliceInfo();
            UpdateEstimates();
        }

        private void ValidateBarLength()
        {
            if (TxtBarLength == null) return;
            var text = TxtBarLength.Text?.Replace(",", ".") ?? string.Empty;
            // Accepts 1 to 20 m inclusive, with either a comma or a dot.
            var isValid = double.TryParse(text, System.Globalization.NumberStyles.Any, 
                          System.Globalization.CultureInfo.InvariantCulture, out var val) && val >= 1.0 && val <= 20.0;
            
            if (isValid)
                TxtBarLength.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
            else
                TxtBarLength.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "MacOSRed");
        }

        /// <summary>
        /// Transforma un BoundingBox con transformación a coordenadas del modelo
        /// IMPORTANTE: Este método es crítico para obtener las coordenadas correctas de la losa
        /// </summary>
        private BoundingBoxXYZ? TransformBoundsToModelCoords(BoundingBoxXYZ bb)
        {
            // A null box returns null, and an identity transform returns the same box.
            if (bb == null) return null;

            var transform = bb.Transform ?? Transform.Identity;
            if (transform.IsIdentity) return bb;

            var min = bb.Min;
            var max = bb.Max;

            // All eight corners are transformed because a rotation can move any of them to an
            // extreme.
            var corners = new[]
            {
                new XYZ(min.X, min.Y, min.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(max.X, max.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z),
                new XYZ(max.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, max.Z),
                new XYZ(max.X, max.Y, max.Z)
            };

            // The result is the axis-aligned box around the transformed corners; a 2 × 2 square
            // rotated 45° grows to about 2.83 × 2.83.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            foreach (var pt in corners)
            {
                var transformed = transform.OfPoint(pt);
                if (transformed.X < minX) minX = transformed.X;
                if (transformed.Y < minY) minY = transformed.Y;
                if (transformed.Z < minZ) minZ = transformed.Z;
                if (transformed.X > maxX) maxX = transformed.X;
                if (transformed.Y > maxY) maxY = transformed.Y;
                if (transformed.Z > maxZ) maxZ = transformed.Z;
            }

            var newBB = new BoundingBoxXYZ();
            // The identity transform marks the result as already being in model coordinates.
            newBB.Transform = Transform.Identity;
            newBB.Min = new XYZ(minX, minY, minZ);
            newBB.Max = new XYZ(maxX, maxY, maxZ);

            return newBB;
        }
    }
}
