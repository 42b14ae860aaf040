/*
 * Collects wall picks from the active model and its linked models, suggests spacing values from
 * the tallest picked wall, checks the numeric fields and passes a parameter dictionary to
 * ApplyEncofradoMuroEventHandler, which runs the formwork through a Revit ExternalEvent. The host
 * must call SetUIApplication and SetExternalEvent first; until then both click handlers stop with
 * an error dialog. _selectedWalls is the shared state: OnSelectarMuroClick refills it,
 * ActualizarStatusSeleccion and AutoCalcularParametros read it, and OnApplyClick hands it to the
 * handler with the gathered parameters. Numeric text is always written and parsed with the
 * invariant culture, so a period is the only accepted decimal separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Annotations;
using MelmeBex.Helpers.Encofra;
using TextBox = System.Windows.Controls.TextBox;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// UserControl para el encofrado de MUROS (vertical).
    /// Opera a través de ExternalEvent para ejecutar las operaciones
    /// dentro del contexto Idle de Revit.
    /// </summary>
    public partial class EncofraMuroView : System.Windows.Controls.UserControl
    {
        private const string LOG_PREFIX = "[Encofra - Muro]";
        /// <summary>
        /// A property rather than a field, so the title is looked up through Lang.Get each time a
        /// dialog is shown.
        /// </summary>
        private string ERROR_TITLE => MelmeBex.Localization.Lang.Get("Common_Error");
        private string WARNING_TITLE => MelmeBex.Localization.Lang.Get("Common_Warning");

        /// <summary>
        /// Both are set together in SetUIApplication, and every click handler checks them for null
        /// before touching Revit.
        /// </summary>
        private UIApplication? _uiApp;
        private Autodesk.Revit.DB.Document? _document;
        /// <summary>
        /// Holds host and linked walls as LinkedElementContext entries; it is created in the
        /// constructor and only cleared afterwards, never replaced by null.
        /// </summary>
        private List<LinkedElementContext> _selectedWalls;

        /// <summary>
        /// Set through SetExternalEvent; OnApplyClick refuses to run while either is null.
        /// </summary>
        private ExternalEvent? _externalEvent;
        private ApplyEncofradoMuroEventHandler? _eventHandler;

        public EncofraMuroView()
        {
            // The named XAML controls exist only after InitializeComponent, so it runs before the
            // persistence and view-option setup that receive this control.
            InitializeComponent();
            // Persiste el estado del desplegable de medidas
            ContractDocuments.ControlStatePersistence.AttachPersistence(this, new[] { "CmbMedidas" });
            OpcionesVistaEncofrado.Aplicar(
                this, MelmeBex.Models.Encofra.Diseno.ModuloEncofrado.Muro);
            _selectedWalls = new List<LinkedElementContext>();
            LogMessage("UserControl Muro inicializado", LogLevel.Info);
        }

        // ============================================================
        // INYECCIÓN DE CONTEXTOS (llamado desde CargarFormularioEncofra)
        // ============================================================

        /// <summary>
        /// Inyecta el UIApplication para acceder al documento y selección.
        /// </summary>
        public void SetUIApplication(UIApplication uiApp)
        {
            // Fails fast: a null application, or one without an active document, throws instead of
            // leaving the view half configured.
            if (uiApp == null)
                throw new ArgumentNullException(nameof(uiApp), "UIApplication no puede ser nulo");

            if (uiApp.ActiveUIDocument?.Document == null)
                throw new InvalidOperationException("No hay un documento activo en Revit");

            _uiApp = uiApp;
            // The document is captured once here; later picks and the apply step use this one
            // rather than re-reading the active document.
            _document = uiApp.ActiveUIDocument?.Document;
            LogMessage("UIApplication inyectado correctamente", LogLevel.Info);
        }

        /// <summary>
        /// Inyecta el ExternalEvent y su manejador para operaciones fuera del contexto API.
        /// </summary>
        public void SetExternalEvent(ExternalEvent externalEvent, ApplyEncofradoMuroEventHandler handler)
        {
            _externalEvent = externalEvent ?? throw new ArgumentNullException(nameof(externalEvent));
            _eventHandler = handler ?? throw new ArgumentNullException(nameof(handler));
            // The handler is given the same event instance, so the view and the handler share one
            // ExternalEvent.
            _eventHandler.SetExternalEvent(externalEvent);
            LogMessage("ExternalEvent inyectado en modulo Muro", LogLevel.Info);
        }

        // ============================================================
        // EVENTOS DE UI
        // ============================================================

        /// <summary>
        /// Selección de muros en Revit — abre selección sin operar directamente la transacción.
        /// </summary>
        private void OnSelectarMuroClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without the injected context there is nothing to pick from, so the user gets a
                // dialog and the window stays visible.
                if (_uiApp == null || _document == null)
                {
                    Diagnostics2.Dialogs.Show(ERROR_TITLE, MelmeBex.Localization.Lang.Get("Common_RevitContextUnavail"), Diagnostics2.Dialogs.MessageIcon.Error);
                    return;
                }

                LogMessage("Iniciando seleccion de muros", LogLevel.Info);

                // Ocultar ventana para selección
                var parentWindow = Window.GetWindow(this);
                // The panel's window is hidden so the model view is free for PickObjects; every
                // exit path below shows it again: after the picks, on cancel and in the outer
                // catch.
                parentWindow?.Hide();

                // Limpiar selección previa
                _selectedWalls.Clear();

                // The list was cleared just above, so a cancelled pick leaves no walls selected;
                // the Revit selection is also emptied before the prompt.
                var selection = _uiApp.ActiveUIDocument?.Selection;
                
                // Clear basic selection if needed, then ask for new picks in the "safe" opening phase
                selection.SetElementIds(new List<ElementId>());

                try
                {
                    // PickObjects blocks until the user finishes or presses Escape, which throws
                    // OperationCanceledException; WallSelectionFilter decides which elements and
                    // references can be picked.
                    var pickedRefs = selection.PickObjects(
                        ObjectType.Element,
                        new WallSelectionFilter(_document),
                        MelmeBex.Localization.Lang.Get("Encofra_Pick_Muros"));

                    // Element picking only returns the link instance itself, so when a link was
                    // clicked the walls inside linked models are picked in a second step.
                    if (pickedRefs != null && pickedRefs.Any(r => _document.GetElement(r.ElementId) is RevitLinkInstance))
                    {
                        var linkedRefs = selection.PickObjects(
                            ObjectType.LinkedElement,
                            new WallSelectionFilter(_document),
                            MelmeBex.Localization.Lang.Get("Encofra_Pick_Muros"));
                        pickedRefs = pickedRefs.Where(r => !(_document.GetElement(r.ElementId) is RevitLinkInstance))
                            .Concat(linkedRefs ?? new List<Reference>())
                            .ToList();
                    }

                    if (pickedRefs != null && pickedRefs.Count > 0)
                    {
                        foreach (var reference in pickedRefs)
                        {
                            // Looked up in the host document, so a pick on a linked model yields
                            // the RevitLinkInstance here, not the wall inside it.
                            var element = _document.GetElement(reference.ElementId);

                            if (element is RevitLinkInstance)
                            {
                                // FromLinkedReference resolves the element inside the link; only a
                                // result that is a Wall is kept, and anything else is dropped
                                // without a message.
                                var linkedRef = LinkedElementContext.FromLinkedReference(reference, _document);
                                if (linkedRef?.Element is Wall linkedWall)
                                {
                                    _selectedWalls.Add(linkedRef);
                                    LogMessage(
                                        $"Muro vinculado: {linkedWall.Name} (ID: {linkedWall.Id})",
                                        LogLevel.Info);
                                }
                            }
                            else if (element is Wall hostWall)
                            {
                                // Host walls are wrapped with FromHost so every entry has the
                                // LinkedElementContext shape that later steps use (IsLinked,
                                // TransformBBox).
                                _selectedWalls.Add(LinkedElementContext.FromHost(hostWall));
                                LogMessage(
                                    $"Muro anfitrión: {hostWall.Name} (ID: {hostWall.Id})",
                                    LogLevel.Info);
                            }
                        }

                        // Caption first, then suggested spacings; both run only when at least one
                        // reference came back.
                        ActualizarStatusSeleccion();
                        AutoCalcularParametros();
                    }

                    // Restaurar ventana
                    parentWindow?.Show();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Escape is a normal outcome, logged as info rather than shown as an error.
                    LogMessage("Seleccion cancelada por el usuario", LogLevel.Info);
                    parentWindow?.Show();
                }
            }
            catch (Exception ex)
            {
                // Any other failure, even one raised before the window was hidden, restores the
                // window before the error dialog.
                var parentWindow = Window.GetWindow(this);
                parentWindow?.Show();
                LogMessage($"Error al seleccionar muros: {ex.Message}", LogLevel.Error);
                Diagnostics2.Dialogs.Show(ERROR_TITLE,
                    string.Format(MelmeBex.Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Aplica encofrado de muro a través de ExternalEvent.
        /// </summary>
        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_uiApp == null || _document == null)
                {
                    Diagnostics2.Dialogs.Show(ERROR_TITLE, MelmeBex.Localization.Lang.Get("Common_RevitContextUnavail"), Diagnostics2.Dialogs.MessageIcon.Error);
                    return;
                }

                // Checked separately from the Revit context so the dialog tells which injection is
                // absent.
                if (_eventHandler == null || _externalEvent == null)
                {
                    Diagnostics2.Dialogs.Show(ERROR_TITLE, MelmeBex.Localization.Lang.Get("Encofra_HandlerNotConfigured"), Diagnostics2.Dialogs.MessageIcon.Error);
                    return;
                }

                // ValidarSeleccion shows its own warning, so this only returns; ValidarParametros
                // shows nothing, so its warning is raised here.
                if (!ValidarSeleccion())
                    return;

                if (!ValidarParametros())
                {
                    Diagnostics2.Dialogs.Show(WARNING_TITLE,
                        MelmeBex.Localization.Lang.Get("Common_CompleteParams"), Diagnostics2.Dialogs.MessageIcon.Warning);
                    return;
                }

                LogMessage($"Aplicando configuracion a {_selectedWalls.Count} muro(s)", LogLevel.Info);

                // Validation must come first because RecopilarParametros parses with D, which
                // throws on empty or malformed text; such a throw would end in the catch below as
                // a generic error dialog.
                var parametros = RecopilarParametros();
                // Passes the host document, the selection list and the dictionary; the formwork
                // itself is built by the handler, not in this click.
                _eventHandler.EjecutarEncofrado(_document, _selectedWalls, parametros);
                LogMessage("Encofrado de muro disparado via ExternalEvent", LogLevel.Info);
            }
            catch (Exception ex)
            {
                LogMessage($"Error al aplicar encofrado: {ex.Message}", LogLevel.Error);
                Diagnostics2.Dialogs.Show(ERROR_TITLE,
                    string.Format(MelmeBex.Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        // ============================================================
        // MÉTODOS DE VALIDACIÓN Y ESTADOS
        // ============================================================

        /// <summary>
        /// Valida que se hayan seleccionado muros.
        /// </summary>
        private bool ValidarSeleccion()
        {
            // An empty list means no wall survived the pick, so the user is warned to select
            // walls.
            if (_selectedWalls == null || _selectedWalls.Count == 0)
            {
                Diagnostics2.Dialogs.Show(WARNING_TITLE,
                    MelmeBex.Localization.Lang.Get("Encofra_SelectWalls"), Diagnostics2.Dialogs.MessageIcon.Warning);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Calcula los parámetros de encofrado a partir de la altura del muro más alto seleccionado.
        /// Parámetros calculados: DistanciaSoleras, DistanciaPies, AlturaApoyoPuntales.
        /// Se disparan automáticamente tras seleccionar los muros.
        /// </summary>
        private void AutoCalcularParametros()
        {
            try
            {
                if (_selectedWalls == null || _selectedWalls.Count == 0) return;

                // Tracks the tallest vertical extent in Revit internal units (feet); it stays 0 if
                // no entry yields a usable box.
                double alturaFreno = 0;
                foreach (var wallCtx in _selectedWalls)
                {
                    if (wallCtx.Element is not Autodesk.Revit.DB.Wall w) continue;
                    // The wall's bounding box goes through the context's TransformBBox before its
                    // height is read; a null box skips the wall.
                    var bb = wallCtx.TransformBBox(w.get_BoundingBox(null));
                    
                    if (bb == null) continue;
                    // Only the largest Z extent is kept, so one tall wall drives the suggestions
                    // for every picked wall.
                    double hM = bb.Max.Z - bb.Min.Z;
                    if (hM > alturaFreno) alturaFreno = hM;
                }

                // Below 0.0001 ft no usable wall was found, and the fields keep whatever the user
                // typed.
                if (alturaFreno < 0.0001) return; // sin datos válidos

                // Thresholds below are in meters and inclusive. Example: a tallest wall of 3.0 m
                // gives soleras 0.40 (over 2.5, up to 3.5), pies 0.40 (over 2.0, up to 3.5) and
                // apoyo 1.5 (over 2.0, up to 4.0, so half).
                double hMetros = EncofradoUtils.FeetToMeters(alturaFreno);

                // Distancia soleras: a más altura → menos separación (mín. 0.30 m)
                double distSoleras = hMetros <= 1.5 ? 0.60
                                   : hMetros <= 2.5 ? 0.50
                                   : hMetros <= 3.5 ? 0.40 : 0.30;

                // Distancia entre pies: un poco más cerrada que soleras
                double distPies = hMetros <= 2.0 ? 0.50
                                : hMetros <= 3.5 ? 0.40 : 0.30;

                // Altura de apoyo: el lateral del muro o puntal toca el suelo
                // Para muros de hasta 2 m → altura completa; hasta 4 m → la mitad; más alto → un tercio
                double alturaApoyo = hMetros <= 2.0 ? hMetros
                                   : hMetros <= 4.0 ? hMetros / 2.0
                                   : hMetros / 3.0;

                // Overwrites only these three fields, even if the user had edited them; no other
                // field is touched here.
                SetTextBoxValue(TxtDistanciaSoleras, distSoleras);
                SetTextBoxValue(TxtDistanciaPies, distPies);
                SetTextBoxValue(TxtAlturaApoyo, alturaApoyo);

                LogMessage($"Auto-calc: H={hMetros:F2}m → soleras@{distSoleras}m, pies@{distPies}m, apoyo@{alturaApoyo:F2}m",
                    LogLevel.Info);
            }
            catch (Exception ex)
            {
                // The suggestions are optional, so a failure is only logged and the picked walls
                // stay selected.
                LogMessage($"AutoCalcularParametros: {ex.Message}", LogLevel.Warning);
            }
        }

        private static void SetTextBoxValue(System.Windows.Controls.TextBox? tb, double value)
        {
            // At most two decimals with the invariant period, e.g. 1.524 becomes "1.52" and 0.40
            // becomes "0.4", so ValidarParametros and D can parse the text back.
            if (tb != null)
                tb.Text = value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Valida que los campos numéricos contengan valores válidos.
        /// </summary>
        private bool ValidarParametros()
        {
            try
            {
                // Each of these fields must hold a non-negative number before RecopilarParametros
                // reads it with D.
                TextBox[] controlesDouble = new[]
                {
                    TxtOffsetTop, TxtOffsetBase, TxtEspesorTablas, TxtAnchoTablas,
                    TxtEspesorSoleras, TxtAnchoSoleras, TxtDistanciaSoleras, TxtOffsetPrimeraSolera,
                    TxtEspesorPies, TxtAnchoPies, TxtDistanciaPies, TxtDiametroTirante,
                    TxtDistanciaTirantes, TxtEspesorPuntales, TxtAnchoPuntales,
                    TxtSeparacionBase, TxtAlturaApoyo, TxtDistanciaPuntales,
                    TxtClavoDiam, TxtClavoLargo, TxtClavoVueloCm, TxtPuntaEstacaCm,
                    TxtEstacaSobresaleCm, TxtEstacaEnterradaMaxCm, TxtAmarreDiam
                };

                foreach (var control in controlesDouble)
                {
                    // Stops at the first failing field; blank or whitespace-only text fails.
                    if (string.IsNullOrWhiteSpace(control.Text))
                        return false;

                    // NumberStyles.Float with the invariant culture accepts "0.5" and "1e-2" but
                    // rejects "0,5", since thousands separators are not allowed; zero passes and
                    // any negative value fails.
                    if (!double.TryParse(control.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double valor) ||
                        valor < 0.0)
                        return false;
                }

                return true;
            }
            catch
            {
                // Any exception during the check counts as invalid input instead of reaching
                // OnApplyClick.
                return false;
            }
        }

        /// <summary>
        /// Actualiza el contador de muros y the status de selección.
        /// </summary>
        private void ActualizarStatusSeleccion()
        {
            // With no walls the button falls back to the plain select caption.
            if (_selectedWalls == null || _selectedWalls.Count == 0)
            {
                BtnSeleccionarMuro.Content = MelmeBex.Localization.Lang.Get("Common_Select");
            }
            else
            {
                // Example: 3 picked walls, 1 of them linked, format Encofra_Sel_Muros with 3 and
                // append Encofra_Sel_Vinculados formatted with 1; with no linked walls the second
                // part is left out.
                var linkedCount = _selectedWalls.Count(w => w.IsLinked);
                var selectionText = string.Format(
                    MelmeBex.Localization.Lang.Get("Encofra_Sel_Muros"),
                    _selectedWalls.Count);
                if (linkedCount > 0)
                    selectionText += string.Format(
                        MelmeBex.Localization.Lang.Get("Encofra_Sel_Vinculados"),
                        linkedCount);
                BtnSeleccionarMuro.Content = selectionText;
            }
        }

        // ============================================================
        // MÉTODOS AUXILIARES DE RECOPILACIÓN Y PARSING
        // ============================================================

        // Parse helpers locales (solo se usan en RecopilarParametros)
        private static double D(TextBox t) => double.Parse(t.Text, NumberStyles.Float, CultureInfo.InvariantCulture);
        /// <summary>
        /// D parses strictly and throws on bad text; DDef never throws and falls back to def when
        /// the box is null, the text does not parse or the value is zero or negative, e.g. "0" in
        /// TxtTemperatura yields 20.0.
        /// </summary>
        private static double DDef(TextBox t, double def)
            => t != null && double.TryParse(t.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0 ? v : def;

        /// <summary>
        /// Recopila TODOS los parámetros de la UI.
        /// </summary>
        private Dictionary<string, object> RecopilarParametros()
        {
            // Checkboxes map a null IsChecked to false; LadoEncofrado stays an int index (0 Ambos,
            // 1 Exterior, 2 Interior), while ModoArriostre (0 Estaca, 1 Losa) and TipoAmarre (0
            // Alambre, 1 Varilla) are stored as doubles. The ACI inputs use DDef, so they fall
            // back to 2.0, 20.0 and 2400.0 instead of throwing.
            return new Dictionary<string, object>
            {
                // Apuntalamiento
                { "ModeladoCompleto",          ChkModeladoCompleto.IsChecked ?? false },
                { "LadoEncofrado",              CmbLadoEncofrado.SelectedIndex },
                { "OffsetTopM",                D(TxtOffsetTop) },
                { "OffsetBaseM",               D(TxtOffsetBase) },

                // Tablas (galvanizadas)
                { "EspesorTablas",             D(TxtEspesorTablas) },
                { "AnchoTablas",               D(TxtAnchoTablas) },

                // Soleras (O 48.26 mm)
                { "EspesorSoleras",            D(TxtEspesorSoleras) },
                { "AnchoSoleras",              D(TxtAnchoSoleras) },
                { "DistanciaSoleras",          D(TxtDistanciaSoleras) },
                { "OffsetPrimeraSolera",       D(TxtOffsetPrimeraSolera) },

                // Pies derechos
                { "EspesorPies",               D(TxtEspesorPies) },
                { "AnchoPies",                 D(TxtAnchoPies) },
                { "DistanciaPies",             D(TxtDistanciaPies) },
                { "ColocarTirantes",           ChkColocarTirantes.IsChecked ?? false },
                { "DiametroTirante",           D(TxtDiametroTirante) },
                { "DistanciaTirantes",         D(TxtDistanciaTirantes) },

                // Riostras
                { "ColocarPuntales",           ChkColocarPuntales.IsChecked ?? false },
                { "ModoArriostre",             (double)CmbModoArriostre.SelectedIndex },
                { "ClavoDiam",                 D(TxtClavoDiam) },
                { "ClavoLargo",                D(TxtClavoLargo) },
                { "ClavoVueloCm",              D(TxtClavoVueloCm) },
                { "PuntaEstacaCm",             D(TxtPuntaEstacaCm) },
                { "EstacaSobresaleCm",         D(TxtEstacaSobresaleCm) },
                { "EstacaEnterradaMaxCm",      D(TxtEstacaEnterradaMaxCm) },
                { "TipoAmarre",                (double)CmbTipoAmarre.SelectedIndex },
                { "AmarreDiam",                D(TxtAmarreDiam) },
                { "EsparragoRoscado",          ChkEsparragoRoscado.IsChecked ?? false },
                { "EspesorPuntales",           D(TxtEspesorPuntales) },
                { "AnchoPuntales",             D(TxtAnchoPuntales) },
                { "SeparacionBasePuntales",    D(TxtSeparacionBase) },
                { "AlturaApoyoPuntales",       D(TxtAlturaApoyo) },
                { "DistanciaPuntales",         D(TxtDistanciaPuntales) },

                // ACI 347
                { "UsarCalculoACI",            ChkUsarCalculoACI.IsChecked ?? false },
                { "VelocidadVaciadoMH",        DDef(TxtVelocidadVaciado, 2.0) },
                { "TemperaturaC",              DDef(TxtTemperatura, 20.0) },
                { "DensidadKgM3",              DDef(TxtDensidad, 2400.0) },
            };
        }

        // ============================================================
        // LOGGING Y TELEMETRÍA
        // ============================================================

        private void LogMessage(string mensaje, LogLevel nivel = LogLevel.Info)
        {
            try
            {
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // Maps the level to a three-letter code: Error to ERR, Warning to WRN and
                // everything else, Info included, to INF.
                var traceLevel = nivel switch
                {
                    LogLevel.Error => "ERR",
                    LogLevel.Warning => "WRN",
                    _ => "INF"
                };
            }
            catch (Exception ex)
            {
                // A failure inside this method goes to ErrorLogger, so logging never throws into
                // its caller.
                Diagnostics2.ErrorLogger.LogException("Views", "EncofraMuroView.LogMessage", ex);
            }
        }

        /// <summary>
        /// Severity passed to LogMessage, which defaults to Info when it is omitted.
        /// </summary>
        private enum LogLevel
        {
            Info,
            Warning,
            Error
        }

        // ============================================================
        // FILTRO DE SELECCIÓN DE MUROS
        // ============================================================

        private class WallSelectionFilter : ISelectionFilter
        {
            /// <summary>
            /// Host document that AllowReference uses to find the link instance a reference points
            /// into.
            /// </summary>
            private readonly Document _hostDoc;

            public WallSelectionFilter(Document hostDoc)
            {
                _hostDoc = hostDoc;
            }

            /// <summary>
            /// Link instances always pass so the user can click into linked models; any other
            /// element passes only when its category is walls.
            /// </summary>
            public bool AllowElement(Element? elem)
            {
                if (elem == null)
                    return false;

                // Permitir vínculos (RevitLinkInstance)
                if (elem is RevitLinkInstance)
                    return true;

                // Permitir muros anfitrión
                if (elem.Category == null)
                    return false;

                try
                {
                    // The category id is turned into a BuiltInCategory through its numeric value;
                    // any exception here rejects the element instead of breaking the pick.
                    var catEnum = ((BuiltInCategory)(int)ModelExtensions.ElementIdToLong(elem.Category.Id));
                    return catEnum == BuiltInCategory.OST_Walls;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Accepts only references into a linked document: a null or invalid LinkedElementId
            /// returns false.
            /// </summary>
            public bool AllowReference(Reference? reference, XYZ point)
            {
                if (reference?.LinkedElementId == null || reference.LinkedElementId == ElementId.InvalidElementId)
                    return false;

                try
                {
                    // The reference's ElementId names the link instance in the host; its link
                    // document is then asked for the element behind LinkedElementId.
                    var linkInstance = _hostDoc?.GetElement(reference.ElementId) as RevitLinkInstance;
                    if (linkInstance == null)
                        return false;

                    // A link whose document is not loaded gives null here, and the reference is
                    // then rejected.
                    var linkDoc = linkInstance.GetLinkDocument();
                    var linkedElem = linkDoc?.GetElement(reference.LinkedElementId);

                    if (linkedElem?.Category == null)
                        return false;

                    // The same wall-category test as AllowElement, applied to the element inside
                    // the link.
                    var catEnum = ((BuiltInCategory)(int)ModelExtensions.ElementIdToLong(linkedElem.Category.Id));
                    return catEnum == BuiltInCategory.OST_Walls;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
