/*
 * Hosts the slab-creation window: the user picks a reference (a level, or a face of a beam or
 * column), a creation mode, a slope and the source geometry, and the window packs it all into one
 * SlabCreationHandler.SlabParameters object. Picking works by hiding the window and calling
 * Revit's selection API; each pick fills the field for its mode, and ActualizarListaSeleccion and
 * ActualizarEstadoUI then rebuild the list and decide whether Crear losa is enabled. Creation runs
 * through one ExternalEvent raised against one handler, whose OnOperationComplete callback shows
 * the window again and unlocks the controls. The isInitializing flag keeps change handlers quiet
 * until the constructor has filled the combos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Evvilin.Core.Services;
using MelmeBex.Models.Losa;
using static MelmeBex.Models.Losa.Constants;
using MelmeBex.Job.Services;
using MelmeBex.UI.Controls;
using Addin.BrickPlacement;
using Annotations;
using ContractDocuments;
using Dialogs = Diagnostics2.Dialogs;
using ErrorLogger = Diagnostics2.ErrorLogger;
using Logger = Core.AppLogger;

namespace MelmeBex.UI.Views
{
    using wpfMedia = System.Windows.Media;
    using wpfImaging = System.Windows.Media.Imaging;
    
    /// <summary>
    /// Ventana principal para crear losas desde estructura
    /// </summary>
    public partial class LosaWindow : Window
    {
        /// <summary>
        /// Document context taken once in the constructor; every collector, GetElement call and
        /// pick below works against this document, so the window stays tied to the document that
        /// was active when it opened.
        /// </summary>
        private UIDocument uiDoc;
        private Document doc;
        private Autodesk.Revit.UI.Selection.Selection selection;
        /// <summary>
        /// The single handler whose parameters are replaced before each creation; its
        /// OnOperationComplete event is what brings the window back after CreateButton_Click hides
        /// it.
        /// </summary>
        private SlabCreationHandler slabHandler;
        /// <summary>
        /// Created once from slabHandler and raised for each creation; Revit runs the handler later
        /// in its API context, so CreateButton_Click returns before any slab exists.
        /// </summary>
        private ExternalEvent externalEvent;
        
        /// <summary>
        /// Beams, columns and other elements picked in AutoFromStructure or FromBeams mode; copied
        /// with ToList when parameters are built, so clearing it after a success does not empty the
        /// list the handler received.
        /// </summary>
        private System.Collections.Generic.IList<Element> selectedElements = new List<Element>();
        /// <summary>
        /// True while the Por cara de elemento radio is checked; it switches validation, which
        /// floor-type combo is read and how the level is found.
        /// </summary>
        private bool useElementFace = false;
        private Element selectedFaceElement = null;
        /// <summary>
        /// Face picked in face mode, as owning element, Revit reference and a plane built from the
        /// face; ValidarParametros needs both the element and the plane to be non-null.
        /// </summary>
        private Reference selectedFaceReference = null;
        
        // Almacenar el plano de la cara seleccionada
        private Plane selectedFacePlane = null;
        /// <summary>
        /// Set when the absolute Z component of the face normal is below 0.99, i.e. the face is not
        /// near horizontal; drives the indicator color, the label suffix and the ready message.
        /// </summary>
        private bool isSelectedFaceInclined = false;
        
        // Variables para modos de creación
        private SlabCreationMode currentCreationMode = SlabCreationMode.AutoFromStructure;
        /// <summary>
        /// Inputs for each creation mode; each is filled by its own picker and all are reset by
        /// CreationMode_Changed, so after a mode switch only the active mode's field can hold data.
        /// </summary>
        private List<Wall> selectedWalls = new List<Wall>();
        private SpatialElement selectedRoom = null;
        private List<CurveElement> selectedModelLines = new List<CurveElement>();
        private Floor selectedExistingFloor = null;
        /// <summary>
        /// Points clicked in ManualPoints mode, in click order; at least three are needed before
        /// Create is enabled.
        /// </summary>
        private List<XYZ> manualPoints = new List<XYZ>();
        /// <summary>
        /// Opposite corners for TwoPointRectangle mode; Create is enabled only when both are set.
        /// </summary>
        private XYZ rectanglePoint1 = null;
        private XYZ rectanglePoint2 = null;
        
        // Variables para animación de colapso
        private double _expandedHeight;
        /// <summary>
        /// Size to restore on expand; refreshed on each collapse so a size changed after
        /// construction is kept.
        /// </summary>
        private double _expandedWidth;
        /// <summary>
        /// Equals the fixed 50-pixel title row of the layout, so the collapsed window shows just
        /// the title text and its three buttons.
        /// </summary>
        private const double CollapsedHeight = 50;
        private const double CollapsedWidth = 450;
        private bool _isCollapsed = false;
        /// <summary>
        /// Top-left corner before collapsing, restored when the expand animation finishes.
        /// </summary>
        private System.Windows.Point _lastPosition;
        /// <summary>
        /// Stays true until the constructor has filled the combos; InitializeComponent already
        /// raises SelectionChanged and Checked for items marked selected or checked in the markup,
        /// and the handlers return early while this is set, before the controls they touch exist or
        /// hold data.
        /// </summary>
        private bool isInitializing = true;

        /// <summary>
        /// Requires an active UI document; these checks throw so the catch below logs and reports
        /// them instead of working with a null document. Any setup failure is shown in a dialog and
        /// not rethrown, so the caller still receives a window object.
        /// </summary>
        public LosaWindow(UIApplication uiApp)
        {
            try
            {
                Logger.LogInfo("Inicializando UserInterface - Losa", null);

                if (uiApp == null)
                    throw new ArgumentNullException(nameof(uiApp), "UIApplication no puede ser null");

                if (uiApp.ActiveUIDocument == null)
                    throw new InvalidOperationException("No hay documento activo. Abra un documento de Revit.");

                // Creates the named markup controls; it must run before any of them is used below.
                InitializeComponent();
                ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
                this.Title = MelmeBex.Localization.Lang.Get("Btn_Losa");

                uiDoc = uiApp.ActiveUIDocument;
                doc = uiDoc.Document;
                selection = uiDoc.Selection;

                // CRÍTICO: Usar UNA SOLA instancia del handler
                slabHandler = new SlabCreationHandler(uiDoc);
                
                // Suscribirse al evento de finalización
                slabHandler.OnOperationComplete += SlabHandler_OnOperationComplete;
                
                // Crear ExternalEvent UNA VEZ y reutilizarlo
                externalEvent = ExternalEvent.Create(slabHandler);

                // Order matters: the combos are filled and the direction list is set for the
                // default Flat slope while isInitializing is still true, then the flag is cleared
                // and ActualizarEstadoUI computes the first Create state from the filled combos.
                LlenarTiposLosa();
                LlenarNiveles();
                PoblarDirecciones("Flat");
                isInitializing = false;
                ActualizarEstadoUI();

                // Guardar tamaños iniciales para la animación
                _expandedHeight = this.Height;
                _expandedWidth = this.Width;

                Logger.LogInfo("UserInterface inicializada correctamente", null);
            }
            catch (Exception ex)
            {
                Logger.LogCritical("Error inicializando UserInterface", ex);
                Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), 
                    string.Format(MelmeBex.Localization.Lang.Get("Losa_InitError"), ex.Message),
                    Dialogs.MessageIcon.Error);
            }
        }

        #region Métodos de Animación de Colapso

        /// <summary>
        /// Shrinks the window to its title bar over 250 ms by animating Height and Width together.
        /// Content and footer are collapsed only when the height animation completes, so they stay
        /// visible while the window shrinks, and the window is then parked near the top-right of
        /// the work area: with a work-area right edge of 1920, Left becomes 1920 - 450 - 20 = 1450
        /// and Top becomes 20.
        /// </summary>
        private void CollapseWindow()
        {
            // The flag changes only in the completion callback, so it reads false for the whole
            // 250 ms of the shrink.
            if (_isCollapsed) return;

            _lastPosition = new System.Windows.Point(Left, Top);

            // Guardar alturas actuales
            _expandedHeight = this.Height;
            _expandedWidth = this.Width;

            // Animación Doble para suavidad
            DoubleAnimation shrinkHeight = new DoubleAnimation
            {
                From = this.Height,
                To = CollapsedHeight,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            DoubleAnimation shrinkWidth = new DoubleAnimation
            {
                From = this.Width,
                To = CollapsedWidth,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // Evento al completar
            shrinkHeight.Completed += (s, e) =>
            {
                _isCollapsed = true;
                MainContentGrid.Visibility = Visibility.Collapsed;
                if (FooterBar != null) FooterBar.Visibility = Visibility.Collapsed;
                
                Left = SystemParameters.WorkArea.Right - CollapsedWidth - 20;
                Top = 20;
            };

            // BeginAnimation on the window's own size properties drives the resize; the final
            // values stay in effect after the animation ends because the default fill behavior
            // holds the end value.
            this.BeginAnimation(Window.HeightProperty, shrinkHeight);
            this.BeginAnimation(Window.WidthProperty, shrinkWidth);
        }

        /// <summary>
        /// Reverses CollapseWindow over 300 ms. Content and footer are made visible first so they
        /// appear as the window grows, and the earlier position is restored when the height
        /// animation completes.
        /// </summary>
        private void ExpandWindow()
        {
            if (!_isCollapsed) return;

            MainContentGrid.Visibility = Visibility.Visible;
            if (FooterBar != null) FooterBar.Visibility = Visibility.Visible;

            DoubleAnimation expandHeight = new DoubleAnimation
            {
                From = CollapsedHeight,
                To = _expandedHeight,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            DoubleAnimation expandWidth = new DoubleAnimation
            {
                From = CollapsedWidth,
                To = _expandedWidth,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            expandHeight.Completed += (s, e) =>
            {
                _isCollapsed = false;
                
                // A saved position with X or Y at zero or below falls back to centering in the
                // work area; for a 1920×1040 work area and a 460×680 window that gives Left 730
                // and Top 180.
                if (_lastPosition.X > 0 && _lastPosition.Y > 0)
                {
                    Left = _lastPosition.X;
                    Top = _lastPosition.Y;
                }
                else
                {
                    Left = (SystemParameters.WorkArea.Width - _expandedWidth) / 2;
                    Top = (SystemParameters.WorkArea.Height - _expandedHeight) / 2;
                }
            };

            this.BeginAnimation(Window.HeightProperty, expandHeight);
            this.BeginAnimation(Window.WidthProperty, expandWidth);
        }

        /// <summary>
        /// The arrow button switches between the two states using _isCollapsed.
        /// </summary>
        private void Btn_Toggle_Click(object sender, RoutedEventArgs e)
        {
            if (_isCollapsed)
                ExpandWindow();
            else
                CollapseWindow();
        }

        #endregion

        #region Eventos del Handler

        /// <summary>
        /// Maneja el evento de finalización de operaciones del handler
        /// </summary>
        private void SlabHandler_OnOperationComplete(bool success, string message)
        {
            // Ejecutar en el hilo de UI
            this.Dispatcher.Invoke(() =>
            {
                // The body runs through Dispatcher.Invoke because WPF controls must be touched on
                // the window's thread. Show is needed because CreateButton_Click hid the window
                // before raising the event; the progress bar and the disabled buttons set there
                // are reversed right after.
                if (!IsVisible)
                {
                    Show();
                }
                
                CreationProgressBar.Visibility = Visibility.Collapsed;
                CreateButton.IsEnabled = true;
                SelectElementsButton.IsEnabled = true;
                
                // On success the beam/column list is emptied and redrawn, but the other modes'
                // fields and the picked face are kept, so the same inputs can be reused; Create is
                // re-enabled above without calling ActualizarEstadoUI.
                if (success)
                {
                    Dialogs.ShowSuccess(message, Title, null);
                    // Limpiar selección PERO NO cerrar la ventana
                    selectedElements.Clear();
                    ActualizarListaSeleccion();
                }
                else
                {
                    Dialogs.ShowError(message, Title, null);
                }
                
                Logger.LogInfo($"Operación completada. Éxito: {success}, Mensaje: {message}", null);
            });
        }

        #endregion

        #region Configuración - Guardar

        /// <summary>
        /// Guarda la configuración al cerrar la ventana
        /// </summary>
        private void GuardarConfiguracion()
        {
            // Stores the chosen floor type and level by name in the shared settings, read back by
            // LlenarTiposLosa and LlenarNiveles. Only the level-mode combos are read, so the
            // face-mode type choice is not saved. Called from CancelButton_Click; BtnClose_Click
            // closes without it. Errors are logged as warnings and do not stop the close.
            try
            {
                var config = SettingsStore.Instance.Config;
                
                // The null checks keep the previously saved value when a combo has no selection.
                var selectedType = FloorTypeCombo.SelectedItem as FloorTypeWrapper;
                if (selectedType != null)
                    config.LastFloorType = selectedType.Name;
                    
                var selectedLevel = LevelCombo.SelectedItem as LevelWrapper;
                if (selectedLevel != null)
                    config.LastLevel = selectedLevel.Name;
                
                SettingsStore.Instance.SaveConfig();
                Logger.LogDebug("Configuración guardada", null);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Error guardando configuración", ex);
            }
        }

        #endregion

        #region Inicialización de Datos

        /// <summary>
        /// Llena el combo de tipos de losa
        /// </summary>
        private void LlenarTiposLosa()
        {
            // Loads every FloorType except foundation slabs, sorted by name, and shares the one
            // list between both type combos. The saved LastFloorType is matched by exact name;
            // when it is missing or no longer in the project, the first type in alphabetical order
            // is selected. The using block closes the busy indicator even when loading fails, and
            // failures show a warning instead of throwing.
            using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    var floorTypes = new FilteredElementCollector(doc)
                        .OfClass(typeof(FloorType))
                        .Cast<FloorType>()
                        .Where(ft => !ft.IsFoundationSlab)
                        .OrderBy(ft => ft.Name)
                        .Select(ft => new FloorTypeWrapper(ft))
                        .ToList();

                    // Both combos hold the same wrapper objects, so the same instance is selected
                    // in each.
                    FloorTypeCombo.ItemsSource = floorTypes;
                    
                    if (floorTypes.Any())
                    {
                        var config = SettingsStore.Instance.Config;
                        var lastType = floorTypes.FirstOrDefault(ft => ft.Name == config.LastFloorType);
                        FloorTypeCombo.SelectedItem = lastType ?? floorTypes.First();
                        
                        if (FloorTypeComboPlane != null)
                        {
                            FloorTypeComboPlane.ItemsSource = floorTypes;
                            FloorTypeComboPlane.SelectedItem = lastType ?? floorTypes.First();
                        }
                    }

                    // With no types both combos stay without a selection, so ActualizarEstadoUI
                    // keeps Create disabled.
                    if (floorTypes.Count == 0)
                        Dialogs.Show("Aviso", "No se encontraron tipos de losa en el proyecto.", Dialogs.MessageIcon.Warning);

                    Logger.LogDebug($"Cargados {floorTypes.Count} tipos de losa", null);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error cargando tipos de losa", ex);
                    Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), 
                        string.Format(MelmeBex.Localization.Lang.Get("Losa_LoadTypesError"), ex.Message),
                        Dialogs.MessageIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Llena el combo de niveles
        /// </summary>
        private void LlenarNiveles()
        {
            // Loads all levels ordered by elevation, lowest first, and reselects the saved
            // LastLevel by exact name, falling back to the lowest level. RefreshLevels_Click calls
            // this again, and the new list assigned to ItemsSource picks up levels added to the
            // model since the window opened.
            using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    var levels = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .OrderBy(l => l.Elevation)
                        .Select(l => new LevelWrapper(l))
                        .ToList();

                    LevelCombo.ItemsSource = levels;
                    
                    if (levels.Any())
                    {
                        var config = SettingsStore.Instance.Config;
                        var lastLevel = levels.FirstOrDefault(l => l.Name == config.LastLevel);
                        LevelCombo.SelectedItem = lastLevel ?? levels.First();
                    }

                    if (levels.Count == 0)
                        Dialogs.Show("Aviso", "No se encontraron niveles en el proyecto.", Dialogs.MessageIcon.Warning);

                    Logger.LogDebug($"Cargados {levels.Count} niveles", null);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error cargando niveles", ex);
                    Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), 
                        string.Format(MelmeBex.Localization.Lang.Get("Losa_LoadLevelsError"), ex.Message),
                        Dialogs.MessageIcon.Warning);
                }
            }
        }

        #endregion

        #region Event Handlers Básicos

        /// <summary>
        /// WindowStyle is None, so there is no system title bar; DragMove lets the user drag the
        /// window from any left-button press on it. DragMove throws when the left button is no
        /// longer down, which is why the call is wrapped and logged.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.DragMove();
            }
            catch (Exception ex) { ErrorLogger.LogException("Views", "LosaWindow.Window_MouseLeftButtonDown", ex); }
        }

        /// <summary>
        /// Closes without saving the last floor type and level.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Uses the normal minimized state, separate from the collapse-to-title-bar toggle.
        /// </summary>
        private void Btn_Minimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        #endregion
        
        #region Eventos de Cambio - Sistema de Selección Híbrido

        /// <summary>
        /// Maneja el cambio en el modo de creación
        /// </summary>
        private void CreationMode_Changed(object sender, SelectionChangedEventArgs e)
        {
            // No ejecutar durante inicialización
            if (isInitializing) return;
            
            // Maps the selected item's Tag to SlabCreationMode by name; the markup tags are the
            // enum names, and a missing or unknown tag falls back to AutoFromStructure.
            try
            {
                var selectedItem = CreationModeCombo?.SelectedItem as ComboBoxItem;
                string modeTag = selectedItem?.Tag?.ToString() ?? "AutoFromStructure";
                
                if (Enum.TryParse<SlabCreationMode>(modeTag, out var mode))
                {
                    currentCreationMode = mode;
                }
                else
                {
                    currentCreationMode = SlabCreationMode.AutoFromStructure;
                }
                
                // Limpiar selección al cambiar modo
                selectedWalls.Clear();
                selectedRoom = null;
                selectedModelLines.Clear();
                selectedExistingFloor = null;
                manualPoints.Clear();
                rectanglePoint1 = null;
                rectanglePoint2 = null;
                // The beam/column list is cleared too, while the picked face and the reference
                // mode are left alone, so face mode survives a mode switch.
                selectedElements.Clear();
                
                // Actualizar texto del botón de selección según el modo
                switch (currentCreationMode)
                {
                    case SlabCreationMode.FromWalls:
                        SelectElementsButton.Content = MelmeBex.Localization.Lang.Get("Losa_SelWalls");
                        break;
                    case SlabCreationMode.FromRoom:
                        SelectElementsButton.Content = MelmeBex.Localization.Lang.Get("Losa_SelRoom");
                        break;
                    // FromSketch has no picker of its own: it shares the model-line label here and
                    // the model-line picker in SelectElementsButton_Click.
                    case SlabCreationMode.FromModelLines:
                    case SlabCreationMode.FromSketch:
                        SelectElementsButton.Content = MelmeBex.Localization.Lang.Get("Losa_SelLines");
                        break;
                    case SlabCreationMode.ManualPoints:
                        SelectElementsButton.Content = MelmeBex.Localization.Lang.Get("Losa_DrawPoints");
                        break;
                    case SlabCreationMode.TwoPointRectangle:
                        SelectElementsButton.Content = MelmeBex.Localization.Lang.Get("Losa_DrawRect");
                        break;
                    case SlabCreationMode.FromExistingFloor:
                        SelectElementsButton.Content = MelmeBex.Localization.Lang.Get("Losa_SelSlab");
                        break;
                    // AutoFromStructure and FromBeams both end up here and use the beam/column
                    // picker.
                    default:
                        SelectElementsButton.Content = MelmeBex.Localization.Lang.Get("Losa_SelectBtn");
                        break;
                }
                
                // Redraws the list for the new mode and recomputes Create; most modes are now
                // disabled until something is picked, while AutoFromStructure stays enabled when a
                // level and type are chosen.
                ActualizarListaSeleccion();
                ActualizarEstadoUI();
                Logger.LogInfo($"Modo de creación: {currentCreationMode}", null);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Error cambiando modo de creación", ex);
            }
        }
        
        /// <summary>
        /// Maneja el cambio en el tipo de pendiente
        /// </summary>
        private void SlopeType_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Flat needs no direction or percentage, so both controls are disabled for it and
            // enabled for the other geometries; the direction list is rebuilt on every change so
            // its options match the geometry.
            if (isInitializing) return;
            try
            {
                var item = SlopeTypeCombo?.SelectedItem as ComboBoxItem;
                string geom = item?.Tag?.ToString() ?? "Flat";

                bool needsDirection = geom != "Flat";

                // Re-poblar direcciones según la geometría.
                if (SlopeDirectionCombo != null)
                {
                    PoblarDirecciones(geom);
                    SlopeDirectionCombo.IsEnabled = needsDirection;
                }

                if (SlopePercentTextBox != null)
                    SlopePercentTextBox.IsEnabled = needsDirection;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Error cambiando tipo de pendiente", ex);
            }
        }

        // Direcciones de pendiente.
        private static readonly (string Tag, string LangKey)[] DireccionesBrujula = new[]
        {
            ("North",     "Losa_North"),
            ("South",     "Losa_South"),
            ("East",      "Losa_East"),
            ("West",      "Losa_West"),
            ("NorthEast", "Losa_NorthEast"),
            ("NorthWest", "Losa_NorthWest"),
            ("SouthEast", "Losa_SouthEast"),
            ("SouthWest", "Losa_SouthWest"),
        };

        /// <summary>
        /// DualSlope offers two axes but reuses the North and East tags, so the choice still parses
        /// into a SlopeDirection value; only the shown text says axis instead of compass point.
        /// </summary>
        private static readonly (string Tag, string LangKey)[] DireccionesEje = new[]
        {
            ("North", "Losa_AxisNS"),
            ("East",  "Losa_AxisEW"),
        };

        /// <summary>
        /// MultiSlope slopes away from or toward the center; these tags are parsed into
        /// SlopeDirection like the others.
        /// </summary>
        private static readonly (string Tag, string LangKey)[] DireccionesCentro = new[]
        {
            ("FromCenter", "Losa_FromCenter"),
            ("ToCenter",   "Losa_ToCenter"),
        };

        /// <summary>
        /// Re-puebla el combo de dirección según la geometría de pendiente
        /// seleccionada: 8 rumbos, 2 ejes o "del/al centro".
        /// Intenta conservar la dirección elegida si todavía aplica.
        /// </summary>
        private void PoblarDirecciones(string tipoGeometria)
        {
            // Chooses the option list by geometry tag; any tag other than DualSlope or MultiSlope,
            // Flat included, gets the eight compass directions.
            var dirs = tipoGeometria switch
            {
                "DualSlope"  => DireccionesEje,
                "MultiSlope" => DireccionesCentro,
                _            => DireccionesBrujula
            };

            // The previous tag is read before Clear, because clearing the items drops the current
            // selection.
            var previo = (SlopeDirectionCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();

            SlopeDirectionCombo.Items.Clear();
            foreach (var (tag, langKey) in dirs)
            {
                SlopeDirectionCombo.Items.Add(new ComboBoxItem
                {
                    Content = MelmeBex.Localization.Lang.Get(langKey),
                    Tag     = tag
                });
            }

            // Restaurar la dirección previa si existe en la nueva lista
            int idx = Array.FindIndex(dirs, d => d.Tag == previo);
            // Keeps the earlier choice when its tag is in the new list, otherwise selects the
            // first entry; every list is non-empty, so a direction is always selected. Example:
            // East under the compass list, then DualSlope: East is at position 1 of the axis list
            // and stays selected; switching on to MultiSlope finds no East and selects FromCenter.
            SlopeDirectionCombo.SelectedIndex = idx >= 0 ? idx : 0;
        }
        
        /// <summary>
        /// Maneja el cambio entre selección por nivel o por cara de elemento
        /// </summary>
        private void ReferenceType_Changed(object sender, RoutedEventArgs e)
        {
            // Both radio buttons share this handler, and Checked fires for the one becoming
            // checked.
            if (isInitializing) return;
            
            try
            {
                // Slope controls are hidden in face mode, but CreateButton_Click still reads and
                // sends their current values in either mode.
                useElementFace = RefByPlane?.IsChecked ?? false;
                
                if (SlopePanel != null)
                    SlopePanel.Visibility = useElementFace ? Visibility.Collapsed : Visibility.Visible;
                
                if (LevelSelectionPanel != null && PlaneSelectionPanel != null)
                {
                    if (useElementFace)
                    {
                        LevelSelectionPanel.Visibility = Visibility.Collapsed;
                        // Choosing face mode starts the face pick at once. The plane panel is
                        // shown only after a face is picked; on cancel or failure
                        // IniciarSeleccionPlanoReferencia checks RefByLevel, which raises this
                        // handler again and restores level mode.
                        IniciarSeleccionPlanoReferencia();
                    }
                    else
                    {
                        // Modo por nivel
                        LevelSelectionPanel.Visibility = Visibility.Visible;
                        PlaneSelectionPanel.Visibility = Visibility.Collapsed;
                        // Leaving face mode drops the face element and plane, so returning to face
                        // mode needs a new pick; selectedFaceReference and isSelectedFaceInclined
                        // keep their last values.
                        selectedFaceElement = null;
                        selectedFacePlane = null;
                    }
                }
                
                ActualizarEstadoUI();
                Logger.LogDebug("Tipo de referencia cambiado: " + (useElementFace ? "Por Cara de Elemento" : "Por Nivel"), null);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Error cambiando tipo de referencia", ex);
            }
        }
        
        /// <summary>
        /// Inicia la selección de cara (no plano) de viga o columna para la losa inclinada
        /// SIMPLIFICADO: Usa PickObject con ObjectType.Face para seleccionar directamente la cara
        /// </summary>
        private void IniciarSeleccionPlanoReferencia()
        {
            // The window is hidden so the Revit view can be clicked; Show is called on every path,
            // both catch blocks included. PickObject with ObjectType.Face returns a reference to
            // the face itself, so GetGeometryObjectFromReference yields a Face and not the whole
            // element.
            try
            {
                Hide();
                
                // CRÍTICO: Usar ObjectType.Face en lugar de Element para seleccionar directamente la cara
                // Esto evita el problema de seleccionar el elemento y luego buscar su cara
                var faceRef = uiDoc.Selection.PickObject(
                    ObjectType.Face,
                    new BeamColumnFaceSelectionFilter(doc),
                    "Seleccione la cara superior de una viga o columna");
                
                if (faceRef != null)
                {
                    // Obtener el elemento asociado a la cara
                    var element = doc.GetElement(faceRef.ElementId);
                    
                    if (element != null)
                    {
                        selectedFaceElement = element;
                        selectedFaceReference = faceRef; // Guardar la referencia directamente
                        
                        // Obtener la geometría de la cara
                        var geoObj = element.GetGeometryObjectFromReference(faceRef);
                        // A planar face gives its exact plane from FaceNormal and Origin. The 0.99
                        // bound on the absolute Z of the unit normal separates near-horizontal
                        // faces: a top face with normal (0, 0, 1) gives 1 and is flat, as does a
                        // bottom face (0, 0, -1), while a normal of (0, 0.2, 0.98) gives 0.98 and
                        // is marked inclined.
                        if (geoObj is PlanarFace planarFace)
                        {
                            selectedFacePlane = Plane.CreateByNormalAndOrigin(
                                planarFace.FaceNormal,
                                planarFace.Origin);
                            isSelectedFaceInclined = Math.Abs(planarFace.FaceNormal.Z) < 0.99;
                            
                            Logger.LogInfo($"Cara seleccionada - Normal: ({planarFace.FaceNormal.X:F3}, {planarFace.FaceNormal.Y:F3}, {planarFace.FaceNormal.Z:F3})", null);
                        }
                        else if (geoObj is Face face)
                        {
                            // Cara no planar (cilindrica, etc.) - usar punto medio
                            var bbox = face.GetBoundingBox();
                            // A curved face gets a tangent plane at the middle of its UV bounding
                            // box: the normal and point are evaluated there, so the plane matches
                            // the face only near that point.
                            var midUV = (bbox.Min + bbox.Max) / 2.0;
                            var normal = face.ComputeNormal(midUV);
                            var origin = face.Evaluate(midUV);
                            selectedFacePlane = Plane.CreateByNormalAndOrigin(normal, origin);
                            isSelectedFaceInclined = Math.Abs(normal.Z) < 0.99;
                            
                            Logger.LogInfo($"Cara (no plana) seleccionada - Normal aproximada: ({normal.X:F3}, {normal.Y:F3}, {normal.Z:F3})", null);
                        }
                        
                        // Mostrar información
                        string elementName = element.Name;
                        // The label joins category and element name; a null category shows the
                        // fallback text.
                        string elementCategory = element.Category?.Name ?? "Elemento";
                        string tipoCara = elementCategory + ": " + elementName;
                        if (isSelectedFaceInclined)
                            tipoCara += "(Inclinada)";
                        
                        if (SelectedPlaneText != null)
                        {
                            SelectedPlaneText.Text = tipoCara;
                        }
                        
                        if (PlaneIndicator != null)
                        {
                            // The indicator color tells inclined faces apart from near-horizontal
                            // ones.
                            var planeColor = isSelectedFaceInclined ? 
                                wpfMedia.Color.FromRgb(0xFF, 0x9F, 0x0A) : 
                                wpfMedia.Color.FromRgb(0x34, 0xC7, 0x59);
                            PlaneIndicator.Background = new SolidColorBrush(planeColor);
                        }
                        
                        Logger.LogInfo($"Cara de elemento seleccionada: {tipoCara}, Inclinada: {isSelectedFaceInclined}", null);
                        
                        // The panel with the face label and the face-mode type combo becomes
                        // visible only here, after a successful pick.
                        PlaneSelectionPanel.Visibility = Visibility.Visible;
                        
                        // A new face clears any picked beams and columns, so the beam-count check
                        // in ActualizarEstadoUI starts from zero.
                        selectedElements.Clear();
                        ActualizarListaSeleccion();
                    }
                }
                
                Show();
                ActualizarEstadoUI();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // El usuario canceló la selección
                Show();
                // A cancel returns to level mode by checking RefByLevel; its Checked event reruns
                // ReferenceType_Changed, which shows the level panel, hides the plane panel and
                // clears the face element and plane. A cancelled re-pick from Seleccionar cara
                // does the same, dropping the earlier face.
                RefByLevel.IsChecked = true;
                Logger.LogDebug("Selección de cara cancelada por el usuario", null);
            }
            catch (Exception ex)
            {
                Show();
                // Same fallback to level mode as a cancel, plus an error dialog with the exception
                // message.
                RefByLevel.IsChecked = true;
                Logger.LogError("Error seleccionando cara de elemento", ex);
                Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), 
                    string.Format(MelmeBex.Localization.Lang.Get("Losa_GenericError"), ex.Message),
                    Dialogs.MessageIcon.Error);
            }
        }
        
        /// <summary>
        /// Refresca la lista de niveles
        /// </summary>
        private void RefreshLevels_Click(object sender, RoutedEventArgs e)
        {
            // LlenarNiveles opens its own busy indicator inside this one and reports its own load
            // errors in a dialog.
            using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    LlenarNiveles();
                    Logger.LogInfo("Lista de niveles actualizada", null);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Error actualizando niveles", ex);
                }
            }
        }
        
        /// <summary>
        /// Inicia la selección de cara de viga o columna para la losa inclinada
        /// </summary>
        private void SelectPlane_Click(object sender, RoutedEventArgs e)
        {
            // Runs the same pick as switching to face mode, with the same return to level mode on
            // cancel.
            IniciarSeleccionPlanoReferencia();
        }

        /// <summary>
        /// Maneja la selección de elementos según el MODO de creación activo
        /// </summary>
        private void SelectElementsButton_Click(object sender, RoutedEventArgs e)
        {
            // Hides the window, runs the picker for the current mode, then shows it again and
            // refreshes the list and Create state. Most pickers write their field only after the
            // pick returns, so an Esc cancel, which Revit raises as OperationCanceledException,
            // leaves the previous selection unchanged; ManualPoints and TwoPointRectangle behave
            // differently, as described at their pickers.
            try
            {
                Hide();
                
                // Manejar selección según el modo
                switch (currentCreationMode)
                {
                    case SlabCreationMode.FromWalls:
                        SeleccionarMuros();
                        break;
                        
                    case SlabCreationMode.FromRoom:
                        SeleccionarHabitacion();
                        break;
                        
                    case SlabCreationMode.FromModelLines:
                    case SlabCreationMode.FromSketch:
                        SeleccionarLineasModelo();
                        break;
                        
                    case SlabCreationMode.ManualPoints:
                        SeleccionarPuntosManuales();
                        break;
                        
                    case SlabCreationMode.TwoPointRectangle:
                        SeleccionarRectangulo();
                        break;
                        
                    case SlabCreationMode.FromExistingFloor:
                        SeleccionarLosaExistente();
                        break;
                        
                    default:
                        // Modo AutoFromStructure y otros - usar selección de vigas/columnas
                        SeleccionarVigasColumnas();
                        break;
                }
                
                Show();
                ActualizarListaSeleccion();
                ActualizarEstadoUI();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                Show();
                Logger.LogDebug("Selección cancelada", null);
            }
            catch (Exception ex)
            {
                Show();
                Logger.LogError("Error en selección", ex);
                Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), 
                    string.Format(MelmeBex.Localization.Lang.Get("Losa_GenericError"), ex.Message),
                    Dialogs.MessageIcon.Warning);
            }
        }
        
        /// <summary>
        /// Selección de vigas y columnas
        /// </summary>
        private void SeleccionarVigasColumnas()
        {
            // ElementSelectionFilter limits what can be picked; the picked set replaces the
            // previous one rather than adding to it.
            var filter = new ElementSelectionFilter();
            var refs = selection.PickObjects(
                ObjectType.Element,
                filter,
                "Seleccione vigas y columnas (ESC para terminar)");

            selectedElements.Clear();
            foreach (var r in refs)
            {
                var element = doc.GetElement(r);
                if (element != null)
                    selectedElements.Add(element);
            }
            
            // These counts only feed the log; ActualizarListaSeleccion recounts them for display.
            // Categories are compared as long ids against BuiltInCategory values, and columns
            // include both the architectural and the structural column categories.
            int vigas = selectedElements.Count(el => 
                el.Category != null && ModelExtensions.ElementIdToLong(el.Category.Id) == (long)BuiltInCategory.OST_StructuralFraming);
            int columnas = selectedElements.Count(el => 
                el.Category != null && (ModelExtensions.ElementIdToLong(el.Category.Id) == (long)BuiltInCategory.OST_Columns ||
                ModelExtensions.ElementIdToLong(el.Category.Id) == (long)BuiltInCategory.OST_StructuralColumns));
            
            Logger.LogInfo($"Seleccionados: {vigas} vigas, {columnas} columnas", null);
        }
        
        /// <summary>
        /// Selección de muros para crear losa por contorno
        /// </summary>
        private void SeleccionarMuros()
        {
            // Only Wall instances are kept, so anything else the filter lets through is dropped;
            // ActualizarEstadoUI needs at least three walls.
            var filter = new WallSelectionFilter();
            
            var refs = selection.PickObjects(
                ObjectType.Element,
                filter,
                "Seleccione los muros que forman el contorno de la losa (ESC para terminar)");

            selectedWalls.Clear();
            foreach (var r in refs)
            {
                var element = doc.GetElement(r);
                if (element is Wall wall)
                    selectedWalls.Add(wall);
            }
            
            Logger.LogInfo($"Muros seleccionados: {selectedWalls.Count}", null);
        }
        
        /// <summary>
        /// Selección de habitación para crear losa
        /// </summary>
        private void SeleccionarHabitacion()
        {
            // Single pick; the element is kept as a SpatialElement, and an element of another type
            // leaves selectedRoom null, which keeps Create disabled.
            var filter = new RoomSelectionFilter();
            
            var r = selection.PickObject(
                ObjectType.Element,
                filter,
                "Seleccione la habitación donde crear la losa");

            var element = doc.GetElement(r);
            selectedRoom = element as SpatialElement;
            
            Logger.LogInfo($"Habitación seleccionada: {selectedRoom?.Name ?? "N/A"}", null);
        }
        
        /// <summary>
        /// Selección de líneas de modelo para definir contorno
        /// </summary>
        private void SeleccionarLineasModelo()
        {
            // Keeps CurveElement instances for both FromModelLines and FromSketch; three or more
            // enable Create.
            var filter = new ModelLineSelectionFilter();
            
            var refs = selection.PickObjects(
                ObjectType.Element,
                filter,
                "Seleccione líneas de modelo que formen el contorno (ESC para terminar)");

            selectedModelLines.Clear();
            foreach (var r in refs)
            {
                var element = doc.GetElement(r);
                if (element is CurveElement ce)
                    selectedModelLines.Add(ce);
            }
            
            Logger.LogInfo($"Líneas seleccionadas: {selectedModelLines.Count}", null);
        }
        
        /// <summary>
        /// Captura de puntos manuales
        /// </summary>
        private void SeleccionarPuntosManuales()
        {
            // Old points are cleared before picking, so a new session replaces them, and pressing
            // Esc right away leaves zero points.
            manualPoints.Clear();
            
            try
            {
                // PickPoint is called until it throws OperationCanceledException on Esc; that
                // exception ends the loop and is swallowed here, so points clicked before Esc are
                // kept. Example: three clicks then Esc leave three points, enough to enable
                // Create.
                while (true)
                {
                    var pt = uiDoc.Selection.PickPoint($"Clic punto #{manualPoints.Count + 1} (ESC para terminar)");
                    manualPoints.Add(pt);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Usuario terminó de capturar puntos
            }
            
            Logger.LogInfo($"Puntos manuales: {manualPoints.Count}", null);
        }
        
        /// <summary>
        /// Captura de rectángulo de 2 puntos
        /// </summary>
        private void SeleccionarRectangulo()
        {
            // Two single picks; if the second is cancelled, rectanglePoint1 already holds the new
            // corner while rectanglePoint2 keeps its earlier value, and the exception passes to
            // SelectElementsButton_Click.
            rectanglePoint1 = uiDoc.Selection.PickPoint("Seleccione esquina 1 del rectángulo");
            rectanglePoint2 = uiDoc.Selection.PickPoint("Seleccione esquina 2 del rectángulo");
            
            Logger.LogInfo($"Rectángulo: P1=({rectanglePoint1.X:F2},{rectanglePoint1.Y:F2}), P2=({rectanglePoint2.X:F2},{rectanglePoint2.Y:F2})", null);
        }
        
        /// <summary>
        /// Selección de losa existente
        /// </summary>
        private void SeleccionarLosaExistente()
        {
            // Single pick of the floor to copy; an element that is not a Floor leaves
            // selectedExistingFloor null.
            var filter = new FloorSelectionFilter();
            
            var r = selection.PickObject(
                ObjectType.Element,
                filter,
                "Seleccione la losa existente a copiar");

            var element = doc.GetElement(r);
            selectedExistingFloor = element as Floor;
            
            Logger.LogInfo($"Losa existente seleccionada: {selectedExistingFloor?.Name ?? "N/A"}", null);
        }
        
        /// <summary>
        /// Limpia la selección actual
        /// </summary>
        private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
        {
            // Empties only the beam/column list; walls, room, lines, points, corners and the
            // existing floor picked in other modes are left as they are.
            selectedElements.Clear();
            ActualizarListaSeleccion();
            ActualizarEstadoUI();
        }

        /// <summary>
        /// Cancela y cierra la ventana
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Saves the last floor type and level before closing; the title-bar close button does
            // not.
            GuardarConfiguracion();
            this.Close();
        }

        #endregion
        
        #region Lógica de Creación

        /// <summary>
        /// Maneja el botón de crear losas CON PROTECCIÓN ROBUSTA
        /// </summary>
        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            // Validates, reads the type and level for the current reference mode, gathers slope
            // values and every per-mode input into one SlabParameters object, hands it to the
            // shared handler and raises the external event. Inputs for all modes are sent whatever
            // the mode, and CreationMode tells the handler which to use. The window then hides
            // with Create and selection disabled until OnOperationComplete runs.
            try
            {
                Logger.LogInfo($"CreateButton_Click ejecutado - Modo: {(useElementFace ? "Por Cara" : "Por Nivel")}", null);
                
                // Validación previa
                if (!ValidarParametros(out string validationError))
                {
                    Dialogs.Show("Aviso", validationError, Dialogs.MessageIcon.Warning);
                    return;
                }
                
                // Obtener parámetros
                Autodesk.Revit.DB.FloorType floorType = null;
                Level level = null;
                
                if (useElementFace)
                {
                    // Modo por cara seleccionada
                    var selectedTypeItem = FloorTypeComboPlane?.SelectedItem as FloorTypeWrapper;
                    // In face mode the type comes from the face panel's combo, and the level is
                    // the one whose elevation is closest to the Z of the picked face's plane
                    // origin, found by ObtenerNivelMasCercano.
                    floorType = selectedTypeItem?.FloorType;
                    
                    // Para losa inclinada, detectar el nivel de la estructura seleccionada
                    // NO crear siempre en el nivel más bajo del proyecto
                    if (selectedFacePlane != null)
                    {
                        // Para losa inclinada: usar el nivel de la estructura seleccionada
                        // El plano está a la elevación de la viga/estructura, buscamos el nivel más cercano
                        level = ObtenerNivelMasCercano(selectedFacePlane.Origin.Z);
                    }
                }
                else
                {
                    // Modo por nivel
                    var selectedTypeItem = FloorTypeCombo.SelectedItem as FloorTypeWrapper;
                    var selectedLevelItem = LevelCombo.SelectedItem as LevelWrapper;
                    // In level mode both values come from the level panel's combos.
                    floorType = selectedTypeItem?.FloorType;
                    level = selectedLevelItem?.Level;
                }

                // ValidarParametros has already checked the combos; the level check below matters
                // in face mode, where ObtenerNivelMasCercano returns null when no level is found.
                if (floorType == null)
                {
                    Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), 
                        MelmeBex.Localization.Lang.Get("Losa_SelectSlabType"),
                        Dialogs.MessageIcon.Warning);
                    return;
                }
                
                if (level == null)
                {
                    Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), 
                        MelmeBex.Localization.Lang.Get("Losa_SelectLevelOrFace"),
                        Dialogs.MessageIcon.Warning);
                    return;
                }
                
                // Geometría (pendiente), independiente del modo de creación elegido.
                var slopeItem = SlopeTypeCombo?.SelectedItem as ComboBoxItem;
                string geomTag = slopeItem?.Tag?.ToString() ?? "Flat";
                // Slope combo tags are SlabGeometryType names; if parsing fails, TryParse leaves
                // the out value at the enum's default.
                Enum.TryParse<SlabGeometryType>(geomTag, out var geometryType);

                // Dirección de pendiente (o eje, o del/al centro).
                var direccionItem = SlopeDirectionCombo?.SelectedItem as ComboBoxItem;
                string direccionTag = direccionItem?.Tag?.ToString() ?? "None";
                // With no direction item the tag is None; a tag that doesn't parse leaves slopeDir
                // at the enum's default. The direction is read even for Flat, where the combo is
                // disabled but keeps its selection.
                Enum.TryParse<SlopeDirection>(direccionTag, out var slopeDir);

                // '%' de la pendiente. El separador decimal puede ser ',' o '.';
                // el helper acepta ambos.
                double slopePercent = LeerNumero(SlopePercentTextBox?.Text, 0.0);

                Logger.LogInfo("=== CONFIGURANDO PARÁMETROS v7.0 ===", null);
                Logger.LogInfo($"Modo: {currentCreationMode}", null);
                Logger.LogInfo($"useElementFace: {useElementFace}", null);
                Logger.LogInfo($"Pendiente: {geometryType} Dir={slopeDir} %={slopePercent:F1}", null);
                
                // The ToList copies give the handler lists of its own, so later clears of the
                // window's lists, such as after a successful creation, do not change a pending
                // request. Structural slabs, column openings, joining with walls and opening
                // detection are requested on every call.
                var parameters = new SlabCreationHandler.SlabParameters
                {
                    FloorType = floorType,
                    Level = level,
                    IsStructural = true,
                    
                    // Modo de creación seleccionado
                    CreationMode = currentCreationMode,
                    
                    // Elementos seleccionados (para modo Beams)
                    SelectedElements = selectedElements.ToList(),
                    
                    // Opciones generales
                    CreateColumnOpenings = true,
                    JoinWithWalls = true,
                    
                    // Por CARA de elemento (modo plano)
                    UseElementFace = useElementFace,
                    FaceElement = selectedFaceElement,
                    FaceReference = selectedFaceReference,
                    FacePlane = selectedFacePlane,
                    IsFaceInclined = isSelectedFaceInclined,
                    
                    // Por muros
                    SelectedWalls = selectedWalls.ToList(),
                    
                    // Por habitación
                    SelectedRoom = selectedRoom,
                    
                    // Por líneas de modelo
                    SelectedModelLines = selectedModelLines.ToList(),
                    
                    // Por losa existente
                    ExistingFloor = selectedExistingFloor,
                    
                    // Por puntos manuales
                    ManualPoints = manualPoints.ToList(),
                    
                    // Por rectángulo
                    RectanglePoint1 = rectanglePoint1,
                    RectanglePoint2 = rectanglePoint2,
                    
                    // Geometría de pendiente
                    GeometryType = geometryType,
                    SlopeDir = slopeDir,
                    SlopePercent = slopePercent,
                    AutoDetectOpenings = true
                };
                
                Logger.LogInfo("=== PARÁMETROS CONFIGURADOS ===", null);
                Logger.LogInfo($"parameters.UseElementFace: {parameters.UseElementFace}", null);
                Logger.LogInfo($"parameters.IsFaceInclined: {parameters.IsFaceInclined}", null);
                Logger.LogInfo($"parameters.FacePlane != null: {parameters.FacePlane != null}", null);
                
                // CRÍTICO: Reutilizar el MISMO handler, solo actualizar parámetros
                slabHandler.SetParameters(parameters);
                
                // The UI is locked before raising: the progress bar shows, Create and selection
                // are disabled and the window hides; OnOperationComplete reverses each of these
                // steps.
                CreationProgressBar.Visibility = Visibility.Visible;
                CreateButton.IsEnabled = false;
                SelectElementsButton.IsEnabled = false;
                Hide();
                
                // Disparar evento
                externalEvent.Raise();
                
                Logger.LogInfo($"Comando de creación ejecutado - Elementos: {selectedElements.Count}, Modo: {(useElementFace ? "Por Cara" : "Por Nivel")}", null);
            }
            catch (Exception ex)
            {
                // When anything before Raise throws, the progress bar is hidden and the buttons
                // are enabled again here.
                Logger.LogError("Error al crear losa", ex);
                Dialogs.Show("Error", $"Error al crear la losa: {ex.Message}", Dialogs.MessageIcon.Error);
                CreationProgressBar.Visibility = Visibility.Collapsed;
                CreateButton.IsEnabled = true;
                SelectElementsButton.IsEnabled = true;
            }
        }
        
        #endregion
        
        #region Métodos de UI
        
        /// <summary>
        /// Builds the list entries and the summary line for the active mode, reading only that
        /// mode's field. A new list is assigned to ItemsSource every time: a plain List raises no
        /// change notifications, so assigning a fresh instance is what makes the ListBox redraw.
        /// </summary>
        private void ActualizarListaSeleccion()
        {
            var items = new List<string>();
            
            switch (currentCreationMode)
            {
                case SlabCreationMode.FromWalls:
                    foreach (var muro in selectedWalls)
                    {
                        items.Add($"Muro: {muro.Name}");
                    }
                    SelectionInfoText.Text = selectedWalls.Count > 0 
                        ? $"{selectedWalls.Count} muro(s) seleccionado(s)"
                        : "Seleccione muros para crear la losa";
                    break;
                    
                case SlabCreationMode.FromRoom:
                    if (selectedRoom != null)
                        items.Add($"Habitación: {selectedRoom.Name}");
                    SelectionInfoText.Text = selectedRoom != null 
                        ? $"Habitación: {selectedRoom.Name}"
                        : "Seleccione una habitación";
                    break;
                    
                case SlabCreationMode.FromModelLines:
                case SlabCreationMode.FromSketch:
                    foreach (var line in selectedModelLines)
                    {
                        items.Add($"Línea: {line.Name ?? "Sin nombre"}");
                    }
                    SelectionInfoText.Text = selectedModelLines.Count > 0 
                        ? $"{selectedModelLines.Count} línea(s) seleccionada(s)"
                        : "Seleccione líneas de modelo";
                    break;
                    
                case SlabCreationMode.ManualPoints:
                    // Points are numbered from 1 and show X and Y to two decimals; Z is not shown.
                    for (int i = 0; i < manualPoints.Count; i++)
                    {
                        items.Add($"Punto {i + 1}: ({manualPoints[i].X:F2}, {manualPoints[i].Y:F2})");
                    }
                    SelectionInfoText.Text = manualPoints.Count > 0 
                        ? $"{manualPoints.Count} punto(s) definido(s)"
                        : "Dibuje puntos en el modelo";
                    break;
                    
                case SlabCreationMode.TwoPointRectangle:
                    if (rectanglePoint1 != null)
                        items.Add($"Esquina 1: ({rectanglePoint1.X:F2}, {rectanglePoint1.Y:F2})");
                    if (rectanglePoint2 != null)
                        items.Add($"Esquina 2: ({rectanglePoint2.X:F2}, {rectanglePoint2.Y:F2})");
                    SelectionInfoText.Text = (rectanglePoint1 != null && rectanglePoint2 != null) 
                        ? "Rectángulo definido"
                        : "Seleccione 2 esquinas del rectángulo";
                    break;
                    
                case SlabCreationMode.FromExistingFloor:
                    if (selectedExistingFloor != null)
                        items.Add($"Losa: {selectedExistingFloor.Name}");
                    SelectionInfoText.Text = selectedExistingFloor != null 
                        ? $"Losa: {selectedExistingFloor.Name}"
                        : "Seleccione una losa existente";
                    break;
                    
                // AutoFromStructure and FromBeams: framing counts as beams, architectural or
                // structural columns count as columns, and anything else is listed under its
                // category name. The summary counts only beams and columns, so two beams plus one
                // other element reads as 2 vigas, 0 columnas.
                default:
                    // AutoFromStructure - vigas y columnas
                    var vigas = 0;
                    var columnas = 0;
                    
                    foreach (var el in selectedElements)
                    {
                        var cat = el.Category;
                        if (cat != null && ModelExtensions.ElementIdToLong(cat.Id) == (long)BuiltInCategory.OST_StructuralFraming)
                        {
                            vigas++;
                            items.Add($"Viga: {el.Name}");
                        }
                        else if (cat != null && (ModelExtensions.ElementIdToLong(cat.Id) == (long)BuiltInCategory.OST_Columns || 
                                 ModelExtensions.ElementIdToLong(cat.Id) == (long)BuiltInCategory.OST_StructuralColumns))
                        {
                            columnas++;
                            items.Add($"Columna: {el.Name}");
                        }
                        else
                        {
                            items.Add($"{cat?.Name ?? "Elemento"}: {el.Name}");
                        }
                    }
                    
                    SelectionInfoText.Text = selectedElements.Count > 0 
                        ? $"{vigas} viga(s), {columnas} columna(s) seleccionada(s)"
                        : "Seleccione vigas y columnas para crear las losas";
                    break;
            }
            
            SelectedElementsListBox.ItemsSource = items;
        }
        
        /// <summary>
        /// Decides whether Create is enabled and, when it is not, puts the reason in its tooltip.
        /// Returns at once while the named controls are still null. Contour modes need at least
        /// three walls, lines or points; room, rectangle and existing-floor modes need their single
        /// pick.
        /// </summary>
        private void ActualizarEstadoUI()
        {
            if (FloorTypeCombo == null || LevelCombo == null || CreateButton == null)
                return;

            try
            {
                bool isValid = false;
                string? statusMessage = "";
                
                // Validación según el modo de creación
                switch (currentCreationMode)
                {
                    case SlabCreationMode.FromWalls:
                        isValid = selectedWalls.Count >= 3;
                        statusMessage = isValid ? $"{selectedWalls.Count} muros listos" : $"Seleccione al menos 3 muros ({selectedWalls.Count})";
                        break;
                        
                    case SlabCreationMode.FromRoom:
                        isValid = selectedRoom != null;
                        statusMessage = isValid ? "Habitación: " + selectedRoom.Name : "Seleccione una habitación";
                        break;
                        
                    case SlabCreationMode.FromModelLines:
                    case SlabCreationMode.FromSketch:
                        isValid = selectedModelLines.Count >= 3;
                        statusMessage = isValid ? $"{selectedModelLines.Count} líneas listas" : $"Seleccione al menos 3 líneas ({selectedModelLines.Count})";
                        break;
                        
                    case SlabCreationMode.ManualPoints:
                        isValid = manualPoints.Count >= 3;
                        statusMessage = isValid ? $"{manualPoints.Count} puntos definidos" : $"Dibuje al menos 3 puntos ({manualPoints.Count})";
                        break;
                        
                    case SlabCreationMode.TwoPointRectangle:
                        isValid = rectanglePoint1 != null && rectanglePoint2 != null;
                        statusMessage = isValid ? "Rectángulo definido" : "Seleccione 2 esquinas";
                        break;
                        
                    case SlabCreationMode.FromExistingFloor:
                        isValid = selectedExistingFloor != null;
                        statusMessage = isValid ? "Losa: " + selectedExistingFloor.Name : "Seleccione losa existente";
                        break;
                        
                    default:
                        // AutoFromStructure y otros modos basados en selección manual
                        if (useElementFace)
                        {
                            // Face mode with no picked elements is ready once a face and type
                            // exist, the message saying beams will be detected; with elements
                            // picked it needs at least three beams. Example: one beam and two
                            // columns give vigasCount 1 and keep Create disabled.
                            bool isPlaneSelected = selectedFaceElement != null && selectedFacePlane != null;
                            bool isTypeSelected = FloorTypeComboPlane?.SelectedItem != null;
                            
                            var vigasCount = selectedElements.Count(e => e.Category != null && ModelExtensions.ElementIdToLong(e.Category.Id) == (long)BuiltInCategory.OST_StructuralFraming);
                            if (!isPlaneSelected)
                                statusMessage = MelmeBex.Localization.Lang.Get("Losa_PickFace");
                            else if (!isTypeSelected)
                                statusMessage = MelmeBex.Localization.Lang.Get("Losa_PickType");
                            else if (selectedElements.Count > 0 && vigasCount < 3)
                            {
                                statusMessage = string.Format(MelmeBex.Localization.Lang.Get("Losa_Need3Beams"), vigasCount);
                            }
                            else
                            {
                                isValid = true;
                                string baseMsg = isSelectedFaceInclined ? "Losa inclinada" : "Listo";
                                statusMessage = selectedElements.Count > 0 ? $"{baseMsg} ({vigasCount} vigas)" : baseMsg + " (detectará vigas automáticamente)";
                            }
                        }
                        else
                        {
                            // Level mode accepts zero beams, leaving detection to the handler, but
                            // one or two beams disable Create; only framing counts, so a selection
                            // of columns alone gives 0 and is accepted.
                            bool isLevelSelected = LevelCombo.SelectedItem != null;
                            bool isTypeSelected = FloorTypeCombo.SelectedItem != null;
                            
                            var vigasCount = selectedElements.Count(e => e.Category != null && ModelExtensions.ElementIdToLong(e.Category.Id) == (long)BuiltInCategory.OST_StructuralFraming);
                            if (!isLevelSelected)
                                statusMessage = MelmeBex.Localization.Lang.Get("Losa_PickLevel");
                            else if (!isTypeSelected)
                                statusMessage = MelmeBex.Localization.Lang.Get("Losa_PickType");
                            else if (vigasCount > 0 && vigasCount < 3)
                                statusMessage = string.Format(MelmeBex.Localization.Lang.Get("Losa_Need3Beams"), vigasCount);
                            else
                            {
                                isValid = true;
                                statusMessage = selectedElements.Count > 0 ? $"Listo ({vigasCount} vigas)" : "Listo (detectará vigas en el nivel)";
                            }
                        }
                        break;
                }
                
                // Validación adicional: verificar que también haya tipo seleccionado
                if (isValid && currentCreationMode != SlabCreationMode.AutoFromStructure && currentCreationMode != SlabCreationMode.FromBeams)
                {
                    // For the modes checked above only by their pick, a floor type must also be
                    // chosen in the combo that the reference mode uses; AutoFromStructure and
                    // FromBeams already checked it in the default branch.
                    bool isTypeSelected = useElementFace ? 
                        FloorTypeComboPlane?.SelectedItem != null : 
                        FloorTypeCombo?.SelectedItem != null;
                        
                    if (!isTypeSelected)
                    {
                        isValid = false;
                        statusMessage = MelmeBex.Localization.Lang.Get("Losa_PickType");
                    }
                }

                CreateButton.IsEnabled = isValid;
                // The tooltip gives the reason Create is disabled and is cleared when Create is
                // enabled or there is no message.
                CreateButton.ToolTip = isValid || string.IsNullOrEmpty(statusMessage) ? null : statusMessage;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Error actualizando estado UI", ex);
            }
        }

        /// <summary>
        /// Lee un número de un control de texto aceptando tanto ',' como '.'
        /// como separador decimal (el culture actual del proyecto puede ser es).
        /// Devuelve <paramref name="porDefecto"/> si el texto no se puede parsear.
        /// </summary>
        private static double LeerNumero(string? texto, double porDefecto)
        {
            // Null, empty or blank text returns the default before any parsing.
            if (string.IsNullOrWhiteSpace(texto)) return porDefecto;
            // Normaliza: admite ',' y '.' como separador decimal.
            var limpio = texto.Trim().Replace(',', '.');
            // Parsing with the invariant culture after turning commas into points accepts both
            // separators: '2,5' and '2.5' give 2.5, 'abc' gives the default, and '1.234,5' becomes
            // '1.234.5', which fails and also gives the default.
            return double.TryParse(limpio,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var valor) ? valor : porDefecto;
        }

        private bool ValidarParametros(out string errorMessage)
        {
            // Checks only the reference inputs: face plus face-mode type, or type plus level.
            // Per-mode picks are not checked here; ActualizarEstadoUI gates them through whether
            // Create is enabled.
            errorMessage = string.Empty;
            
            // Determinar el modo de creación y validar
            if (useElementFace)
            {
                // Modo por cara de elemento - no necesita selección de elementos
                // porque es losa inclinada que sigue la cara
                
                if (selectedFaceElement == null || selectedFacePlane == null)
                {
                    errorMessage = MelmeBex.Localization.Lang.Get("Losa_ErrPickFace");
                    return false;
                }
                
                if (FloorTypeComboPlane?.SelectedItem == null)
                {
                    errorMessage = MelmeBex.Localization.Lang.Get("Losa_ErrPickType");
                    return false;
                }
            }
            else
            {
                // Modo por nivel - usa selección horizontal
                if (FloorTypeCombo.SelectedItem == null)
                {
                    errorMessage = MelmeBex.Localization.Lang.Get("Losa_ErrPickType");
                    return false;
                }
                
                if (LevelCombo.SelectedItem == null)
                {
                    errorMessage = MelmeBex.Localization.Lang.Get("Losa_ErrPickLevel");
                    return false;
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// Obtiene el nivel más cercano a una elevación
        /// Para losa inclinada, detectar el nivel de la estructura seleccionada
        /// </summary>
        private Level? ObtenerNivelMasCercano(double elevacion)
        {
            // Sorts all levels by the absolute distance between their elevation and the given Z,
            // both in Revit's internal units, and returns the first. Example: levels at 0 and 10
            // with a face at Z 7 give distances 7 and 3, so the level at 10 is chosen even though
            // it lies above the face. On a tie the stable sort keeps collector order.
            try
            {
                // Obtener todos los niveles
                var niveles = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => Math.Abs(l.Elevation - elevacion))
                    .ToList();
                
                if (niveles.Count > 0)
                {
                    var nivelMasCercano = niveles.First();
                    Logger.LogDebug($"Nivel más cercano a elevación {elevacion:F3}: {nivelMasCercano.Name} (Elev: {nivelMasCercano.Elevation:F3})", null);
                    return nivelMasCercano;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and give null, which CreateButton_Click reports as a missing
                // level or face.
                Logger.LogWarning($"Error obteniendo nivel cercano: {ex.Message}", null);
            }
            
            return null;
        }

        #endregion
    }
}
