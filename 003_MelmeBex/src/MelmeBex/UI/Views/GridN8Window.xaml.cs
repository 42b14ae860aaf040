/*
 * Runs a settings window whose choices are written to the JSON file at PushButton.jsonPath as each
 * control changes, and read back the next time the window opens: the selected categories, one or
 * two writable text parameters, and a column length in centimetres. The elements and document come
 * from the static PushButton.elementos and PushButton.doc. The parameter names offered are the
 * text parameters that every ticked category has in common, taken from a per-category cache built
 * after the window first shows. Every change re-runs IsConfigurationValid, so the run button is
 * enabled only for a complete setup; clicking it validates again with dialogs and raises a Revit
 * ExternalEvent. A separate export writes a three-sheet ClosedXML workbook of grids, elements with
 * their nearest grids and distances, and a summary, and the header can shrink the window to a
 * compact strip and restore it.
 */
namespace MelmeBex.UI.Views
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Media.Animation;
    using System.Windows.Media;
    using System.Windows.Data;
    using System;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.DB;
    using MelmeBex.Commands.GridN8;
    using MelmeBex.Localization;
    using Addin.BrickPlacement;
    using Annotations;
    using ContractDocuments;
    using PushButton = MelmeBex.Commands.GridN8.PushButton;
    using TextBox = System.Windows.Controls.TextBox;
    using Grid = Autodesk.Revit.DB.Grid;
    using ErrorLogger = Diagnostics2.ErrorLogger;
    using Dialogs = Diagnostics2.Dialogs;

    /// <summary>
    /// Interaction logic for GridN8Window.xaml
    /// </summary>
    public partial class GridN8Window : Window
    {
        #region Private Fields

        /// <summary>
        /// The external event raised by the run button, with _locationElementsHandler as its
        /// handler; it is created in InitializeExternalEvents and released in OnClosed.
        /// </summary>
        private ExternalEvent? _locationElements;
        private DocumentOperationHandler? _locationElementsHandler;
        /// <summary>
        /// Stays true until the constructor has loaded the saved configuration, so the change
        /// handlers that check it neither write back to the JSON file nor refresh lists while
        /// controls are being filled. If the constructor throws before resetting it, it stays true
        /// for the window's life.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Maps a category name to the sorted names of writable String parameters on the first
        /// element found in that category. BuildParametersCache fills it and RefreshComboBoxes
        /// reads it, querying the elements directly when it is empty.
        /// </summary>
        private Dictionary<string, List<string>> _parametersCache = new Dictionary<string, List<string>>();
        /// <summary>
        /// The category selection, in list order, used at the last refresh of the parameter lists,
        /// so that RefreshComboBoxes can skip the work when the selection has not changed.
        /// </summary>
        private List<string> _lastSelectedCategories = new List<string>();

        // Límites de validación
        private const int MIN_COLUMN_LENGTH = 1;
        /// <summary>
        /// Length bounds in centimetres, shared by loading, typing, the +/− buttons and both
        /// validation methods; a saved 12000 loads as 9999 and a saved 0 as 1.
        /// </summary>
        private const int MAX_COLUMN_LENGTH = 9999;

        // Títulos de ventanas
        private const string ERROR_TITLE = "Error en Grid Generator";
        private const string SUCCESS_TITLE = "Operación Exitosa";

        // Collapse / expand support
        private double _expandedHeight;
        /// <summary>
        /// Size to return to on expand; first set in the constructor from the XAML size of 520 by
        /// 720, then refreshed from the window each time it collapses.
        /// </summary>
        private double _expandedWidth;
        private const double CollapsedHeight = 50;
        /// <summary>
        /// The header row is 50 high, so a window of this height shows only the header strip with
        /// its toggle and close buttons.
        /// </summary>
        private const double CollapsedWidth = 450;
        /// <summary>
        /// Top-left corner before the last collapse; ExpandWindow moves back to it only when both
        /// coordinates are greater than zero.
        /// </summary>
        private System.Windows.Point _lastPosition;
        private bool _isCollapsed = false;

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the window in a fixed order: controls, persistence, title, saved configuration
        /// and external event; then it clears the initializing flag and computes the run button
        /// state. Any exception stops the sequence and is shown in an error dialog, so the steps
        /// after the failing one never run.
        /// </summary>
        public GridN8Window()
        {
            try
            {
                InitializeComponent();
                ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
                this.Title = MelmeBex.Localization.Lang.Get("GridN8_Title");
                InitializeWindow();

                // Cargar configuración guardada
                LoadSavedConfiguration();

                // Throws InvalidOperationException on failure, which the surrounding catch turns
                // into an error dialog.
                InitializeExternalEvents();

                // Cleared only after loading, so from here on user edits are saved. The deferred
                // cache load queued by LoadSavedConfiguration runs after this point, so the combo
                // selections it restores pass through the selection handlers and the same names
                // are written back to the JSON file.
                _isInitializing = false;
                UpdateExecuteButtonState();

                // Animación de apertura
                AnimateWindowEntry();

                // store expanded sizes for collapse/expand animations
                _expandedHeight = this.Height;
                // Stores the XAML size as the first expand target; CollapseWindow replaces it with
                // the current size before each shrink.
                _expandedWidth = this.Width;

                // Keeps the window above other non-topmost windows, including the host
                // application's, while the user works in the model.
                Topmost = true;
            }
            catch (Exception ex)
            {
                // The dialog shows the exception text and, if there is one, the inner exception's
                // text; for an external event failure the inner exception carries the Revit error.
                ShowErrorDialog("Error al inicializar la ventana", ex);
            }
        }

        // --- Collapse / Expand methods ---
        private void CollapseWindow()
        {
            // Guards against collapsing twice, which would overwrite the saved position and size
            // with the collapsed ones.
            if (_isCollapsed) return;

            // save current position and sizes
            _lastPosition = new System.Windows.Point(this.Left, this.Top);
            // Saved again here so that a size changed after construction is the one restored on
            // expand.
            _expandedHeight = this.Height;
            _expandedWidth = this.Width;

            // animate height and width down to collapsed
            var heightAnim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = this.Height,
                To = CollapsedHeight,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // Both animations run for 250 ms with the same easing, so height and width reach 50 by
            // 450 together.
            var widthAnim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = this.Width,
                To = CollapsedWidth,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // Only the height animation signals completion. The flag flips and the content hides
            // once the shrink has finished, so during the animation the content is still laid out
            // inside the shrinking window.
            heightAnim.Completed += (s, e) =>
            {
                _isCollapsed = true;

                // Hide the main content grid behind the scenes so it doesn't affect layout
                MainContentGrid.Visibility = Visibility.Collapsed;
                // Hides the footer as well, so the collapsed strip holds nothing but the header.
                if (FooterBar != null) FooterBar.Visibility = Visibility.Collapsed;

                // Reposition window to top-right corner for a compact header
                this.Left = System.Windows.SystemParameters.WorkArea.Right - CollapsedWidth - 20;
                // Moves the strip to the top right of the work area with a 20-pixel margin: on a
                // work area whose right edge is at 1920, Left becomes 1920 − 450 − 20 = 1450 and
                // Top becomes 20.
                this.Top = 20;
            };

            // With the default HoldEnd fill, the animated end values keep overriding Height and
            // Width, so plain assignments to those properties would not take effect. ExpandWindow
            // therefore animates the size back rather than setting it.
            this.BeginAnimation(Window.HeightProperty, heightAnim);
            this.BeginAnimation(Window.WidthProperty, widthAnim);
        }

        private void ExpandWindow()
        {
            // Returns when the window is already expanded, so an expand never animates from the
            // collapsed size over a full window.
            if (!_isCollapsed) return;

            // bring content into view before animating height
            MainContentGrid.Visibility = Visibility.Visible;
            // The content is shown before the height grows, so the rows lay out while the window
            // expands; this is the reverse of CollapseWindow, which hides them only after
            // shrinking.
            if (FooterBar != null) FooterBar.Visibility = Visibility.Visible;

            // Expansion takes 300 ms, a little longer than the 250 ms collapse.
            var heightAnim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = CollapsedHeight,
                To = _expandedHeight,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            var widthAnim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = CollapsedWidth,
                To = _expandedWidth,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            heightAnim.Completed += (s, e) =>
            {
                _isCollapsed = false;

                // restore last position if available, otherwise center
                if (_lastPosition.X > 0 && _lastPosition.Y > 0)
                {
                    // Returns to the position held before the collapse; a window whose left or top
                    // edge was at 0 or less fails the check and is centred instead.
                    this.Left = _lastPosition.X;
                    this.Top = _lastPosition.Y;
                }
                else
                {
                    // Centres in the work area using the expanded size: with a 1920 by 1040 work
                    // area and a 520 by 720 window, Left = (1920 − 520) / 2 = 700 and Top = (1040
                    // − 720) / 2 = 160.
                    this.Left = (System.Windows.SystemParameters.WorkArea.Width - _expandedWidth) / 2;
                    this.Top = (System.Windows.SystemParameters.WorkArea.Height - _expandedHeight) / 2;
                }
            };

            this.BeginAnimation(Window.HeightProperty, heightAnim);
            this.BeginAnimation(Window.WidthProperty, widthAnim);
        }

        private void Btn_Toggle_Click(object sender, RoutedEventArgs e)
        {
            // Decides from _isCollapsed, which changes only when a height animation completes.
            if (_isCollapsed)
                ExpandWindow();
            else
                CollapseWindow();
        }

        #endregion

        #region Window Initialization

        private void InitializeWindow()
        {
            try
            {
                // Failures are logged rather than thrown, so the window still opens.
                SetRevitAsOwner();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.InitializeWindow", $"Error en InitializeWindow: {ex.Message}", ex);
            }
        }

        private void SetRevitAsOwner()
        {
            try
            {
                var windowInterop = new WindowInteropHelper(this);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.SetRevitAsOwner", $"No se pudo establecer Revit como Owner: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Loads the cheap parts at once: the category list, the parameter mode and the length. It
        /// queues the parameter cache, the combo lists and the saved combo selections at Background
        /// priority, so the window can show before every category's parameters are read.
        /// </summary>
        private void LoadSavedConfiguration()
        {
            try
            {
                LoadCategories();
                LoadParameterConfiguration();
                LoadColumnLength();

                // Carga diferida del caché y ComboBoxes
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                        // These three calls must run in this order: the cache feeds the lists, and
                        // saved selections can only be matched against lists that already exist.
                        BuildParametersCache();
                        RefreshComboBoxes();
                        RestoreComboBoxSelections();
                    }
                    catch (Exception ex)
                    {
                        // A failure here is only logged, leaving the combo boxes empty or
                        // unselected.
                        ErrorLogger.LogException("MelmeBex", "GridN8Window.LoadSavedConfiguration", $"Error en carga diferida: {ex.Message}", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.LoadSavedConfiguration", $"Error al cargar configuración: {ex.Message}", ex);
            }
        }
        /// <summary>
        /// Lists every category name from the current elements and ticks those stored under
        /// "Categorias"; a missing, unreadable or non-array value leaves all of them unticked. With
        /// no elements it returns before assigning ItemsSource, and every later reader of
        /// ItemsSource then finds no collection and treats the selection as empty.
        /// </summary>
        private void LoadCategories()
        {
            try
            {
                if (PushButton.elementos == null) return;

                var allCategories = ElementExtractor.GetSortedCategoryNames(PushButton.elementos);

                // Cargar categorías guardadas (pueden ser null)
                List<string>? savedCategories = null;
                try
                {
                    // Read errors are logged and treated as if nothing was saved, so a bad file
                    // never blocks loading the category list.
                    object raw = JsonFileHelper.ReadJson(PushButton.jsonPath, "Categorias");
                    if (raw is Newtonsoft.Json.Linq.JArray jarr)
                    {
                        savedCategories = jarr.ToObject<List<string>>();
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Views", "GridN8Window.LoadCategories", ex);
                }

                var categoryItems = new ObservableCollection<CategoryItem>();

                foreach (var category in allCategories)
                {
                    // Matching uses exact, case-sensitive List.Contains, so a saved name that
                    // differs in case or spelling comes back unticked.
                    bool isChecked = savedCategories?.Contains(category) ?? false;
                    categoryItems.Add(new CategoryItem
                    {
                        Nombre = category,
                        Seleccionado = isChecked
                    });
                }

                // ItemsSource se asigna UNA SOLA VEZ
                lbx_categories.ItemsSource = categoryItems;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.LoadCategories", $"Error al cargar categorías: {ex.Message}", ex);
            }
        }

        private void InitializeExternalEvents()
        {
            try
            {
                // The handler instance is kept in a field alongside the event; Btn_Ejecutar_Click
                // raises the event.
                _locationElementsHandler = new DocumentOperationHandler();
                _locationElements = ExternalEvent.Create(_locationElementsHandler);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Error al crear External Event", ex);
            }
        }

        #endregion

        #region Configuration Load/Save

        /// <summary>
        /// The mode comes from "Check_OneParameter": only the exact string "Si" selects
        /// one-parameter mode, and "No", any other text or a missing key selects two-parameter
        /// mode. Setting IsChecked here fires the Checked handlers, which return early while
        /// _isInitializing is true, so nothing is written back and the other checkbox is left
        /// alone.
        /// </summary>
        private void LoadParameterConfiguration()
        {
            try
            {
                string oneParamCheck = JsonFileHelper.ReadJson(PushButton.jsonPath, "Check_OneParameter")?.ToString();

                if (oneParamCheck == "Si")
                {
                    gcb_OneParameter.IsChecked = true;
                    EnableOneParameterMode();
                }
                else
                {
                    gcb_TwoParameter.IsChecked = true;
                    EnableTwoParameterMode();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.LoadParameterConfiguration", $"Error al cargar configuración de parámetros: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Each saved name under "CB_HV", "CB_H" or "CB_V" is selected only if that box currently
        /// lists it. A name no longer shared by the ticked categories leaves the box unselected.
        /// </summary>
        private void RestoreComboBoxSelections()
        {
            try
            {
                // Solo restaurar si los items ya están cargados
                string? savedHV = JsonFileHelper.ReadJson(PushButton.jsonPath, "CB_HV")?.ToString();
                string? savedH = JsonFileHelper.ReadJson(PushButton.jsonPath, "CB_H")?.ToString();
                string? savedV = JsonFileHelper.ReadJson(PushButton.jsonPath, "CB_V")?.ToString();

                if (!string.IsNullOrEmpty(savedHV) && cmb_OneParameter.Items.Contains(savedHV))
                    cmb_OneParameter.SelectedItem = savedHV;

                if (!string.IsNullOrEmpty(savedH) && cmb_TPEjeHorizontal.Items.Contains(savedH))
                    cmb_TPEjeHorizontal.SelectedItem = savedH;

                if (!string.IsNullOrEmpty(savedV) && cmb_TPEjeVertical.Items.Contains(savedV))
                    cmb_TPEjeVertical.SelectedItem = savedV;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.RestoreComboBoxSelections", $"Error al restaurar selecciones: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Reads "Columna_Longitud". A whole number is clamped to 1..9999, so a saved 0 shows 1 and
        /// a saved 15000 shows 9999. A missing or non-integer value such as "30.5" shows the
        /// default 30, and the same default is used when reading throws.
        /// </summary>
        private void LoadColumnLength()
        {
            try
            {
                string? savedLength = JsonFileHelper.ReadJson(PushButton.jsonPath, "Columna_Longitud")?.ToString();

                if (int.TryParse(savedLength, out int length))
                {
                    // Validar que el valor esté en el rango permitido
                    length = Addin.BrickPlacement.RevitExtensions.Clamp(length, MIN_COLUMN_LENGTH, MAX_COLUMN_LENGTH);
                    tbx_Longitud.Text = length.ToString();
                }
                else
                {
                    tbx_Longitud.Text = "30";
                }
            }
            catch (Exception ex)
            {
                tbx_Longitud.Text = "30";
                ErrorLogger.LogException("MelmeBex", "GridN8Window.LoadColumnLength", $"Error al cargar longitud: {ex.Message}", ex);
            }
        }

        #endregion

        #region UI Event Handlers - Window

        /// <summary>
        /// Lets the borderless window be dragged while the left button is held, except when the
        /// event's original source is a TextBox, so that text can be selected with the mouse.
        /// DragMove throws InvalidOperationException when the button is not down, so the pressed
        /// check comes first and the catch only logs.
        /// </summary>
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    if (e.OriginalSource is TextBox)
                    {
                        return;
                    }
                    this.DragMove();

                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.Window_MouseMove", $"Error en DragMove: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Fades the window out and minimizes it once the fade ends; if starting the fade throws,
        /// it minimizes at once.
        /// </summary>
        private void Btn_Minimize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AnimateWindowExit(() => this.WindowState = WindowState.Minimized);
            }
            catch (Exception ex)
            {
                this.WindowState = WindowState.Minimized;
                ErrorLogger.LogException("MelmeBex", "GridN8Window.Btn_Minimize_Click", $"Error al minimizar: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Close runs only after the 200 ms fade completes; if the fade cannot start,
        /// AnimateWindowExit runs the close itself.
        /// </summary>
        private void Btn_Exist_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AnimateWindowExit(() => this.Close());
            }
            catch (Exception ex)
            {
                this.Close();
                ErrorLogger.LogException("MelmeBex", "GridN8Window.Btn_Exist_Click", $"Error al cerrar: {ex.Message}", ex);
            }
        }

        #endregion

        #region Category Management

        /// <summary>
        /// Ignored during the initial loading. Afterwards each tick saves the full selection,
        /// recomputes the shared parameter lists and re-checks the run button.
        /// </summary>
        private void chb_Categories_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;

            try
            {
                SaveSelectedCategories();
                RefreshComboBoxes();
                UpdateExecuteButtonState();
            }
            catch (Exception ex)
            {
                ShowErrorDialog("Error al actualizar categorías", ex);
            }
        }

        /// <summary>
        /// Mirrors chb_Categories_Checked, so unticking saves, refreshes and re-checks in the same
        /// way.
        /// </summary>
        private void chb_Categories_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;

            try
            {
                SaveSelectedCategories();
                RefreshComboBoxes();
                UpdateExecuteButtonState();
            }
            catch (Exception ex)
            {
                ShowErrorDialog("Error al actualizar categorías", ex);
            }
        }

        /// <summary>
        /// Sets the flag on every item of the collection, including items hidden by the search
        /// filter, because it walks the collection and not the filtered view. The save, refresh and
        /// button update are queued at Background priority, so they run after this click and the
        /// per-item changes have been processed.
        /// </summary>
        private void btn_Todos_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (lbx_categories.ItemsSource is ObservableCollection<CategoryItem> items)
                {
                    foreach (var item in items)
                    {
                        item.Seleccionado = true;
                    }
                }
                // Diferir actualizaciones pesadas
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    SaveSelectedCategories();
                    RefreshComboBoxes();
                    UpdateExecuteButtonState();
                }));
            }
            catch (Exception ex)
            {
                ShowErrorDialog("Error al seleccionar todas las categorías", ex);
            }
        }

        /// <summary>
        /// Clears every item, hidden ones included. With nothing ticked, the queued
        /// RefreshComboBoxes empties all three parameter boxes and the run button is disabled.
        /// </summary>
        private void btn_Ninguno_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (lbx_categories.ItemsSource is ObservableCollection<CategoryItem> items)
                {
                    foreach (var item in items)
                    {
                        item.Seleccionado = false;
                    }
                }

                // Diferir actualizaciones pesadas
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    SaveSelectedCategories();
                    RefreshComboBoxes();
                    UpdateExecuteButtonState();
                }));
            }
            catch (Exception ex)
            {
                ShowErrorDialog("Error al deseleccionar categorías", ex);
            }
        }

        /// <summary>
        /// Writes the ticked names in list order under "Categorias". An empty list is written when
        /// nothing is ticked, so the next opening starts with all categories unticked.
        /// </summary>
        private void SaveSelectedCategories()
        {
            try
            {
                if (lbx_categories.ItemsSource is not ObservableCollection<CategoryItem> items)
                    return;

                var selectedCategories = items
                    .Where(item => item.Seleccionado)
                    .Select(item => item.Nombre)
                    .ToList();

                JsonFileHelper.SetJsonProperty(PushButton.jsonPath, "Categorias", selectedCategories);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.SaveSelectedCategories", $"Error al guardar categorías: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Groups elements by category name, skipping null elements and elements without a
        /// category, and stores for each category the writable String parameters of its first
        /// element only. Other elements of the same category are not inspected, so a parameter
        /// missing on that first element is missing from the lists. The cache is cleared first so a
        /// rebuild never keeps old names, and nothing is built unless both PushButton.doc and
        /// PushButton.elementos are set.
        /// </summary>
        private void BuildParametersCache()
        {
            try
            {
                if (PushButton.doc == null || PushButton.elementos == null) return;

                _parametersCache.Clear();

                // Agrupar elementos por categoría
                var elementsByCategory = PushButton.elementos
                    .Where(e => e?.Category != null)
                    .GroupBy(e => e.Category.Name);

                foreach (var group in elementsByCategory)
                {
                    var categoryName = group.Key;
                    var paramNames = new HashSet<string>();

                    // Para gridN8: solo parámetros de texto editables (StorageType.String)
                    var firstElement = group.FirstOrDefault();
                    if (firstElement != null)
                    {
                        foreach (Parameter param in firstElement.Parameters)
                        {
                            if (param != null &&
                                !string.IsNullOrEmpty(param.Definition?.Name) &&
                                param.StorageType == StorageType.String &&
                                !param.IsReadOnly)
                            {
                                paramNames.Add(param.Definition.Name);
                            }
                        }
                    }

                    // The HashSet removes duplicate names, and sorting with the default comparer
                    // gives the combo boxes a stable order.
                    _parametersCache[categoryName] = paramNames.OrderBy(p => p).ToList();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.BuildParametersCache", $"Error al construir caché: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Recomputes the names offered in all three boxes from the currently ticked categories. It
        /// returns early when the ticked list equals the previous one in the same order.
        /// </summary>
        private void RefreshComboBoxes()
        {
            try
            {
                if (PushButton.doc == null || PushButton.elementos == null) return;

                var selectedCategories = GetSelectedCategories();

                // Optimización: si las categorías no cambiaron, no recalcular
                if (selectedCategories.SequenceEqual(_lastSelectedCategories))
                {
                    return;
                }
                _lastSelectedCategories = selectedCategories.ToList();

                // With nothing ticked, all three boxes lose their items and with them their
                // selections. The selection handlers ignore the resulting null SelectedItem, so
                // the names saved in the JSON file are kept.
                if (!selectedCategories.Any())
                {
                    cmb_OneParameter.ItemsSource = null;
                    cmb_TPEjeHorizontal.ItemsSource = null;
                    cmb_TPEjeVertical.ItemsSource = null;
                    return;
                }

                List<string> sharedParams;

                // Intersects the cached lists of the ticked categories: with A = {Comments, Mark}
                // and B = {Code, Comments}, only Comments is offered. A category with no cache
                // entry is skipped rather than emptying the result, and if none of the ticked
                // categories has an entry the list is empty.
                if (_parametersCache.Count > 0)
                {
                    // Usar caché (más rápido)
                    HashSet<string>? intersect = null;
                    foreach (var cat in selectedCategories)
                    {
                        if (_parametersCache.TryGetValue(cat, out var catParams))
                        {
                            if (intersect == null)
                            {
                                intersect = new HashSet<string>(catParams);
                            }
                            else
                            {
                                intersect.IntersectWith(catParams);
                            }
                        }
                    }
                    sharedParams = (intersect ?? new HashSet<string>()).OrderBy(p => p).ToList();
                }
                else
                {
                    // Fallback: usar el método original
                    var selectedElements = PushButton.elementos
                        .Where(e => selectedCategories.Contains(e.Category?.Name ?? ""))
                        .ToList();

                    // Obtener parámetros de los elementos seleccionados
                    var selectedParams = ElementExtractor.GetCommonWritableTextParameters(PushButton.doc, selectedElements);

                    // Used when the cache holds nothing: the names of the parameters
                    // ElementExtractor returns for the ticked categories' elements, without
                    // duplicates and sorted.
                    sharedParams = selectedParams
                        .Select(p => p.Definition.Name)
                        .Distinct()
                        .OrderBy(n => n)
                        .ToList();
                }

                // Guardar selecciones actuales
                string? oneParamSelected = cmb_OneParameter.SelectedItem?.ToString();
                // The current picks are read before ItemsSource is replaced, because replacing it
                // clears SelectedItem.
                string? hParamSelected = cmb_TPEjeHorizontal.SelectedItem?.ToString();
                string? vParamSelected = cmb_TPEjeVertical.SelectedItem?.ToString();

                // ItemsSource se asigna UNA SOLA VEZ aquí
                cmb_OneParameter.ItemsSource = sharedParams;
                // The three boxes share one list instance, so they offer the same names, while
                // each keeps its own selection.
                cmb_TPEjeHorizontal.ItemsSource = sharedParams;
                cmb_TPEjeVertical.ItemsSource = sharedParams;

                // Restaurar selecciones si siguen existiendo
                if (oneParamSelected != null && sharedParams.Contains(oneParamSelected))
                    cmb_OneParameter.SelectedItem = oneParamSelected;

                // A pick is restored only if its name is still shared; otherwise the box stays
                // empty and IsConfigurationValid reports the setup as incomplete for that mode.
                if (hParamSelected != null && sharedParams.Contains(hParamSelected))
                    cmb_TPEjeHorizontal.SelectedItem = hParamSelected;

                if (vParamSelected != null && sharedParams.Contains(vParamSelected))
                    cmb_TPEjeVertical.SelectedItem = vParamSelected;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.RefreshComboBoxes", $"Error al actualizar ComboBoxes: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns the ticked names in list order, or an empty list when the category list was
        /// never filled.
        /// </summary>
        private List<string> GetSelectedCategories()
        {
            if (lbx_categories.ItemsSource is not ObservableCollection<CategoryItem> items)
                return new List<string>();

            return items
                .Where(item => item.Seleccionado)
                .Select(item => item.Nombre)
                .ToList();
        }

        #endregion

        #region Parameter Selection

        /// <summary>
        /// Makes the two mode checkboxes act as a pair: checking one unchecks the other, switches
        /// which combo boxes are active, and stores both flags as "Si" and "No".
        /// </summary>
        private void gcb_OneParameter_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;

            try
            {
                gcb_TwoParameter.IsChecked = false;
                EnableOneParameterMode();
                SaveParameterConfiguration("Si", "No");
                UpdateExecuteButtonState();
            }
            catch (Exception ex)
            {
                ShowErrorDialog("Error al cambiar modo de parámetros", ex);
            }
        }

        private void gcb_TwoParameter_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;

            try
            {
                gcb_OneParameter.IsChecked = false;
                EnableTwoParameterMode();
                SaveParameterConfiguration("No", "Si");
                UpdateExecuteButtonState();
            }
            catch (Exception ex)
            {
                ShowErrorDialog("Error al cambiar modo de parámetros", ex);
            }
        }

        /// <summary>
        /// Greys out and disables the H/V boxes without clearing them, so their selections are kept
        /// for a later switch back.
        /// </summary>
        private void EnableOneParameterMode()
        {
            cmb_TPEjeHorizontal.IsEnabled = false;
            cmb_TPEjeVertical.IsEnabled = false;
            cmb_TPEjeHorizontal.Opacity = 0.5;
            cmb_TPEjeVertical.Opacity = 0.5;

            cmb_OneParameter.IsEnabled = true;
            cmb_OneParameter.Opacity = 1.0;
        }

        private void EnableTwoParameterMode()
        {
            cmb_OneParameter.IsEnabled = false;
            cmb_OneParameter.Opacity = 0.5;

            cmb_TPEjeHorizontal.IsEnabled = true;
            cmb_TPEjeVertical.IsEnabled = true;
            cmb_TPEjeHorizontal.Opacity = 1.0;
            cmb_TPEjeVertical.Opacity = 1.0;
        }

        /// <summary>
        /// Both flags are always written as opposites, and loading reads only "Check_OneParameter".
        /// </summary>
        private void SaveParameterConfiguration(string oneParam, string twoParam)
        {
            try
            {
                JsonFileHelper.SetJsonProperty(PushButton.jsonPath, "Check_OneParameter", oneParam);
                JsonFileHelper.SetJsonProperty(PushButton.jsonPath, "Check_TwoParameter", twoParam);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.SaveParameterConfiguration", $"Error al guardar configuración: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Saves the pick under "CB_HV" as soon as it changes. A null selection, which occurs
        /// whenever RefreshComboBoxes replaces or clears the list, is not saved, so the stored name
        /// lasts until a real new pick.
        /// </summary>
        private void cmb_OneParameter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || cmb_OneParameter.SelectedItem == null) return;

            try
            {
                JsonFileHelper.SetJsonProperty(PushButton.jsonPath, "CB_HV", cmb_OneParameter.SelectedItem.ToString());
                UpdateExecuteButtonState();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.cmb_OneParameter_SelectionChanged", $"Error al guardar CB_HV: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Same rule for the horizontal box, stored under "CB_H".
        /// </summary>
        private void cmb_TPEjeHorizontal_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || cmb_TPEjeHorizontal.SelectedItem == null) return;

            try
            {
                JsonFileHelper.SetJsonProperty(PushButton.jsonPath, "CB_H", cmb_TPEjeHorizontal.SelectedItem.ToString());
                UpdateExecuteButtonState();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.cmb_TPEjeHorizontal_SelectionChanged", $"Error al guardar CB_H: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Same rule for the vertical box, stored under "CB_V".
        /// </summary>
        private void cmb_TPEjeVertical_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || cmb_TPEjeVertical.SelectedItem == null) return;

            try
            {
                JsonFileHelper.SetJsonProperty(PushButton.jsonPath, "CB_V", cmb_TPEjeVertical.SelectedItem.ToString());
                UpdateExecuteButtonState();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.cmb_TPEjeVertical_SelectionChanged", $"Error al guardar CB_V: {ex.Message}", ex);
            }
        }

        #endregion

        #region Length Management

        /// <summary>
        /// Each typed input is accepted only if it parses as an integer, which rejects letters,
        /// "-", "." and ",". Text that arrives by pasting is not checked here, so TextChanged and
        /// the validators parse the value again.
        /// </summary>
        private void tbx_Longitud_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Prevenir entrada de caracteres no numéricos
            e.Handled = !int.TryParse(e.Text, out _);
        }

        /// <summary>
        /// Blank text is ignored and not saved. A value that parses is clamped before it is saved,
        /// so typing 0 stores 1 while the box still shows 0, and the run button stays disabled
        /// until the shown value is in range. Text that does not fit an int is not saved.
        /// </summary>
        private void tbx_Longitud_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializing || string.IsNullOrWhiteSpace(tbx_Longitud.Text)) return;

            try
            {
                if (int.TryParse(tbx_Longitud.Text, out int length))
                {
                    length = Addin.BrickPlacement.RevitExtensions.Clamp(length, MIN_COLUMN_LENGTH, MAX_COLUMN_LENGTH);
                    JsonFileHelper.SetJsonProperty(PushButton.jsonPath, "Columna_Longitud", length);
                }

                UpdateExecuteButtonState();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.tbx_Longitud_TextChanged", $"Error al guardar longitud: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The change happens only after the press animation (100 ms down, 100 ms up) finishes. A
        /// parsable value then goes up by one, capped at 9999, and the new text fires
        /// tbx_Longitud_TextChanged, which saves it; unparsable text is left as it is.
        /// </summary>
        private void btn_Mas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExecuteWithAnimation(btn_Mas, () =>
                {
                    if (int.TryParse(tbx_Longitud.Text, out int currentValue))
                    {
                        // Limitar al máximo
                        int newValue = Math.Min(currentValue + 1, MAX_COLUMN_LENGTH);
                        tbx_Longitud.Text = newValue.ToString();
                    }
                });
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.btn_Mas_Click", $"Error al incrementar: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Works like btn_Mas_Click but subtracts one with a floor of 1: 30 becomes 29, and 1 stays
        /// 1.
        /// </summary>
        private void btn_Menos_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExecuteWithAnimation(btn_Menos, () =>
                {
                    if (int.TryParse(tbx_Longitud.Text, out int currentValue))
                    {
                        // Limitar al mínimo
                        int newValue = Math.Max(currentValue - 1, MIN_COLUMN_LENGTH);
                        tbx_Longitud.Text = newValue.ToString();
                    }
                });
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.btn_Menos_Click", $"Error al decrementar: {ex.Message}", ex);
            }
        }

        #endregion

        #region Execute and Validation

        /// <summary>
        /// Validates with dialogs, then disables the button, shows the progress bar and raises the
        /// external event. Raise only queues the request with Revit and returns. The restore below
        /// is queued at Background priority on this window's dispatcher, so it runs after the click
        /// and any higher-priority work, and then recomputes the button state from the current
        /// settings.
        /// </summary>
        private void Btn_Ejecutar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validar configuración
                if (!ValidateConfiguration())
                {
                    return;
                }

                // Desactivar botón y mostrar progreso
                Btn_Ejecutar.IsEnabled = false;
                CreationProgressBar.Visibility = Visibility.Visible;
                _locationElements.Raise();

                // Reactivar el botón con prioridad baja del Dispatcher
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Btn_Ejecutar.IsEnabled = true;
                    CreationProgressBar.Visibility = Visibility.Collapsed;
                    UpdateExecuteButtonState();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // On failure the button and the progress bar are restored at once, before the
                // error dialog, so the window can be used again.
                Btn_Ejecutar.IsEnabled = true;
                CreationProgressBar.Visibility = Visibility.Collapsed;
                UpdateExecuteButtonState();
                ShowErrorDialog("Error al ejecutar el proceso", ex);
            }
        }

        /// <summary>
        /// Checks, in this order, for at least one ticked category, a length that parses within
        /// 1..9999, and a complete parameter choice for the active mode, showing a TaskDialog for
        /// the first failure only. IsConfigurationValid applies the same rules silently, and the
        /// two must change together, or the button could enable for a setup this method rejects, or
        /// the reverse.
        /// </summary>
        private bool ValidateConfiguration()
        {
            try
            {
                // Validar categorías seleccionadas
                var selectedCategories = GetSelectedCategories();

                if (!selectedCategories.Any())
                {
                    TaskDialog.Show("Validación", "Debe seleccionar al menos una categoría.", TaskDialogCommonButtons.Ok);
                    return false;
                }

                // Validar longitud
                if (!int.TryParse(tbx_Longitud.Text, out int length) ||
                    length < MIN_COLUMN_LENGTH || length > MAX_COLUMN_LENGTH)
                {
                    TaskDialog.Show("Validación", $"La longitud debe estar entre {MIN_COLUMN_LENGTH} y {MAX_COLUMN_LENGTH} cm.", TaskDialogCommonButtons.Ok);
                    return false;
                }

                // Validar parámetros
                if (gcb_OneParameter.IsChecked == true)
                {
                    if (cmb_OneParameter.SelectedItem == null)
                    {
                        TaskDialog.Show("Validación", "Debe seleccionar un parámetro.", TaskDialogCommonButtons.Ok);
                        return false;
                    }
                }
                else if (gcb_TwoParameter.IsChecked == true)
                {
                    if (cmb_TPEjeHorizontal.SelectedItem == null || cmb_TPEjeVertical.SelectedItem == null)
                    {
                        TaskDialog.Show("Validación", "Debe seleccionar ambos parámetros (Horizontal y Vertical).", TaskDialogCommonButtons.Ok);
                        return false;
                    }
                }
                else
                {
                    TaskDialog.Show("Validación", "Debe seleccionar un modo de parámetros.", TaskDialogCommonButtons.Ok);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ShowErrorDialog("Error en validación", ex);
                return false;
            }
        }

        /// <summary>
        /// Called after every change that can affect validity; the localized "incomplete" tooltip
        /// appears only while the button is disabled.
        /// </summary>
        private void UpdateExecuteButtonState()
        {
            try
            {
                bool isValid = IsConfigurationValid();
                Btn_Ejecutar.IsEnabled = isValid;

                // Actualizar texto del tooltip
                Btn_Ejecutar.ToolTip = isValid ? null : Lang.Get("GridN8_IncompleteConfig");
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.UpdateExecuteButtonState", $"Error al actualizar estado del botón: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Applies the same rules as ValidateConfiguration without dialogs. Any exception counts as
        /// invalid, so the button is disabled instead of an exception escaping a change handler.
        /// </summary>
        private bool IsConfigurationValid()
        {
            try
            {
                var selectedCategories = GetSelectedCategories();

                if (!selectedCategories.Any()) return false;
                if (!int.TryParse(tbx_Longitud.Text, out int length) ||
                    length < MIN_COLUMN_LENGTH || length > MAX_COLUMN_LENGTH) return false;

                if (gcb_OneParameter.IsChecked == true)
                {
                    if (cmb_OneParameter.SelectedItem == null) return false;
                }
                else if (gcb_TwoParameter.IsChecked == true)
                {
                    if (cmb_TPEjeHorizontal.SelectedItem == null || cmb_TPEjeVertical.SelectedItem == null) return false;
                }
                else
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region UX Improvements

        /// <summary>
        /// Opens the help as a modal window owned by this one and centred on it, so the settings
        /// window is blocked until it closes.
        /// </summary>
        private void btn_Ayuda_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var helpWindow = new GridN8HelpWindow
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                helpWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                ShowErrorDialog("Error al abrir la ayuda", ex);
            }
        }

        /// <summary>
        /// Fades the window from transparent to opaque while a new RenderTransform scales it from
        /// 95% to full size, both over 300 ms with cubic ease-out.
        /// </summary>
        private void AnimateWindowEntry()
        {
            try
            {
                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(300),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };

                var scaleIn = new DoubleAnimation
                {
                    From = 0.95,
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(300),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };

                var scaleTransform = new ScaleTransform(1, 1, ActualWidth / 2, ActualHeight / 2);
                this.RenderTransform = scaleTransform;

                this.BeginAnimation(OpacityProperty, fadeIn);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleIn);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleIn);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.AnimateWindowEntry", $"Error en animación de entrada: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Fades to transparent over 200 ms and runs callback when the fade completes; if the fade
        /// cannot be set up, callback runs at once so that closing or minimizing still happens.
        /// With the default HoldEnd fill, opacity stays at 0 after the fade.
        /// </summary>
        private void AnimateWindowExit(Action callback)
        {
            try
            {
                var fadeOut = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };

                fadeOut.Completed += (s, e) => callback?.Invoke();
                this.BeginAnimation(OpacityProperty, fadeOut);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.AnimateWindowExit", $"Error en animación de salida: {ex.Message}", ex);
                callback?.Invoke();
            }
        }

        /// <summary>
        /// Presses the button visually, scaling to 95% and back in two 100 ms steps, and runs
        /// action only when the scale-up completes, so the change lands about 200 ms after the
        /// click. The button's RenderTransform is replaced on every call, and if setup fails the
        /// action runs at once.
        /// </summary>
        private void ExecuteWithAnimation(System.Windows.Controls.Button button, Action action)
        {
            try
            {
                var scaleTransform = new ScaleTransform(1, 1, button.ActualWidth / 2, button.ActualHeight / 2);
                button.RenderTransform = scaleTransform;

                var scaleDown = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.95,
                    Duration = TimeSpan.FromMilliseconds(100),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };

                scaleDown.Completed += (s, e) =>
                {
                    var scaleUp = new DoubleAnimation
                    {
                        From = 0.95,
                        To = 1.0,
                        Duration = TimeSpan.FromMilliseconds(100),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };

                    scaleUp.Completed += (s2, e2) => action?.Invoke();

                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleUp);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleUp);
                };

                scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleDown);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleDown);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.ExecuteWithAnimation", $"Error en animación de botón: {ex.Message}", ex);
                action?.Invoke();
            }
        }

        /// <summary>
        /// Shows a TaskDialog with the message, the exception text and any inner exception text,
        /// then logs the message and the full exception. If showing or logging throws, a plain
        /// Dialogs error with the message and exception text is shown instead.
        /// </summary>
        private void ShowErrorDialog(string message, Exception ex)
        {
            try
            {
                string fullMessage = $"{message}\n\nDetalles técnicos:\n{ex.Message}";

                if (ex.InnerException != null)
                {
                    fullMessage += $"\n\nError interno:\n{ex.InnerException.Message}";
                }

                TaskDialog.Show(ERROR_TITLE, fullMessage, TaskDialogCommonButtons.Ok);

                // Log para debug
                ErrorLogger.LogException("GridN8", $"ERROR: {message}");
                ErrorLogger.LogException("GridN8", $"Exception: {ex}");
            }
            catch
            {
                // Si todo falla, mensaje mínimo
                Dialogs.Show(ERROR_TITLE, $"{message}\n\n{ex.Message}", Dialogs.MessageIcon.Error);
            }
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// The base close runs first; the external event is then released and the close is logged.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                base.OnClosed(e);

                // Liberar recursos del External Event
                if (_locationElements != null)
                {
                    _locationElements.Dispose();
                }

                ErrorLogger.LogException("GridN8", "UserInterface cerrada correctamente");
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "GridN8Window.OnClosed", $"Error al cerrar ventana: {ex.Message}", ex);
            }
        }

        #endregion

        #region Category Search

        /// <summary>
        /// Filters the default view of the category collection and leaves the collection itself
        /// untouched, so hidden categories stay ticked and are still counted by
        /// GetSelectedCategories and saved. Matching is a case-insensitive substring test on the
        /// trimmed text, so "mur" shows "Muros"; empty or whitespace-only text removes the filter.
        /// </summary>
        private void txtCategorySearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (lbx_categories?.ItemsSource is not System.Collections.ObjectModel.ObservableCollection<CategoryItem> items) return;

                string filter = (sender as TextBox)?.Text?.Trim() ?? string.Empty;
                var view = System.Windows.Data.CollectionViewSource.GetDefaultView(items);
                if (view == null) return;

                if (string.IsNullOrEmpty(filter))
                    view.Filter = null;
                else
                    view.Filter = obj =>
                    {
                        if (obj is CategoryItem item)
                        {
                            return item.Nombre != null && item.Nombre.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                        }
                        return false;
                    };

                view.Refresh();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Views", "GridN8Window.txtCategorySearch_TextChanged", ex);
            }
        }

        #endregion

        #region Export to Excel (structured)

        /// <summary>
        /// Builds the report from the current state without running the model action. Elements are
        /// filtered by the ticked categories, or all elements are used when none is ticked. It
        /// stops with a message when there are no elements, no document or no grids, and it stops
        /// silently when the save dialog is cancelled.
        /// </summary>
        private void btn_ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Recopilar categorías seleccionadas
                var selectedCats = (lbx_categories?.ItemsSource as ObservableCollection<CategoryItem>)?.Where(c => c.Seleccionado).Select(c => c.Nombre).ToList() ?? new List<string>();

                if (PushButton.elementos == null || PushButton.elementos.Count == 0)
                {
                    Dialogs.Show(Lang.Get("GridN8_Title"), Lang.Get("GridN8_ExportNoElements"), Dialogs.MessageIcon.Information);
                    return;
                }

                // The document comes from the first element that has one, not from PushButton.doc.
                Document? doc = PushButton.elementos.FirstOrDefault(x => x?.Document != null)?.Document;
                if (doc == null)
                {
                    Dialogs.Show(Lang.Get("GridN8_Title"), Lang.Get("GridN8_ExportNoDoc"), Dialogs.MessageIcon.Warning);
                    return;
                }

                // Collects every grid instance in that document; element types are excluded.
                var allGrids = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Grid))
                    .WhereElementIsNotElementType()
                    .Cast<Grid>()
                    .ToList();

                if (allGrids.Count == 0)
                {
                    Dialogs.Show(Lang.Get("GridN8_Title"), Lang.Get("GridN8_ExportNoGrids"), Dialogs.MessageIcon.Warning);
                    return;
                }

                // Deconstructs the result into two lists; the sheets label the first "H" and the
                // second "V".
                var (gridsH, gridsV) = ElementExtractor.SplitGridsByDirection(allGrids);

                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Title = MelmeBex.Localization.Lang.Get("GridN8_ExportExcel"),
                    Filter = MelmeBex.Localization.Lang.Get("Filtro_Excel"),
                    FileName = $"GridN8_Report_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
                };

                if (sfd.ShowDialog() != true) return;

                // The busy scope closes after the workbook has been saved and disposed, so the
                // success dialog appears without it.
                using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
                {
                using (var workbook = new ClosedXML.Excel.XLWorkbook())
                {
                    // ---- Hoja 1: Grids ----
                    var gridSheet = workbook.Worksheets.Add("Grids");
                    gridSheet.Cell(1, 1).Value = "#";
                    gridSheet.Cell(1, 2).Value = "Name";
                    gridSheet.Cell(1, 3).Value = "Orientation";
                    gridSheet.Cell(1, 4).Value = "X1";
                    gridSheet.Cell(1, 5).Value = "Y1";
                    gridSheet.Cell(1, 6).Value = "X2";
                    gridSheet.Cell(1, 7).Value = "Y2";
                    gridSheet.Range(1, 1, 1, 7).Style.Font.Bold = true;

                    int gRow = 2;
                    // Horizontal grids are listed first, then vertical. Orientation is decided by
                    // membership in gridsH, so a grid found in both lists is labelled H.
                    foreach (var g in gridsH.Concat(gridsV))
                    {
                        string orient = gridsH.Contains(g) ? "H" : "V";
                        var curve = g.Curve;
                        XYZ? p0 = curve?.GetEndPoint(0);
                        XYZ? p1 = curve?.GetEndPoint(1);

                        // Row number minus the header row gives a 1-based index.
                        gridSheet.Cell(gRow, 1).Value = gRow - 1;
                        gridSheet.Cell(gRow, 2).Value = g.Name;
                        gridSheet.Cell(gRow, 3).Value = orient;
                        if (p0 != null)
                        {
                            // Endpoints are in Revit internal feet; they are converted to metres
                            // and rounded to 3 decimals, so 10 ft becomes 3.048. A grid without a
                            // curve keeps its coordinate cells empty.
                            gridSheet.Cell(gRow, 4).Value = Math.Round(UnitUtils.ConvertFromInternalUnits(p0.X, UnitTypeId.Meters), 3);
                            gridSheet.Cell(gRow, 5).Value = Math.Round(UnitUtils.ConvertFromInternalUnits(p0.Y, UnitTypeId.Meters), 3);
                        }
                        if (p1 != null)
                        {
                            gridSheet.Cell(gRow, 6).Value = Math.Round(UnitUtils.ConvertFromInternalUnits(p1.X, UnitTypeId.Meters), 3);
                            gridSheet.Cell(gRow, 7).Value = Math.Round(UnitUtils.ConvertFromInternalUnits(p1.Y, UnitTypeId.Meters), 3);
                        }
                        gRow++;
                    }
                    gridSheet.Columns().AdjustToContents();

                    // ---- Hoja 2: Elements ----
                    var elSheet = workbook.Worksheets.Add("Elements");
                    elSheet.Cell(1, 1).Value = "#";
                    elSheet.Cell(1, 2).Value = "Category";
                    elSheet.Cell(1, 3).Value = "ElementId";
                    elSheet.Cell(1, 4).Value = "Family / Name";
                    elSheet.Cell(1, 5).Value = "Grid H";
                    elSheet.Cell(1, 6).Value = "Dist H (m)";
                    elSheet.Cell(1, 7).Value = "Grid V";
                    elSheet.Cell(1, 8).Value = "Dist V (m)";
                    elSheet.Range(1, 1, 1, 8).Style.Font.Bold = true;

                    // When categories are ticked, elements without a category are dropped; when
                    // none is ticked, every element is listed, including those without a category.
                    var filteredElements = selectedCats.Count > 0
                        ? PushButton.elementos.Where(x => x?.Category != null && selectedCats.Contains(x.Category.Name)).ToList()
                        : PushButton.elementos.ToList();

                    int eRow = 2;
                    int eIndex = 1;
                    // Element rows are written only when there are elements and at least one grid
                    // in each direction; otherwise the sheet holds headers only and the summary
                    // counts 0 elements.
                    if (filteredElements.Count > 0 && gridsH.Count > 0 && gridsV.Count > 0)
                    {
                        var errores = new List<string>();
                        // Rows follow the order returned by GetElementOutlines, not the original
                        // element order, and distResults is matched to that order by index.
                        var sortedElements = ElementExtractor.GetElementOutlines(filteredElements, errores);
                        var locations = sortedElements.Select(p => p.Location).ToList();
                        var distResults = ElementExtractor.BuildGridDimensionRows(locations, gridsH, gridsV, true);

                        for (int i = 0; i < sortedElements.Count; i++)
                        {
                            var element = sortedElements[i].Element;
                            // A distance row is used only if one exists at the same index with at
                            // least four entries: H grid name, H distance, V grid name and V
                            // distance. Otherwise columns 5 to 8 stay empty.
                            var dist = i < distResults.Count && distResults[i] != null && distResults[i].Count >= 4 ? distResults[i] : null;
                            elSheet.Cell(eRow, 1).Value = eIndex++;
                            elSheet.Cell(eRow, 2).Value = element.Category?.Name ?? "";
                            elSheet.Cell(eRow, 3).Value = ModelExtensions.ElementIdToInt(element.Id);
                            elSheet.Cell(eRow, 4).Value = element.Name ?? "";
                            if (dist != null)
                            {
                                elSheet.Cell(eRow, 5).Value = dist[0];
                                // Distances arrive as text and are parsed with invariant culture,
                                // so "1.25" is stored as the number 1.25; text that does not parse
                                // leaves the cell blank.
                                if (decimal.TryParse(dist[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var dh))
                                    elSheet.Cell(eRow, 6).Value = dh;
                                elSheet.Cell(eRow, 7).Value = dist[2];
                                if (decimal.TryParse(dist[3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var dv))
                                    elSheet.Cell(eRow, 8).Value = dv;
                            }
                            eRow++;
                        }
                    }
                    elSheet.Columns().AdjustToContents();

                    // ---- Hoja 3: Summary ----
                    var sumSheet = workbook.Worksheets.Add("Summary");
                    sumSheet.Cell(1, 1).Value = "MelmeBex — GridN8 Report";
                    sumSheet.Cell(1, 1).Style.Font.Bold = true;
                    sumSheet.Cell(1, 1).Style.Font.FontSize = 14;
                    sumSheet.Cell(3, 1).Value = "Generated"; sumSheet.Cell(3, 2).Value = DateTime.Now;
                    sumSheet.Cell(4, 1).Value = "Document"; sumSheet.Cell(4, 2).Value = doc.Title ?? "";
                    sumSheet.Cell(5, 1).Value = "User"; sumSheet.Cell(5, 2).Value = Environment.UserName;
                    sumSheet.Cell(7, 1).Value = "Grids H"; sumSheet.Cell(7, 2).Value = gridsH.Count;
                    sumSheet.Cell(8, 1).Value = "Grids V"; sumSheet.Cell(8, 2).Value = gridsV.Count;
                    sumSheet.Cell(9, 1).Value = "Categories selected"; sumSheet.Cell(9, 2).Value = selectedCats.Count;
                    // eRow starts at 2 and grows once per element row, so eRow − 2 is the number
                    // of element rows written.
                    sumSheet.Cell(10, 1).Value = "Elements analyzed"; sumSheet.Cell(10, 2).Value = eRow - 2;
                    sumSheet.Range(3, 1, 10, 1).Style.Font.Bold = true;
                    sumSheet.Columns().AdjustToContents();

                    // Save errors, such as the file being open in another program, reach the outer
                    // catch and show the error dialog.
                    workbook.SaveAs(sfd.FileName);
                }
                } // busy scope

                // The saved path is passed to the localized success format as its first argument.
                Dialogs.Show(Lang.Get("GridN8_Title"), string.Format(Lang.Get("GridN8_ExportOk"), sfd.FileName), Dialogs.MessageIcon.Information);
            }
            catch (Exception ex)
            {
                ShowErrorDialog("Error al exportar a Excel", ex);
            }
        }

        #endregion
    }
}
