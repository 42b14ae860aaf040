/*
 * Collects a selection of host rooms, linked rooms or picked faces, reads the finish layers from
 * the panel's checkboxes and text fields, and passes them to work that runs in the Revit API
 * context. Modelling stores the settings and a completion callback on ApplyHandler, then raises
 * the ExternalEvent; OnApplyCompleted later reports the result. Removing finishes and switching
 * between rooms and faces are instead posted as lambdas to ExternalEventDispatcher. Face mode is
 * on whenever the face list is non-empty, and the wall/floor/ceiling counts then decide both which
 * cards are enabled and which layers are forced off in the settings. Ocupado disables the three
 * buttons while a request is pending, and they are re-enabled on the UI thread once the work
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Models.AcabadosManual;
using ContractDocuments;
using Finishes;
using TextBox = System.Windows.Controls.TextBox;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Acabados de cada casilla seleccionada: sus MUROS, su PISO, su TECHO y su CIELO.
    /// </summary>
    public partial class AcabadosManualCrearView : UserControl
    {
        /// <summary>
        /// Its Settings and OnCompleted are assigned immediately before _externalEvent is raised,
        /// so each click replaces whatever the previous request left there.
        /// </summary>
        private readonly ApplyHandler         _handler;
        private readonly ExternalEvent        _externalEvent;
        private readonly Window               _ventana;   // para ocultarla mientras se elige
        /// <summary>
        /// May be null; the remove and mode buttons then return without doing anything.
        /// </summary>
        private readonly ExternalEventDispatcher _acciones;

        // ── Selección de habitaciones ────────────────────────────────────────
        private List<ElementId>    _selectedRoomIds    = new List<ElementId>();
        /// <summary>
        /// Linked-model rooms are counted together with host rooms for the selection total and the
        /// empty-selection check.
        /// </summary>
        private List<LinkedRoomRef> _selectedLinkedRooms = new List<LinkedRoomRef>();
        // Si hay caras, se trabaja por caras y no por habitación.
        private List<Reference>     _caras              = new List<Reference>();
        /// <summary>
        /// Null in room mode; holds the face counts from WallSelection.CountByOrientation whenever
        /// faces are in use.
        /// </summary>
        private (int Wall, int Floor, int Ceiling)? _orientaciones;

        /// <summary>
        /// Mode is derived rather than stored, so emptying _caras is what switches the panel back
        /// to working by rooms.
        /// </summary>
        private bool PorCaras => _caras.Count > 0;

        /// <summary>
        /// Holds the links from each finish checkbox to the fields and combos it switches on and
        /// off.
        /// </summary>
        private readonly CheckBoxBinder _casillas = new CheckBoxBinder();

        // ──────────────────────────────────────────────────────────────────

        public AcabadosManualCrearView(UIApplication uiApp, ApplyHandler handler,
                                             ExternalEvent externalEvent, Window parentWindow,
                                             List<ElementId> preselectedHostRooms = null,
                                             List<LinkedRoomRef> preselectedLinkedRooms = null,
                                             List<Reference> caras = null, ExternalEventDispatcher acciones = null)
        {
            _handler       = handler;
            _externalEvent = externalEvent;
            _ventana       = parentWindow;
            _acciones      = acciones;

            if (preselectedHostRooms != null)
                _selectedRoomIds = new List<ElementId>(preselectedHostRooms);
            if (preselectedLinkedRooms != null)
                _selectedLinkedRooms = new List<LinkedRoomRef>(preselectedLinkedRooms);

            // Faces are kept only when an active document exists to count their orientations;
            // otherwise the control starts in room mode even if faces were passed in.
            if (caras != null && caras.Count > 0 && uiApp.ActiveUIDocument?.Document is Document doc)
            {
                _caras         = new List<Reference>(caras);
                _orientaciones = WallSelection.CountByOrientation(doc, _caras);
            }

            // Must run before the combos are filled and the checkboxes bound, because those steps
            // use named controls that InitializeComponent creates.
            InitializeComponent();

            ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());

            LlenarDisenos();
            EnlazarCasillas();

            ActualizarSeleccion();
        }

        private void LlenarDisenos()
        {
            foreach (var (value, rk) in MoldingProfiles.Zocalos)
                CmbZocaloDiseno.Items.Add(new ComboBoxItem { Content = Localization.Lang.Get(rk), Tag = value });
            foreach (var (value, rk) in MoldingProfiles.Molduras)
                CmbMolduraDiseno.Items.Add(new ComboBoxItem { Content = Localization.Lang.Get(rk), Tag = value });
            // Index 2 makes the third skirting entry the default; the moulding default is the
            // first entry.
            CmbZocaloDiseno.SelectedIndex = 2;
            CmbMolduraDiseno.SelectedIndex = 0;
        }

        /// <summary>
        /// Enciende y apaga cada casilla de acabado junto con las medidas que le pertenecen.
        /// La casilla de acabados de techo enciende y apaga además sus cuatro capas.
        /// </summary>
        private void EnlazarCasillas()
        {
            _casillas.Enlazar(ChkTarrajeo,          TxtTarrajeoNombre, TxtTarrajeoEsp);
            _casillas.Enlazar(ChkPastaMural, TxtPastaMuralNombre, TxtPastaMuralEsp);
            _casillas.Enlazar(ChkPintura,    TxtPinturaNombre,    TxtPinturaEsp);
            _casillas.Enlazar(ChkSellador,   TxtSelladorNombre,   TxtSelladorEsp);
            // The skirting checkbox also drives its height field and design combo, not just name
            // and thickness.
            _casillas.Enlazar(ChkZocalo,     TxtZocaloNombre, TxtZocaloEsp, TxtZocaloAltura, CmbZocaloDiseno);

            _casillas.Enlazar(ChkContrapiso,  TxtContrapisoNombre, TxtContrapisoEsp);
            _casillas.Enlazar(ChkPegamento,   TxtPegamentoNombre,  TxtPegamentoEsp);
            _casillas.Enlazar(ChkCeramica,    TxtCeramicaNombre,   TxtCeramicaEsp);

            _casillas.Enlazar(ChkTarrajeoTecho, TxtTarrajeoTechoNombre, TxtTarrajeoTechoEsp);
            _casillas.Enlazar(ChkPastaTecho,    TxtPastaTechoNombre,    TxtPastaTechoEsp);
            _casillas.Enlazar(ChkSelladorTecho, TxtSelladorTechoNombre, TxtSelladorTechoEsp);
            _casillas.Enlazar(ChkPinturaTecho,  TxtPinturaTechoNombre,  TxtPinturaTechoEsp);
            _casillas.Enlazar(ChkAcabadosTecho, ChkTarrajeoTecho, ChkPastaTecho, ChkSelladorTecho, ChkPinturaTecho);

            // The size field is the one later read as the moulding thickness in MakeLayer.
            _casillas.Enlazar(ChkMoldura, TxtMolduraNombre, TxtMolduraTamano, CmbMolduraDiseno);

            // The ceiling checkbox also drives the offset field.
            _casillas.Enlazar(ChkCieloRaso, TxtCieloRasoNombre, TxtCieloRasoEsp, TxtCieloOffset);
        }

        /// <summary>
        /// Falls back to Plano when nothing is selected or the item's Tag is not a SkirtingDesign;
        /// DisenoDeMoldura below works the same way.
        /// </summary>
        private SkirtingDesign DisenoDeZocalo() =>
            (CmbZocaloDiseno.SelectedItem as ComboBoxItem)?.Tag is SkirtingDesign d ? d : SkirtingDesign.Plano;

        private MoldingDesign DisenoDeMoldura() =>
            (CmbMolduraDiseno.SelectedItem as ComboBoxItem)?.Tag is MoldingDesign d ? d : MoldingDesign.Plano;

        // ──────────────────────────────────────────────────────────────────

        private void ActualizarSeleccion()
        {
            if (PorCaras)
            {
                TxtSeleccionTitulo.Text = Localization.Lang.Get("Acabados_CarasTitulo");
                // Arguments are the total face count followed by the wall, floor and ceiling
                // counts, each 0 when no counts are known.
                TxtRoomsCount.Text      = string.Format(Localization.Lang.Get("Acabados_CarasDetalle"),
                    _caras.Count, _orientaciones?.Wall ?? 0, _orientaciones?.Floor ?? 0, _orientaciones?.Ceiling ?? 0);
                BtnModo.Content = Localization.Lang.Get("Acabados_BtnPorHabitacion");
                BtnModo.ToolTip = Localization.Lang.Get("Acabados_BtnPorHabitacion_Tip");
            }
            else
            {
                TxtSeleccionTitulo.Text = Localization.Lang.Get("AcabadosManual_RoomsSelected");
                // Host and linked rooms are summed, so 3 host rooms and 2 linked rooms show as 5.
                TxtRoomsCount.Text      = string.Format(Localization.Lang.Get("AcabadosManual_RoomsCount"),
                    _selectedRoomIds.Count + _selectedLinkedRooms.Count);
                BtnModo.Content = Localization.Lang.Get("Acabados_BtnPorCaras");
                BtnModo.ToolTip = Localization.Lang.Get("Acabados_BtnPorCaras_Tip");
            }

            // Con caras se trabaja lo que hay debajo, no las cuatro cosas a la
            // vez: la casilla deja lo que corresponde a la cara y el resto se apaga.
            bool hayMuros  = !PorCaras || (_orientaciones?.Wall   ?? 0) > 0;
            bool hayPiso   = !PorCaras || (_orientaciones?.Floor  ?? 0) > 0;
            bool hayTecho  = !PorCaras || (_orientaciones?.Ceiling ?? 0) > 0;

            // In room mode every flag is true. With faces counted as 3 walls, 0 floors and 1
            // ceiling, the wall and ceiling sections stay enabled and the floor card is disabled.
            CardMuros.IsEnabled = hayMuros;
            GrupoMoldura.IsEnabled = hayMuros;
            CardPisos.IsEnabled   = hayPiso;
            GrupoTecho.IsEnabled  = hayTecho;
            CardCielo.IsEnabled   = hayTecho;
            // Beam finishes are offered only when working by rooms.
            CardVigas.IsEnabled   = !PorCaras;
        }

        /// <summary>
        /// In face mode PorCaras already guarantees at least one face, so only room mode needs a
        /// count.
        /// </summary>
        private bool HaySeleccion() =>
            PorCaras || _selectedRoomIds.Count + _selectedLinkedRooms.Count > 0;

        /// <summary>
        /// Only the buttons are locked; the input fields stay editable while a request runs.
        /// </summary>
        private void Ocupado(bool ocupado)
        {
            BtnModelar.IsEnabled = !ocupado;
            BtnQuitar.IsEnabled  = !ocupado;
            BtnModo.IsEnabled    = !ocupado;
        }

        // ──────────────────────────────────────────────────────────────────
        // Eventos de UI
        // ──────────────────────────────────────────────────────────────────

        /// <summary>Modela los acabados de lo seleccionado mediante el evento externo.</summary>
        private void BtnModelar_Click(object sender, RoutedEventArgs e)
        {
            if (!HaySeleccion())
            {
                Show(Localization.Lang.Get("AcabadosManual_NoRoomsSelected"),
                     MessageBoxImage.Warning);
                return;
            }

            // Settings are read from the controls here on the UI thread, before the event is
            // raised.
            var settings = BuildSettings();
            _handler.Settings    = settings;
            // The callback re-enables the buttons, so raising the event without it would leave the
            // panel locked.
            _handler.OnCompleted = OnApplyCompleted;
            Ocupado(true);
            _externalEvent.Raise();
        }

        /// <summary>
        /// Quita los acabados de lo seleccionado.
        /// </summary>
        private void BtnQuitar_Click(object sender, RoutedEventArgs e)
        {
            if (_acciones == null) return;
            if (!HaySeleccion())
            {
                Show(Localization.Lang.Get("AcabadosManual_NoRoomsSelected"), MessageBoxImage.Warning);
                return;
            }

            // Only the selection is sent, with no layers. The lists are copied so that a later
            // mode switch cannot change a request already posted. In face mode the room lists are
            // sent empty so that only faces are targeted.
            var settings = new AcabadosManualSettings
            {
                SelectedRoomIds    = PorCaras ? new List<ElementId>()       : _selectedRoomIds.ToList(),
                SelectedLinkedRooms = PorCaras ? new List<LinkedRoomRef>() : _selectedLinkedRooms.ToList(),
                Caras              = _caras.ToList(),
            };

            Ocupado(true);
            // The lambda receives the Revit application, so the document is read there rather than
            // captured from the UI.
            _acciones.Post(app =>
            {
                var doc = app.ActiveUIDocument?.Document;
                AcabadosManualResult result;
                if (doc == null) result = new AcabadosManualResult { Message = Localization.Lang.Get("Common_NoDocument") };
                else using (BusyIndicator.Begin2(Localization.Lang.Get("Busy_Working"), ""))
                    result = new FinishApplier(doc).PreviewFinishes(settings);
                // Marshalled back to the UI thread to unlock the buttons. An empty message ends
                // the request silently, and a failure is shown as a warning.
                Dispatcher.Invoke(() =>
                {
                    Ocupado(false);
                    if (string.IsNullOrWhiteSpace(result.Message)) return;
                    if (result.Success) Diagnostics2.Dialogs.Success(result.Message);
                    else Show(result.Message, MessageBoxImage.Warning);
                });
            });
        }

        /// <summary>
        /// Cambia entre trabajar por caras y por habitaciones: oculta la ventana
        /// mientras se elige y la vuelve a mostrar con la nueva selección.
        /// </summary>
        private void BtnModo_Click(object sender, RoutedEventArgs e)
        {
            if (_acciones == null) return;

            // The target mode is fixed before posting: it is the opposite of the current mode at
            // click time.
            bool aCaras = !PorCaras;
            Ocupado(true);

            _acciones.Post(app =>
            {
                var uidoc = app.ActiveUIDocument;
                // Without a document, the buttons still have to be released before returning.
                if (uidoc == null) { Dispatcher.Invoke(() => Ocupado(false)); return; }

                // The window is hidden so the user can pick in the Revit view; the finally block
                // below always shows it again.
                _ventana?.Hide();
                try
                {
                    if (aCaras)
                    {
                        var caras = WallSelection.PickReferences(uidoc,
                            Localization.Lang.Get("Acabados_ElegirCaras"));
                        // An empty pick, such as a cancelled one, keeps the previous selection and
                        // mode.
                        if (caras.Count > 0)
                        {
                            _caras         = caras;
                            _orientaciones = WallSelection.CountByOrientation(uidoc.Document, caras);
                        }
                    }
                    else if (Commands.AcabadosManual.PushButton.ElegirHabitaciones(uidoc,
                                out var pickedRooms, out var pickedLinkedRooms))
                    {
                        // Picking rooms clears the faces and their counts, which is what returns
                        // PorCaras to false. If ElegirHabitaciones returns false, nothing changes.
                        _selectedRoomIds    = pickedRooms;
                        _selectedLinkedRooms = pickedLinkedRooms;
                        _caras              = new List<Reference>();
                        _orientaciones      = null;
                    }
                }
                finally
                {
                    // Runs even when picking throws, so the window reappears and the buttons are
                    // unlocked in every case.
                    Dispatcher.Invoke(() =>
                    {
                        _ventana?.Show();
                        _ventana?.Activate();
                        Ocupado(false);
                        // Refreshes the header, the mode button text and the card enabling to
                        // match the new selection.
                        ActualizarSeleccion();
                    });
                }
            });
        }

        private void OnApplyCompleted(AcabadosManualResult r)
        {
            // The callback is invoked from the handler, so all UI work is marshalled through the
            // Dispatcher.
            Dispatcher.Invoke(() =>
            {
                Ocupado(false);
                var d = r.Detalle;
                if (r.Success && d != null)
                {
                    // Groups the counts as ceilings, beams (bottom plus sides), walls plus columns
                    // plus skirtings, floors, and false ceilings; for example 4 walls, 2 columns
                    // and 3 skirtings show as 9.
                    string detalle = string.Format(Localization.Lang.Get("AcabadosManual_DoneDetail"),
                        d.Techos, d.VigasFondo + d.VigasCostado, d.Muros + d.Columnas + d.Zocalos, d.Pisos, d.CielosRasos);
                    if (r.PreviousDeleted > 0)
                        detalle += $" · Reemplazados: {r.PreviousDeleted}";
                    // The crossings summary is added when the result was verified or any crossing
                    // was counted.
                    if (d.Verificado || d.CrucesEntreAcabados + d.CrucesConEstructura > 0)
                        detalle += " · " + d.CrossingsSummary();
                    // In face mode only the first warning is appended, to keep the message short.
                    if (PorCaras && d.Avisos.Count > 0)
                        detalle += " · " + d.Avisos[0];

                    Diagnostics2.Dialogs.Success(detalle);
                }
                else if (!string.IsNullOrWhiteSpace(r.Message))
                    Show(r.Errors.Count > 0
                        ? r.Message + "\n\n" + string.Join("\n", r.Errors.Take(10))
                        : r.Message, MessageBoxImage.Warning);
            });
        }

        // ──────────────────────────────────────────────────────────────────
        // Leer los campos
        // ──────────────────────────────────────────────────────────────────

        private AcabadosManualSettings BuildSettings()
        {
            // Each MakeLayer call carries its default thickness in cm. The false-ceiling offset is
            // clamped so it is never negative, so "-3" gives 0.
            var settings = new AcabadosManualSettings
            {
                SelectedRoomIds    = PorCaras ? new List<ElementId>()       : _selectedRoomIds.ToList(),
                SelectedLinkedRooms = PorCaras ? new List<LinkedRoomRef>() : _selectedLinkedRooms.ToList(),
                Caras               = _caras.ToList(),

                Tarrajeo     = MakeLayer(ChkTarrajeo,     TxtTarrajeoNombre, TxtTarrajeoEsp, 1.5),
                PastaMural   = MakeLayer(ChkPastaMural,   TxtPastaMuralNombre, TxtPastaMuralEsp, 0.2),
                Pintura      = MakeLayer(ChkPintura,      TxtPinturaNombre, TxtPinturaEsp, 0.05),
                Sellador     = MakeLayer(ChkSellador, TxtSelladorNombre, TxtSelladorEsp, 0.05),
                Zocalo       = MakeLayer(ChkZocalo,       TxtZocaloNombre, TxtZocaloEsp, 1.5),
                ZocaloAlturaCm = ParseDouble(TxtZocaloAltura.Text, 10),
                ZocaloDiseno   = DisenoDeZocalo(),

                Contrapiso = MakeLayer(ChkContrapiso, TxtContrapisoNombre, TxtContrapisoEsp, 5.0),
                Pegamento  = MakeLayer(ChkPegamento,  TxtPegamentoNombre,  TxtPegamentoEsp, 0.3),
                Ceramica   = MakeLayer(ChkCeramica,   TxtCeramicaNombre,   TxtCeramicaEsp, 1.0),

                AplicarAcabadosTecho = ChkAcabadosTecho.IsChecked == true,
                TarrajeoTecho = MakeLayer(ChkTarrajeoTecho, TxtTarrajeoTechoNombre, TxtTarrajeoTechoEsp, 1.5),
                PastaTecho    = MakeLayer(ChkPastaTecho,    TxtPastaTechoNombre,    TxtPastaTechoEsp,    0.2),
                SelladorTecho = MakeLayer(ChkSelladorTecho, TxtSelladorTechoNombre, TxtSelladorTechoEsp, 0.05),
                PinturaTecho  = MakeLayer(ChkPinturaTecho,  TxtPinturaTechoNombre,  TxtPinturaTechoEsp,  0.05),
                AplicarAcabadosVigas = ChkAcabadosVigas.IsChecked == true,

                Moldura       = MakeLayer(ChkMoldura, TxtMolduraNombre, TxtMolduraTamano, 8),
                MolduraDiseno = DisenoDeMoldura(),

                AplicarCieloRaso = ChkCieloRaso.IsChecked == true,
                CieloRaso = MakeLayer(ChkCieloRaso, TxtCieloRasoNombre, TxtCieloRasoEsp, 1.5),
                CieloRasoOffsetCm = Math.Max(0, ParseDouble(TxtCieloOffset.Text, 0)),
            };

            // Por caras solo se modela lo que tiene caras de esa orientación; las vigas nunca.
            if (PorCaras)
            {
                // Layers are forced off here even if their checkboxes are still ticked from room
                // mode, because disabling a card does not clear its checkboxes.
                if ((_orientaciones?.Wall ?? 0) == 0)
                    settings.Tarrajeo.Enabled = settings.PastaMural.Enabled = settings.Pintura.Enabled =
                        settings.Sellador.Enabled = settings.Zocalo.Enabled = settings.Moldura.Enabled = false;
                if ((_orientaciones?.Floor ?? 0) == 0)
                    settings.Contrapiso.Enabled = settings.Pegamento.Enabled = settings.Ceramica.Enabled = false;
                if ((_orientaciones?.Ceiling ?? 0) == 0)
                {
                    // The ceiling switches and the false-ceiling layer are turned off; the four
                    // ceiling layer objects keep their own Enabled values.
                    settings.AplicarAcabadosTecho = false;
                    settings.AplicarCieloRaso     = false;
                    settings.CieloRaso.Enabled    = false;
                }
                // Beams are always dropped in face mode, whatever the checkbox says.
                settings.AplicarAcabadosVigas = false;
            }

            return settings;
        }

        /// <summary>Capa con sus cotas leídas de la ficha; al vacío usa las por defecto.</summary>
        private FinishLayerSettings MakeLayer(CheckBox chk, TextBox name, TextBox thick, double defaultThicknessCm)
        {
            // An empty or unparsable entry yields the default thickness.
            double cm = ParseDouble(thick?.Text, defaultThicknessCm);
            // A zero or negative thickness is also replaced by the default, so "-2" for plaster
            // gives 1.5. A blank name becomes "Acabado" and other names are trimmed.
            return new FinishLayerSettings
            {
                Enabled       = chk?.IsChecked == true,
                TypeName      = string.IsNullOrWhiteSpace(name?.Text) ? "Acabado" : name.Text.Trim(),
                ThicknessCm   = cm > 0 ? cm : defaultThicknessCm,
            };
        }

        /// <summary>
        /// Commas are turned into dots before parsing with the invariant culture, so "1,5" reads as
        /// 1.5 under any system culture. "1,500.5" becomes "1.500.5", fails to parse, and returns
        /// the fallback.
        /// </summary>
        private static double ParseDouble(string s, double fallback)
        {
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            string norm = s.Replace(",", ".");
            return double.TryParse(norm,
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture,
                out double v) ? v : fallback;
        }

        // ──────────────────────────────────────────────────────────────────

        private void Show(string msg, MessageBoxImage icon) =>
            Diagnostics2.Dialogs.Show("Acabados AU", msg);
    }
}
