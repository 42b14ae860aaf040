/*
 * Collects beam and intersecting-element selections from the active Revit document, then validates
 * and packs the panel's formwork settings for an external event handler. The host must call
 * SetUIApplication and SetExternalEvent before the buttons do anything useful: the selection and
 * apply handlers return early without a UIApplication and document, and apply stops without a
 * handler. The beam picker keeps linked-model beams as LinkedElementContext entries and local
 * beams as host contexts. Intersecting elements are kept as plain host-document elements. On
 * apply, the beam list, element list and a string-keyed dictionary of bools and doubles go to
 * ApplyEncofradoVigaEventHandler.EjecutarEncofrado.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Annotations;
using ContractDocuments;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Localization;
using MelmeBex.Models.Encofra.Diseno;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Lógica de interacción para EncofraVigaView.xaml
    /// </summary>
    public partial class EncofraVigaView : UserControl
    {
        /// <summary>
        /// Set only through SetUIApplication. Every button handler checks it, together with
        /// _document, before touching Revit.
        /// </summary>
        private UIApplication _uiApp;
        private Document _document;
        /// <summary>
        /// Replaced by each beam pick. Each entry either wraps a local element or carries a linked
        /// element with its link context. OnApplyClick requires at least one entry.
        /// </summary>
        private List<LinkedElementContext> _selectedBeams;
        /// <summary>
        /// Replaced by each element pick and passed unchanged to the handler. It may stay empty,
        /// because apply does not check it.
        /// </summary>
        private List<Element> _selectedElements;
        private ExternalEvent _externalEvent;
        /// <summary>
        /// Stays null until SetExternalEvent runs. OnApplyClick shows an error dialog in that case
        /// instead of running.
        /// </summary>
        private ApplyEncofradoVigaEventHandler _eventHandler;

        public EncofraVigaView()
        {
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, new[] { "CmbMedidas" });
            OpcionesVistaEncofrado.Aplicar(
                this,
                ModuloEncofrado.Viga);
            // Both lists are created here, so the Count checks made before any pick see an empty
            // list, not null.
            _selectedBeams = new List<LinkedElementContext>();
            _selectedElements = new List<Element>();
        }

        /// <summary>
        /// A null argument throws. A UIApplication with no active UIDocument leaves _document null,
        /// which silently disables picking and makes apply show the context-unavailable error.
        /// </summary>
        public void SetUIApplication(UIApplication uiApp)
        {
            if (uiApp == null)
                throw new ArgumentNullException(nameof(uiApp));

            _uiApp = uiApp;
            _document = uiApp.ActiveUIDocument?.Document;
        }

        public void SetExternalEvent(ExternalEvent externalEvent, ApplyEncofradoVigaEventHandler handler)
        {
            _externalEvent = externalEvent ?? throw new ArgumentNullException(nameof(externalEvent));
            _eventHandler = handler ?? throw new ArgumentNullException(nameof(handler));
            // The handler receives the same ExternalEvent instance this view stores, so both sides
            // refer to one event.
            _eventHandler.SetExternalEvent(_externalEvent);
        }

        private void OnWindowMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        /// <summary>
        /// The host window is hidden while Revit's own picker runs. Every exit path shows it again,
        /// including cancel and unexpected errors.
        /// </summary>
        private void OnSelectarVigaClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_uiApp == null || _document == null)
                    return;

                
                // GetWindow may return null when the control is not inside a Window. The Hide and
                // Show calls are skipped in that case.
                Window parentWindow = Window.GetWindow(this);
                if (parentWindow != null)
                    parentWindow.Hide();

                // Usar Reference.Pick API en lugar de collector
                try
                {
                    // The earlier beam selection is cleared before picking. A cancelled pick
                    // therefore leaves no beams selected, and apply will then refuse with the
                    // select-beam warning.
                    _selectedBeams.Clear();
                    ActualizarStatusSeleccionVigas();

                    // BeamSelectionFilter limits the pick to structural framing and to references
                    // inside linked models.
                    IList<Reference> references = _uiApp.ActiveUIDocument?.Selection.PickObjects(
                        ObjectType.Element,
                        new BeamSelectionFilter(_document),
                        Lang.Get("Encofra_Pick_Vigas"));

                    // Element picking only returns the link instance itself, so when a link was
                    // clicked the beams inside linked models are picked in a second step.
                    if (references != null && references.Any(r => _document.GetElement(r.ElementId) is RevitLinkInstance))
                    {
                        var linkedRefs = _uiApp.ActiveUIDocument.Selection.PickObjects(
                            ObjectType.LinkedElement,
                            new BeamSelectionFilter(_document),
                            Lang.Get("Encofra_Pick_Vigas"));
                        references = references.Where(r => !(_document.GetElement(r.ElementId) is RevitLinkInstance))
                            .Concat(linkedRefs ?? new List<Reference>())
                            .ToList();
                    }

                    if (references != null && references.Count > 0)
                    {
                        foreach (Reference reference in references)
                        {
                            Element picked = _document.GetElement(reference.ElementId);

                            // For a reference inside a link, GetElement on the host returns the
                            // link instance, not the beam. The context is therefore rebuilt from
                            // the reference itself.
                            if (picked is RevitLinkInstance)
                            {
                                // Reference vinculada: Element.Id del host es el RevitLinkInstance,
                                // el elemento real vive en el modelo vinculado.
                                LinkedElementContext ctx = LinkedElementContext.FromLinkedReference(
                                    reference, _document);
                                // Linked references that cannot be resolved to an element are
                                // skipped, so the list never holds a context with a null Element.
                                if (ctx?.Element != null) _selectedBeams.Add(ctx);
                            }
                            else if (picked != null)
                            {
                                // Any non-link element that passes the filter is stored as a host
                                // context. Null lookups are dropped.
                                _selectedBeams.Add(LinkedElementContext.FromHost(picked));
                            }
                        }

                        ActualizarStatusSeleccionVigas();
                    }

                    // The window is shown again here on a normal finish, even when nothing was
                    // picked and the button text was not refreshed.
                    if (parentWindow != null)
                        parentWindow.Show();
                }
                catch (global::Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Usuario canceló la selección
                    if (parentWindow != null)
                        parentWindow.Show();
                }
            }
            catch (Exception ex)
            {
                // parentWindow from the try block is out of scope here, so the window is looked up
                // again to make sure it is shown after an unexpected failure.
                Window parentWindow = Window.GetWindow(this);
                if (parentWindow != null)
                    parentWindow.Show();
                LogMessage($"Error al seleccionar vigas: {ex.Message}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Follows the same hide, pick and show pattern as the beam picker, but with no selection
        /// filter, so any element category can be picked.
        /// </summary>
        private void OnSelectarElementosClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_uiApp == null || _document == null)
                    return;

                
                Window parentWindow = Window.GetWindow(this);
                if (parentWindow != null)
                    parentWindow.Hide();

                // Usar Reference.Pick API en lugar de collector
                try
                {
                    _selectedElements.Clear();
                    ActualizarStatusSeleccionElementos();

                    // No filter is passed here, unlike the beam pick.
                    IList<Reference> references = _uiApp.ActiveUIDocument?.Selection.PickObjects(
                        ObjectType.Element, Lang.Get("Encofra_Pick_Intersecciones"));

                    if (references != null && references.Count > 0)
                    {
                        foreach (Reference reference in references)
                        {
                            // Elements are resolved in the host document only, without the
                            // linked-model handling used for beams.
                            Element element = _document.GetElement(reference);
                            if (element != null)
                                _selectedElements.Add(element);
                        }

                        ActualizarStatusSeleccionElementos();
                    }

                    if (parentWindow != null)
                        parentWindow.Show();
                }
                catch (global::Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Usuario canceló la selección
                    if (parentWindow != null)
                        parentWindow.Show();
                }
            }
            catch (Exception ex)
            {
                Window parentWindow = Window.GetWindow(this);
                if (parentWindow != null)
                    parentWindow.Show();
                LogMessage($"Error al seleccionar elementos: {ex.Message}", LogLevel.Error);
            }
        }

        // aplicación
        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            // Checks run in a fixed order: Revit context, beam selection, field validation,
            // parameter collection, then handler presence. Each failed check shows its own dialog
            // and stops. Anything thrown along the way, parse errors included, is logged and shown
            // by the catch.
            try
            {
                if (_uiApp == null || _document == null)
                {
                    Diagnostics2.Dialogs.Show(ERROR_TITLE, Localization.Lang.Get("Common_RevitContextUnavail"), Diagnostics2.Dialogs.MessageIcon.Error);
                    return;
                }

                // Validar que hay al menos una viga seleccionada
                if (!ValidarSeleccionVigas())
                    return;

                // Validar que los parámetros sean válidos
                if (!ValidarParametros())
                {
                    Diagnostics2.Dialogs.Show(WARNING_TITLE, Localization.Lang.Get("Common_CompleteParams"), Diagnostics2.Dialogs.MessageIcon.Warning);
                    return;
                }

                LogMessage($"Aplicando configuración a {_selectedBeams.Count} viga(s)", LogLevel.Info);

                // Empaquetar parámetros
                var parametros = RecopilarParametros();

                // Preparar el evento externo
                if (_eventHandler == null)
                {
                    Diagnostics2.Dialogs.Show(Localization.Lang.Get("Common_Error"), Localization.Lang.Get("Encofra_InternalEventError"), Diagnostics2.Dialogs.MessageIcon.Error);
                    return;
                }

                // Only the handler is called here. The shown code does not raise the external
                // event from this view.
                _eventHandler.EjecutarEncofrado(_document, _selectedBeams, _selectedElements, parametros);
            }
            catch (Exception ex)
            {
                LogMessage($"Error al aplicar encofrado: {ex.Message}", LogLevel.Error);
                Diagnostics2.Dialogs.Show(ERROR_TITLE, string.Format(Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Mensajes para MessageBox
        /// </summary>
        private string ERROR_TITLE =>
            Localization.Lang.Get("Common_Error");

        /// <summary>
        /// Both titles are properties that are read each time, so they follow the current Lang
        /// setting when a dialog is shown.
        /// </summary>
        private string WARNING_TITLE =>
            Localization.Lang.Get("Common_Warning");

        /// <summary>
        /// Valida que hay vigas seleccionadas
        /// </summary>
        private bool ValidarSeleccionVigas()
        {
            // Shows a warning and logs it when nothing is selected. A false result makes
            // OnApplyClick return without a second dialog.
            if (_selectedBeams == null || _selectedBeams.Count == 0)
            {
                Diagnostics2.Dialogs.Show(WARNING_TITLE, Localization.Lang.Get("Encofra_SelectBeam"), Diagnostics2.Dialogs.MessageIcon.Warning);
                LogMessage("Intento de aplicar sin vigas seleccionadas", LogLevel.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks only the 21 listed text boxes, those read strictly by RecopilarParametros; the
        /// boxes read leniently through ParseDouble, such as the hardware and ACI ones, are not
        /// checked here. Zero passes and negatives fail: "0" is accepted, "-2" is rejected, and
        /// "abc" is rejected.
        /// </summary>
        private bool ValidarParametros()
        {
            try
            {
                // Validar que los TextBox no estén vacíos y sean números válidos
                var textBoxes = new[]
                {
                    TxtEspesorTablon, TxtAnchoTablon, TxtLargoCabezal, TxtEspesorCabezal,
                    TxtOffsetCabezal, TxtAnchoPieDerecho, TxtLargoPieDerecho, TxtDistanciaPieDerecho,
                    TxtLargoUnion, TxtAlturaUnion, TxtAnchoBarrote, TxtLargoBarrote, TxtEspaciadoBarrote,
                    TxtEspesorSoleraSuper, TxtAlturaSoleraSuper, TxtEspesorSoleraInf, TxtAlturaSoleraInf,
                    TxtAlturaTornapunta, TxtEspesorTornapunta, TxtLongitudTornapunta, TxtAlturaVerticalTornapunta
                };

                // All boxes are checked for blanks before any is parsed, so the log names the
                // first blank field even when an earlier field is non-numeric.
                foreach (var textBox in textBoxes)
                {
                    if (string.IsNullOrWhiteSpace(textBox.Text))
                    {
                        LogMessage($"Campo vacío: {textBox.Name}", LogLevel.Warning);
                        return false;
                    }
                }

                // Validar que los valores sean numéricos
                foreach (var textBox in textBoxes)
                {
                    // The first failing box ends the check. Only that one is logged, and
                    // OnApplyClick then shows the generic complete-parameters warning.
                    if (!double.TryParse(textBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double valor) || valor < 0)
                    {
                        LogMessage($"Valor inválido en {textBox.Name}: {textBox.Text}", LogLevel.Warning);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogMessage($"Error durante validación: {ex.Message}", LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Actualiza el status del botón de selección de vigas
        /// </summary>
        private void ActualizarStatusSeleccionVigas()
        {
            // The button text doubles as the status display. With 3 beams, 1 of them linked, it
            // shows the Encofra_Sel_Vigas text formatted with 3, followed by the
            // Encofra_Sel_Vinculados suffix formatted with 1.
            if (_selectedBeams == null || _selectedBeams.Count == 0)
            {
                BtnSelectarViga.Content = Localization.Lang.Get("Common_Select");
            }
            else
            {
                // IsLinked is counted per context, so local and linked beams can be mixed in one
                // selection.
                int linked = _selectedBeams.Count(c => c.IsLinked);
                string text = string.Format(Localization.Lang.Get("Encofra_Sel_Vigas"), _selectedBeams.Count);
                if (linked > 0) text += string.Format(Localization.Lang.Get("Encofra_Sel_Vinculados"), linked);
                BtnSelectarViga.Content = text;
            }
        }

        /// <summary>
        /// Actualiza el status del botón de selección de elementos
        /// </summary>
        private void ActualizarStatusSeleccionElementos()
        {
            // Shows the element count, or the plain select caption when the list is empty.
            if (_selectedElements.Count > 0)
            {
                BtnSelectarElementos.Content = string.Format(Localization.Lang.Get("Encofra_Sel_Elementos"), _selectedElements.Count);
            }
            else
            {
                BtnSelectarElementos.Content = Localization.Lang.Get("Common_Select");
            }
        }

        /// <summary>
        /// Recopila todos los parámetros de la UI
        /// </summary>
        private Dictionary<string, object> RecopilarParametros()
        {
            // Values are boxed as bool or double only. Combo indices are cast to double, so an
            // unselected combo gives -1.0. An indeterminate checkbox (IsChecked null) counts as
            // false. Strict double.Parse uses the invariant culture and throws on bad text into
            // OnApplyClick's catch. The fields read through ParseDouble give 0 instead.
            return new Dictionary<string, object>
            {
                { "ModeladoCompleto", ChkModeladoCompleto.IsChecked ?? false },
                { "ModelarCostados", ChkModelarCostados.IsChecked ?? false },
                { "ModelarFondo", ChkModelarFondo.IsChecked ?? false },
                { "ModelarPiesDerechos", ChkModelarPiesDerechos.IsChecked ?? false },
                { "ModelarCabezales", ChkModelarCabezales.IsChecked ?? false },
                { "ModelarUnion", ChkModelarUnion.IsChecked ?? false },
                { "ModelarBarrotes", ChkModelarBarrotes.IsChecked ?? false },
                { "ModelarSoleraSup", ChkModelarSoleraSup.IsChecked ?? false },
                { "ModelarSoleraInf", ChkModelarSoleraInf.IsChecked ?? false },
                { "LadoEncofrado", (double)CmbLadoEncofrado.SelectedIndex },
                { "ModelarTornapuntas", ChkModelarTornapuntas.IsChecked ?? false },
                
                // Dimensiones de Tablón
                { "EspesorTablon", double.Parse(TxtEspesorTablon.Text, System.Globalization.CultureInfo.InvariantCulture) },
                { "AnchoTablon", double.Parse(TxtAnchoTablon.Text, System.Globalization.CultureInfo.InvariantCulture) },
                
                // Cabezales
                { "LargoCabezal", double.Parse(TxtLargoCabezal.Text, System.Globalization.CultureInfo.InvariantCulture) },
                { "EspesorCabezal", double.Parse(TxtEspesorCabezal.Text, System.Globalization.CultureInfo.InvariantCulture) },
                { "OffsetCabezal", double.Parse(TxtOffsetCabezal.Text, System.Globalization.CultureInfo.InvariantCulture) },
                
                // Pies Derechos
                { "AnchoPieDerecho", double.Parse(TxtAnchoPieDerecho.Text, System.Globalization.CultureInfo.InvariantCulture) },
                { "LargoPieDerecho", double.Parse(TxtLargoPieDerecho.Text, System.Globalization.CultureInfo.InvariantCulture) },
                { "AlturaPieDerecho", ParseDouble(TxtAlturaPieDerecho.Text) },
                { "DistanciaPieDerecho", double.Parse(TxtDistanciaPieDerecho.Text, System.Globalization.CultureInfo.InvariantCulture) },
                
                // Unión
                { "LargoUnion", double.Parse(TxtLargoUnion.Text, System.Globalization.CultureInfo.InvariantCulture) },
                { "AlturaUnion", double.Parse(TxtAlturaUnion.Text, System.Globalization.CultureInfo.InvariantCulture) },
                
                // Barrotes
                { "AnchoBarrote", double.Parse(TxtAnchoBarrote.Text, System.Globalization.CultureInfo.InvariantCulture) },
                { "LargoBarrote", double.Parse(TxtLargoBarrote.Text, System.Globalization.CultureInfo.InvariantCulture) },
                { "EspaciadoBarrote", double.Parse(TxtEspaciadoBarrote.Text, System.Globalization.CultureInfo.InvariantCulture) },
                
                // Soleras
                { "EspesorSoleraSuper", double.Parse(TxtEspesorSoleraSuper.Text, System.Globalization.CultureInfo.InvariantCulture) },
                { "AlturaSoleraSuper", double.Parse(TxtAlturaSoleraSuper.Text, System.Globalization.CultureInfo.InvariantCulture) },
                { "EspesorSoleraInf", double.Parse(TxtEspesorSoleraInf.Text, System.Globalization.CultureInfo.InvariantCulture) },
                { "AlturaSoleraInf", double.Parse(TxtAlturaSoleraInf.Text, System.Globalization.CultureInfo.InvariantCulture) },
                
                // Tornapunta
                { "AlturaTornapunta", double.Parse(TxtAlturaTornapunta.Text, System.Globalization.CultureInfo.InvariantCulture) },
                { "EspesorTornapunta", double.Parse(TxtEspesorTornapunta.Text, System.Globalization.CultureInfo.InvariantCulture) },
                { "LongitudTornapunta", double.Parse(TxtLongitudTornapunta.Text, System.Globalization.CultureInfo.InvariantCulture) },
                { "AlturaVerticalTornapunta", double.Parse(TxtAlturaVerticalTornapunta.Text, System.Globalization.CultureInfo.InvariantCulture) },
                
                // Ensamble (Hardware)
                { "ColocarPernos", ChkColocarHardware.IsChecked ?? false },
                { "ClavoDiam", ParseDouble(TxtClavoDiam.Text) },
                { "ClavoLargo", ParseDouble(TxtClavoLargo.Text) },
                { "ClavoVueloCm", ParseDouble(TxtClavoVueloCm.Text) },
                { "CunaAltoCm", ParseDouble(TxtCunaAltoCm.Text) },
                { "CunaLargoCm", ParseDouble(TxtCunaLargoCm.Text) },
                { "PuntaEstacaCm", ParseDouble(TxtPuntaEstacaCm.Text) },
                { "TipoAmarre", (double)CmbTipoAmarre.SelectedIndex },
                { "AmarreDiam", ParseDouble(TxtAmarreDiam.Text) },
                { "EsparragoRoscado", ChkEsparragoRoscado.IsChecked ?? false },

                // Rigor ACI 347 / estanqueidad total (opt-in)
                { "UsarCalculoACI", ChkUsarCalculoACI.IsChecked ?? false },
                { "VelocidadVaciadoMH", ParseDouble(TxtVelocidadVaciado.Text) },
                { "TemperaturaC", ParseDouble(TxtTemperatura.Text) },
                { "DensidadKgM3", ParseDouble(TxtDensidad.Text) },
                { "SobrecargaObraKPa", ParseDouble(TxtSobrecargaObra.Text) }
            };
        }

        /// <summary>
        /// Parsing numérico tolerante a cadena vacía y a separador decimal coma/punto.
        /// Mantiene el comportamiento del contexto invariante pero evita FormatException
        /// cuando se pasa "" (vaciado accidental de campos) o un valor no numérico.
        /// Devuelve 0 controlado en lugar de petar en el evento de Revit.
        /// </summary>
        private static double ParseDouble(string text)
        {
            // Blank or whitespace-only text returns 0 instead of throwing.
            if (string.IsNullOrWhiteSpace(text)) return 0d;
            // A comma becomes the decimal point, so " 2,5 " is read as 2.5. Thousands grouping is
            // lost: "1.234,5" becomes "1.234.5", which fails to parse and returns 0.
            string limpio = text.Trim().Replace(",", ".");
            // NumberStyles.Float allows a sign, an exponent and surrounding whitespace, but not
            // group separators. Any failure yields 0.
            return double.TryParse(limpio,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double valor)
                ? valor
                : 0d;
        }

        /// <summary>
        /// Nivel de log para la vista
        /// </summary>
        private enum LogLevel
        {
            /// <summary>
            /// LogMessage converts by underlying value (Info 0, Warning 1, Error 2) to
            /// EncofradoUtils.LogLevel, so reordering these members changes which level is logged.
            /// </summary>
            Info,
            Warning,
            Error
        }

        private void LogMessage(string msg, LogLevel lvl = LogLevel.Info)
        {
            // Every entry from this view is logged under the fixed "Viga UI" source label.
            EncofradoUtils.Log(
                "Viga UI",
                msg,
                (EncofradoUtils.LogLevel)lvl
            );
        }

        // Filtro de selección: vigas vinculadas (el elemento encofrable útil vive
        // en el modelo vinculado) y locales de estructura.
        private class BeamSelectionFilter : ISelectionFilter
        {
            private readonly Document _hostDoc;
            /// <summary>
            /// With no host document, AllowReference cannot look up the link and rejects every
            /// reference.
            /// </summary>
            public BeamSelectionFilter(Document hostDoc = null) { _hostDoc = hostDoc; }

            /// <summary>
            /// Link instances are let through so the pick can reach elements inside linked models.
            /// A local element passes only when its category id equals OST_StructuralFraming.
            /// </summary>
            public bool AllowElement(Element elem)
            {
                if (elem == null) return false;
                if (elem is RevitLinkInstance) return true;
                return elem.Category != null
                    && ModelExtensions.ElementIdToInt(elem.Category.Id) == (int)BuiltInCategory.OST_StructuralFraming;
            }

            public bool AllowReference(Reference reference, XYZ point)
            {
                // Only references that point into a linked model pass this check. A reference with
                // a missing or invalid LinkedElementId is rejected.
                if (reference?.LinkedElementId == null ||
                    reference.LinkedElementId == ElementId.InvalidElementId)
                    return false;

                try
                {
                    // The reference's host ElementId must resolve to a RevitLinkInstance. The
                    // element is then looked up in that link's document, and the result is null
                    // when the link is unloaded.
                    if (!(_hostDoc?.GetElement(reference.ElementId) is RevitLinkInstance link))
                        return false;
                    Document linkDoc = link.GetLinkDocument();
                    Element linked = linkDoc?.GetElement(reference.LinkedElementId);
                    if (linked?.Category == null) return false;
                    return ModelExtensions.ElementIdToInt(linked.Category.Id) == (int)BuiltInCategory.OST_StructuralFraming;
                }
                catch
                {
                    // Any failure while resolving the link or its element rejects the reference
                    // instead of breaking the pick.
                    return false;
                }
            }
        }
    }
}
