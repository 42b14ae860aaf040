    /*
     * Lets the user pick foundation beams and intersecting elements in Revit, reads the formwork
     * settings typed into the panel, and hands them to an event handler that builds the formwork.
     * The host supplies the Revit application and the external event through the two setters;
     * until both are set, the pick buttons do nothing and Apply reports an error. Each pick button
     * hides the window, runs an interactive Revit pick, stores the result in a list field and
     * relabels the button with a count. Apply then validates the beam list and a fixed set of text
     * fields, packs every setting into a string-keyed dictionary and passes it, with both lists,
     * to the handler.
     */
    using System;
    using System.Globalization;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using Autodesk.Revit.DB;
    using Autodesk.Revit.Exceptions;
    using ArgumentNullException = System.ArgumentNullException;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Selection;

    using Annotations;
    using ContractDocuments;
    using MelmeBex.Helpers.Encofra;
    using MelmeBex.Localization;
    using MelmeBex.Models.Encofra.Diseno;

    namespace MelmeBex.UI.Views;
    public partial class EncofraVigaCimentacionView : UserControl
    {
        private UIApplication _uiApp;
        private Document _document;
        /// <summary>
        /// Beams are wrapped in LinkedElementContext so host beams and beams inside linked models
        /// travel in the same list. IsLinked tells them apart.
        /// </summary>
        private List<LinkedElementContext> _selectedBeams;
        private List<Element> _selectedElements;
        private ExternalEvent _externalEvent;
        private ApplyEncofradoVigaEventHandler _eventHandler;
        /// <summary>
        /// These are read on each access, so the titles follow the current Lang setting rather than
        /// the one active when the view was built.
        /// </summary>
        private string ERROR_TITLE => Lang.Get("Common_Error");
        private string WARNING_TITLE => Lang.Get("Common_Warning");

        public EncofraVigaCimentacionView()
        {
            InitializeComponent();
            // This runs after InitializeComponent because it works on the named controls, which
            // exist only once the XAML has loaded.
            ControlStatePersistence.AttachPersistence(this, new[] { "CmbMedidas" });
            OpcionesVistaEncofrado.Aplicar(this, ModuloEncofrado.VigaCimentacion);
            // The lists are created here and never replaced; later code only clears and refills
            // them, so the null checks on _selectedBeams never fire after construction.
            _selectedBeams = new List<LinkedElementContext>();
            _selectedElements = new List<Element>();
        }
        public void SetUIApplication(UIApplication uiApp)
        {
            if (uiApp == null) throw new ArgumentNullException(nameof(uiApp));
            _uiApp = uiApp;
            // If there is no active UI document, _document stays null and both pick handlers and
            // Apply treat the view as having no Revit context.
            _document = uiApp.ActiveUIDocument?.Document;
        }

        public void SetExternalEvent(ExternalEvent externalEvent, ApplyEncofradoVigaEventHandler handler)
        {
            _externalEvent = externalEvent ?? throw new ArgumentNullException(nameof(externalEvent));
            _eventHandler = handler ?? throw new ArgumentNullException(nameof(handler));

            // The handler is told the element kind before it receives the event, so it is
            // configured for foundation beams by the time Apply can reach it.
            _eventHandler.ParaElemento(ElementoEncofrado.VigaCimentacion);
            _eventHandler.SetExternalEvent(_externalEvent);
        }

        private void OnWindowMouseMove(object sender, MouseEventArgs e) { }
        private void OnSelectarVigaClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The handler returns silently here. Only Apply shows a message when the Revit
                // context is missing.
                if (_uiApp == null || _document == null) return;
                var window = Window.GetWindow(this);
                // The panel is hidden so it does not cover the model while the user picks. Every
                // exit path below shows it again.
                window?.Hide();

                try
                {
                    // The old selection is cleared before the pick starts, so cancelling the pick
                    // leaves no beams selected.
                    _selectedBeams.Clear();
                    ActualizarStatusSeleccionVigas();
                    // Picking goes through FoundationBeamSelectionFilter, which decides which
                    // elements and linked references the user can click.
                    var references = _uiApp.ActiveUIDocument?.Selection.PickObjects(
                        ObjectType.Element,
                        new FoundationBeamSelectionFilter(_document),
                        Lang.Get("Encofra_Pick_VigasCim"));

                    // Element picking only returns the link instance itself, so when a link was
                    // clicked the beams inside linked models are picked in a second step.
                    if (references != null && references.Any(r => _document.GetElement(r.ElementId) is RevitLinkInstance))
                    {
                        var linkedRefs = _uiApp.ActiveUIDocument.Selection.PickObjects(
                            ObjectType.LinkedElement,
                            new FoundationBeamSelectionFilter(_document),
                            Lang.Get("Encofra_Pick_VigasCim"));
                        references = references.Where(r => !(_document.GetElement(r.ElementId) is RevitLinkInstance))
                            .Concat(linkedRefs ?? new List<Reference>())
                            .ToList();
                    }

                    if (references != null && references.Count > 0)
                    {
                        foreach (var r in references)
                        {
                            // For a pick inside a linked model, the host document resolves the
                            // reference's ElementId to the RevitLinkInstance, not to the beam.
                            // That is how the two branches are told apart.
                            var rooted = _document.GetElement(r.ElementId);
                            if (rooted is RevitLinkInstance)
                            {
                                var ctx = LinkedElementContext.FromLinkedReference(r, _document);
                                // A linked reference whose element cannot be resolved is dropped
                                // without a message.
                                if (ctx?.Element is not null) _selectedBeams.Add(ctx);
                            }
                            else if (rooted is not null)
                            {
                                _selectedBeams.Add(LinkedElementContext.FromHost(rooted));
                            }
                        }
                        // The button label is refreshed again with the picked count.
                        ActualizarStatusSeleccionVigas();
                    }
                    window?.Show();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    window?.Show();
                }
            }
            catch (Exception ex)
            {
                // This handler covers any other failure, including one raised before the inner
                // try. It shows the window again so the panel never stays hidden.
                var window = Window.GetWindow(this);
                window?.Show();
                LogMessage($"Error al seleccionar vigas de cimentación: {ex.Message}", LogLevel.Error);
            }
        }
        private void OnSelectarElementosClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_uiApp == null || _document == null) return;
                var window = Window.GetWindow(this);
                window?.Hide();

                try
                {
                    // As with beams, the earlier selection is discarded before picking, so a
                    // cancelled pick leaves this list empty.
                    _selectedElements.Clear();
                    // No selection filter is given here, so the user can pick any element as an
                    // intersecting element.
                    var references = _uiApp.ActiveUIDocument?.Selection.PickObjects(
                        ObjectType.Element, Lang.Get("Encofra_Pick_Intersecciones"));

                    if (references != null && references.Count > 0)
                    {
                        foreach (var r in references)
                        {
                            // The element is resolved in the host document from the whole
                            // reference. Null results are skipped.
                            var elem = _document.GetElement(r);
                            if (elem != null) _selectedElements.Add(elem);
                        }
                        ActualizarStatusSeleccionElementos();
                    }
                    window?.Show();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    window?.Show();
                }
            }
            catch (Exception ex)
            {
                var window = Window.GetWindow(this);
                window?.Show();
                LogMessage($"Error al seleccionar elementos: {ex.Message}", LogLevel.Error);
            }
        }
        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The checks run in order: Revit context, then beam selection, then numeric
                // fields. Only after all three pass does parsing into the dictionary start.
                if (_uiApp == null || _document == null)
                {
                    Diagnostics2.Dialogs.ShowMessage(ERROR_TITLE, Lang.Get("Common_RevitContextUnavail"), Diagnostics2.Dialogs.MessageIcon.Error);
                    return;
                }

                // ValidarSeleccionVigas shows its own warning, so nothing more is shown here.
                if (!ValidarSeleccionVigas()) return;
                if (!ValidarParametros())
                {
                    Diagnostics2.Dialogs.ShowMessage(WARNING_TITLE, Lang.Get("Common_CompleteParams"), Diagnostics2.Dialogs.MessageIcon.Warning);
                    return;
                }

                LogMessage($"Aplicando configuración a {_selectedBeams.Count} viga(s) de cimentación", LogLevel.Info);
                // Parsing can still throw (double.Parse with the invariant culture). The outer
                // catch turns that into the generic error dialog.
                Dictionary<string, object> parametros = RecopilarParametros();

                if (_eventHandler == null)
                {
                    Diagnostics2.Dialogs.ShowMessage(Lang.Get("Common_Error"), Lang.Get("Encofra_InternalEventError"), Diagnostics2.Dialogs.MessageIcon.Error);
                    return;
                }

                // The handler receives the view's own list instances together with the parameter
                // dictionary.
                _eventHandler.EjecutarEncofrado(_document, _selectedBeams, _selectedElements, parametros);
            }
            catch (Exception ex)
            {
                // Errors are both logged and shown to the user, and the message text goes into the
                // localized format string.
                LogMessage($"Error al aplicar encofrado: {ex.Message}", LogLevel.Error);
                Diagnostics2.Dialogs.ShowMessage(ERROR_TITLE, string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
        private bool ValidarSeleccionVigas()
        {
            // This check fails on an empty selection, which is also the state after a cancelled
            // beam pick.
            if (_selectedBeams == null || _selectedBeams.Count == 0)
            {
                Diagnostics2.Dialogs.ShowMessage(WARNING_TITLE, Lang.Get("Encofra_SelectBeam"), Diagnostics2.Dialogs.MessageIcon.Warning);
                LogMessage("Intento de aplicar sin vigas de cimentación seleccionadas", LogLevel.Warning);
                return false;
            }
            return true;
        }
        private bool ValidarParametros()
        {
            try
            {
                // These fields are required. Text boxes not listed here, such as nail, wedge, tie
                // and ACI inputs, are read later through ParseDouble, which treats blank or
                // unreadable text as 0.
                System.Windows.Controls.TextBox[] camposNumericos = {
                TxtEspesorTablon,
                TxtAnchoTablon,
                TxtLargoCabezal,
                TxtEspesorCabezal,
                TxtOffsetCabezal,
                TxtAnchoPieDerecho,
                TxtLargoPieDerecho,
                TxtDistanciaPieDerecho,
                TxtLargoUnion,
                TxtAlturaUnion,
                TxtAnchoBarrote,
                TxtLargoBarrote,
                TxtEspaciadoBarrote,
                TxtEspesorSoleraSuper,
                TxtAlturaSoleraSuper,
                TxtEspesorSoleraInf,
                TxtAlturaSoleraInf,
                TxtAlturaTornapunta,
                TxtEspesorTornapunta,
                TxtLongitudTornapunta,
                TxtAlturaVerticalTornapunta
            };

                // All fields are checked for blank text first. Only when none is blank does the
                // second pass parse them, so the log names the first blank field even if an
                // earlier field holds bad text.
                foreach (System.Windows.Controls.TextBox txt in camposNumericos)
                {
                    if (string.IsNullOrWhiteSpace(txt.Text))
                    {
                        LogMessage($"Campo vacío: {txt.Name}", LogLevel.Warning);
                        return false;
                    }
                }

                foreach (System.Windows.Controls.TextBox txt in camposNumericos)
                {
                    // Zero passes and negatives fail. For example, "0" is accepted and "-2" is
                    // rejected and logged with the field name.
                    if (!double.TryParse(txt.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double valor) || valor < 0)
                    {
                        LogMessage($"Valor inválido en {txt.Name}: {txt.Text}", LogLevel.Warning);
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
        private void ActualizarStatusSeleccionVigas()
        {
            if (_selectedBeams == null || _selectedBeams.Count == 0)
            {
                BtnSelectarViga.Content = Lang.Get("Common_Select");
            }
            else
            {
                // Example: three beams, two of them linked, give the label "Encofra_Sel_Vigas"
                // formatted with 3, followed by "Encofra_Sel_Vinculados" formatted with 2. With no
                // linked beams, the suffix is left off.
                int vinculadas = _selectedBeams.Count(c => c.IsLinked);
                string content = string.Format(Lang.Get("Encofra_Sel_Vigas"), _selectedBeams.Count);
                if (vinculadas > 0) content += string.Format(Lang.Get("Encofra_Sel_Vinculados"), vinculadas);

                BtnSelectarViga.Content = content;
            }
        }
        private void ActualizarStatusSeleccionElementos()
        {
            // An empty list resets the label to the generic "select" text.
            BtnSelectarElementos.Content = _selectedElements.Count > 0
                ? string.Format(Lang.Get("Encofra_Sel_Elementos"), _selectedElements.Count)
                : Lang.Get("Common_Select");
        }
        private Dictionary<string, object> RecopilarParametros()
        {
            // The keys are the contract with the event handler. Check boxes map to bool, combo
            // boxes to their index as a double, and text boxes to double. A combo box with nothing
            // selected gives -1.0.
            return new Dictionary<string, object>
            {
                { "ModeladoCompleto", ChkModeladoCompleto.IsChecked ?? false },
                { "ModelarCostados", ChkModelarCostados.IsChecked ?? false },
                { "ModelarBarrotes", ChkModelarBarrotes.IsChecked ?? false },
                { "ModelarSoleraSup", ChkModelarSoleraSup.IsChecked ?? false },
                { "ModelarArriostre", ChkModelarArriostre.IsChecked ?? false },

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

                { "ColocarPernos", ChkColocarHardware.IsChecked ?? false },
                { "ClavoDiam", ParseDouble(TxtClavoDiam.Text) },
                { "ClavoLargo", ParseDouble(TxtClavoLargo.Text) },
                { "ClavoVueloCm", ParseDouble(TxtClavoVueloCm.Text) },
                { "PuntaEstacaCm", ParseDouble(TxtPuntaEstacaCm.Text) },

                { "ModelarFondo", ChkModelarFondo.IsChecked ?? false },
                { "ModelarSoleraInf", ChkModelarSoleraInf.IsChecked ?? false },
                { "ModelarPiesDerechos", ChkModelarPiesDerechos.IsChecked ?? false },
                { "ModelarCabezales", ChkModelarCabezales.IsChecked ?? false },
                { "ModelarUnion", ChkModelarUnion.IsChecked ?? false },
                { "ModelarTornapuntas", ChkModelarTornapuntas.IsChecked ?? false },

                { "LadoEncofrado", (double)CmbLadoEncofrado.SelectedIndex },
                { "CunaAltoCm", ChkModelarCunas.IsChecked ?? false ? ParseDouble(TxtCunaAltoCm.Text) : 0.0 },
                { "CunaLargoCm", ParseDouble(TxtCunaLargoCm.Text) },
                { "TipoAmarre", (double)CmbTipoAmarre.SelectedIndex },
                { "AmarreDiam", ParseDouble(TxtAmarreDiam.Text) },
                { "EsparragoRoscado", ChkEsparragoRoscado.IsChecked ?? false },

                { "UsarCalculoACI", ChkUsarCalculoACI.IsChecked ?? false },
                { "VelocidadVaciadoMH", ParseDouble(TxtVelocidadVaciado.Text) },
                { "TemperaturaC", ParseDouble(TxtTemperatura.Text) },
                { "DensidadKgM3", ParseDouble(TxtDensidad.Text) },
                { "SobrecargaObraKPa", ParseDouble(TxtSobrecargaObra.Text) }
            };
        }
        /// <summary>
        /// Lenient parse for optional fields: blank or unparsable text gives 0.0. A comma is turned
        /// into a point first, so "12,5" gives 12.5. Because every comma is replaced, "1,234.5"
        /// becomes "1.234.5", fails to parse and also gives 0.0.
        /// </summary>
        private static double ParseDouble(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0.0;
            string normalized = text.Trim().Replace(",", ".");
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out double val) ? val : 0.0;
        }
        private void LogMessage(string msg, LogLevel lvl = LogLevel.Info)
        {
            // The private enum is cast by its underlying value, so Info, Warning and Error go
            // across as 0, 1 and 2.
            EncofradoUtils.Log("VigaCim UI", msg, (EncofradoUtils.LogLevel)lvl);
        }
        /// <summary>
        /// Limits the beam pick to the structural foundation and structural framing categories,
        /// both in the host model and inside linked models.
        /// </summary>
        private class FoundationBeamSelectionFilter : ISelectionFilter
        {
            /// <summary>
            /// Needed to resolve a link reference to its RevitLinkInstance. When it is null,
            /// AllowReference rejects every reference.
            /// </summary>
            private readonly Document _hostDoc;

            public FoundationBeamSelectionFilter(Document hostDoc = null)
            {
                _hostDoc = hostDoc;
            }

            private static bool EsVigaCimentacion(Element elem)
            {
                if (elem?.Category == null) return false;
                // The category id is compared as an int against the BuiltInCategory values.
                // Framing is accepted as well as foundation, so ordinary structural beams also
                // pass.
                int catId = ModelExtensions.ElementIdToInt(elem.Category.Id);

                return catId == (int)BuiltInCategory.OST_StructuralFoundation ||
                       catId == (int)BuiltInCategory.OST_StructuralFraming;
            }

            public bool AllowElement(Element elem)
            {
                if (elem == null) return false;
                // Link instances are accepted whole, so the cursor can enter a linked model. The
                // element inside the link is then judged by AllowReference.
                if (elem is RevitLinkInstance) return true;
                return EsVigaCimentacion(elem);
            }
            public bool AllowReference(Reference reference, XYZ point)
            {
                // A reference that does not point into a link carries an invalid LinkedElementId
                // and is rejected here.
                if (reference?.LinkedElementId == null || reference.LinkedElementId == ElementId.InvalidElementId) return false;

                try
                {
                    if (_hostDoc?.GetElement(reference.ElementId) is not RevitLinkInstance linkInst) return false;
                    // The element is looked up in the link's own document, using the id it has
                    // there. If the link document is not loaded, the lookup yields null and
                    // EsVigaCimentacion returns false.
                    var linkedElem = linkInst.GetLinkDocument()?.GetElement(reference.LinkedElementId);
                    return EsVigaCimentacion(linkedElem);
                }
                catch { return false; }
            }
        }
        /// <summary>
        /// Only ever used through LogMessage, which casts it to EncofradoUtils.LogLevel.
        /// </summary>
        private enum LogLevel { Info, Warning, Error }
    }
