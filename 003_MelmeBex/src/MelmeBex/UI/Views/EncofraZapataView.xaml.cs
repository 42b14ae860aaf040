/*
 * Lets the user collect footings, either by picking them in the host (including elements inside
 * linked models), by taking the current selection, or by taking every footing in the model. It
 * groups them by type into a checklist and sends the checked footings with the formwork parameters
 * to an external-event handler. The Revit context must be supplied through SetUIApplication, and
 * the handler through SetExternalEvent, before picking, removing or applying can do anything.
 * _tipos is the single list behind the ListBox, the summary, Marcadas and the per-document memory
 * in _ultima. Every path that changes it ends in MostrarTipos so the screen and the memory stay in
 * step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Helpers.Encofra;
using ContractDocuments;
using Diagnostics2;
using Diseno = MelmeBex.Models.Encofra.Diseno;
using Localization = MelmeBex.Localization;
using TextBox = System.Windows.Controls.TextBox;
using Visibility = System.Windows.Visibility;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Vista XAML de la pestaña Encofra - Zapata.
    ///
    /// Selección de elementos
    /// ----------------------
    /// Usamos PickObjects con un ISelectionFilter sobre las cimentaciones
    /// estructurales que también acepta el RevitLinkInstance.
    ///
    /// * Selección múltiple con PickObjects + filtro de cimentaciones.
    /// * Botón "TODAS" que selecciona todas las zapatas del modelo activo
    ///   sin recoger de nuevo.
    /// * Lista de tipos agrupada por familia + tipo, todos marcados por defecto.
    /// * Persistencia del último set de zapatas por documento.
    /// </summary>
    public partial class EncofraZapataView : UserControl
    {
        private const string LOG_PREFIX = "[Encofra - Zapata]";

        /// <summary>
        /// Both titles are read from Lang on every access rather than cached, so they follow the
        /// current language.
        /// </summary>
        private string ERROR_TITLE => Localization.Lang.Get("Common_Error");
        private string WARNING_TITLE => Localization.Lang.Get("Common_Warning");

        /// <summary>
        /// Both stay null until SetUIApplication runs. Handlers test for that and either return
        /// quietly or show the context-unavailable dialog.
        /// </summary>
        private UIApplication _uiApp;
        private Document _document;

        /// <summary>Manejador del evento externo de Encofra Zapata.</summary>
        private ApplyEncofradoZapataEventHandler _eventHandler;

        /// <summary>Tipos de zapatas encontrados.</summary>
        private readonly List<TipoZapata> _tipos = new List<TipoZapata>();

        /// <summary>Última lista de tipos por documento, para conservar las marcas.</summary>
        private static readonly ConditionalWeakTable<Document, List<TipoZapata>> _ultima =
            new ConditionalWeakTable<Document, List<TipoZapata>>();

        public EncofraZapataView()
        {
            // Must run first, because the calls below work on the named controls that
            // InitializeComponent creates.
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, new[] { "CmbMedidas" });

            OpcionesVistaEncofrado.Aplicar(this, Diseno.ModuloEncofrado.Zapata);

            // _document is still null here, so this call only shows the empty-list text and clears
            // the summary. It does not touch _ultima.
            MostrarTipos();
        }

        /// <summary>Equipa la vista con el UIApplication activo y captura preselección.</summary>
        public void SetUIApplication(UIApplication uiApp)
        {
            // Both checks run before any field is assigned, so a rejected call leaves an earlier
            // context in place.
            if (uiApp == null) throw new ArgumentNullException(nameof(uiApp), "UIApplication no puede ser nulo");
            if (uiApp.ActiveUIDocument?.Document == null)
                throw new InvalidOperationException("No hay un documento activo en Revit");

            // Must be set before TomarPreseleccion, which reads both fields.
            _uiApp = uiApp;
            _document = uiApp.ActiveUIDocument.Document;

            // Tomar la selección actual si contiene zapatas
            TomarPreseleccion();
        }

        /// <summary>Inyecta el único evento externo de Encofra Zapata.</summary>
        public void SetExternalEvent(
            ExternalEvent externalEvent,
            ApplyEncofradoZapataEventHandler handler)
        {
            if (externalEvent == null) throw new ArgumentNullException(nameof(externalEvent));
            // The handler receives the event. The view keeps only the handler and reaches the host
            // solely through Quitar and ExecutarEncofrado.
            _eventHandler = handler ?? throw new ArgumentNullException(nameof(handler));
            _eventHandler.SetExternalEvent(externalEvent);
        }

        /// <summary>
        /// Toma la selección actual: si tiene zapatas, las cargamos y agrupamos.
        /// </summary>
        private void TomarPreseleccion()
        {
            try
            {
                var ids = _uiApp.ActiveUIDocument?.Selection?.GetElementIds();
                // Selection ids belong to the host document, so each footing is wrapped with
                // FromHost. Ids of other categories are dropped by EsZapata.
                var linked = (ids ?? new List<ElementId>())
                    .Select(id => _document.GetElement(id))
                    .Where(EsZapata)
                    .Select(LinkedElementContext.FromHost)
                    .ToList();
                // A current selection that contains footings takes priority over the list
                // remembered for this document.
                if (linked.Count > 0)
                {
                    Agrupar(linked);
                    return;
                }
                // _ultima holds the _tipos of the view that last showed this document, which may
                // be this very view, so it is copied through Vigente into a new list before _tipos
                // is refilled. Later edits here then cannot change that list.
                if (!_ultima.TryGetValue(_document, out var ultima)) return;

                // Misma lista viva entre abrir-cerrar — siempre refrescando Element
                // y descartando tipos sin piezas vigentes.
                var vigentes = ultima
                    .Select(Vigente)
                    .Where(t => t.Elementos.Count > 0)
                    .ToList();
                _tipos.Clear();
                _tipos.AddRange(vigentes);
                MostrarTipos();
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the panel opens with whatever was loaded before
                // the error.
                LogMessage($"Preselección: {ex.Message}");
            }
        }

        /// <summary>Zapata = cimentación estructural o suelo.</summary>
        private static bool EsZapata(Autodesk.Revit.DB.Element e)
        {
            // Null elements and elements without a category, such as some internal or
            // view-specific ones, count as not a footing.
            if (e?.Category == null) return false;
            // The id is turned into an int so it can be compared with the BuiltInCategory enum
            // values.
            int cat = ModelExtensions.ElementIdToInt(e.Category.Id);
            return cat == (int)BuiltInCategory.OST_StructuralFoundation
                || cat == (int)BuiltInCategory.OST_Floors;
        }

        #region Selección manual (PickObjects)

        private void OnSelectarZapataClick(object sender, RoutedEventArgs e)
        {
            if (_uiApp == null || _document == null)
            {
                Dialogs.Show(ERROR_TITLE,
                    Localization.Lang.Get("Common_RevitContextUnavail"),
                    Dialogs.MessageIcon.Error);
                return;
            }

            // The dialog is hidden so the user can click in the model, and the finally block shows
            // it again on success, cancel or error.
            var win = Window.GetWindow(this);
            try
            {
                win?.Hide();
                var sel = _uiApp.ActiveUIDocument.Selection;
                // PickObjects blocks until the user finishes. Pressing Esc throws
                // OperationCanceledException, which is caught below.
                var refs = sel.PickObjects(
                    ObjectType.Element,
                    new FootingSelectionFilter(_document),
                    Localization.Lang.Get("Encofra_Pick_Zapatas"));

                // Element picking only returns the link instance itself, so when a link was
                // clicked the footings inside linked models are picked in a second step.
                if (refs != null && refs.Any(r => _document.GetElement(r.ElementId) is RevitLinkInstance))
                {
                    var linkedRefs = sel.PickObjects(
                        ObjectType.LinkedElement,
                        new FootingSelectionFilter(_document),
                        Localization.Lang.Get("Encofra_Pick_Zapatas"));
                    refs = refs.Where(r => !(_document.GetElement(r.ElementId) is RevitLinkInstance))
                        .Concat(linkedRefs ?? new List<Reference>())
                        .ToList();
                }

                var elegidas = new List<LinkedElementContext>();
                foreach (var r in refs ?? new List<Reference>())
                {
                    var inst = _document.GetElement(r.ElementId);
                    // A reference to a link instance is resolved into the element inside the link.
                    // Any other element is wrapped as a host element, and unresolved ones are
                    // skipped.
                    var context = inst is RevitLinkInstance
                        ? LinkedElementContext.FromLinkedReference(r, _document)
                        : inst != null ? LinkedElementContext.FromHost(inst) : null;
                    if (context?.Element != null) elegidas.Add(context);
                }

                // A new pick replaces the whole list rather than adding to it. If nothing usable
                // was picked, the previous list is kept.
                if (elegidas.Count > 0) Agrupar(elegidas);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Usuario canceló — dejar selección previa intacta
            }
            catch (Exception ex)
            {
                LogMessage($"Error al seleccionar zapatas: {ex.Message}");
                Dialogs.Show(ERROR_TITLE,
                    string.Format(Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message),
                    Dialogs.MessageIcon.Error);
            }
            finally
            {
                win?.Show();
            }
        }

        /// <summary>
        /// Filtro PickObjects: sólo aceptamos cimentaciones y vínculos.
        /// </summary>
        private class FootingSelectionFilter : ISelectionFilter
        {
            /// <summary>
            /// May be null, in which case AllowReference can never resolve a link and returns
            /// false.
            /// </summary>
            private readonly Document _hostDoc;
            public FootingSelectionFilter(Document hostDoc = null) { _hostDoc = hostDoc; }
            public bool AllowElement(Autodesk.Revit.DB.Element elem)
            {
                if (elem == null) return false;
                // Link instances must pass at element level, or the cursor could never reach the
                // elements inside them.
                if (elem is RevitLinkInstance) return true;
                return EsZapata(elem);
            }
            public bool AllowReference(Reference reference, Autodesk.Revit.DB.XYZ point)
            {
                // Sólo referencias a elementos vinculados: se resuelve el elemento
                // en el documento del vínculo y se valida su categoría.
                if (reference?.LinkedElementId == null
                    || reference.LinkedElementId == ElementId.InvalidElementId) return false;
                try
                {
                    // Any failure while opening the link document counts as a rejection instead of
                    // breaking the pick session.
                    var link = _hostDoc?.GetElement(reference.ElementId) as RevitLinkInstance;
                    var linked = link?.GetLinkDocument()?.GetElement(reference.LinkedElementId);
                    return EsZapata(linked);
                }
                catch { return false; }
            }
        }

        #endregion

        #region Selección masiva para trabajo en masa

        private void OnTodasClick(object sender, RoutedEventArgs e)
        {
            if (_document == null) return;
            // Every element returned here is treated as a host element. If there are none, a
            // warning is shown and the current list is left as it was.
            var zapatas = ApplyEncofradoZapataEventHandler.ZapatasDelModelo(_document)
                .Select(LinkedElementContext.FromHost)
                .ToList();

            if (zapatas.Count == 0)
            {
                Dialogs.Show(WARNING_TITLE,
                    Localization.Lang.Get("Encofra_Zap_SinZapatas"),
                    Dialogs.MessageIcon.Warning);
                return;
            }

            Agrupar(zapatas);

            // No disparamos la aplicación automática: el usuario puede querer ajustar
            // los parámetros antes de hacerlo.
        }

        private void OnQuitarClick(object sender, RoutedEventArgs e)
        {
            // Returns silently without a context or handler. The checked footings go to the
            // handler as they are, even when the list is empty.
            if (_document == null || _eventHandler == null) return;
            _eventHandler.Quitar(_document, Marcadas());
        }

        #endregion

        #region Lista de tipos

        /// <summary>
        /// Relies on the TwoWay binding having written Marcada by the time Click fires, so Marcadas
        /// sees the new state.
        /// </summary>
        private void OnTipoClick(object sender, RoutedEventArgs e) => ActualizarResumen();

        private void Agrupar(List<LinkedElementContext> zapatas)
        {
            // Duplicates are removed first by ClaveAnfitrion, keeping the first context, and the
            // rest are then grouped by display name. For example, three picks where two share a
            // key give two entries, and if both have the same type name they form one group with a
            // count of 2.
            _tipos.Clear();
            // Una entrada por elemento anfitrión, agrupadas luego por nombre de tipo.
            var grupos = zapatas
                .GroupBy(c => c.ClaveAnfitrion)
                .Select(g => g.First())
                .GroupBy(NombreTipo)
                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase);

            foreach (var grupo in grupos)
            {
                // New types start checked because Marcada defaults to true. The count shown is the
                // number of distinct footings in the group.
                var tipo = new TipoZapata { Texto = string.Format(CultureInfo.CurrentCulture, Localization.Lang.Get("Encofra_Zap_TipoFmt"), grupo.Key, grupo.Count()) };
                tipo.Elementos.AddRange(grupo);
                _tipos.Add(tipo);
            }

            MostrarTipos();
        }

        /// <summary>Nueva copia con las piezas aún vigentes (tipo inválido → vacío).</summary>
        private static TipoZapata Vigente(TipoZapata t)
        {
            // Texto is copied as it is, so the count in it reflects the list when it was
            // remembered, not the pieces that survive.
            var v = new TipoZapata { Texto = t.Texto, Marcada = t.Marcada };
            // Drops contexts whose element is gone or no longer valid, for example deleted since
            // the panel was last open.
            v.Elementos.AddRange(t.Elementos.Where(c => c.Element != null && c.Element.IsValidObject));
            return v;
        }

        private static string NombreTipo(LinkedElementContext c)
        {
            var e = c.Element;
            // Family instances show as "Family: Type". Other elements, such as floors, fall back
            // to Element.Name.
            string nombre = e is Autodesk.Revit.DB.FamilyInstance fi && fi.Symbol != null
                ? fi.Symbol.FamilyName + ": " + fi.Symbol.Name
                : e.Name;
            // The " *" suffix keeps linked and host footings of the same type in separate groups.
            return c.IsLinked ? nombre + " *" : nombre;
        }

        private void MostrarTipos()
        {
            // List<T> raises no change notifications, so clearing ItemsSource first forces the
            // ListBox to rebuild from the current contents.
            LstTipos.ItemsSource = null;
            LstTipos.ItemsSource = _tipos;
            if (_document != null)
            {
                // ConditionalWeakTable.Add throws if the key already exists, so the old entry is
                // removed first. The table does not keep the Document alive.
                _ultima.Remove(_document);
                _ultima.Add(_document, _tipos);
            }
            TxtSinZapatas.Visibility = _tipos.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            ActualizarResumen();
        }

        private void ActualizarResumen()
        {
            // The summary counts footings, not types, and stays empty when none are checked.
            var marcadas = Marcadas();
            TxtResumen.Text = marcadas.Count == 0
                ? string.Empty
                : string.Format(Localization.Lang.Get("Encofra_Sel_Zapatas"), marcadas.Count);
            BtnSelectarZapata.Content = Localization.Lang.Get("Common_Select");
        }

        /// <summary>
        /// Each footing appears in only one type, because Agrupar removed duplicates, so this count
        /// is not inflated.
        /// </summary>
        private List<LinkedElementContext> Marcadas() =>
            _tipos.Where(t => t.Marcada).SelectMany(t => t.Elementos).ToList();

        #endregion

        #region Confirmar / aplicar

        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // All three must exist, since the handler is the only path that changes the model.
                if (_uiApp == null || _document == null || _eventHandler == null)
                {
                    Dialogs.Show(ERROR_TITLE,
                        Localization.Lang.Get("Common_RevitContextUnavail"),
                        Dialogs.MessageIcon.Error);
                    return;
                }

                var marcadas = Marcadas();
                if (marcadas.Count == 0)
                {
                    Dialogs.Show(WARNING_TITLE,
                        Localization.Lang.Get("Encofra_SelectFooting"),
                        Dialogs.MessageIcon.Warning);
                    return;
                }

                // The first invalid field is focused so the user lands on it after closing the
                // warning.
                if (!ValidarParametros(out var campoInvalido))
                {
                    Dialogs.Show(WARNING_TITLE,
                        Localization.Lang.Get("Common_CompleteParams"),
                        Dialogs.MessageIcon.Warning);
                    campoInvalido?.Focus();
                    return;
                }

                // Values are collected only after validation passes, so the positive fields never
                // reach the handler as NaN.
                var parametros = RecopilarParametros();
                _eventHandler.ExecutarEncofrado(_document, marcadas, parametros);
            }
            catch (Exception ex)
            {
                LogMessage($"Error al aplicar encofrado: {ex.Message}");
                Dialogs.Show(ERROR_TITLE,
                    string.Format(Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message),
                    Dialogs.MessageIcon.Error);
            }
        }

        /// Campos que deben ser numéricos estrictamente positivos — el resto (vuelo del
        /// clavo, temperatura) admite 0 o negativo sin romper el cálculo, pero igualmente
        /// se valida que sean numéricos.
        private TextBox[] CamposPositivos() => new[]
        {
            TxtEspesorTablon, TxtAlturaTablon, TxtLargoTablon,
            TxtAnchoEstaca, TxtLargoEstaca, TxtOffsetBaseEstaca, TxtSepMaxEstacas, TxtPuntaEstaca,
            TxtEspesorTornapunta, TxtAnchoTornapunta, TxtSeparacionTornapunta,
            TxtAnchoSolera, TxtEspesorSolera, TxtAlturaBaseEstacaSecundaria,
            TxtClavoDiam, TxtClavoLargo,
            TxtVelocidadVaciado, TxtDensidad
        };

        private bool ValidarParametros(out TextBox invalido)
        {
            // The comparison is negated instead of using <= 0 because NaN fails every comparison.
            // This way empty or unparsable text, 0 and negatives are all rejected, for example
            // "0,0" becomes 0 and is invalid.
            invalido = CamposPositivos().FirstOrDefault(t => !(ParseDouble(t.Text) > 0));
            // Vuelo and temperature only need to parse. Values such as -5 pass, and they are
            // checked only after all the positive fields.
            if (invalido == null && double.IsNaN(ParseDouble(TxtClavoVueloCm.Text))) invalido = TxtClavoVueloCm;
            if (invalido == null && double.IsNaN(ParseDouble(TxtTemperatura.Text))) invalido = TxtTemperatura;
            return invalido == null;
        }

        private Dictionary<string, object> RecopilarParametros()
        {
            // The key strings are the only link between each control and its value here. Units
            // appear in some keys (M, Cm, MH, C, KgM3) to match the field labels.
            return new Dictionary<string, object>
            {
                ["ModeladoCompleto"] = ChkModeladoCompleto.IsChecked == true,
                ["ModelarTablones"] = ChkModelarTablones.IsChecked == true,
                ["ModelarEstacas"] = ChkModelarEstacas.IsChecked == true,
                ["ModelarTornapuntas"] = ChkModelarTornapuntas.IsChecked == true,
                ["ModelarSoleras"] = ChkModelarSoleras.IsChecked == true,

                ["EspesorTablon"] = ParseDouble(TxtEspesorTablon.Text),
                ["AlturaTablon"] = ParseDouble(TxtAlturaTablon.Text),
                ["LargoTablonM"] = ParseDouble(TxtLargoTablon.Text),

                ["AnchoEstaca"] = ParseDouble(TxtAnchoEstaca.Text),
                ["LargoEstaca"] = ParseDouble(TxtLargoEstaca.Text),
                ["OffsetBaseEstaca"] = ParseDouble(TxtOffsetBaseEstaca.Text),

                ["EspesorTornapunta"] = ParseDouble(TxtEspesorTornapunta.Text),
                ["AnchoTornapunta"] = ParseDouble(TxtAnchoTornapunta.Text),
                ["SeparacionTornapunta"] = ParseDouble(TxtSeparacionTornapunta.Text),
                ["ArriostreSegunAltura"] = ChkSegunAltura.IsChecked == true,

                ["AnchoSolera"] = ParseDouble(TxtAnchoSolera.Text),
                ["EspesorSolera"] = ParseDouble(TxtEspesorSolera.Text),
                ["AlturaBaseEstacaSecundaria"] = ParseDouble(TxtAlturaBaseEstacaSecundaria.Text),

                ["ColocarClavos"] = ChkColocarHardware.IsChecked == true,
                ["ClavoDiam"] = ParseDouble(TxtClavoDiam.Text),
                ["ClavoLargo"] = ParseDouble(TxtClavoLargo.Text),
                ["ClavoVueloCm"] = ParseDouble(TxtClavoVueloCm.Text),
                ["SepMaxEstacasM"] = ParseDouble(TxtSepMaxEstacas.Text),
                ["PuntaEstacaCm"] = ParseDouble(TxtPuntaEstaca.Text),

                ["UsarCalculoACI"] = ChkUsarCalculoACI.IsChecked == true,
                ["VelocidadVaciadoMH"] = ParseDouble(TxtVelocidadVaciado.Text),
                ["TemperaturaC"] = ParseDouble(TxtTemperatura.Text),
                ["DensidadKgM3"] = ParseDouble(TxtDensidad.Text)
            };
        }

        /// <summary>Decimal tolerante a coma y punto.</summary>
        private static double ParseDouble(string text)
        {
            // NaN is the shared "not a number" marker that ValidarParametros tests for.
            if (string.IsNullOrWhiteSpace(text)) return double.NaN;
            // Normalizamos la coma a punto antes de parsear en InvariantCulture.
            string normalized = text.Trim().Replace(",", ".");
            // Because commas become points, "1,5" parses as 1.5. A value with both separators,
            // such as "1.234,5", becomes "1.234.5" and yields NaN, since NumberStyles.Float allows
            // no group separators.
            return double.TryParse(normalized,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var v) ? v : double.NaN;
        }

        /// <summary>Tipo de zapata — uno por (FamilyName + Symbol.Name).</summary>
        public sealed class TipoZapata
        {
            /// <summary>
            /// Texto is only display text, and Marcada drives Marcadas. The class has no change
            /// notification, so later edits to Texto do not refresh the list.
            /// </summary>
            public string Texto { get; set; } = string.Empty;
            public bool Marcada { get; set; } = true;
            public List<LinkedElementContext> Elementos { get; } = new List<LinkedElementContext>();
        }

        private static void LogMessage(string mensaje)
        {
            // Debug.WriteLine output reaches only attached listeners, and any failure while
            // writing is sent to ErrorLogger instead of being thrown.
            try { System.Diagnostics.Debug.WriteLine($"{LOG_PREFIX} {mensaje}"); }
            catch (Exception ex) { ErrorLogger.LogException("Views", "EncofraZapataView.LogMessage", ex); }
        }

        #endregion
    }
}
