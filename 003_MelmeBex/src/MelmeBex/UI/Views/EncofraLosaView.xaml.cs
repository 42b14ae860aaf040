/*
 * Code-behind for the slab formwork panel. It lets the engineer pick floors in the host model or
 * in linked models, keeps them as LinkedElementContext entries, checks the numeric fields and
 * hands a parameter dictionary to ApplyEncofradoLosaEventHandler. The host must call
 * SetUIApplication and SetExternalEvent first; until then both buttons only show an error dialog.
 * OnSelectarLosaClick fills _selectedSlabs, the only state that picking and applying share.
 * OnApplyClick checks the Revit context, the handler, the selection and the required fields in
 * that order. It then builds the dictionary with RecopilarParametros and passes it, with the
 * document and the selection, to EjecutarEncofrado.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Annotations;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Models.Encofra.Diseno;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UIApplication = Autodesk.Revit.UI.UIApplication;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Vista de Encofrado de Losa.
    /// </summary>
    public partial class EncofraLosaView : UserControl
    {
        private const string LOG_PREFIX = "[Encofra - Losa]";

        private UIApplication _uiApp;
        private Document _document;
        /// <summary>
        /// Filled by OnSelectarLosaClick and read by the validation, the button label and
        /// OnApplyClick; it is never null because the constructor creates it.
        /// </summary>
        private List<LinkedElementContext> _selectedSlabs;
        private Autodesk.Revit.UI.ExternalEvent _externalEvent;
        private ApplyEncofradoLosaEventHandler _eventHandler;
        /// <summary>
        /// Expression-bodied, so the localized title is looked up again on every dialog rather than
        /// fixed at construction.
        /// </summary>
        private string ERROR_TITLE => Localization.Lang.Get("Common_Error");
        private string WARNING_TITLE => Localization.Lang.Get("Common_Warning");

        public EncofraLosaView()
        {
            InitializeComponent();
            // Only the CmbMedidas combo is registered for state persistence; the text boxes are
            // not in this list.
            ContractDocuments.ControlStatePersistence.AttachPersistence(this, new[] { nameof(CmbMedidas) });
            OpcionesVistaEncofrado.Aplicar(this, ModuloEncofrado.Losa);
            _selectedSlabs = new List<LinkedElementContext>();
            LogMessage("UserControl Losa inicializado");
        }
        public void SetUIApplication(UIApplication uiApp)
        {
            if (uiApp == null)
                throw new ArgumentNullException(nameof(uiApp), "UIApplication no puede ser nulo");
            // Rejects an application with no open document, so _document is non-null whenever
            // _uiApp is set.
            if (uiApp.ActiveUIDocument?.Document == null)
                throw new InvalidOperationException("No hay un documento activo en Revit");
            _uiApp = uiApp;
            // The document is captured once here; picking and applying keep using it even if the
            // engineer later switches the active document.
            _document = uiApp.ActiveUIDocument?.Document;
            LogMessage("UIApplication inyectado correctamente");
        }
        public void SetExternalEvent(Autodesk.Revit.UI.ExternalEvent externalEvent, ApplyEncofradoLosaEventHandler handler)
        {
            _externalEvent = externalEvent ?? throw new ArgumentNullException(nameof(externalEvent));
            _eventHandler  = handler        ?? throw new ArgumentNullException(nameof(handler));
            // The same event is also handed to the handler, so the view and the handler hold one
            // shared ExternalEvent.
            _eventHandler.SetExternalEvent(externalEvent);
            LogMessage("ExternalEvent inyectado en modulo Losa");
        }
        private void OnWindowMouseMove(object sender, MouseEventArgs e)
        {
        }
        private void OnSelectarLosaClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // SetUIApplication has not run yet, so there is no selection object or document to
                // pick from.
                if (_uiApp == null || _document == null)
                {
                    Diagnostics2.Dialogs.Show(
                        ERROR_TITLE,
                        Localization.Lang.Get("Common_RevitContextUnavail"),
                        Diagnostics2.Dialogs.MessageIcon.Error);
                    return;
                }
                LogMessage("Iniciando seleccion de losas");
                var window = Window.GetWindow(this);
                // The panel is hidden so the Revit view is reachable during the pick, and every
                // exit path below shows it again.
                window?.Hide();
                // The old selection is cleared before picking, so a cancelled or empty pick leaves
                // no slabs selected.
                _selectedSlabs.Clear();
                Autodesk.Revit.UI.Selection.Selection selection = _uiApp.ActiveUIDocument?.Selection;
                selection.SetElementIds(new List<ElementId>());
                try
                {
                    // Blocks until the user finishes or presses Esc; the filter decides which
                    // elements and links the cursor can highlight.
                    IList<Reference> refs = selection.PickObjects(
                        ObjectType.Element,
                        new SlabSelectionFilter(_document),
                        Localization.Lang.Get("Encofra_Pick_Losas")
                    );

                    // Element picking only returns the link instance itself, so when a link was
                    // clicked the slabs inside linked models are picked in a second step.
                    if (refs != null && refs.Any(r => _document.GetElement(r.ElementId) is RevitLinkInstance))
                    {
                        var linkedRefs = selection.PickObjects(
                            ObjectType.LinkedElement,
                            new SlabSelectionFilter(_document),
                            Localization.Lang.Get("Encofra_Pick_Losas"));
                        refs = refs.Where(r => !(_document.GetElement(r.ElementId) is RevitLinkInstance))
                            .Concat(linkedRefs ?? new List<Reference>())
                            .ToList();
                    }

                    if (refs != null && refs.Count > 0)
                    {
                        foreach (Reference r in refs)
                        {
                            Element el = _document.GetElement(r.ElementId);
                            // For a pick inside a link, the reference's ElementId is the host's
                            // RevitLinkInstance, so the slab has to be resolved through the linked
                            // reference instead of the host document.
                            if (el is RevitLinkInstance)
                            {
                                LinkedElementContext ctx = LinkedElementContext.FromLinkedReference(r, _document);
                                // Entries whose linked context or element can't be resolved are
                                // dropped without a message.
                                if (ctx?.Element != null)
                                {
                                    _selectedSlabs.Add(ctx);
                                    LogMessage($"Losa vinculada: {ctx.Element.Name} (ID: {ctx.Element.Id})");
                                }
                            }
                            else if (el != null)
                            {
                                _selectedSlabs.Add(LinkedElementContext.FromHost(el));
                                LogMessage($"Losa: {el.Name} (ID: {el.Id})");
                            }
                        }
                        LogMessage($"Total de losas seleccionadas: {_selectedSlabs.Count}");
                        // The button label is refreshed after every pick, including empty or
                        // cancelled ones.
                        ActualizarStatusSeleccion();
                    }
                    else
                    {
                        LogMessage("No se seleccionaron losas");
                        ActualizarStatusSeleccion();
                    }
                    window?.Show();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    LogMessage("Seleccion de losas cancelada por el usuario");
                    ActualizarStatusSeleccion();
                    window?.Show();
                }
            }
            catch (Exception ex)
            {
                // The failure may happen after the panel was hidden, so it is shown again before
                // the error dialog appears.
                Window.GetWindow(this)?.Show();
                LogMessage($"Error al seleccionar losas: {ex.Message}", LogLevel.Error);
                Diagnostics2.Dialogs.Show(
                   ERROR_TITLE,
                   string.Format(Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message),
                   Diagnostics2.Dialogs.MessageIcon.Error
               );
            }
        }
        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_uiApp == null || _document == null)
                {
                    Diagnostics2.Dialogs.Show(ERROR_TITLE, Localization.Lang.Get("Common_RevitContextUnavail"), Diagnostics2.Dialogs.MessageIcon.Error);
                    return;
                }
                // Both values come only from SetExternalEvent; without them there is nothing to
                // hand the work to.
                if (_eventHandler == null || _externalEvent == null)
                {
                    Diagnostics2.Dialogs.Show(ERROR_TITLE, Localization.Lang.Get("Encofra_HandlerNotConfigured"), Diagnostics2.Dialogs.MessageIcon.Error);
                    return;
                }
                if (!ValidarSeleccionLosas())
                    return;
                // This must run before RecopilarParametros, which calls double.Parse on these
                // fields and would otherwise throw on empty text.
                if (!ValidarParametros())
                {
                    Diagnostics2.Dialogs.Show(WARNING_TITLE, Localization.Lang.Get("Common_CompleteParams"), Diagnostics2.Dialogs.MessageIcon.Warning);
                    return;
                }
                LogMessage($"Aplicando configuracion a {_selectedSlabs.Count} losa(s)");
                var parameters = RecopilarParametros();
                // The Revit changes are not made on this click; the document, the slab list and
                // the dictionary go to the handler, which the log line ties to the ExternalEvent.
                _eventHandler.EjecutarEncofrado(_document, _selectedSlabs, parameters);
                LogMessage("Encofrado de losa disparado via ExternalEvent");
            }
            catch (Exception ex)
            {
                LogMessage($"Error al aplicar encofrado: {ex.Message}", LogLevel.Error);
                Diagnostics2.Dialogs.Show(
                   ERROR_TITLE,
                   string.Format(Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message),
                   Diagnostics2.Dialogs.MessageIcon.Error
               );
            }
        }
        private bool ValidarSeleccionLosas()
        {
            if (_selectedSlabs == null || _selectedSlabs.Count == 0)
            {
                Diagnostics2.Dialogs.Show(WARNING_TITLE, Localization.Lang.Get("Encofra_SelectSlab"), Diagnostics2.Dialogs.MessageIcon.Warning);
                return false;
            }
            return true;
        }
        private bool ValidarParametros()
        {
            try
            {
                // Only these fields are mandatory; every field read through ParseDouble, such as
                // puntal height, nails, crucetas and loads, may stay blank and becomes 0.
                TextBox[] required = new[]
                {
                    TxtAlturaLadrillo, TxtEspesorTablas, TxtAnchoTablas,
                    TxtDistanciaTablas, TxtDistanciaPrimeraTabla,
                    TxtEspesorSoleras, TxtAnchoSoleras, TxtDistanciaSoleras,
                    TxtLargoPuntales, TxtDistPerpendicular,
                    TxtAlturaUnion, TxtEspesorUnion,
                    TxtEspesorRefuerzo, TxtAnchoRefuerzo, TxtAlturaRefuerzo
                };
                foreach (TextBox tb in required)
                {
                    if (string.IsNullOrWhiteSpace(tb.Text)) return false;
                    // TryParse here uses the invariant culture without thousands separators, as
                    // RecopilarParametros does, and accepts zero but rejects negatives, for
                    // example "0" passes and "-1" fails.
                    if (!double.TryParse(tb.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) || v < 0) return false;
                }
                return true;
            }
            catch { return false; }
        }
        private void ActualizarStatusSeleccion()
        {
            if (_selectedSlabs == null || _selectedSlabs.Count == 0)
            {
                BtnSeleccioarLosa.Content = Localization.Lang.Get("Common_Select");
            }
            else
            {
                // Example: three slabs of which one is linked gives the slab-count text formatted
                // with 3, followed by the linked-count text formatted with 1.
                int linkedCount = _selectedSlabs.Count(s => s.IsLinked);
                string txt = string.Format(Localization.Lang.Get("Encofra_Sel_Losas"), _selectedSlabs.Count);
                if (linkedCount > 0)
                    txt += string.Format(Localization.Lang.Get("Encofra_Sel_Vinculados"), linkedCount);
                BtnSeleccioarLosa.Content = txt;
            }
        }

        /// <summary>
        /// The values are boxed as bool or double under string keys; the key strings are the only
        /// link to the receiver, so the compiler won't catch a renamed key.
        /// </summary>
        private Dictionary<string, object> RecopilarParametros()
        {
            return new Dictionary<string, object>
            {
                ["ModeladoCompleto"]       = ChkModeladoCompleto.IsChecked ?? false,
                ["ForzarEjeXY"]            = ChkForzarEjeXY.IsChecked ?? false,
                ["LosaMaciza"]             = ChkLosaMaciza.IsChecked ?? true,
                ["DibujarLadrillo"]        = ChkDibujarLadrillo.IsChecked ?? false,
                ["AlturaLadrillo"]         = double.Parse(TxtAlturaLadrillo.Text, System.Globalization.CultureInfo.InvariantCulture),
                ["ModelarFrisos"]          = ChkModelarFrisos.IsChecked ?? false,
                ["ModelarPuntales"]        = ChkModelarPuntales.IsChecked ?? false,
                ["ModelarRefuerzos"]       = ChkModelarRefuerzos.IsChecked ?? false,
                ["EspesorTablas"]          = double.Parse(TxtEspesorTablas.Text, System.Globalization.CultureInfo.InvariantCulture),
                ["AnchoTablas"]            = double.Parse(TxtAnchoTablas.Text, System.Globalization.CultureInfo.InvariantCulture),
                ["DistanciaTablas"]        = double.Parse(TxtDistanciaTablas.Text, System.Globalization.CultureInfo.InvariantCulture),
                ["DistanciaPrimeraTabla"]  = double.Parse(TxtDistanciaPrimeraTabla.Text, System.Globalization.CultureInfo.InvariantCulture),
                ["EspesorSoleras"]         = double.Parse(TxtEspesorSoleras.Text, System.Globalization.CultureInfo.InvariantCulture),
                ["AnchoSoleras"]           = double.Parse(TxtAnchoSoleras.Text, System.Globalization.CultureInfo.InvariantCulture),
                ["DistanciaSoleras"]       = double.Parse(TxtDistanciaSoleras.Text, System.Globalization.CultureInfo.InvariantCulture),
                ["LargoPuntales"]          = double.Parse(TxtLargoPuntales.Text, System.Globalization.CultureInfo.InvariantCulture),
                ["AlturaPuntales"]         = ParseDouble(TxtAlturaPuntales.Text),
                ["DistPerpendicular"]      = double.Parse(TxtDistPerpendicular.Text, System.Globalization.CultureInfo.InvariantCulture),
                ["AlturaUnion"]            = double.Parse(TxtAlturaUnion.Text, System.Globalization.CultureInfo.InvariantCulture),
                ["EspesorUnion"]           = double.Parse(TxtEspesorUnion.Text, System.Globalization.CultureInfo.InvariantCulture),
                ["EspesorRefuerzo"]        = double.Parse(TxtEspesorRefuerzo.Text, System.Globalization.CultureInfo.InvariantCulture),
                ["AnchoRefuerzo"]          = double.Parse(TxtAnchoRefuerzo.Text, System.Globalization.CultureInfo.InvariantCulture),
                ["AlturaRefuerzo"]         = double.Parse(TxtAlturaRefuerzo.Text, System.Globalization.CultureInfo.InvariantCulture),
                // --- Hardware ---
                ["ColocarPernos"]          = ChkColocarHardware.IsChecked == true,
                ["ClavoDiam"]              = ParseDouble(TxtClavoDiam.Text),
                ["ClavoLargo"]             = ParseDouble(TxtClavoLargo.Text),
                ["ClavoVueloCm"]           = ParseDouble(TxtClavoVueloCm.Text),
                // --- Refuerzo (Crucetas, Cuñas, Durmientes) ---
                ["ModelarCruceta"]         = ChkModelarCruceta.IsChecked == true,
                ["CrucetaEspesorIn"]       = ParseDouble(TxtCrucetaEspesor.Text),
                ["CrucetaAnchoIn"]         = ParseDouble(TxtCrucetaAncho.Text),
                ["ModelarCunas"]           = ChkModelarCunas.IsChecked == true,
                ["CunaAltoCm"]             = ParseDouble(TxtCunaAlto.Text),
                ["CunaLargoCm"]            = ParseDouble(TxtCunaLargo.Text),
                ["ModelarDurmientes"]      = ChkModelarDurmientes.IsChecked == true,
                ["DurmienteEspesorIn"]     = ParseDouble(TxtDurmienteEspesor.Text),
                ["DurmienteAnchoIn"]       = ParseDouble(TxtDurmienteAncho.Text),
                // --- Soporte de Friso ---
                ["ModelarSoporteFriso"]    = ChkModelarSoporteFriso.IsChecked == true,
                ["SoporteFrisoEspesorIn"]  = ParseDouble(TxtSoporteFrisoEspesor.Text),
                ["SoporteFrisoSepCm"]      = ParseDouble(TxtSoporteFrisoSep.Text),
                ["UsarCalculoACI"]         = ChkUsarCalculoACI.IsChecked == true,
                ["DensidadKgM3"]           = ParseDouble(TxtDensidad.Text),
                ["SobrecargaObraKPa"]      = ParseDouble(TxtSobrecargaObra.Text),
                ["PesoEncofradoKPa"]       = ParseDouble(TxtPesoEncofrado.Text),
            };
        }
        /// <summary>
        /// Convierte texto a double aceptando coma o punto como separador decimal;
        /// devuelve 0 si el texto esta vacio o no es valido.
        /// </summary>
        private static double ParseDouble(string text)
        {
            // Blank optional fields go through as 0.0 rather than failing.
            if (string.IsNullOrWhiteSpace(text)) return 0.0;
            // Commas become points, so "2,5" parses as 2.5; "1.000,5" becomes "1.000.5", fails,
            // and returns 0.
            string normalized = text.Trim().Replace(",", ".");
            // NumberStyles.Float allows surrounding spaces, a leading sign, a decimal point and an
            // exponent, but no thousands separators.
            return double.TryParse(normalized,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double val) ? val : 0.0;
        }
        private enum LogLevel { Info, Warning, Error }
        /// <summary>
        /// The level defaults to Info. Any exception in the body is passed to ErrorLogger rather
        /// than thrown into the click handler that logged.
        /// </summary>
        private void LogMessage(string mensaje, LogLevel nivel = LogLevel.Info)
        {
            try
            {
                string _ = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string __ = nivel switch
                {
                    LogLevel.Error => "",
                    LogLevel.Warning => "",
                    _ => ""
                };
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Views", "EncofraLosaView.LogMessage", ex);
            }
        }

        /// <summary>
        /// Used by PickObjects to limit the pick to floors, either in the host model or reached
        /// through a link instance.
        /// </summary>
        private class SlabSelectionFilter : ISelectionFilter
        {
            /// <summary>
            /// The host document, needed to turn a reference's ElementId back into its
            /// RevitLinkInstance.
            /// </summary>
            private readonly Document _hostDoc;

            public SlabSelectionFilter(Document hostDoc)
            {
                _hostDoc = hostDoc;
            }
            public bool AllowElement(Element elem)
            {
                if (elem == null) return false;
                // Link instances are allowed as whole elements so the cursor can pass through
                // them; AllowReference then checks the element inside the link.
                if (elem is RevitLinkInstance) return true;
                if (elem.Category == null) return false;
                try
                {
                    // Built-in category ids are the negative values of the BuiltInCategory enum,
                    // so the category id converted to a long can be cast and compared directly.
                    var builtInCat = (BuiltInCategory)ModelExtensions.ElementIdToLong(elem.Category.Id);
                    return builtInCat == BuiltInCategory.OST_Floors;
                }
                catch { return false; }
            }
            public bool AllowReference(Reference reference, XYZ point)
            {
                // Passes only references that carry a linked element id; all others return false
                // here.
                if (reference?.LinkedElementId == null || reference.LinkedElementId == ElementId.InvalidElementId)
                    return false;
                try
                {
                    var linkInstance = _hostDoc?.GetElement(reference.ElementId) as RevitLinkInstance;
                    if (linkInstance == null) return false;
                    // The link's document can be null, for example when the link is unloaded, and
                    // the null-conditional then rejects the pick.
                    Document linkDoc = linkInstance.GetLinkDocument();
                    Element linkedElement = linkDoc?.GetElement(reference.LinkedElementId);
                    if (linkedElement?.Category == null) return false;
                    var builtInCat = (BuiltInCategory)ModelExtensions.ElementIdToLong(linkedElement.Category.Id);
                    return builtInCat == BuiltInCategory.OST_Floors;
                }
                catch { return false; }
            }
        }
    }
}
