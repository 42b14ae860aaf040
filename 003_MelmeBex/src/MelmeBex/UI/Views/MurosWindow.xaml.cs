/*
 * Collects a selection of column and framing elements plus a basic wall type, a side and a level,
 * then passes them to PorticoEventHandler as one PorticoParameters request through an external
 * event. Picking happens through a second external event created here. That pick handler adds
 * picked ids to the same two lists that the create button later copies. The create button stays
 * disabled from the moment a request is raised until the matching completion callback runs on the
 * window's Dispatcher. That callback then reports walls, or columns, beams and walls, depending on
 * whether frame modelling was ticked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Localization;
using ViewTemplateDefaults;
using ContractDocuments;
using App.BrickEdges;
using Diagnostics2;
using MelmeBex.Localization;

namespace MelmeBex.UI.Views
{
    public partial class MurosWindow : Window
    {
        /// <summary>
        /// Captured once at construction; every element lookup, including those for later picks,
        /// resolves against this document.
        /// </summary>
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;
        /// <summary>
        /// The build handler and its event come from the caller, while the pick pair below is
        /// created and disposed by this window.
        /// </summary>
        private readonly PorticoEventHandler _handler;
        private readonly ExternalEvent _externalEvent;
        private readonly ExternalEventDispatcher2 _pickHandler;
        private readonly ExternalEvent _pickEvent;

        /// <summary>
        /// Shared by DoReselect and BtnCrearMuros_Click; the constructor replaces these initial
        /// empty lists with the caller's lists.
        /// </summary>
        private List<ElementId> _selectedColumnIds = new List<ElementId>();
        private List<ElementId> _selectedBeamIds = new List<ElementId>();

        public MurosWindow(
            UIApplication uiApp,
            PorticoEventHandler handler,
            ExternalEvent externalEvent,
            List<ElementId> selectedColumnIds,
            List<ElementId> selectedBeamIds)
        {
            InitializeComponent();
            // The subscription must come after the constructor's work; otherwise a close before it
            // finished would leave the pick event undisposed.
            ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
            Title = Lang.Get("Btn_Muros");
            _uiDoc = uiApp.ActiveUIDocument;
            _doc = _uiDoc.Document;
            _handler = handler;
            _externalEvent = externalEvent;
            // A null argument becomes an empty list, so the count checks and Contains calls later
            // never meet null.
            _selectedColumnIds = selectedColumnIds ?? new List<ElementId>();
            _selectedBeamIds = selectedBeamIds ?? new List<ElementId>();

            // Each loader fills its combo and selects the first entry, or the centre entry for the
            // side, so a fresh window already holds a usable choice.
            LoadWallTypes();
            LoadLados();
            LoadStructuralTypes();
            UpdateSelectionInfo();

            _pickHandler = new ExternalEventDispatcher2();
            _pickEvent = ExternalEvent.Create(_pickHandler);

            // Disposes the window-owned pick event when the window closes; a failure while
            // disposing is logged instead of thrown.
            Closed += (a, b) => { try { _pickEvent?.Dispose(); } catch (Exception ex) { ErrorLogger.LogException("Views", "MurosWindow.MurosWindow", ex); } };
        }

        private void BtnReselect_Click(object sender, RoutedEventArgs e)
        {
            // The pick does not run from the click itself: DoReselect is stored in Pending and the
            // pick event is raised, so Revit services it later in its API context.
            _pickHandler.Pending = (Autodesk.Revit.UI.UIApplication app) => DoReselect(app);
            _pickEvent.Raise();
        }

        /// <summary>
        /// Adds to the current selection rather than replacing it, so picking twice accumulates
        /// ids.
        /// </summary>
        private void DoReselect(Autodesk.Revit.UI.UIApplication app)
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc == null || !uiDoc.Document.Equals(_doc)) return;
            try
            {
                // The window is hidden while the user picks in the model; the finally block shows
                // and activates it again on success, Escape or error.
                Hide();
                var refs = uiDoc.Selection.PickObjects(ObjectType.Element, new StructuralElementFilter(),
                    Lang.Get("Muros_PromptPick"));
                if (refs != null && refs.Count > 0)
                {
                    foreach (var r in refs)
                    {
                        var elem = _doc.GetElement(r);
                        // An element without a category yields null, which matches none of the
                        // branches below and is skipped.
                        var cat = elem?.Category == null ? (BuiltInCategory?)null : CategoryExtensions.GetBuiltInCategory(elem.Category);
                        if (cat == BuiltInCategory.OST_StructuralColumns || cat == BuiltInCategory.OST_Columns)
                        {
                            // The Contains test keeps the list free of duplicates when an already
                            // selected column is picked again.
                            if (!_selectedColumnIds.Contains(r.ElementId)) _selectedColumnIds.Add(r.ElementId);
                        }
                        else if (cat == BuiltInCategory.OST_StructuralFraming)
                        {
                            if (!_selectedBeamIds.Contains(r.ElementId)) _selectedBeamIds.Add(r.ElementId);
                        }
                    }
                    // The count text is refreshed through the Dispatcher, and only when something
                    // was picked.
                    this.Dispatcher.Invoke(() => UpdateSelectionInfo());
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* user pressed Escape — not an error */ }
            catch (Exception ex) { Logger.Error(ex, "Muros DoReselect"); }
            finally { this.Dispatcher.Invoke(() => { if (!this.IsVisible) Show(); Activate(); }); }
        }

        /// <summary>
        /// Only WallKind.Basic types are listed, sorted by name. Each item's Tag holds the type's
        /// ElementId, which BtnCrearMuros_Click casts back. On an exception the error is logged and
        /// the combo may stay empty, which later produces the select-wall-type warning.
        /// </summary>
        private void LoadWallTypes()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
            try
            {
                var wallTypes = new FilteredElementCollector(_doc)
                    .OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .Where(wt => wt.Kind == WallKind.Basic)
                    .OrderBy(wt => wt.Name)
                    .ToList();

                CmbTipoMuro.Items.Clear();
                foreach (var wt in wallTypes)
                {
                    CmbTipoMuro.Items.Add(new System.Windows.Controls.ComboBoxItem
                    {
                        Content = wt.Name,
                        Tag = wt.Id
                    });
                }

                if (CmbTipoMuro.Items.Count > 0)
                    CmbTipoMuro.SelectedIndex = 0;

                Logger.Info($"Tipos de muro cargados: {wallTypes.Count}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error cargando tipos de muro");
            }
            }
        }

        /// <summary>
        /// Fills the column combo from structural column symbols only, although picking also
        /// accepts architectural columns, then fills the beam combo from structural framing
        /// symbols. Each item's Tag carries the symbol id.
        /// </summary>
        private void LoadStructuralTypes()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
            try
            {
                var famSymbols = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .Where(fs => fs.Category != null && CategoryExtensions.GetBuiltInCategory(fs.Category) == BuiltInCategory.OST_StructuralColumns)
                    .OrderBy(fs => fs.Name)
                    .ToList();

                CmbTipoColumna.Items.Clear();
                foreach (var fs in famSymbols)
                {
                    CmbTipoColumna.Items.Add(new System.Windows.Controls.ComboBoxItem
                    {
                        Content = fs.Name,
                        Tag = fs.Id
                    });
                }
                if (CmbTipoColumna.Items.Count > 0) CmbTipoColumna.SelectedIndex = 0;

                var beamSymbols = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .Where(fs => fs.Category != null && CategoryExtensions.GetBuiltInCategory(fs.Category) == BuiltInCategory.OST_StructuralFraming)
                    .OrderBy(fs => fs.Name)
                    .ToList();

                CmbTipoViga.Items.Clear();
                foreach (var fs in beamSymbols)
                {
                    CmbTipoViga.Items.Add(new System.Windows.Controls.ComboBoxItem
                    {
                        Content = fs.Name,
                        Tag = fs.Id
                    });
                }
                if (CmbTipoViga.Items.Count > 0) CmbTipoViga.SelectedIndex = 0;

                Logger.Info($"Tipos estructurales cargados: {famSymbols.Count} columnas, {beamSymbols.Count} vigas");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error cargando tipos estructurales");
            }
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void Btn_Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Btn_Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Example: three columns and no beams uses the columns-only text with 3. Three columns and
        /// two beams uses the two-argument text with 3 and 2.
        /// </summary>
        private void UpdateSelectionInfo()
        {
            int colCount = _selectedColumnIds.Count;
            int beamCount = _selectedBeamIds.Count;

            TxtSeleccionInfo.Text = beamCount > 0
                ? string.Format(Lang.Get("Muros_SelectionColsBeams"), colCount, beamCount)
                : string.Format(Lang.Get("Muros_SelectionCols"), colCount);
        }

        /// <summary>
        /// Validates in order: at least two columns, a wall type, then a level. Each failure warns
        /// and returns before the button is disabled.
        /// </summary>
        private void BtnCrearMuros_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
            try
            {
                if (_selectedColumnIds.Count < 2)
                {
                    ShowWarning(Lang.Get("Muros_Select2Columns"));
                    return;
                }

                var selectedWallType = CmbTipoMuro.SelectedItem as System.Windows.Controls.ComboBoxItem;
                if (selectedWallType?.Tag == null)
                {
                    ShowWarning(Lang.Get("Muros_SelectWallType"));
                    return;
                }

                var currentView = _doc.ActiveView;
                // The active view's own level is used when it has one; otherwise the lowest level
                // by elevation is used. The level is null when the document has none.
                var levelId = currentView.GenLevel?.Id ?? GetFirstLevel();

                if (levelId == null)
                {
                    ShowWarning(Lang.Get("Muros_NoValidLevel"));
                    return;
                }

                // The id lists are copied, so a reselection made while a request is pending does
                // not change that request.
                var parametros = new PorticoParameters
                {
                    SelectedColumnIds = new List<ElementId>(_selectedColumnIds),
                    SelectedBeamIds = new List<ElementId>(_selectedBeamIds),
                    WallTypeId = (ElementId)selectedWallType.Tag,
                    LevelId = levelId,
                    Side = LadoSeleccionado(),
                    ModelPortico = ChkModeladoPortico.IsChecked == true,
                };

                // Frame modelling also needs a column and a beam type. Its callback receives a
                // BuildResult, while plain wall creation receives a WallResult2.
                if (parametros.ModelPortico)
                {
                    var selColType = CmbTipoColumna.SelectedItem as System.Windows.Controls.ComboBoxItem;
                    var selBeamType = CmbTipoViga.SelectedItem as System.Windows.Controls.ComboBoxItem;

                    if (selColType?.Tag != null) parametros.ColumnTypeId = (ElementId)selColType.Tag;
                    if (selBeamType?.Tag != null) parametros.BeamTypeId = (ElementId)selBeamType.Tag;

                    // Either id stays null when its combo is empty or has no selection.
                    if (parametros.ColumnTypeId == null || parametros.BeamTypeId == null)
                    {
                        ShowWarning(Lang.Get("Muros_SelectColumnBeamType"));
                        return;
                    }

                    // Disabled until the completion callback re-enables it, so a second request
                    // cannot be raised while one is pending.
                    BtnCrearMuros.IsEnabled = false;
                    _handler.RequestPortico(parametros, _doc, new Action<BuildResult>(OnPorticoModelingComplete));
                    _externalEvent.Raise();
                }
                else
                {
                    BtnCrearMuros.IsEnabled = false;
                    _handler.RequestPortico(parametros, _doc, new Action<WallResult2>(OnModelingComplete));
                    _externalEvent.Raise();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error en BtnCrearMuros_Click");
                // Re-enabled here because no callback will come for a request that failed before
                // or during raising.
                BtnCrearMuros.IsEnabled = true;
                ShowError(string.Format(Lang.Get("Muro_Err_Generic"), ex.Message));
            }
            }
        }

        /// <summary>
        /// Runs through the window's Dispatcher so the button and dialogs are touched on the
        /// window's thread. On failure a generic warning is shown first, then the handler's message
        /// as an error.
        /// </summary>
        private void OnModelingComplete(WallResult2 result)
        {
            this.Dispatcher.Invoke(() =>
            {
                BtnCrearMuros.IsEnabled = true;

                if (result.Success)
                {
                    Dialogs.ShowSuccess(string.Format(Lang.Get("Muros_WallsCreated"), result.WallsCreated), Title);
                }
                else
                {
                    Dialogs.ShowWarning(Lang.Get("Muros_ModelingError"), Title);
                    ShowError(result.Message);
                }
            });
        }

        /// <summary>
        /// Same flow as OnModelingComplete, with the success text filled from the column, beam and
        /// wall counts in that order.
        /// </summary>
        private void OnPorticoModelingComplete(BuildResult result)
        {
            this.Dispatcher.Invoke(() =>
            {
                BtnCrearMuros.IsEnabled = true;

                if (result.Success)
                {
                    Dialogs.ShowSuccess(string.Format(Lang.Get("Muros_FrameCreated"), result.ColumnsCreated, result.BeamsCreated, result.WallsCreated), Title);
                }
                else
                {
                    Dialogs.ShowWarning(Lang.Get("Muros_FrameModelingError"), Title);
                    ShowError(result.Message);
                }
            });
        }

        /// <summary>
        /// Orders all levels by elevation and returns the lowest id, or null when the document has
        /// no levels.
        /// </summary>
        private ElementId GetFirstLevel()
        {
            var firstLevel = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .FirstOrDefault();

            return firstLevel?.Id;
        }

        private void ChkModeladoPortico_Changed(object sender, RoutedEventArgs e)
        {
            // The null check covers a Checked or Unchecked event that arrives before the grid
            // field has been connected.
            if (GridPorticoOptions != null)
            {
                GridPorticoOptions.Visibility = ChkModeladoPortico.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void LoadLados()
        {
            CmbLado.Items.Clear();
            CmbLado.Items.Add(new System.Windows.Controls.ComboBoxItem
            { Content = Lang.Get("Muro_Side_Left"), Tag = WallSide.Izquierda });
            CmbLado.Items.Add(new System.Windows.Controls.ComboBoxItem
            { Content = Lang.Get("Muro_Side_Center"), Tag = WallSide.Centro });
            CmbLado.Items.Add(new System.Windows.Controls.ComboBoxItem
            { Content = Lang.Get("Muro_Side_Right"), Tag = WallSide.Derecha });
            // Index 1 is the centre entry, the default side.
            CmbLado.SelectedIndex = 1;
        }

        private WallSide LadoSeleccionado()
        {
            var item = CmbLado.SelectedItem as System.Windows.Controls.ComboBoxItem;
            // Falls back to Centro when nothing is selected or the Tag does not hold a WallSide.
            return item?.Tag is WallSide side ? side : WallSide.Centro;
        }

        private void ShowError(string message) =>
            Dialogs.Show(Lang.Get("Common_Error"), message, Dialogs.MessageIcon.Error);

        private void ShowWarning(string message) =>
            Dialogs.Show(Lang.Get("Common_Warning"), message, Dialogs.MessageIcon.Warning);
    }

    /// <summary>
    /// Filter for structural columns, architectural columns and structural framing.
    /// </summary>
    public class StructuralElementFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
    {
        /// <summary>
        /// Accepts structural columns, architectural columns and structural framing; an element
        /// with no category is rejected.
        /// </summary>
        public bool AllowElement(Autodesk.Revit.DB.Element elem)
        {
            var cat = elem.Category == null ? (Autodesk.Revit.DB.BuiltInCategory?)null : CategoryExtensions.GetBuiltInCategory(elem.Category);
            return cat == Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns ||
                   cat == Autodesk.Revit.DB.BuiltInCategory.OST_Columns ||
                   cat == Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming;
        }

        /// <summary>
        /// Returning false for every reference means no sub-element reference is accepted through
        /// this filter.
        /// </summary>
        public bool AllowReference(Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.XYZ position) => false;
    }
}
