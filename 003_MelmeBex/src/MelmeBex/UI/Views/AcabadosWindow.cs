/*
 * Drives a modeless finishes dialog. The constructor reads floor, wall and ceiling types and
 * materials from the active document, fills every list, preselects thin finishes by keyword and
 * snapshots each list for type-to-search filtering. The selection lives in either _selectedRooms
 * or _caras, and PorCaras decides which one BuildParameters and BtnQuitar_Click send. Modelling
 * goes through the injected FinishPlanHandler and its ExternalEvent, which report back to
 * OnModelingComplete; removal and re-picking go through _acciones instead. Ocupado locks the three
 * command buttons until the matching callback unlocks them, and a success collapses the window
 * into a status bar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ContractDocuments;
using Finishes;

namespace MelmeBex.UI.Views
{
    public partial class AcabadosWindow : Window
    {
        #region Fields

        /// <summary>
        /// Captured once in the constructor. _doc is the document that was active when the window
        /// opened, and it is the one LoadData and BtnModelar_Click use. BtnQuitar_Click re-reads
        /// the active document at run time instead.
        /// </summary>
        private readonly UIApplication _uiApp;
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;
        /// <summary>
        /// _engine only supplies the type lists in LoadData; removal builds its own
        /// RoomFinishBuilder inside the posted callback.
        /// </summary>
        private readonly RoomFinishBuilder _engine;
        /// <summary>
        /// BtnModelar_Click loads the handler with Initialize and only then calls Raise on the
        /// event, so the handler already holds the parameters when the event is queued; keep that
        /// order.
        /// </summary>
        private readonly FinishPlanHandler _modelingHandler;
        private readonly ExternalEvent _modelingEvent;

        /// <summary>
        /// Filled by LoadData. Each type's ElementId becomes the Tag of its ComboBoxItem, and that
        /// Tag is what BuildParameters reads back.
        /// </summary>
        private List<FloorType> _floorTypes = new List<FloorType>();
        private List<WallType> _wallTypes = new List<WallType>();
        private List<CeilingType> _ceilingTypes = new List<CeilingType>();

        /// <summary>
        /// Habitaciones seleccionadas
        /// </summary>
        private List<Room> _selectedRooms = new List<Room>();

        /// <summary>
        /// Caras elegidas a mano (un ambiente compuesto de muebles). Vacía = modo habitación.
        /// </summary>
        private List<Reference> _caras = new List<Reference>();

        /// <summary>Cuántas caras caen en cada uno de los tres grupos.</summary>
        private (int muros, int pisos, int techos) _orientaciones;

        /// <summary>Si se trabaja eligiendo caras en vez de habitaciones.</summary>
        private bool PorCaras => _caras.Count > 0;

        // Dictionary to store original items for each ComboBox (needed for filtering)
        private readonly Dictionary<ComboBox, List<ComboBoxItemData>> _originalComboBoxItems = new Dictionary<ComboBox, List<ComboBoxItemData>>();
        
        // Flag to prevent recursion during filtering
        private bool _isFilteringComboBox = false;
        
        // Collapse state
        private bool _isCollapsed = false;
        /// <summary>
        /// Height restored by ExpandWindow. It starts at the XAML height of 750 and is overwritten
        /// with the live Height every time CollapseWindow runs.
        /// </summary>
        private double _expandedHeight = 750;

        /// <summary>
        /// Queue for Revit work outside the modelling handler: removing finishes and picking rooms
        /// or faces. Its callbacks receive a UIApplication and return to the window through
        /// Dispatcher.Invoke.
        /// </summary>
        private readonly ExternalEventDispatcher _acciones;

        #endregion

        #region Constructor

        /// <summary>
        /// Order matters: InitializeComponent creates the named controls before LoadData fills them
        /// and EnlazarCasillas binds checkboxes to them. A null uiApp, handler or event throws
        /// ArgumentNullException. A null ActiveUIDocument is not checked and fails at
        /// _uiDoc.Document.
        /// </summary>
        public AcabadosWindow(
            UIApplication uiApp,
            FinishPlanHandler handler,
            ExternalEvent modelingEvent)
        {
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());

            Title = MelmeBex.Localization.Lang.Get("Acabados_Title");

            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            _uiDoc = _uiApp.ActiveUIDocument;
            _doc = _uiDoc.Document;
            _engine = new RoomFinishBuilder(_doc, _uiDoc);
            _modelingHandler = handler ?? throw new ArgumentNullException(nameof(handler));
            _modelingEvent = modelingEvent ?? throw new ArgumentNullException(nameof(modelingEvent));
            _acciones = new ExternalEventDispatcher();

            // LoadData catches its own exceptions and shows them, so the window still opens, with
            // empty lists, when reading types fails.
            LoadData();
            EnlazarCasillas();
        }

        /// <summary>
        /// Created by the field initializer before the constructor body runs, so it exists when
        /// EnlazarCasillas is called.
        /// </summary>
        private readonly CheckBoxBinder _casillas = new CheckBoxBinder();

        /// <summary>
        /// Cada casilla enciende o apaga su propia lista.
        /// </summary>
        private void EnlazarCasillas()
        {
            // Each call ties a checkbox to the controls listed after it; the enable rule itself
            // lives in CheckBoxBinder.
            _casillas.Activa(ChkTarrajeo, CmbTarrajeo);
            _casillas.Activa(ChkPastaMural, CmbPastaMural);
            _casillas.Activa(ChkPintura, CmbPintura);
            _casillas.Activa(ChkSellador, CmbSellador);
            _casillas.Activa(ChkZocalo, TxtZocaloAltura, CmbZocaloDiseno, CmbZocalo, CmbZocaloMaterial);
            _casillas.Activa(ChkContrapiso, CmbContrapiso);
            _casillas.Activa(ChkPegamento, CmbPegamento);
            _casillas.Activa(ChkCeramica, CmbCeramica);
            _casillas.Activa(ChkCieloRaso, TxtCieloRasoOffset, CmbCieloRaso);
            _casillas.Activa(ChkTarrajeoTecho, CmbTarrajeoTecho);
            _casillas.Activa(ChkPastaTecho, CmbPastaTecho);
            _casillas.Activa(ChkSelladorTecho, CmbSelladorTecho);
            _casillas.Activa(ChkPinturaTecho, CmbPinturaTecho);
            // The ceiling master checkbox controls the four ceiling layer checkboxes, and those
            // control their own lists above, which gives a two-level chain.
            _casillas.Activa(ChkAcabadosTecho, ChkTarrajeoTecho, ChkPastaTecho, ChkSelladorTecho, ChkPinturaTecho);
            _casillas.Activa(ChkMoldura, TxtMolduraTamano, CmbMolduraDiseno, CmbMolduraMaterial);
        }

        /// <summary>
        /// Constructor con habitaciones pre-seleccionadas
        /// </summary>
        public AcabadosWindow(
            UIApplication uiApp,
            FinishPlanHandler handler,
            ExternalEvent modelingEvent,
            List<Element> preSelectedRooms)
            : this(uiApp, handler, modelingEvent)
        {
            // Non-Room elements and rooms with zero area are dropped. If nothing is left, the
            // window starts in room mode with no rooms selected.
            if (preSelectedRooms != null && preSelectedRooms.Count > 0)
            {
                _selectedRooms = preSelectedRooms
                    .OfType<Room>()
                    .Where(r => r.Area > 0)
                    .ToList();
            }

            // Called even without a preselection, so the mode button gets its text and the cards
            // get their enabled state.
            ActualizarSeleccion();
        }

        /// <summary>
        /// Refresca el resumen según el modo activo
        /// </summary>
        private void ActualizarSeleccion()
        {
            // In face mode the summary shows the face count and the wall/floor/ceiling split from
            // _orientaciones. In room mode with no rooms, the summary text is left as it was.
            if (PorCaras)
            {
                TxtHabitacionesInfo.Text = $"{MelmeBex.Localization.Lang.Get("Acabados_CarasTitulo")} · " +
                    string.Format(MelmeBex.Localization.Lang.Get("Acabados_CarasDetalle"), _caras.Count, _orientaciones.muros, _orientaciones.pisos, _orientaciones.techos);
                TxtHabitacionesInfo.SetResourceReference(TextBlock.ForegroundProperty, "MacOSGreen");
                BtnModo.Content = MelmeBex.Localization.Lang.Get("Acabados_BtnPorHabitacion");
                BtnModo.ToolTip = MelmeBex.Localization.Lang.Get("Acabados_BtnPorHabitacion_Tip");
            }
            else
            {
                if (_selectedRooms.Any())
                {
                    TxtHabitacionesInfo.Text = string.Format(MelmeBex.Localization.Lang.Get("Acabados_RoomsSelected"), _selectedRooms.Count);
                    TxtHabitacionesInfo.SetResourceReference(TextBlock.ForegroundProperty, "MacOSGreen");
                }
                BtnModo.Content = MelmeBex.Localization.Lang.Get("Acabados_BtnPorCaras");
                BtnModo.ToolTip = MelmeBex.Localization.Lang.Get("Acabados_BtnPorCaras_Tip");
            }

            // Un ambiente compuesto no tiene horizontales ni verticales enteras:
            // cada sección cae en su grupo.
            bool hayMuros = !PorCaras || (_orientaciones.muros > 0);
            bool hayTechos = !PorCaras || (_orientaciones.techos > 0);
            // Every card is enabled in room mode. In face mode a card is enabled only when at
            // least one picked face fell in its group; for example, counts (3,2,0) enable the wall
            // and floor cards and disable the ceiling group and the cielo raso card.
            CardMuros.IsEnabled = hayMuros;
            GrupoMoldura.IsEnabled = hayMuros;
            CardPisos.IsEnabled = !PorCaras || (_orientaciones.pisos > 0);
            GrupoTecho.IsEnabled = hayTechos;
            CardCielo.IsEnabled = hayTechos;
            CardVigas.IsEnabled = !PorCaras;// las vigas se clasifican siempre desde la habitación
        }

        /// <summary>
        /// Bloquea los comandos mientras Revit calcula, para no encolar acciones
        /// sobre una selección que está cambiando.
        /// </summary>
        private void Ocupado(bool ocupado)
        {
            // Only the command buttons are toggled; the option cards stay editable while Revit
            // works.
            BtnModelar.IsEnabled = !ocupado;
            BtnQuitar.IsEnabled = !ocupado;
            BtnModo.IsEnabled = !ocupado;
        }

        /// <summary>
        /// Quita los acabados de la selección.
        /// </summary>
        private void BtnQuitar_Click(object sender, RoutedEventArgs e)
        {
            // Room mode needs at least one room. Face mode always has at least one face, because
            // PorCaras is true only then.
            if (_selectedRooms.Count == 0 && !PorCaras)
            {
                ShowWarning(MelmeBex.Localization.Lang.Get("Acabados_MustSelectRoom"));
                return;
            }

            // The request is built on the UI thread as new lists, so later changes to
            // _selectedRooms or _caras do not reach it. In face mode the room list is sent empty
            // and only the faces count.
            var seleccion = new FinishParameters
            {
                SelectedRoomIds = PorCaras ? new List<ElementId>() : _selectedRooms.Select(r => r.Id).ToList(),
                Caras = _caras.ToList()
            };

            Ocupado(true);

            // The callback runs later through the dispatcher queue and re-reads the document from
            // the app at that time, rather than using _doc.
            _acciones.Post(app =>
            {
                var doc = app.ActiveUIDocument?.Document;

                FinishCheckResult r;
                // A missing active document becomes a failure result, so the window is still
                // unlocked below.
                if (doc == null)
                {
                    r = FinishCheckResult.Failure(MelmeBex.Localization.Lang.Get("Common_NoDocument"));
                }
                else
                {
                    using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
                    {
                        // A fresh builder on the current document, with no UIDocument, does the
                        // removal; the using block closes the busy indicator when ReplaceFinishes
                        // returns.
                        r = new RoomFinishBuilder(doc, null).ReplaceFinishes(seleccion);
                    }
                }
                // All UI work is sent back to the window's thread.
                Dispatcher.Invoke(() =>
                {
                    if (!IsLoaded) return;// la ventana se cerró mientras Revit trabajaba

                    Ocupado(false);
                    // Success collapses the window to the status bar with the result message and
                    // an empty summary line; failure keeps the window open and shows a warning.
                    if (r.Success)
                        CollapseWindow(r.Message, string.Empty);
                    else
                        ShowWarning(r.Message);
                });
            });
        }

        /// <summary>
        /// Cambia entre trabajar por habitación y eligiendo caras, y pasa a elegir.
        /// La ventana desaparece del modelo mientras Revit opera por detrás; vuelve sola.
        /// </summary>
        private void BtnModo_Click(object sender, RoutedEventArgs e)
        {
            // The target mode is fixed before posting. The button always switches away from the
            // current mode, so a click in face mode starts a room pick.
            bool aCaras = !PorCaras;
            Ocupado(true);

            _acciones.Post(app =>
            {
                var udoc = app.ActiveUIDocument;
                // Without an active document nothing is picked: the buttons are unlocked and the
                // window is never hidden.
                if (udoc == null)
                {
                    Dispatcher.Invoke(() => Ocupado(false));
                    return;
                }

                // The window is hidden so the user can pick in the model view. The finally block
                // brings it back whether the pick returns or throws.
                Hide();
                try
                {
                    if (aCaras)
                    {
                        var caras = WallSelection.PickReferences(
                            udoc, MelmeBex.Localization.Lang.Get("Acabados_ElegirCaras"));
                        // An empty pick keeps the previous mode and selection, so cancelling a
                        // face pick leaves the rooms selected.
                        if (caras.Count > 0)
                        {
                            _caras = caras;
                            // The counts are recomputed from the new faces. They decide which
                            // cards are enabled and which flags BuildParameters clears.
                            _orientaciones = WallSelection.CountByOrientation(udoc.Document, caras);
                        }
                    }
                    else
                    {
                        // Room picking is done by the command class; non-room elements and
                        // zero-area rooms are dropped, as in the preselection constructor.
                        var rooms = MelmeBex.Commands.Acabados.PushButton.ElegirHabitaciones(udoc)
                                        .OfType<Room>().Where(r => r.Area > 0).ToList();
                        // Only a non-empty room pick leaves face mode. Clearing _caras is what
                        // turns PorCaras false, and default resets all three counts to zero.
                        if (rooms.Count > 0)
                        {
                            _selectedRooms = rooms;
                            _caras = new List<Reference>();
                            _orientaciones = default;
                        }
                    }
                }
                finally
                {
                    // Runs on the UI thread: shows the window again, brings it to the front,
                    // unlocks the buttons, and refreshes the labels and cards for whichever mode
                    // is now active.
                    Dispatcher.Invoke(() =>
                    {
                        Show();
                        Activate();
                        Ocupado(false);
                        ActualizarSeleccion();
                    });
                }
            });
        }

        #endregion

        #region Data Loading

        /// <summary>Llena las listas de diseños de zócalo y moldura y las de materiales.</summary>
        private void PopulatePerfiles()
        {
            // The design lists hold localized labels with the design enum value in Tag, which
            // DisenoDeZocalo and DisenoDeMoldura read back. The material lists hold material names
            // with their ElementId.
            CmbZocaloDiseno.Items.Clear();
            foreach (var (dis, clave) in MoldingProfiles.Zocalos)
                CmbZocaloDiseno.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = MelmeBex.Localization.Lang.Get(clave), Tag = dis });

            CmbMolduraDiseno.Items.Clear();
            foreach (var (dis, clave) in MoldingProfiles.Molduras)
                CmbMolduraDiseno.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = MelmeBex.Localization.Lang.Get(clave), Tag = dis });

            // All materials in the document, sorted by name. The same list fills both material
            // combos, and each combo gets its own ComboBoxItem objects.
            var materiales = new FilteredElementCollector(_doc).OfClass(typeof(Material))
                                .Cast<Material>().OrderBy(m => m.Name).ToList();
            foreach (var cmb in new[] { CmbZocaloMaterial, CmbMolduraMaterial })
            {
                cmb.Items.Clear();
                foreach (var m in materiales)
                    cmb.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = m.Name, Tag = m.Id });
            }

            // El zócalo se resuelve por material. Por defecto: de madera.
            bool hayMadera = SeleccionarPorNombre(CmbZocaloMaterial, "madera", "wood", "roble", "nogal", "cedro", "parquet", "pino");
            // Keywords are tried in order, so a name containing "yeso" wins over one containing
            // "madera". The molding list falls back to wood names only when nothing plaster-like
            // matches, and it is left unselected if nothing matches at all.
            SeleccionarPorNombre(CmbMolduraMaterial, "yeso", "gypsum", "escayola", "moldura", "drywall", "madera", "wood");

            // The starting skirting design depends on whether a wood material was found: the entry
            // at index 2 of MoldingProfiles.Zocalos if one was, otherwise index 0.
            CmbZocaloDiseno.SelectedIndex = hayMadera ? 2 : 0;
            CmbMolduraDiseno.SelectedIndex = 0;

            // The handler is attached after the starting SelectedIndex is set, so AlternarZocalo
            // is called directly next to match the visible list to the starting design.
            CmbZocaloDiseno.SelectionChanged += (s, e) => AlternarZocalo();
            AlternarZocalo();
        }

        /// <summary>
        /// Busca el primer elemento cuyo nombre contenga alguna de las claves,
        /// ignorando mayúsculas y diacríticos. Si no hay ninguno, la lista queda sin selección.
        /// </summary>
        private static bool SeleccionarPorNombre(System.Windows.Controls.ComboBox cmb, params string[] claves)
        {
            // The outer loop is the keyword and the inner loop the item, so keyword priority beats
            // list order. With claves ("madera", "wood"), an item "Madera pino" at index 5 is
            // chosen over "Wood Oak" at index 0.
            foreach (string clave in claves)
            {
                string k = Normalizar(clave);
                for (int i = 0; i < cmb.Items.Count; i++)
                {
                    if (!(cmb.Items[i] is System.Windows.Controls.ComboBoxItem it)) continue;
                    if (Normalizar(it.Content?.ToString()).Contains(k))
                    {
                        cmb.SelectedIndex = i;
                        return true;
                    }
                }
            }
            // No match clears the selection, and GetComboBoxTag then reports null.
            cmb.SelectedIndex = -1;
            return false;
        }

        /// <summary>Diseño de zócalo elegido</summary>
        private SkirtingDesign DisenoDeZocalo()
            => CmbZocaloDiseno.SelectedItem is System.Windows.Controls.ComboBoxItem it && it.Tag is SkirtingDesign dis
                ? dis : SkirtingDesign.Capa;

        /// <summary>Diseño de moldura elegido</summary>
        private MoldingDesign DisenoDeMoldura()
            => CmbMolduraDiseno.SelectedItem is System.Windows.Controls.ComboBoxItem it && it.Tag is MoldingDesign dis
                ? dis : default(MoldingDesign);

        /// <summary>
        /// Muestra la lista de tipos o la de materiales según el diseño de zócalo elegido.
        /// </summary>
        private void AlternarZocalo()
        {
            // Any design other than Capa counts as solid: it shows the material list and hides the
            // wall-type list. This matches ValidateParameters, which requires a type only for
            // Capa.
            bool macizo = DisenoDeZocalo() != SkirtingDesign.Capa;
            CmbZocalo.Visibility = macizo ? Visibility.Collapsed : Visibility.Visible;
            CmbZocaloMaterial.Visibility = macizo ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Lee un campo numérico en centímetros con "." o "," decimal. Si está vacío
        /// o no se entiende, devuelve el valor por defecto.
        /// </summary>
        private static double Centimetros(string texto, double porDefecto)
        {
            // Commas become dots before parsing with the invariant culture, so "8,5" and "8.5"
            // both give 8.5. Null or unreadable text returns porDefecto. No range check is done
            // here.
            return double.TryParse(texto?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : porDefecto;
        }

        /// <summary>
        /// Loads all required data from Revit
        /// </summary>
        private void LoadData()
        {
            // Order matters: type lists first, then the combos, then
            // InitializeSearchableComboBoxes takes the search snapshots. The "from wall" entries
            // inserted by OfrecerDesdeMuro survive search restores only because they are added
            // before the snapshot.
            try
            {
                // Load floor types
                _floorTypes = _engine.GetFloorTypes();
                _wallTypes = _engine.GetWallTypes();
                _ceilingTypes = _engine.GetCeilingTypes();

                // Populate all ComboBoxes
                PopulateFloorComboBoxes();
                PopulateWallComboBoxes();
                PopulateCeilingComboBoxes();
                PopulatePerfiles();
                InitializeSearchableComboBoxes();
            }
            catch (Exception ex)
            {
                // One catch covers every step, so a failure in an early step leaves the later
                // lists empty and their search snapshots unsaved.
                ShowError($"Error cargando datos: {ex.Message}");
            }
        }

        /// <summary>
        /// Populates floor-related ComboBoxes
        /// </summary>
        private void PopulateFloorComboBoxes()
        {
            // The four ceiling layer lists are filled with floor types, not ceiling types,
            // together with the three floor layers.
            var floorCombos = new[] { CmbContrapiso, CmbPegamento, CmbCeramica,
                                      CmbTarrajeoTecho, CmbPastaTecho, CmbSelladorTecho, CmbPinturaTecho };

            foreach (var cmb in floorCombos)
            {
                cmb.Items.Clear();
                foreach (var ft in _floorTypes)
                {
                    cmb.Items.Add(new ComboBoxItem
                    {
                        Content = ft.Name,
                        Tag = ft.Id
                    });
                }
                // Index 0 is only a provisional pick; AutoSelectByName below replaces it or clears
                // it to -1.
                if (cmb.Items.Count > 0) 
                    cmb.SelectedIndex = 0;
            }

            // Capas de techo: si no hay un tipo adecuado, se ofrece tomar el del muro.
            if (!AutoSelectByName(CmbTarrajeoTecho, MaxCmMuro, "tarrajeo techo", "tarrajeo cielo", "tarrajeo", "terrajeo")) OfrecerDesdeMuro(CmbTarrajeoTecho);
            // Each ceiling layer tries its keywords with the MaxCmMuro cap. When nothing fits, the
            // "from wall" sentinel is inserted at the top and selected.
            if (!AutoSelectByName(CmbPastaTecho, MaxCmMuro, "pasta techo", "pasta", "empaste")) OfrecerDesdeMuro(CmbPastaTecho);
            if (!AutoSelectByName(CmbSelladorTecho, MaxCmMuro, "sellador techo", "sellador", "imprim", "sealer")) OfrecerDesdeMuro(CmbSelladorTecho);
            if (!AutoSelectByName(CmbPinturaTecho, MaxCmMuro, "pintura techo", "pintura cielo", "pintura")) OfrecerDesdeMuro(CmbPinturaTecho);

            // Auto-select appropriate types for floors
            AutoSelectByName(CmbContrapiso, MaxCmPiso, new[] { "contrapiso", "falso piso" });
            // Floor layers accept types up to MaxCmPiso. On no match they stay unselected; no
            // sentinel is offered.
            AutoSelectByName(CmbPegamento, MaxCmPiso, new[] { "pegamento" });
            AutoSelectByName(CmbCeramica, MaxCmPiso, new[] { "ceramic", "porcel" });
        }

        /// <summary>
        /// Caps in centimeters, compared against EspesorCm both during preselection and in
        /// ValidateParameters.
        /// </summary>
        private const double MaxCmMuro = 5.0;   // tarrajeo, pasta, sellador y pintura son capas delgadas
        private const double MaxCmPiso = 25.0;  // contrapiso, pegamento y porcelanatos se cuentan en cm

        /// <summary>
        /// Selecciona el primer acabado razonable de cada grupo de la lista.
        /// Solo se acepta lo que cabe en puesto de acabado (≤ maxCm): si no,
        /// cae en un tabique del cargador y el muro sale con ese grueso.
        /// </summary>
        private bool AutoSelectByName(ComboBox cmb, double maxCm, params string[] claves)
        {
            // Same keyword-first search as SeleccionarPorNombre, but a name match is skipped
            // unless its type thickness is above 0 and at most maxCm. With maxCm 5, a matching
            // wall type 20 cm wide is passed over, and a later one 1.5 cm wide is chosen.
            foreach (var key in claves)
            {
                string k = Normalizar(key);
                for (int i = 0; i < cmb.Items.Count; i++)
                {
                    if (!(cmb.Items[i] is ComboBoxItem it)) continue;
                    if (!Normalizar(it.Content?.ToString()).Contains(k)) continue;

                    double cm = EspesorCm(it.Tag);
                    // A thickness of 0 also covers non-ElementId tags, types without a compound
                    // structure and lookup errors, so the sentinel and types that cannot be
                    // measured are never auto-selected.
                    if (cm <= 0 || cm > maxCm) continue;// sigue buscando un acabado más fino

                    cmb.SelectedIndex = i;
                    return true;
                }
            }
            cmb.SelectedIndex = -1;// mejor vacía que un tabique
            return false;
        }

        /// <summary>Valor centinela del "el techo toma lo que tenga el muro".</summary>
        private const string DesdeMuro = "DESDE_MURO";

        /// <summary>
        /// Agrega al inicio de la lista la opción de tomar el tipo de la capa de muro
        /// y la deja elegida.
        /// </summary>
        private void OfrecerDesdeMuro(ComboBox cmb)
        {
            // Its Tag is a string, so GetComboBoxTag returns null for it and EspesorCm gives 0.
            // BuildParameters reads the sentinel through EsDesdeMuro instead.
            cmb.Items.Insert(0, new ComboBoxItem { Content = MelmeBex.Localization.Lang.Get("Acabados_TechoDesdeMuro"), Tag = DesdeMuro });
            cmb.SelectedIndex = 0;
        }

        /// <summary>
        /// Compares the selected Tag with the sentinel string using Equals, so an ElementId Tag or
        /// no selection returns false.
        /// </summary>
        private static bool EsDesdeMuro(ComboBox cmb)
            => cmb.SelectedItem is ComboBoxItem it && DesdeMuro.Equals(it.Tag);

        /// <summary>Texto en minúscula, sin tildes, espacios ni signos: "Cristalería" casaría con "cristaleria".</summary>
        private static string Normalizar(string? texto)
        {
            if (string.IsNullOrEmpty(texto)) return string.Empty;
            var sb = new System.Text.StringBuilder(texto.Length);
            // FormD splits an accented letter into its base letter plus a combining mark. The mark
            // is neither a letter nor a digit, so the filter below drops it along with spaces and
            // punctuation: "Contra-Zócalo 1" becomes "contrazocalo1".
            var d = texto.Normalize(System.Text.NormalizationForm.FormD);
            for (int i = 0; i < d.Length; i++)
            {
                char c = d[i];
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>Grosor del tipo en centímetros (0 si no lo tiene)</summary>
        private double EspesorCm(object? tag)
        {
            // Only ElementId tags are measured; anything else, the sentinel string included,
            // returns 0.
            if (!(tag is ElementId id)) return 0;
            try
            {
                var e = _doc.GetElement(id);
                // Wall types use their Width, and floor types the total width of their compound
                // structure (0 when there is none). Every other element, ceiling types included,
                // measures 0.
                double pies = e switch
                {
                    Autodesk.Revit.DB.WallType w => w.Width,
                    Autodesk.Revit.DB.FloorType f => f.GetCompoundStructure()?.GetWidth() ?? 0,
                    _ => 0
                };
                // Revit lengths are in feet and 30.48 converts them to cm; for example, 0.05 ft
                // gives 1.524 cm. Lookup errors are logged and give 0, so they never raise a
                // thickness warning.
                return pies * 30.48;
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "AcabadosWindow.EspesorCm", ex); return 0; }
        }

        /// <summary>
        /// Populates wall-related ComboBoxes
        /// </summary>
        private void PopulateWallComboBoxes()
        {
            // Every wall layer list shows every wall type, and each list gets its own ComboBoxItem
            // objects.
            var wallCombos = new[] { CmbTarrajeo, CmbPastaMural, CmbPintura, CmbSellador };

            foreach (var cmb in wallCombos)
            {
                cmb.Items.Clear();
                foreach (var wt in _wallTypes)
                {
                    cmb.Items.Add(new ComboBoxItem
                    {
                        Content = wt.Name,
                        Tag = wt.Id
                    });
                }
                if (cmb.Items.Count > 0) 
                    cmb.SelectedIndex = 0;
            }

            // Auto-select wall finish types, capped at finish thicknesses.
            AutoSelectByName(CmbTarrajeo, MaxCmMuro, "tarrajeo", "terrajeo", "revoque", "enlucido", "plaster");
            AutoSelectByName(CmbPastaMural, MaxCmMuro, "pasta", "empaste", "masilla");
            AutoSelectByName(CmbPintura, MaxCmMuro, "pintura", "paint", "latex");
            AutoSelectByName(CmbSellador, MaxCmMuro, "sellador", "imprim", "sealer");

            // The Capa skirting list is filled separately from the same wall types. Its keyword
            // "contrazocalo" is tried before "zocalo".
            CmbZocalo.Items.Clear();
            foreach (var wt in _wallTypes)
                CmbZocalo.Items.Add(new ComboBoxItem { Content = wt.Name, Tag = wt.Id });
            if (CmbZocalo.Items.Count > 0) CmbZocalo.SelectedIndex = 0;
            AutoSelectByName(CmbZocalo, MaxCmMuro, "contrazocalo", "zocalo");
        }

        /// <summary>
        /// Populates ceiling-related ComboBoxes
        /// </summary>
        private void PopulateCeilingComboBoxes()
        {
            // Ceiling types get no keyword preselection: the first type stays chosen whenever any
            // exist.
            CmbCieloRaso.Items.Clear();
            foreach (var ct in _ceilingTypes)
            {
                CmbCieloRaso.Items.Add(new ComboBoxItem
                {
                    Content = ct.Name,
                    Tag = ct.Id
                });
            }
            if (CmbCieloRaso.Items.Count > 0) 
                CmbCieloRaso.SelectedIndex = 0;
        }

        #endregion

        #region UI Events

        /// <summary>
        /// Title bar drag
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down, hence the check. It is what lets
            // the user move a window that has WindowStyle None.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Exit button
        /// </summary>
        private void Btn_Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Minimize button
        /// </summary>
        private void Btn_Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Animates the window collapsing to a compact status bar.
        /// </summary>
        private void CollapseWindow(string statusMsg, string resumenMsg)
        {
            // _isCollapsed drives Btn_Toggle_Click. The live Height is stored first so
            // ExpandWindow can return to it.
            _isCollapsed = true;
            _expandedHeight = Height; // save current height

            // Update collapsed bar text
            TxtCollapsedStatus.Text = statusMsg;
            TxtCollapsedResumen.Text = resumenMsg;

            // Hide content, show status row
            CollapsedStatusRow.Height = new GridLength(50);
            // The content and footer are hidden and a 50 px status row is shown before the window
            // shrinks to 100, so the bar fits the shrunken window.
            MainContent.Visibility = Visibility.Collapsed;
            FooterBar.Visibility = Visibility.Collapsed;
            Btn_Toggle.Content = "▼";
            Btn_Toggle.Visibility = Visibility.Visible;

            // Animate height shrink
            var anim = new DoubleAnimation
            {
                To = 100,
                Duration = TimeSpan.FromMilliseconds(280),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            // The animation holds Height at its end value; ExpandWindow restores the height with
            // another animation on the same property.
            BeginAnimation(FrameworkElement.HeightProperty, anim);
        }

        /// <summary>
        /// Animates the window expanding back to full height.
        /// </summary>
        private void ExpandWindow()
        {
            _isCollapsed = false;

            // Show content, hide status row
            CollapsedStatusRow.Height = new GridLength(0);
            MainContent.Visibility = Visibility.Visible;
            FooterBar.Visibility = Visibility.Visible;
            Btn_Toggle.Content = "▲";

            // Animate height restore
            var anim = new DoubleAnimation
            {
                To = _expandedHeight,
                Duration = TimeSpan.FromMilliseconds(280),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            // Btn_Toggle stays visible while the window expands and is hidden only when the
            // animation completes.
            anim.Completed += (s, e2) => Btn_Toggle.Visibility = Visibility.Collapsed;
            BeginAnimation(FrameworkElement.HeightProperty, anim);
        }

        /// <summary>
        /// Toggle collapse/expand from collapsed bar
        /// </summary>
        private void Btn_Toggle_Click(object sender, RoutedEventArgs e)
        {
            // Collapsing from the toggle reuses the texts already in the bar.
            if (_isCollapsed)
                ExpandWindow();
            else
                CollapseWindow(TxtCollapsedStatus.Text, TxtCollapsedResumen.Text);
        }

        /// <summary>
        /// Main modeling action
        /// </summary>
        private void BtnModelar_Click(object sender, RoutedEventArgs e)
        {
            // The selection is checked first, then every layer rule in ValidateParameters. Any
            // warning stops the run before anything is sent to Revit.
            try
            {
                // Validate
                if (_selectedRooms.Count == 0 && !PorCaras)
                {
                    ShowWarning(MelmeBex.Localization.Lang.Get("Acabados_MustSelectRoom"));
                    return;
                }

                // Build parameters
                var parameters = BuildParameters();

                // Validate parameters
                var warnings = ValidateParameters(parameters);
                if (warnings.Any())
                {
                    // All warnings are shown together, one per line.
                    ShowWarning("Corrija antes de continuar:\n\n" + string.Join("\n", warnings));
                    return;
                }

                // Show busy
                Ocupado(true);

                // Execute via ExternalEvent
                _modelingHandler.Initialize(_doc, parameters, OnModelingComplete);
                // Raise only queues the event, so the click returns at once. The buttons stay
                // locked until OnModelingComplete unlocks them.
                _modelingEvent.Raise();
            }
            catch (Exception ex)
            {
                // Unlocks the buttons if building the parameters, validating or raising throws.
                Ocupado(false);
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Validates parameters and returns warnings
        /// </summary>
        private List<string> ValidateParameters(FinishParameters parameters)
        {
            // Reads the built parameters, plus the ceiling checkboxes and lists directly for the
            // "from wall" check. It collects every problem instead of stopping at the first.
            var warnings = new List<string>();

            // Check if at least one finish type is selected
            if (parameters.AplicarTarrajeo && parameters.TarrajeoTypeId == null)
                warnings.Add("• Tarrajeo habilitado pero sin tipo seleccionado");

            if (parameters.AplicarPastaMural && parameters.PastaMuralTypeId == null)
                warnings.Add("• Pasta Mural habilitada pero sin tipo seleccionado");

            if (parameters.AplicarPintura && parameters.PinturaTypeId == null)
                warnings.Add("• Pintura habilitada pero sin tipo seleccionado");

            if (parameters.AplicarSellador && parameters.SelladorTypeId == null)
                warnings.Add("• Sellador habilitado pero sin tipo seleccionado");

            if (parameters.AplicarZocalo && parameters.ZocaloDiseno == SkirtingDesign.Capa && parameters.ZocaloTypeId == null)
                warnings.Add("• Zócalo habilitado pero sin tipo seleccionado");

            if (parameters.AplicarContrapiso && parameters.ContrapisoTypeId == null)
                warnings.Add("• Contrapiso habilitado pero sin tipo seleccionado");

            if (parameters.AplicarPegamentoPiso && parameters.PegamentoPisoTypeId == null)
                warnings.Add("• Pegamento habilitado pero sin tipo seleccionado");

            if (parameters.AplicarCeramica && parameters.CeramicaTypeId == null)
                warnings.Add("• Cerámica habilitada pero sin tipo seleccionado");

            if (parameters.AplicarCieloRaso && parameters.CieloRasoTypeId == null)
                warnings.Add("• Cielo Raso habilitado pero sin tipo seleccionado");

            // Hay capa de techo si alguna lleva tipo propio o toma el tipo del muro.
            bool hayCapaDeTecho = parameters.TarrajeoTechoTypeId != null || parameters.PastaTechoTypeId != null
                               || parameters.PinturaTechoTypeId != null || parameters.SelladorTechoTypeId != null
                               || parameters.TarrajeoTechoDesdeMuro != null || parameters.PastaTechoDesdeMuro != null
                               || parameters.PinturaTechoDesdeMuro != null || parameters.SelladorTechoDesdeMuro != null;
            // Una capa de techo que toma el tipo del muro necesita que el muro tenga tipo.
            ChequearMuroDeTecho(ChkTarrajeoTecho, CmbTarrajeoTecho, parameters.TarrajeoTechoDesdeMuro, "Tarrajeo", warnings);
            // Each layer is checked on its own. For example, ceiling tarrajeo checked with the
            // sentinel chosen while CmbTarrajeo has no selection leaves TarrajeoTechoDesdeMuro
            // null and adds a warning.
            ChequearMuroDeTecho(ChkPastaTecho, CmbPastaTecho, parameters.PastaTechoDesdeMuro, "Pasta", warnings);
            ChequearMuroDeTecho(ChkSelladorTecho, CmbSelladorTecho, parameters.SelladorTechoDesdeMuro, "Sellador", warnings);
            ChequearMuroDeTecho(ChkPinturaTecho, CmbPinturaTecho, parameters.PinturaTechoDesdeMuro, "Pintura", warnings);

            // MolduraTamano is in feet, so it is multiplied back by 30.48. The default 8 cm
            // passes; 1.5 cm or 35 cm fails.
            if (parameters.AplicarMoldura && (parameters.MolduraTamano * 30.48 < 2 || parameters.MolduraTamano * 30.48 > 30))
                warnings.Add("• Moldura: el tamaño debe estar entre 2 y 30 cm");

            // Any ceiling layer counts, whether it has its own type or copies the wall type.
            if (parameters.AplicarAcabadosTecho && !hayCapaDeTecho)
                warnings.Add("• Acabados de techo habilitado pero ninguna capa de techo marcada");

            // Las vigas también se visten desde el muro: los costados son las capas del
            // muro y el fondo las del techo. Marcar las vigas sin ninguna de esas capas
            // no escribiría nada y parecería que la casilla no funciona.
            if (parameters.AplicarAcabadosVigas && !hayCapaDeTecho &&
                !parameters.AplicarTarrajeo && !parameters.AplicarPastaMural &&
                !parameters.AplicarPintura && !parameters.AplicarSellador)
                warnings.Add("• Acabados de vigas: los costados usan las capas de muro y el fondo las de techo; marque alguna");

            // Muros: el grueso de la capa ya viene en el tipo, así que basta
            // con que quepa en puesto de acabado.
            CheckThickness(parameters.AplicarTarrajeo, parameters.TarrajeoTypeId, "Tarrajeo", MaxCmMuro, warnings);
            // A wall layer is measured against MaxCmMuro only when its checkbox is on and it has a
            // type; a missing type is reported earlier instead.
            CheckThickness(parameters.AplicarPastaMural, parameters.PastaMuralTypeId, "Pasta mural", MaxCmMuro, warnings);
            CheckThickness(parameters.AplicarPintura, parameters.PinturaTypeId, "Pintura", MaxCmMuro, warnings);
            CheckThickness(parameters.AplicarSellador, parameters.SelladorTypeId, "Sellador", MaxCmMuro, warnings);
            // "Capa" hace el zócalo tomando un tipo de muro; el diseño macizo no usa tipo.
            CheckThickness(parameters.AplicarZocalo && parameters.ZocaloDiseno == SkirtingDesign.Capa,
                           parameters.ZocaloTypeId, "Zócalo", MaxCmMuro, warnings);

            // Pisos: hasta 25 cm.
            CheckThickness(parameters.AplicarContrapiso, parameters.ContrapisoTypeId, "Contrapiso", MaxCmPiso, warnings);
            // For example, a floor type whose compound structure is 0.9 ft wide measures 27.4 cm
            // and fails the 25 cm cap.
            CheckThickness(parameters.AplicarPegamentoPiso, parameters.PegamentoPisoTypeId, "Pegamento", MaxCmPiso, warnings);
            CheckThickness(parameters.AplicarCeramica, parameters.CeramicaTypeId, "Cerámica", MaxCmPiso, warnings);

            // Techo ("desde el muro" no nombra un tipo: hereda el de la capa del muro)
            bool Techo = parameters.AplicarAcabadosTecho || parameters.AplicarAcabadosVigas;
            // Ceiling layer types are measured when either ceiling or beam finishes are on,
            // because beam soffits use the ceiling layers.
            CheckThickness(Techo, parameters.TarrajeoTechoTypeId, "Tarrajeo de techo", MaxCmMuro, warnings);
            CheckThickness(Techo, parameters.PastaTechoTypeId, "Pasta de techo", MaxCmMuro, warnings);
            CheckThickness(Techo, parameters.SelladorTechoTypeId, "Sellador de techo", MaxCmMuro, warnings);
            CheckThickness(Techo, parameters.PinturaTechoTypeId, "Pintura de techo", MaxCmMuro, warnings);

            return warnings;
        }

        /// <summary>
        /// Avisa si el tipo de una capa supera el grosor máximo. Suele ser un elemento
        /// estructural en vez de un acabado.
        /// </summary>
        private void CheckThickness(bool apply, ElementId? typeId, string name, double maxCm, List<string> warnings)
        {
            // An unchecked layer or a missing type is not measured. A type that is neither a wall
            // nor a floor type measures 0 and passes.
            if (!apply || typeId == null) return;
            double cm = EspesorCm(typeId);
            if (cm > maxCm)
                warnings.Add($"• '{name}': el tipo seleccionado tiene {cm:F1} cm (¿es un elemento estructural en vez de un acabado?)");
        }

        /// <summary>
        /// "Desde el muro" en una capa de techo solo tiene sentido si el muro trae su
        /// propio tipo para esa capa, que es el que se copia.
        /// </summary>
        private void ChequearMuroDeTecho(System.Windows.Controls.CheckBox chk, ComboBox techo,
                                         ElementId? muro, string capa, List<string> avisos)
        {
            // Warns only for this combination: checkbox on, sentinel selected and no wall type. A
            // ceiling layer with its own type never needs the wall list.
            if (chk.IsChecked == true && EsDesdeMuro(techo) && muro == null)
                avisos.Add($"• {capa} de techo: elija el tipo de {capa.ToLowerInvariant()} de muro, que es el que se copia");
        }

        /// <summary>
        /// Builds parameters from UI
        /// </summary>
        private FinishParameters BuildParameters()
        {
            // Gathers all UI state into one FinishParameters. Values are read as shown even from
            // disabled cards, and face mode clears the flags of empty groups at the end.
            var p = new FinishParameters
            {
                SelectedRoomIds = PorCaras ? new List<ElementId>() : _selectedRooms.Select(r => r.Id).ToList(),
                Caras = _caras.ToList()
            };

            // Flags
            p.ArrancarEnLosa = ChkDesdeLosa.IsChecked == true;
            // IsChecked == true treats both unchecked and indeterminate as false.
            p.AplicarTarrajeo = ChkTarrajeo.IsChecked == true;
            p.AplicarPastaMural = ChkPastaMural.IsChecked == true;
            p.AplicarPintura = ChkPintura.IsChecked == true;
            p.AplicarSellador = ChkSellador.IsChecked == true;
            p.AplicarZocalo = ChkZocalo.IsChecked == true;

            // Wall types
            p.TarrajeoTypeId = GetComboBoxTag(CmbTarrajeo);
            p.PastaMuralTypeId = GetComboBoxTag(CmbPastaMural);
            p.PinturaTypeId = GetComboBoxTag(CmbPintura);
            p.SelladorTypeId = GetComboBoxTag(CmbSellador);
            p.ZocaloTypeId = GetComboBoxTag(CmbZocalo);

            // Floor flags and types
            p.AplicarContrapiso = ChkContrapiso.IsChecked == true;
            p.AplicarPegamentoPiso = ChkPegamento.IsChecked == true;
            p.AplicarCeramica = ChkCeramica.IsChecked == true;
            // Type ids are read whether or not the layer is on; ValidateParameters looks at them
            // only when the matching flag is set.
            p.ContrapisoTypeId = GetComboBoxTag(CmbContrapiso);
            p.PegamentoPisoTypeId = GetComboBoxTag(CmbPegamento);
            p.CeramicaTypeId = GetComboBoxTag(CmbCeramica);

            // Ceiling flags and types
            p.AplicarCieloRaso = ChkCieloRaso.IsChecked == true;
            p.CieloRasoTypeId = GetComboBoxTag(CmbCieloRaso);

            // Other flags
            p.AplicarAcabadosVigas = ChkAcabadosVigas.IsChecked == true;
            p.AplicarAcabadosTecho = ChkAcabadosTecho.IsChecked == true;

            // Techo: null = esa capa no se aplica al techo.
            p.TarrajeoTechoTypeId = ChkTarrajeoTecho.IsChecked == true ? GetComboBoxTag(CmbTarrajeoTecho) : null;
            p.PastaTechoTypeId = ChkPastaTecho.IsChecked == true ? GetComboBoxTag(CmbPastaTecho) : null;
            p.SelladorTechoTypeId = ChkSelladorTecho.IsChecked == true ? GetComboBoxTag(CmbSelladorTecho) : null;
            p.PinturaTechoTypeId = ChkPinturaTecho.IsChecked == true ? GetComboBoxTag(CmbPinturaTecho) : null;
            p.ZocaloDiseno = DisenoDeZocalo();
            p.ZocaloMaterialId = GetComboBoxTag(CmbZocaloMaterial);

            // Moldura
            p.AplicarMoldura = ChkMoldura.IsChecked == true;
            p.MolduraDiseno = DisenoDeMoldura();
            p.MolduraMaterialId = GetComboBoxTag(CmbMolduraMaterial);
            // An empty or unreadable size falls back to 8 cm, which is about 0.2625 ft.
            p.MolduraTamano = Centimetros(TxtMolduraTamano.Text, 8.0) / 30.48;// de centímetros a pies

            // "Desde el muro": la toma de la capa del muro que el techo debe empatar.
            // Solo va si la casilla está marcada Y la lista apunta al centinela: con un
            // tipo propio el techo no copia nada del muro.
            if (ChkTarrajeoTecho.IsChecked == true && EsDesdeMuro(CmbTarrajeoTecho)) p.TarrajeoTechoDesdeMuro = GetComboBoxTag(CmbTarrajeo);
            // When the sentinel is chosen, GetComboBoxTag on the ceiling list returns null, so the
            // ceiling TypeId stays null and only this DesdeMuro id carries the wall type.
            if (ChkPastaTecho.IsChecked == true && EsDesdeMuro(CmbPastaTecho)) p.PastaTechoDesdeMuro = GetComboBoxTag(CmbPastaMural);
            if (ChkSelladorTecho.IsChecked == true && EsDesdeMuro(CmbSelladorTecho)) p.SelladorTechoDesdeMuro = GetComboBoxTag(CmbSellador);
            if (ChkPinturaTecho.IsChecked == true && EsDesdeMuro(CmbPinturaTecho)) p.PinturaTechoDesdeMuro = GetComboBoxTag(CmbPintura);

            // Heights and offsets
            if (double.TryParse(TxtZocaloAltura.Text.Replace(",", "."),
                NumberStyles.Any, CultureInfo.InvariantCulture, out double zocaloAlt))
            {
                // For example, "12,5" gives 12.5 cm, which is about 0.41 ft.
                p.ZocaloAltura = zocaloAlt / 30.48; // cm → feet
            }
            else
            {
                // Unreadable text falls back to 10 cm expressed in feet (10 / 30.48).
                p.ZocaloAltura = 0.32808398950131235; // Default 10cm
            }

            if (double.TryParse(TxtCieloRasoOffset.Text.Replace(",", "."),
                NumberStyles.Any, CultureInfo.InvariantCulture, out double offset))
            {
                // The offset is taken as typed, sign included; unreadable text means no offset.
                p.CieloRasoOffset = offset / 30.48; // cm → feet
            }
            else
            {
                p.CieloRasoOffset = 0.0;
            }

            // Caras elegidas a mano: un grupo sin caras no recibe nada.
            // Las vigas se clasifican siempre desde la habitación.
            if (PorCaras)
            {
                // For example, face counts (0,3,1) switch off all wall layers, the skirting and
                // the molding, while the floor and ceiling flags stay as checked.
                if (_orientaciones.muros == 0)
                    p.AplicarTarrajeo = p.AplicarPastaMural = p.AplicarPintura = p.AplicarSellador = p.AplicarZocalo = p.AplicarMoldura = false;
                if (_orientaciones.pisos == 0)
                    p.AplicarContrapiso = p.AplicarPegamentoPiso = p.AplicarCeramica = false;
                if (_orientaciones.techos == 0)
                    p.AplicarAcabadosTecho = p.AplicarCieloRaso = false;
                p.AplicarAcabadosVigas = false;
            }

            return p;
        }

        /// <summary>
        /// Gets ElementId Tag from ComboBox (ComboBoxItem)
        /// </summary>
        private ElementId? GetComboBoxTag(ComboBox comboBox)
        {
            // Returns null for no selection, for the sentinel string Tag and for any other
            // non-ElementId Tag.
            if (comboBox.SelectedItem is ComboBoxItem item && item.Tag is ElementId id)
            {
                return id;
            }
            return null;
        }

        /// <summary>
        /// Called when modeling completes
        /// </summary>
        private void OnModelingComplete(FinishCheckResult result)
        {
            // Re-enable UI on main thread
            try
            {
                // Called by the handler with the result. The UI work goes through
                // Dispatcher.Invoke so it runs on the window's thread wherever the callback comes
                // from.
                Dispatcher.Invoke(() =>
                {
                    // If the window was closed while Revit worked, nothing is updated.
                    if (!IsLoaded) return;

                    Ocupado(false);

                    if (result.Success)
                    {
                        // En modo de caras la barra lleva la cuenta de las caras en vez de habitaciones.
                        string resumen = PorCaras
                            ? $"{result.AmbientesProcesados} {(PorCaras ? "cara(s)" : "habitación(es)")} · {result.CreatedElementIds.Count} elementos"
                            : $"{result.AmbientesProcesados} {(PorCaras ? "cara(s)" : "habitación(es)")} · {result.CreatedElementIds.Count} elementos";
                        // In face mode, the first warning from the result is appended to the
                        // status line.
                        CollapseWindow(PorCaras && result.Avisos.Count > 0
                            ? $"{MelmeBex.Localization.Lang.Get("Acabados_SuccessMsg")} · {result.Avisos[0]}"
                            : MelmeBex.Localization.Lang.Get("Acabados_SuccessMsg"), resumen);
                    }
                });
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "AcabadosWindow.OnModelingComplete", ex); }

            // A failure skips the collapse and opens the results dialog instead. This runs outside
            // the Invoke, on the callback's thread, and also runs when the window is already
            // closed.
            if (!result.Success)
            {
                ShowResultsDialog(result);
            }
        }

        /// <summary>
        /// Shows comprehensive results dialog
        /// </summary>
        private void ShowResultsDialog(FinishCheckResult result)
        {
            try
            {
                // The success branch lists counts per element kind, crossing checks and warnings;
                // the failure branch shows only the message.
                var dlg = new Autodesk.Revit.UI.TaskDialog("Acabados - Resultado");

                if (result.Success)
                {
                    bool conAvisos = result.AmbientesSinLosa.Count > 0 || result.AmbientesSinTecho.Count > 0 ||
                        result.Avisos.Count > 0 || result.CrucesEntreAcabados > 0 || result.CrucesConEstructura > 0;
                    dlg.MainInstruction = conAvisos ? "Acabados aplicados, con avisos" : "Acabados aplicados correctamente";
                    dlg.MainContent = $"Habitaciones procesadas: {result.AmbientesProcesados}\n\n"
                        + $"Techo: {result.Techos}   Cielo raso: {result.CielosRasos}\n"
                        + $"Vigas: {result.VigasFondo} fondos, {result.VigasCostado} costados\n"
                        + $"Muros: {result.Muros}   Columnas: {result.Columnas}   Zócalo: {result.Zocalos}\n"
                        + $"Pisos: {result.Pisos}\n\n"
                        + $"Total elementos: {result.CreatedElementIds.Count}";
                    if (result.Reemplazados > 0)
                        dlg.MainContent += $"\nReemplazados de una corrida anterior: {result.Reemplazados}";
                    if (result.Verificado || result.CrucesEntreAcabados > 0 || result.CrucesConEstructura > 0)
                        dlg.MainContent += "\n" + result.CrossingsSummary();
                    // Room lists are capped at six names, with an ellipsis when longer; 9 rooms
                    // show six names and then "…".
                    if (result.AmbientesSinLosa.Count > 0)
                        dlg.MainContent += $"\n\nNo se detectó losa bajo {result.AmbientesSinLosa.Count} ambiente(s): "
                            + string.Join(", ", result.AmbientesSinLosa.Take(6)) + (result.AmbientesSinLosa.Count > 6 ? "…" : "")
                            + ". En ellos el acabado arrancó en el nivel del ambiente.";
                    if (result.AmbientesSinTecho.Count > 0)
                        dlg.MainContent += $"\n\nNo se detectó losa encima de {result.AmbientesSinTecho.Count} ambiente(s): "
                            + string.Join(", ", result.AmbientesSinTecho.Take(6)) + (result.AmbientesSinTecho.Count > 6 ? "…" : "")
                            + ". En ellos no se modeló techo ni cielo raso.";
                    // At most six general warnings are added.
                    foreach (var aviso in result.Avisos.Take(6))
                        dlg.MainContent += $"\n\n{aviso}";
                }
                else
                {
                    dlg.MainInstruction = "Error durante el modelado";
                    dlg.MainContent = result.Message;
                }

                // Errores detallados (colapsables)
                if (result.Errors.Any())
                {
                    // Errors go in the expandable section: a localized header formatted with the
                    // total count, then at most 25 lines.
                    dlg.ExpandedContent = string.Format(MelmeBex.Localization.Lang.Get("Acabados_Details"), result.Errors.Count) + "\n" + string.Join("\n", result.Errors.Take(25));
                }

                dlg.Show();
            }
            catch (Exception ex)
            {
                // Display failures are logged and not rethrown, so a dialog error never reaches
                // the caller.
                FileLogger.LogException(ex, "Error mostrando resultados", "ShowResultsDialog");
            }
        }

        #endregion

        #region ComboBox Search/Filter

        /// <summary>
        /// Handles Opening DropDown: Restores original items and focuses search.
        /// </summary>
        private void SearchableComboBox_DropDownOpened(object sender, EventArgs e)
        {
            // Every opening starts from the full snapshot, which undoes any earlier filter while
            // keeping the selected Tag. ApplyTemplate makes sure the template parts exist before
            // the search box is looked up.
            if (!(sender is ComboBox comboBox)) return;
            
            // Restore original items before opening
            RestoreOriginalItems(comboBox);
            
            // Apply template to ensure PART_SearchTextBox is accessible
            comboBox.ApplyTemplate();
            
            // Focus and clear search text box when dropdown opens
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Deferred to Loaded priority so the popup content is built before its visual tree
                // is searched.
                var searchTextBox = FindSearchTextBox(comboBox);
                if (searchTextBox != null)
                {
                    // Clear text (placeholder will be restored by event handler)
                    searchTextBox.Text = "";
                    
                    // Explicitly setup placeholder if it exists in resources context
                    SetupPlaceholder(searchTextBox);
                    
                    // Removing the handler before adding it means repeated openings never attach
                    // it twice. The text is cleared before the first subscription, so that first
                    // clear does not trigger a filter.
                    searchTextBox.TextChanged -= SearchTextBox_TextChanged;
                    searchTextBox.TextChanged += SearchTextBox_TextChanged;
                    
                    searchTextBox.Focus();
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Finds the PART_SearchTextBox inside the ComboBox template
        /// </summary>
        private TextBox? FindSearchTextBox(ComboBox comboBox)
        {
            // Looks up the template part named Popup and searches its child's visual tree by name.
            // It returns null when either part is missing, and then the search box is simply not
            // wired.
            try
            {
                // Get the Popup Border from template - this contains all our template elements
                if (comboBox.Template.FindName("Popup", comboBox) is System.Windows.Controls.Primitives.Popup popup &&
                    popup.Child is Border popupBorder)
                {
                    // Search within the Border's visual tree (includes PART_SearchTextBox defined in template)
                    return FindVisualChild<TextBox>(popupBorder, "PART_SearchTextBox");
                }
                
                // Fallback: Popup child directly (shouldn't happen with current template)
                if (comboBox.Template.FindName("Popup", comboBox) is System.Windows.Controls.Primitives.Popup popup2 && 
                    popup2.Child is System.Windows.Controls.Panel popupPanel)
                {
                    return FindVisualChild<TextBox>(popupPanel, "PART_SearchTextBox");
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Views", "AcabadosWindow.FindSearchTextBox", ex);
            }
            
            return null;
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T with the given name,
        /// checking each child before that child's subtree.
        /// </summary>
        private T? FindVisualChild<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t && t.Name == name) return t;
                
                var result = FindVisualChild<T>(child, name);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Handlers are removed before they are added, so repeated calls keep one subscription
        /// each. The tertiary brush marks an empty box, and the normal text brush is used while the
        /// box has focus.
        /// </summary>
        private void SetupPlaceholder(TextBox textBox)
        {
            // Subscribe to focus events to replicate native placeholder behavior
            textBox.GotFocus -= SearchTextBox_GotFocus;
            textBox.LostFocus -= SearchTextBox_LostFocus;
            textBox.GotFocus += SearchTextBox_GotFocus;
            textBox.LostFocus += SearchTextBox_LostFocus;

            // Initial placeholder color
            if (string.IsNullOrEmpty(textBox.Text))
            {
                textBox.SetResourceReference(Control.ForegroundProperty, "MacOSTextTertiary");
            }
        }

        private void SearchTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.SetResourceReference(Control.ForegroundProperty, "MacOSText");
            }
        }

        /// <summary>
        /// On losing focus, the tertiary brush returns only if the box is still empty.
        /// </summary>
        private void SearchTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.SetResourceReference(Control.ForegroundProperty, "MacOSTextTertiary");
                }
            }
        }

        /// <summary>
        /// Handles text changes in search box: manual filtering.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text changes raised while items are being rebuilt are ignored, using the shared
            // _isFilteringComboBox flag.
            if (_isFilteringComboBox) return;
            
            if (!(sender is TextBox searchTextBox)) return;
            
            // Find parent ComboBox
            var comboBox = FindParentComboBox(searchTextBox);
            if (comboBox == null) return;
            
            _isFilteringComboBox = true;
            try
            {
                // The search text is trimmed and lowercased. Blank text restores every item;
                // anything else filters from the snapshot.
                string searchText = searchTextBox.Text?.Trim().ToLowerInvariant() ?? "";
                
                // If empty, restore all items
                if (string.IsNullOrEmpty(searchText))
                {
                    RestoreOriginalItems(comboBox);
                }
                else
                {
                    // Manual filtering logic
                    FilterComboBoxItems(comboBox, searchText);
                }
            }
            finally
            {
                _isFilteringComboBox = false;
            }
        }

        /// <summary>
        /// Finds the parent ComboBox from a child element
        /// </summary>
        private ComboBox? FindParentComboBox(DependencyObject child)
        {
            // Walks up VisualTreeHelper parents and returns the first ComboBox, or null at the
            // root.
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is ComboBox comboBox)
                    return comboBox;
                
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// Saves the original items of a ComboBox
        /// </summary>
        private void SaveOriginalItems(ComboBox comboBox)
        {
            // Only the first snapshot per ComboBox is kept and later calls never replace it, so
            // items added after InitializeSearchableComboBoxes are lost on every restore.
            if (_originalComboBoxItems.ContainsKey(comboBox))
                return;
            
            var itemDataList = new List<ComboBoxItemData>();
            // Only ComboBoxItem entries are stored, as their text and Tag.
            foreach (var item in comboBox.Items)
            {
                if (item is ComboBoxItem comboBoxItem)
                {
                    itemDataList.Add(new ComboBoxItemData
                    {
                        DisplayText = comboBoxItem.Content?.ToString() ?? "",
                        Tag = comboBoxItem.Tag
                    });
                }
            }
            _originalComboBoxItems[comboBox] = itemDataList;
        }

        /// <summary>
        /// Restores the original items of a ComboBox
        /// </summary>
        private void RestoreOriginalItems(ComboBox comboBox)
        {
            // Lists without a snapshot, such as the two design lists, are left untouched.
            if (!_originalComboBoxItems.TryGetValue(comboBox, out var originalData))
                return;
            
            // The flag stops the search handler from reacting while items are replaced.
            _isFilteringComboBox = true;
            try
            {
                // Save currently selected item BEFORE clearing
                var selectedTag = (comboBox.SelectedItem as ComboBoxItem)?.Tag;
                
                // Each restore creates new ComboBoxItem objects, so the selection is matched again
                // by Tag with Equals; ElementId tags compare by value.
                comboBox.Items.Clear();
                
                foreach (var itemData in originalData)
                {
                    var item = new ComboBoxItem
                    {
                        Content = itemData.DisplayText,
                        Tag = itemData.Tag
                    };
                    comboBox.Items.Add(item);
                    
                    // Restore selection
                    if (selectedTag != null && itemData.Tag != null && itemData.Tag.Equals(selectedTag))
                    {
                        comboBox.SelectedItem = item;
                    }
                }
            }
            finally
            {
                _isFilteringComboBox = false;
            }
        }

        /// <summary>
        /// Filters ComboBox items by search text.
        /// </summary>
        private void FilterComboBoxItems(ComboBox comboBox, string searchText)
        {
            // Use original items for filtering
            if (!_originalComboBoxItems.TryGetValue(comboBox, out var originalData))
                return;
                
            // Filtering always rebuilds from the snapshot, not from the current items, so both
            // narrowing and widening the search work. Matching is a lowercase substring test on
            // the display text, without Normalizar's accent folding.
            comboBox.Items.Clear();

            // Filter
            var filteredItems = originalData
                .Where(item => item.DisplayText.ToLowerInvariant().Contains(searchText))
                .ToList();

            // Add filtered results
            foreach (var itemData in filteredItems)
            {
                comboBox.Items.Add(new ComboBoxItem
                {
                    Content = itemData.DisplayText,
                    Tag = itemData.Tag
                });
            }

            // Auto-select first item only if single match
            if (filteredItems.Count == 1)
            {
                // A single match is selected automatically. With several matches or none, the
                // cleared list has no selection until the user picks one.
                comboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Initializes searchable ComboBoxes by saving their original items
        /// </summary>
        private void InitializeSearchableComboBoxes()
        {
            // Called last in LoadData, so each snapshot includes the preselection and the inserted
            // "from wall" entries. The design lists get no snapshot and no search.
            SaveOriginalItems(CmbTarrajeo);
            SaveOriginalItems(CmbPastaMural);
            SaveOriginalItems(CmbPintura);
            SaveOriginalItems(CmbSellador);
            SaveOriginalItems(CmbZocalo);
            SaveOriginalItems(CmbContrapiso);
            SaveOriginalItems(CmbPegamento);
            SaveOriginalItems(CmbCeramica);
            SaveOriginalItems(CmbTarrajeoTecho);
            SaveOriginalItems(CmbPastaTecho);
            SaveOriginalItems(CmbSelladorTecho);
            SaveOriginalItems(CmbPinturaTecho);
            SaveOriginalItems(CmbZocaloMaterial);
            SaveOriginalItems(CmbMolduraMaterial);
            SaveOriginalItems(CmbCieloRaso);
        }

        /// <summary>
        /// Data class for storing ComboBox items
        /// </summary>
        private class ComboBoxItemData
        {
            /// <summary>
            /// Plain copy of an item's text and Tag, used to rebuild fresh ComboBoxItem objects on
            /// restore or filter.
            /// </summary>
            public string DisplayText { get; set; } = string.Empty;
            public object? Tag { get; set; } = null;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Shows error message using modern dialog
        /// </summary>
        private void ShowError(string message)
        {
            // The error and warning helpers differ only in the localized title key and the icon.
            Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), message, Diagnostics2.Dialogs.MessageIcon.Error);
        }

        /// <summary>
        /// Shows warning using modern dialog
        /// </summary>
        private void ShowWarning(string message)
        {
            Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Warning"), message, Diagnostics2.Dialogs.MessageIcon.Warning);
        }

        #endregion
    }
}
