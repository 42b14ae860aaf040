/*
 * Collects the user's formwork choices for foundation walls and hands them to a handler that does
 * the model work later. SetUIApplication and SetExternalEvent must be called before the buttons
 * are useful. Until then, the pick handlers return early and apply reports an error. The two pick
 * buttons hide the host window and let the user pick in the model. They fill two lists that
 * persist between clicks: wall contexts, from the host or a linked model, and arbitrary
 * intersecting elements. Apply checks that walls were picked and that the core fields hold
 * non-negative numbers, turns every control into a string-keyed dictionary, and passes it with
 * both lists to the handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Annotations;
using ContractDocuments;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Localization;
using MelmeBex.Models.Encofra.Diseno;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// VISTA DE ENCOFRADO PARA SOBRECIMIENTOS
    /// Solo visual - los datos se procesan en ExternalEvent
    /// </summary>
    public partial class EncofraSobrecimientoView : UserControl
    {
        /// <summary>
        /// Set by SetUIApplication; every button handler first requires both this and _document to
        /// be non-null.
        /// </summary>
        private UIApplication? _uiApp;
        /// <summary>
        /// Taken from the active UI document, so it stays null when no document was active at
        /// setup, and the buttons then do nothing or report the missing context.
        /// </summary>
        private Document? _document;
        /// <summary>
        /// Walls picked by the user, each wrapped with whether it comes from a linked model;
        /// refilled on every wall pick and handed to the handler as is on apply.
        /// </summary>
        private List<LinkedElementContext> _selectedBeams;
        private ExternalEvent? _externalEvent;
        /// <summary>
        /// Set by SetExternalEvent; OnApplyClick refuses to run while it is null.
        /// </summary>
        private ApplyEncofradoVigaEventHandler? _eventHandler;
        /// <summary>
        /// Expression-bodied, so the localized title is looked up again on every use rather than
        /// fixed at construction.
        /// </summary>
        private string ERROR_TITLE => Lang.Get("Common_Error");
        private string WARNING_TITLE => Lang.Get("Common_Warning");

        // Temporal para pasar elementos al ExternalEvent
        private readonly List<Element> _selectedElements = new List<Element>();

        public EncofraSobrecimientoView()
        {
            // Must run first because the persistence and option setup below work on the named
            // controls it creates.
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, new[] { "CmbMedidas" });
            OpcionesVistaEncofrado.Aplicar(this, ModuloEncofrado.Sobrecimiento);
            // Assigned here rather than at declaration; ValidarSeleccion and
            // ActualizarStatusSeleccionVigas still tolerate a null list.
            _selectedBeams = new List<LinkedElementContext>();
        }

        /// <summary>
        /// Inicializar contexto de Revit
        /// </summary>
        public void SetUIApplication(UIApplication uiApp)
        {
            // Rejecting null here means a null _uiApp later can only mean this method was never
            // called.
            if (uiApp == null) throw new ArgumentNullException(nameof(uiApp));

            _uiApp = uiApp;
            _document = uiApp.ActiveUIDocument?.Document;
        }

        /// <summary>
        /// Configurar ExternalEvent y su handler (inyección de dependencia)
        /// </summary>
        public void SetExternalEvent(ExternalEvent externalEvent, ApplyEncofradoVigaEventHandler handler)
        {
            _externalEvent = externalEvent ?? throw new ArgumentNullException(nameof(externalEvent));
            _eventHandler = handler ?? throw new ArgumentNullException(nameof(handler));

            // Marcar que este handler es para SOBRECIMIENTO
            _eventHandler.ParaElemento(ElementoEncofrado.Sobrecimiento);
            // The handler receives the same event; OnApplyClick never raises _externalEvent itself
            // and only calls EjecutarEncofrado on the handler.
            _eventHandler.SetExternalEvent(_externalEvent);
        }

        /// <summary>
        /// Manejo del botón seleccionar muro(s) (host o vinculado)
        /// </summary>
        private void OnSelectarVigaClick(object sender, RoutedEventArgs e)
        {
            // The outer try catches anything the inner one does not, shows the window again and
            // logs the message; no dialog is shown for these errors.
            try
            {
                if (_uiApp == null || _document == null)
                    return;

                // Ocultar ventana temporalmente
                var window = Window.GetWindow(this);
                // Hidden so the user can click in the model view during PickObjects; every exit
                // path below shows it again.
                window?.Hide();

                try
                {
                    // Cleared before picking, so cancelling the pick leaves no walls selected.
                    _selectedBeams.Clear();

                    // Selección con referencias para soportar muros dentro de modelos vinculados
                    var refs = _uiApp.ActiveUIDocument?.Selection.PickObjects(
                        ObjectType.Element,
                        new WallSelectionFilter(_document),
                        Lang.Get("Encofra_Pick_Sobrecimientos"));

                    // Element picking only returns the link instance itself, so when a link was
                    // clicked the walls inside linked models are picked in a second step.
                    if (refs != null && refs.Any(r => _document.GetElement(r.ElementId) is RevitLinkInstance))
                    {
                        var linkedRefs = _uiApp.ActiveUIDocument.Selection.PickObjects(
                            ObjectType.LinkedElement,
                            new WallSelectionFilter(_document),
                            Lang.Get("Encofra_Pick_Sobrecimientos"));
                        refs = refs.Where(r => !(_document.GetElement(r.ElementId) is RevitLinkInstance))
                            .Concat(linkedRefs ?? new List<Reference>())
                            .ToList();
                    }

                    if (refs != null && refs.Count > 0)
                    {
                        foreach (var r in refs)
                        {
                            // For a pick inside a linked model, r.ElementId names the link
                            // instance in the host document, so a RevitLinkInstance here means the
                            // real wall must be resolved from the reference.
                            var elem = _document.GetElement(r.ElementId);
                            if (elem is RevitLinkInstance)
                            {
                                // RVT vinculado: resolver elemento real
                                var ctx = LinkedElementContext.FromLinkedReference(r, _document);
                                // A reference that resolves to no element is dropped silently, so
                                // the count shown can be lower than the number of clicks.
                                if (ctx?.Element != null)
                                    _selectedBeams.Add(ctx);
                            }
                            else if (elem != null)
                            {
                                _selectedBeams.Add(LinkedElementContext.FromHost(elem));
                            }
                        }

                        // Runs only when the pick returned at least one reference.
                        ActualizarStatusSeleccionVigas();
                    }

                    window?.Show();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Cancelling the pick, for example with Esc, is not treated as an error; the
                    // window is just shown again.
                    ActualizarStatusSeleccionVigas();
                    window?.Show();
                }
            }
            catch (Exception ex)
            {
                // The window is looked up again because the inner variable is out of scope in this
                // catch.
                var window = Window.GetWindow(this);
                window?.Show();

                EncofradoUtils.Log("Sobrecimiento UI", $"Error al seleccionar muros: {ex.Message}", EncofradoUtils.LogLevel.Error);
            }
        }

        /// <summary>
        /// Manejo del botón seleccionar elementos
        /// </summary>
        private void OnSelectarElementosClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_uiApp == null || _document == null)
                    return;

                // Ocultar ventana temporalmente
                var window = Window.GetWindow(this);
                window?.Hide();

                try
                {
                    // Cleared before picking, like the wall list; no selection filter is passed,
                    // so elements of any category are accepted.
                    _selectedElements.Clear();

                    // Selección múltiple (muros, vigas, columnas, arriostres, etc.)
                    var refs = _uiApp.ActiveUIDocument?.Selection.PickObjects(
                        ObjectType.Element,
                        Lang.Get("Encofra_Pick_Intersecciones"));

                    if (refs != null && refs.Count > 0)
                    {
                        foreach (var r in refs)
                        {
                            // Resolved through the Reference overload in the host document;
                            // unresolved references are skipped.
                            var elem = _document.GetElement(r);
                            if (elem != null)
                                _selectedElements.Add(elem);
                        }

                        // Example: four references of which one does not resolve give a count of 3
                        // in the label; the plain select label appears only if none resolved.
                        BtnSelectarElementos.Content = _selectedElements.Count > 0 
                            ? string.Format(Lang.Get("Encofra_Sel_Elementos"), _selectedElements.Count) 
                            : Lang.Get("Common_Select");
                    }

                    window?.Show();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Usuario canceló
                    BtnSelectarElementos.Content = Lang.Get("Common_Select");
                    window?.Show();
                }
            }
            catch (Exception ex)
            {
                var window = Window.GetWindow(this);
                window?.Show();

                EncofradoUtils.Log("Sobrecimiento UI", $"Error al seleccionar elementos: {ex.Message}", EncofradoUtils.LogLevel.Error);
            }
        }

        /// <summary>
        /// Manejo del botón "Aplicar" - SOLO recopila datos y usa ExternalEvent
        /// </summary>
        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            // The catch logs and shows the message of any exception below, including parse
            // failures raised inside RecopilarParametros.
            try
            {
                // Validar que estamos en contexto de Revit
                if (_uiApp == null || _document == null)
                {
                    TaskDialog.Show(Lang.Get("Common_Error"), MelmeBex.Localization.Lang.Get("Common_RevitContextUnavail"));
                    return;
                }

                // Validar selección
                if (!ValidarSeleccion())
                    return;

                // Validar parámetros
                if (!ValidarParametros())
                {
                    // Shown for any failed field without naming which one.
                    TaskDialog.Show(Lang.Get("Common_Warning"), MelmeBex.Localization.Lang.Get("Common_CompleteParams"));
                    return;
                }

                // Recopilar parámetros (SOLO DATOS, sin Revit API)
                var parametros = RecopilarParametros();

                // Validar que el handler esté listo
                if (_eventHandler == null)
                {
                    // Reached when SetExternalEvent was never called; nothing is sent to the
                    // handler.
                    TaskDialog.Show(MelmeBex.Localization.Lang.Get("Common_Error"), MelmeBex.Localization.Lang.Get("Encofra_InternalEventError"));
                    return;
                }

                // Ejecutar en ExternalEvent (arquitectura de 2 fases)
                _eventHandler.EjecutarEncofrado(_document, _selectedBeams, _selectedElements, parametros);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log("Sobrecimiento UI", $"Error al aplicar: {ex.Message}", EncofradoUtils.LogLevel.Error);
                TaskDialog.Show(ERROR_TITLE, string.Format(MelmeBex.Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message));
            }
        }

        /// <summary>
        /// Validar selección de muros
        /// </summary>
        private bool ValidarSeleccion()
        {
            // Stops apply with a warning; the element list may be empty, since only walls are
            // required.
            if (_selectedBeams == null || _selectedBeams.Count == 0)
            {
                TaskDialog.Show(WARNING_TITLE, Lang.Get("Encofra_SelectWalls"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validar parámetros
        /// </summary>
        private bool ValidarParametros()
        {
            try
            {
                // Only these twenty-one fields, the ones double.Parse reads strictly in
                // RecopilarParametros, are checked; the rest are read there through ParseDouble,
                // which turns bad text into 0.
                var textBoxes = new[]
                {
                    TxtEspesorTablon, TxtAnchoTablon, TxtLargoCabezal, TxtEspesorCabezal,
                    TxtOffsetCabezal, TxtAnchoPieDerecho, TxtLargoPieDerecho, TxtDistanciaPieDerecho,
                    TxtLargoUnion, TxtAlturaUnion, TxtAnchoBarrote, TxtLargoBarrote, TxtEspaciadoBarrote,
                    TxtEspesorSoleraSuper, TxtAlturaSoleraSuper, TxtEspesorSoleraInf,
                    TxtAlturaSoleraInf, TxtAlturaTornapunta, TxtEspesorTornapunta,
                    TxtLongitudTornapunta, TxtAlturaVerticalTornapunta
                };

                // Validar que todos los campos estén llenos
                foreach (var textBox in textBoxes)
                {
                    // The blank check runs over every box before any parsing, so one empty field
                    // fails without parsing the others.
                    if (string.IsNullOrWhiteSpace(textBox.Text))
                        return false;
                }

                // Validar que sean números válidos >= 0
                foreach (var textBox in textBoxes)
                {
                    // This TryParse uses the invariant culture; negative values fail and zero
                    // passes.
                    if (!double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double val) || val < 0)
                        return false;
                }

                return true;
            }
            catch
            {
                // Any unexpected exception counts as invalid input rather than reaching the
                // caller.
                return false;
            }
        }

        /// <summary>
        /// Actualizar UI con información de elementos seleccionados
        /// </summary>
        private void ActualizarStatusSeleccionVigas()
        {
            // With no walls, the button falls back to the plain select label.
            if (_selectedBeams == null || _selectedBeams.Count == 0)
            {
                BtnSelectarViga.Content = Lang.Get("Common_Select");
            }
            else
            {
                // Example: three walls with one from a link give the count text for 3 followed by
                // the linked suffix for 1; with no linked walls the suffix is omitted.
                int linked = _selectedBeams.Count(c => c.IsLinked);
                string texto = string.Format(Lang.Get("Encofra_Sel_Sobrecimientos"), _selectedBeams.Count);
                if (linked > 0)
                    texto += string.Format(Lang.Get("Encofra_Sel_Vinculados"), linked);
                BtnSelectarViga.Content = texto;
            }
        }

        /// <summary>
        /// Recopilar parámetros de la vista (SOLO DATOS, sin Revit API)
        /// </summary>
        private Dictionary<string, object> RecopilarParametros()
        {
            // Values are boxed as bool or double; combo indices are cast to double too, so an
            // unselected combo (SelectedIndex -1) arrives as -1.0. ChkColocarHardware is stored
            // under the key ColocarPernos. ChkModelarCunas has no key of its own: it zeroes
            // CunaAltoCm when unchecked, while CunaLargoCm is always sent.
            return new Dictionary<string, object>
            {
                // Modelado y medidas maderas (CheckBoxs y TextBoxs)
                { "ModeladoCompleto", ChkModeladoCompleto.IsChecked == true },
                { "ModelarCostados", ChkModelarCostados.IsChecked == true },
                { "ModelarBarrotes", ChkModelarBarrotes.IsChecked == true },
                { "ModelarSoleraSup", ChkModelarSoleraSup.IsChecked == true },
                { "ModelarArriostre", ChkModelarArriostre.IsChecked == true },
                
                // Dimensiones (convertir usando cultura invariante)
                { "EspesorTablon", double.Parse(TxtEspesorTablon.Text, CultureInfo.InvariantCulture) },
                { "AnchoTablon", double.Parse(TxtAnchoTablon.Text, CultureInfo.InvariantCulture) },
                { "LargoCabezal", double.Parse(TxtLargoCabezal.Text, CultureInfo.InvariantCulture) },
                { "EspesorCabezal", double.Parse(TxtEspesorCabezal.Text, CultureInfo.InvariantCulture) },
                { "OffsetCabezal", double.Parse(TxtOffsetCabezal.Text, CultureInfo.InvariantCulture) },
                { "AnchoPieDerecho", double.Parse(TxtAnchoPieDerecho.Text, CultureInfo.InvariantCulture) },
                { "LargoPieDerecho", double.Parse(TxtLargoPieDerecho.Text, CultureInfo.InvariantCulture) },
                { "AlturaPieDerecho", ParseDouble(TxtAlturaPieDerecho.Text) },
                { "DistanciaPieDerecho", double.Parse(TxtDistanciaPieDerecho.Text, CultureInfo.InvariantCulture) },
                { "LargoUnion", double.Parse(TxtLargoUnion.Text, CultureInfo.InvariantCulture) },
                { "AlturaUnion", double.Parse(TxtAlturaUnion.Text, CultureInfo.InvariantCulture) },
                { "AnchoBarrote", double.Parse(TxtAnchoBarrote.Text, CultureInfo.InvariantCulture) },
                { "LargoBarrote", double.Parse(TxtLargoBarrote.Text, CultureInfo.InvariantCulture) },
                { "EspaciadoBarrote", double.Parse(TxtEspaciadoBarrote.Text, CultureInfo.InvariantCulture) },
                { "EspesorSoleraSuper", double.Parse(TxtEspesorSoleraSuper.Text, CultureInfo.InvariantCulture) },
                { "AlturaSoleraSuper", double.Parse(TxtAlturaSoleraSuper.Text, CultureInfo.InvariantCulture) },
                { "EspesorSoleraInf", double.Parse(TxtEspesorSoleraInf.Text, CultureInfo.InvariantCulture) },
                { "AlturaSoleraInf", double.Parse(TxtAlturaSoleraInf.Text, CultureInfo.InvariantCulture) },
                { "AlturaTornapunta", double.Parse(TxtAlturaTornapunta.Text, CultureInfo.InvariantCulture) },
                { "EspesorTornapunta", double.Parse(TxtEspesorTornapunta.Text, CultureInfo.InvariantCulture) },
                { "LongitudTornapunta", double.Parse(TxtLongitudTornapunta.Text, CultureInfo.InvariantCulture) },
                { "AlturaVerticalTornapunta", double.Parse(TxtAlturaVerticalTornapunta.Text, CultureInfo.InvariantCulture) },
                
                // Hardware
                { "ColocarPernos", ChkColocarHardware.IsChecked == true },
                { "ClavoDiam", ParseDouble(TxtClavoDiam.Text) },
                { "ClavoLargo", ParseDouble(TxtClavoLargo.Text) },
                { "ClavoVueloCm", ParseDouble(TxtClavoVueloCm.Text) },
                { "PuntaEstacaCm", ParseDouble(TxtPuntaEstacaCm.Text) },
                { "TipoAmarre", (double)CmbTipoAmarre.SelectedIndex },
                { "AmarreDiam", ParseDouble(TxtAmarreDiam.Text) },
                { "EsparragoRoscado", ChkEsparragoRoscado.IsChecked == true },
                
                // Modelado por componente
                { "ModelarFondo", ChkModelarFondo.IsChecked == true },
                { "ModelarSoleraInf", ChkModelarSoleraInf.IsChecked == true },
                { "ModelarPiesDerechos", ChkModelarPiesDerechos.IsChecked == true },
                { "ModelarCabezales", ChkModelarCabezales.IsChecked == true },
                { "ModelarUnion", ChkModelarUnion.IsChecked == true },
                { "ModelarTornapuntas", ChkModelarTornapuntas.IsChecked == true },

                // Lado de encofrado del sobrecimiento
                { "LadoEncofrado", (double)CmbLadoEncofrado.SelectedIndex },

                // Cuñas
                { "CunaAltoCm", ChkModelarCunas.IsChecked == true ? ParseDouble(TxtCunaAltoCm.Text) : 0.0 },
                { "CunaLargoCm", ParseDouble(TxtCunaLargoCm.Text) },

                // Parámetros del calculo ACI 347 de presión del concreto fresco
                { "UsarCalculoACI", ChkUsarCalculoACI.IsChecked == true },
                { "VelocidadVaciadoMH", ParseDouble(TxtVelocidadVaciado.Text) },
                { "TemperaturaC", ParseDouble(TxtTemperatura.Text) },
                { "DensidadKgM3", ParseDouble(TxtDensidad.Text) },
                { "SobrecargaObraKPa", ParseDouble(TxtSobrecargaObra.Text) }
            };
        }

        /// <summary>
        /// Parse — invariant process.
        /// </summary>
        private static double ParseDouble(string? text)
        {
            // Null, empty and whitespace-only text give 0.
            if (string.IsNullOrWhiteSpace(text)) return 0;
            // Commas become dots so decimal-comma input works: " 2,5 " becomes "2.5" and parses to
            // 2.5, while "1.234,5" becomes "1.234.5", fails and yields 0.
            string normalized = text.Trim().Replace(",", ".");
            // NumberStyles.Float allows a sign, an exponent and surrounding whitespace but no
            // thousands separators; any failure yields 0 instead of throwing.
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out double val) ? val : 0;
        }

        /// <summary>
        /// Filtro de selección que admite muros del modelo host o de modelos vinculados.
        /// </summary>
        private class WallSelectionFilter : ISelectionFilter
        {
            /// <summary>
            /// Used by AllowReference to resolve link instances; when it is null, every reference
            /// is rejected.
            /// </summary>
            private readonly Document? _hostDoc;

            public WallSelectionFilter(Document? hostDoc = null)
            {
                _hostDoc = hostDoc;
            }

            private static bool EsMuro(Element? elem)
            {
                // Elements without a category are never treated as walls.
                if (elem?.Category == null) return false;
                // Compares the integer value of the category id with the walls built-in category.
                return ModelExtensions.ElementIdToInt(elem.Category.Id) == (int)BuiltInCategory.OST_Walls;
            }

            public bool AllowElement(Element? elem)
            {
                // A null element never passes.
                if (elem == null) return false;

                // Vínculos RVT: se evalúan en AllowReference
                if (elem is RevitLinkInstance) return true;

                // Host elements pass only if their category is walls.
                return EsMuro(elem);
            }

            public bool AllowReference(Reference? reference, XYZ? point)
            {
                // Only references that carry a valid linked element id can pass, so this method
                // accepts walls from linked models only.
                if (reference?.LinkedElementId == null
                    || reference.LinkedElementId == ElementId.InvalidElementId)
                    return false;

                // Muro dentro de modelo vinculado: la referencia trae el elemento vinculado.
                try
                {
                    // Anything other than a link instance in the host document is rejected.
                    var link = _hostDoc?.GetElement(reference.ElementId) as RevitLinkInstance;
                    if (link == null) return false;

                    // When the link document is unavailable, the ?. chain yields null and EsMuro
                    // rejects it.
                    var linkedElement = link.GetLinkDocument()?.GetElement(reference.LinkedElementId);
                    return EsMuro(linkedElement);
                }
                catch
                {
                    // Any exception during resolution rejects the reference instead of aborting
                    // the pick.
                    return false;
                }
            }

        }
    }
}
