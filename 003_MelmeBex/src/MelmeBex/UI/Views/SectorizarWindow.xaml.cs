/*
 * Drives the grouping window: it turns the filter controls into a ConsultaSectorizar, runs it
 * through the event handler, and fills the table, combos and chart from the ResultadoSectorizar
 * that comes back. Filter changes go through a short timer into Consultar, which allows one query
 * at a time and reruns once if another was asked for in the meantime. The _cargando flag is raised
 * whenever the code itself changes controls, so their handlers skip work that only a user change
 * should start. Every action on the model (colours, transparency, isolate, select, sectors,
 * legend) goes through CorrerEnRevit, which first checks that the active document is still the one
 * shown. Colours, mode, parameter, gradient, chart type and prefix live in _prefs and are saved on
 * close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using App.BrickEdges;
using ContractDocuments;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Sectorizar;
using MelmeBex.Localization;
using MelmeBex.Models.Sectorizar;
using MelmeBex.Services.Sectorizar;
using MelmeBex.UI.Views;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using Dialogs = Diagnostics2.Dialogs;

namespace MelmeBex.UI.Views
{
    /// <summary>
    ///  EVVILIN Sectorizar. Filtra por categoría, agrupa por
    ///  tipo, grupo o parámetro, mide por recuento o por geometría y presenta
    ///  una tabla y un gráfico. La consulta corre en Revit y la ventana en la interfaz;
    /// las operaciones que modifican el modelo registran su propia transacción.
    /// </summary>
    public partial class SectorizarWindow
    {
        /// <summary>
        /// Upper bound on entries in the bar and Pareto charts; Principales folds the rest into one
        /// extra entry, so at most 21 bars are drawn.
        /// </summary>
        private const int MaxBarras = 20;
        /// <summary>
        /// Upper bound on ring slices, also used to cut the sector list shown in the grid-axes
        /// confirmation.
        /// </summary>
        private const int MaxPorciones = 12;
        /// <summary>
        /// Only the first 60 marked rows go into a legend inserted in Revit; the rest are left out
        /// of both its list and its chart.
        /// </summary>
        private const int MaxFilasLeyenda = 60;

        private readonly UIApplication _uiApp;
        /// <summary>
        /// Channel for work that needs the model: each call to Run passes a lambda that receives a
        /// UIApplication, and results come back to the window through Dispatcher.Invoke.
        /// </summary>
        private readonly SectorizarEventHandler _handler;
        /// <summary>
        /// Loaded once in the constructor, changed by the handlers as the user picks options, and
        /// written back only in AlCerrar.
        /// </summary>
        private readonly SectorizarPreferencias _prefs;
        /// <summary>
        /// Debounce timer for filter changes. It is created after InitializeComponent, so
        /// ProgramarConsulta must not reach it while _cargando is still true.
        /// </summary>
        private readonly DispatcherTimer _espera;

        /// <summary>
        /// Every catalogue category for the current document, in display-name order. LvCategories
        /// shows a filtered list of these same objects, so a tick there writes straight into these
        /// items.
        /// </summary>
        private readonly ObservableCollection<CategoriaSectorizar> _categorias =
            new ObservableCollection<CategoriaSectorizar>();
        /// <summary>
        /// Rows of _filas that pass the table search. The DataGrid is bound to it and every action
        /// reads its marked rows from here, so a marked row hidden by the search is left out.
        /// </summary>
        private readonly ObservableCollection<FilaGrupo> _visibles = new ObservableCollection<FilaGrupo>();

        /// <summary>
        /// Document the current results belong to. AplicarResultado replaces it when a query
        /// returns another document, and CorrerEnRevit refuses to work on any other.
        /// </summary>
        private Document _doc;
        /// <summary>
        /// All rows of the last result, before the table search is applied.
        /// </summary>
        private List<FilaGrupo> _filas = new List<FilaGrupo>();
        /// <summary>
        /// Parameter names offered for grouping; compared with each new result so the list is
        /// rebuilt only when it actually changes.
        /// </summary>
        private List<string> _agrupables = new List<string>();
        /// <summary>
        /// Last result applied; read for its document, its view name and whether the sector
        /// parameter exists yet.
        /// </summary>
        private ResultadoSectorizar _ultimo;
        /// <summary>
        /// Raised while the code itself sets controls; handlers check it so programmatic changes
        /// neither schedule queries nor store preferences. It starts true so events raised while
        /// the window is built are ignored.
        /// </summary>
        private bool _cargando = true;
        /// <summary>
        /// True while a query is out; Consultar then refuses to start a second one and sets
        /// _pendiente instead.
        /// </summary>
        private bool _consultando;
        /// <summary>
        /// Set when a query was asked for during another. The finishing query runs exactly one
        /// more, however many requests arrived meanwhile.
        /// </summary>
        private bool _pendiente;
        /// <summary>
        /// Set on close; timer ticks and returning callbacks check it and stop.
        /// </summary>
        private bool _cerrada;
        /// <summary>
        /// True while the level combo follows the active plan view; a level picked by hand clears
        /// it.
        /// </summary>
        private bool _nivelAutomatico;
        /// <summary>
        /// Grouping parameter chosen in the list, starting from the saved preference; empty when
        /// none was ever chosen.
        /// </summary>
        private string _parametroAgrupar = string.Empty;
        /// <summary>
        /// Seed for the shuffled palette; stays 0 until Colores al azar draws a new one.
        /// </summary>
        private int _semilla;
        
        /// <summary>
        /// Grouping mode from the combo, or Tipo when nothing is selected.
        /// </summary>
        private ModoAgrupacion Modo =>
            (CmbAgrupar.SelectedItem as Opcion<ModoAgrupacion>)?.Clave ?? ModoAgrupacion.Tipo;

        /// <summary>
        /// Key of the chosen measure: Count, Area, Length, Volume or a parameter name from the last
        /// result; Count when nothing is selected.
        /// </summary>
        private string Medida =>
            (CmbMedida.SelectedItem as Opcion<string>)?.Clave ?? "Count";

        /// <summary>
        /// Display text of the measure, used for the table header, the chart total and the export
        /// labels.
        /// </summary>
        private string MedidaTexto =>
            (CmbMedida.SelectedItem as Opcion<string>)?.Texto ?? Lang.Get("Sectorizar_MedConteo");

        private string ParametroAgrupar => _parametroAgrupar;

        private string ModoTexto
        {
            get
            {
                // Group column header and title text; in parameter mode the chosen name is
                // appended after a colon, e.g. the mode text followed by ': Material'.
                var modo = (CmbAgrupar.SelectedItem as Opcion<ModoAgrupacion>)?.Texto ?? string.Empty;
                return Modo == ModoAgrupacion.Parametro && ParametroAgrupar.Length > 0
                    ? modo + ": " + ParametroAgrupar
                    : modo;
            }
        }

        public SectorizarWindow(UIApplication uiApp, SectorizarEventHandler handler)
        {
            // Order matters: preferences are loaded before InitializeComponent because
            // LlenarCombos reads them, categories are loaded before AutoConfigurar marks them, and
            // _cargando is cleared only after all of that so no event raised along the way
            // schedules a query.
            _uiApp = uiApp;
            _handler = handler;
            _prefs = SectorizarPreferencias.Cargar();
            InitializeComponent();

            _parametroAgrupar = _prefs.Parametro;

            // Each restart pushes the query 300 ms further; the tick stops the timer first so it
            // fires once per burst of changes.
            _espera = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _espera.Tick += (s, e) => { _espera.Stop(); Consultar(); };

            DgElements.ItemsSource = _visibles;
            LvCategories.ItemsSource = _categorias;

            // The document active when the window opens becomes the one the window works on.
            var doc = uiApp.ActiveUIDocument.Document;
            _doc = doc;
            LlenarCombos();
            CargarCategorias(doc);
            AutoConfigurar(doc);
            _cargando = false;

            // Primera consulta. Si falla (una vista sin datos, un parámetro raro)
            // la ventana abre vacía y el error se explica al pulsar Actualizar.
            try { AplicarResultado(AgrupacionService.Consultar(uiApp, ArmarConsulta())); }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.Exception("Sectorizar", "SectorizarWindow.PrimeraConsulta", ex);
                ActualizarEstado();
            }

            // These three subscriptions are undone in AlCerrar; the view event is removed through
            // the handler.
            uiApp.ViewActivated += AlActivarVista;
            ThemeService.Instance.ThemeChanged += AlCambiarTema;
            Closed += AlCerrar;
        }

        /// <summary>
        /// Fills the fixed combos and selects their saved values. Index preferences are clamped, so
        /// a stored chart type of 7 becomes 2 and -1 becomes 0.
        /// </summary>
        private void LlenarCombos()
        {
            var modos = new[]
            {
                new Opcion<ModoAgrupacion>(ModoAgrupacion.Tipo, Lang.Get("Sectorizar_ModoTipo")),
                new Opcion<ModoAgrupacion>(ModoAgrupacion.Categoria, Lang.Get("Sectorizar_Categoria")),
                new Opcion<ModoAgrupacion>(ModoAgrupacion.Nivel, Lang.Get("Sectorizar_Nivel")),
                new Opcion<ModoAgrupacion>(ModoAgrupacion.Sector, Lang.Get("Sectorizar_ModoSector")),
                new Opcion<ModoAgrupacion>(ModoAgrupacion.Fase, Lang.Get("Sectorizar_ModoFase")),
                new Opcion<ModoAgrupacion>(ModoAgrupacion.Subproyecto, Lang.Get("Sectorizar_ModoSubproyecto")),
                new Opcion<ModoAgrupacion>(ModoAgrupacion.Parametro, Lang.Get("Sectorizar_Parametro"))
            };
            CmbAgrupar.ItemsSource = modos;
            // A saved mode not found in the list falls back to the first, grouping by type.
            CmbAgrupar.SelectedItem = modos.FirstOrDefault(m => m.Clave == _prefs.Modo) ?? modos[0];
            PanelParametro.Visibility = Modo == ModoAgrupacion.Parametro
                ? Visibility.Visible : Visibility.Collapsed;

            // Only the four base measures exist until a result adds parameter measures through
            // ActualizarParametros.
            CmbMedida.ItemsSource = MedidasBase().ToList();
            CmbMedida.SelectedIndex = 0;

            CmbGradient.ItemsSource = new[]
            {
                Lang.Get("Sectorizar_DegAzul"), Lang.Get("Sectorizar_DegVerde"), Lang.Get("Sectorizar_DegRojo"),
                Lang.Get("Sectorizar_DegVioleta"), Lang.Get("Sectorizar_DegAmbar"), Lang.Get("Sectorizar_DegTermico")
            };
            CmbGradient.SelectedIndex = Math.Max(0, Math.Min(5, _prefs.IndiceDegradado));
            ChkGradientColors.IsChecked = _prefs.Degradado;

            CmbChartType.ItemsSource = new[]
                { Lang.Get("Sectorizar_GrafBarras"), Lang.Get("Sectorizar_GrafPareto"), Lang.Get("Sectorizar_GrafAnillo") };
            CmbChartType.SelectedIndex = Math.Max(0, Math.Min(2, _prefs.TipoGrafico));
        }

        private static IEnumerable<Opcion<string>> MedidasBase()
        {
            // The keys are the fixed strings the query and ActualizarGrafico compare against; only
            // the display texts are localized.
            return new[]
            {
                new Opcion<string>("Count", Lang.Get("Sectorizar_MedConteo")),
                new Opcion<string>("Area", Lang.Get("Sectorizar_MedArea")),
                new Opcion<string>("Length", Lang.Get("Sectorizar_MedLongitud")),
                new Opcion<string>("Volume", Lang.Get("Sectorizar_MedVolumen"))
            };
        }

        private void CargarCategorias(Document doc)
        {
            // Rebuilds the list for a document, named in that document and sorted ignoring case,
            // and keeps ticks by BuiltInCategory, so switching documents keeps the same categories
            // marked. The search filter is applied at the end.
            var previas = new HashSet<BuiltInCategory>(_categorias.Where(c => c.Marcada).Select(c => c.Bic));
            _categorias.Clear();
            foreach (var (bic, nombre) in CategoriaSectorizar.Catalogo
                .Select(b => (bic: b, nombre: CategoriaSectorizar.NombreEn(doc, b)))
                .OrderBy(x => x.nombre, StringComparer.CurrentCultureIgnoreCase))
            {
                _categorias.Add(new CategoriaSectorizar
                {
                    Nombre = nombre,
                    Bic = bic,
                    Marcada = previas.Contains(bic)
                });
            }
            FiltrarCategorias();
        }

        private void AutoConfigurar(Document doc)
        {
            // Picks the starting scope, categories, level and measure from the active view.
            // Categories of the view's discipline with at least one instance in scope are marked;
            // if none have one, every catalogue category with instances is marked; if still none,
            // nothing is marked.
            var vista = doc.ActiveView;
            var disciplina = ViewDiscipline.Coordination;
            // Reading the discipline can throw for some views; the error is logged and
            // Coordination is kept for the lookups below.
            try { disciplina = vista.Discipline; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Sectorizar", "SectorizarWindow.AutoConfigurar", ex); }

            // Un esquema o una plantilla no colecciona elementos: se parte del modelo.
            bool porVista = PermiteColector(doc, vista);
            if (porVista) RbActiveView.IsChecked = true; else RbModelo.IsChecked = true;

            if (!CategoriaSectorizar.PorDisciplina.TryGetValue(disciplina, out var bics))
                bics = CategoriaSectorizar.Catalogo;
            // A category whose collector throws counts as empty instead of stopping the setup.
            var marcar = new HashSet<BuiltInCategory>(bics.Where(bic =>
            {
                try
                {
                    var col = porVista
                        ? new FilteredElementCollector(doc, vista.Id)
                        : new FilteredElementCollector(doc);
                    return col.OfCategory(bic).WhereElementIsNotElementType().Any();
                }
                catch { return false; }
            }));
            if (marcar.Count == 0)
                marcar = new HashSet<BuiltInCategory>(CategoriaSectorizar.Catalogo.Where(bic =>
                {
                    try
                    {
                        var col = porVista
                            ? new FilteredElementCollector(doc, vista.Id)
                            : new FilteredElementCollector(doc);
                        return col.OfCategory(bic).WhereElementIsNotElementType().Any();
                    }
                    catch
                    {
                        return false;
                    }
                }));
            // Ticks are set while _cargando is still true, so OnCategoryChanged schedules nothing.
            foreach (var c in _categorias) c.Marcada = marcar.Contains(c.Bic);

            ActualizarNiveles(AgrupacionService.Niveles(doc));
            SeleccionarNivelDeVista(vista);

            string medida;
            // Default measure by discipline: a structural view starts on Volume, a mechanical or
            // plumbing view on Length, any other on Count.
            switch (disciplina)
            {
                case ViewDiscipline.Architectural: medida = "Area"; break;
                case ViewDiscipline.Structural: medida = "Volume"; break;
                case ViewDiscipline.Mechanical:
                case ViewDiscipline.Plumbing: medida = "Length"; break;
                default: medida = "Count"; break;
            }

            // If the key is missing from the combo, SelectedItem becomes null and Medida reads
            // Count.
            CmbMedida.SelectedItem = CmbMedida.Items.OfType<Opcion<string>>().FirstOrDefault(o => o.Clave == medida);
        }

        private static bool PermiteColector(Document doc, View vista)
        {
            // A view may serve as scope only if a view-scoped collector can be built and run on it
            // and it is not one of the listed non-model view types; any exception means no.
            if (vista == null) return false;
            try
            {
                new FilteredElementCollector(doc, vista.Id).WhereElementIsNotElementType().FirstElementId();
                var tipo = vista.ViewType;
                return !(tipo == ViewType.Schedule || tipo == ViewType.DrawingSheet || tipo == ViewType.ProjectBrowser ||
                         tipo == ViewType.Report || tipo == ViewType.SystemBrowser);
            }
            catch { return false; }
        }

        private bool SeleccionarNivelDeVista(View vista)
        {
            // Selects the level that generates a plan view, or the first level for any other view
            // or an unmatched level.
            var elegido = (vista as ViewPlan)?.GenLevel?.Id;
            var nivel = CmbLevel.Items.OfType<NivelItem>().FirstOrDefault(n => elegido != null && n.Id == elegido)
                        ?? CmbLevel.Items.OfType<NivelItem>().FirstOrDefault();
            bool cambio = !ReferenceEquals(CmbLevel.SelectedItem, nivel);
            bool cargando = _cargando;
            // Set under _cargando so CmbLevel_SelectionChanged neither schedules a query nor
            // clears the auto flag. The previous value is restored because callers may already be
            // loading.
            _cargando = true;
            CmbLevel.SelectedItem = nivel;
            _cargando = cargando;
            _nivelAutomatico = true;
            // Whether the selection really changed; AlActivarVista uses it to decide on a new
            // query.
            return cambio;
        }

        // ------------------------------------------------------------------ consulta

        private ConsultaSectorizar ArmarConsulta()
        {
            // Snapshot of the controls. The query object is what crosses to the handler, so later
            // control changes do not alter a query already sent. Scope defaults to the active view
            // when neither of the other two buttons is checked.
            return new ConsultaSectorizar
            {
                Categorias = _categorias.Where(c => c.Marcada).Select(c => c.Bic).ToList(),
                Modo = Modo,
                ParametroAgrupar = ParametroAgrupar,
                Medida = Medida,
                Ambito = RbModelo.IsChecked == true
                    ? AmbitoSectorizar.Modelo
                    : RbCurrentSelection.IsChecked == true ? AmbitoSectorizar.Seleccion : AmbitoSectorizar.Vista,
                NivelId = (CmbLevel.SelectedItem as NivelItem)?.Id
            };
        }

        // Los filtros se responden con una espera corta: marcar varias casillas
        // seguidas no lanza una consulta por cada una. El temporizador dispara la última.
        private void ProgramarConsulta()
        {
            // No scheduling while loading or after closing; Stop then Start restarts the 300 ms
            // wait.
            if (_cargando || _cerrada) return;
            _espera.Stop();
            _espera.Start();
        }

        private void Consultar()
        {
            if (_cerrada) return;
            // El evento tiene un solo puesto; no se encolan varias consultas.
            if (_consultando) { _pendiente = true; return; }
            _consultando = true;
            // Built before the handler call, so the query reflects the controls at the moment it
            // was sent.
            var q = ArmarConsulta();
            // Es un escaneo de todo el modelo o de la vista y el usuario no puede
            // hacer nada hasta que termina: aviso en vez de ventana congelada.
            var espera = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            _handler.Run(app =>
            {
                ResultadoSectorizar r = null;
                Exception error = null;
                try { r = AgrupacionService.Consultar(app, q); }
                catch (Exception ex) { error = ex; }
                Dispatcher.Invoke(() =>
                {
                    // The busy indicator is disposed and _consultando cleared before the closed
                    // check, so a closed window still releases both.
                    espera.Dispose();
                    _consultando = false;
                    if (_cerrada) return;
                    if (error != null)
                    {
                        Diagnostics2.ErrorLogger.Exception("Sectorizar", "SectorizarWindow.Consultar", error);
                        Dialogs.Notice(Lang.Get("Sectorizar_EvvilinSectorizar"), string.Format(Lang.Get("Sectorizar_ErrorOperacion"), error.Message), Dialogs.MessageIcon.Error);
                    }
                    else if (r != null) AplicarResultado(r);
                    // The pending query is built from the controls as they are now, which covers
                    // every change made while the last one was out.
                    if (_pendiente) { _pendiente = false; Consultar(); }
                });
            });
        }

        private void AplicarResultado(ResultadoSectorizar r)
        {
            // Everything that rewrites combos and lists runs under _cargando, so their
            // SelectionChanged handlers do not send the query again. Status and chart are
            // refreshed only after the flag drops, because ActualizarGrafico returns early while
            // it is set.
            _cargando = true;
            try
            {
                // A result from another document rebinds the window to it and reloads the category
                // names for it.
                if (r.Documento != null && (_doc == null || !r.Documento.Equals(_doc)))
                {
                    _doc = r.Documento;
                    CargarCategorias(_doc);
                }
                ActualizarNiveles(r.Niveles);
                ActualizarParametros(r);
                ActualizarSectores(r.Sectores);

                _ultimo = r;
                _filas = r.Filas;
                // Colours are assigned before filtering, so the visible rows and the chart share
                // them.
                AsignarColores();
                AjustarColumnas();
                FiltrarTabla();

                string doc = r.Documento?.Title ?? string.Empty;
                // Header text is the document title, then a separator and the view name when the
                // result has one.
                TblContexto.Text = r.Vista.Length > 0 ? doc + "  ·  " + r.Vista : doc;
            }
            finally { _cargando = false; }

            ActualizarEstado();
            ActualizarGrafico();
        }

        private void ActualizarNiveles(List<NivelItem> niveles)
        {
            var previos = CmbLevel.Items.OfType<NivelItem>().ToList();
            // Leaves the combo untouched when the new list matches the old one item by item in
            // name and id, so the selection and its event stay quiet.
            if (previos.Count == niveles.Count &&
                previos.Zip(niveles, (a, b) => a.Nombre == b.Nombre && Equals(a.Id, b.Id)).All(x => x)) return;
            var elegido = (CmbLevel.SelectedItem as NivelItem)?.Id;
            bool cargando = _cargando;
            _cargando = true;
            CmbLevel.ItemsSource = niveles;
            // Keeps the previously chosen level by id, or takes the first level when it is gone.
            CmbLevel.SelectedItem = niveles.FirstOrDefault(n => elegido != null && n.Id == elegido)
                                    ?? niveles.FirstOrDefault();
            _cargando = cargando;
        }

        private void ActualizarParametros(ResultadoSectorizar r)
        {
            // The chosen parameter stays at the top of the list even if the result no longer
            // reports it, so the selection survives. An empty list from the result leaves the old
            // list in place.
            var agrupables = r.ParametrosAgrupables.ToList();
            if (_parametroAgrupar.Length > 0 && !agrupables.Contains(_parametroAgrupar))
                agrupables.Insert(0, _parametroAgrupar);
            if (agrupables.Count > 0 && !agrupables.SequenceEqual(_agrupables))
            {
                _agrupables = agrupables;
                FiltrarParametros();
            }

            // The current measure is kept: if the result no longer offers it, it is added back
            // with its key as text, so the First below always finds it.
            string medida = Medida;
            var medidas = MedidasBase()
                .Concat(r.ParametrosMedibles.Select(p => new Opcion<string>(p, p))).ToList();
            if (medidas.All(o => o.Clave != medida)) medidas.Add(new Opcion<string>(medida, medida));

            var actuales = CmbMedida.Items.OfType<Opcion<string>>().Select(o => o.Clave).ToList();
            // Same keys in the same order means no rebind, which would otherwise reset the
            // selection and raise its event.
            if (actuales.SequenceEqual(medidas.Select(o => o.Clave))) return;

            CmbMedida.ItemsSource = medidas;
            CmbMedida.SelectedItem = medidas.First(o => o.Clave == medida);
        }

        private void ActualizarSectores(List<string> sectores)
        {
            // An empty list leaves the combo as it is; otherwise new values join the ones already
            // offered, without duplicates, ordered with SectorizarMath.CompararNatural.
            if (sectores.Count == 0) return;
            // Replacing ItemsSource on an editable combo can change its text, so the typed value
            // is saved here and put back after the rebind.
            var escrito = CmbSector.Text;
            var unidos = CmbSector.Items.OfType<string>().Concat(sectores).Distinct()
                .OrderBy(s => s, Comparer<string>.Create(SectorizarMath.CompararNatural)).ToList();
            CmbSector.ItemsSource = unidos;
            CmbSector.Text = escrito;
        }

        // ------------------------------------------------------------------ color

        // La clave incluye el parámetro: agrupar por Material y por Marca da
        // los mismos valores y dos colores distintos para cada uno.
        private string ClaveColor(FilaGrupo f) =>
            Modo == ModoAgrupacion.Parametro ? $"{Modo}|{ParametroAgrupar}|{f.Clave}" : $"{Modo}|{f.Clave}";

        private void AsignarColores()
        {
            // With the gradient on, each row gets a colour interpolated from its magnitude between
            // the smallest and largest magnitude among rows with a value, and saved colours are
            // ignored. Rows without a value always get SectorizarMath.SinValor.
            if (_filas.Count == 0) return;

            if (ChkGradientColors.IsChecked == true)
            {
                var degradado = SectorizarMath.Degradado(CmbGradient.SelectedIndex);
                var valores = _filas.Where(f => !f.SinValor).ToList();
                double min = valores.Count > 0 ? valores.Min(f => f.Magnitud) : 0;
                double max = valores.Count > 0 ? valores.Max(f => f.Magnitud) : 0;
                foreach (var f in _filas)
                    f.Color = f.SinValor
                        ? SectorizarMath.SinValor
                        : SectorizarMath.Interpolar(degradado, SectorizarMath.Normalizar(f.Magnitud, min, max));
                return;
            }

            // Otherwise a colour saved under ClaveColor wins and the rest take the shuffled
            // palette. The index advances only for rows with a value, saved or not: with rows A
            // (no value), B and C, B takes slot 0 and C slot 1, and a colour saved for B does not
            // shift C.
            var paleta = SectorizarMath.PaletaOrdenada(_semilla);
            int i = 0;
            foreach (var f in _filas)
            {
                if (f.SinValor) { f.Color = SectorizarMath.SinValor; continue; }
                f.Color = _prefs.Colores.TryGetValue(ClaveColor(f), out var hex) && Rgb.TryParse(hex, out var guardado)
                    ? guardado
                    : paleta[i % paleta.Length];
                i++;
            }
        }

        private void OnColorOptionChanged(object sender, RoutedEventArgs e)
        {
            // Ignored while loading, which is how the programmatic unticks in BtnRandomize and
            // ColorSwatch_Click avoid a second recolour.
            if (_cargando) return;
            _prefs.Degradado = ChkGradientColors.IsChecked == true;
            AsignarColores();
            ActualizarGrafico();
        }

        private void CmbGradient_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_cargando) return;
            // The index is always stored, but colours change only while the gradient is in use.
            _prefs.IndiceDegradado = CmbGradient.SelectedIndex;
            if (ChkGradientColors.IsChecked != true) return;
            AsignarColores();
            ActualizarGrafico();
        }

        private void BtnRandomize_Click(object sender, RoutedEventArgs e)
        {
            if (_filas.Count == 0) return;
            // A new seed reshuffles the palette, and the saved colours of the current rows are
            // dropped so every row takes the new palette; groups of other groupings keep theirs.
            _semilla = new Random().Next(1, int.MaxValue);
            foreach (var f in _filas) _prefs.Colores.Remove(ClaveColor(f));

            _cargando = true;
            // The gradient would hide the new colours, so it is turned off without triggering
            // OnColorOptionChanged.
            ChkGradientColors.IsChecked = false;
            _cargando = false;
            _prefs.Degradado = false;

            AsignarColores();
            ActualizarGrafico();
        }

        // El cuadro de color se abre al pulsarlo; el doble clic queda para
        // seleccionar el grupo en Revit.
        private void ColorSwatch_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Rows without a value keep their fixed colour and cannot be recoloured; marking the
            // event handled keeps the click from travelling on to the grid.
            if (!(sender is FrameworkElement { DataContext: FilaGrupo f }) || f.SinValor) return;
            e.Handled = true;

            using (var dialogo = new System.Windows.Forms.ColorDialog())
            {
                dialogo.Color = System.Drawing.Color.FromArgb(f.Color.R, f.Color.G, f.Color.B);
                dialogo.FullOpen = true;
                if (dialogo.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                var elegido = new Rgb(dialogo.Color.R, dialogo.Color.G, dialogo.Color.B);
                // Saved under the row's colour key, so the choice returns whenever the same group
                // appears in the same grouping.
                _prefs.Colores[ClaveColor(f)] = elegido.Hex;

                // Con degradado activo los colores salen del gradiente: el cuadro
                // se mostraría intacto y lo pintado no aparecería nunca. Se quita
                // el degradado y se vuelven a asignar los colores.
                if (ChkGradientColors.IsChecked == true)
                {
                    _cargando = true;
                    ChkGradientColors.IsChecked = false;
                    _cargando = false;
                    _prefs.Degradado = false;
                    AsignarColores();
                }
                else f.Color = elegido;

                ActualizarGrafico();
            }
        }

        // ------------------------------------------------------------------ tabla

        // Por tipo, la tabla muestra familia y tipo; en las demás agrupaciones,
        // la columna del grupo con el nombre de la agrupación.
        private void AjustarColumnas()
        {
            bool porTipo = Modo == ModoAgrupacion.Tipo;
            ColGrupo.Visibility = porTipo ? Visibility.Collapsed : Visibility.Visible;
            ColFamilia.Visibility = porTipo ? Visibility.Visible : Visibility.Collapsed;
            ColTipo.Visibility = ColFamilia.Visibility;
            // The category header is singular in type mode and plural in the others.
            ColCategoria.Header = Lang.Get(porTipo ? "Sectorizar_Categoria" : "Sectorizar_Categorias");
            ColGrupo.Header = ModoTexto;
            ColMagnitud.Header = MedidaTexto;
        }

        private void FiltrarTabla()
        {
            // Keeps rows whose group, category, family or type contains the search text, ignoring
            // case; blank text keeps all. Rows filtered out keep their tick but drop out of
            // Marcadas until shown again.
            string texto = TxtSearchTable.Text.Trim();
            _visibles.Clear();
            foreach (var f in _filas)
            {
                if (texto.Length != 0 &&
                    f.Grupo.IndexOf(texto, StringComparison.CurrentCultureIgnoreCase) < 0 &&
                    f.Categoria.IndexOf(texto, StringComparison.CurrentCultureIgnoreCase) < 0 &&
                    f.Familia.IndexOf(texto, StringComparison.CurrentCultureIgnoreCase) < 0 &&
                    f.Tipo.IndexOf(texto, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                _visibles.Add(f);
            }
        }

        // Lista fresca de marcadas. Se lee por todos los botones en vez de un
        // guardado aparte: siempre coincide con lo que se ve y con lo que ofrece
        // el total del gráfico.
        private List<FilaGrupo> Marcadas() => _visibles.Where(f => f.Marcada).ToList();

        private void ActualizarEstado()
        {
            int visibles = _visibles.Count;
            int marcados = Marcadas().Count;
            // Header box reflects the visible rows: none visible or all marked gives checked, none
            // marked unchecked, anything between indeterminate; e.g. 5 visible with 2 marked gives
            // indeterminate.
            ChkSelectAll.IsChecked = visibles == 0 || marcados == visibles ? true : marcados == 0 ? false : (bool?)null;
        }

        private void OnRowCheckedChanged(object sender, RoutedEventArgs e)
        {
            // The two-way binding has already changed the row; only header and chart need
            // refreshing, and not during bulk changes under _cargando.
            if (_cargando) return;
            ActualizarEstado();
            ActualizarGrafico();
        }

        private void ChkSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // After the click any state but unchecked marks every visible row, unchecked clears
            // them; rows hidden by the search are untouched.
            bool marcar = ChkSelectAll.IsChecked != false;
            _cargando = true;
            foreach (var f in _visibles) f.Marcada = marcar;
            _cargando = false;
            ActualizarEstado();
            ActualizarGrafico();
        }

        private void TxtSearchTable_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder follows the text even while loading; BtnReset clears the text under
            // _cargando, so no refilter runs there.
            PhSearchTable.Visibility = TxtSearchTable.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_cargando) return;
            FiltrarTabla();
            ActualizarEstado();
            ActualizarGrafico();
        }

        // ------------------------------------------------------------------ filtros

        private void FiltrarCategorias()
        {
            string texto = TxtSearchCategory.Text.Trim();
            bool soloMarcadas = ChkHideUnchecked.IsChecked == true;
            // Replaces the list's source with a filtered copy; because the items are the same
            // objects, ticks made in the filtered list reach the query.
            LvCategories.ItemsSource = _categorias.Where(c =>
                (texto.Length == 0 || c.Nombre.IndexOf(texto, StringComparison.CurrentCultureIgnoreCase) >= 0) &&
                (!soloMarcadas || c.Marcada)).ToList();
        }

        private void FiltrarParametros()
        {
            // Rebinds the parameter list to the names matching the search and reselects the chosen
            // one if present, under _cargando so the reselection does not schedule a query.
            string texto = TxtSearchParam.Text.Trim();
            string elegido = ParametroAgrupar;
            bool cargando = _cargando;
            _cargando = true;
            LvParameters.ItemsSource = _agrupables.Where(p =>
                texto.Length == 0 || p.IndexOf(texto, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            if (elegido.Length > 0) LvParameters.SelectedItem = elegido;
            _cargando = cargando;
        }

        private void TxtSearchCategory_TextChanged(object sender, TextChangedEventArgs e)
        {
            PhSearchCategory.Visibility = TxtSearchCategory.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            FiltrarCategorias();
        }

        private void ChkHideUnchecked_Changed(object sender, RoutedEventArgs e) => FiltrarCategorias();

        private void TxtSearchParam_TextChanged(object sender, TextChangedEventArgs e)
        {
            PhSearchParam.Visibility = TxtSearchParam.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            FiltrarParametros();
        }

        private void OnCategoryChanged(object sender, RoutedEventArgs e)
        {
            if (_cargando) return;
            // With unticked categories hidden, a category just unticked has to leave the list at
            // once.
            if (ChkHideUnchecked.IsChecked == true) FiltrarCategorias();
            ProgramarConsulta();
        }

        /// <summary>
        /// Radio Checked events also fire during setup; ProgramarConsulta ignores them while
        /// _cargando is true.
        /// </summary>
        private void OnScopeChanged(object sender, RoutedEventArgs e) => ProgramarConsulta();

        private void CmbLevel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_cargando) return;
            // A level picked by hand stops the combo from following the active view.
            _nivelAutomatico = false;
            ProgramarConsulta();
        }

        private void CmbAgrupar_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Visibility is set before the loading check, so programmatic changes of mode also
            // update the panel.
            PanelParametro.Visibility = Modo == ModoAgrupacion.Parametro ? Visibility.Visible : Visibility.Collapsed;
            if (_cargando) return;
            _prefs.Modo = Modo;
            ProgramarConsulta();
        }

        private void LvParameters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only string items count; reselection by FiltrarParametros is skipped through
            // _cargando.
            if (_cargando || !(LvParameters.SelectedItem is string p)) return;
            _parametroAgrupar = p;
            _prefs.Parametro = p;
            ProgramarConsulta();
        }

        /// <summary>
        /// No loading check here: ProgramarConsulta itself ignores changes made while _cargando is
        /// true, such as a rebind in ActualizarParametros.
        /// </summary>
        private void CmbMedida_SelectionChanged(object sender, SelectionChangedEventArgs e) => ProgramarConsulta();

        private void BtnActualizar_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the timer drops a scheduled query so the button does not cause two.
            _espera.Stop();
            Consultar();
        }

        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from the combos and grid inside the tabs, so only events
            // raised by the tab control itself count; the chart is rebuilt when the second tab is
            // opened.
            if (!ReferenceEquals(e.OriginalSource, MainTabControl) || _cargando) return;
            if (MainTabControl.SelectedIndex == 1) ActualizarGrafico();
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // Unticks every category and empties table and chart without sending a query; the
            // timer is stopped so a scheduled one does not refill the table.
            _espera.Stop();
            _cargando = true;
            foreach (var c in _categorias) c.Marcada = false;
            TxtSearchTable.Text = string.Empty;
            _cargando = false;
            _filas = new List<FilaGrupo>();
            _visibles.Clear();
            FiltrarCategorias();
            ActualizarEstado();
            ActualizarGrafico();
        }

        // Al cambiar la vista activa se vuelve a consultar cuando el ámbito es la
        // vista activa o cuando el nivel sigue a la vista; en los demás ámbitos,
        // sólo si la vista es de otro documento.
        private void AlActivarVista(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)
        {
            if (_cerrada) return;
            // The level is re-followed only while automatic, and only an actual change of level
            // counts; the remaining tests follow in order and short-circuit.
            if ((_nivelAutomatico && SeleccionarNivelDeVista(e.CurrentActiveView)) ||
                RbActiveView.IsChecked == true || e.Document == null || _doc == null || !e.Document.Equals(_doc)) ProgramarConsulta();
        }

        private void AlCambiarTema(object sender, AppTheme tema)
        {
            // Rebuilt through the dispatcher queue rather than inside the event; ColoresTema then
            // reads the theme brushes again.
            Dispatcher.BeginInvoke(new Action(ActualizarGrafico));
        }

        private void AlCerrar(object sender, EventArgs e)
        {
            // Set first so timer ticks and returning queries stop; then the chart type is stored,
            // preferences saved and the view subscription removed through the handler.
            _cerrada = true;
            _espera.Stop();
            ThemeService.Instance.ThemeChanged -= AlCambiarTema;
            _prefs.TipoGrafico = CmbChartType.SelectedIndex;
            _prefs.Guardar();
            _handler.Run(app => app.ViewActivated -= AlActivarVista);
        }

        // Los colores del gráfico salen del sistema de color del complemento: el mismo
        // tema que el resto de la ventana, no unos tonos fijos.
        private ColoresGrafico ColoresTema()
        {
            // Each colour falls back to a fixed value when the theme has no such brush; secondary
            // text falls back to the main text colour, and the grid uses the border colour at
            // alpha 90 of 255.
            var texto = ColorRecurso("MacOSText", OxyColor.FromRgb(30, 30, 30));
            var borde = ColorRecurso("PluginBorderBrush", OxyColor.FromRgb(210, 210, 215));
            return new ColoresGrafico(
                Texto: texto,
                Secundario: ColorRecurso("MacOSTextSecondary", texto),
                Rejilla: OxyColor.FromAColor(90, borde),
                Fondo: OxyColors.Transparent,
                Acento: ColorRecurso("MacOSBlue", OxyColor.FromRgb(0, 122, 255)),
                Separador: ColorRecurso("MacOSSurface", OxyColors.White));
        }

        private void ActualizarGrafico()
        {
            // Skipped while loading; AplicarResultado calls it again once the flag drops.
            if (_cargando) return;
            // Rebuilds the chart from the marked visible rows and writes the total line above it.
            var marcados = Marcadas();
            MainPlotView.Model = ConstruirGrafico(marcados, CmbChartType.SelectedIndex, ColoresTema());

            if (marcados.Count == 0) { TblTotalQuantity.Text = "—"; return; }
            // Cantidad is each group's element count, summed even when a measure is shown.
            int cantidad = marcados.Sum(f => f.Cantidad);
            if (Medida == "Count")
                TblTotalQuantity.Text = string.Format(Lang.Get("Sectorizar_TotalConteo"), cantidad, marcados.Count);
            else
            {
                // For a measure, the summed magnitude with two decimals plus the first non-empty
                // unit found: rows of 12.5 and 7.25 in m² give 19.75 m².
                string unidad = marcados.Select(f => f.Unidad).FirstOrDefault(u => u.Length > 0) ?? string.Empty;
                string total = marcados.Sum(f => f.Magnitud).ToString("N2") + (unidad.Length > 0 ? " " + unidad : string.Empty);
                TblTotalQuantity.Text = string.Format(Lang.Get("Sectorizar_TotalMedida"), MedidaTexto, total, cantidad, marcados.Count);
            }
        }

        /// <summary>
        /// Cuts long labels to max characters including the ellipsis: a 30-character name with max
        /// 26 keeps its first 25 and adds one.
        /// </summary>
        private static string Corto(string texto, int max) =>
            texto.Length > max ? texto.Substring(0, max - 1) + "…" : texto;

        // El color de cada grupo es el de la tabla: el gráfico y lo asignado en
        // Revit coinciden siempre.
        private static OxyColor Oxy(Rgb c) => OxyColor.FromRgb(c.R, c.G, c.B);

        /// <summary>Mayores por su magnitud, con los demás agregados.</summary>
        private static List<(string nombre, double valor, OxyColor color)> Principales(List<FilaGrupo> filas, int max)
        {
            // Sorted from largest magnitude down; with 25 rows and max 20, the top 20 are kept and
            // the other 5 are summed into one extra entry in the no-value colour, giving 21.
            var todos = filas.OrderByDescending(f => f.Magnitud).ToList();
            var datos = todos.Take(max).Select(f => (Corto(f.Grupo, 26), f.Magnitud, Oxy(f.Color))).ToList();
            if (todos.Count > max)
                datos.Add((Lang.Get("Sectorizar_Otros"), todos.Skip(max).Sum(f => f.Magnitud), Oxy(SectorizarMath.SinValor)));
            return datos;
        }

        // Los tres tipos de gráfico. Cada uno resuelve un reparto distinto: barras
        // horizontales para comparar dentro de una agrupación, Pareto para enfocarse en
        // las que más pesan, y anillo con las porciones principales.

        private PlotModel ConstruirGrafico(List<FilaGrupo> filas, int tipo, ColoresGrafico c)
        {
            // A fresh model each time; the same builder serves the window, the exported image and
            // the legend, with only the colours differing.
            var model = new PlotModel
            {
                Background = c.Fondo,
                TextColor = c.Texto,
                TitleColor = c.Texto,
                PlotAreaBorderThickness = new OxyThickness(0),
                DefaultFont = "Segoe UI",
                TitleFontSize = 13
            };
            // An empty selection gives a model carrying only a no-data title.
            if (filas.Count == 0) { model.Title = Lang.Get("Sector_TituloSinDatos"); return model; }

            // Labels drop decimals only when every row is a count.
            string formato = filas.All(f => f.EsConteo) ? "{0:N0}" : "{0:N1}";
            // Index from CmbChartType: 1 is Pareto, 2 the ring, anything else bars.
            switch (tipo)
            {
                case 1: Pareto(model, Principales(filas, MaxBarras), c, formato); break;
                case 2: Anillo(model, Principales(filas, MaxPorciones), c); break;
                default: Barras(model, Principales(filas, MaxBarras), c, formato); break;
            }
            return model;
        }

        private static CategoryAxis EjeCategorias(AxisPosition posicion, ColoresGrafico c)
        {
            // Category labels in the main text colour, with no tick marks.
            return new CategoryAxis
            {
                Position = posicion, FontSize = 10, TextColor = c.Texto,
                AxislineColor = c.Rejilla, TicklineColor = OxyColors.Transparent
            };
        }

        private static LinearAxis EjeValores(AxisPosition posicion, ColoresGrafico c)
        {
            // Values start at zero and leave 12% of the range free beyond the largest value; the
            // grid lines use the faint grid colour.
            return new LinearAxis
            {
                Position = posicion, FontSize = 10, TextColor = c.Secundario,
                AxislineColor = c.Rejilla, TicklineColor = OxyColors.Transparent,
                MajorGridlineStyle = LineStyle.Solid, MajorGridlineColor = c.Rejilla,
                Minimum = 0, MaximumPadding = 0.12
            };
        }

        private static void Barras(PlotModel model, List<(string nombre, double valor, OxyColor color)> datos,
            ColoresGrafico c, string formato)
        {
            // Horizontal bars, one per entry, with value labels outside. StartPosition 1 and
            // EndPosition 0 reverse the category axis so the first and largest entry is drawn at
            // the top.
            var cat = EjeCategorias(AxisPosition.Left, c);
            cat.StartPosition = 1;
            cat.EndPosition = 0;

            var serie = new BarSeries
            {
                LabelPlacement = LabelPlacement.Outside,
                LabelFormatString = formato,
                FontSize = 10,
                TextColor = c.Texto,
                StrokeThickness = 0
            };
            foreach (var (nombre, valor, color) in datos)
            {
                serie.Items.Add(new BarItem { Value = valor, Color = color });
                cat.Labels.Add(nombre);
            }
            model.Axes.Add(cat);
            model.Axes.Add(EjeValores(AxisPosition.Bottom, c));
            model.Series.Add(serie);
        }

        private static void Pareto(PlotModel model, List<(string nombre, double valor, OxyColor color)> datos,
            ColoresGrafico c, string formato)
        {
            // Bars of each value plus a line of the cumulative percentage from
            // SectorizarMath.PorcentajeAcumulado on a right-hand axis; axes are tied to series
            // through their keys.
            var cat = EjeCategorias(AxisPosition.Bottom, c);
            cat.Key = "cat";
            cat.Angle = -35;

            var val = EjeValores(AxisPosition.Left, c);
            val.Key = "val";

            var pct = EjeValores(AxisPosition.Right, c);
            pct.Key = "pct";
            // The percentage axis runs to 105 so a point at 100% is not on the edge, and labels
            // above 100 are left blank.
            pct.Maximum = 105;
            pct.MajorGridlineStyle = LineStyle.None;
            pct.LabelFormatter = v => v <= 100 ? string.Format("{0:0}%", v) : string.Empty;

            var barras = new BarSeries
            {
                XAxisKey = "val",
                YAxisKey = "cat",
                LabelPlacement = LabelPlacement.Outside,
                LabelFormatString = formato,
                FontSize = 9,
                TextColor = c.Texto,
                StrokeThickness = 0
            };
            var linea = new LineSeries
            {
                XAxisKey = "cat",
                YAxisKey = "pct",
                Color = c.Acento,
                StrokeThickness = 2,
                MarkerType = MarkerType.Circle,
                MarkerSize = 3,
                MarkerFill = c.Acento
            };

            var total = datos.Select(d => d.valor).ToList();
            var acumulado = SectorizarMath.PorcentajeAcumulado(total);
            for (int i = 0; i < datos.Count; i++)
            {
                barras.Items.Add(new BarItem { Value = datos[i].valor, Color = datos[i].color });
                // The line's x value is the entry index, matching the category label added in the
                // same step.
                linea.Points.Add(new DataPoint(i, acumulado[i]));
                cat.Labels.Add(datos[i].nombre);
            }
            model.Axes.Add(cat);
            model.Axes.Add(val);
            model.Axes.Add(pct);
            model.Series.Add(barras);
            model.Series.Add(linea);
        }

        private static void Anillo(PlotModel model, List<(string nombre, double valor, OxyColor color)> datos, ColoresGrafico c)
        {
            // InnerDiameter turns the pie into a ring. The outside label shows the slice label and
            // its percentage through the OxyPlot placeholders {1} and {2}; inside labels are
            // blank.
            var serie = new PieSeries
            {
                InnerDiameter = 0.55,
                Diameter = 0.85,
                StrokeThickness = 1.5,
                Stroke = c.Separador,
                InsideLabelFormat = string.Empty,
                OutsideLabelFormat = "{1}: {2:0.#}%",
                FontSize = 10,
                TextColor = c.Texto,
                TickHorizontalLength = 6,
                TickRadialLength = 6
            };
            // Entries with zero or negative value get no slice.
            foreach (var (nombre, valor, color) in datos.Where(d => d.valor > 0))
                serie.Slices.Add(new PieSlice(nombre, valor) { Fill = color });
            model.Series.Add(serie);
        }

        private void CmbChartType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_cargando) return;
            // Stored at once as well as again on close.
            _prefs.TipoGrafico = CmbChartType.SelectedIndex;
            ActualizarGrafico();
        }

        private void BtnExportChart_Click(object sender, RoutedEventArgs e) => ExportarImagen();

        // Todo lo que modifica el modelo pasa por aquí: el documento actual se
        // resuelve dentro de Revit y se comprueba que sea el de la ventana.
        private void CorrerEnRevit(string contexto, Action<UIApplication, Document> trabajo,
            Action alTerminar = null)
        {
            // The busy indicator is created here and disposed in the callback whatever the
            // outcome.
            var espera = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            _handler.Run(app =>
            {
                Exception error = null;
                bool otroDocumento = false;
                try
                {
                    // A missing document or a different active document stops the work before it
                    // starts; both are raised as InvalidOperationException, like the user-facing
                    // errors thrown by the work itself.
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null) throw new InvalidOperationException(Lang.Get("Common_NoDocument"));
                    otroDocumento = _doc != null && !doc.Equals(_doc);
                    if (otroDocumento) throw new InvalidOperationException(Lang.Get("Sectorizar_DocumentoCambiado"));
                    trabajo(app, doc);
                }
                catch (Exception ex)
                {
                    error = ex;
                    // InvalidOperationException is treated as a message for the user: shown as a
                    // warning and not logged. Any other exception is logged and shown as an error.
                    if (!(ex is InvalidOperationException)) Diagnostics2.ErrorLogger.Exception("Sectorizar", contexto, ex);
                }
                Dispatcher.Invoke(() =>
                {
                    espera.Dispose();
                    // alTerminar runs only when the work finished without an exception.
                    if (error is InvalidOperationException io) Dialogs.Notice(Lang.Get("Sectorizar_EvvilinSectorizar"), io.Message, Dialogs.MessageIcon.Warning);
                    else if (error != null) Dialogs.Notice(Lang.Get("Sectorizar_EvvilinSectorizar"), string.Format(Lang.Get("Sectorizar_ErrorOperacion"), error.Message), Dialogs.MessageIcon.Error);
                    else alTerminar?.Invoke();
                    // After a document mismatch the window queries again so it rebinds to the
                    // active document.
                    if (otroDocumento) Consultar();
                });
            });
        }

        private bool HayMarcadas(out List<FilaGrupo> filas)
        {
            // Returns the marked visible rows, or tells the user there are none and returns false.
            filas = Marcadas();
            if (filas.Count > 0) return true;
            Dialogs.Notice(Lang.Get("Sectorizar_EvvilinSectorizar"), Lang.Get("Sector_SinElementos"), Dialogs.MessageIcon.Information);
            return false;
        }

        private void BtnApplyColors_Click(object sender, RoutedEventArgs e)
        {
            if (!HayMarcadas(out var filas)) return;
            // Element ids and colours are copied now into new lists, so the work does not read
            // rows the table may replace meanwhile.
            var grupos = filas.Select(f => (ids: (IEnumerable<ElementId>)f.Ids.ToList(), f.Color)).ToList();
            int aplicados = 0;
            // aplicados is written by the work and read in the completion callback, which runs
            // after the work returns.
            CorrerEnRevit("SectorizarWindow.AplicarColores",
                (app, doc) => aplicados = ColorizeService.Aplicar(doc, doc.ActiveView, grupos),
                () =>
                {
                    ActualizarEstado();
                    Dialogs.Notice(
                        string.Format(Lang.Get("Sectorizar_ColoresAplicados"), aplicados, filas.Count), Title);
                });
        }

        private void BtnResetOverrides_Click(object sender, RoutedEventArgs e)
        {
            int limpiados = 0;
            CorrerEnRevit("SectorizarWindow.Restablecer",
                (app, doc) => limpiados = ColorizeService.Restablecer(doc, doc.ActiveView),
                () =>
                {
                    ActualizarEstado();
                    Dialogs.Notice(
                        string.Format(Lang.Get("Sectorizar_VistaRestablecida"), limpiados), Title);
                });
        }

        private void BtnTransparency_Click(object sender, RoutedEventArgs e)
        {
            if (!HayMarcadas(out var filas)) return;
            // The chosen option index picks the percentage: option 2 gives 50; the first option
            // carries the remove text. A negative index means cancelled.
            int[] valores = { 0, 25, 50, 75 };
            int k = OpcionesWindow.Preguntar(this, Lang.Get("Sectorizar_Transparencia"), Lang.Get("Sectorizar_TransparenciaPregunta"),
                ("0 %", Lang.Get("Sectorizar_TransparenciaQuitar")), ("25 %", null), ("50 %", null), ("75 %", null));
            if (k < 0) return;
            var ids = filas.SelectMany(f => f.Ids).ToList();
            int aplicados = 0;
            CorrerEnRevit("SectorizarWindow.Transparencia",
                (app, doc) => aplicados = ColorizeService.Transparencia(doc, doc.ActiveView, ids, valores[k]),
                () =>
                {
                    ActualizarEstado();
                    Dialogs.Notice(
                        string.Format(Lang.Get("Sectorizar_TransparenciaAplicada"), valores[k], aplicados), Title);
                });
        }

        private void BtnIsolate_Click(object sender, RoutedEventArgs e)
        {
            if (!HayMarcadas(out var filas)) return;
            // All elements of the marked rows are passed together; no completion message is shown.
            var ids = filas.SelectMany(f => f.Ids).ToList();
            CorrerEnRevit("SectorizarWindow.Aislar",
                (app, doc) => ColorizeService.Aislar(doc, doc.ActiveView, ids));
        }

        private void BtnSelectInRevit_Click(object sender, RoutedEventArgs e)
        {
            if (!HayMarcadas(out var filas)) return;
            // Replaces the Revit selection with the elements of every marked row.
            var ids = filas.SelectMany(f => f.Ids).ToList();
            CorrerEnRevit("SectorizarWindow.Seleccionar",
                (app, doc) => app.ActiveUIDocument.Selection.SetElementIds(ids),
                ActualizarEstado);
        }

        // Doble clic sobre una fila: selecciona sus elementos en Revit y los
        // muestra en la vista, con la ventana abierta.
        private void DgElements_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Uses the row under the double click whether it is ticked or not. If ShowElements
            // throws, the error is logged and the selection set before it stays.
            if (!(DgElements.SelectedItem is FilaGrupo f)) return;
            var ids = f.Ids.ToList();
            CorrerEnRevit("SectorizarWindow.Mostrar", (app, doc) =>
            {
                app.ActiveUIDocument.Selection.SetElementIds(ids);
                try { app.ActiveUIDocument.ShowElements(ids); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Sectorizar", "SectorizarWindow.Mostrar", ex); }
            });
        }

        // ------------------------------------------------------------------ sector

        private void BtnAsignarSector_Click(object sender, RoutedEventArgs e)
        {
            // An empty sector text means removing the value. Marked rows are offered as a target
            // only when there are any; the Revit selection is always the last option, so with
            // nothing marked it is the only one.
            string valor = (CmbSector.Text ?? string.Empty).Trim();
            var ids = Marcadas().SelectMany(f => f.Ids).ToList();
            var opciones = new List<(string, string)>();
            if (ids.Count > 0) opciones.Add((Lang.Get("Sectorizar_DestinoTabla"), string.Format(Lang.Get("Sectorizar_NElementos"), ids.Count)));
            opciones.Add((Lang.Get("Sectorizar_DestinoSeleccion"), null));

            string pregunta = valor.Length > 0
                ? string.Format(Lang.Get("Sectorizar_AsignarPregunta"), valor)
                : Lang.Get("Sectorizar_QuitarPregunta");
            // EVVILIN_Sector crea el parámetro la primera vez, en la misma operación
            // que lo escribe: anticiparlo aquí obligaría a abrir una transacción por nada.
            if (_ultimo?.ExisteParametroSector == false)
                pregunta += Environment.NewLine + Environment.NewLine + Lang.Get("Sectorizar_SeCrearaParametro");

            int k = OpcionesWindow.Preguntar(this, Lang.Get("Sectorizar_Sectores"), pregunta, opciones.ToArray());
            if (k < 0) return;
            // The selection option is always last, so comparing with the count tells the two
            // targets apart.
            bool deSeleccion = k == opciones.Count - 1;
            EscribirSectores(valor, app =>
            {
                // The Revit selection is read inside the work, when the user has answered, not
                // when the button was pressed.
                var objetivo = deSeleccion
                    ? app.ActiveUIDocument.Selection.GetElementIds().ToList()
                    : ids;
                if (objetivo.Count == 0)
                    throw new InvalidOperationException(Lang.Get("Sectorizar_SinSeleccion"));
                // Every target gets the same value.
                return objetivo.ToDictionary(id => id, _ => valor);
            });
        }

        /// <summary>
        /// Asigna valores de sector sobre un mapa elemento-valor. El mapa se arma
        /// contra un Document, así que sólo puede armarse dentro de Revit: la
        /// función llega para resolverse allí y de ahí pasa al servicio.
        /// </summary>
        private void EscribirSectores(string etiqueta, Func<UIApplication, Dictionary<ElementId, string>> valores)
        {
            // res and errorParametro are filled by the work and read by the completion callback.
            ResultadoEscritura res = default;
            string errorParametro = null;
            CorrerEnRevit("SectorizarWindow.EscribirSectores", (app, doc) =>
            {
                var asignacion = valores(app);

                // Crear el parámetro y escribir los sectores van en un mismo grupo:
                // si no se escribe nada, se deshace también la creación.
                using (var grupo = new TransactionGroup(doc, "EVVILIN — Asignar sector"))
                {
                    grupo.Start();
                    // The parameter is created only when missing; the text returned by Crear is
                    // shown only when nothing could be written.
                    if (!SectorParametro.Existe(doc)) errorParametro = SectorParametro.Crear(doc, app);
                    res = SectorParametro.Escribir(doc, asignacion);
                    // Assimilate merges the inner transactions into one undo step; RollBack also
                    // removes a parameter created here.
                    if (res.Escritos > 0) grupo.Assimilate(); else grupo.RollBack();
                }
            }, () =>
            {
                // Message lines in order: written count, elements lacking the parameter, locked
                // elements, then the creation error when nothing was written.
                var mensajes = new List<string>
                {
                    etiqueta.Length > 0
                        ? string.Format(Lang.Get("Sectorizar_SectorAsignado"), etiqueta, res.Escritos)
                        : string.Format(Lang.Get("Sectorizar_SectorQuitado"), res.Escritos)
                };
                if (res.SinParametro > 0)
                    mensajes.Add(string.Format(Lang.Get("Sectorizar_SinParametroN"), res.SinParametro));
                if (res.Bloqueados > 0)
                    mensajes.Add(string.Format(Lang.Get("Sectorizar_BloqueadosN"), res.Bloqueados));
                if (res.Escritos == 0 && !string.IsNullOrEmpty(errorParametro))
                    mensajes.Add(errorParametro);

                Dialogs.Notice(Lang.Get("Sectorizar_Sectores"), string.Join(Environment.NewLine, mensajes),
                    res.Escritos > 0 ? Dialogs.MessageIcon.Success : Dialogs.MessageIcon.Warning);

                // After a successful write the grouping switches to Sector under _cargando, and a
                // new query runs at once instead of through the timer.
                if (res.Escritos == 0) return;
                // La tabla pasa a mostrar los sectores recién escritos.
                _cargando = true;
                CmbAgrupar.SelectedItem = CmbAgrupar.Items.OfType<Opcion<ModoAgrupacion>>()
                    .First(o => o.Clave == ModoAgrupacion.Sector);
                _cargando = false;
                PanelParametro.Visibility = Visibility.Collapsed;
                _prefs.Modo = ModoAgrupacion.Sector;
                Consultar();
            });
        }

        private void BtnPorEjes_Click(object sender, RoutedEventArgs e)
        {
            // Two steps through the handler: a plan is computed from the current Revit selection
            // and the marked elements, then, once the user confirms it in the window,
            // EscribirSectores writes the planned map in a second call.
            var ids = Marcadas().SelectMany(f => f.Ids).ToList();
            if (ids.Count == 0)
            {
                Dialogs.Notice(Lang.Get("Sectorizar_EvvilinSectorizar"), Lang.Get("Sector_SinElementos"), Dialogs.MessageIcon.Information);
                return;
            }
            // Blank sector text falls back to the saved prefix; the one used is saved for next
            // time.
            string prefijo = string.IsNullOrWhiteSpace(CmbSector.Text) ? _prefs.Prefijo : CmbSector.Text.Trim();
            _prefs.Prefijo = prefijo;

            PlanEjes plan = null;
            CorrerEnRevit("SectorizarWindow.PlanEjes", (app, doc) =>
            {
                plan = SectorEjesService.Planificar(doc, app.ActiveUIDocument.Selection.GetElementIds(), ids, prefijo, out var error);
                // A null plan carries its error text and an empty map means no element could be
                // placed; both arrive as warnings.
                if (plan == null) throw new InvalidOperationException(error);
                if (plan.Asignacion.Count == 0) throw new InvalidOperationException(Lang.Get("Sectorizar_SinUbicacion"));
            }, () =>
            {
                var p = plan;
                var detalle = new List<string>();
                if (p.Columnas.Length > 0) detalle.Add(string.Format(Lang.Get("Sectorizar_EjesColumnas"), p.Columnas));
                if (p.Filas.Length > 0) detalle.Add(string.Format(Lang.Get("Sectorizar_EjesFilas"), p.Filas));
                if (p.SinUbicacion > 0) detalle.Add(string.Format(Lang.Get("Sectorizar_EjesSinUbicacion"), p.SinUbicacion));
                string pregunta = string.Format(Lang.Get("Sectorizar_EjesPregunta"), p.Sectores.Count, p.Asignacion.Count) +
                                  Environment.NewLine + string.Join(Environment.NewLine, detalle);
                if (_ultimo?.ExisteParametroSector == false)
                    pregunta += Environment.NewLine + Environment.NewLine + Lang.Get("Sectorizar_SeCrearaParametro");

                int k = OpcionesWindow.Preguntar(this, Lang.Get("Sectorizar_PorEjes"), pregunta, (
                    Lang.Get("Sectorizar_AsignarSectores"),
                    string.Join(", ", p.Sectores.Take(MaxPorciones)) + (p.Sectores.Count > MaxPorciones ? " …" : string.Empty)));
                if (k < 0) return;

                // The label lists at most six sector names plus an ellipsis; the map built in the
                // planning step is handed over unchanged.
                EscribirSectores(string.Join(", ", p.Sectores.Take(6)) + (p.Sectores.Count > 6 ? " …" : string.Empty),
                    _ => p.Asignacion);
            });
        }

        // ------------------------------------------------------------------ exportar

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            // Export needs at least one marked row; the option index picks the format, and a
            // cancelled dialog matches no case.
            if (!HayMarcadas(out _)) return;

            int k = OpcionesWindow.Preguntar(this, Lang.Get("Common_Export"), Lang.Get("Sectorizar_ExportarPregunta"),
                (Lang.Get("Common_Excel"), Lang.Get("Sectorizar_ExcelApoyo")),
                (Lang.Get("Common_CSV"), null),
                (Lang.Get("Sectorizar_CopiarTabla"), Lang.Get("Sectorizar_CopiarApoyo")),
                (Lang.Get("Sectorizar_ExportarPng"), null),
                (Lang.Get("Sectorizar_Insertar"), Lang.Get("Sectorizar_InsertarApoyo")));
            switch (k)
            {
                case 0: ExportarExcel(); break;
                case 1: ExportarCsv(); break;
                case 2: CopiarTabla(); break;
                case 3: ExportarImagen(); break;
                case 4: InsertarLeyenda(); break;
            }
        }

        /// <summary>
        /// File name from the mode name and the current date and time to the minute, followed by
        /// the extension.
        /// </summary>
        private string NombreArchivo(string extension)
            => $"Sectorizar_{Modo}_{DateTime.Now:yyyyMMdd_HHmm}.{extension}";

        private string Subtitulo()
        {
            // Document title, view name, measure and total of the marked rows, then the current
            // time. Trim drops the trailing space left when no unit is found.
            var marcados = Marcadas();
            string total = Medida == "Count"
                ? marcados.Sum(f => f.Cantidad).ToString("N0")
                : marcados.Sum(f => f.Magnitud).ToString("N2") + " " +
                  (marcados.Select(f => f.Unidad).FirstOrDefault(u => u.Length > 0) ?? string.Empty);
            return $"{_ultimo?.Documento?.Title} · {_ultimo?.Vista} · {MedidaTexto}: {total.Trim()} · {DateTime.Now:g}";
        }

        private string Titulo() => Lang.Get("Sectorizar_Sectorizar") + " — " + ModoTexto;

        private string PedirRuta(string titulo, string filtro, string extension)
        {
            var dlg = new SaveFileDialog { Title = titulo, Filter = filtro, DefaultExt = "." + extension, FileName = NombreArchivo(extension) };
            // Returns null when the dialog is cancelled; every caller stops on null.
            return dlg.ShowDialog(this) == true ? dlg.FileName : null;
        }

        private void ExportarExcel()
        {
            string destino = PedirRuta(Lang.Get("Common_ExportExcel"), "Excel (*.xlsx)|*.xlsx", "xlsx");
            if (destino == null) return;
            try
            {
                // The busy indicator covers only the file write; the success notice appears after
                // it is closed.
                using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                    SectorizarExportService.Excel(destino, Marcadas(), Modo == ModoAgrupacion.Tipo, MedidaTexto, Titulo(), Subtitulo());
                Dialogs.Notice(Lang.Get("Common_Export"), string.Format(Lang.Get("Common_ExportSuccessFile"), destino), Dialogs.MessageIcon.Success);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.Exception("Sectorizar", "SectorizarWindow.ExportarExcel", ex);
                Dialogs.Notice(Lang.Get("Common_Export"), string.Format(Lang.Get("Common_ExportError"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        private void ExportarCsv()
        {
            string destino = PedirRuta(Lang.Get("Sectorizar_ExportarCsv"), "CSV (*.csv)|*.csv", "csv");
            if (destino == null) return;
            try
            {
                // Written as UTF-8 with a byte order mark; the bool picks the type-mode columns.
                System.IO.File.WriteAllText(destino,
                    SectorizarExportService.Csv(Marcadas(), Modo == ModoAgrupacion.Tipo, MedidaTexto),
                    new System.Text.UTF8Encoding(true));
                Dialogs.Notice(Lang.Get("Common_Export"), string.Format(Lang.Get("Common_ExportSuccessFile"), destino), Dialogs.MessageIcon.Success);
            }
            catch (Exception ex) { Dialogs.Notice(Lang.Get("Common_Export"), string.Format(Lang.Get("Common_ExportError"), ex.Message), Dialogs.MessageIcon.Error); }
        }

        private void CopiarTabla()
        {
            try
            {
                // Same output as the CSV but tab-separated, placed on the clipboard as text.
                Clipboard.SetText(SectorizarExportService.Csv(Marcadas(),
                    Modo == ModoAgrupacion.Tipo, MedidaTexto, "\t"));
                Dialogs.Notice(Lang.Get("Sectorizar_EvvilinSectorizar"), Lang.Get("Sector_TablaCopiada"), Dialogs.MessageIcon.Success);
            }
            catch (Exception ex) { Dialogs.Notice(Lang.Get("Sectorizar_EvvilinSectorizar"), string.Format(Lang.Get("Common_ExportError"), ex.Message), Dialogs.MessageIcon.Error); }
        }

        private void ExportarImagen()
        {
            var marcados = Marcadas();
            if (marcados.Count == 0)
            {
                Dialogs.Notice(Lang.Get("Sectorizar_EvvilinSectorizar"), Lang.Get("Sector_SinGrafico"), Dialogs.MessageIcon.Information);
                return;
            }
            string destino = PedirRuta(Lang.Get("Sectorizar_ExportarPng"), "PNG (*.png)|*.png", "png");
            if (destino == null) return;
            try
            {
                // Impresión y Revit: colores fijos, la vista no se guía por el tema.
                var model = ConstruirGrafico(marcados, CmbChartType.SelectedIndex, ColoresImpresion);
                model.Title = Titulo();
                using (var sal = System.IO.File.Create(destino))
                    new PngExporter { Width = 1400, Height = 820, Resolution = 144d }.Export(model, sal);
                Dialogs.Notice(Lang.Get("Common_Export"), string.Format(Lang.Get("Common_ExportSuccessFile"), destino), Dialogs.MessageIcon.Success);
            }
            catch (Exception ex) { Dialogs.Notice(Lang.Get("Common_Export"), string.Format(Lang.Get("Common_ExportError"), ex.Message), Dialogs.MessageIcon.Error); }
        }

        // Colores fijos para lo que sale de la ventana: la imagen exportada y la
        // leyenda de la vista de Revit.
        private static readonly ColoresGrafico ColoresImpresion = new ColoresGrafico(
            Texto: OxyColor.FromRgb(0x21, 0x25, 0x29),
            Secundario: OxyColor.FromRgb(0x5A, 0x62, 0x6E),
            Rejilla: OxyColor.FromRgb(0xE1, 0xE4, 0xE8),
            Fondo: OxyColors.White,
            Acento: OxyColor.FromRgb(0x00, 0x66, 0xCC),
            Separador: OxyColors.White);

        /// <summary>
        /// Colour set handed to the chart builders: ColoresTema for the window, ColoresImpresion
        /// for everything leaving it.
        /// </summary>
        private sealed record ColoresGrafico(
            OxyColor Texto, OxyColor Secundario, OxyColor Rejilla, OxyColor Fondo, OxyColor Acento, OxyColor Separador);

        /// <summary>Color de un recurso del tema; si no existe, el valor por defecto.</summary>
        private OxyColor ColorRecurso(string clave, OxyColor defecto)
        {
            // Only solid brushes are read; any other brush or a missing key gives the default.
            if (TryFindResource(clave) is SolidColorBrush b) return OxyColor.FromArgb(b.Color.A, b.Color.R, b.Color.G, b.Color.B);
            return defecto;
        }

        private void InsertarLeyenda()
        {
            // La imagen del gráfico se genera ya dentro de Revit y se borra
            // al terminar la inserción.
            var filas = Marcadas().Take(MaxFilasLeyenda).ToList();
            // Each legend row reads category · type in type mode or the group name otherwise,
            // followed by the measure text and the element count in parentheses.
            bool tipo = Modo == ModoAgrupacion.Tipo;
            var datos = filas.Select(f =>
                ((tipo ? f.Categoria + " · " + f.Tipo : f.Grupo) + $"   {f.MagnitudTexto}   ({f.Cantidad})", f.Color)).ToList();
            // The PNG is written inside the work, once the document checks have passed; the
            // finally there deletes it whether the insertion succeeds or not.
            var grafico = ConstruirGrafico(filas, CmbChartType.SelectedIndex, ColoresImpresion);
            string titulo = Titulo();
            string subtitulo = Subtitulo();

            CorrerEnRevit("SectorizarWindow.InsertarLeyenda", (app, doc) =>
            {
                string imagen = PlotImageFiles.ExportPlotToPng(grafico, 1100, 700, 96);
                try
                {
                    var legend = ColorizeService.InsertarLeyenda(doc, titulo, subtitulo, datos, imagen);
                    // The view is switched to the new legend only when the returned id resolves to
                    // a view.
                    if (doc.GetElement(legend) is View view) app.ActiveUIDocument.RequestViewChange(view);
                }
                finally { PlotImageFiles.DeleteTempFile(imagen); }
            }, () =>
            {
                Dialogs.Notice(Lang.Get("Sectorizar_EvvilinSectorizar"), Lang.Get("Sectorizar_LeyendaCreada"), Dialogs.MessageIcon.Success);
            });
        }

        /// <summary>
        /// The window has no system title bar, so a left press anywhere on it drags it.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => DragMove();
        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
        private void BtnMinimizar_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    }
}
