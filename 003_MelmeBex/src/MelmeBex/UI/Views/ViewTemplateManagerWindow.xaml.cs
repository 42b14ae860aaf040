/*
 * Drives a WPF window where the user picks view-template presets by discipline and view type and
 * hands the chosen work to Revit through external events. Presets from ViewTemplateFactory fill
 * _templates. Type chips and the search box filter a default collection view over that list, and
 * filtering also clears the selection of hidden cards. One static ViewActivated subscription keeps
 * the window following Revit's active view: it preselects the recommended preset and rebinds when
 * the document changes. The Proyecto mode asks JuegoDeVistasHandler to analyse the model into a
 * PlanDelJuego, lists its proposed views by specialty, and creates the chosen ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using App.BrickEdges;
using MelmeBex.Commands.ViewTemplates;
using MelmeBex.Localization;
using MelmeBex.Models.ViewTemplates;
using ContractDocuments;
using Diagnostics2;
using DocumentCache;
using ViewTemplateDefaults;

namespace MelmeBex.UI.Views
{
    public partial class ViewTemplateManagerWindow
    {
        /// <summary>
        /// Gives access to the active document, the main window handle and the ViewActivated event;
        /// every document refresh starts from here.
        /// </summary>
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Document the window is bound to; it is null when no document was open at construction,
        /// and DocumentoAlDia replaces it whenever Revit's active document differs.
        /// </summary>
        private Document _doc;
        /// <summary>
        /// Recreated on every document change so that levels and counters are read from the bound
        /// document.
        /// </summary>
        private ViewTemplateService _service;

        /// <summary>
        /// Set by LoadTemplatesForDiscipline; together with the active view type it forms the key
        /// into _recomendadas.
        /// </summary>
        private TemplateDiscipline _currentDiscipline = TemplateDiscipline.Architecture;

        /// <summary>Tipo marcado en las fichas; <c>null</c> = sin filtrar.</summary>
        private TipoVista? _tipoFiltro;

        /// <summary>
        /// Cards for the current discipline; each item is subscribed to PropertyChanged so any
        /// selection change re-evaluates the apply-to-active button.
        /// </summary>
        private readonly ObservableCollection<TemplateDisplayItem> _templates = new ObservableCollection<TemplateDisplayItem>();
        /// <summary>
        /// Filter chips rebuilt from _templates: one for all types plus one per type present.
        /// </summary>
        private readonly ObservableCollection<ChipTipo> _chips = new ObservableCollection<ChipTipo>();
        /// <summary>
        /// Group headers and proposed-view rows of _plan, rebuilt by CargarPlan; each non-header
        /// row is subscribed to PropertyChanged to keep the project summary current.
        /// </summary>
        private readonly ObservableCollection<FilaJuego> _filas = new ObservableCollection<FilaJuego>();
        /// <summary>
        /// One text line per floor of the analysed plan.
        /// </summary>
        private readonly ObservableCollection<string> _pisosTexto = new ObservableCollection<string>();

        /// <summary>El modo de armado del juego completo.</summary>
        private bool _modoProyecto;
        /// <summary>
        /// Last analysed plan; null means none yet, so entering Proyecto mode triggers an analysis
        /// and CrearJuego analyses instead of creating.
        /// </summary>
        private PlanDelJuego _plan;

        /// <summary>Id de la vista activa en este momento; <c>null</c> si su tipo no es admitido.</summary>
        private ElementId _vistaActivaId;
        /// <summary>Tipo de la vista activa; <c>null</c> si no es admitida o no hay ninguna.</summary>
        private TipoVista? _tipoVistaActiva;
        /// <summary>
        /// Kept even when the view type is not admitted, so the label can still name the view.
        /// </summary>
        private string _nombreVistaActiva = string.Empty;

        /// <summary>
        /// True while code itself checks a discipline radio, so Discipline_Changed ignores the
        /// Checked event that this raises.
        /// </summary>
        private bool _sincronizando;

        /// <summary>Suscripción única a ViewActivated; evita acumularla con cada apertura.</summary>
        private static bool _suscrita;

        /// <summary>Ventana viva del overlay, para que la suscripción no la mantenga en memoria.</summary>
        private static WeakReference<ViewTemplateManagerWindow> _abierta;

        /// <summary>
        /// Lower bound for the card width; this value plus MargenTarjeta gives 240, the per-column
        /// width used as divisor in TemplateGrid_SizeChanged.
        /// </summary>
        private const double AnchoMinimoTarjeta = 232d;
        private const double MargenTarjeta = 8d;

        /// <summary>Plantilla recomendada para cada disciplina y tipo de vista.</summary>
        private static readonly Dictionary<(TemplateDiscipline, TipoVista), TemplatePreset> _recomendadas = new()
        {
            [(TemplateDiscipline.Architecture, TipoVista.Planta)]   = TemplatePreset.ARQ_FloorPlan_Construction,
            [(TemplateDiscipline.Architecture, TipoVista.Cielo)]    = TemplatePreset.ARQ_Ceiling_Reflected,
            [(TemplateDiscipline.Architecture, TipoVista.Area)]     = TemplatePreset.ARQ_Area_Usable,
            [(TemplateDiscipline.Architecture, TipoVista.Alzado)]   = TemplatePreset.ARQ_Elevation_Exterior_Materials,
            [(TemplateDiscipline.Architecture, TipoVista.Seccion)]  = TemplatePreset.ARQ_Section_Architectural,
            [(TemplateDiscipline.Architecture, TipoVista.Detalle)]  = TemplatePreset.ARQ_Detail_Constructive,

            [(TemplateDiscipline.Structure, TipoVista.Planta)]  = TemplatePreset.EST_FloorPlan_Foundation,
            [(TemplateDiscipline.Structure, TipoVista.Alzado)]  = TemplatePreset.EST_Elevation_Frame,
            [(TemplateDiscipline.Structure, TipoVista.Seccion)] = TemplatePreset.EST_Section_General,
            [(TemplateDiscipline.Structure, TipoVista.Detalle)] = TemplatePreset.EST_Detail_Reinforcement,

            [(TemplateDiscipline.Mechanical, TipoVista.Planta)]  = TemplatePreset.MEC_FloorPlan_Supply,
            [(TemplateDiscipline.Mechanical, TipoVista.Cielo)]   = TemplatePreset.MEC_Ceiling_Diffusers,
            [(TemplateDiscipline.Mechanical, TipoVista.Seccion)] = TemplatePreset.MEC_Section_General,

            [(TemplateDiscipline.Electrical, TipoVista.Planta)]  = TemplatePreset.ELE_FloorPlan_Lighting,
            [(TemplateDiscipline.Electrical, TipoVista.Cielo)]   = TemplatePreset.ELE_Ceiling_Lighting,
            [(TemplateDiscipline.Electrical, TipoVista.Seccion)] = TemplatePreset.ELE_Section_General,

            [(TemplateDiscipline.Plumbing, TipoVista.Planta)]  = TemplatePreset.SAN_FloorPlan_ColdWater,
            [(TemplateDiscipline.Plumbing, TipoVista.Cielo)]   = TemplatePreset.SAN_Ceiling_Fixtures,
            [(TemplateDiscipline.Plumbing, TipoVista.Seccion)] = TemplatePreset.SAN_Section_General,

            [(TemplateDiscipline.Coordination, TipoVista.Planta)]  = TemplatePreset.COORD_FloorPlan_AllTrades,
            [(TemplateDiscipline.Coordination, TipoVista.Seccion)] = TemplatePreset.COORD_Section_Corridor,
            [(TemplateDiscipline.Coordination, TipoVista.Alzado)]  = TemplatePreset.COORD_Elevation_Full,

            [(TemplateDiscipline.Presentation, TipoVista.Planta)]  = TemplatePreset.PRES_FloorPlan_Colored,
            [(TemplateDiscipline.Presentation, TipoVista.Alzado)]  = TemplatePreset.PRES_Elevation_Artistic,
            [(TemplateDiscipline.Presentation, TipoVista.Seccion)] = TemplatePreset.PRES_Section_Conceptual,
            [(TemplateDiscipline.Presentation, TipoVista.Vista3D)] = TemplatePreset.PRES_3D_Render,
        };

        /// <summary>Orden de los grupos en el juego completo.</summary>
        private static readonly Discipline2[] OrdenEspecialidades =
        {
            Discipline2.Arquitectura,
            Discipline2.Estructuras,
            Discipline2.Electricas,
            Discipline2.Sanitarias,
            Discipline2.Mecanicas,
        };

        /// <summary>
        /// Order matters: controls must exist before the collections are bound, the active view
        /// must be recorded before its type seeds the filter, and templates must be loaded before
        /// the recommended one can be preselected.
        /// </summary>
        public ViewTemplateManagerWindow(UIApplication uiApp)
        {
            InitializeComponent();

            // Título por idioma.
            Title = Lang.Get("VTM_Title");

            // With no open document _doc stays null, so the active view below is null as well.
            _uiApp = uiApp;
            _doc = uiApp.ActiveUIDocument?.Document;
            _service = new ViewTemplateService(uiApp);

            // Each collection is bound once; later code only mutates it in place, so these
            // bindings stay valid.
            TemplateGrid.ItemsSource = _templates;
            TipoChips.ItemsSource = _chips;
            ListaJuego.ItemsSource = _filas;
            ListaPisos.ItemsSource = _pisosTexto;

            // Needs _service and _doc set above; it also selects the level of the active plan view
            // when there is one.
            LoadLevels();

            // "Nivel" só é relevante se não criar as outras plantas automaticamente.
            chkCreateViewsForAllLevels.Checked   += (_, __) => cmbLevel.IsEnabled = false;
            chkCreateViewsForAllLevels.Unchecked += (_, __) => cmbLevel.IsEnabled = true;
            // Checked and Unchecked only fire on changes, so the combo's initial state is set here
            // from the checkbox's current value.
            cmbLevel.IsEnabled = !(chkCreateViewsForAllLevels.IsChecked ?? false);

            // Vista activa y pre-selección.
            View vistaInicial = _doc?.ActiveView;
            // Must run before the next line, which copies the detected type into the filter.
            RecordarVista(vistaInicial);
            _tipoFiltro = _tipoVistaActiva;
            // When the active view yields no discipline, the enum's default value is used.
            SincronizarCon(ViewTemplateService.GetViewDiscipline(vistaInicial).GetValueOrDefault());
            // Runs after SincronizarCon has filled _templates, because it searches that list.
            PreseleccionarRecomendada();

            // Revit como dueño de la ventana, si tiene ventana principal.
            try
            {
                // Any failure while parenting to Revit's main window is only logged; the window
                // then opens without an owner.
                var owner = uiApp.MainWindowHandle;
                if (owner != IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(this).Owner = owner;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Views", "ViewTemplateManagerWindow.ViewTemplateManagerWindow", ex);
            }

            // Una sola suscripción a ViewActivated; la ventana viva se alcanza por la referencia débil.
            _abierta = new WeakReference<ViewTemplateManagerWindow>(this);
            // _suscrita is static, so the handler is attached once per loaded add-in; each new
            // window only replaces _abierta, and only the newest window receives view changes.
            if (!_suscrita)
            {
                try
                {
                    _uiApp.ViewActivated += AlActivarVistaGlobal;
                    // The flag is set only after the subscription succeeds, so a failed attempt is
                    // retried on the next opening.
                    _suscrita = true;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Views", "ViewTemplateManagerWindow.Suscribir", ex);
                }
            }
        }

        /// <summary>
        /// Estático por el delegado. Con instancia, el evento de Revit sujetaría la ventana
        /// CERRADA; aquí sólo entra a acción si seguía viva.
        /// </summary>
        private static void AlActivarVistaGlobal(object sender, ViewActivatedEventArgs e)
        {
            // The target must still exist and be loaded; a closed window that has not yet been
            // collected fails IsLoaded and gets no updates.
            if (_abierta != null && _abierta.TryGetTarget(out var ventana) && ventana.IsLoaded)
                ventana.AlActivarVista(sender, e);
        }

        /// <summary>Trae al frente la ventana ya abierta.</summary>
        public void Traer()
        {
            // Restores first, so the window brought forward is actually visible.
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
        }

        private void AlActivarVista(object sender, ViewActivatedEventArgs e)
        {
            try
            {
                // Everything needed from the view is read here, while the event runs; the queued
                // lambda below works only with these copies.
                View vista = e.CurrentActiveView;
                TemplateDiscipline? disciplina = ViewTemplateService.GetViewDiscipline(vista);
                TipoVista? tipo = ViewTemplateService.GetViewKind(vista);
                ElementId id = vista?.Id;
                string nombre = vista?.Name ?? string.Empty;
                ElementId nivelId = NivelDe(vista)?.Id;

                // Documento de la vista ACTIVADA, no el ActiveUIDocument de este
                // momento: el evento puede traer un documento que aún no es el
                // activo.
                bool mismoDocumento = false;
                // IsValidObject is checked before Equals; any exception while comparing counts as
                // a different document.
                try { mismoDocumento = _doc != null && _doc.IsValidObject && e.Document != null && e.Document.Equals(_doc); }
                catch { mismoDocumento = false; }

                // Posts the UI work asynchronously, so Revit's event returns without waiting for
                // the window.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The window may have closed between posting and running.
                    if (!IsLoaded)
                        return;

                    // Cambio de documento: la ventana estaba ligada al anterior.
                    if (!mismoDocumento)
                        DocumentoAlDia();

                    // The id is kept only for admitted types, so the apply-to-active button stays
                    // disabled for other views.
                    _vistaActivaId = tipo.HasValue ? id : null;
                    _tipoVistaActiva = tipo;
                    _nombreVistaActiva = nombre;

                    // After a document switch DocumentoAlDia's LoadLevels has already chosen the
                    // level, so the event's level is applied only within the same document.
                    if (mismoDocumento)
                        SeleccionarNivel(nivelId);

                    // En el modo de armado una vista suelta no cambia el plan, sólo el
                    // marcador; con otro documento el plan se vuelve a analizar.
                    if (_modoProyecto)
                    {
                        if (mismoDocumento)
                        {
                            ActualizarVistaActiva();
                        }
                        else
                        {
                            // The old document's plan and rows are dropped before a fresh
                            // analysis, so they are never shown against the new model.
                            _plan = null;
                            _filas.Clear();
                            _pisosTexto.Clear();
                            MostrarProyecto(analizar: true);
                        }
                        return;
                    }

                    // An admitted type moves the filter and discipline to match the view, with the
                    // current discipline kept when the view has none; an unadmitted one leaves the
                    // grid alone and only updates the label and button.
                    if (tipo.HasValue)
                    {
                        _tipoFiltro = tipo;
                        SincronizarCon(disciplina ?? _currentDiscipline);
                        PreseleccionarRecomendada();
                    }
                    else
                    {
                        ActualizarVistaActiva();
                        ActualizarBotonActiva();
                    }
                }));
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Views", "ViewTemplateManagerWindow.AlActivarVista", ex);
            }
        }

        /// <summary>Anota en los campos la vista dada y deriva el tipo admitido.</summary>
        private void RecordarVista(View vista)
        {
            // The id is kept only when a supported type came back, matching the rule used in
            // AlActivarVista.
            _tipoVistaActiva = ViewTemplateService.GetViewKind(vista);
            _vistaActivaId = _tipoVistaActiva.HasValue ? vista?.Id : null;
            _nombreVistaActiva = vista?.Name ?? string.Empty;
        }

        /// <summary>Fija la disciplina sin disparar <c>Discipline_Changed</c>, y recarga.</summary>
        private void SincronizarCon(TemplateDiscipline disciplina)
        {
            // The flag brackets only the radio change; the reload below then runs once and
            // explicitly, even when the radio was already checked and no event would fire.
            _sincronizando = true;
            try
            {
                SetDisciplineRadio(disciplina);
            }
            finally
            {
                _sincronizando = false;
            }

            LoadTemplatesForDiscipline(disciplina);
        }

        private void PreseleccionarRecomendada()
        {
            // Needs an admitted active type and an entry for the pair; for example Structure with
            // Cielo has no entry, so the current selection is left unchanged.
            if (!_tipoVistaActiva.HasValue
                || !_recomendadas.TryGetValue((_currentDiscipline, _tipoVistaActiva.Value), out TemplatePreset preset))
                return;

            // If the recommended preset is missing or hidden by the current filter, nothing is
            // selected.
            TemplateDisplayItem item = Visibles().FirstOrDefault(t => t.Configuration.Preset == preset);
            if (item == null)
                return;

            // Makes the selection exclusive; each change raises Item_PropertyChanged, which
            // refreshes the apply button.
            foreach (TemplateDisplayItem t in _templates)
                t.IsSelected = t == item;
        }

        /// <summary>
        /// Cada acción vuelve a tomar el documento activo; si la ventana seguía
        /// enganchada a otro, se pasa el servicio a uno nuevo y se recarga, en vez de
        /// trabajar sobre el documento equivocado o sobre uno ya cerrado.
        /// </summary>
        private bool DocumentoAlDia()
        {
            // Always asks Revit for the current document instead of trusting _doc.
            Document doc = _uiApp.ActiveUIDocument?.Document;
            if (doc == null)
            {
                // Callers stop on false, so no action runs without a document.
                Dialogs.ShowWarning(Lang.Get("VT_NoActiveDoc"), Title, null);
                return false;
            }

            bool mismo;
            // Same guarded comparison as in AlActivarVista: a disposed or foreign document counts
            // as different.
            try { mismo = _doc != null && _doc.IsValidObject && doc.Equals(_doc); }
            catch { mismo = false; }

            if (mismo)
                return true;

            // _doc is assigned first because LoadLevels and RecordarVista read it, and _service is
            // rebuilt before LoadLevels queries levels; the template reload last refreshes
            // counters and the active-view label. The type filter is left as it was.
            _doc = doc;
            _plan = null;
            _filas.Clear();
            _pisosTexto.Clear();
            _service = new ViewTemplateService(_uiApp);
            LoadLevels();
            RecordarVista(_doc.ActiveView);
            LoadTemplatesForDiscipline(_currentDiscipline);
            return true;
        }

        private void SetDisciplineRadio(TemplateDiscipline d)
        {
            // The default arm covers Architecture and any other value.
            RadioButton rb = d switch
            {
                TemplateDiscipline.Structure    => rbStructure,
                TemplateDiscipline.Mechanical   => rbMechanical,
                TemplateDiscipline.Electrical   => rbElectrical,
                TemplateDiscipline.Plumbing     => rbPlumbing,
                TemplateDiscipline.Coordination => rbCoordination,
                TemplateDiscipline.Presentation => rbPresentation,
                _                               => rbArchitecture,
            };

            // Only checks the radio when it is not already checked.
            if (rb != null && rb.IsChecked != true)
                rb.IsChecked = true;
        }

        private Level GetActiveViewLevel() => NivelDe(_doc?.ActiveView);

        private static Level NivelDe(View vista)
        {
            try
            {
                // Only non-template plan views have a level here; other views, templates and any
                // exception give null.
                return vista is ViewPlan plan && !plan.IsTemplate
                    ? plan.GenLevel
                    : null;
            }
            catch
            {
                return null;
            }
        }

        private void SeleccionarNivel(ElementId nivelId)
        {
            // Does nothing if there is no id or if the combo is not bound to a level list, for
            // instance after LoadLevels failed.
            if (nivelId == null || !(cmbLevel.ItemsSource is System.Collections.Generic.IEnumerable<Level> niveles))
                return;

            // Levels are matched by Id, not by object.
            Level nivel = niveles.FirstOrDefault(l => l.Id == nivelId);
            // Skips the assignment when that level is already selected.
            if (nivel != null && !ReferenceEquals(cmbLevel.SelectedItem, nivel))
                cmbLevel.SelectedItem = nivel;
        }

        #region Window Management

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles maximize; a single click starts DragMove, which moves the
            // borderless window until the button is released.
            if (e.ClickCount == 2)
            {
                // Double-click to maximize/restore
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                e.Handled = true;
            }
            else if (e.ClickCount == 1)
            {
                // Single click to drag
                DragMove();
            }
        }

        /// <summary>Informe de la creación; con icono de aviso si hubo errores.</summary>
        private static void Avisar(ResumenPlantillas resumen) =>
            Dialogs.Show(Lang.Get("VTM_Title"), resumen.Texto, resumen.ConErrores ? Dialogs.MessageIcon.Warning : Dialogs.MessageIcon.Information);
        #endregion

        #region UI Helpers

        private void ShowProgressBar()
        {
            // Stays indeterminate until Avance reports its first count.
            CreationProgressBar.Visibility = Visibility.Visible;
            CreationProgressBar.IsIndeterminate = true;
        }

        private void HideProgressBar()
        {
            // Resets the value so the next run does not start at the previous percentage.
            CreationProgressBar.IsIndeterminate = false;
            CreationProgressBar.Value = 0;
            CreationProgressBar.Visibility = Visibility.Collapsed;
        }

        /// <summary>Avance en vivo desde el hilo de Revit.</summary>
        private void Avance(int hecho, int total, string nombre)
        {
            // Avance is called from Revit's thread, so the update is posted to the dispatcher; a
            // total of zero or less is ignored to avoid dividing by zero. Example: hecho 3 of
            // total 12 gives 3 * 100 / 12 = 25.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (total <= 0)
                    return;

                CreationProgressBar.IsIndeterminate = false;
                CreationProgressBar.Value = hecho * 100.0 / total;
            }));
        }

        private void LoadProjectStats()
        {
            try
            {
                // All three counters come from _service for the bound document; on failure the
                // error is only logged and earlier text stays.
                txtTemplateCount.Text = _service.GetAllViews().Count.ToString(CultureInfo.CurrentCulture);
                txtViewCount.Text = _service.GetViewsForDiscipline(_currentDiscipline).Count.ToString(CultureInfo.CurrentCulture);
                txtLevelCount.Text = _service.GetAllLevels().Count.ToString(CultureInfo.CurrentCulture);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError("ViewTemplates", "ViewTemplateManagerWindow.LoadProjectStats", ex.Message, ex);
            }
        }

        private void LoadLevels()
        {
            try
            {
                // Selection rule: the active plan view's level when it is in the list, otherwise
                // the first level, otherwise nothing.
                var levels = _service.GetAllLevels();
                cmbLevel.ItemsSource = levels;

                Level nivelActivo = GetActiveViewLevel();
                Level nivel = nivelActivo != null ? levels.FirstOrDefault(l => l.Id == nivelActivo.Id) : null;

                if (nivel != null)
                    cmbLevel.SelectedItem = nivel;
                else if (levels.Any())
                    cmbLevel.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError("ViewTemplates", "ViewTemplateManagerWindow.LoadLevels", ex.Message, ex);
            }
        }

        private void LoadTemplatesForDiscipline(TemplateDiscipline discipline)
        {
            // Set first: the recommendation lookup and the views counter both read it.
            _currentDiscipline = discipline;

            // Handlers are removed before clearing, so cards from the previous discipline no
            // longer call back into the window.
            foreach (TemplateDisplayItem anterior in _templates)
                anterior.PropertyChanged -= Item_PropertyChanged;
            _templates.Clear();

            foreach (ViewTemplateConfiguration config in ViewTemplateFactory.GetTemplatesForDiscipline(discipline))
            {
                TemplateDisplayItem item = new TemplateDisplayItem(config);
                item.PropertyChanged += Item_PropertyChanged;
                _templates.Add(item);
            }

            // Un filtro de tipo sin plantillas en esta disciplina se suelta.
            if (_tipoFiltro.HasValue && !_templates.Any(t => t.Tipo == _tipoFiltro.Value))
                _tipoFiltro = null;

            // Chips are rebuilt after the filter is settled so their Marcado flags match it;
            // AplicarFiltro then hides cards and clears hidden selections.
            ReconstruirChips();
            AplicarFiltro();
            // The resource key is built from the enum name, for example VTM_Disc_Structure.
            txtDisciplineTitle.Text = Lang.Get("VTM_Disc_" + discipline);
            LoadProjectStats();
            ActualizarVistaActiva();
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only selection changes affect the apply button.
            if (e.PropertyName == nameof(TemplateDisplayItem.IsSelected))
                ActualizarBotonActiva();
        }

        /// <summary>Una ficha «todas» más una por cada tipo con plantillas en la disciplina.</summary>
        private void ReconstruirChips()
        {
            // The first chip has a null type, meaning all, and counts every template.
            _chips.Clear();
            _chips.Add(new ChipTipo(null, TemplateDisplayItem.TextoTipo(null), _templates.Count));

            // Chips follow the order of TiposDeVista.Orden; types with no templates get no chip.
            foreach (TipoVista tipo in TiposDeVista.Orden)
            {
                int cuantas = _templates.Count(t => t.Tipo == tipo);
                if (cuantas > 0)
                    _chips.Add(new ChipTipo(tipo, TemplateDisplayItem.TextoTipo(tipo), cuantas));
            }

            // With no filter the null chip is marked, because a null nullable equals null.
            foreach (ChipTipo chip in _chips)
                chip.Marcado = chip.Tipo == _tipoFiltro;
        }

        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            // The chip button's DataContext is its ChipTipo from _chips.
            if (!(sender is System.Windows.Controls.Button boton) || !(boton.DataContext is ChipTipo elegido))
                return;

            _tipoFiltro = elegido.Tipo;
            foreach (ChipTipo chip in _chips)
                chip.Marcado = chip.Tipo == _tipoFiltro;

            AplicarFiltro();
        }

        /// <summary>
        /// Enumerates the default view, so only items passing the current filter are returned.
        /// </summary>
        private IEnumerable<TemplateDisplayItem> Visibles() =>
            CollectionViewSource.GetDefaultView(_templates).Cast<TemplateDisplayItem>();

        /// <summary>Filtra por tipo y por texto; lo que queda oculto deja de estar marcado.</summary>
        private void AplicarFiltro()
        {
            // txtSearch is accessed through a null check, so a call made before it exists gives an
            // empty search.
            string texto = txtSearch?.Text?.Trim() ?? string.Empty;
            ICollectionView vistaColeccion = CollectionViewSource.GetDefaultView(_templates);
            // The filter is replaced on each call and captures this text; _tipoFiltro is read live
            // when the view refreshes.
            vistaColeccion.Filter = o =>
            {
                if (!(o is TemplateDisplayItem t))
                    return false;
                if (_tipoFiltro.HasValue && t.Tipo != _tipoFiltro.Value)
                    return false;
                if (texto.Length == 0)
                    return true;
                // Case-insensitive match in the name or the description; for example "cielo"
                // matches a name containing "Cielo".
                return t.Name.IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0
                    || t.Description.IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0;
            };
            vistaColeccion.Refresh();

            // Hidden cards are unselected, so a create request only carries cards the user can
            // see.
            var visibles = new HashSet<TemplateDisplayItem>(Visibles());
            foreach (TemplateDisplayItem item in _templates)
                if (item.IsSelected && !visibles.Contains(item))
                    item.IsSelected = false;

            // Shows how many cards remain after filtering.
            txtConteoTipo.Text = string.Format(Lang.Get("VTM_ConteoTipo"), visibles.Count);
            ActualizarBotonActiva();
        }

        /// <summary>
        /// Rótulo de la vista activa: nombre y tipo admitido con punto verde, o sólo
        /// el nombre con punto gris si su tipo no es admitido.
        /// </summary>
        private void ActualizarVistaActiva()
        {
            // Admitted type: name and type with a green dot; otherwise only the name with a gray
            // dot. Both brushes are window resources.
            if (_tipoVistaActiva.HasValue)
            {
                txtVistaActiva.Text = string.Format(
                    Lang.Get("VTM_VistaActiva"),
                    _nombreVistaActiva,
                    TemplateDisplayItem.TextoTipo(_tipoVistaActiva));
                puntoVistaActiva.Fill = (Brush)FindResource("MacOSGreen");
            }
            else
            {
                txtVistaActiva.Text = string.Format(Lang.Get("VTM_VistaActivaSinTipo"), _nombreVistaActiva);
                puntoVistaActiva.Fill = (Brush)FindResource("MacOSGray4");
            }
        }

        /// <summary>
        /// «Aplicar a la vista activa»: una sola plantilla marcada, del mismo tipo que la
        /// vista activa admitida.
        /// </summary>
        private void ActualizarBotonActiva()
        {
            // Guards calls that may arrive before the button exists.
            if (btnAplicarActiva == null)
                return;

            // Taking two is enough to tell whether exactly one card is selected.
            var marcadas = _templates.Where(t => t.IsSelected).Take(2).ToList();

            // Example: with an admitted plan view active and one selected Planta card the button
            // enables; a second selected card or a Cielo card disables it.
            btnAplicarActiva.IsEnabled = _vistaActivaId != null
                && marcadas.Count == 1
                && marcadas[0].Tipo == _tipoVistaActiva;
        }
        #endregion

        #region Event Handlers

        private void Discipline_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores changes made while synchronizing and radios without a string Tag.
            if (_sincronizando || !(sender is RadioButton rb) || rb.Tag is not string tag)
                return;

            // Re-entering Proyecto reuses the existing plan and analyses only when there is none.
            if (tag == "Proyecto")
            {
                MostrarProyecto(analizar: _plan == null);
                return;
            }

            // Tags are enum names, so any other tag is ignored; leaving Proyecto mode comes before
            // the reload.
            if (Enum.TryParse(tag, out TemplateDiscipline selected))
            {
                SalirDeProyecto();
                LoadTemplatesForDiscipline(selected);
            }
        }

        /// <summary>
        /// El juego completo del proyecto; con <paramref name="analizar"/> se lanza el análisis.
        /// Nada se crea ni se cambia hasta que el usuario lo pida.
        /// </summary>
        private void MostrarProyecto(bool analizar)
        {
            // The mode is set first, because ActualizarConteoProyecto writes nothing outside
            // Proyecto mode.
            _modoProyecto = true;
            if (rbProyecto.IsChecked != true)
            {
                // Checking the radio from code would call Discipline_Changed again, so the flag
                // suppresses that.
                _sincronizando = true;
                try { rbProyecto.IsChecked = true; }
                finally { _sincronizando = false; }
            }

            // Swaps the template grid and its controls for the project panel; SalirDeProyecto
            // reverses each change.
            PanelProyecto.Visibility = Visibility.Visible;
            ZonaPlantillas.Visibility = Visibility.Collapsed;
            TipoChips.Visibility = Visibility.Collapsed;
            BuscadorPlantillas.Visibility = Visibility.Collapsed;
            chkCreateViewsForAllLevels.Visibility = Visibility.Collapsed;
            chkApplyToExistingViews.Visibility = Visibility.Collapsed;
            cmbLevel.Visibility = Visibility.Collapsed;
            btnAplicarActiva.Visibility = Visibility.Collapsed;
            btnCrear.Content = Lang.Get("VTJ_Crear");

            txtDisciplineTitle.Text = Lang.Get("VTJ_Titulo");
            // Shows the plan summary, or empties the text when there is no plan yet.
            ActualizarConteoProyecto();

            if (analizar)
                AnalizarProyecto();
        }

        /// <summary>Vuelve al grid de plantillas.</summary>
        private void SalirDeProyecto()
        {
            if (!_modoProyecto)
                return;

            _modoProyecto = false;
            PanelProyecto.Visibility = Visibility.Collapsed;
            ZonaPlantillas.Visibility = Visibility.Visible;
            TipoChips.Visibility = Visibility.Visible;
            BuscadorPlantillas.Visibility = Visibility.Visible;
            chkCreateViewsForAllLevels.Visibility = Visibility.Visible;
            chkApplyToExistingViews.Visibility = Visibility.Visible;
            cmbLevel.Visibility = Visibility.Visible;
            btnAplicarActiva.Visibility = Visibility.Visible;
            btnCrear.Content = Lang.Get("VTM_CreateTemplatesViews");
        }

        private void AnalizarProyecto()
        {
            // Analysis always targets the current active document.
            if (!DocumentoAlDia())
                return;

            JuegoDeVistasHandler handler = ViewTemplateManager.JuegoHandler;
            ExternalEvent evento = ViewTemplateManager.JuegoEvent;
            // Handler and event come from static members; if either is missing the analysis is not
            // started.
            if (handler == null || evento == null)
            {
                Dialogs.Show("ViewTemplates", Lang.Get("VTM_CannotScan"), Dialogs.MessageIcon.Warning);
                return;
            }

            ShowProgressBar();
            // The handler is shared with creation, so each field is reset to keep leftovers from
            // an earlier run from applying.
            handler.Crear = false;
            handler.Plan = null;
            handler.OnProgress = null;
            handler.OnCreado = null;
            // Invoke runs the callback on the UI thread and blocks the calling thread until it
            // finishes.
            handler.OnAnalizado = plan => Dispatcher.Invoke(() => { HideProgressBar(); CargarPlan(plan); });
            handler.OnError = error => Dispatcher.Invoke(() =>
            {
                HideProgressBar();
                Dialogs.Show("ViewTemplates", string.Format(Lang.Get("VTM_ErrScan"), error), Dialogs.MessageIcon.Warning);
            });
            // Raise only queues the request; Revit runs the handler when it can, and the callbacks
            // above report back.
            evento.Raise();
        }

        private void CargarPlan(PlanDelJuego plan)
        {
            // Old row handlers are removed before clearing so stale rows stop updating the
            // summary.
            _plan = plan;
            foreach (FilaJuego fila in _filas)
                fila.PropertyChanged -= FilaJuego_PropertyChanged;

            _filas.Clear();
            _pisosTexto.Clear();

            foreach (Piso piso in plan.Pisos)
                _pisosTexto.Add(piso.Titulo + " · " + (piso.Tipo == TipoPiso.Cimentacion ? (piso.NivelEstructura ?? piso.NivelArquitectura).Nombre : piso.NivelArquitectura.Nombre));

            // Groups follow OrdenEspecialidades and empty groups are skipped; the header shows new
            // views over the total, for example 3 new of 8.
            foreach (Discipline2 especialidad in OrdenEspecialidades)
            {
                var grupo = plan.Vistas.Where(v => v.Especialidad == especialidad).OrderBy(v => v.Orden).ToList();
                if (grupo.Count == 0)
                    continue;

                int falta = grupo.Count(v => v.Estado == EstadoPropuesta.Nueva);
                _filas.Add(FilaJuego.Grupo(Lang.Get("VTJ_Esp_" + especialidad).ToUpper(CultureInfo.CurrentCulture)
                    + "  ·  " + string.Format(Lang.Get("VTJ_GrupoConteo"), falta, grupo.Count)));

                foreach (VistaPropuesta vista in grupo)
                {
                    FilaJuego fila = new FilaJuego(vista);
                    fila.PropertyChanged += FilaJuego_PropertyChanged;
                    _filas.Add(fila);
                }
            }

            // Each warning is a resource key, translated and shown in its own dialog.
            foreach (string aviso in plan.Avisos)
                Dialogs.Show(Lang.Get("VTM_Title"),
                    Lang.Get(aviso), Dialogs.MessageIcon.Warning);

            // Refreshes the new, existing and chosen counts for the loaded plan.
            ActualizarConteoProyecto();

            // A plan with views of which none is new means everything already exists.
            if (plan.Vistas.Count > 0 && !plan.Nuevas.Any())
                Dialogs.ShowSuccess(Lang.Get("VTJ_TodoExiste"), Title, null);
        }

        private void FilaJuego_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FilaJuego.Seleccionada))
                ActualizarConteoProyecto();
        }

        /// <summary>
        /// Summary of new, existing and chosen views; it is empty before any analysis.
        /// </summary>
        private void ActualizarConteoProyecto()
        {
            if (!_modoProyecto)
                return;

            if (_plan == null)
            {
                txtConteoTipo.Text = string.Empty;
                return;
            }

            txtConteoTipo.Text = string.Format(
                Lang.Get("VTJ_Resumen"),
                _plan.Nuevas.Count(),
                _plan.Vistas.Count(v => v.Estado == EstadoPropuesta.Existe),
                _plan.Elegidas.Count());
        }

        /// <summary>Clic en la fila: el que la pone o la quita es el usuario.</summary>
        private void FilaJuego_Click(object sender, MouseButtonEventArgs e)
        {
            // Group header rows cannot be toggled.
            if ((sender as FrameworkElement)?.DataContext is FilaJuego fila && !fila.EsGrupo)
            {
                fila.Seleccionada = !fila.Seleccionada;
                e.Handled = true;
            }
        }

        /// <summary>
        /// With no plan the call analyses instead of creating; with nothing chosen it only informs.
        /// </summary>
        private void CrearJuego()
        {
            if (!DocumentoAlDia())
                return;

            if (_plan == null)
            {
                AnalizarProyecto();
                return;
            }

            if (!_plan.Elegidas.Any())
            {
                Dialogs.Show(Lang.Get("VTM_Title"), Lang.Get("VTJ_NadaElegido"), Dialogs.MessageIcon.Information);
                return;
            }

            JuegoDeVistasHandler handler = ViewTemplateManager.JuegoHandler;
            ExternalEvent evento = ViewTemplateManager.JuegoEvent;
            if (handler == null || evento == null)
            {
                Dialogs.Show("ViewTemplates", Lang.Get("VTM_CannotCreate"), Dialogs.MessageIcon.Warning);
                return;
            }

            ShowProgressBar();
            // Switches the shared handler to creation with the current plan; only the
            // template-update option travels with it.
            handler.Crear = true;
            handler.Plan = _plan;
            handler.Opciones = new TemplateOptions
            {
                ActualizarPlantillas = chkOverwriteTemplates.IsChecked ?? false,
            };
            // Progress reaches the bar through Avance; the analysis callback is cleared so it
            // cannot fire.
            handler.OnProgress = Avance;
            handler.OnAnalizado = null;
            handler.OnCreado = resultado => Dispatcher.Invoke(() =>
            {
                HideProgressBar();
                LoadProjectStats();
                string texto = string.Format(Lang.Get("VTJ_Resultado"),
                    resultado.PlantillasCreadas, resultado.PlantillasActualizadas,
                    resultado.VistasCreadas, resultado.VistasAsignadas);
                // The error count is appended only when there were errors, which also switches the
                // icon to a warning.
                if (resultado.Errores > 0)
                    texto += string.Format(Lang.Get("VTJ_ResultadoErrores"), resultado.Errores);

                Dialogs.Show(Lang.Get("VTM_Title"), texto,
                    resultado.Errores > 0 ? Dialogs.MessageIcon.Warning : Dialogs.MessageIcon.Information);

                // Re-analyses after creation so row states match the model.
                AnalizarProyecto();
            });
            handler.OnError = error => Dispatcher.Invoke(() =>
            {
                HideProgressBar();
                Dialogs.Show("ViewTemplates", string.Format(Lang.Get("VTM_ErrCreate"), error), Dialogs.MessageIcon.Warning);
            });
            evento.Raise();
        }


        /// <summary>Clic en la tarjeta, donde sea que caiga: marca o desmarca la plantilla.</summary>
        private void TemplateCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Toggles the card wherever the click lands; marking the event handled stops further
            // handling.
            if ((sender as FrameworkElement)?.DataContext is TemplateDisplayItem item)
            {
                item.IsSelected = !item.IsSelected;
                e.Handled = true;
            }
        }

        /// <summary>En el juego completo marca las vistas nuevas; si no, las plantillas visibles.</summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // In Proyecto mode only new rows are marked; outside it only visible cards are.
            if (_modoProyecto)
            {
                foreach (FilaJuego fila in _filas.Where(f => f.EsNueva))
                    fila.Seleccionada = true;
            }
            else
            {
                foreach (TemplateDisplayItem item in Visibles())
                    item.IsSelected = true;
            }
        }

        private void DeselectAll_Click(object sender, RoutedEventArgs e)
        {
            // Clears every row or card, visible or not.
            if (_modoProyecto)
            {
                foreach (FilaJuego fila in _filas)
                    fila.Seleccionada = false;
            }
            else
            {
                foreach (TemplateDisplayItem item in _templates)
                    item.IsSelected = false;
            }
        }

        /// <summary>
        /// Acota el ancho de las tarjetas: decide cuántas columnas caben en el ancho real
        /// y lo reparte en partes iguales, con un mínimo por tarjeta. El ancho redondeado
        /// hacia abajo queda en el <b>Tag</b> del grid.
        /// </summary>
        private void TemplateGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Worked example: a width of 1000 gives 1000 / 240 = 4 columns, then 1000 / 4 - 8 =
            // 242, stored as 242.
            if (!e.WidthChanged)
                return;

            double disponible = e.NewSize.Width;
            if (disponible <= 0)
                return;

            // At least one column, even on widths below 240.
            int columnas = (int)(disponible / 240.0);
            if (columnas < 1)
                columnas = 1;

            double anchoTarjeta = disponible / columnas - MargenTarjeta;
            // With one column on 200 the width is 200 - 8 = 192, raised to 232, so the card is
            // wider than the area.
            if (anchoTarjeta < AnchoMinimoTarjeta)
                anchoTarjeta = AnchoMinimoTarjeta;

            // Cards bind their Width to this Tag, falling back to 232 until it is set.
            TemplateGrid.Tag = Math.Floor(anchoTarjeta);
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => AplicarFiltro();

        private void ScanModel_Click(object sender, RoutedEventArgs e) => MostrarProyecto(analizar: true);
        #endregion

        #region Template Creation

        private void CreateTemplatesAndViews_Click(object sender, RoutedEventArgs e)
        {
            // In Proyecto mode the footer button creates the project set instead.
            if (_modoProyecto)
            {
                CrearJuego();
                return;
            }

            if (!DocumentoAlDia())
                return;

            // Con el buscador o los chips en uso solo viajan al motor las fichas todavía
            // visibles: lo que se selecciona es lo que se ve.
            var selectedTemplates = _templates.Where(t => t.IsSelected).ToList();

            // Nothing selected: an informational dialog and nothing is queued.
            if (!selectedTemplates.Any())
            {
                Dialogs.Show(Lang.Get("VTM_Title"), Lang.Get("VTM_SelectTemplates"), Dialogs.MessageIcon.Information);
                return;
            }

            // Same shared handler as the apply-to-active action; every field is set below so that
            // a previous run leaves nothing behind.
            TemplateCreationHandler handler = ViewTemplateManager.TemplateHandler;
            ExternalEvent evento = ViewTemplateManager.CreateTemplatesEvent;
            if (handler == null || evento == null)
            {
                Dialogs.Show("ViewTemplates", Lang.Get("VTM_CannotCreate"), Dialogs.MessageIcon.Warning);
                return;
            }

            ShowProgressBar();

            handler.TemplatesToCreate = selectedTemplates.Select(t => t.Configuration).ToList();
            handler.CreateViewsForAllLevels = chkCreateViewsForAllLevels.IsChecked ?? false;
            handler.OverwriteExisting = chkOverwriteTemplates.IsChecked ?? false;
            handler.AplicarAExistentes = chkApplyToExistingViews.IsChecked ?? false;
            // A null target selects the create-on-levels path rather than applying to a view.
            handler.VistaDestino = null;
            // May be null when the level list is empty.
            handler.SelectedLevel = cmbLevel.SelectedItem as Level;
            handler.OnProgress = Avance;
            handler.OnCompleted = resumen => Dispatcher.Invoke(() =>
            {
                HideProgressBar();
                LoadProjectStats();
                Avisar(resumen);
            });
            handler.OnError = error => Dispatcher.Invoke(() =>
            {
                HideProgressBar();
                Dialogs.Show("ViewTemplates", string.Format(Lang.Get("VTM_ErrCreate"), error), Dialogs.MessageIcon.Warning);
            });
            evento.Raise();
        }

        /// <summary>
        /// Crea la plantilla marcada y la asigna a la vista ACTIVA. Comparte el pipeline
        /// de «Crear plantillas y vistas»; la diferencia es <c>VistaDestino</c>.
        /// </summary>
        private void AplicarActiva_Click(object sender, RoutedEventArgs e)
        {
            if (!DocumentoAlDia())
                return;

            var marcadas = _templates.Where(t => t.IsSelected).ToList();
            // Re-checks the button's rule, because state may have changed since the button was
            // enabled.
            if (_vistaActivaId == null || marcadas.Count != 1 || marcadas[0].Tipo != _tipoVistaActiva)
            {
                Dialogs.Show(Lang.Get("VTM_Title"), Lang.Get("VTM_ElegirUna"), Dialogs.MessageIcon.Information);
                return;
            }

            TemplateCreationHandler handler = ViewTemplateManager.TemplateHandler;
            ExternalEvent evento = ViewTemplateManager.CreateTemplatesEvent;
            if (handler == null || evento == null)
            {
                Dialogs.Show("ViewTemplates", Lang.Get("VTM_CannotCreate"), Dialogs.MessageIcon.Warning);
                return;
            }

            TemplateDisplayItem elegida = marcadas[0];
            // El nombre importa AHORA, no al mostrar el aviso: la activa puede haber
            // cambiado mientras la plantilla se creaba y el aviso diría otra vista.
            string nombreVista = _nombreVistaActiva;

            ShowProgressBar();

            // Exactly one configuration: the selected card's.
            handler.TemplatesToCreate = new System.Collections.Generic.List<ViewTemplateConfiguration> { elegida.Configuration };
            handler.CreateViewsForAllLevels = false; // en la vista activa no hay pisos que repetir
            handler.OverwriteExisting = chkOverwriteTemplates.IsChecked ?? false;
            handler.AplicarAExistentes = false; // una sola vista: la activa
            // The target is the active view id captured when the view was activated.
            handler.VistaDestino = _vistaActivaId;
            handler.SelectedLevel = null;
            handler.OnProgress = Avance;
            handler.OnCompleted = resumen => Dispatcher.Invoke(() =>
            {
                HideProgressBar();
                LoadProjectStats();
                // With errors the full summary is shown; otherwise a short message names the
                // template and the view captured above.
                if (resumen.ConErrores)
                    Avisar(resumen);
                else
                    Dialogs.Show(Lang.Get("VTM_Title"),
                        string.Format(Lang.Get("VTM_AplicadaActiva"), elegida.NombreCorto, nombreVista),
                        Dialogs.MessageIcon.Information);
            });
            handler.OnError = error => Dispatcher.Invoke(() =>
            {
                HideProgressBar();
                Dialogs.Show("ViewTemplates", string.Format(Lang.Get("VTM_ErrCreate"), error), Dialogs.MessageIcon.Warning);
            });
            evento.Raise();
        }
        #endregion

        #region Window Buttons

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            Close();
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        #endregion
    }
}
