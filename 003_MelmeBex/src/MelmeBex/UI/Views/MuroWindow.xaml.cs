/*
 * Collects the settings for a wall between two structural columns and passes them to a
 * wall-creation handler through a Revit external event. The constructor stores the column ids and
 * fills the wall type, side and level combos from the active document, taking the default levels
 * from the first column's bounding box. The face and column buttons put a delegate on a second
 * external event. That delegate hides the window, runs an interactive pick in Revit, updates the
 * side or the column ids, and shows the window again. Generar builds a WallRequest from the
 * controls, disables itself and waits for OnResult to enable it again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Localization;
using ContractDocuments;
using Diagnostics2;
using ViewTemplateDefaults;

namespace MelmeBex.UI.Views
{
    public partial class MuroWindow : Window
    {
        /// <summary>
        /// Document of the active UI document at construction; used to load wall types and levels
        /// and to read the first column's bounding box.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// The column ids are not readonly because DoReselect replaces them; BtnGenerar sends
        /// whichever pair is current.
        /// </summary>
        private ElementId _col1Id;
        private ElementId _col2Id;

        /// <summary>
        /// Both are supplied by the caller; BtnGenerar passes the request to SetRequest before
        /// calling Raise. Closing the window disposes only _pickEvent, not this event.
        /// </summary>
        private readonly WallCreationEventHandler _handler;
        private readonly ExternalEvent _externalEvent;

        // Evento externo auxiliar (re-seleccion de columnas y cara del muro desde la ventana).
        private readonly ExternalEventDispatcher2 _pickHandler;
        /// <summary>
        /// Pending is overwritten on every face or column click, so only the last assigned delegate
        /// is held.
        /// </summary>
        private readonly ExternalEvent _pickEvent;

        public MuroWindow(UIApplication uiApp, ElementId col1Id, ElementId col2Id,
            WallCreationEventHandler handler, ExternalEvent externalEvent)
        {
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
            _doc = uiApp.ActiveUIDocument.Document;
            _col1Id = col1Id;
            _col2Id = col2Id;
            _handler = handler;
            _externalEvent = externalEvent;

            _pickHandler = new ExternalEventDispatcher2();
            _pickEvent = ExternalEvent.Create(_pickHandler);

            // Disposal errors are logged rather than rethrown, so they cannot break the window's
            // close.
            Closed += (s, e) =>
            {
                try { _pickEvent?.Dispose(); }
                catch (Exception ex) { ErrorLogger.LogException("Views", "MuroWindow.MuroWindow", ex); }
            };

            Title = Lang.Get("Btn_Muro");
            // Shows the raw element ids of both columns; DoReselect rewrites this label with the
            // same format string.
            LblColumns.Text = string.Format(Lang.Get("Muro_ColumnsSelectedFmt"), _col1Id, _col2Id);
            LoadWallTypes();
            LoadSides();
            // LoadLevels reads _col1Id, so it has to run after the ids are assigned above.
            LoadLevels();
        }

        private void LoadWallTypes()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    // Only Basic wall types are listed, sorted by name. Each item's Tag carries
                    // the type's ElementId, which BtnGenerar reads back; with no such types
                    // nothing is selected and Generar warns.
                    var types = new FilteredElementCollector(_doc)
                        .OfClass(typeof(WallType))
                        .Cast<WallType>()
                        .Where(w => w.Kind == WallKind.Basic)
                        .OrderBy(w => w.Name)
                        .ToList();
                    CmbTipoMuro.Items.Clear();
                    foreach (var t in types)
                        CmbTipoMuro.Items.Add(new ComboBoxItem { Content = t.Name, Tag = t.Id });
                    if (CmbTipoMuro.Items.Count > 0)
                        CmbTipoMuro.SelectedIndex = 0;
                }
                catch (Exception ex) { Logger.Error(ex, "LoadWallTypes"); }
            }
        }

        private void LoadSides()
        {
            CmbLado.Items.Clear();
            CmbLado.Items.Add(new ComboBoxItem { Content = Lang.Get("Muro_Side_Left"), Tag = WallSide.Izquierda });
            CmbLado.Items.Add(new ComboBoxItem { Content = Lang.Get("Muro_Side_Center"), Tag = WallSide.Centro });
            CmbLado.Items.Add(new ComboBoxItem { Content = Lang.Get("Muro_Side_Right"), Tag = WallSide.Derecha });
            // Index 1 is Centro, the default. DoPickFace sets index 0 or 2 directly, so the item
            // order must stay Izquierda, Centro, Derecha.
            CmbLado.SelectedIndex = 1;
        }

        // Niveles disponibles para los combos del modo avanzado (base/tope).
        private void LoadLevels()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    var levels = new FilteredElementCollector(_doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .OrderBy(l => l.Elevation)
                        .ToList();
                    CmbNivelBase.Items.Clear();
                    CmbNivelTop.Items.Clear();
                    foreach (var lvl in levels)
                    {
                        CmbNivelBase.Items.Add(new ComboBoxItem { Content = lvl.Name, Tag = lvl.Id });
                        CmbNivelTop.Items.Add(new ComboBoxItem { Content = lvl.Name, Tag = lvl.Id });
                    }
                    // With no levels both combos stay empty and unselected, and advanced mode then
                    // leaves LevelId and TopLevelId unset.
                    if (levels.Count == 0) return;

                    // Por defecto los niveles que abarca la primera columna; si no, el nivel
                    // mas bajo y el segundo nivel.
                    const double tol = 10.0 / 304.8;
                    // tol lets a level lying a little above the column's bottom or below its top
                    // still count. bIdx is the highest level at or below the bottom and tIdx the
                    // lowest at or above the top; levels at 0, 3 and 6 with a column box from 0 to
                    // 3 give bIdx 0 and tIdx 1.
                    var bb = _doc.GetElement(_col1Id)?.get_BoundingBox(null);
                    int bIdx = bb == null ? -1 : levels.FindLastIndex(l => l.Elevation <= bb.Min.Z + tol);
                    int tIdx = bb == null ? -1 : levels.FindIndex(l => l.Elevation >= bb.Max.Z - tol);
                    CmbNivelBase.SelectedIndex = bIdx >= 0 ? bIdx : 0;
                    // If the column has no box, or reaches above every level, the top falls back
                    // to the second level, or to the only level when there is one; the base falls
                    // back to the lowest level.
                    CmbNivelTop.SelectedIndex = tIdx >= 0 ? tIdx : Math.Min(1, levels.Count - 1);
                }
                catch (Exception ex) { Logger.Error(ex, "LoadLevels"); }
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no system title bar, so pressing on any background area drags it.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void Btn_Exit_Click(object sender, RoutedEventArgs e) => Close();

        private void ChkAlturaCustom_Changed(object sender, RoutedEventArgs e)
        {
            // The null checks cover the handler firing before the named controls are assigned; an
            // unchecked or indeterminate box counts as false.
            if (PnlAltura != null) PnlAltura.IsEnabled = ChkAlturaCustom?.IsChecked ?? false;
        }

        private void ChkAvanzado_Changed(object sender, RoutedEventArgs e)
        {
            if (PnlAvanzado != null)
                PnlAvanzado.Visibility = (ChkAvanzado?.IsChecked ?? false)
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void BtnReselect_Click(object sender, RoutedEventArgs e)
        {
            // The delegate runs later, when Revit services the external event, not inside this
            // click handler.
            _pickHandler.Pending = DoReselect;
            _pickEvent.Raise();
        }

        private void DoReselect(UIApplication app)
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc == null) return;
            try
            {
                // The window is hidden so the user can click in the model. The finally block shows
                // and activates it again on every path through the try, including a cancelled
                // pick.
                Hide();
                var filter = new ColumnSelectionFilter();
                var ref1 = uiDoc.Selection.PickObject(ObjectType.Element, filter, Lang.Get("Muro_PromptPickColumn1"));
                var ref2 = uiDoc.Selection.PickObject(ObjectType.Element, filter, Lang.Get("Muro_PromptPickColumn2"));
                // Picking the same column twice keeps the previous pair and only shows a warning.
                if (ref1.ElementId == ref2.ElementId)
                {
                    // Code running in the Revit callback marshals every UI change onto the
                    // window's dispatcher.
                    this.Dispatcher.Invoke(() => Dialogs.ShowWarning(Lang.Get("Muro_SameColumn"), Title, null));
                    return;
                }
                _col1Id = ref1.ElementId;
                _col2Id = ref2.ElementId;
                this.Dispatcher.Invoke(() => LblColumns.Text = string.Format(Lang.Get("Muro_ColumnsSelectedFmt"), _col1Id, _col2Id));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex) { Logger.Error(ex, "DoReselect"); }
            finally
            {
                this.Dispatcher.Invoke(() =>
                {
                    if (!this.IsVisible) Show();
                    Activate();
                });
            }
        }

        /// <summary>
        /// Selecciona una cara y fija el lado del muro segun de que lado de la linea entre
        /// los centros de las columnas queda el punto medio de la cara.
        /// Conserva la seleccion previa de columnas.
        /// </summary>
        private void BtnPickFace_Click(object sender, RoutedEventArgs e)
        {
            _pickHandler.Pending = DoPickFace;
            _pickEvent.Raise();
        }

        private void DoPickFace(UIApplication app)
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc == null) return;
            var doc = uiDoc.Document;
            try
            {
                Hide();
                var faceRef = uiDoc.Selection.PickObject(ObjectType.Face, Lang.Get("Muro_PromptPickFace"));
                // Returns when the picked reference does not resolve to a Face; the finally block
                // still shows the window again.
                if (!(doc.GetElement(faceRef)?.GetGeometryObjectFromReference(faceRef) is Face face)) return;

                var c1 = CentroDe(doc.GetElement(_col1Id));
                var c2 = CentroDe(doc.GetElement(_col2Id));
                if (c1 == null || c2 == null) return;
                double sx = c2.X - c1.X, sy = c2.Y - c1.Y;
                double sLen = Math.Sqrt(sx * sx + sy * sy);
                // Columns whose centres coincide in plan give no direction, so the side is left
                // unchanged.
                if (sLen < 1e-6) return;

                var bb = face.GetBoundingBox();
                // The centre of the face's UV bounding box is mapped to a model point that stands
                // for the face.
                var uvMid = new UV((bb.Min.U + bb.Max.U) / 2.0, (bb.Min.V + bb.Max.V) / 2.0);
                var mid = face.Evaluate(uvMid);
                // perp is the signed plan distance of that point from the line c1 to c2, measured
                // along the normal (-sy, sx)/sLen. For c1 (0,0), c2 (10,0) and a midpoint at
                // (5,2), the normal is (0,1) and perp is 2, so index 2 (Derecha) is chosen. A perp
                // of zero or less picks index 0, and Centro is never set here.
                double perp = (mid.X - c1.X) * (-sy / sLen) + (mid.Y - c1.Y) * (sx / sLen);
                this.Dispatcher.Invoke(() => CmbLado.SelectedIndex = perp > 0 ? 2 : 0);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex) { Logger.Error(ex, "DoPickFace"); }
            finally
            {
                this.Dispatcher.Invoke(() => { if (!IsVisible) Show(); Activate(); });
            }
        }

        private static XYZ CentroDe(Element e)
        {
            if (e == null) return null;
            // Point-based elements use their location point and others the centre of their
            // bounding box; the result is null when neither exists. The caller uses only X and Y.
            if (e.Location is LocationPoint lp) return lp.Point;
            var bb = e.get_BoundingBox(null);
            return bb == null ? null : (bb.Min + bb.Max) * 0.5;
        }

        // Parsea un texto en metros (acepta coma o punto decimal); si no es valido, fallback.
        private static double ParseMeters(string text, double fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            // Commas become points before an invariant-culture parse, so "1,5" and "1.5" both give
            // 1.5. Text with both separators, such as "1.234,5", fails and returns fallback.
            return double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
        }

        private void BtnGenerar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validation failures show a warning and return before the button is disabled.
                if (!(CmbTipoMuro.SelectedItem is ComboBoxItem itemT) || !(itemT.Tag is ElementId tipoId))
                {
                    Dialogs.ShowWarning(Lang.Get("Muro_SelectWallType"), this.Title, null);
                    return;
                }
                if (!(CmbLado.SelectedItem is ComboBoxItem itemL) || !(itemL.Tag is WallSide lado))
                {
                    Dialogs.ShowWarning(Lang.Get("Muro_SelectSide"), this.Title, null);
                    return;
                }

                // The button stays disabled until OnResult runs, which blocks a second request
                // while one is pending. The catch below enables it again if building or raising
                // the request throws.
                BtnGenerar.IsEnabled = false;
                var p = new WallRequest
                {
                    Column1Id = _col1Id,
                    Column2Id = _col2Id,
                    WallTypeId = tipoId,
                    Side = lado
                };
                if (ChkAlturaCustom?.IsChecked ?? false)
                {
                    p.UseCustomHeight = true;
                    p.CustomHeightMeters = ParseMeters(TxtAltura?.Text, 1.2);
                    // Values under 0.05, such as 0 or -2, are replaced by 1.2, the same default
                    // that empty or unparsable text gets.
                    if (p.CustomHeightMeters < 0.05) p.CustomHeightMeters = 1.2; // guarda contra cero/negativo
                }
                if (ChkAvanzado?.IsChecked ?? false)
                {
                    // Modo avanzado: el usuario fija los niveles del muro directamente, la altura
                    // extra y la profundidad.
                    p.UseAdvanced = true;
                    // A level combo with no selection leaves that id at the request's default.
                    // Extra height and depth are not range-checked, so negative entries pass
                    // through.
                    if (CmbNivelBase?.SelectedItem is ComboBoxItem bItem && bItem.Tag is ElementId bid)
                        p.LevelId = bid;
                    if (CmbNivelTop?.SelectedItem is ComboBoxItem tItem && tItem.Tag is ElementId tid)
                        p.TopLevelId = tid;
                    p.ExtraHeightMeters = ParseMeters(TxtAlturaExtra?.Text, 0.0);
                    p.DepthMeters = ParseMeters(TxtProfundidad?.Text, 0.0);
                }
                // OnResult is passed as the completion callback together with the request, before
                // the event is raised.
                _handler.SetRequest(p, OnResult);
                _externalEvent.Raise();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "BtnGenerar_Click");
                Dialogs.ShowError(string.Format(Lang.Get("Muro_Err_Generic"), ex.Message), Title, null);
                BtnGenerar.IsEnabled = true;
            }
        }

        private void OnResult(WallResult result)
        {
            // The callback is marshalled to the window's dispatcher because it may not arrive on
            // the UI thread. The button is enabled again even when there is no message to show.
            Dispatcher.Invoke(() =>
            {
                BtnGenerar.IsEnabled = true;
                if (string.IsNullOrWhiteSpace(result.Message)) return;
                if (result.Success) Dialogs.ShowInfo(result.Message, Title, null);
                else Dialogs.ShowWarning(result.Message, Title, null);
            });
        }
    }
}
