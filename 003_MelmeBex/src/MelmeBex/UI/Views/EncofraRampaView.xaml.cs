/*
 * Lets the user pick ramps and related elements, from the host model or from linked models, enter
 * formwork dimensions, and pass them to a background handler. The hosting command must call
 * SetUIApplication and SetExternalEvent before either button can do anything; both click handlers
 * check for this. Picking fills _selectedRampas, which updates the button text and is later read
 * by OnApplyClick. Applying checks context, handler, selection and every numeric box in that
 * order, then builds a keyed parameter dictionary and hands it to the handler with the selected
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Annotations;
using ContractDocuments;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Localization;

namespace MelmeBex.UI.Views;

/// <summary>
/// Vista de usuario para el Generador de Encofrado de Rampas.
/// </summary>
public partial class EncofraRampaView : UserControl
{
    // Revit / Handler
    private UIApplication? _uiApp;
    /// <summary>
    /// Taken from the active UI document when SetUIApplication is called, so it stays null if no
    /// document is open.
    /// </summary>
    private Document? _document;
    /// <summary>
    /// Both this and _eventHandler must be set before OnApplyClick will go further than its second
    /// check.
    /// </summary>
    private ExternalEvent? _externalEvent;
    private ApplyEncofradoRampaEventHandler? _eventHandler;

    /// <summary>
    /// Read through Lang on every access rather than stored, so the current language is always
    /// used.
    /// </summary>
    private string ERROR_TITLE => Lang.Get("Common_Error");
    private string WARNING_TITLE => Lang.Get("Common_Warning");

    /// <summary>
    /// Readonly and never null; it is emptied and refilled as a whole on each successful pick
    /// rather than added to.
    /// </summary>
    private readonly List<LinkedElementContext> _selectedRampas = new List<LinkedElementContext>();

    public EncofraRampaView()
    {
        InitializeComponent();

        // Attaches persistence, passing CmbMedidas by name, before the module options are applied
        // to the same control.
        ControlStatePersistence.AttachPersistence(this, new[] { "CmbMedidas" });
        OpcionesVistaEncofrado.Aplicar(this, MelmeBex.Models.Encofra.Diseno.ModuloEncofrado.Rampa);
    }

    /// <summary>
    /// Establece el UIApplication y Document activos (se llama desde el comando).
    /// </summary>
    public void SetUIApplication(UIApplication? uiApp)
    {
        _uiApp = uiApp;
        // Null-conditional access lets a null uiApp, or one with no active document, leave
        // _document null instead of throwing.
        _document = uiApp?.ActiveUIDocument?.Document;
    }

    /// <summary>
    /// Configura el ExternalEvent y su handler para ejecución segura.
    /// </summary>
    public void SetExternalEvent(
        ExternalEvent externalEvent,
        ApplyEncofradoRampaEventHandler handler)
    {
        _externalEvent = externalEvent;
        _eventHandler = handler;
        // The handler is given the same event instance, so the view and the handler share one
        // external event.
        _eventHandler?.SetExternalEvent(externalEvent);
    }

    /// <summary>
    /// Handler del botón de selección de rampas.
    /// </summary>
    private void OnSeleccionarClick(object sender, RoutedEventArgs e)
    {
        // Without a UI application and document there is nothing to pick from, so the user is told
        // and nothing changes.
        if (_uiApp == null || _document == null)
        {
            Diagnostics2.Dialogs.Show(
                ERROR_TITLE,
                Lang.Get("Common_RevitContextUnavail"),
                Diagnostics2.Dialogs.MessageIcon.Error);
            return;
        }

        // Ocultar la ventana de diseño mientras Revit recoge la selección.
        Window? parentWindow = Window.GetWindow(this);

        try
        {
            // Hidden so the user can click in the model; the inner finally and the outer catch
            // both show it again, so it reappears on success, cancel or error.
            parentWindow?.Hide();

            try
            {
                var refs = _uiApp.ActiveUIDocument.Selection.PickObjects(
                    ObjectType.Element,
                    new RampaSelectionFilter(_document),
                    Lang.Get("Encofra_Pick_Rampas"));

                // Element picking only returns the link instance itself, so when a link was clicked
                // the elements inside linked models are picked in a second step.
                if (refs != null && refs.Any(r => _document.GetElement(r.ElementId) is RevitLinkInstance))
                {
                    var linkedRefs = _uiApp.ActiveUIDocument.Selection.PickObjects(
                        ObjectType.LinkedElement,
                        new RampaSelectionFilter(_document),
                        Lang.Get("Encofra_Pick_Rampas"));
                    refs = refs.Where(r => !(_document.GetElement(r.ElementId) is RevitLinkInstance))
                        .Concat(linkedRefs ?? new List<Reference>())
                        .ToList();
                }

                // An empty result leaves the previous selection in place, and a cancelled pick
                // throws before reaching here, so it does too.
                if (refs is { Count: > 0 })
                {
                    _selectedRampas.Clear();
                    foreach (var r in refs)
                    {
                        var el = _document.GetElement(r.ElementId);
                        // A link instance id means the pick went into a linked model, so the
                        // context is built from the reference; it is dropped if no element comes
                        // back.
                        if (el is RevitLinkInstance)
                        {
                            var ctx = LinkedElementContext.FromLinkedReference(r, _document);
                            if (ctx?.Element != null) _selectedRampas.Add(ctx);
                        }
                        else if (el != null)
                        {
                            _selectedRampas.Add(LinkedElementContext.FromHost(el));
                        }
                    }

                    // Runs only after a non-empty pick, so the label always matches the list just
                    // filled.
                    ActualizarBotonSeleccion();
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Usuario canceló la selección
            }
            finally
            {
                parentWindow?.Show();
            }
        }
        catch (Exception ex)
        {
            parentWindow?.Show();
            Diagnostics2.Dialogs.Show(
                ERROR_TITLE,
                string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message),
                Diagnostics2.Dialogs.MessageIcon.Error);
        }
    }

    /// <summary>
    /// Handler del botón Aplicar.
    /// </summary>
    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Checks run cheapest first: Revit context, handler wiring, selection, then field
            // values; each failure shows its own message and returns.
            if (_uiApp == null || _document == null)
            {
                Diagnostics2.Dialogs.Show(
                    ERROR_TITLE,
                    Lang.Get("Common_RevitContextUnavail"),
                    Diagnostics2.Dialogs.MessageIcon.Error);
                return;
            }

            if (_eventHandler == null || _externalEvent == null)
            {
                Diagnostics2.Dialogs.Show(
                    ERROR_TITLE,
                    Lang.Get("Encofra_HandlerNotConfigured"),
                    Diagnostics2.Dialogs.MessageIcon.Error);
                return;
            }

            if (_selectedRampas == null || !_selectedRampas.Any())
            {
                Diagnostics2.Dialogs.Show(WARNING_TITLE, "Seleccione al menos una rampa antes de aplicar.", Diagnostics2.Dialogs.MessageIcon.Warning);
                return;
            }

            // Must pass before RecopilarParametros, whose double.Parse calls would otherwise throw
            // on empty or bad text.
            if (!ValidarParametros())
            {
                Diagnostics2.Dialogs.Show(
                    WARNING_TITLE,
                    Lang.Get("Common_CompleteParams"),
                    Diagnostics2.Dialogs.MessageIcon.Warning);
                return;
            }

            var parametros = RecopilarParametros();
            // Only the Element of each context is passed on; the IsLinked flag stays with the
            // view.
            var elements = _selectedRampas.Select(c => c.Element).ToList();

            _eventHandler.EjecutarEncofrado(_document, elements, parametros);
        }
        catch (Exception ex)
        {
            Diagnostics2.Dialogs.Show(ERROR_TITLE, string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
        }
    }

    /// <summary>
    /// Valida que todos los parámetros sean válidos.
    /// </summary>
    private bool ValidarParametros()
    {
        // Every numeric box is checked, including those for braces, wedges and sleepers, even when
        // their checkboxes are cleared.
        var textBoxes = new[]
        {
            TxtEspesorFondo, TxtAnchoTablon, TxtEspesorLateral,
            TxtAlturaLateral, TxtEspesorSolera, TxtAnchoSolera, TxtNumSoleras,
            TxtSeccionPieLargo, TxtSeccionPieAncho, TxtSeparacionPies, TxtNumFilasPies,
            TxtEspesorCabezal, TxtAnchoCabezal,
            TxtEspesorTornapunta, TxtAlturaTornapunta,
            TxtCunaAlto, TxtCunaLargo,
            TxtDurmienteEspesor, TxtDurmienteAncho,
            TxtClavoDiam, TxtClavoLargo, TxtClavoVuelo
        };

        foreach (var txt in textBoxes)
        {
            // Parsing uses NumberStyles.Float and the invariant culture, so "2.5" passes and "2,5"
            // fails; zero is accepted, any negative value is rejected.
            if (string.IsNullOrWhiteSpace(txt.Text) ||
                !double.TryParse(txt.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var val) ||
                val < 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Actualiza el texto del botón de selección.
    /// </summary>
    private void ActualizarBotonSeleccion()
    {
        // With nothing selected the button falls back to the plain select label.
        if (_selectedRampas == null || !_selectedRampas.Any())
        {
            BtnSelecRampa.Content = Lang.Get("Common_Select");
        }
        else
        {
            // Example: three ramps, one from a link, gives the count text formatted with 3
            // followed by the linked suffix formatted with 1; with no linked ramps the suffix is
            // left off.
            int vinculados = _selectedRampas.Count(c => c.IsLinked);
            string texto = string.Format(Lang.Get("Encofra_Sel_Rampas"), _selectedRampas.Count);
            if (vinculados > 0)
                texto += string.Format(Lang.Get("Encofra_Sel_Vinculados"), vinculados);
            BtnSelecRampa.Content = texto;
        }
    }

    /// <summary>
    /// Recopila todos los parámetros de la UI en un diccionario.
    /// </summary>
    private Dictionary<string, object> RecopilarParametros()
    {
        // Every value passed ValidarParametros, so each Parse succeeds; the two count fields are
        // parsed as double and truncated, so "3.7" sends 3.
        return new Dictionary<string, object>
        {
            ["ModeladoCompleto"] = ChkModeladoCompleto.IsChecked == true,
            ["EspesorFondo"] = double.Parse(TxtEspesorFondo.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["AnchoTablon"] = double.Parse(TxtAnchoTablon.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["EspesorLateral"] = double.Parse(TxtEspesorLateral.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["AlturaLateral"] = double.Parse(TxtAlturaLateral.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["EspesorSolera"] = double.Parse(TxtEspesorSolera.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["AnchoSolera"] = double.Parse(TxtAnchoSolera.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["NumSoleras"] = (int)double.Parse(TxtNumSoleras.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["SeccionPieLargo"] = double.Parse(TxtSeccionPieLargo.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["SeccionPieAncho"] = double.Parse(TxtSeccionPieAncho.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["SeparacionPies"] = double.Parse(TxtSeparacionPies.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["NumFilasPies"] = (int)double.Parse(TxtNumFilasPies.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["EspesorCabezal"] = double.Parse(TxtEspesorCabezal.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["AnchoCabezal"] = double.Parse(TxtAnchoCabezal.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["ColocarTornapuntas"] = ChkColocarTornapuntas.IsChecked != false,
            ["EspesorTornapunta"] = double.Parse(TxtEspesorTornapunta.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["AlturaTornapunta"] = double.Parse(TxtAlturaTornapunta.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["ModelarDurmientes"] = ChkModelarDurmientes.IsChecked == true,
            ["ModelarCunas"] = ChkModelarCunas.IsChecked == true,
            ["DurmienteEspesorIn"] = double.Parse(TxtDurmienteEspesor.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["DurmienteAnchoIn"] = double.Parse(TxtDurmienteAncho.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["CunaAltoCm"] = double.Parse(TxtCunaAlto.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["CunaLargoCm"] = double.Parse(TxtCunaLargo.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["ClavoDiam"] = double.Parse(TxtClavoDiam.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["ClavoLargo"] = double.Parse(TxtClavoLargo.Text, System.Globalization.CultureInfo.InvariantCulture),
            ["ClavoVueloCm"] = double.Parse(TxtClavoVuelo.Text, System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Convierte el texto de un TextBox a double con cultura invariante.
    /// </summary>
    internal static double ParseTextBoxValue(System.Windows.Controls.TextBox tb) =>
        double.Parse(tb.Text, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Filtro de selección que admite rampas y categorías afines, también en modelos vinculados.
    /// </summary>
    private class RampaSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Needed to resolve link instances in AllowReference; when it is null every reference is
        /// refused.
        /// </summary>
        private readonly Document? _hostDoc;

        public RampaSelectionFilter(Document? hostDoc = null)
        {
            _hostDoc = hostDoc;
        }

        /// <summary>
        /// Any link instance is accepted here so the pick can go into linked models; other elements
        /// must belong to a category in _allowedCats.
        /// </summary>
        public bool AllowElement(Element elem)
        {
            if (elem == null) return false;
            if (elem is RevitLinkInstance) return true;

            Category cat = elem.Category;
            if (cat == null) return false;
            return _allowedCats.Contains(ModelExtensions.ElementIdToInt(cat.Id));
        }

        public bool AllowReference(Reference reference, XYZ point)
        {
            // Returns true only for references into a linked element, found through the host's
            // link instance, whose category is in _allowedCats.
            if (reference == null || _hostDoc == null) return false;

            try
            {
                // A reference with no linked element id cannot point into a link, so it is refused
                // here before any lookup.
                if (reference.LinkedElementId == null || reference.LinkedElementId == ElementId.InvalidElementId)
                    return false;

                var linkInstance = _hostDoc.GetElement(reference.ElementId) as RevitLinkInstance;
                if (linkInstance == null) return false;

                // GetLinkDocument can return null for a link that is not loaded; the
                // null-conditional chain then refuses the reference.
                Element? linkedElement = linkInstance.GetLinkDocument()?.GetElement(reference.LinkedElementId);
                if (linkedElement?.Category == null) return false;

                return _allowedCats.Contains(ModelExtensions.ElementIdToInt(linkedElement.Category.Id));
            }
            catch
            {
                // Any failure while resolving the link or element is treated as not selectable
                // rather than ending the pick.
                return false;
            }
        }

        /// <summary>
        /// Category ids stored as ints and compared with ModelExtensions.ElementIdToInt of the
        /// element's category id; shared by both filter methods.
        /// </summary>
        private static readonly HashSet<int> _allowedCats = new HashSet<int>
        {
            (int)BuiltInCategory.OST_Ramps,
            (int)BuiltInCategory.OST_Floors,
            -2000919,
            (int)BuiltInCategory.OST_StructuralFraming,
            (int)BuiltInCategory.OST_GenericModel,
            (int)BuiltInCategory.OST_StructuralFoundation
        };
    }
}
