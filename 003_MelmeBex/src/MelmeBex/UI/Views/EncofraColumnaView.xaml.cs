/*
 * Lets the user pick host or linked columns in Revit, reads the formwork sizes typed into the
 * panel, checks them and passes them to the event handler. SetUIApplication and SetExternalEvent
 * must be called before the buttons can work; until SetUIApplication runs, both click handlers
 * stop with an error dialog. OnSelectarColumnClick hides the window, picks through
 * ColumnSelectionFilter, and rebuilds _columnasSeleccionadas as LinkedElementContext entries.
 * OnApplyClick later sends that list, together with the dictionary from RecopilarParametros, to
 * the handler. Text becomes numbers through ParseDouble, which falls back to 0.0, or through
 * ParseDoubleDef, which falls back to a given default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Localization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Annotations;
using ContractDocuments;
using Diagnostics2;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Interaction logic for EncofraColumnaView.xaml
    /// </summary>
    public partial class EncofraColumnaView : System.Windows.Controls.UserControl
    {
        // Revit API objects
        private UIApplication? _uiApp;
        /// <summary>
        /// Set only by SetUIApplication; _uidoc supplies the picker, and _doc resolves picked
        /// references and is passed to the handler.
        /// </summary>
        private UIDocument? _uidoc;
        private Document? _doc;
        /// <summary>
        /// Set together by SetExternalEvent; OnApplyClick refuses to run while the handler is null.
        /// </summary>
        private ExternalEvent? _externalEvent;
        private ApplyEncofradoColumnaEventHandler? _eventHandler;

        // Selected Elements — host columns or linked-structure columns (Modelado
        // Completo: columnas auto-extraídas del modelo vinculado).
        private List<LinkedElementContext> _columnasSeleccionadas = new List<LinkedElementContext>();

        /// <summary>
        /// InitializeComponent must run before the two helper calls so that the named XAML
        /// controls, including CmbMedidas, already exist when those calls receive this control.
        /// </summary>
        public EncofraColumnaView()
        {
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, new string[] { "CmbMedidas" });
            OpcionesVistaEncofrado.Aplicar(this, MelmeBex.Models.Encofra.Diseno.ModuloEncofrado.Columna);
        }

        public void SetUIApplication(UIApplication uiApp)
        {
            // A null application throws at once. ActiveUIDocument can be null when no document is
            // open; then _uidoc and _doc stay null and the click handlers report the Revit context
            // as unavailable.
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            _uidoc = uiApp.ActiveUIDocument;
            _doc = _uidoc?.Document;
        }

        public void SetExternalEvent(ExternalEvent externalEvent, ApplyEncofradoColumnaEventHandler handler)
        {
            // Both arguments are required and throw on null; the handler receives the same
            // ExternalEvent instance that is kept here.
            _externalEvent = externalEvent ?? throw new ArgumentNullException(nameof(externalEvent));
            _eventHandler = handler ?? throw new ArgumentNullException(nameof(handler));
            _eventHandler.SetExternalEvent(_externalEvent);
        }

        private void OnWindowMouseMove(object sender, MouseEventArgs e)
        {
            // Window.DragMove throws unless the left button is down, so this check both gates
            // dragging and avoids that exception; the whole host window moves, not just this
            // control.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var window = System.Windows.Window.GetWindow(this);
                window?.DragMove();
            }
        }

        // ================================================================
        // Lógica de Selección en Revit
        // ================================================================

        private void OnSelectarColumnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_uidoc == null)
                {
                    Dialogs.Show(Lang.Get("Common_Error"), Lang.Get("Common_RevitContextUnavail"), Dialogs.MessageIcon.Error);
                    return;
                }

                var parentWindow = System.Windows.Window.GetWindow(this);
                if (parentWindow != null)
                {
                    // The panel is hidden so the user can click in the Revit view; every path
                    // below, including cancel and failure, shows it again.
                    parentWindow.Hide();
                }

                // Modelado Completo: se permite seleccionar columnas en
                // el host o dentro de modelos DE ESTRUCTURA vinculados.
                IList<Reference> refs = _uidoc.Selection.PickObjects(
                    Autodesk.Revit.UI.Selection.ObjectType.Element,
                    new ColumnSelectionFilter(_doc),
                    Lang.Get("Encofra_Pick_Columnas"));

                // Element picking only returns the link instance itself, so when a link was clicked
                // the columns inside linked models are picked in a second step.
                if (refs != null && refs.Any(r => _doc?.GetElement(r.ElementId) is RevitLinkInstance))
                {
                    var linkedRefs = _uidoc.Selection.PickObjects(
                        Autodesk.Revit.UI.Selection.ObjectType.LinkedElement,
                        new ColumnSelectionFilter(_doc),
                        Lang.Get("Encofra_Pick_Columnas"));
                    refs = refs.Where(r => !(_doc?.GetElement(r.ElementId) is RevitLinkInstance))
                        .Concat(linkedRefs ?? new List<Reference>())
                        .ToList();
                }

                // An empty result leaves the previous selection and button label unchanged; only a
                // non-empty pick clears and rebuilds the list.
                if (refs != null && refs.Count > 0)
                {
                    _columnasSeleccionadas.Clear();
                    foreach (var r in refs)
                    {
                        var el = _doc?.GetElement(r.ElementId);
                        // When the host element behind a reference is a RevitLinkInstance, the
                        // pick landed inside a linked model, so the element is resolved through
                        // FromLinkedReference; entries whose Element comes back null are dropped.
                        if (el is RevitLinkInstance)
                        {
                            // _doc is non-null here because el was just found through it.
                            var ctx = LinkedElementContext.FromLinkedReference(r, _doc!);
                            if (ctx?.Element != null) _columnasSeleccionadas.Add(ctx);
                        }
                        else if (el != null)
                        {
                            _columnasSeleccionadas.Add(LinkedElementContext.FromHost(el));
                        }
                    }

                    // Example: picking 3 columns, 1 of them linked, formats Encofra_Sel_Columnas
                    // with 3 and appends Encofra_Sel_Vinculados formatted with 1; with no linked
                    // columns the suffix is left off.
                    int nVinc = _columnasSeleccionadas.Count(c => c.IsLinked);
                    string etiqueta = string.Format(Lang.Get("Encofra_Sel_Columnas"), _columnasSeleccionadas.Count);
                    if (nVinc > 0) etiqueta += string.Format(Lang.Get("Encofra_Sel_Vinculados"), nVinc);
                    BtnSelectarColumna.Content = etiqueta;

                    if (parentWindow != null)
                    {
                        parentWindow.Show();
                    }
                }
                else
                {
                    if (parentWindow != null)
                    {
                        parentWindow.Show();
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Reativa la ventana si el usuario aborta la selección presionando ESC.
                var parentWindow = System.Windows.Window.GetWindow(this);
                if (parentWindow != null)
                {
                    parentWindow.Show();
                }
            }
            catch (Exception ex)
            {
                // The window is restored before the dialog appears, so the panel is not left
                // hidden after the error.
                var parentWindow = System.Windows.Window.GetWindow(this);
                if (parentWindow != null)
                {
                    parentWindow.Show();
                }

                Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        // ================================================================
        // Ejecución del Encofrado
        // ================================================================

        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The checks run in this order: Revit context, a non-empty selection, numeric
                // fields, then the handler; the first failure shows its dialog and nothing is
                // sent.
                if (_uiApp == null || _doc == null)
                {
                    Dialogs.Show(Lang.Get("Common_Error"), Lang.Get("Common_RevitContextUnavail"), Dialogs.MessageIcon.Error);
                    return;
                }
                if (_columnasSeleccionadas == null || _columnasSeleccionadas.Count == 0)
                {
                    Dialogs.Show(Lang.Get("Common_Warning"), Lang.Get("Encofra_SelectColumnFirst"), Dialogs.MessageIcon.Warning);
                    return;
                }

                if (!ValidarParametros())
                {
                    Dialogs.Show(Lang.Get("Common_Warning"), Lang.Get("Common_CompleteParams"), Dialogs.MessageIcon.Warning);
                    return;
                }

                if (_eventHandler == null)
                {
                    Dialogs.Show(Lang.Get("Common_Error"), Lang.Get("Encofra_InternalEventError"), Dialogs.MessageIcon.Error);
                    return;
                }

                // Parameters are read only after validation has passed, so every field in
                // ValidarParametros's list holds non-blank text that double.TryParse accepted.
                var parametros = RecopilarParametros();
                _eventHandler.EjecutarEncofrado(_doc, _columnasSeleccionadas, parametros);
            }
            catch (Exception ex)
            {
                Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Returns true only when each listed TextBox holds non-blank text that double.TryParse
        /// accepts under the current culture; the first failing box ends the check with false.
        /// </summary>
        private bool ValidarParametros()
        {
            try
            {
                // These fifteen fields are the only ones required. The other fields read by
                // RecopilarParametros, such as FilasPuntales and the bolt and nail sizes, are not
                // checked here and become 0.0 when blank or unreadable.
                var texts = new[] {
                    TxtEspesorTablon, TxtAnchoTablon, TxtEspesorBarrote, TxtAlturaBarrote,
                    TxtOffsetInicioFin, TxtEspaciadoBarrotes, TxtOffsetBaseBarrote,
                    TxtAnchoPuntal, TxtAlturaPuntal, TxtIniciarEnBarrote,
                    TxtDesplazamientoHorizontal, TxtOffsetBasePuntal, TxtLargoEstaca, TxtOffsetInferiorEstaca, TxtOffsetSuperiorEstaca
                };

                foreach (var tb in texts)
                {
                    if (string.IsNullOrWhiteSpace(tb.Text)) return false;
                    if (!double.TryParse(tb.Text, out _)) return false;
                }
                return true;
            }
            catch
            {
                // Any exception while reading the boxes counts as invalid input instead of
                // reaching OnApplyClick.
                return false;
            }
        }

        private Dictionary<string, object> RecopilarParametros()
        {
            // Check boxes map to true only when IsChecked is exactly true, so an unset box gives
            // false. Some keys differ from their control names, for example OffsetBase for
            // TxtOffsetBaseBarrote and DesplazamientoH for TxtDesplazamientoHorizontal. The int
            // cast truncates IniciarEnBarrote toward zero, so "2.7" becomes 2.
            var dict = new Dictionary<string, object>
            {
                { "ModeladoCompleto", ChkModeladoCompleto.IsChecked == true },
                { "ModelarTablones", ChkModelarTablones.IsChecked == true },
                { "ModelarBarrotes", ChkModelarBarrotes.IsChecked == true },
                { "ModelarPuntales", ChkModelarPuntales.IsChecked == true },
                { "FilasPuntales", ParseDouble(TxtFilasPuntales.Text) },

                { "EspesorTablon", ParseDouble(TxtEspesorTablon.Text) },
                { "AnchoTablon", ParseDouble(TxtAnchoTablon.Text) },
                { "EspesorBarrote", ParseDouble(TxtEspesorBarrote.Text) },
                { "AlturaBarrote", ParseDouble(TxtAlturaBarrote.Text) },
                { "OffsetInicioFin", ParseDouble(TxtOffsetInicioFin.Text) },
                { "EspaciadoBarrotes", ParseDouble(TxtEspaciadoBarrotes.Text) },
                { "OffsetBase", ParseDouble(TxtOffsetBaseBarrote.Text) },
                { "AnchoPuntal", ParseDouble(TxtAnchoPuntal.Text) },
                { "AlturaPuntal", ParseDouble(TxtAlturaPuntal.Text) },
                { "IniciarEnBarrote", (int)ParseDouble(TxtIniciarEnBarrote.Text) },
                { "DesplazamientoH", ParseDouble(TxtDesplazamientoHorizontal.Text) },
                { "OffsetBasePuntal", ParseDouble(TxtOffsetBasePuntal.Text) },
                { "LargoEstaca", ParseDouble(TxtLargoEstaca.Text) },
                { "OffsetInfEstaca", ParseDouble(TxtOffsetInferiorEstaca.Text) },
                { "OffsetSupEstaca", ParseDouble(TxtOffsetSuperiorEstaca.Text) },

                { "ColocarPernos", ChkColocarHardware.IsChecked == true },
                { "PernoDiam", ParseDouble(TxtPernoDiam.Text) },
                { "PernoLargo", ParseDouble(TxtPernoLargo.Text) },
                { "ClavoDiam", ParseDouble(TxtClavoDiam.Text) },
                { "ClavoLargo", ParseDouble(TxtClavoLargo.Text) },
                { "ClavoVueloCm", ParseDouble(TxtClavoVueloCm.Text) },
                { "EsparragoRoscado", ChkEsparragoRoscado.IsChecked == true },
                { "RanuraExtCm", ParseDouble(TxtRanuraExtCm.Text) },
                { "RanuraBordeCm", ParseDouble(TxtRanuraBorde.Text) },
                { "VueloEsparragoCm", ParseDouble(TxtVueloEsparrago.Text) },

                // Presión de vaciado ACI (opcional). Si está activo, la presión lateral
                // se calcula por ACI 347.2R-18 con los valores de vaciado; si no, se usa
                // el valor manual ya ingresado arriba. Defaults = caso habitual de taller:
                // velocidad 2 m/h, 20 °C, hormigón 2400 kg/m³.
                { "UsarCalculoACI", ChkUsarCalculoACI.IsChecked == true },
                { "VelocidadVaciadoMH", ParseDoubleDef(TxtVelocidadVaciado.Text, 2.0) },
                { "TemperaturaC", ParseDoubleDef(TxtTemperatura.Text, 20.0) },
                { "DensidadKgM3", ParseDoubleDef(TxtDensidad.Text, 2400.0) }
            };
            return dict;
        }
        /// <summary>
        /// Returns def when the text is blank, unreadable or not greater than zero, so these values
        /// are never zero or negative. For example, "0" or "-3" in TxtVelocidadVaciado gives 2.0,
        /// while " 1,5 " is trimmed, becomes "1.5" and gives 1.5.
        /// </summary>
        private double ParseDoubleDef(string? text, double def)
        {
            if (string.IsNullOrWhiteSpace(text)) return def;
            var norm = text.Trim().Replace(",", ".");
            return double.TryParse(norm, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0 ? v : def;
        }

        // Usamos InvariantCulture para evitar los errores de formateo
        // y asegurarnos de que tome el punto de decimales correctamente de WPF.
        private double ParseDouble(string? text)
        {
            // Blank input, and unreadable input further down, both yield 0.0, so a missing size
            // reaches the handler as zero rather than as an error.
            if (string.IsNullOrWhiteSpace(text)) return 0.0;

            // Normalizar los decimales si el usuario por casualidad usó coma
            string normalizedText = text.Trim().Replace(",", ".");

            // After the comma swap, "12,5" parses as 12.5 under InvariantCulture whatever the
            // Windows regional settings are, while "abc" returns 0.0.
            if (double.TryParse(normalizedText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
            {
                return value;
            }
            return 0.0;
        }
    }

    /// <summary>
    /// Filtro de selección de columnas. Acepta columnas/elementos del host y de
    /// vínculos DE ESTRUCTURA (para usar columnas de un modelo vinculado como base
    /// del encofrado). Se conserva el nombre ColumnSelectionFilter para
    /// no romper referencias externas.
    /// </summary>
    public class ColumnSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Host document that AllowReference uses to resolve the link instance; when it is left at
        /// its null default, every reference is rejected.
        /// </summary>
        private readonly Autodesk.Revit.DB.Document _hostDoc;

        public ColumnSelectionFilter(Autodesk.Revit.DB.Document hostDoc = null)
        {
            _hostDoc = hostDoc;
        }

        /// <summary>
        /// Link instances pass so that the pick can continue into the linked model, where
        /// AllowReference checks the actual element; host elements pass only in the Structural
        /// Columns or Columns category.
        /// </summary>
        public bool AllowElement(Autodesk.Revit.DB.Element elem)
        {
            if (elem == null) return false;
            if (elem is RevitLinkInstance) return true; // vínculo en Revit vinculado
            return elem.Category != null && (ModelExtensions.ElementIdToInt(elem.Category.Id) == (int)Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns || ModelExtensions.ElementIdToInt(elem.Category.Id) == (int)Autodesk.Revit.DB.BuiltInCategory.OST_Columns);
        }

        public bool AllowReference(Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.XYZ position)
        {
            // References with no linked element id, such as a pick on a host element, are rejected
            // here.
            if (reference?.LinkedElementId == null || reference.LinkedElementId == Autodesk.Revit.DB.ElementId.InvalidElementId)
                return false; // la pick debe ser sobre un elemento dentro del vínculo
            try
            {
                // The link instance, its linked document and the element inside can each come back
                // null, and a null at any step returns false; the category test then matches the
                // one in AllowElement.
                var link = _hostDoc?.GetElement(reference.ElementId) as Autodesk.Revit.DB.RevitLinkInstance;
                if (link == null) return false;
                var el = link.GetLinkDocument()?.GetElement(reference.LinkedElementId);
                if (el?.Category == null) return false;
                int id = ModelExtensions.ElementIdToInt(el.Category.Id);
                return id == (int)Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns
                    || id == (int)Autodesk.Revit.DB.BuiltInCategory.OST_Columns;
            }
            catch
            {
                // An exception while reading the linked document is treated as a rejected pick.
                return false;
            }
        }
    }
}
