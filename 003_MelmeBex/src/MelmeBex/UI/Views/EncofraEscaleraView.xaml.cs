/*
 * Lets the user pick stairs in the Revit model, including stairs inside linked models, then checks
 * the formwork dimension fields and hands the chosen stairs plus a dictionary of named values to
 * ApplyEncofradoEscaleraEventHandler. SetUIApplication and SetExternalEvent must run before either
 * button is clicked. Otherwise the click handlers stop with an error dialog. The stair list is
 * filled by the select button and read by the apply button. A later pick replaces it, but only
 * when the pick returns something. On apply, ValidarParametros must pass before
 * RecopilarParametros runs, because RecopilarParametros parses every field and does not guard
 * against bad text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Helpers.Encofra;
using Annotations;
using ContractDocuments;
using Diagnostics2;

namespace MelmeBex.UI.Views
{
    public partial class EncofraEscaleraView : UserControl
    {
        private UIApplication _uiApp;
        /// <summary>
        /// Assigned only in SetUIApplication, from the document active at that moment. It is not
        /// refreshed if the active document changes later.
        /// </summary>
        private Document _document;
        private ExternalEvent _externalEvent;
        
        /// <summary>
        /// Handler encargado de ejecutar el encofrado de escalera.
        /// </summary>
        private ApplyEncofradoEscaleraEventHandler _eventHandler;
        
        /// <summary>
        /// Expression-bodied, so the text is looked up on every access and follows the current
        /// language whenever a dialog opens.
        /// </summary>
        private string ERROR_TITLE => Localization.Lang.Get("Common_Error");
        private string WARNING_TITLE => Localization.Lang.Get("Common_Warning");

        /// <summary>
        /// Keeps a reference to the selected stairs (elements) for tracking purposes.
        /// </summary>
        private readonly List<LinkedElementContext> _selectedStairs = new List<LinkedElementContext>();

        public EncofraEscaleraView()
        {
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, new[] { "CmbMedidas" });
            OpcionesVistaEncofrado.Aplicar(this, Models.Encofra.Diseno.ModuloEncofrado.Escalera);
        }

        /// <summary>
        /// Set the UIApplication for Revit context.
        /// </summary>
        public void SetUIApplication(UIApplication uiApp)
        {
            _uiApp = uiApp;
            // If there is no UI application or no active UI document, _document stays null, and
            // both click handlers show the context error.
            _document = uiApp?.ActiveUIDocument?.Document;
        }

        /// <summary>
        /// Sets the external event and event handler used to execute the stairs formwork.
        /// </summary>
        public void SetExternalEvent(ExternalEvent externalEvent, ApplyEncofradoEscaleraEventHandler handler)
        {
            _externalEvent = externalEvent;
            _eventHandler = handler;
            // A null handler is accepted here. OnApplyClick later refuses to run until both the
            // handler and the event are set.
            if (_eventHandler != null)
            {
                _eventHandler.SetExternalEvent(externalEvent);
            }
        }

        private void OnSelectarEscaleraClick(object sender, RoutedEventArgs e)
        {
            if (_uiApp == null || _document == null)
            {
                Dialogs.Show(ERROR_TITLE, Localization.Lang.Get("Common_RevitContextUnavail"), Dialogs.MessageIcon.Error);
                return;
            }

            // GetWindow returns null when the control is not hosted in a Window, so every Hide and
            // Show below uses a null check.
            var win = Window.GetWindow(this);

            try
            {
                // Ocultar la ventana mientras el usuario selecciona la escalera en Revit
                win?.Hide();

                // The inner try lets a cancelled pick end quietly, and its finally shows the
                // window again on every path. The outer catch reports any other failure and shows
                // the window a second time, which has no effect on a window that is already
                // visible.
                try
                {
                    // Permitimos seleccionar varios elementos, capturando elementos vinculados también
                    IList<Reference> pickedRefs = _uiApp.ActiveUIDocument.Selection.PickObjects(
                        ObjectType.Element,
                        new StairsSelectionFilter(_document),
                        Localization.Lang.Get("Encofra_Pick_Escaleras")
                    );

                    // Element picking only returns the link instance itself, so when a link was
                    // clicked the stairs inside linked models are picked in a second step.
                    if (pickedRefs != null && pickedRefs.Any(r => _document.GetElement(r.ElementId) is RevitLinkInstance))
                    {
                        var linkedRefs = _uiApp.ActiveUIDocument.Selection.PickObjects(
                            ObjectType.LinkedElement,
                            new StairsSelectionFilter(_document),
                            Localization.Lang.Get("Encofra_Pick_Escaleras"));
                        pickedRefs = pickedRefs.Where(r => !(_document.GetElement(r.ElementId) is RevitLinkInstance))
                            .Concat(linkedRefs ?? new List<Reference>())
                            .ToList();
                    }
                
                    // An empty or null result leaves the earlier selection and button label
                    // untouched.
                    if (pickedRefs != null && pickedRefs.Count > 0)
                    {
                        _selectedStairs.Clear();
                        foreach (var pickedRef in pickedRefs)
                        {
                            // For a stair inside a link, the reference's ElementId points to the
                            // RevitLinkInstance in the host document, not to the stair. The
                            // stair's own id is in LinkedElementId, which is why that case is
                            // resolved through FromLinkedReference.
                            Element hostEl = _document.GetElement(pickedRef.ElementId);
                            if (hostEl is RevitLinkInstance)
                            {
                                var lctx = LinkedElementContext.FromLinkedReference(pickedRef, _document);
                                // Linked picks that give no element are dropped without a message.
                                // If every pick is dropped, the list ends up empty and the button
                                // falls back to the generic label.
                                if (lctx?.Element != null)
                                {
                                    _selectedStairs.Add(lctx);
                                }
                            }
                            else if (hostEl != null)
                            {
                                _selectedStairs.Add(LinkedElementContext.FromHost(hostEl));
                            }
                        }
                        ActualizarBotonSeleccion();
                    }
                    // If null or empty, treat as "no selection" and do not overwrite previous selection
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Usuario canceló la selección - continuar normalmente
                }
                finally
                {
                    win?.Show();
                }
            }
            catch (Exception ex)
            {
                if (win != null) win.Show();
                Dialogs.Show(ERROR_TITLE, string.Format(Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }
        
        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_uiApp == null || _document == null)
                {
                    Dialogs.Show(ERROR_TITLE, Localization.Lang.Get("Common_RevitContextUnavail"), Dialogs.MessageIcon.Error);
                    return;
                }

                if (_eventHandler == null || _externalEvent == null)
                {
                    Dialogs.Show(ERROR_TITLE, Localization.Lang.Get("Encofra_HandlerNotConfigured"), Dialogs.MessageIcon.Error);
                    return;
                }
                
                // Validar que se ha seleccionado una escalera
                if (_selectedStairs == null || _selectedStairs.Count == 0)
                {
                    Dialogs.Show(WARNING_TITLE, Localization.Lang.Get("Encofra_SelectStairs"), Dialogs.MessageIcon.Warning);
                    return;
                }
                
                // Validar parámetros
                if (!ValidarParametros())
                {
                    Dialogs.Show(WARNING_TITLE, Localization.Lang.Get("Common_CompleteParams"), Dialogs.MessageIcon.Warning);
                    return;
                }
                
                // Recopilar parámetros del formulario
                var parametros = RecopilarParametros();
                // Added after collection, so this flag is not part of RecopilarParametros. Unlike
                // the other checkboxes there, it is true only when explicitly checked.
                parametros["ModeladoCompleto"] = ChkModeladoCompleto.IsChecked == true;

                // The field itself is passed. Clear in a later selection works on this same list
                // instance.
                _eventHandler.EjecutarEncofrado(_document, _selectedStairs, parametros);
            }
            catch (Exception ex)
            {
                Dialogs.Show(ERROR_TITLE, string.Format(Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }
        
        private bool ValidarParametros()
        {
            // Every field is required, including those for wedges, sleepers and nails whose
            // checkboxes may be unchecked. This guarantees that each ReadDoubleValue call in
            // RecopilarParametros has text to parse.
            var camposRequeridos = new[]
            {
                TxtEspesorFondo, TxtAnchoTabloncillo, TxtEspesorContrahuella, TxtEspesorLateral, TxtAlturaLateral,
                TxtEspesorSolera, TxtAnchoSolera, TxtSobreanchoSolera, TxtLargoPuntal, TxtAlturaPuntal,
                TxtDistanciaPuntales, TxtDistanciaTransversal, TxtLargoCabezal, TxtEspesorCabezal, TxtOffsetCabezal,
                TxtGrosorTornapunta, TxtAlturaTornapunta,
                TxtCunaAlto, TxtCunaLargo, TxtDurmienteEspesor, TxtDurmienteAncho, TxtClavoDiam, TxtClavoLargo, TxtClavoVuelo, TxtHolguraBarba
            };

            foreach (var campo in camposRequeridos)
            {
                if (string.IsNullOrWhiteSpace(campo.Text)) return false;
                
                // The invariant culture means "2.5" passes and "2,5" fails, whatever the Windows
                // regional settings are.
                if (!double.TryParse(campo.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double valor)) return false;
                
                // Zero is accepted. Only negative values are rejected, and the first failing field
                // ends the check.
                if (valor < 0) return false;
            }
            
            return true;
        }

        /// <summary>
        /// Updates the text of the select button to reflect the number of currently
        /// selected stairs. If none are selected, reverts back to the generic label.
        /// </summary>
        private void ActualizarBotonSeleccion()
        {
            if (_selectedStairs == null || _selectedStairs.Count == 0)
            {
                BtnSelecScalera.Content = Localization.Lang.Get("Common_Select");
                return;
            }

            // Example: three stairs with one from a link. The label is the Encofra_Sel_Escaleras
            // text formatted with 3, followed by the Encofra_Sel_Vinculados text formatted with 1.
            int linked = _selectedStairs.Count(c => c.IsLinked);
            string suffix = string.Format(Localization.Lang.Get("Encofra_Sel_Escaleras"), _selectedStairs.Count);
            if (linked > 0)
            {
                suffix += string.Format(Localization.Lang.Get("Encofra_Sel_Vinculados"), linked);
            }
            BtnSelecScalera.Content = suffix;
        }

        /// <summary>
        /// Uses double.Parse with its default number styles and throws on text it cannot read.
        /// Callers rely on ValidarParametros having accepted the text first.
        /// </summary>
        internal static double ReadDoubleValue(TextBox tb) => double.Parse(tb.Text, System.Globalization.CultureInfo.InvariantCulture);

        private Dictionary<string, object> RecopilarParametros()
        {
            // The handler receives values by string key, so a misspelled or renamed key is not
            // caught by the compiler. Several keys differ from their field names, for example
            // TxtDurmienteEspesor maps to DurmienteEspesorIn.
            return new Dictionary<string, object>
            {
                ["ModelarFondo"] = ChkModelarFondo.IsChecked ?? true,
                ["ModelarContrahuellas"] = ChkModelarContrahuellas.IsChecked ?? true,
                ["ModelarLaterales"] = ChkModelarLaterales.IsChecked ?? true,
                ["ModelarSoleras"] = ChkModelarSoleras.IsChecked ?? true,
                ["ModelarPuntales"] = ChkModelarPuntales.IsChecked ?? true,
                ["ModelarDescansos"] = ChkModelarDescansos.IsChecked ?? true,
                ["ModelarCabezales"] = ChkModelarCabezales.IsChecked ?? true,
                ["ModelarTornapuntas"] = ChkModelarTornapuntas.IsChecked ?? true,

                ["EspesorFondo"] = ReadDoubleValue(TxtEspesorFondo),
                ["AnchoTabloncillo"] = ReadDoubleValue(TxtAnchoTabloncillo),
                ["EspesorContrahuella"] = ReadDoubleValue(TxtEspesorContrahuella),
                ["EspesorLateral"] = ReadDoubleValue(TxtEspesorLateral),
                ["AlturaLateral"] = ReadDoubleValue(TxtAlturaLateral),
                ["EspesorSolera"] = ReadDoubleValue(TxtEspesorSolera),
                ["AnchoSolera"] = ReadDoubleValue(TxtAnchoSolera),
                ["SobreanchoSolera"] = ReadDoubleValue(TxtSobreanchoSolera),
                ["LargoPuntal"] = ReadDoubleValue(TxtLargoPuntal),
                ["AlturaPuntal"] = ReadDoubleValue(TxtAlturaPuntal),
                ["DistanciaPuntales"] = ReadDoubleValue(TxtDistanciaPuntales),
                ["DistanciaTransversal"] = ReadDoubleValue(TxtDistanciaTransversal),
                ["LargoCabezal"] = ReadDoubleValue(TxtLargoCabezal),
                ["EspesorCabezal"] = ReadDoubleValue(TxtEspesorCabezal),
                ["OffsetCabezal"] = ReadDoubleValue(TxtOffsetCabezal),
                ["GrosorTornapunta"] = ReadDoubleValue(TxtGrosorTornapunta),
                ["AlturaTornapunta"] = ReadDoubleValue(TxtAlturaTornapunta),

                // Opcionales
                ["ModelarDurmientes"] = ChkModelarDurmientes.IsChecked == true,
                ["ModelarCunas"] = ChkModelarCunas.IsChecked == true,
                ["DurmienteEspesorIn"] = ReadDoubleValue(TxtDurmienteEspesor),
                ["DurmienteAnchoIn"] = ReadDoubleValue(TxtDurmienteAncho),
                ["CunaAltoCm"] = ReadDoubleValue(TxtCunaAlto),
                ["CunaLargoCm"] = ReadDoubleValue(TxtCunaLargo),
                ["ClavoDiam"] = ReadDoubleValue(TxtClavoDiam),
                ["ClavoLargo"] = ReadDoubleValue(TxtClavoLargo),
                ["ClavoVueloCm"] = ReadDoubleValue(TxtClavoVuelo),
                ["HolguraBarbaCm"] = ReadDoubleValue(TxtHolguraBarba)
            };
        }
        
        /// <summary>
        /// Decides which elements and references the pick in OnSelectarEscaleraClick accepts.
        /// Stairs are recognised by comparing the category id with OST_Stairs as an integer.
        /// </summary>
        private class StairsSelectionFilter : ISelectionFilter
        {
            private readonly Document _hostDoc;

            /// <summary>
            /// The host document is optional. Without it, AllowReference cannot find the link
            /// instance and rejects every reference.
            /// </summary>
            public StairsSelectionFilter(Document hostDoc = null)
            {
                _hostDoc = hostDoc;
            }

            public bool AllowElement(Element elem)
            {
                if (elem == null)
                    return false;

                // Allow RevitLinkInstance so user can click on it, then check the internal element
                if (elem is RevitLinkInstance)
                    return true;

                // Elements without a category, such as some internal elements, are rejected before
                // the id comparison.
                if (elem.Category == null)
                    return false;

                // Stairs category
                return ModelExtensions.ElementIdToInt(elem.Category.Id) == (int)Autodesk.Revit.DB.BuiltInCategory.OST_Stairs;
            }

            public bool AllowReference(Reference reference, XYZ point)
            {
                // A reference with no linked element id, such as one to a host element, always
                // returns false here.
                if (reference?.LinkedElementId == null || reference.LinkedElementId == Autodesk.Revit.DB.ElementId.InvalidElementId)
                    return false;

                // Check if the linked element is a Stairs
                try
                {
                    var linkInst = _hostDoc?.GetElement(reference.ElementId) as Autodesk.Revit.DB.RevitLinkInstance;
                    if (linkInst == null) return false;

                    // GetLinkDocument returns null for an unloaded link. The null-conditional
                    // calls then reach the category check and return false.
                    var linkedDoc = linkInst.GetLinkDocument();
                    var linkedElement = linkedDoc?.GetElement(reference.LinkedElementId);
                    if (linkedElement?.Category == null) return false;

                    return ModelExtensions.ElementIdToInt(linkedElement.Category.Id) == (int)Autodesk.Revit.DB.BuiltInCategory.OST_Stairs;
                }
                catch { return false; }
            }
        }
    }
}
