/*
 * Backs the quantity-takeoff window: it loads stored settings, project levels and schedule view
 * templates, and exposes commands to scan the model, create and fill the TELVIVIO_* parameters,
 * generate schedules and export to Excel or CSV. Every model operation is queued through Ejecutar
 * onto the external-event handler, and results come back to the bindable properties through EnUi.
 * State is shared through three fields. _settings holds the header and preference data that
 * SincronizarSettings copies in before each generate, export or save. Disciplinas holds the
 * scanned cards and their category selections. _tablasGeneradas maps category names to schedule
 * ids so an export can link each category to its schedule. IsProcessing gates the commands while a
 * queued action is pending.
 */
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MelmeBex.Localization;
using CommunityToolkit.Mvvm.Input;
using MelmeBex.Models.Cuantificacion;
using MelmeBex.Services.Cuantificacion;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;
using System;
using Microsoft.Win32;
using Addin.BrickPlacement;
using Annotations;
using Diagnostics2;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// ViewModel principal para la ventana de Cuantificacion
    /// Implementa MVVM: Commands + ObservableCollection
    /// </summary>
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        private readonly Document _doc;
        private readonly ILogService _logger;
        private readonly ISettingsRepository _settingsRepo;
        private readonly ScanProjectUseCase _scanUseCase;
        private readonly GenerateSchedulesUseCase _generateUseCase;
        private readonly IParameterManager _parameterManager;
        private readonly ScheduleExternalEventHandler _eventHandler;
        private readonly ExcelExportService _excelExportService;
        private readonly CsvExportService _csvExportService;
        /// <summary>
        /// Mutable settings object that is shared across calls. The constructor loads it,
        /// SincronizarSettings overwrites it from the UI, and the generate use case and the
        /// settings repository read it from inside queued actions.
        /// </summary>
        private AppSettings _settings;

        // --- Propiedades observables ---

        [ObservableProperty] private string _projectName = "";
        [ObservableProperty] private string _statusMessage = "Listo";
        [ObservableProperty] private bool _isProcessing = false;
        [ObservableProperty] private bool _isScanned = false;
        [ObservableProperty] private int _totalElements = 0;
        [ObservableProperty] private int _totalCategories = 0;
        // Cuánto tardó el escaneo, en milisegundos.
        [ObservableProperty] private long _scanDuration = 0;
        [ObservableProperty] private int _schedulesCreated = 0;
        /// <summary>
        /// Starts as "TELVIVIO", the same value AplicarSettings falls back to when the stored prefix is
        /// blank.
        /// </summary>
        [ObservableProperty] private string _prefijo = "TELVIVIO";
        [ObservableProperty] private bool _incluirTotales = true;
        [ObservableProperty] private bool _resumen = false;
        /// <summary>
        /// Null means no discipline filter: MostrarDisciplina then shows every discipline that has
        /// elements, and MostrarAvisoEscaneo depends on IsScanned instead.
        /// </summary>
        [ObservableProperty] private DisciplinaType? _selectedDisciplina;
        [ObservableProperty] private bool _filtrarPorNivel;

        // Datos de la obra que van en el encabezado de las tablas y del informe.
        [ObservableProperty] private string _cliente = "";
        [ObservableProperty] private string _hojaNumero = "";
        [ObservableProperty] private string _codigoProyecto = "";
        [ObservableProperty] private string _partida = "";
        /// <summary>
        /// Starts as the same default company name that AplicarSettings, SincronizarSettings and
        /// BuildExportRequest substitute for a blank value, so the header never goes without a
        /// company.
        /// </summary>
        [ObservableProperty] private string _empresa = "EVVILIN";
        [ObservableProperty] private string _especialista = "";
        [ObservableProperty] private string _logoPath = "";
        [ObservableProperty] private string _ubicacion = "";
        [ObservableProperty] private string _faseProyecto = "";
        [ObservableProperty] private string _revisadoPor = "";
        [ObservableProperty] private string _aprobadoPor = "";
        [ObservableProperty] private string _revision = "";
        [ObservableProperty] private string _normaMedicion = "";
        [ObservableProperty] private string _nivelSeleccionado = "";

        /// <summary>
        /// Clave del diccionario `ConteosDisciplina` para la card "Todas". Las
        /// claves por tipo son los nombres de `DisciplinaType`.
        /// </summary>
        public const string ClaveTodas = "Todas";

        /// <summary>
        /// Conteos vacíos con el conjunto completo de claves, hasta que el
        /// escaneo deje los conteos reales.
        /// </summary>
        private static Dictionary<string, string> ConteosVacios()
        {
            // Builds one key per entry in ScannerFactory.Disciplinas, named with the enum's
            // ToString, plus the ClaveTodas key. All values are empty strings, so bindings that
            // index the dictionary by key find an entry before any scan runs.
            var vacios = ScannerFactory.Disciplinas
                .ToDictionary(x => x.ToString(), _ => string.Empty);
            vacios[ClaveTodas] = string.Empty;
            return vacios;
        }

        /// <summary>
        /// Conteos de elementos que muestra la card de cada disciplina. Se calcula
        /// una vez cuando cambia el escaneo.
        /// </summary>
        [ObservableProperty]
        private Dictionary<string, string> _conteosDisciplina = ConteosVacios();

        // --- Vista previa del encabezado de las tablas ---

        /// <summary>
        /// Título de la primera categoría seleccionada con elementos de la primera
        /// disciplina visible; sin ninguna, el de una partida vacía.
        /// </summary>
        public string TituloHojaPrevia
        {
            get
            {
                // Walks the cards in their current order and takes the first visible one. Within
                // that card it takes the first category that is both selected and has elements. If
                // there is none, an empty PartidaInfo supplies blank code and description.
                var disciplina = Disciplinas.FirstOrDefault(d => d.IsVisible);
                var primera = disciplina?.Categorias.FirstOrDefault(c => c.IsSelected && c.TieneElementos)?.Source;
                var partida = primera != null ? PartidaResolver.Resolver(primera) : new PartidaInfo();

                return EncabezadoBuilder.Titulo(
                    partida.Codigo,
                    partida.Descripcion,
                    FiltrarPorNivel ? NivelSeleccionado : string.Empty,
                    false);
            }
        }

        /// <summary>Línea bajo el título: código de la obra y partida.</summary>
        public string PartidaHojaPrevia => EncabezadoBuilder.TextoPartida(CodigoProyecto, Partida);

        /// <summary>
        /// Fecha de hoy con la revisión.
        /// </summary>
        public string FechaHojaPrevia => EncabezadoBuilder.FechaConRevision(
            DateTime.Now, Revision);

        /// <summary>
        /// Color del nivel en el encabezado, igual que el que ven las celdas más
        /// abajo. Sin filtro por nivel, blanco.
        /// </summary>
        public string ColorNivelPrevia
        {
            get
            {
                // Returns white when no level filter is active, or when the chosen level is blank.
                if (!FiltrarPorNivel || string.IsNullOrWhiteSpace(NivelSeleccionado)) return "#FFFFFF";

                // A level that is in the loaded list gets its palette colour by position, the same
                // index BuildExportRequest sends as NivelIndice. A name that is missing from the
                // list gets its colour from the name instead. For example, the second level in
                // Niveles uses PorIndice(1).
                int indice = Niveles.IndexOf(NivelSeleccionado);
                return (indice >= 0
                    ? PaletaNiveles.PorIndice(indice)
                    : PaletaNiveles.PorNombre(NivelSeleccionado)).ToHex();
            }
        }

        /// <summary>
        /// Both preview properties are computed getters with no backing field, so they update only
        /// when this method raises their change notifications. It runs after level, filter or
        /// visibility changes.
        /// </summary>
        private void RefrescarVistaPrevia()
        {
            OnPropertyChanged(nameof(TituloHojaPrevia));
            OnPropertyChanged(nameof(ColorNivelPrevia));
        }

        /// <summary>
        /// "1,3 s" es sólo en la pantalla: el valor para calcular y ordenar sigue
        /// siendo los milisegundos de `ScanDuration`.
        /// </summary>
        public string ScanDurationTexto => ScanDuration <= 0
            ? "—"
            : ScanDuration < 1000
                ? $"{ScanDuration} ms"
                : $"{ScanDuration / 1000.0:0.0} s";
        /// <summary>Niveles del proyecto, cargados al abrir el modelo. Alimentan
        /// la lista "Solo este nivel" que filtra el metrado.</summary>
        public ObservableCollection<string> Niveles { get; } = new();
        /// <summary>
        /// The first entry is always the "(Ninguna…)" sentinel that LoadScheduleViewTemplates adds.
        /// It is followed by the project's schedule templates in name order.
        /// </summary>
        public ObservableCollection<string> ViewTemplates { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Plain backing field with SetProperty instead of [ObservableProperty]. It can hold the
        /// sentinel text, which SincronizarSettings maps to an empty template name.
        /// </summary>
        private string _plantillaVista = "";
        /// <summary>
        /// Plantilla de vista elegida para las tablas. Un valor entre paréntesis
        /// significa que no se usa ninguna.
        /// </summary>
        public string PlantillaVista
        {
            get => _plantillaVista;
            set => SetProperty(ref _plantillaVista, value);
        }

        // Una card por disciplina.
        public ObservableCollection<DisciplinaViewModel> Disciplinas { get; } = new();
        
        // Tablas ya generadas: nombre de categoría → id real de la tabla
        // Se usa al exportar para enlazar cada categoría con su tabla.
        private readonly Dictionary<string, long> _tablasGeneradas = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // --- Constructor ---
        public MainViewModel(
            Document doc,
            ScanProjectUseCase scanUseCase,
            GenerateSchedulesUseCase generateUseCase,
            IParameterManager parameterManager,
            ILogService logger,
            ISettingsRepository settingsRepo,
            ScheduleExternalEventHandler eventHandler,
            ExcelExportService excelExportService,
            CsvExportService csvExportService)
        {
            // Every dependency is required. A null argument throws before any settings or model
            // data are read.
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _scanUseCase = scanUseCase ?? throw new ArgumentNullException(nameof(scanUseCase));
            _generateUseCase = generateUseCase ?? throw new ArgumentNullException(nameof(generateUseCase));
            _parameterManager = parameterManager ?? throw new ArgumentNullException(nameof(parameterManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _settingsRepo = settingsRepo ?? throw new ArgumentNullException(nameof(settingsRepo));
            _eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
            _excelExportService = excelExportService ?? throw new ArgumentNullException(nameof(excelExportService));
            _csvExportService = csvExportService ?? throw new ArgumentNullException(nameof(csvExportService));

            // Settings must be loaded before LoadScheduleViewTemplates runs, because that method
            // reads _settings.PlantillaVista to restore the saved template.
            _settings = _settingsRepo.CargarSettings();
            AplicarSettings(_settings);

            // The document title feeds the export file names, after SanitizeFileName replaces
            // characters that are not valid in a file name.
            ProjectName = _doc.Title ?? "Sin titulo";

            // El constructor no escanea; se arranca por "Todas las disciplinas".
            SelectedDisciplina = null;

            // Runs after AplicarSettings, so it overrides the PlantillaVista value that was just
            // applied. The saved template survives only if it still exists in the model; otherwise
            // the sentinel is used.
            LoadScheduleViewTemplates();
            LoadNiveles();

            AddLog("Cuantificacion inicializada.");
            // Reports whether CatalogoNormativo is loaded and how many items it holds, or that
            // pipes and MEP fall back to the fixed item table.
            AddLog(CatalogoNormativo.Disponible
                ? $"Catalogo normativo: {CatalogoNormativo.Total:N0} partidas ({CatalogoNormativo.Origen})."
                : "Catalogo normativo no disponible: las tuberias y el MEP usan la tabla fija de partidas.");
        }

        /// <summary>
        /// Vuelca los AppSettings en las propiedades bindeables.
        /// </summary>
        private void AplicarSettings(AppSettings s)
        {
            // A blank stored prefix becomes "TELVIVIO". Null strings become "" so that bindings and
            // the header builders never receive null.
            Prefijo = string.IsNullOrWhiteSpace(s.Prefijo) ? "TELVIVIO" : s.Prefijo;
            IncluirTotales = s.IncluirTotales;
            Resumen = s.Resumen;
            Empresa = string.IsNullOrWhiteSpace(s.EmpresaNombre) ? "EVVILIN" : s.EmpresaNombre;
            Especialista = s.Especialista ?? "";
            LogoPath = s.LogoPath ?? "";
            Cliente = s.ClienteNombre ?? "";
            HojaNumero = s.HojaNumero ?? "";
            CodigoProyecto = s.CodigoProyecto ?? "";
            Partida = s.Partida ?? "";
            PlantillaVista = s.PlantillaVista ?? "";
            Ubicacion = s.Ubicacion ?? "";
            FaseProyecto = s.FaseProyecto ?? "";
            RevisadoPor = s.RevisadoPor ?? "";
            AprobadoPor = s.AprobadoPor ?? "";
            Revision = s.Revision ?? "";
            NormaMedicion = s.NormaMedicion ?? "";
        }

        /// <summary>
        /// Vuelca las propiedades de la UI a AppSettings antes de guardar o de
        /// generar, incluidos los datos de la obra.
        /// </summary>
        private void SincronizarSettings()
        {
            _settings.Prefijo = Prefijo;
            _settings.IncluirTotales = IncluirTotales;
            _settings.Resumen = Resumen;
            // Blank company text is saved as the default company name rather than as an empty
            // value.
            _settings.EmpresaNombre = string.IsNullOrWhiteSpace(Empresa) ? "EVVILIN" : Empresa;
            _settings.Especialista = Especialista;
            _settings.LogoPath = LogoPath;

            _settings.ClienteNombre = Cliente;
            _settings.HojaNumero = HojaNumero;
            _settings.CodigoProyecto = CodigoProyecto;
            _settings.Partida = Partida;
            // Un centinela no es un nombre de plantilla válido.
            _settings.PlantillaVista = PlantillaVista != null && PlantillaVista.StartsWith("(", StringComparison.Ordinal) ? "" : PlantillaVista ?? "";
            _settings.Ubicacion = Ubicacion;
            _settings.FaseProyecto = FaseProyecto;
            _settings.RevisadoPor = RevisadoPor;
            _settings.AprobadoPor = AprobadoPor;
            _settings.Revision = Revision;
            _settings.NormaMedicion = NormaMedicion;
        }

        private void LoadNiveles()
        {
            try
            {
                // Lists the names of all levels returned by FilteredCollectorHelper.GetLevels in
                // the order it returns them, skipping blank names. Nothing is sorted here.
                Niveles.Clear();
                foreach (var nombre in FilteredCollectorHelper.GetLevels(_doc)
                             .Select(l => l.Name)
                             .Where(n => !string.IsNullOrWhiteSpace(n)))
                {
                    Niveles.Add(nombre);
                }

                // Preselects the first level. When the model has no named levels,
                // NivelSeleccionado keeps its previous value, which is "" at construction.
                if (Niveles.Count > 0) NivelSeleccionado = Niveles[0];

                AddLog($"Niveles detectados: {Niveles.Count}");
            }
            catch (Exception ex)
            {
                _logger.Warning("No se pudieron cargar los niveles: " + ex.Message);
            }
        }

        private void LoadScheduleViewTemplates()
        {
            try
            {
                ViewTemplates.Clear();
                // The sentinel goes first, so index 0 always means "no template", whatever the
                // project contains.
                ViewTemplates.Add("(Ninguna — usar formato por defecto)");

                // Plantillas de tabla del proyecto, ordenadas por nombre
                var templates = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .Where(v => v != null && v.IsTemplate)
                    .Select(v => v.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (var name in templates)
                    ViewTemplates.Add(name);

                // The saved name is restored only when a template with exactly that name exists.
                // Contains uses the collection's default ordinal string equality, so the case must
                // match as well.
                if (!string.IsNullOrEmpty(_settings.PlantillaVista) &&
                    ViewTemplates.Contains(_settings.PlantillaVista))
                {
                    PlantillaVista = _settings.PlantillaVista;
                }
                else
                {
                    PlantillaVista = ViewTemplates[0]; // "(Ninguna...)"
                }

                AddLog($"Plantillas de tabla detectadas: {templates.Count}");
            }
            catch (Exception ex)
            {
                _logger.Warning("No se pudieron cargar las plantillas de vista: " + ex.Message);
            }
        }

        // --- Comandos relays ---

        [RelayCommand(CanExecute = nameof(CanScan))]
        private void ScanProject()
        {
            // IsProcessing is set before queueing and turns off the commands through
            // RefrescarComandos. Only Ejecutar's completion callback, or its enqueue failure path,
            // sets it back to false.
            IsProcessing = true;
            StatusMessage = "Escaneando el proyecto...";
            AddLog("Iniciando escaneo del proyecto.");

            // The scan runs inside the external-event handler. All property and collection updates
            // are marshalled back with EnUi.
            Ejecutar("ScanProject", uiApp =>
            {
                // No se pasan disciplinas: el caso de uso escanea "Todas".
                var scanResult = _scanUseCase.Execute(null, default);

                EnUi(() =>
                {
                    // On a failed scan the previous cards, counts and IsScanned value stay as they
                    // were. Only the status and the log change.
                    if (!scanResult.IsSuccess)
                    {
                        StatusMessage = "Error en el escaneo: " + scanResult.Error;
                        AddLog("Error: " + scanResult.Error);
                        return;
                    }

                    var result = scanResult.Value;

                    // Tras cada escaneo el filtro vuelve a "Todas las disciplinas".
                    SelectedDisciplina = null;

                    // Must run before the status text below is built, because ScanDurationTexto
                    // reads the ScanDuration value that this call sets.
                    AplicarResultadoEscaneo(result);

                    // "N0" formats the element count with the current culture's group separator,
                    // so 12345 shows as 12,345 or 12.345 depending on the culture.
                    StatusMessage = $"Proyecto: {result.TotalElementos:N0} elementos en {ScanDurationTexto}";
                    AddLog($"Escaneo correcto: {result.TotalElementos:N0} elementos, {result.TotalCategorias} categorias.");
                });
            });
        }

        [RelayCommand(CanExecute = nameof(CanGenerate))]
        private void GenerateSchedules()
        {
            // Snapshots the selection on the UI thread before queueing, so checkboxes changed
            // while the action waits in the queue do not alter this run.
            var seleccionadas = ConstruirSeleccion();

            // The list is empty when no discipline is selected, or when none of the selected
            // disciplines has a selected category.
            if (seleccionadas.Count == 0 || seleccionadas.All(d => d.Categorias.Count == 0))
            {
                StatusMessage = "Seleccione al menos una categoria con elementos.";
                AddLog("Sin categorias seleccionadas — operacion cancelada.");
                return;
            }

            // Los cajetines leen _settings, así que lo escrito en las pestañas
            // Datos y Cuadro llega a las tablas sin tener que pulsar "Guardar".
            SincronizarSettings();

            // Null means all levels. The use case receives the selected level name only while the
            // level filter is on.
            var nivelFiltro = FiltrarPorNivel ? NivelSeleccionado : null;

            IsProcessing = true;
            StatusMessage = "Generando tablas de cantidades...";
            AddLog("Iniciando generacion de tablas...");
            if (!string.IsNullOrEmpty(nivelFiltro))
                AddLog($"Alcance: solo el nivel '{nivelFiltro}'.");

            Ejecutar("GenerateSchedules", uiApp =>
            {
                // Antes de generar: las tablas necesitan los parámetros para filtrarse.
                var aligerados = PrepararModelo(uiApp,
                    seleccionadas.SelectMany(d => d.Categorias));

                // Runs after PrepararModelo has committed its parameter writes, because the
                // schedules filter on those values.
                var result = _generateUseCase.Execute(seleccionadas, _settings, nivelFiltro);

                EnUi(() =>
                {
                    // SchedulesCreated is a running total for the session. Each generate run adds
                    // to it, and nothing in this class resets it.
                    SchedulesCreated += result.TablasCreadas;

                    // Un registro por tabla.
                    foreach (var resultado in result.Resultados)
                    {
                        RegistrarTabla(resultado);
                    }

                    if (aligerados > 0) AddLog(
                        $"{aligerados} elementos con partida/material asignados automaticamente.");

                    StatusMessage = $"Tablas creadas: {result.TablasCreadas} · Errores: {result.TablasConError}";
                });
            });
        }

        [RelayCommand(CanExecute = nameof(CanGenerate))]
        private void GenerateSingleCategory(CategoriaViewModel? categoria)
        {
            if (categoria == null) return;

            // Captura el nombre en el momento en que se dispara la generación.
            var categoryName = categoria.Nombre;

            // Construir una disciplina contenedora con sólo esta categoría
            var disciplinaVm = Disciplinas.FirstOrDefault(d => d.Categorias.Contains(categoria));
            // Returns quietly when the category does not belong to any current card, for example a
            // stale row from before a rescan.
            if (disciplinaVm == null) return;

            // The Disciplina copies every category of the owning card, not only the clicked one.
            // ExecuteSingle receives it together with the captured category name.
            var disciplinaConteo = new Disciplina
            {
                Tipo = disciplinaVm.Tipo,
                Nombre = disciplinaVm.Nombre,
                TotalElementos = disciplinaVm.TotalElementos,
                Categorias = disciplinaVm.Categorias.Select(c => c.Source).ToList()
            };

            // Los cajetines leen _settings.
            SincronizarSettings();
            var seleccion = disciplinaConteo;
            var scheduleName = categoryName;
            var nivelFiltro = FiltrarPorNivel ? NivelSeleccionado : null;
            IsProcessing = true;
            StatusMessage = $"Generando tabla de {categoryName}...";
            AddLog($"Generando tabla individual: {categoryName}");

            Ejecutar($"GenerateSingle_{categoryName}", uiApp =>
            {
                // Only the clicked category's Source is sealed and passed on. The count that
                // PrepararModelo returns is discarded here.
                PrepararModelo(uiApp, new[] { categoria.Source });

                // Llamada al caso de uso pasando la disciplina explícita y el
                // nombre capturado arriba.
                var result = _generateUseCase.ExecuteSingle(seleccion, scheduleName, _settings, nivelFiltro);

                // The status text uses the first matching case. If any table was created, it
                // reports success. If not, it shows the message of the first skipped result. If
                // there is none, it shows a generic error with the captured name.
                EnUi(() =>
                {
                    SchedulesCreated += result.TablasCreadas;

                    foreach (var resultado in result.Resultados)
                    {
                        RegistrarTabla(resultado);
                    }

                    // Picks the first result flagged Omitida, so a skipped table shows its own
                    // reason instead of the generic error text.
                    var primero = result.Resultados.FirstOrDefault(r => r.Omitida);
                    StatusMessage = result.TablasCreadas > 0
                        ? $"Tabla '{scheduleName}' creada"
                        : primero != null
                            ? primero.Mensaje
                            : $"Error al crear la tabla '{scheduleName}'";
                });
            });
        }

        /// <summary>
        /// Logs each table as one of three kinds: OK with row and column counts, OMITIDA, or ERROR
        /// with its message.
        /// </summary>
        private void RegistrarTabla(TablaResultadoItem item)
        {
            AddLog(item.Exitoso
                ? $"[OK] {item.NombreTabla}: {item.CantidadFilas} filas, {item.CantidadCampos} columnas."
                : item.Omitida
                    ? "[OMITIDA] " + item.NombreTabla + ": " + item.Mensaje
                    : "[ERROR] " + item.NombreTabla + ": " + item.Mensaje);

            // Only successful results with a category name are recorded. The key comparison
            // ignores case, and a later success for the same category overwrites the stored
            // schedule id.
            if (item.Exitoso && !string.IsNullOrEmpty(item.CategoriaNombre))
                _tablasGeneradas[item.CategoriaNombre] = item.ScheduleId;
        }

        /// <summary>
        /// Keeps the selected cards and, inside each, the selected categories' Source objects.
        /// Cards that end up with no categories are dropped from the result.
        /// </summary>
        private List<Disciplina> ConstruirSeleccion() =>
            Disciplinas
                .Where(d => d.IsSelected)
                .Select(d => new Disciplina
                {
                    Tipo = d.Tipo,
                    Nombre = d.Nombre,
                    TotalElementos = d.TotalElementos,
                    Categorias = d.Categorias.Where(c => c.IsSelected).Select(c => c.Source).ToList()
                })
                .Where(d => d.Categorias.Count > 0)
                .ToList();

        /// <summary>
        /// Crea los parámetros compartidos y puebla partida, material y unidad.
        /// Si el proyecto no está escaneado, lo escanea primero.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRun))]
        private void CreateParameters()
        {
            // Unlike the generate and export commands, this one depends only on CanRun, so it is
            // available before a scan. The queued action scans first when needed.
            IsProcessing = true;
            StatusMessage = "Creando parametros compartidos...";
            AddLog("Creando parametros compartidos TELVIVIO_* en todas las categorias cuantificables...");

            Ejecutar("CreateSharedParameters", uiApp =>
            {
                // Runs on the handler thread. EscanearParaParametros applies its result through a
                // synchronous EnUi, so Disciplinas is filled before CategoriasParaAsignar reads it
                // below.
                if (!IsScanned || Disciplinas.Count == 0)
                {
                    AddLog("El proyecto aun no estaba escaneado: escaneando antes de crear parametros...");
                    EscanearParaParametros();
                }

                // Creates the full set from ParameterDefinitions.GetTodos, regardless of which
                // categories are selected.
                var result = _parameterManager.CrearParametros(ParameterDefinitions.GetTodos());

                int poblados = 0;
                int delContrato = 0;
                int sinPartida = 0;

                // Brick parameters, complement sealing and value assignment run only after the
                // TELVIVIO_* parameters were created successfully. On failure the three counters stay
                // at zero.
                if (result.IsSuccess)
                {
                    AsegurarParametrosDeLadrillo(uiApp);
                    // Uses the same category set that AsignarPartidasYMateriales computes
                    // internally: the selected categories with elements, or every scanned category
                    // with elements.
                    SellarComplementos(CategoriasParaAsignar());
                    poblados = AsignarPartidasYMateriales(out delContrato, out sinPartida);
                }

                EnUi(() =>
                {
                    if (!result.IsSuccess)
                    {
                        StatusMessage = "Error: " + result.Error;
                        AddLog("Error en parametros: " + result.Error);
                        return;
                    }

                    var creacion = result.Value;
                    StatusMessage = $"Parametros: {creacion.Creados} creados, {creacion.Existentes} actualizados · "
                        + $"{poblados} elementos poblados"
                        + (sinPartida > 0 ? $" · {sinPartida} sin partida" : "");

                    foreach (var mensaje in creacion.Mensajes)
                    {
                        AddLog("· " + mensaje);
                    }

                    if (poblados > 0)
                        AddLog($"{poblados} elemento(s) recibieron partida, material o unidad.");
                    if (delContrato > 0)
                        AddLog($"{delContrato} partida(s) vinieron selladas por otro modulo Evvilin (CJ_PARAMGEN).");
                    if (sinPartida > 0)
                        AddLog($"{sinPartida} elemento(s) siguen sin partida: revise su categoria en el catalogo.");
                    if (poblados == 0 && sinPartida == 0)
                        AddLog("Todos los elementos cuantificables ya tenian sus parametros con valor.");
                });
            });
        }

        /// <summary>
        /// Deja el modelo listo para las tablas: vincula los parámetros, sella los
        /// complementos y asigna partidas y materiales. Corre dentro del handler
        /// externo de Revit.
        /// </summary>
        private int PrepararModelo(UIApplication uiApp, IEnumerable<CategoriaConfig> categorias)
        {
            // Sin los TELVIVIO_* vinculados las tablas no se pueden filtrar ni
            // mostrar sus columnas.
            try
            {
                var definiciones = ParameterDefinitions.GetTodos();
                // Creates the parameters only when FaltanVinculos reports missing bindings, so
                // repeated generations do not recreate them. A failure is logged and the rest of
                // the preparation still runs.
                if (_parameterManager.FaltanVinculos(definiciones))
                {
                    var result = _parameterManager.CrearParametros(definiciones);
                    AddLog(result.IsSuccess
                        ? $"Parametros de Cuantificacion vinculados: {result.Value.Creados} creados, {result.Value.Existentes} actualizados."
                        : "No se pudieron vincular los parametros de Cuantificacion: " + result.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error al vincular los parametros de Cuantificacion", ex);
            }

            // Runs after the TELVIVIO_* step and before sealing and assignment. Each of the three
            // steps catches and logs its own errors, so a failure in one does not stop the
            // schedules from being generated.
            AsegurarParametrosDeLadrillo(uiApp);
            SellarComplementos(categorias);
            return AsignarPartidasYMateriales(out _, out _);
        }

        /// <summary>
        /// Crea los LAD_* sólo si el proyecto tiene aligerantes del usuario; para
        /// un proyecto sin ladrillos no se toca nada.
        /// </summary>
        private void AsegurarParametrosDeLadrillo(UIApplication uiApp)
        {
            try
            {
                // HayAligerantesDeUsuario gates the call, so EnsureParameters runs only for models
                // that contain such elements.
                if (SelladoMetrado.HayAligerantesDeUsuario(_doc))
                    SharedParameterInitializer.EnsureParameters(_doc, uiApp);
            }
            catch (Exception ex)
            {
                _logger.Warning("No se pudieron vincular los LAD_* para los ladrillos de techo: " + ex.Message);
            }
        }

        /// <summary>
        /// Sella el metrado de los complementos (barras, escaleras y piezas de
        /// encofrado) de las categorías indicadas.
        /// </summary>
        private void SellarComplementos(IEnumerable<CategoriaConfig> categorias)
        {
            try
            {
                // Sealing is limited to the categories it is given. The log line is written only
                // when at least one element was recognised, or at least one bar, stair or formwork
                // piece was counted.
                var resultado = SelladoMetrado.Sellar(_doc, categorias, _logger);

                if (resultado.Reconocidos > 0 || resultado.Barras > 0 || resultado.Escaleras > 0 || resultado.PiezasEncofrado > 0)
                    AddLog($"Complementos: {resultado.Reconocidos} elementos reconocidos, {resultado.Escritos} actualizados"
                        + (resultado.Barras > 0 ? $", {resultado.Barras} barras con peso" : "")
                        + (resultado.Escaleras > 0 ? $", {resultado.Escaleras} escaleras con volumen" : "")
                        + (resultado.PiezasEncofrado > 0 ? $", {resultado.PiezasEncofrado} piezas de encofrado en pies tablares o kilos" : "")
                        + ".");
            }
            catch (Exception ex)
            {
                _logger.Error("Error al sellar el metrado de los complementos", ex);
            }
        }

        /// <summary>
        /// Puebla TELVIVIO_PARTIDA / TELVIVIO_MATERIAL / TELVIVIO_UNIDAD en elementos que
        /// quedaron en blanco.
        ///
        /// Reglas:
        ///  - PARTIDA: la del contrato de partidas sellado por otros módulos si lo
        ///    hay; si no, PartidaResolver.Resolver(categoría), refinada por material
        ///    cuando la categoría lo admite.
        ///  - MATERIAL: el material detectado del elemento.
        ///  - UNIDAD: la del contrato si la trae; si no, la de la partida. Se busca
        ///    el parámetro en el elemento y, si no lo tiene, en su tipo.
        ///
        /// Cada parámetro se actualiza SOLO si está vacío y es escribible.
        /// </summary>
        private int AsignarPartidasYMateriales(out int desdeContrato, out int sinPartida)
        {
            // Counts elements that received at least one write, not individual parameter writes.
            // An element that gets partida, material and unit adds one.
            int actualizados = 0;
            desdeContrato = 0;
            sinPartida = 0;

            try
            {
                // With no scanned categories that have elements, the method returns 0 without
                // opening a transaction.
                var categorias = CategoriasParaAsignar();
                if (categorias.Count == 0) return 0;

                // Partidas que sellaron otros módulos Evvilin.
                var comoContrato = LeerContratoDePartidas();

                // All writes for every category go into one transaction. Any exception rolls the
                // whole batch back and is rethrown to the outer catch, which logs it.
                using (var tx = new Transaction(_doc, "EVVILIN — Asignar partidas y materiales"))
                {
                    tx.Start();
                    try
                    {
                        foreach (var cat in categorias)
                        {
                            var partida = PartidaResolver.Resolver(cat);
                            var refinaPorMaterial = PartidaResolver.AdmiteRefinoPorMaterial(cat);
                            // The category's BuiltInCategoryId is cast to the API enum. A
                            // non-empty FiltroRevit narrows the collection through
                            // GetElementsWithFilter.
                            var bic = (BuiltInCategory)cat.BuiltInCategoryId;
                            var elementos = string.IsNullOrEmpty(cat.FiltroRevit)
                                ? FilteredCollectorHelper.GetElements(_doc, bic).ToList()
                                : FilteredCollectorHelper.GetElementsWithFilter(_doc, bic, cat.FiltroRevit).ToList();

                            foreach (var elem in elementos)
                            {
                                bool escribiEsto = false;
                                var material = ScheduleDataExtractor.DetectarMaterial(_doc, elem);

                                // The contract dictionary is keyed by the element id as a long. On
                                // a miss, fila is set to null so the checks below can test it
                                // directly.
                                if (!comoContrato.TryGetValue(ModelExtensions.ElementIdToLong(elem.Id), out var fila)) fila = null;
                                var hayContrato = fila != null && fila.TienePartida;

                                var partidaParam = elem.LookupParameter("TELVIVIO_PARTIDA");

                                // Si la categoría no admite refino por material, se deshace un
                                // refino escrito antes: sólo cuando el valor coincide exactamente
                                // con la partida refinada, así lo tecleado a mano no se toca.
                                if (!refinaPorMaterial && !hayContrato
                                    && partidaParam != null
                                    && !partidaParam.IsReadOnly && !string.IsNullOrEmpty(material))
                                {
                                    // Undoing a refinement needs three conditions: the category
                                    // does not accept material refinement, there is no contract
                                    // entry, and the element has a detected material. The
                                    // parameter is then reset to the base item only when its text
                                    // equals the refined text exactly.
                                    var conMaterial = PartidaResolver.RefinarPorMaterial(partida, material)
                                        .DisplayCompleto;
                                    // When refinement would not change the text, nothing is reset.
                                    // After a reset the parameter is no longer empty, so the fill
                                    // step below leaves it alone.
                                    if (conMaterial != partida.DisplayCompleto
                                        && string.Equals(partidaParam.AsString(), conMaterial, StringComparison.Ordinal))
                                    {
                                        partidaParam.Set(partida.DisplayCompleto);
                                        escribiEsto = true;
                                    }
                                }

                                // `hayContrato` es lo que decide, no la existencia de la fila.
                                if (partidaParam != null
                                    && !partidaParam.IsReadOnly && string.IsNullOrEmpty(partidaParam.AsString()))
                                {
                                    // Filling happens only when TELVIVIO_PARTIDA is writable and
                                    // empty, so values typed by hand or written earlier are kept.
                                    string valor;
                                    if (hayContrato)
                                    {
                                        // A contract row with code "01.02" and description "Muro"
                                        // writes "01.02 - Muro". With an empty description it
                                        // writes just "01.02".
                                        valor = string.IsNullOrEmpty(fila.Descripcion)
                                            ? fila.Codigo!
                                            : fila.Codigo + " - " + fila.Descripcion;
                                        desdeContrato++;
                                    }
                                    else
                                    {
                                        // Without a contract entry, the category's item is refined
                                        // by the element's material only when the category accepts
                                        // it and a material was detected. Otherwise the base
                                        // item's DisplayCompleto is used.
                                        var partidaElem = refinaPorMaterial && !string.IsNullOrEmpty(material)
                                            ? PartidaResolver.RefinarPorMaterial(partida, material)
                                            : partida;
                                        valor = partidaElem.DisplayCompleto;
                                    }
                                    partidaParam.Set(valor);
                                    escribiEsto = true;
                                }

                                // The material is written only into an empty, writable
                                // TELVIVIO_MATERIAL, and only when detection returned a non-empty
                                // name.
                                if (elem.LookupParameter("TELVIVIO_MATERIAL") is Parameter materialParam
                                    && !materialParam.IsReadOnly && string.IsNullOrEmpty(materialParam.AsString()))
                                {
                                    if (!string.IsNullOrEmpty(material))
                                    {
                                        materialParam.Set(material);
                                        escribiEsto = true;
                                    }
                                }

                                // Si el elemento no tiene el parámetro, se busca en su tipo.
                                var unidadParam = elem.LookupParameter("TELVIVIO_UNIDAD")
                                    ?? _doc.GetElement(elem.GetTypeId())?.LookupParameter("TELVIVIO_UNIDAD");
                                // A unit found on the type is shared by every instance of that
                                // type. Once one element fills it, later elements of the same type
                                // see it as non-empty and skip it.
                                if (unidadParam != null
                                    && !unidadParam.IsReadOnly && string.IsNullOrEmpty(unidadParam.AsString()))
                                {
                                    // The contract's unit takes priority when present. The
                                    // fallback is the category's unrefined item unit, even when
                                    // the partida was refined by material.
                                    var unidad = (hayContrato && !string.IsNullOrEmpty(fila.Unidad))
                                        ? fila.Unidad
                                        : partida.Unidad;
                                    if (!string.IsNullOrEmpty(unidad))
                                    {
                                        unidadParam.Set(unidad);
                                        escribiEsto = true;
                                    }
                                }

                                // sinPartida is checked after all writes. It also counts elements
                                // whose TELVIVIO_PARTIDA is missing or read-only, not only those the
                                // cascade could not fill.
                                if (escribiEsto) actualizados++;

                                // Contar sólo elementos donde PARTIDA sigue vacía pese a
                                // todo el pipeline (no escribible O sin cascada que la
                                // llenara) — útil para diagnosticar proyectos heterogéneos.
                                if (partidaParam is null || string.IsNullOrEmpty(partidaParam.AsString()))
                                    sinPartida++;
                            }
                        }

                        // Committing makes all the parameter values visible to the schedules that
                        // are generated right after this call.
                        tx.Commit();
                    }
                    catch
                    {
                        // Rethrowing sends the error to the outer catch, which logs it. The method
                        // then returns the count reached before the failure.
                        if (tx.HasStarted()) tx.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error al auto-poblar partidas y materiales", ex);
            }

            // Returns 0 when nothing was written or no categories applied. The out counters keep
            // whatever values they had reached.
            return actualizados;
        }
        /// <summary>
        /// Rebuilds the cards from scratch and forgets every recorded schedule id, because the ids
        /// stored in _tablasGeneradas belong to the previous scan.
        /// </summary>
        private void AplicarResultadoEscaneo(ScanResultDto result)
        {
            Disciplinas.Clear();
            _tablasGeneradas.Clear();

            foreach (var disc in result.Disciplinas)
            {
                var dvm = new DisciplinaViewModel(new Disciplina
                {
                    Tipo = disc.Tipo,
                    Nombre = disc.Nombre,
                    Categorias = disc.Categorias,
                    TotalElementos = disc.TotalElementos,
                    TotalTipos = disc.TotalTipos
                });

                // Si ya estaba esta disciplina, se reemplaza en su sitio; si no, se
                // inserta en el orden de ScannerFactory.Disciplinas.
                var existente = Disciplinas.FirstOrDefault(d => d.Tipo == disc.Tipo);
                // Because the list was just cleared, a match exists only when the result itself
                // repeats a discipline type. The later entry then replaces the earlier one in
                // place.
                if (existente != null) { Disciplinas[Disciplinas.IndexOf(existente)] = dvm; continue; }

                // The insert position is the number of leading cards whose type comes earlier in
                // ScannerFactory.Disciplinas. With order [A, B, C] and cards [A, C], B gets
                // position 1. A type that is not in that array has index -1 and goes first.
                var orden = Array.IndexOf(ScannerFactory.Disciplinas, disc.Tipo);
                var posicion = Disciplinas.TakeWhile(d => Array.IndexOf(ScannerFactory.Disciplinas, d.Tipo) < orden).Count();
                Disciplinas.Insert(posicion, dvm);
            }

            // Conteos por disciplina (incluida "Todas", que toma el total del escaneo).
            var conteos = ScannerFactory.Disciplinas
                .ToDictionary(d => d.ToString(), d => Disciplinas.FirstOrDefault(x => x.Tipo == d)?.TotalElementos.ToString("N0") ?? string.Empty);
            // The "Todas" entry is the sum over the rebuilt cards. Disciplines missing from the
            // scan keep an empty string in the dictionary.
            conteos[ClaveTodas] = Disciplinas.Sum(d => d.TotalElementos).ToString("N0");
            ConteosDisciplina = conteos;
            foreach (var d in result.Disciplinas.Where(d => d.TieneErrores))
                AddLog($"[ERROR] {d.Nombre}: {d.MensajeError}");

            // Re-applies the visibility rules to the new cards. The scan command has already reset
            // the filter to null.
            MostrarDisciplina(SelectedDisciplina);

            TotalElements = Disciplinas.Sum(d => d.TotalElementos);
            TotalCategories = Disciplinas.Sum(d => d.Categorias.Count(c => c.TieneElementos));

            // The duration is truncated to whole milliseconds. ScanDurationTexto is notified by
            // hand because it is a computed property.
            ScanDuration = (long)result.DuracionMs;
            OnPropertyChanged(nameof(ScanDurationTexto));
            IsScanned = true;
            OnPropertyChanged(nameof(MostrarAvisoEscaneo));
        }

        /// <summary>
        /// Con filtro, si la disciplina filtrada no está entre las escaneadas; sin
        /// filtro, mientras el proyecto no esté escaneado.
        /// </summary>
        public bool MostrarAvisoEscaneo =>
            SelectedDisciplina.HasValue
                ? Disciplinas.All(d => d.Tipo != SelectedDisciplina.Value)
                : !IsScanned;

        /// <summary>
        /// Escanea el proyecto desde el handler externo antes de crear parámetros
        /// y aplica el resultado en el hilo de UI.
        /// </summary>
        private void EscanearParaParametros()
        {
            try
            {
                // Runs on the handler thread and scans all disciplines, like ScanProject. A
                // failure is logged, and parameter creation continues with whatever cards already
                // exist.
                var res = _scanUseCase.Execute(null, default);
                if (!res.IsSuccess || res.Value == null)
                {
                    AddLog("No se pudo escanear antes de crear parametros: " + res.Error);
                    return;
                }

                // EnUi blocks the handler thread until the cards are rebuilt, so the caller sees
                // the new Disciplinas immediately afterwards.
                EnUi(() => AplicarResultadoEscaneo(res.Value));
            }
            catch (Exception ex)
            {
                _logger.Error("Error escaneando antes de crear parametros", ex);
            }
        }

        /// <summary>
        /// Categorías seleccionadas con elementos; si no hay ninguna, todas las
        /// categorías escaneadas con elementos.
        /// </summary>
        private List<CategoriaConfig> CategoriasParaAsignar()
        {
            // Selection requires both the card and the category to be checked. Categories with
            // zero elements are always excluded.
            var seleccionadas = Disciplinas
                .Where(d => d.IsSelected)
                .SelectMany(d => d.Categorias.Where(c => c.IsSelected).Select(c => c.Source))
                .Where(c => c.CantidadElementos > 0)
                .ToList();

            // With nothing selected, the method falls back to every scanned category that has
            // elements, selected or not. Before any scan both lists are empty.
            if (seleccionadas.Count > 0) return seleccionadas;

            return Disciplinas
                .SelectMany(d => d.Categorias.Select(c => c.Source))
                .Where(c => c.CantidadElementos > 0)
                .ToList();
        }

        private Dictionary<long, PartidaContrato> LeerContratoDePartidas()
        {
            try
            {
                // The contract is looked up by the document title with its extension removed. A
                // null document or title becomes an empty name.
                var nombre = QuantityStore.StripExtension(_doc?.Title ?? string.Empty);
                var contrato = QuantityStore.LoadItems(nombre);
                if (contrato.Count > 0)
                    _logger.Info($"Contrato de partidas: {contrato.Count} asignaciones de otros modulos Evvilin.");
                return contrato;
            }
            catch (Exception ex)
            {
                _logger.Warning("No se pudo leer el contrato de partidas: " + ex.Message);
                return new Dictionary<long, PartidaContrato>();
            }
        }

        [RelayCommand(CanExecute = nameof(CanGenerate))]
        private void ExportToExcel()
        {
            // The suggested file name is built from "Metrado_", the sanitised project name and
            // today's date formatted as yyyyMMdd. Save dialogs of this kind can default to .xlsx.
            var dialogo = new SaveFileDialog
            {
                FileName = $"Metrado_{SanitizeFileName(ProjectName)}_{DateTime.Now:yyyyMMdd}",
                DefaultExt = ".xlsx",
                Filter = Lang.Get("Filtro_ExcelTodos"),
                Title = Lang.Get("Cuant_ExportarExcel")
            };
            // Cancelling the dialog returns before any setting is synced or any state is changed.
            if (dialogo.ShowDialog() != true) return;

            // The settings sync and the export request are built on the UI thread, before
            // queueing, from the current header fields and selections.
            var ruta = dialogo.FileName;
            SincronizarSettings();
            var exportRequest = BuildExportRequest(ruta);

            IsProcessing = true;
            StatusMessage = "Exportando a Excel...";
            AddLog("Exportando a Excel: " + ruta);

            Ejecutar("ExportToExcel", _ =>
            {
                // PopulateScheduleData fills the request inside the handler, where the document
                // can be read. The Excel service then writes the file from that filled request.
                ScheduleDataExtractor.PopulateScheduleData(_doc, exportRequest);
                var result = _excelExportService.GenerarExcel(exportRequest);

                EnUi(() =>
                {
                    if (result.IsSuccess)
                    {
                        StatusMessage = "Excel exportado correctamente";
                        AddLog("Excel exportado: " + result.Value);
                        // Reveals the path that the service returned, which can differ from the
                        // path chosen in the dialog.
                        RevelarEnExplorador(result.Value);
                    }
                    else
                    {
                        StatusMessage = "Error: " + result.Error;
                        AddLog("Error de exportacion: " + result.Error);
                    }
                });
            });
        }

        [RelayCommand(CanExecute = nameof(CanGenerate))]
        private void ExportToCsv()
        {
            string seleccion;
            // The Windows Forms folder picker is disposed right after the selected path is read.
            using (var dialogo = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialogo.Description = Lang.Get("Cuant_CarpetaCsv");
                dialogo.ShowNewFolderButton = true;
                if (dialogo.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                seleccion = dialogo.SelectedPath;
            }

            // An OK with a blank path exits the same way a cancel does.
            if (string.IsNullOrWhiteSpace(seleccion)) return;

            // The export goes into a new subfolder named from "Metrado_CSV_", the sanitised
            // project name and the date, inside the chosen folder.
            var carpeta = Path.Combine(seleccion, $"Metrado_CSV_{SanitizeFileName(ProjectName)}_{DateTime.Now:yyyyMMdd}");
            SincronizarSettings();
            var exportRequest = BuildExportRequest(carpeta);

            IsProcessing = true;
            StatusMessage = "Exportando a CSV...";
            AddLog("Exportando a CSV: " + carpeta);

            Ejecutar("ExportToCsv", _ =>
            {
                ScheduleDataExtractor.PopulateScheduleData(_doc, exportRequest);
                var result = _csvExportService.Exportar(exportRequest);

                EnUi(() =>
                {
                    if (result.IsSuccess)
                    {
                        StatusMessage = "CSV exportado correctamente";
                        AddLog(result.Value);
                        // Reveals the subfolder it built. Because that path is a directory,
                        // RevelarEnExplorador opens it instead of selecting a file.
                        RevelarEnExplorador(carpeta);
                    }
                    else
                    {
                        StatusMessage = "Error: " + result.Error;
                        AddLog("Error de exportacion: " + result.Error);
                    }
                });
            });
        }

        private FullExportRequest BuildExportRequest(string rutaDestino)
        {
            // Copies every header field. Blank company text becomes the default company name,
            // NormaMedicionHelper.ODefecto supplies the measuring standard, and with no level
            // filter NivelFiltro is "" and NivelIndice is -1. NivelIndice is also -1 when the
            // selected level is not in Niveles.
            var request = new FullExportRequest
            {
                RutaArchivo = rutaDestino,
                NombreProyecto = ProjectName,
                Empresa = string.IsNullOrWhiteSpace(Empresa) ? "EVVILIN" : Empresa,
                Cliente = Cliente,
                HojaNumero = HojaNumero,
                Partida = Partida,
                Codigo = CodigoProyecto,
                Prefijo = Prefijo,
                Fecha = DateTime.Now,
                LogoPath = LogoPath,
                Especialista = Especialista,
                Ubicacion = Ubicacion,
                FaseProyecto = FaseProyecto,
                RevisadoPor = RevisadoPor,
                AprobadoPor = AprobadoPor,
                Revision = Revision,
                NormaMedicion = NormaMedicionHelper.ODefecto(NormaMedicion),
                NivelFiltro = FiltrarPorNivel ? NivelSeleccionado : string.Empty,
                NivelIndice = FiltrarPorNivel ? Niveles.IndexOf(NivelSeleccionado) : -1,
                Resumen = Resumen
            };

            // Only checked cards and their checked categories are exported. Unlike
            // ConstruirSeleccion, categories with zero elements are kept if they are checked.
            foreach (var disciplina in Disciplinas.Where(d => d.IsSelected))
            {
                var datos = new DisciplinaExportData
                {
                    Tipo = disciplina.Tipo,
                    Nombre = disciplina.Nombre,
                    ColorHex = DisciplinaExportData.GetColorHex(disciplina.Tipo),
                    TotalElementos = disciplina.TotalElementos
                };

                foreach (var categoria in disciplina.Categorias.Where(c => c.IsSelected))
                {
                    var config = categoria.Source;
                    // The table title comes from the resolved item. A blank prefix is replaced by
                    // "TC" here, not by "TELVIVIO".
                    var partida = PartidaResolver.Resolver(config);
                    var campos = config.Campos ?? new List<CampoConfig>();
                    // In Resumen mode, CamposConfig is narrowed by
                    // ResumenCuantificacion.CamposVisibles. A null field list becomes an empty
                    // list before that.
                    var nombreTabla = partida.TituloExcel(string.IsNullOrWhiteSpace(Prefijo) ? "TC" : Prefijo, config.Nombre);

                    datos.Categorias.Add(new CategoriaExportData
                    {
                        Nombre = config.Nombre,
                        NombreTabla = nombreTabla,
                        BuiltInCategoryId = config.BuiltInCategoryId,
                        TotalElementos = config.CantidadElementos,
                        TotalTipos = config.CantidadTipos,
                        FiltroRevit = config.FiltroRevit,
                        PartidaCodigo = partida.Codigo,
                        PartidaDescripcion = partida.Descripcion,
                        Unidad = partida.Unidad,
                        ScheduleId = _tablasGeneradas.TryGetValue(config.Nombre, out var scheduleId) ? scheduleId : 0L,
                        CamposConfig = Resumen ? ResumenCuantificacion.CamposVisibles(campos, config.BuiltInCategoryId) : campos
                    });
                }

                // Disciplines without any checked category are left out of the request entirely.
                if (datos.Categorias.Count > 0) request.Disciplinas.Add(datos);
            }

            return request;
        }

        [RelayCommand(CanExecute = nameof(CanRun))]
        private void SaveSettings()
        {
            // The UI values are copied into _settings before queueing. Saving then runs inside the
            // handler, where writing into the model is possible.
            SincronizarSettings();
            IsProcessing = true;
            StatusMessage = "Guardando configuracion...";

            Ejecutar("SaveSettings", _ =>
            {
                // The completion log says the preferences are stored on the machine and the
                // project data in the model, a split that GuardarSettings handles.
                _settingsRepo.GuardarSettings(_settings);

                EnUi(() =>
                {
                    StatusMessage = "Configuracion guardada";
                    AddLog("Configuracion guardada: preferencias en el equipo, datos de obra en el modelo.");
                });
            });
        }

        [RelayCommand]
        private void SelectLogo()
        {
            try
            {
                // The WPF file dialog only stores the chosen path. The image is not opened or
                // checked here.
                var dialogo = new OpenFileDialog
                {
                    Title = Lang.Get("Cuant_ElegirLogo"),
                    Filter = Lang.Get("Filtro_ImagenesTodos")
                };

                if (dialogo.ShowDialog() == true)
                {
                    LogoPath = dialogo.FileName;
                    AddLog("Logo cargado: " + Path.GetFileName(dialogo.FileName));
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("No se pudo cargar el logo: " + ex.Message);
            }
        }

        [RelayCommand]
        private void ClearLogo()
        {
            // An empty path is the state in which the company name is used as text in place of the
            // logo, as the log line says.
            LogoPath = "";
            AddLog("Logo quitado — se usara el nombre de la empresa como texto.");
        }

        [RelayCommand]
        private void SelectAll(DisciplinaViewModel? disciplina) => MarcarTodas(disciplina, true);

        [RelayCommand]
        private void SelectNone(DisciplinaViewModel? disciplina) => MarcarTodas(disciplina, false);

        /// <summary>
        /// Marca o desmarca las categorías con elementos de una disciplina o, sin
        /// ella, de todas las disciplinas visibles.
        /// </summary>
        private void MarcarTodas(DisciplinaViewModel? disciplina, bool valor)
        {
            foreach (var d in Disciplinas)
            {
                // With a card given, only that card is affected. With null, every visible card is
                // affected.
                var aplica = disciplina != null ? ReferenceEquals(d, disciplina) : d.IsVisible;
                if (!aplica) continue;

                // Selecting marks only categories that have elements and unchecks the rest.
                // Deselecting unchecks every category.
                foreach (var c in d.Categorias)
                    c.IsSelected = valor && c.CantidadElementos > 0;
            }

            var nombre = disciplina?.Nombre ?? "las disciplinas visibles";
            AddLog(valor
                ? $"Categorias con elementos de {nombre} seleccionadas."
                : $"Seleccion de {nombre} vaciada.");
        }

        /// <summary>
        /// Encola una acción en el handler externo de Revit; al terminar, avisa
        /// del error si lo hubo y libera el estado de proceso.
        /// </summary>
        private void Ejecutar(string nombre, Action<UIApplication> accion)
        {
            try
            {
                // The action runs later on the external-event handler. The callback always
                // marshals to the UI thread, logs a failure when the result reports one, and
                // clears IsProcessing.
                _eventHandler.EnqueueAction(nombre, accion, resultado =>
                {
                    EnUi(() =>
                    {
                        if (!resultado.Success)
                        {
                            StatusMessage = "Error: " + resultado.ErrorMessage;
                            AddLog("[ERROR] " + resultado.ActionName + ": " + resultado.ErrorMessage);
                            _logger.Error("Fallo la accion '" + resultado.ActionName + "': " + resultado.ErrorMessage, null);
                        }

                        // This is the normal place where IsProcessing is released, after the
                        // action's own EnUi updates have run. It also flushes the logger after
                        // each action.
                        IsProcessing = false;
                        _logger.Flush();
                    });
                });
            }
            catch (Exception ex)
            {
                // When queueing itself fails, the action never runs. IsProcessing is cleared here
                // instead, so the commands do not stay disabled.
                StatusMessage = "Error: " + ex.Message;
                AddLog("Excepcion al encolar '" + nombre + "': " + ex.Message);
                _logger.Error("Excepcion al encolar '" + nombre + "'", ex);
                IsProcessing = false;
            }
        }

        private static void EnUi(Action accion)
        {
            // Without an application dispatcher, or when already on its thread, the action runs
            // inline. Otherwise Invoke blocks the calling thread until the UI thread has run it.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                accion();
            else
                dispatcher.Invoke(accion);
        }

        private static void RevelarEnExplorador(string ruta)
        {
            try
            {
                // Explorer opens a directory directly. For a file, "/select," opens its folder
                // with the file highlighted. Errors are only logged.
                if (Directory.Exists(ruta))
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + ruta + "\"");
                else
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + ruta + "\"");
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Cuantificacion", "MainViewModel.RevelarEnExplorador", ex);
            }
        }

        /// <summary>
        /// CanScan and CanRun have the same rule. Only generation and export also require a
        /// completed scan.
        /// </summary>
        public bool CanScan => !IsProcessing;

        public bool CanRun => !IsProcessing;

        public bool CanGenerate => IsScanned && !IsProcessing;

        /// <summary>
        /// The CanExecute sources are plain getters, so the generated commands re-query them only
        /// when these notifications fire. This happens on IsProcessing and IsScanned changes.
        /// </summary>
        private void RefrescarComandos()
        {
            ScanProjectCommand.NotifyCanExecuteChanged();
            GenerateSchedulesCommand.NotifyCanExecuteChanged();
            GenerateSingleCategoryCommand.NotifyCanExecuteChanged();
            ExportToExcelCommand.NotifyCanExecuteChanged();
            ExportToCsvCommand.NotifyCanExecuteChanged();
            CreateParametersCommand.NotifyCanExecuteChanged();
            SaveSettingsCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Con filtro, sólo la disciplina elegida queda visible; sin filtro, las
        /// que tienen elementos.
        /// </summary>
        private void MostrarDisciplina(DisciplinaType? value)
        {
            // With a filter, exactly the matching card is visible, even if it has no elements.
            // Without one, cards with zero elements are hidden.
            foreach (var d in Disciplinas)
                d.IsVisible = value.HasValue ? d.Tipo == value.Value : d.TotalElementos > 0;

            OnPropertyChanged(nameof(MostrarAvisoEscaneo));
            RefrescarVistaPrevia();
        }

        private static string SanitizeFileName(string name)
        {
            // A null or empty name becomes "Proyecto".
            if (string.IsNullOrEmpty(name)) return "Proyecto";

            var invalid = Path.GetInvalidFileNameChars();
            // Each invalid character is replaced by '_', and surrounding spaces are then trimmed.
            // For example, "Obra: Norte" becomes "Obra_ Norte".
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        }

        /// <summary>
        /// Log lines go to the injected logger at Info level. This class keeps no list of log lines
        /// of its own.
        /// </summary>
        private void AddLog(string message) => _logger.Info(message);

        /// <summary>
        /// Disposing only flushes the logger. Any error from the flush is logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _logger.Flush();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Cuantificacion", "MainViewModel.Dispose", ex);
            }
        }

        /// <summary>
        /// Called by the toolkit-generated setter only when the value actually changes. It
        /// refreshes every command's enabled state.
        /// </summary>
        partial void OnIsProcessingChanged(bool value) => RefrescarComandos();

        partial void OnIsScannedChanged(bool value) => RefrescarComandos();

        /// <summary>
        /// Changing the discipline filter re-applies visibility, which also refreshes the scan
        /// notice and the header preview.
        /// </summary>
        partial void OnSelectedDisciplinaChanged(DisciplinaType? value) => MostrarDisciplina(value);

        /// <summary>
        /// PartidaHojaPrevia depends on CodigoProyecto and Partida, so either change raises it.
        /// </summary>
        partial void OnCodigoProyectoChanged(string value) => OnPropertyChanged(nameof(PartidaHojaPrevia));

        partial void OnPartidaChanged(string value) => OnPropertyChanged(nameof(PartidaHojaPrevia));

        /// <summary>
        /// FechaHojaPrevia includes the revision, so it is raised again when Revision changes.
        /// </summary>
        partial void OnRevisionChanged(string value) => OnPropertyChanged(nameof(FechaHojaPrevia));

        /// <summary>
        /// The title and the level colour both depend on the level filter and on the chosen level.
        /// </summary>
        partial void OnFiltrarPorNivelChanged(bool value) => RefrescarVistaPrevia();

        partial void OnNivelSeleccionadoChanged(string value) => RefrescarVistaPrevia();
    }
}
