/*
 * Runs a modeless panel that turns a picked wall or run of elements into a brick layout, then
 * places that layout in the Revit model. Every action that touches the document (picking a target,
 * picking a face, placing) goes into the shared handler's PendingAction and runs when the external
 * event is raised, while the layout itself is computed on the UI side in Create_Click.
 * Create_Click copies the view model and the form controls into the _pending fields, and DoPlace
 * reads the request only from those fields, so form edits made after the click do not change a
 * placement already queued. Catalogue bricks enter the list as entries with no type id and are
 * swapped for a real project type once DoPlace has created their family.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Localization;
using MelmeBex.Models.SmartBrick;
using App.BrickEdges;
using ContractDocuments;
using Addin.BrickPlacement;
using Dialogs = Diagnostics2.Dialogs;
using ErrorLogger = Diagnostics2.ErrorLogger;

namespace MelmeBex.UI.Views.SmartBrick
{
    /// <summary>
    /// Panel that lays out bricks along a picked wall or run and places them in the model.
    /// </summary>
    public partial class SmartBrickWallView : Window
    {
        /// <summary>
        /// The axis and the view model work in metres while Revit model points are in feet:
        /// dividing by this constant turns metres into feet, and multiplying turns feet back into
        /// metres.
        /// </summary>
        const double FeetToMeters = 0.3048;

        readonly UIApplication _uiApp;
        readonly BrickWallViewModel _vm;
        /// <summary>
        /// One handler and one external event serve all three deferred actions; each click sets
        /// PendingAction just before calling Raise.
        /// </summary>
        readonly ExternalActionHandler _handler;
        readonly ExternalEvent _event;

        /// <summary>
        /// Result of the last successful computation, pending the element placement that
        /// happens in an ExternalEvent. Decoupling the two keeps the UI responsive and
        /// keeps every model change inside a Revit transaction.
        /// </summary>
        BrickLayoutResult? _pendingLayout;
        /// <summary>
        /// Request, axis and type id captured in Create_Click; DoPlace returns without placing if
        /// any of them is null, and replaces the type id with the created symbol's id for catalogue
        /// picks.
        /// </summary>
        BrickWallRequest? _pendingRequest;
        WallAxis? _pendingAxis;
        ElementId? _pendingTypeId;
        /// <summary>Wall the panel was bound to when the user picked or opened it on a wall.</summary>
        ElementId? _hostWallId;

        /// <summary>
        /// If the chosen family is a library entry not created in this document yet,
        /// the family materialises on the handler at <see cref="DoPlace"/>; the
        /// placement then continues with the created type as usual.
        /// </summary>
        TipoLadrilloMuro? _pendingCatalogo;
        /// <summary>
        /// The list entry the placement started from; UsarFamiliaCreada and RestaurarCatalogo move
        /// it along with whatever entry they put into Families.
        /// </summary>
        ElementDimensions? _pendingItem;
        /// <summary>
        /// Being a key here is what marks an entry as a catalogue pick with no family yet;
        /// UsarFamiliaCreada removes the key once the family exists.
        /// </summary>
        readonly Dictionary<ElementDimensions, TipoLadrilloMuro> _catalogo = new();

        /// <summary>True once the constructor has finished setting the view up.</summary>
        Boolean _listo;

        /// <summary>
        /// Whether the exposed face gets a tooled joint profile; captured with the rest
        /// of the request and applied on the handler.
        /// </summary>
        Boolean _pendingCaraVista;
        /// <summary>
        /// Host wall id copied in Create_Click only in wall mode; null makes DoPlace build its own
        /// wall around the bricks instead of adding the type to an existing wall.
        /// </summary>
        ElementId? _pendingHostWallId;

        /// <summary>The profiles the panel offers, in the order of the profile combo box.</summary>
        static readonly PerfilJunta[] Perfiles = { PerfilJunta.Concava, PerfilJunta.EnV, PerfilJunta.Rehundida, PerfilJunta.Inclinada, PerfilJunta.Enrasada };
        /// <summary>
        /// Defaults used until Create_Click reads the profile combo and the recess box; the depth
        /// is held in metres.
        /// </summary>
        PerfilJunta _pendingPerfil = PerfilJunta.Concava;
        Double _pendingRehundidoM;

        /// <summary>
        /// hostWallHeightM is used only when both initialAxis and hostWallId are given; an axis
        /// without a host is treated as a free run.
        /// </summary>
        public SmartBrickWallView(UIApplication uiApp, WallAxis? initialAxis = null,
                              ElementId? hostWallId = null, Double hostWallHeightM = 0)
        {
            _uiApp = uiApp;
            InitializeComponent();

            _handler = new ExternalActionHandler();
            _event = ExternalEvent.Create(_handler);
            _vm = new BrickWallViewModel(BondStrategyRegistry.CreatePipeline());
            DataContext = _vm;

            // With no open document, the project type list comes out empty and the catalogue is
            // skipped, so the combo stays empty.
            var doc = _uiApp?.ActiveUIDocument?.Document;

            // Order: types already made here first, then the library. Library entries
            // that are already here would only repeat themselves.
            var yaCreadas = doc != null ? BrickWallBuilder.FindBrickFamilies(doc)
                                        : new List<ElementDimensions>();
            ElementDimensions? ladrillo = null;
            foreach (var f in yaCreadas)
                _vm.Families.Add(f);

            if (doc != null)
            {
                foreach (var t in CatalogoLadrilloMuro.Tipos)
                {
                    // A catalogue type is not listed when FindOrLoadFamilySymbol returns a symbol
                    // for it.
                    if (BrickFamilyFactory.FindOrLoadFamilySymbol(doc, t) != null) continue;
                    // TypeId stays invalid until DoPlace creates the family; the dimensions come
                    // straight from the catalogue type.
                    var item = new ElementDimensions
                    {
                        Display = String.Format(Lang.Get("SmartBrick_DelCatalogo"), t.Nombre, t.Medidas, t.Region),
                        TypeId = ElementId.InvalidElementId,
                        LengthM = t.LargoM, WidthM = t.AnchoM, HeightM = t.AltoM
                    };
                    _catalogo[item] = t;
                    _vm.Families.Add(item);
                    // Remembers the catalogue entry with this key as the default pick for a
                    // project that has no brick types of its own.
                    if (t.Clave == "PE_KK18") ladrillo = item;
                }
            }
            // Selection rule: the first project type if there is one; otherwise the remembered
            // catalogue entry, or the first list entry if that key was not listed. _listo is still
            // false here, so this selection does not fill in the joints.
            if (_vm.Families.Count > 0)
                _vm.SelectedFamily = yaCreadas.Count > 0 ? _vm.Families[0]
                                                        : ladrillo ?? _vm.Families[0];

            // Restore the last settings used.
            try { _vm.RestoreState(BrickSettingsStore.Load()); }
            catch (Exception ex) { ErrorLogger.LogException("SmartBrick", "SmartBrickWallView.SmartBrickWallView", ex); }

            // With a host, its given height is applied and no clearance is measured; without one,
            // AjustarTope may raise the axis top before it is applied.
            if (initialAxis != null)
            {
                // Opened on an existing wall: prefill with its line and height.
                // Without a host the axis is a free run and its top is measured.
                if (hostWallId != null)
                {
                    _hostWallId = hostWallId;
                    _vm.ApplyHostWall(initialAxis, hostWallHeightM);
                }
                else
                {
                    AjustarTope(doc, initialAxis);
                    _vm.ApplyAxis(initialAxis);
                }
            }

            // Modeless dialog: dispose the external event with it, or it leaks in Revit's queue.
            Closed += (_, _) => { try { _event?.Dispose(); } catch (Exception ex) { ErrorLogger.LogException("SmartBrick", "SmartBrickWallView.SmartBrickWallView", ex); } };
            // One localised label per Perfiles entry, in the same order, so SelectedIndex indexes
            // Perfiles directly; setting index 0 fires CmbPerfil_SelectionChanged, which fills the
            // recess box with the concave profile's typical depth.
            CmbPerfil.ItemsSource = Perfiles.Select(p => Lang.Get($"SmartBrick_Perfil_{p}")).ToList();
            CmbPerfil.SelectedIndex = 0;   // Concave
            // Set last, so neither the default selection nor RestoreState overwrites the joint
            // widths through Familia_SelectionChanged.
            _listo = true;                 // Form built: from here on, changing the family fills in its joint
        }

        /// <summary>Fills in the typical depth of the chosen joint profile; a flush joint has none.</summary>
        void CmbPerfil_SelectionChanged(Object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (TxtRehundido == null || CmbPerfil.SelectedIndex < 0) return;  // fires while the XAML is still loading
            var p = Perfiles[CmbPerfil.SelectedIndex];
            // The typical depth is in metres, and multiplying by 1000 gives millimetres: for
            // example 0.0035 m shows as "3.5". The invariant culture makes the point the decimal
            // separator.
            TxtRehundido.Text = (PerfilesJunta.ProfundidadTipica(p) * 1000).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            // The box is disabled for the flush profile, but Create_Click still reads its text.
            TxtRehundido.IsEnabled = p != PerfilJunta.Enrasada;
        }

        /// <summary>
        /// Raises the top of a free run to the clearance measured above its axis, when
        /// that is more than 0.3 above the base and higher than the current top.
        /// </summary>
        static void AjustarTope(Document? doc, WallAxis axis)
        {
            if (doc == null || axis == null) return;
            // Mutates the axis passed in. Example: base 0 and top 2.4; a measured 2.7 raises the
            // top to 2.7, while 0.25 (not more than 0.3 above the base) or 2.2 (below the top)
            // leaves the axis unchanged. With no top yet, any value passing the 0.3 test is taken.
            var tope = OverlapCleaner.MeasureClearanceAlongAxis(doc, axis, 8);
            if (tope.HasValue && tope.Value - axis.BaseZ > 0.3 && (!axis.TopeZ.HasValue || tope.Value > axis.TopeZ.Value))
                axis.TopeZ = tope.Value;
        }

        /// <summary>
        /// Maps a list entry back to its catalogue type, first through _catalogo and then by
        /// matching, case-insensitively, the start of its display text against the family name
        /// BrickFamilyFactory builds for each catalogue type, so project families made from the
        /// catalogue are recognised too; other project types give null.
        /// </summary>
        TipoLadrilloMuro? TipoDe(ElementDimensions? item)
        {
            if (item == null) return null;
            if (_catalogo.TryGetValue(item, out var t)) return t;
            return CatalogoLadrilloMuro.Tipos.FirstOrDefault(c =>
                item.Display.StartsWith(BrickFamilyFactory.BuildFamilyName(c), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Picking a brick from the catalogue fills in its nominal joint.</summary>
        void Familia_SelectionChanged(Object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Does nothing while the constructor or a list swap has _listo cleared, and nothing
            // for project types, which keep the joints the user typed.
            if (!_listo || _vm.SelectedFamily == null) return;
            if (!_catalogo.TryGetValue(_vm.SelectedFamily, out var t)) return;
            // The catalogue joint is in metres: 0.012 becomes 1.2 cm after rounding to one
            // decimal, and both joints get the same value.
            _vm.JointHorizontalCm = Math.Round(t.JuntaM * 100, 1);
            _vm.JointVerticalCm   = Math.Round(t.JuntaM * 100, 1);
        }

        // ---- Picking the target wall ---------------------------------------

        void TitleBar_MouseDown(Object sender, MouseButtonEventArgs e)
        {
            // DragMove needs a left-button press in progress, hence the check; other failures are
            // logged rather than shown.
            if (e.ChangedButton == MouseButton.Left)
                try { DragMove(); }
                catch (Exception ex) { ErrorLogger.LogException("SmartBrick", "SmartBrickWallView.TitleBar_MouseDown", ex); }
        }
        void Close_Click(Object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// The click is prepared on the UI thread but carried out on the handler: the
        /// window must be hidden while the selection runs, and a Revit document cannot
        /// be touched from the UI thread.
        /// </summary>
        void Select_Click(Object sender, RoutedEventArgs e)
        {
            _handler.PendingAction = DoSelectTarget;
            _event.Raise();
        }

        void DoSelectTarget(UIApplication app)
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc == null) return;
            try
            {
                // Hidden so the user can pick in the model; the finally block shows it again on
                // every path, cancel included.
                Hide();
                var refs = uiDoc.Selection.PickObjects(ObjectType.Element, new WallSelectionFilter2(),
                    Lang.Get("SmartBrick_PickPrompt"));
                if (refs == null || refs.Count == 0) return;

                var doc = uiDoc.Document;
                // If any picked element is a wall, the first one wins, the other picks are
                // ignored, and the panel binds to that wall with its own height.
                var wall = refs.Select(r => doc.GetElement(r)).OfType<Wall>().FirstOrDefault();
                if (wall != null)
                {
                    var axisW = BrickWallBuilder.BuildWallAxis(wall);
                    if (axisW == null)
                    {
                        Dialogs.Show(Lang.Get("Btn_SmartBrick"), Lang.Get("SmartBrick_WallAxisInvalid"));
                        return;
                    }
                    _hostWallId = wall.Id;
                    _vm.ApplyHostWall(axisW, BrickWallBuilder.GetWallHeightM(wall));
                    return;
                }
                // With no wall among the picks, a free run needs at least two references to build
                // an axis.
                if (refs.Count < 2)
                {
                    Dialogs.Show(Lang.Get("Btn_SmartBrick"), Lang.Get("SmartBrick_PickAtLeast"));
                    return;
                }
                var axis = BrickWallBuilder.BuildWallAxisFromReferences(doc, refs);
                // A null or near-zero-length axis is dropped without a message, and the previous
                // target stays in place.
                if (axis == null || axis.Length <= 1e-6) return;
                // Clearing the host makes the later placement build its own wall for this run.
                _hostWallId = null;
                AjustarTope(doc, axis);
                _vm.ApplyAxis(axis);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex) { Dialogs.Show(Lang.Get("Btn_SmartBrick"), ex.Message); }
            finally { ShowActivate(); }
        }

        // ---- Picking a face to align the run to ----------------------------

        void PickElementFace_Click(Object sender, RoutedEventArgs e)
        {
            _handler.PendingAction = DoPickElementFace;
            _event.Raise();
        }

        void DoPickElementFace(UIApplication app)
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc == null) return;
            var doc = uiDoc.Document;
            var axis = _vm.Axis;
            // Needs a target first: with no axis, the click does nothing, not even hiding the
            // window.
            if (axis == null) return;

            try
            {
                Hide();
                // The filter receives the X and Y of the axis normal; cancelling the pick lands in
                // the empty OperationCanceledException catch.
                var r = uiDoc.Selection.PickObject(ObjectType.Face,
                    new NormalFacingSelectionFilter(doc, axis.Normal.X, axis.Normal.Y), Lang.Get("SmartBrick_PickElementFace"));
                var element = doc.GetElement(r);
                var face = element?.GetGeometryObjectFromReference(r) as Autodesk.Revit.DB.Face;
                if (face == null) return;

                // The face is sampled at the centre of its UV bounding box, and Evaluate turns
                // that into a model point in feet.
                var box = face.GetBoundingBox();
                var uv = new UV((box.Min.U + box.Max.U) / 2.0, (box.Min.V + box.Max.V) / 2.0);
                var m = face.Evaluate(uv);

                // Signed offset of that point from the axis start, measured along the normal.
                // Example: start X 3 m is 9.8425 ft; a point at X 10.5 ft with normal (1,0) gives
                // 0.6575 ft, so 0.2004 m goes to SetAlignPerp.
                var ox = axis.Start.X / FeetToMeters;
                var oy = axis.Start.Y / FeetToMeters;
                var despls = (m.X - ox) * axis.Normal.X + (m.Y - oy) * axis.Normal.Y;
                _vm.SetAlignPerp(despls * FeetToMeters);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex) { Dialogs.Show(Lang.Get("Btn_SmartBrick"), ex.Message); }
            finally { ShowActivate(); }
        }

        // ---- Creation -------------------------------------------------------

        /// <summary>Localised text for an engine error key; other text passes through.</summary>
        static String TextoDeError(String? error)
        {
            // Only text starting with the engine's error prefix is looked up in Lang; null becomes
            // empty text, and any other message passes through unchanged.
            if (error == null || !error.StartsWith("SmartBrick_Err_", StringComparison.Ordinal))
                return error ?? String.Empty;
            return Lang.Get(error);
        }

        /// <summary>
        /// Computes the layout on the UI side, then hands the placement to the external
        /// event so that every model change runs inside Revit's API context.
        /// </summary>
        async void Create_Click(Object sender, RoutedEventArgs e)
        {
            // The indicator is disposed on every return below, early ones included; the placement
            // itself runs later on the handler and shows its progress through the view model's
            // IsBusy instead.
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                if (_vm.Axis == null)
                {
                    Dialogs.Show(Lang.Get("Btn_SmartBrick"), Lang.Get("SmartBrick_SelectFirst"));
                    return;
                }
                if (_vm.SelectedFamily == null)
                {
                    Dialogs.Show(Lang.Get("Btn_SmartBrick"), Lang.Get("SmartBrick_PickFamily"));
                    return;
                }

                BrickResult<BrickLayoutResult> result;
                // An exception from the computation is shown as its raw message, while an
                // unsuccessful result goes through TextoDeError.
                try { result = await _vm.RunAsync(null, default); }
                catch (Exception ex)
                {
                    Dialogs.Show(Lang.Get("Btn_SmartBrick"), ex.Message);
                    return;
                }

                if (!result.Success)
                {
                    Dialogs.Show(Lang.Get("Btn_SmartBrick"),
                        string.Format(Lang.Get("SmartBrick_ComputeFail"), TextoDeError(result.Error)));
                    return;
                }

                var qty = result.Value.Quantities.TotalBricks;
                // An empty layout stops here, before any settings are saved or placement is
                // queued.
                if (qty == 0) { Dialogs.Show(Lang.Get("Btn_SmartBrick"), Lang.Get("SmartBrick_NoBricks")); return; }

                // Above 20000 bricks the user must confirm, and any answer other than Yes cancels.
                if (qty > 20000)
                {
                    var ok = TaskDialog.Show(Lang.Get("Btn_SmartBrick"), string.Format(Lang.Get("SmartBrick_ManyBricks"), qty),
                                              TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No);
                    if (ok != TaskDialogResult.Yes) return;
                }

                // Remember the settings for the next session; a failure here is only logged.
                try { BrickSettingsStore.Save(_vm.CaptureState()); }
                catch (Exception ex) { ErrorLogger.LogException("SmartBrick", "SmartBrickWallView.Create_Click", ex); }

                // From here the request is frozen into the pending fields; later form changes do
                // not reach DoPlace.
                _pendingLayout   = result.Value;
                _pendingRequest  = _vm.BuildRequest();
                _pendingAxis     = _vm.Axis;
                _pendingTypeId   = _vm.SelectedFamily!.TypeId;
                _pendingItem     = _vm.SelectedFamily;
                // Tooled face joints apply only outside wall mode; the checkbox is ignored when
                // the panel is bound to a host wall.
                _pendingCaraVista = (ChkCaraVista?.IsChecked == true && !_vm.IsWallMode);
                // The index matches Perfiles because the combo was filled from it; with no
                // selection, the V profile is used.
                _pendingPerfil    = CmbPerfil.SelectedIndex >= 0 ? Perfiles[CmbPerfil.SelectedIndex] : PerfilJunta.EnV;
                // The box holds millimetres: a comma becomes a point, then the value is clamped to
                // 0–20 and divided by 1000. For example "3,5" gives 0.0035 m and "25" gives 0.02
                // m. Text that does not parse falls back to the profile's typical depth, already
                // in metres.
                _pendingRehundidoM = Double.TryParse((TxtRehundido?.Text ?? "").Replace(",", "."),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out var cm) ? Math.Max(0, Math.Min(20, cm)) / 1000.0 : PerfilesJunta.ProfundidadTipica(_pendingPerfil);
                // Non-null only for catalogue entries, which tells DoPlace to create the family
                // before placing.
                _pendingCatalogo  = _catalogo.TryGetValue(_vm.SelectedFamily, out var cat) ? cat : null;
                // Only in wall mode is the placement bound to the host wall.
                _pendingHostWallId = _vm.IsWallMode ? _hostWallId : null;
                // IsBusy shows the progress bar and stage text; DoPlace clears it on each of its
                // exits.
                _vm.ProgressValue = 0;
                _vm.ProgressStage = Lang.Get("SmartBrick_ProgPreparing");
                _vm.IsBusy        = true;

                // DoPlace runs on the handler after this method has returned, once Revit takes the
                // raised event.
                _handler.PendingAction = DoPlace;
                _event.Raise();
            }
        }

        void DoPlace(UIApplication app)
        {
            var doc = app.ActiveUIDocument?.Document;
            // A missing document or request ends the attempt with the busy state cleared, so the
            // progress bar does not stay up.
            if (doc == null || _pendingRequest == null || _pendingAxis == null || _pendingTypeId == null)
            {
                _vm.IsBusy = false;
                return;
            }

            // Copied before anything can change _pendingItem, so the catch block can tell whether
            // the entry was swapped during this attempt.
            var legado    = _pendingItem;
            var catalogo = _pendingCatalogo;

            // Every transaction below runs inside this group: Assimilate merges them into one undo
            // step, and a rollback undoes all of them, the created family included.
            using var tg = new TransactionGroup(doc, Lang.Get("SmartBrick_Tx"));
            tg.Start();
            try
            {
                // A catalogue pick has no family in this document until now: created
                // here, on the handler, and the placement continues with it.
                var parte = _pendingCatalogo ?? TipoDe(_pendingItem);
                if (parte != null)
                {
                    _vm.ProgressStage = String.Format(Lang.Get("SmartBrick_CreandoLadrillo"), parte.Nombre);
                    // Lets the new stage text repaint before the family load starts.
                    DoEvents();
                    var simbolo = BrickFamilyFactory.LoadFamilySymbol(app.Application, doc, parte, out var msg);
                    if (simbolo == null)
                    {
                        // Nothing has been placed yet: the group is rolled back and the list entry
                        // stays unchanged.
                        tg.RollBack();
                        _vm.IsBusy = false;
                        Dialogs.Show(Lang.Get("Btn_SmartBrick"), String.Format(Lang.Get("SmartBrick_LadrilloNoCreado"), parte.Nombre, msg));
                        return;
                    }
                    _pendingTypeId = simbolo.Id;
                    // Only a real catalogue entry is swapped in the list for the new project type.
                    if (_pendingCatalogo != null) UsarFamiliaCreada(simbolo, _pendingCatalogo);
                }

                // Checked again against the host, so a placement bound to a wall never gets tooled
                // face joints.
                var caraVista = _pendingCaraVista && _pendingHostWallId == null;
                // Instances of this type before placement, so that only the new ones are processed.
                var previos = MortarJointBuilder.CollectInstanceIdsOfType(doc, _pendingTypeId);
                // PlaceBricks returns how many bricks it placed and writes a text summary into
                // resumen, which is reported on success and on failure; progress goes to
                // OnPlaceProgress.
                var colocados = BrickWallBuilder.PlaceBrickWall(doc, _pendingAxis, _pendingTypeId, _pendingRequest,
                    _pendingHostWallId, out var resumen, OnPlaceProgress);
                var juntaCm        = ""; var carveadosTxt = "";
                var sinRecorte = 0;
                if (colocados > 0)
                {
                    // Subtracting the earlier ids leaves only the bricks of this run, even when
                    // the type already had instances in the model.
                    var nuevos = MortarJointBuilder.CollectInstanceIdsOfType(doc, _pendingTypeId);
                    nuevos.ExceptWith(previos);   // only the bricks just placed
                    // The threshold is 0.88 for a panel request and 0.6 otherwise; the two counts
                    // returned go into the report line.
                    var (completos, carved) = OverlapCleaner.RemoveOverlappingInstances(doc, nuevos,
                        _pendingRequest.Pano != null ? 0.88 : 0.6);
                    if (completos + carved > 0)
                    {
                        // Recount after the cleanup.
                        nuevos = MortarJointBuilder.CollectInstanceIdsOfType(doc, _pendingTypeId);
                        nuevos.ExceptWith(previos);
                        carveadosTxt = String.Format(Lang.Get("SmartBrick_Recorte"), completos, carved);
                    }
                    // The count after cleanup replaces the figure PlaceBricks returned.
                    colocados = nuevos.Count;

                    var pano = _pendingRequest.Pano;
                    if (pano != null)
                    {
                        // With a panel, colocados becomes nuevos.Count plus the returned count,
                        // and the report also shows that count on its own.
                        sinRecorte = BrickGeometry.RemoveOverlappingBricks(doc, nuevos, pano);
                        colocados = nuevos.Count + sinRecorte;
                    }
                    // Example: a horizontal joint of 0.01 gives 0.03, which is raised to the 0.05
                    // floor; 0.02 gives 0.06.
                    var holgura = Math.Max(0.05, 3 * _pendingRequest.JointHorizontal);
                    // Free run: the new bricks go into a wall that WallBuilder builds with the
                    // deferred joint setting. With a host wall, the brick type is only added to
                    // that wall.
                    if (_pendingHostWallId == null)
                    {
                        var deferido = new AjusteJunta
                        {
                            Perfil = caraVista ? _pendingPerfil : PerfilJunta.Enrasada,
                            ProfundidadM = caraVista ? _pendingRehundidoM : 0
                            , JuntaMaxM = holgura
                        };
                        if (pano != null)
                        {
                            // A panel carries its bond into the joint setting and turns any
                            // non-flush profile into the recessed one.
                            deferido.Aparejo = pano.Aparejo;
                            if (deferido.Perfil != PerfilJunta.Enrasada)
                                deferido.Perfil = PerfilJunta.Rehundida;
                        }
                        // Shared parameters are set up before the wall is built.
                        SharedParameterInitializer.EnsureParameters(doc, app);
                        var sd = WallBuilder.BuildWall(doc, _pendingAxis, nuevos, deferido,
                            NombreLadrillo(doc, _pendingTypeId), pano);
                        if (sd.Muro != null)
                        {
                            var est = sd.Mortero;
                            // The mortar line appears in the report only when a joint shape was
                            // created.
                            if (est != null && est.ShapeId != null)
                                juntaCm = String.Format(Lang.Get("SmartBrick_MorteroHecho"),
                                    MortarJointBuilder.BuildJointName(deferido, est.ProfundidadM).ToLowerInvariant(), est.Juntas,
                                    est.LargoM, est.VolumenM3);
                            // A reused wall is noted first, above the mortar line.
                            if (sd.Reutilizado)
                                juntaCm = Lang.Get("SmartBrick_MuroReutilizado") + (juntaCm.Length > 0 ? "\n" + juntaCm : "");
                        }
                    }
                    else
                    {
                        var host = doc.GetElement(_pendingHostWallId) as Wall;
                        if (host != null)
                        {
                            // Changing the model inside the group still needs a transaction of its
                            // own.
                            using var tx = new Transaction(doc, Lang.Get("SmartBrick_Tx"));
                            tx.Start();
                            BrickWallManager.AddTypesToWall(host, new[] { _pendingTypeId }, null);
                            tx.Commit();
                        }
                    }
                }
                tg.Assimilate();

                _vm.IsBusy = false;
                // When nothing was placed, the summary from PlaceBricks is shown as the reason.
                if (colocados <= 0)
                    Dialogs.Show(Lang.Get("Btn_SmartBrick"), string.Format(Lang.Get("SmartBrick_NotGenerated"), resumen));
                else
                {
                    var bond = BondStrategyRegistry.FindStrategy(_pendingRequest.Bond);
                    // Panel report: the count, the localised pattern, the panel thickness times
                    // 100 and the panel removal count. Otherwise: the count, the bond name (or the
                    // enum text when no strategy matches), the wall thickness times 100 and the
                    // number of courses.
                    var informe = _pendingRequest.Pano != null
                        ? String.Format(Lang.Get("SmartBrick_DonePano"), colocados,
                            Lang.Get("SmartBrick_Patron_" + _pendingRequest.Patron), _pendingRequest.Pano.Espesor * 100, sinRecorte)
                        : String.Format(Lang.Get("SmartBrick_Done"), colocados, bond != null ? bond.Nombre : _pendingRequest.Bond.ToString(),
                                        (_pendingLayout?.EspesorMuroM ?? 0) * 100, _pendingLayout?.CoursesList.Count ?? 0);

                    if (carveadosTxt.Length > 0) informe += "\n" + carveadosTxt;
                    if (juntaCm.Length > 0)      informe += "\n" + juntaCm;
                    if (!String.IsNullOrEmpty(resumen))     informe += "\n\n" + resumen;
                    Dialogs.Show(Lang.Get("Btn_SmartBrick"), informe);
                }
            }
            catch (Exception ex)
            {
                // Rolls back only a group that is still open, so a group already ended is not
                // touched again.
                if (tg.HasStarted() && !tg.HasEnded()) tg.RollBack();
                // Put the catalogue entry back if it was replaced by a family created in this attempt.
                if (catalogo != null && legado != null && _pendingItem != legado)
                    RestaurarCatalogo(legado, catalogo);
                _vm.IsBusy = false;
                Dialogs.Show(Lang.Get("Btn_SmartBrick"), string.Format(Lang.Get("SmartBrick_PlaceError"), ex.Message));
            }
        }

        /// <summary>Family name of the type without the library prefix.</summary>
        static String NombreLadrillo(Document doc, ElementId tipo)
        {
            // Gives empty text when the id is not a FamilySymbol or has no family.
            var nombre = (doc.GetElement(tipo) as FamilySymbol)?.Family?.Name ?? String.Empty;
            // The prefix test ignores case and trims what remains, so "CJ_Ladrillo A 24" becomes
            // "A 24".
            return nombre.StartsWith("CJ_Ladrillo ", StringComparison.OrdinalIgnoreCase)
                ? nombre.Substring("CJ_Ladrillo ".Length).Trim() : nombre;
        }

        void RestaurarCatalogo(ElementDimensions item, TipoLadrilloMuro t)
        {
            // Puts the catalogue item back in the slot of the entry that replaced it, or appends
            // it when that entry is no longer in the list.
            var idx = _pendingItem != null ? _vm.Families.IndexOf(_pendingItem) : -1;
            var listo = _listo;
            // Cleared during the swap so Familia_SelectionChanged does not overwrite the joints
            // the user typed.
            _listo = false;
            if (idx >= 0) _vm.Families[idx] = item; else _vm.Families.Add(item);
            // Registering the item again makes the next Create start the family creation again.
            _catalogo[item] = t;
            _vm.SelectedFamily = item;
            _listo = listo;
            _pendingItem = item;
            _pendingCatalogo = t;
        }

        void UsarFamiliaCreada(FamilySymbol simbolo, TipoLadrilloMuro t)
        {
            // Without a starting entry there is nothing to replace.
            if (_pendingItem == null) return;
            var item = new ElementDimensions
            {
                Display = $"{simbolo.Family?.Name} · {simbolo.Name}",
                TypeId = simbolo.Id,
                LengthM = t.LargoM, WidthM = t.AnchoM, HeightM = t.AltoM
            };
            var idx = _vm.Families.IndexOf(_pendingItem);
            // Once the old key is dropped, later picks of this entry are treated as a project
            // type.
            _catalogo.Remove(_pendingItem);
            var listo = _listo;
            _listo = false;
            // If the old entry is not found, the new one goes to the top, where project types are
            // listed.
            if (idx >= 0) _vm.Families[idx] = item; else _vm.Families.Insert(0, item);
            _vm.SelectedFamily = item;
            _listo = listo;
            _pendingItem = item;
            _pendingCatalogo = null;   // already in the project
        }

        /// <summary>Reports placement progress to the panel between stages.</summary>
        void OnPlaceProgress(Double fraction, String stage)
        {
            // For example 0.42 shows as 42; fractions outside 0–1 are held at 0 or 100.
            _vm.ProgressValue = Math.Max(0, Math.Min(100, fraction * 100));
            // An unknown stage key keeps the current text.
            _vm.ProgressStage = stage switch
            {
                "prep"   => Lang.Get("SmartBrick_ProgPreparing"),
                "place"  => Lang.Get("SmartBrick_ProgPlacing"),
                "fit"    => Lang.Get("SmartBrick_ProgFitting"),
                "carve"  => Lang.Get("SmartBrick_ProgCarving"),
                "done"   => Lang.Get("SmartBrick_ProgDone"),
                _        => _vm.ProgressStage
            };
            DoEvents();
        }

        /// <summary>
        /// The handler works on Revit's thread while the progress bar lives on the UI;
        /// pushing a frame of our own lets the dispatcher repaint in between.
        /// </summary>
        static void DoEvents()
        {
            // The frame ends when this Background-priority callback runs, after higher-priority
            // work such as rendering has been processed.
            var frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new System.Windows.Threading.DispatcherOperationCallback(f =>
                {
                    ((System.Windows.Threading.DispatcherFrame)f).Continue = false;
                    return null;
                }), frame);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Shows the window again after a pick and brings it to the front.
        /// </summary>
        void ShowActivate()
        {
            // Show is called only when the window is hidden, then Activate brings it forward;
            // errors are logged, not shown.
            try { if (!IsVisible) Show(); Activate(); }
            catch (Exception ex) { ErrorLogger.LogException("SmartBrick", "SmartBrickWallView.ShowActivate", ex); }
        }
    }
}
