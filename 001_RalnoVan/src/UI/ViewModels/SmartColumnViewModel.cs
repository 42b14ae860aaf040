/*
 * Keeps the editable plan of columns on footings for the shared column and footing editor, in feet
 * internally and centimetres in the panel. Every move, turn or section change is tried on a trial
 * column, checked against the footing outline and the other columns, and only then copied onto the
 * real one. A template column stands in when nothing is selected. Section plans for family types
 * come back later through the bridge and are cached by type and sizes. Canvas changes go on an
 * undo stack of snapshots, while pending column and footing orders are sent to the bridge in one
 * batch whose results are folded back. The `_cargando` and `_loadingFooting` flags mark refreshes
 * made by the code itself so that the bound setters do not treat them as user edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RalnoVan.Helpers.ColumnPlacer;
using RalnoVan.Localization;

namespace RalnoVan.UI.ViewModels
{
    /// <summary>
    /// Editor comun de las herramientas SmartColumn y SmartFoundation. El mismo lienzo sirve para colocar columnas y para darles su
    /// planta a las zapatas: cambian los tipos disponibles, la geometria propuesta y la orden que se envia a Revit, pero la mecanica
    /// (seleccion, arrastre, giro, deshacer, sincronizar con el modelo) es la misma.
    /// </summary>
    public sealed class SmartColumnViewModel : BaseViewModel
    {
        /// <summary>
        /// One centimetre in feet. Geometry is stored in feet, so every panel value in cm is
        /// multiplied by this on the way in and divided by it on the way out.
        /// </summary>
        private const double CmToFt = 1.0 / 30.48;
        /// <summary>
        /// Degrees to radians, used when the panel angle in degrees becomes a rotation in radians.
        /// </summary>
        private const double Grado = Math.PI / 180.0;
        /// <summary>
        /// Depth of the undo stack: once more steps than this are stored, Deshacible drops the
        /// oldest.
        /// </summary>
        private const int MaxDeshacer = 60;
        /// <summary>
        /// A 200 cm storey height in feet (about 6.56 ft), used only to choose the default top
        /// level above the footings.
        /// </summary>
        private const double AlturaPisoFt = 200 * CmToFt;
        /// <summary>
        /// Half a millimetre in feet, the tolerance TipoExistente uses when it compares a column's
        /// sizes with those of a catalog type.
        /// </summary>
        private const double ToleranciaFt = 0.5 / 304.8;

        private readonly ISmartColumnRevitBridge _bridge;
        private readonly List<ColumnSymbolInfo> _allSymbols;
        private readonly List<ColumnSymbolInfo> _foundationSymbols;
        /// <summary>
        /// True while the code itself pushes values into bound properties (RefrescarCampos,
        /// Primaria, CargarParametrosDeTipo). The setters check it so that a refresh is not applied
        /// back to the column as a user edit.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Set while a wall read is out at the bridge and cleared in its callback, so that a second
        /// read is not started before the first answers.
        /// </summary>
        private bool _leyendoMuros;
        private ColumnaDiseno? _seleccionada;
        /// <summary>
        /// Undo stack, newest step last. It holds either canvas snapshots or a single step for the
        /// last commit to Revit; see PasoDeshacer.
        /// </summary>
        private readonly List<PasoDeshacer> _deshacer = new();

        /// <summary>El lienzo debe volver a dibujarse.</summary>
        public event EventHandler? CanvasInvalidated;

        /// <summary>
        /// The order of steps matters. Symbols of the existing columns are registered before the
        /// family list is built so that their families show up. Each read column is then classified
        /// and attached to its footing, and columns whose footing is not in the list are dropped.
        /// Last, setting SelectedFamilyName with `_cargando` false picks the first type, which
        /// applies that type's section to the template, because no selection exists yet.
        /// </summary>
        public SmartColumnViewModel(
            IEnumerable<FootingData> footings,
            IReadOnlyDictionary<long, List<ColumnaLeida>> existentes,
            IEnumerable<ColumnSymbolInfo> symbols,
            IEnumerable<LevelInfo> levels,
            ISmartColumnRevitBridge bridge,
            IEnumerable<ColumnSymbolInfo>? foundationSymbols = null)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            // ToList gives the view model a list of its own, so RegistrarSimbolo can add types
            // found later (from existing columns or from commit results) without touching the
            // caller's sequence.
            var lista = symbols?.ToList() ?? throw new ArgumentNullException(nameof(symbols));
            _allSymbols = lista;
            _foundationSymbols = foundationSymbols?.ToList() ?? new List<ColumnSymbolInfo>();
            _nombresColumna = new NombresAutomaticos(_allSymbols.Select(s => s.TypeName));
            _nombresZapata = new NombresAutomaticos(_foundationSymbols.Select(s => s.TypeName));

            // Each footing gets a wrapper item that carries its columns, pending turn and pending
            // footing edit. All canvas lookups go through these items by footing id.
            Footings = new ObservableCollection<FootingItemViewModel>(footings.Select(f => new FootingItemViewModel(f)));
            FamilyNames = new ObservableCollection<string>();
            Types = new ObservableCollection<ColumnSymbolInfo>();
            ParameterNames = new ObservableCollection<string>();
            Lados = new ObservableCollection<LadoViewModel>();
            ParametrosSeccion = new ObservableCollection<ParametroSeccionViewModel>();
            // Levels are sorted by elevation. InitializeDefaultLevels relies on this, because it
            // takes the first level above a given height.
            Levels = new ObservableCollection<LevelInfo>((levels ?? Enumerable.Empty<LevelInfo>()).OrderBy(l => l.ElevationFt));
            // Pseudo-level for an automatic base: id 0 and the lowest possible elevation, so it
            // sorts first. Pedido sends its IdValue 0 as the base level.
            NivelAuto = new LevelInfo { IdValue = 0, Name = Lang.Get("SmartCol_LevelAuto"), ElevationFt = double.MinValue };
            BaseLevels = new ObservableCollection<LevelInfo>(new[] { NivelAuto }.Concat(Levels));

            // Read columns are flattened across all footings because both symbol registration and
            // default-level voting need the whole set.
            var leidas = existentes.Values.SelectMany(l => l).ToList();
            foreach (var o in leidas)
                RegistrarSimbolo(o.Simbolo);
            RefrescarFamilias();
            foreach (var o in leidas)
            {
                // A column whose footing id matches none of the loaded footings gets no owner and
                // is skipped.
                var propietario = ZapataPorId(o.Columna.ZapataId);
                if (propietario != null)
                    Incorporar(propietario, Interpretar(o));
            }

            FootingFamilyNames = new ObservableCollection<string>(_foundationSymbols
                .Select(s => s.FamilyName).Distinct(StringComparer.CurrentCultureIgnoreCase));
            FootingTypes = new ObservableCollection<ColumnSymbolInfo>();
            FootingSizeParameters = new ObservableCollection<ColumnSizeParameterViewModel>();
            FootingParameterNames = new ObservableCollection<string>();

            // Commit is enabled only when something is pending and no bridge call is in flight.
            // ContadoresCambiaron re-evaluates it.
            AplicarCommand = new RelayCommand(Aplicar, () => PendientesCount > 0 && !IsBusy);
            // Fill-empty is offered only in column mode, only when a footing without columns
            // exists, and never while busy.
            CentrarEnVaciasCommand = new RelayCommand(CentrarEnVacias, () => !IsBusy && IsColumnMode
                && Footings.Any(z => z.Columnas.Count == 0));

            InitializeDefaultLevels(leidas);
            SelectedFamilyName = FamilyNames.FirstOrDefault();
            // Registers for model changes: the bridge gets a function that returns the current
            // footing data on demand, and Sincronizar as the callback that merges what changed
            // outside the editor.
            _bridge.SeguirModelo(() => Footings.Select(f => f.Data).ToList(), Sincronizar);
        }

        /// <summary>
        /// Switching mode also changes what is highlighted in Revit, because ResaltarEnRevit sends
        /// selected column elements in column mode and selected footing ids in footing mode.
        /// </summary>
        public PlacerMode Mode
        {
            get => _mode;
            set
            {
                if (!SetProperty(ref _mode, value, nameof(Mode))) return;
                OnPropertyChanged(nameof(IsColumnMode));
                OnPropertyChanged(nameof(IsFootingMode));
                ResaltarEnRevit();
                Invalidar();
            }
        }
        public bool IsColumnMode => _mode == PlacerMode.Column;
        public bool IsFootingMode => _mode == PlacerMode.Footing;

        public ObservableCollection<FootingItemViewModel> Footings { get; }
        public ObservableCollection<string> FamilyNames { get; }
        public ObservableCollection<ColumnSymbolInfo> Types { get; }
        public ObservableCollection<string> ParameterNames { get; }
        public ObservableCollection<LadoViewModel> Lados { get; }
        public ObservableCollection<ParametroSeccionViewModel> ParametrosSeccion { get; }
        public ObservableCollection<LevelInfo> Levels { get; }
        public ObservableCollection<LevelInfo> BaseLevels { get; }
        public LevelInfo NivelAuto { get; }
        public ColumnaDiseno? Seleccionada => _seleccionada;

        /// <summary>Todas las columnas seleccionadas (pueden abarcar varias zapatas).</summary>
        public IReadOnlyList<ColumnaDiseno> Seleccion => _seleccion;

        public bool EstaSeleccionada(ColumnaDiseno columna) => _seleccion.Contains(columna);

        /// <summary>Aquello sobre lo que actuan los controles de seccion y giro: la columna activa o, si no hay, la plantilla.</summary>
        private ColumnaDiseno Activa => _seleccionada ?? _plantilla;

        /// <summary>A que columnas se aplica el control cuando el cambio es de dimensiones, no de posicion: la seleccion entera
        /// (multiseleccion) o, si no hay, la plantilla.</summary>
        private IEnumerable<ColumnaDiseno> Destinos => _seleccion.Count > 0
            ? _seleccion.ToList()
            : new List<ColumnaDiseno> { _plantilla };

        /// <summary>
        /// Title for the panel. A failed column that already exists in the model is titled as
        /// modified, because its change is still pending against a placed element, while a failed
        /// new column falls to the editing title.
        /// </summary>
        public string TituloColumna
        {
            get
            {
                if (_seleccion.Count > 1) return string.Format(CultureInfo.CurrentCulture, Lang.Get("SmartCol_NColumns"), _seleccion.Count);
                if (_seleccionada == null) return Lang.Get("SmartCol_NewColumn");
                return string.Format(CultureInfo.CurrentCulture, Lang.Get(_seleccionada.Estado switch
                {
                    EstadoColumna.Modificada => "SmartCol_ModifiedColumn",
                    EstadoColumna.Colocada or EstadoColumna.Existente => "SmartCol_ExistingColumn",
                    EstadoColumna.Fallida when _seleccionada.EnModelo => "SmartCol_ModifiedColumn",
                    _ => "SmartCol_EditingColumn",
                }), _seleccionada.Nombre);
            }
        }

        // Selector de tipo del panel: familia y sus tipos distintos.
        private string? _selectedFamilyName;
        /// <summary>
        /// Refills Types with this family's symbols, matched by name without regard to case.
        /// Outside a programmatic load, the first type is selected, which in turn applies its
        /// section to the targets. During Primaria the caller picks the type itself.
        /// </summary>
        public string? SelectedFamilyName
        {
            get => _selectedFamilyName;
            set
            {
                if (!SetProperty(ref _selectedFamilyName, value)) return;
                Types.Clear();
                foreach (var s in _allSymbols.Where(s => string.Equals(s.FamilyName, value, StringComparison.CurrentCultureIgnoreCase)))
                    Types.Add(s);
                if (!_cargando)
                    SelectedType = Types.FirstOrDefault();
            }
        }

        private ColumnSymbolInfo? _selectedType;
        /// <summary>
        /// Parameter pickers are always reloaded for the new type, even during a load, so they
        /// match what is shown. The section is applied to the targets only when the user made the
        /// change.
        /// </summary>
        public ColumnSymbolInfo? SelectedType
        {
            get => _selectedType;
            set
            {
                if (!SetProperty(ref _selectedType, value)) return;
                CargarParametrosDeTipo(value);
                // Cambio de TIPO en el panel = aplicar el tipo a la columna: su seccion propia.
                if (!_cargando && value != null)
                    AplicarSeccionDeTipo(value);
            }
        }

        private string? _selectedWidthParameter;
        /// <summary>
        /// A user choice here is stored in `_mapeoSeccion` for the shown type, keeping the current
        /// depth choice, so later section and naming lookups use it instead of the guessed mapping.
        /// </summary>
        public string? SelectedWidthParameter
        {
            get => _selectedWidthParameter;
            set
            {
                if (SetProperty(ref _selectedWidthParameter, value) && !_cargando && SelectedType != null)
                    _mapeoSeccion[SelectedType.SymbolIdValue] = (value, _selectedDepthParameter);
            }
        }

        private string? _selectedDepthParameter;
        /// <summary>
        /// Same as the width picker, keeping the current width choice alongside the new depth
        /// parameter.
        /// </summary>
        public string? SelectedDepthParameter
        {
            get => _selectedDepthParameter;
            set
            {
                if (SetProperty(ref _selectedDepthParameter, value) && !_cargando && SelectedType != null)
                    _mapeoSeccion[SelectedType.SymbolIdValue] = (_selectedWidthParameter, value);
            }
        }

        /// <summary>Cuales de sus parametros manda cada tipo: el mas largo de la cara larga, el mas corto de la corta.
        /// Se anota a mano cuando las medidas de una familia pasan por otra formula.</summary>
        private readonly Dictionary<long, (string? largo, string? corto)> _mapeoSeccion = new();
        /// <summary>
        /// Learned mapping for circular types: the parameter that sizes the circle and whether it
        /// holds the diameter (true) or the radius. Clasificar fills it when a family plan turns
        /// out to be a centred circle.
        /// </summary>
        private readonly Dictionary<long, (string nombre, bool diametro)> _mapeoCircular = new();

        /// <summary>
        /// Linear search by symbol id over the column catalog. It returns null for id 0 or for ids
        /// never registered.
        /// </summary>
        private ColumnSymbolInfo? Simbolo(long id) => _allSymbols.FirstOrDefault(s => s.SymbolIdValue == id);

        /// <summary>
        /// Adds a type found after start-up (from a read or committed column) unless one with the
        /// same id is already known. While FamilyNames is still empty, as it is during the
        /// constructor, rebuilding the list is left to the constructor's own RefrescarFamilias. A
        /// new type of the currently shown family is appended to Types directly.
        /// </summary>
        private void RegistrarSimbolo(ColumnSymbolInfo? simbolo)
        {
            if (simbolo == null || _allSymbols.Any(s => s.SymbolIdValue == simbolo.SymbolIdValue)) return;
            _allSymbols.Add(simbolo);
            // El que ya existe en el proyecto nombrado a medida: no lo pisan los siguientes (B3×20 no se vuelve B3×25).
            _nombresColumna.Usar(simbolo.TypeName);
            if (!FamilyNames.Contains(simbolo.FamilyName, StringComparer.CurrentCultureIgnoreCase))
            {
                if (FamilyNames.Count > 0) RefrescarFamilias();
            }
            else if (string.Equals(simbolo.FamilyName, _selectedFamilyName, StringComparison.CurrentCultureIgnoreCase))
                Types.Add(simbolo);
        }

        /// <summary>Familias primero en orden de nombre y, al final, las sin familia (tipos de sistema), que si solo se
        /// pusieran detras de todo quedarian escondidas.</summary>
        private void RefrescarFamilias()
        {
            // Sort key: named families first (key 0) in alphabetical order ignoring case, then the
            // unnamed ones (key 1).
            var orden = _allSymbols.Select(s => s.FamilyName).Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(n => string.IsNullOrEmpty(n) ? 1 : 0).ThenBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Only missing names are inserted, each at its sorted index clamped to the current
            // count, so existing entries and the bound selection stay put. Example: orden [A, C,
            // ""] and FamilyNames [A, ""]: C goes in at index 1, giving [A, C, ""].
            foreach (var nombre in orden.Where(n => !FamilyNames.Contains(n, StringComparer.CurrentCultureIgnoreCase)))
                FamilyNames.Insert(Math.Min(orden.IndexOf(nombre), FamilyNames.Count), nombre);
        }

        /// <summary>
        /// Only editable size parameters are offered as choices. The mapped pair is written to the
        /// backing fields and announced by hand, so the setters do not record it in `_mapeoSeccion`
        /// as a user mapping.
        /// </summary>
        private void CargarParametrosDeTipo(ColumnSymbolInfo? tipo)
        {
            ParameterNames.Clear();
            if (tipo == null) return;
            foreach (var p in tipo.SizeParameters.Where(p => !p.IsReadOnly))
                ParameterNames.Add(p.Name);
            var (a, b) = MapeoDe(tipo);
            _selectedWidthParameter = a;
            _selectedDepthParameter = b;
            OnPropertyChanged(nameof(SelectedWidthParameter));
            OnPropertyChanged(nameof(SelectedDepthParameter));
        }

        /// <summary>
        /// Stored mapping (set by hand or learned in Clasificar) wins. Otherwise SeccionesColumna
        /// guesses the long and short parameters from the type's sizes.
        /// </summary>
        private (string? largo, string? corto) MapeoDe(ColumnSymbolInfo tipo)
            => _mapeoSeccion.TryGetValue(tipo.SymbolIdValue, out var v) ? v : SeccionesColumna.ParametrosRectangulares(tipo.SizeParameters);

        private (string nombre, bool diametro)? CircularDe(ColumnSymbolInfo tipo)
            => _mapeoCircular.TryGetValue(tipo.SymbolIdValue, out var v)
                ? v
                : SeccionesColumna.ParametroCircular(tipo.SizeParameters);

        /// <summary>
        /// Finds the parameter that sizes a circle of the given radius. The stored or guessed
        /// circular mapping is tried first, then the type's values are converted from feet to cm
        /// and searched for one equal to the diameter, then for one equal to the radius. Example:
        /// radius 0.5 ft looks first for a parameter of about 30.48 cm.
        /// </summary>
        private (string nombre, bool diametro)? CircularQueMide(ColumnSymbolInfo tipo, Dictionary<string, double> valores, double radio)
        {
            if (CircularDe(tipo) is { } c) return c;
            var sizes = valores.Select(p => new ColumnSizeParameter { Name = p.Key, ValueCm = p.Value / CmToFt }).ToList();
            var diametro = SeccionesColumna.ParametroQueMide(sizes, radio * 2, null);
            if (diametro != null) return (diametro, true);
            var centro = SeccionesColumna.ParametroQueMide(sizes, radio, null);
            return centro == null ? null : (centro, false);
        }

        /// <summary>
        /// Applies the type's own section to every target. An undo step is recorded only when a
        /// real column is involved, because the template alone is not undoable. Each target gets a
        /// trial Copia with the type id, family, editable parameters and a circular or rectangular
        /// section from the type's values, and this is applied without a second undo step.
        /// </summary>
        private void AplicarSeccionDeTipo(ColumnSymbolInfo tipo)
        {
            var destinos = Destinos.ToList();
            if (destinos.Count > 1 || destinos[0] != _plantilla)
                Deshacible();
            foreach (var destino in destinos)
            {
                var cambio = destino.Copia();
                cambio.SimboloBaseId = tipo.SymbolIdValue;
                cambio.Familia = tipo.FamilyName;
                cambio.Parametros = ParametrosDe(tipo);
                // Un tipo circular no tiene "largo" ni "corto": su tamano es el diametro (o el radio).
                if (CircularDe(tipo) is { } circular)
                {
                    // For a circular type the stored size is the named parameter's value;
                    // `circular.diametro` decides whether it is halved into a radius.
                    double diametro = tipo.SizeParameters.First(p => p.Name == circular.nombre).ValueFt;
                    cambio.Forma = FormaColumna.Circular;
                    cambio.Radio = circular.diametro ? diametro / 2 : diametro;
                    cambio.Perfil.Clear();
                }
                else
                {
                    var (parametroA, parametroB) = MapeoDe(tipo);
                    cambio.Forma = FormaColumna.Rectangular;
                    // ValorFt yields null when the mapped parameter is missing or not positive,
                    // and the previous B or H is then kept.
                    cambio.B = ValorFt(tipo, parametroA) ?? cambio.B;
                    cambio.H = ValorFt(tipo, parametroB) ?? cambio.H;
                    cambio.Perfil.Clear();
                }
                // La planta del tipo la da la propia familia: si ya esta en memoria, no se lee de Revit.
                bool conocida = _secciones.TryGetValue(ClaveSeccion(tipo, cambio.Parametros), out var definida);
                if (conocida) Clasificar(tipo, cambio, definida);
                AplicarA(destino, cambio, deshacible: false);
                if (!conocida)
                    PedirSeccion(destino.Id, tipo, cambio.Parametros, deTipo: true);
            }
        }

        /// <summary>Traduce la planta que dibujo la familia a los controles de columna: si es un rectangulo o un circulo
        /// centrados, los manda el parametro que mide esas medidas; si no, la columna queda parametrica con la planta de
        /// la familia.</summary>
        private void Clasificar(ColumnSymbolInfo tipo, ColumnaDiseno cambio, IReadOnlyList<Pt2>? perfilFamilia)
        {
            // Fewer than three points is no plan, so the change keeps the circular or rectangular
            // section its caller set.
            if (perfilFamilia == null || perfilFamilia.Count < 3) return;
            // A centred circle counts as circular only if some parameter measures it. The mapping
            // found is stored, so that orders and names written later use that parameter.
            if (SeccionesColumna.EsCirculoCentrado(perfilFamilia, out var radio)
                && CircularQueMide(tipo, cambio.Parametros, radio) is { } circular)
            {
                _mapeoCircular[tipo.SymbolIdValue] = circular;
                cambio.Forma = FormaColumna.Circular;
                cambio.Radio = radio;
                cambio.Perfil.Clear();
            }
            else if (SeccionesColumna.EsRectanguloCentrado(perfilFamilia, out var ancho, out var alto)
                && MapeoRectangular(tipo, cambio.Parametros, ancho, alto) is { } mapeo)
            {
                _mapeoSeccion[tipo.SymbolIdValue] = mapeo;
                if (SelectedType == tipo) CargarParametrosDeTipo(tipo);
                cambio.Forma = FormaColumna.Rectangular;
                cambio.B = ancho;
                cambio.H = alto;
                cambio.Perfil.Clear();
            }
            else
            {
                // Any other plan, or a circle or rectangle that no parameter measures, makes the
                // column parametric with the family's plan. Espejada is passed so that a mirrored
                // column keeps a mirrored outline.
                cambio.Forma = FormaColumna.Parametrica;
                cambio.Perfil = ColumnaDiseno.DesdeFamilia(perfilFamilia, cambio.Espejada);
            }
        }

        /// <summary>Cual de los parametros actuales del tipo mide cada lado del rectangulo de la planta.</summary>
        private (string? largo, string? corto)? MapeoRectangular(ColumnSymbolInfo tipo, Dictionary<string, double> valores, double anchoFt, double altoFt)
        {
            // A parameter measures a side when its current value lies within 1 mm (1/304.8 ft) of
            // it. A null name never measures anything.
            bool Mide(string? nombre, double medida) => nombre != null && valores.TryGetValue(nombre, out double v)
                && Math.Abs(v - medida) <= 1 / 304.8;
            var (largo, corto) = MapeoDe(tipo);
            // The existing mapping is accepted in either orientation. When the short parameter
            // measures the plan's width, the pair is returned swapped so that the first entry
            // always follows the plan's width.
            if (Mide(largo, anchoFt) && Mide(corto, altoFt)) return (largo, corto);
            if (Mide(corto, anchoFt) && Mide(largo, altoFt)) return (corto, largo);
            // Fallback: the values are converted to cm and searched for a parameter per side, with
            // the first match passed in when the second is searched. Null when either side has no
            // match, which sends Clasificar on to the parametric case.
            var sizes = valores.Select(p => new ColumnSizeParameter { Name = p.Key, ValueCm = p.Value / CmToFt }).ToList();
            string? a = SeccionesColumna.ParametroQueMide(sizes, anchoFt, null);
            string? b = SeccionesColumna.ParametroQueMide(sizes, altoFt, a);
            return a == null || b == null ? null : (a, b);
        }

        /// <summary>
        /// Asks the bridge for the plan of the type with these sizes, given in cm rounded to 2
        /// decimals. `_pedidos` keeps only the latest key per column id, so when the user changes
        /// values faster than Revit answers, only the newest answer is applied. Every answer is
        /// still cached, including a null for a plan that could not be read.
        /// </summary>
        private void PedirSeccion(Guid destinoId, ColumnSymbolInfo tipo, Dictionary<string, double> parametros, bool deTipo)
        {
            string clave = ClaveSeccion(tipo, parametros);
            _pedidos[destinoId] = clave;
            var sizes = tipo.CloneParameters();
            foreach (var p in sizes.Where(p => !p.IsReadOnly))
                if (parametros.TryGetValue(p.Name, out double f)) p.ValueCm = Math.Round(f / CmToFt, 2);
            _bridge.LeerSeccion(tipo.SymbolIdValue, sizes, perfil =>
            {
                _secciones[clave] = perfil == null ? null : new List<Pt2>(perfil);
                // An answer whose key is no longer the one awaited for this column is stale: it
                // stays cached but changes nothing.
                if (!_pedidos.TryGetValue(destinoId, out var pedido) || pedido != clave) return; // respuesta vieja
                _pedidos.Remove(destinoId);
                // The target is looked up again by id, because the column may have been deleted or
                // replaced while the read was out; the template is matched by its own id.
                var destino = destinoId == _plantilla.Id ? _plantilla : Todas().FirstOrDefault(c => c.Id == destinoId);
                if (destino == null || destino.SimboloBaseId != tipo.SymbolIdValue) return; // ya no esperaba este tipo
                // Answers to a parameter edit go through AplicarParametros, which warns and
                // reverts when the plan is missing.
                if (!deTipo)
                {
                    AplicarParametros(destino, parametros, perfil);
                    return;
                }
                var cambio = destino.Copia();
                Clasificar(tipo, cambio, perfil);
                // Answers to a type change are applied only when classifying changed the shape or
                // the Firma, so that an answer matching the provisional section causes no extra
                // update.
                if (cambio.Forma != destino.Forma || cambio.Firma() != destino.Firma())
                    AplicarA(destino, cambio, deshacible: false);
            });
        }

        /// <summary>
        /// Edits one size of a parametric active column, given in cm. The new value is merged into
        /// a case-insensitive copy of its parameters. A cached plan is applied at once. Otherwise a
        /// status message is shown and the plan is requested, and the edit is applied when the
        /// answer comes in.
        /// </summary>
        private void CambiarParametro(string nombre, double cm)
        {
            if (_cargando || !EsParametrica) return;
            var tipo = Simbolo(Activa.SimboloBaseId);
            if (tipo == null) return;
            var nuevos = new Dictionary<string, double>(Activa.Parametros, StringComparer.OrdinalIgnoreCase)
            {
                [nombre] = cm * CmToFt,
            };
            // El mismo valor ya se pidio: se reusa la planta y no se lee nada en Revit.
            if (_secciones.TryGetValue(ClaveSeccion(tipo, nuevos), out var conocida))
            {
                AplicarParametros(Activa, nuevos, conocida);
            }
            else
            {
                StatusMessage = Lang.Get("SmartCol_ReadingSection");
                PedirSeccion(Activa.Id, tipo, nuevos, deTipo: false);
            }
        }

        private void AplicarParametros(ColumnaDiseno destino, Dictionary<string, double> parametros, IReadOnlyList<Pt2>? perfil)
        {
            // A null or degenerate plan means Revit could not build the section. A warning is
            // shown and the fields are refreshed from the unchanged column, so the panel shows the
            // old value again.
            if (perfil == null || perfil.Count < 3)
            {
                Aviso("SmartCol_SectionNotRead");
                RefrescarCampos();
                return;
            }
            StatusMessage = string.Empty;
            var cambio = destino.Copia();
            cambio.Parametros = parametros;
            cambio.Forma = FormaColumna.Parametrica;
            cambio.Perfil = ColumnaDiseno.DesdeFamilia(perfil, destino.Espejada);
            AplicarA(destino, cambio);
        }

        // Planta de cada (tipo, medidas) ya leida en esta sesion: null si no se pudo leer.
        private readonly Dictionary<string, List<Pt2>?> _secciones = new();
        /// <summary>
        /// Latest section key awaited per column or template id; PedirSeccion uses it to discard
        /// stale answers.
        /// </summary>
        private readonly Dictionary<Guid, string> _pedidos = new();

        /// <summary>
        /// Key made of the symbol id and the parameters sorted by name without regard to case, each
        /// value rounded to whole mm. Example: id 12 with b = 1.0 ft and h = 0.5 ft gives
        /// "12|b=305;h=152", so sizes within half a millimetre share one cached plan.
        /// </summary>
        private static string ClaveSeccion(ColumnSymbolInfo tipo, Dictionary<string, double> parametros)
            => tipo.SymbolIdValue + "|" + string.Join(";", parametros.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .Select(p => p.Key + "=" + Math.Round(p.Value * 304.8).ToString(CultureInfo.InvariantCulture)));

        /// <summary>
        /// Editable parameters of the type in feet. Names differing only in case keep the first
        /// value, and lookups on the result ignore case.
        /// </summary>
        private static Dictionary<string, double> ParametrosDe(ColumnSymbolInfo tipo)
            => tipo.SizeParameters.Where(p => !p.IsReadOnly)
                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().ValueFt, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Value in feet of the named parameter, or null when it is missing or not positive, so
        /// that callers can keep their previous size.
        /// </summary>
        private static double? ValorFt(ColumnSymbolInfo tipo, string? parametro)
        {
            double v = tipo.SizeParameters.FirstOrDefault(p => p.Name == parametro)?.ValueFt ?? 0;
            return v > 0 ? v : null;
        }

        /// <summary>
        /// Turns a column read from the model into a design. A column whose type is not in the
        /// catalog is returned as read. One with a type but no family name keeps its read geometry
        /// and only gains the type's parameters. A family column is reclassified from its family
        /// plan.
        /// </summary>
        private ColumnaDiseno Interpretar(ColumnaLeida leida)
        {
            var columna = leida.Columna;
            var tipo = Simbolo(columna.SimboloBaseId);
            if (tipo == null) return columna;
            columna.Parametros = ParametrosDe(tipo);
            if (string.IsNullOrEmpty(columna.Familia)) return columna;
            var cambio = columna.Copia();
            Clasificar(tipo, cambio, columna.PerfilFamilia());
            return cambio;
        }

        /// <summary>
        /// Attaches a column to a footing and records its model snapshot; Registrar does nothing
        /// for columns not in the model.
        /// </summary>
        private void Incorporar(FootingItemViewModel zapata, ColumnaDiseno columna)
        {
            zapata.Columnas.Add(columna);
            Registrar(columna);
        }

        /// <summary>
        /// Stores the model state of a placed column. ActualizarEstado, ActualizarNombre and the
        /// commit's undo data compare against it. A plan that does not fit the footing with zero
        /// margin (a ring or tube) is flagged in `_holgadas`, and validity for it is then judged by
        /// its centroid alone.
        /// </summary>
        private void Registrar(ColumnaDiseno columna)
        {
            if (!columna.EnModelo) return;
            _enModelo[columna.Id] = columna.Copia();
            // Si la planta no cabe holgada (anillo, tubo) se sabe una vez y el chequeo es por el centro.
            var zapata0 = ZapataDe(columna);
            if (zapata0 != null && !PlantaColumnas.Cabe(zapata0.Data.Outline, columna.ContornoMundo(), 0))
                _holgadas.Add(columna.Id);
            else
                _holgadas.Remove(columna.Id);
        }

        /// <summary>
        /// Design of each placed column as last seen in the model, by column id.
        /// </summary>
        private readonly Dictionary<Guid, ColumnaDiseno> _enModelo = new();
        /// <summary>
        /// Ids of placed columns whose outline does not fit inside the footing; EsValida and
        /// MoverSeleccion check only their centroid.
        /// </summary>
        private readonly HashSet<Guid> _holgadas = new();
        private readonly List<ColumnaDiseno> _seleccion = new();
        /// <summary>
        /// Footings selected in footing mode, in selection order; the last one is loaded for
        /// editing.
        /// </summary>
        private readonly List<FootingItemViewModel> _zapatasSel = new();

        /// <summary>
        /// A failed column drops back to Modificada if placed or Marcada (pending) if not, and its error
        /// message is cleared. A placed column is then compared with its model snapshot: the same
        /// design restores the snapshot's state, anything else is Modificada. Columns not in the
        /// model keep their state after the reset.
        /// </summary>
        private void ActualizarEstado(ColumnaDiseno columna)
        {
            if (columna.Estado == EstadoColumna.Fallida)
            {
                columna.Estado = columna.EnModelo ? EstadoColumna.Modificada : EstadoColumna.Marcada;
                columna.Mensaje = null;
            }
            if (columna.EnModelo && _enModelo.TryGetValue(columna.Id, out var original))
                columna.Estado = columna.MismoDiseno(original) ? original.Estado : EstadoColumna.Modificada;
        }

        /// <summary>Plantilla de la columna nueva: la que se propone al colocar cuando no hay seleccion.</summary>
        private readonly ColumnaDiseno _plantilla = new() { B = 30 * CmToFt, H = 30 * CmToFt, Radio = 15 * CmToFt };

        private PlacerMode _mode = PlacerMode.Column;

        private string _nombreColumna = string.Empty;
        private double _coverCm;
        private string _footingTypeName = string.Empty;
        private string _statusMessage = string.Empty;

        /// <summary>Nombre a la medida de la geometria, con los tipos de Revit de la familia reutilizados para medidas ya
        /// existentes.</summary>
        private readonly NombresAutomaticos _nombresColumna;
        /// <summary>
        /// Name generator for footing types, keyed by FirmaZapata and fed from the footing catalog.
        /// </summary>
        private readonly NombresAutomaticos _nombresZapata;

        public FormaColumna Forma => Activa.Forma;
        public bool EsRectangular => Activa.Forma == FormaColumna.Rectangular;
        public bool EsCircular => Activa.Forma == FormaColumna.Circular;
        public bool EsIrregular => Activa.Forma == FormaColumna.Irregular;
        public bool EsParametrica => Activa.Forma == FormaColumna.Parametrica;
        /// <summary>
        /// Each setter hands a change in cm to CambiarSeccion, which converts it to feet and
        /// applies it to every target with the active column's shape.
        /// </summary>
        public double AnchoCm { get => Cm(Activa.B); set => CambiarSeccion(c => c.B = value * CmToFt, value); }
        public double PeralteCm { get => Cm(Activa.H); set => CambiarSeccion(c => c.H = value * CmToFt, value); }
        public double RadioCm { get => Cm(Activa.Radio); set => CambiarSeccion(c => c.Radio = value * CmToFt, value); }

        /// <summary>Angulo de giro de la columna activa o, sin seleccion, el de la plantilla.</summary>
        private double _giroPlantilla;
        /// <summary>
        /// The getter shows the selected column's angle, or the template's, in 0-360 degrees
        /// rounded to 0.01. The setter takes an absolute angle: with no selection it only sets the
        /// template turn. Otherwise each selected column is turned by the difference from its own
        /// angle around its centre, and Validar may shift it to fit. Example: a column at 30
        /// degrees set to 90 turns by 60. Columns that cannot fit keep their angle.
        /// </summary>
        public double GiroGrados
        {
            get => Math.Round(ColocacionEnZapata.Grados0a360(_seleccionada?.AnguloRad ?? _giroPlantilla), 2);
            set
            {
                if (_cargando) return;
                double delta = value * Grado;
                if (_seleccion.Count == 0)
                {
                    _giroPlantilla = delta;
                    RefrescarCampos();
                    Invalidar();
                    return;
                }
                Deshacible();
                foreach (var columna in _seleccion)
                {
                    var zapata = ZapataDe(columna);
                    if (zapata == null) continue;
                    var cambio = columna.Copia();
                    cambio.Girar(ColocacionEnZapata.Normalizar(delta - columna.AnguloRad), columna.Centro);
                    if (Validar(zapata, cambio))
                        Copiar(cambio, columna);
                }
                TerminarGiro();
            }
        }

        /// <summary>Aplica un cambio de dimensiones a los destinos de la misma forma que la columna activa. Medidas por
        /// debajo de 1 cm se ignoran.</summary>
        private void CambiarSeccion(Action<ColumnaDiseno> cambiar, double valorCm)
        {
            if (_cargando) return;
            if (valorCm < 1)
            {
                RefrescarCampos();
                return;
            }
            var forma = Activa.Forma;
            var destinos = Destinos.Where(d => d.Forma == forma).ToList();
            if (destinos.Count > 1 || destinos[0] != _plantilla)
                Deshacible();
            foreach (var destino in destinos)
            {
                var cambio = destino.Copia();
                cambiar(cambio);
                AplicarA(destino, cambio, deshacible: false);
            }
        }

        /// <summary>Cambia la longitud de un lado del perfil irregular moviendo su vertice final sobre la misma direccion.</summary>
        private void CambiarLado(int indice, double cm)
        {
            if (_cargando || !EsIrregular) return;
            var cambio = Activa.Copia();
            int n = cambio.Perfil.Count;
            var inicio = cambio.Perfil[indice];
            var fin = cambio.Perfil[(indice + 1) % n];
            cambio.Perfil[(indice + 1) % n] = inicio + (fin - inicio).Normalized() * (cm * CmToFt);
            if (!PlantaColumnas.EsSimple(cambio.Perfil))
            {
                Aviso("SmartCol_InvalidShape");
                RefrescarCampos();
                return;
            }
            AplicarA(Activa, cambio);
        }

        /// <summary>
        /// A user-typed name is recorded for the active column's family and Firma, so later columns
        /// with the same geometry get it too. Unplaced columns that share that key are renamed at
        /// once. Placed ones keep their own names. The state is updated for real columns only.
        /// </summary>
        public string NombreColumna
        {
            get => _nombreColumna;
            set
            {
                if (!SetProperty(ref _nombreColumna, value) || _cargando) return;
                string clave = ClaveNombre(Activa);
                _nombresColumna.Registrar(clave, value);
                string nombre = value.Trim();
                Activa.Nombre = nombre;
                // Las no colocadas de la misma geometria toman el mismo nombre.
                foreach (var otra in Todas().Where(c => !c.EnModelo && ClaveNombre(c) == clave))
                    otra.Nombre = nombre;
                if (Activa != _plantilla) ActualizarEstado(Activa);
                OnPropertyChanged(nameof(TituloColumna));
                ContadoresCambiaron();
                Invalidar();
            }
        }

        /// <summary>Referencia solo informativa en campo; nunca se sube a Revit.</summary>
        public double CoverCm { get => _coverCm; set { if (SetProperty(ref _coverCm, Math.Max(0, value))) Invalidar(); } }
        /// <summary>
        /// Cover in feet for the canvas; the setter clamps the cm value at 0.
        /// </summary>
        public double CoverFt => _coverCm * CmToFt;

        private LevelInfo? _selectedBaseLevel;
        public LevelInfo? SelectedBaseLevel
        {
            get => _selectedBaseLevel;
            set => SetProperty(ref _selectedBaseLevel, value);
        }

        private LevelInfo? _selectedTopLevel;
        public LevelInfo? SelectedTopLevel
        {
            get => _selectedTopLevel;
            set
            {
                if (!SetProperty(ref _selectedTopLevel, value)) return;
                // The wall range depends on the top level, so visible walls are read again when it
                // changes.
                if (_mostrarMuros && Muros != null) LeerMuros();
            }
        }

        /// <summary>Base automatica; tope: el nivel superior mas usado por las columnas existentes o, si no, el primero a una
        /// altura de piso sobre las zapatas.</summary>
        private void InitializeDefaultLevels(IReadOnlyList<ColumnaLeida> leidas)
        {
            SelectedBaseLevel = NivelAuto;
            if (Levels.Count == 0) return;
            long comun = leidas.Where(l => l.NivelSuperiorId > 0)
                .GroupBy(l => l.NivelSuperiorId)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault();
            double cara = Footings.Count > 0 ? Footings.Max(f => f.Data.TopElevationFt) : Levels[0].ElevationFt;
            SelectedTopLevel = Levels.FirstOrDefault(l => l.IdValue == comun && l.ElevationFt > cara)
                ?? Levels.FirstOrDefault(l => l.ElevationFt >= cara + AlturaPisoFt - 0.01)
                ?? Levels.LastOrDefault();
        }

        /// <summary>
        /// The long axis is the footing's long direction turned by the template rotation, so the
        /// same template angle looks the same relative to every footing.
        /// </summary>
        private ColumnaDiseno PlantillaPara(FootingItemViewModel zapata)
        {
            var columna = _plantilla.Duplicar();
            columna.ZapataId = zapata.Id;
            columna.EjeU = zapata.Data.DirLong.Rotated(_giroPlantilla).Normalized();
            return columna;
        }

        /// <summary>
        /// Placement needs a type applied to the template and an outline with at least three
        /// points.
        /// </summary>
        private bool PlantillaLista => _plantilla.SimboloBaseId != 0 && _plantilla.ContornoLocal().Count >= 3;

        /// <summary>
        /// Preview for the canvas: a template column proposed near the point inside the footing,
        /// respecting the cover. Null until the template is ready.
        /// </summary>
        public ColumnaDiseno? Propuesta(FootingItemViewModel zapata, Pt2 punto)
            => PlantillaLista ? ColocacionEnZapata.Proponer(zapata.Data.Outline, PlantillaPara(zapata), punto, CoverFt) : null;

        /// <summary>
        /// Places the template on the footing's centre (the centroid when the outline is not
        /// rectangular) and returns it only when it fits and overlaps no other column.
        /// </summary>
        public ColumnaDiseno? Centrada(FootingItemViewModel zapata)
        {
            if (!PlantillaLista) return null;
            var columna = PlantillaPara(zapata);
            if (!(ColocacionEnZapata.Centrada(zapata.Data.Outline, CentroDe(zapata), columna) is { } centro)) return null;
            columna.Centro = centro;
            return EsValida(zapata, columna) ? columna : null;
        }

        public static Pt2 CentroDe(FootingItemViewModel zapata)
            => zapata.Data.IsRectangular ? zapata.Data.Center : PlantaColumnas.Centroide(zapata.Data.Outline.Vertices);

        public void GirarPlantilla(double deltaRad)
        {
            _giroPlantilla = ColocacionEnZapata.Normalizar(_giroPlantilla + deltaRad);
            if (_seleccionada == null) RefrescarCampos();
            Invalidar();
        }

        /// <summary>
        /// Valid means inside the outline (or, for flagged columns, centroid inside with 0.0001 ft
        /// tolerance) and overlapping no other column of the footing. Columns are compared by Id,
        /// so a trial Copia of a column is not tested against the original it stands for.
        /// </summary>
        public bool EsValida(FootingItemViewModel zapata, ColumnaDiseno columna)
        {
            var contorno = columna.ContornoMundo();
            bool dentro = _holgadas.Contains(columna.Id)
                ? zapata.Data.Outline.Contains(PlantaColumnas.Centroide(contorno), 0.0001)
                : PlantaColumnas.Cabe(zapata.Data.Outline, contorno, 0);
            if (!dentro) return false;
            return zapata.Columnas.Where(o => o.Id != columna.Id)
                .All(o => !PlantaColumnas.SePisan(contorno, o.ContornoMundo()));
        }

        /// <summary>Si no cabe donde esta, se intenta meterla dentro de la zapata; la prueba queda con el centro ajustado.</summary>
        private bool Validar(FootingItemViewModel zapata, ColumnaDiseno prueba)
        {
            if (EsValida(zapata, prueba)) return true;
            if (!(PlantaColumnas.AjustarDentro(zapata.Data.Outline, prueba, 0) is { } ajustado)) return false;
            prueba.Centro = ajustado;
            return EsValida(zapata, prueba);
        }

        /// <summary>
        /// Invalid placements are ignored. Otherwise an undo step is taken, a name is generated,
        /// and the new column becomes the only selection.
        /// </summary>
        public void Agregar(FootingItemViewModel zapata, ColumnaDiseno columna)
        {
            if (!EsValida(zapata, columna)) return;
            Deshacible();
            ActualizarNombre(columna);
            zapata.Columnas.Add(columna);
            Seleccionar(columna);
            ContadoresCambiaron();
        }

        public void CentrarEnZapata(ColumnaDiseno columna)
        {
            var zapata = ZapataDe(columna);
            if (zapata == null) return;
            var prueba = columna.Copia();
            var centroide = PlantaColumnas.Centroide(prueba.ContornoLocal());
            // The column centre is offset by the outline's local centroid, turned into world axes,
            // so that the plan's centroid lands on the footing centre even when the outline is not
            // centred on its origin.
            prueba.Centro = CentroDe(zapata) - (prueba.EjeU * centroide.X + prueba.EjeV * centroide.Y);
            if (!EsValida(zapata, prueba)) return;
            columna.Centro = prueba.Centro;
            ActualizarEstado(columna);
            ContadoresCambiaron();
            RefrescarCampos();
            Invalidar();
        }

        public RelayCommand CentrarEnVaciasCommand { get; }

        /// <summary>
        /// Places a centred template column on every footing that has none, as one undo step.
        /// Footings where the centred column does not fit are skipped, and the count actually
        /// placed is reported.
        /// </summary>
        private void CentrarEnVacias()
        {
            var vacias = Footings.Where(z => z.Columnas.Count == 0).ToList();
            if (vacias.Count == 0 || !PlantillaLista) return;
            Deshacible();
            int puestas = 0;
            foreach (var zapata in vacias)
            {
                var columna = Centrada(zapata);
                if (columna == null) continue;
                ActualizarNombre(columna);
                zapata.Columnas.Add(columna);
                puestas++;
            }
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Lang.Get("SmartCol_FilledN"), puestas);
            ContadoresCambiaron();
            Invalidar();
        }

        /// <summary>
        /// Selecting the column that is already the only selection does nothing, which avoids
        /// reloading the panel and re-highlighting in Revit. Null clears the selection, and
        /// Primaria then copies the last active section into the template.
        /// </summary>
        public void Seleccionar(ColumnaDiseno? columna)
        {
            if (_seleccion.Count == (columna == null ? 0 : 1) && _seleccionada == columna) return;
            _seleccion.Clear();
            if (columna != null) _seleccion.Add(columna);
            Primaria(columna);
        }

        /// <summary>
        /// Toggles one column in a multi-selection. After a removal the last remaining column
        /// becomes active, or none.
        /// </summary>
        public void AlternarSeleccion(ColumnaDiseno columna)
        {
            if (_seleccion.Remove(columna))
            {
                Primaria(_seleccion.LastOrDefault());
                return;
            }
            _seleccion.Add(columna);
            Primaria(columna);
        }

        /// <summary>
        /// Adds the columns to the selection, or replaces it, without duplicates; the last one
        /// becomes active.
        /// </summary>
        public void SeleccionarVarias(IEnumerable<ColumnaDiseno> columnas, bool agregar)
        {
            if (!agregar) _seleccion.Clear();
            foreach (var columna in columnas)
                if (!_seleccion.Contains(columna)) _seleccion.Add(columna);
            Primaria(_seleccion.LastOrDefault());
        }

        public void SeleccionarTodo()
        {
            if (IsColumnMode) SeleccionarVarias(Todas(), false);
            else SeleccionarZapatas(Footings, false);
        }

        /// <summary>Fija la columna activa y carga su tipo en el panel. Al quedar sin seleccion, la ultima activa pasa a ser
        /// la plantilla de las nuevas.</summary>
        private void Primaria(ColumnaDiseno? columna)
        {
            var anterior = _seleccionada;
            if (columna == null && anterior != null) CopiarAPlantilla(anterior);
            _seleccionada = columna;
            var tipo = columna != null ? Simbolo(columna.SimboloBaseId) : Simbolo(_plantilla.SimboloBaseId);
            if (tipo != null)
            {
                _cargando = true;
                SelectedFamilyName = tipo.FamilyName;
                SelectedType = Types.FirstOrDefault(t => t.SymbolIdValue == tipo.SymbolIdValue) ?? tipo;
                _cargando = false;
            }
            OnPropertyChanged(nameof(Seleccionada));
            OnPropertyChanged(nameof(HaySeleccion));
            RefrescarCampos();
            ResaltarEnRevit();
            Invalidar();
        }

        public bool HaySeleccion => _seleccion.Count > 0;

        /// <summary>
        /// Copies section, type and name into the template, but not position or rotation. Columns
        /// without a type id are not copied.
        /// </summary>
        private void CopiarAPlantilla(ColumnaDiseno origen)
        {
            // Una planta espejada sin simetria no sirve de plantilla.
            if (origen.Espejada && (origen.Forma == FormaColumna.Irregular || origen.Forma == FormaColumna.Parametrica)) return;
            if (origen.SimboloBaseId == 0) return;
            _plantilla.Forma = origen.Forma;
            _plantilla.B = origen.B;
            _plantilla.H = origen.H;
            _plantilla.Radio = origen.Radio;
            _plantilla.Perfil = new List<Pt2>(origen.Perfil);
            _plantilla.Parametros = new Dictionary<string, double>(origen.Parametros, StringComparer.OrdinalIgnoreCase);
            _plantilla.SimboloBaseId = origen.SimboloBaseId;
            _plantilla.Familia = origen.Familia;
            _plantilla.Nombre = origen.Nombre;
        }

        private void ResaltarEnRevit()
        {
            // Unplaced columns have no element in Revit, so only placed ones are highlighted.
            var ids = IsColumnMode
                ? _seleccion.Where(c => c.EnModelo).Select(c => c.ElementoId).ToList()
                : _zapatasSel.Select(z => z.Id).ToList();
            _bridge.Seleccionar(ids);
        }

        /// <summary>
        /// Unplaced selected columns are removed from the canvas as one undo step. Placed ones are
        /// deleted from the model through the bridge and leave the canvas only when the callback
        /// reports them deleted; that deletion is not on the canvas undo stack.
        /// </summary>
        public void Borrar()
        {
            if (_seleccion.Count == 0 || IsBusy) return;
            var pendientes = _seleccion.Where(c => !c.EnModelo).ToList();
            var colocadas = _seleccion.Where(c => c.EnModelo).Select(c => c.ElementoId).ToList();
            if (pendientes.Count > 0) { Deshacible(); foreach (var c in pendientes) ZapataDe(c)?.Columnas.Remove(c); }
            Seleccionar(null);
            ContadoresCambiaron(); Invalidar();
            if (colocadas.Count > 0) BorrarDelModelo(colocadas, "SmartCol_DeletedFromModel");
        }

        /// <summary>
        /// Called when a drag begins, so a whole move, reshape or turn drag is one undo step.
        /// Mover, MoverSeleccion, ProbarGeometria and GirarSeleccion record none.
        /// </summary>
        public void IniciarCambio() => Deshacible();

        /// <summary>
        /// Live move of one column: the trial may be pushed inside the outline by Validar. State
        /// and fields are updated later, by TerminarMovimiento.
        /// </summary>
        public bool Mover(ColumnaDiseno columna, Pt2 centro)
        {
            var zapata = ZapataDe(columna);
            if (zapata == null) return false;
            var prueba = columna.Copia();
            prueba.Centro = centro;
            if (!Validar(zapata, prueba)) return false;
            columna.Centro = prueba.Centro;
            Invalidar();
            return true;
        }

        /// <summary>Mueve todas las columnas seleccionadas por el mismo delta; no se mueve nada si alguna no cabe.</summary>
        public bool MoverSeleccion(Pt2 delta, IReadOnlyDictionary<Guid, Pt2> origenes)
        {
            var movimientos = new List<(ColumnaDiseno columna, Pt2 centro)>();
            foreach (var columna in _seleccion)
            {
                if (!origenes.TryGetValue(columna.Id, out var inicio)) continue;
                var zapata = ZapataDe(columna);
                if (zapata == null) continue;
                var propuesta = columna.Copia();
                propuesta.Centro = inicio + delta;
                // Solo se compara con las que no se mueven: las seleccionadas se desplazan juntas.
                var otras = zapata.Columnas.Where(o => !_seleccion.Contains(o)).ToList();
                var contorno = propuesta.ContornoMundo();
                bool dentro = _holgadas.Contains(propuesta.Id)
                    ? zapata.Data.Outline.Contains(PlantaColumnas.Centroide(contorno), 0.0001)
                    : PlantaColumnas.Cabe(zapata.Data.Outline, contorno, 0);
                if (!dentro || otras.Any(o => PlantaColumnas.SePisan(contorno, o.ContornoMundo())))
                    return false;
                movimientos.Add((columna, propuesta.Centro));
            }
            foreach (var (columna, centro) in movimientos)
                columna.Centro = centro;
            Invalidar();
            return true;
        }

        public void TerminarMovimiento()
        {
            foreach (var columna in _seleccion)
                ActualizarEstado(columna);
            ContadoresCambiaron();
            RefrescarCampos();
            Invalidar();
        }

        /// <summary>
        /// Live reshape from the canvas. An irregular plan must stay simple, and the trial must fit
        /// and not overlap before it is copied in. Naming and state wait for TerminarCambio.
        /// </summary>
        public bool ProbarGeometria(ColumnaDiseno columna, ColumnaDiseno cambio)
        {
            var zapata = ZapataDe(columna);
            if (zapata == null) return false;
            if (cambio.Forma == FormaColumna.Irregular && !PlantaColumnas.EsSimple(cambio.Perfil))
                return false;
            if (!EsValida(zapata, cambio))
                return false;
            Copiar(cambio, columna);
            Invalidar();
            return true;
        }

        public void TerminarCambio(ColumnaDiseno columna)
        {
            // The plan is re-centred before naming and state, so that Firma and the model
            // comparison see the final outline.
            columna.RecentrarPerfil();
            ActualizarNombre(columna);
            ActualizarEstado(columna);
            ContadoresCambiaron();
            RefrescarCampos();
            Invalidar();
        }

        /// <summary>Gira las columnas seleccionadas desde su estado original alrededor de su centro; las que no caben se
        /// quedan como estaban. Devuelve si alguna se giro.</summary>
        public bool GirarSeleccion(double deltaRad, IReadOnlyDictionary<Guid, ColumnaDiseno> originales)
        {
            bool alguna = false;
            foreach (var columna in _seleccion)
            {
                if (!originales.TryGetValue(columna.Id, out var original)) continue;
                var zapata = ZapataDe(columna);
                if (zapata == null) continue;
                var prueba = original.Copia();
                prueba.Girar(deltaRad, original.Centro);
                if (!Validar(zapata, prueba)) continue;
                columna.Centro = prueba.Centro;
                columna.EjeU = prueba.EjeU;
                alguna = true;
            }
            Invalidar();
            return alguna;
        }

        public void TerminarGiro()
        {
            foreach (var columna in _seleccion)
                ActualizarEstado(columna);
            ContadoresCambiaron();
            RefrescarCampos();
            Invalidar();
        }

        /// <summary>
        /// A 90 degree turn: with no selection it turns the template only. Otherwise it is one undo
        /// step using the current poses as originals.
        /// </summary>
        public void Girar90()
        {
            if (_seleccion.Count == 0)
            {
                GirarPlantilla(Math.PI / 2);
                return;
            }
            Deshacible();
            GirarSeleccion(Math.PI / 2, _seleccion.ToDictionary(c => c.Id, c => c.Copia()));
            TerminarGiro();
        }

        /// <summary>Deshace el ultimo paso. Los pasos del lienzo restauran la instantanea; los que ya llegaron a Revit
        /// borran lo colocado y devuelven las columnas actualizadas a como estaban.</summary>
        public bool Deshacer()
        {
            if (IsBusy) return false;
            string actual = Huella(Todas());
            // Los pasos que no cambiarian nada a la vista se descartan.
            while (_deshacer.Count > 0
                && _deshacer[_deshacer.Count - 1] is { EnModelo: false, Columnas: { } columnas } ultimo
                && Huella(columnas) == actual
                && MismosGiros(ultimo.Giros))
                _deshacer.RemoveAt(_deshacer.Count - 1);
            if (_deshacer.Count == 0) return false;
            var paso = _deshacer[_deshacer.Count - 1];
            _deshacer.RemoveAt(_deshacer.Count - 1);
            if (!paso.EnModelo)
            {
                Restaurar(paso);
                return true;
            }
            var borrar = (paso.Colocadas ?? new List<long>())
                .Where(id => Todas().Any(c => c.ElementoId == id)).ToList();
            var restaurar = paso.Restaurar ?? new List<ColumnaDiseno>();
            var pedidos = restaurar
                .Where(o => Todas().Any(c => c.Id == o.Id && c.EnModelo))
                .Select(o =>
                {
                    var zapata = ZapataPorId(o.ZapataId);
                    return zapata != null ? Pedido(zapata, o) : null;
                })
                .OfType<ColumnPlacementOrder>()
                .ToList();
            // The step is already popped, so the recursive call moves on to the next step down.
            if (borrar.Count == 0 && pedidos.Count == 0) return Deshacer();
            var originales = restaurar.ToDictionary(o => o.Id);
            IsBusy = true;
            ContadoresCambiaron();
            // No footing orders are sent, only column restores and deletions. In the callback,
            // deleted elements leave the canvas, and each successful restore copies the stored
            // design and state back and refreshes the model snapshot.
            _bridge.Aplicar(Array.Empty<FootingEditOrder>(), pedidos, borrar, r =>
            {
                IsBusy = false;
                QuitarDelLienzo(new HashSet<long>(r.Borradas));
                foreach (var outcome in r.Columnas.Where(o => o.Success))
                {
                    var columna = Todas().FirstOrDefault(c => c.Id == outcome.ColumnaId);
                    if (columna == null || !originales.TryGetValue(outcome.ColumnaId, out var original)) continue;
                    Copiar(original, columna);
                    columna.Estado = original.Estado;
                    Registrar(columna);
                }
                StatusMessage = string.Format(CultureInfo.CurrentCulture, Lang.Get("SmartCol_UndonePlacement"),
                    r.Borradas.Count + r.Columnas.Count(o => o.Success));
                ContadoresCambiaron();
                RefrescarCampos();
                Invalidar();
            });
            return true;
        }

        /// <summary>Cancela el cambio en curso del lienzo (nunca uno ya enviado a Revit).</summary>
        public void CancelarCambio()
        {
            if (_deshacer.Count == 0 || _deshacer[_deshacer.Count - 1].EnModelo) return;
            var paso = _deshacer[_deshacer.Count - 1];
            _deshacer.RemoveAt(_deshacer.Count - 1);
            Restaurar(paso);
        }

        /// <summary>
        /// All unplaced columns are removed and recreated from the snapshot. Placed columns are
        /// overwritten in place, keeping their object identity, and placed columns absent from the
        /// snapshot are left untouched. Pending footing turns are restored, with 0 for footings the
        /// step did not store. The selection is cleared.
        /// </summary>
        private void Restaurar(PasoDeshacer paso)
        {
            var columnas = paso.Columnas ?? new List<ColumnaDiseno>();
            var porId = columnas.ToDictionary(c => c.Id);
            foreach (var zapata in Footings)
            {
                zapata.Columnas.RemoveAll(c => !c.EnModelo);
                foreach (var columna in zapata.Columnas)
                {
                    if (!porId.TryGetValue(columna.Id, out var guardada)) continue;
                    Copiar(guardada, columna);
                    columna.Estado = guardada.Estado;
                    columna.Mensaje = guardada.Mensaje;
                }
            }
            foreach (var nueva in columnas.Where(c => !c.EnModelo))
                ZapataPorId(nueva.ZapataId)?.Columnas.Add(nueva.Copia());
            if (paso.Giros != null)
            {
                foreach (var zapata in Footings)
                    zapata.GiroPendienteRad = paso.Giros.TryGetValue(zapata.Id, out double giro) ? giro : 0;
            }
            _seleccion.Clear();
            _seleccionada = null;
            OnPropertyChanged(nameof(Seleccionada));
            OnPropertyChanged(nameof(HaySeleccion));
            ContadoresCambiaron();
            RefrescarCampos();
            Invalidar();
        }

        /// <summary>
        /// Snapshot of every column plus the nonzero pending footing turns. Once the stack exceeds
        /// 60 steps the oldest is dropped.
        /// </summary>
        private void Deshacible()
        {
            _deshacer.Add(new PasoDeshacer
            {
                Columnas = Todas().Select(c => c.Copia()).ToList(),
                Giros = Footings.Where(z => z.TieneGiro).ToDictionary(z => z.Id, z => z.GiroPendienteRad),
            });
            if (_deshacer.Count > MaxDeshacer) _deshacer.RemoveAt(0);
        }

        /// <summary>
        /// True when every footing's pending turn equals the stored one within 1e-9 rad, a missing
        /// entry counting as 0.
        /// </summary>
        private bool MismosGiros(Dictionary<long, double>? giros)
            => Footings.All(z => Math.Abs(z.GiroPendienteRad
                - (giros != null && giros.TryGetValue(z.Id, out double giro) ? giro : 0)) < 1e-9);

        /// <summary>
        /// Fingerprint for comparing canvas states: id, state, Firma, name and type per column,
        /// centre in whole mm and axis to 4 decimals. Column order is part of the fingerprint.
        /// </summary>
        private static string Huella(IEnumerable<ColumnaDiseno> columnas)
            => string.Join("/", columnas.Select(c => string.Join("|", new object?[]
            {
                c.Id, c.Estado, c.Firma(), c.Nombre, c.SimboloBaseId,
                Math.Round(c.Centro.X * 304.8), Math.Round(c.Centro.Y * 304.8),
                Math.Round(c.EjeU.X, 4), Math.Round(c.EjeU.Y, 4),
            })));

        /// <summary>
        /// For real columns the change is validated first (it may be shifted inside). On failure
        /// the warning is overlap when the outline alone would fit, and no-fit otherwise, and
        /// nothing is copied. The template skips validation and undo. After copying, the name is
        /// regenerated and, for real columns, the state.
        /// </summary>
        private void AplicarA(ColumnaDiseno destino, ColumnaDiseno cambio, bool deshacible = true)
        {
            if (destino != _plantilla)
            {
                var zapata = ZapataDe(destino);
                if (zapata == null) return;
                if (!Validar(zapata, cambio))
                {
                    Aviso(PlantaColumnas.Cabe(zapata.Data.Outline, cambio.ContornoMundo(), 0) ? "SmartCol_Overlaps" : "SmartCol_DoesNotFit");
                    RefrescarCampos();
                    return;
                }
                if (deshacible) Deshacible();
            }
            Copiar(cambio, destino);
            ActualizarNombre(destino);
            if (destino != _plantilla) ActualizarEstado(destino);
            ContadoresCambiaron();
            RefrescarCampos();
            Invalidar();
        }

        /// <summary>
        /// Copies the design only: Id, ZapataId, ElementoId, Estado and Mensaje stay, so callers
        /// that restore set the state themselves.
        /// </summary>
        private static void Copiar(ColumnaDiseno origen, ColumnaDiseno destino)
        {
            destino.Forma = origen.Forma;
            destino.Centro = origen.Centro;
            destino.EjeU = origen.EjeU;
            destino.B = origen.B;
            destino.H = origen.H;
            destino.Radio = origen.Radio;
            destino.Perfil = new List<Pt2>(origen.Perfil);
            destino.SimboloBaseId = origen.SimboloBaseId;
            destino.Familia = origen.Familia;
            destino.Nombre = origen.Nombre;
            destino.Espejada = origen.Espejada;
            destino.Parametros = new Dictionary<string, double>(origen.Parametros, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Columns with the same family and Firma share a generated name.
        /// </summary>
        private static string ClaveNombre(ColumnaDiseno columna) => columna.Familia + "|" + columna.Firma();

        /// <summary>Una colocada sin cambios de geometria ni tipo conserva su nombre; el resto toma el de un tipo existente
        /// con esas medidas, el patron de nombres de la familia o uno armado con las medidas.</summary>
        private void ActualizarNombre(ColumnaDiseno columna)
        {
            if (columna.EnModelo && _enModelo.TryGetValue(columna.Id, out var original)
                && original.Firma() == columna.Firma() && original.SimboloBaseId == columna.SimboloBaseId)
                columna.Nombre = original.Nombre;
            else
                columna.Nombre = _nombresColumna.Para(ClaveNombre(columna), TipoExistente(columna),
                    () => NombrePorPatron(columna) ?? NombrePorMedidas(columna));
        }

        /// <summary>
        /// Name of the first type in the column's family whose sizes match it within half a mm.
        /// Irregular plans never match. Parametric columns need every editable parameter to match,
        /// circular ones the radius or diameter, and rectangular ones B and H in the mapped
        /// orientation only.
        /// </summary>
        private string? TipoExistente(ColumnaDiseno columna)
        {
            if (columna.Forma == FormaColumna.Irregular) return null;
            var tipos = _allSymbols
                .Where(s => string.Equals(s.FamilyName, columna.Familia, StringComparison.CurrentCultureIgnoreCase))
                .ToList();
            if (columna.Forma == FormaColumna.Parametrica)
                return tipos.FirstOrDefault(s => s.SizeParameters.Where(p => !p.IsReadOnly).All(p =>
                    columna.Parametros.TryGetValue(p.Name, out double v) && Math.Abs(p.ValueFt - v) <= ToleranciaFt))?.TypeName;
            foreach (var tipo in tipos)
            {
                if (columna.Forma == FormaColumna.Circular)
                {
                    if (!(CircularDe(tipo) is { } circular)) continue;
                    var parametro = tipo.SizeParameters.FirstOrDefault(p => p.Name == circular.nombre);
                    if (parametro == null) continue;
                    double radio = circular.diametro ? parametro.ValueFt / 2 : parametro.ValueFt;
                    if (Math.Abs(radio - columna.Radio) <= ToleranciaFt) return tipo.TypeName;
                }
                else
                {
                    var (largo, corto) = MapeoDe(tipo);
                    if (ValorFt(tipo, largo) is double b && ValorFt(tipo, corto) is double h
                        && Math.Abs(b - columna.B) <= ToleranciaFt && Math.Abs(h - columna.H) <= ToleranciaFt)
                        return tipo.TypeName;
                }
            }
            return null;
        }

        /// <summary>
        /// New size values for the column keyed by the type's own parameter names: the mapped pair
        /// for rectangles, the circle parameter (doubled when it holds a diameter) for circles, all
        /// parameters for parametric plans. Empty for irregular plans.
        /// </summary>
        private Dictionary<string, double> ValoresNuevos(ColumnaDiseno columna, ColumnSymbolInfo tipo)
        {
            var valores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            switch (columna.Forma)
            {
                case FormaColumna.Rectangular:
                    var (largo, corto) = MapeoDe(tipo);
                    if (largo != null) valores[largo] = columna.B;
                    if (corto != null) valores[corto] = columna.H;
                    break;
                case FormaColumna.Circular:
                    if (CircularDe(tipo) is { } circular)
                        valores[circular.nombre] = circular.diametro ? columna.Radio * 2 : columna.Radio;
                    break;
                case FormaColumna.Parametrica:
                    foreach (var p in columna.Parametros)
                        valores[p.Key] = p.Value;
                    break;
            }
            return valores;
        }

        /// <summary>Nombre que sigue el patron de los tipos de la familia: cada numero del nombre se reemplaza por la nueva
        /// medida del parametro que representa (en cm, mm o m). Si algun numero podia venir de varios parametros, se prefiere
        /// otro tipo sin ambiguedad.</summary>
        private string? NombrePorPatron(ColumnaDiseno columna)
        {
            if (columna.Forma == FormaColumna.Irregular) return null;
            var tipos = _allSymbols
                .Where(s => string.Equals(s.FamilyName, columna.Familia, StringComparison.CurrentCultureIgnoreCase))
                .OrderByDescending(s => s.SymbolIdValue == columna.SimboloBaseId)
                .ToList();
            string? dudoso = null;
            foreach (var tipo in tipos)
            {
                var numeros = Numero.Matches(tipo.TypeName).Cast<Match>().ToList();
                if (numeros.Count == 0) continue;
                var nuevos = ValoresNuevos(columna, tipo);
                var reemplazos = new List<(Match numero, string texto)>();
                var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool ambiguo = false;
                foreach (var numero in numeros)
                {
                    // A number that will not parse ends the scan, and the count check below then
                    // skips this type.
                    if (!double.TryParse(numero.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double valor))
                        break;
                    var candidatos = tipo.SizeParameters
                        .Where(p => !p.IsReadOnly && nuevos.ContainsKey(p.Name))
                        .Select(p => (parametro: p, factor: Factor(p.ValueCm, valor)))
                        .Where(x => x.factor > 0)
                        .ToList();
                    if (candidatos.Count == 0) break;
                    ambiguo |= candidatos.Count > 1;
                    // Prefers a parameter not already used for an earlier number, so "30x30" maps
                    // to two different parameters when it can.
                    var elegido = candidatos.FirstOrDefault(x => !usados.Contains(x.parametro.Name));
                    if (elegido.parametro == null) elegido = candidatos[0];
                    usados.Add(elegido.parametro.Name);
                    // New value in cm scaled to the unit the name used. Example: "0.30" matched at
                    // factor 0.01, new size 35 cm, written "0.35".
                    double medida = nuevos[elegido.parametro.Name] / CmToFt * elegido.factor;
                    bool conDecimales = numero.Value.Contains('.') || numero.Value.Contains(',');
                    // Written as a whole number unless the original number had a decimal mark or
                    // the new value is not whole within 0.01. Metre values get two decimals, and a
                    // comma mark is kept.
                    string texto = conDecimales || Math.Abs(medida - Math.Round(medida)) > 0.01
                        ? medida.ToString(elegido.factor < 1 ? "0.00" : "0.#", CultureInfo.InvariantCulture)
                        : Math.Round(medida).ToString("0", CultureInfo.InvariantCulture);
                    if (numero.Value.Contains(',')) texto = texto.Replace('.', ',');
                    reemplazos.Add((numero, texto));
                }
                if (reemplazos.Count != numeros.Count) continue;
                string nombre = tipo.TypeName;
                // Replaced from the last match to the first, so earlier indexes stay valid as
                // lengths change.
                foreach (var (numero, texto) in reemplazos.OrderByDescending(r => r.numero.Index))
                    nombre = nombre.Substring(0, numero.Index) + texto + nombre.Substring(numero.Index + numero.Length);
                if (!ambiguo) return nombre;
                dudoso ??= nombre;
            }
            return dudoso;
        }

        /// <summary>Escala con la que un valor en cm aparece escrito en el nombre (cm, mm o m); 0 si no coincide.</summary>
        private static double Factor(double cm, double numero)
        {
            foreach (double factor in new[] { 1d, 10d, 0.01 })
                if (Math.Abs(cm * factor - numero) <= Math.Max(0.051, numero * 0.002)) return factor;
            return 0;
        }

        /// <summary>
        /// Size-based fallback name. Examples: 30 x 30 cm gives "COL-30x30", a 15 cm radius gives
        /// "COL-D30", an irregular plan uses the square root of its area, and a parametric one
        /// joins its first four parameters sorted by name.
        /// </summary>
        private static string NombrePorMedidas(ColumnaDiseno columna)
        {
            switch (columna.Forma)
            {
                case FormaColumna.Circular:
                    return "COL-D" + Medida(columna.Radio * 2);
                case FormaColumna.Irregular:
                    return "COL-IRR-" + Medida(Math.Sqrt(PlantaColumnas.Area(columna.Perfil)));
                case FormaColumna.Parametrica:
                    return "COL-" + string.Join("x", columna.Parametros
                        .OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                        .Take(4)
                        .Select(p => Medida(p.Value)));
                default:
                    return "COL-" + Medida(columna.B) + "x" + Medida(columna.H);
            }
        }

        /// <summary>
        /// Feet to cm rounded to 0.1; a trailing ".0" is dropped.
        /// </summary>
        private static string Medida(double ft) => Math.Round(ft / CmToFt, 1).ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// Pushes the active column into the panel under `_cargando`, so bindings that write back
        /// do not act as edits. Side and parameter view models are rebuilt only when their count or
        /// names change; otherwise their values are updated in place.
        /// </summary>
        private void RefrescarCampos()
        {
            _cargando = true;
            _nombreColumna = Activa.Nombre;
            if (EsIrregular)
            {
                var perfil = Activa.Perfil;
                if (Lados.Count != perfil.Count)
                {
                    Lados.Clear();
                    for (int i = 0; i < perfil.Count; i++)
                        Lados.Add(new LadoViewModel(i, Cm(perfil[i].DistanceTo(perfil[(i + 1) % perfil.Count])), CambiarLado));
                }
                else
                {
                    for (int i = 0; i < perfil.Count; i++)
                        Lados[i].Poner(Cm(perfil[i].DistanceTo(perfil[(i + 1) % perfil.Count])));
                }
            }
            else if (Lados.Count > 0)
            {
                Lados.Clear();
            }
            if (EsParametrica)
            {
                var nombres = Activa.Parametros.Keys.OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase).ToList();
                if (!ParametrosSeccion.Select(p => p.Nombre).SequenceEqual(nombres))
                {
                    ParametrosSeccion.Clear();
                    foreach (var nombre in nombres)
                        ParametrosSeccion.Add(new ParametroSeccionViewModel(nombre, Cm(Activa.Parametros[nombre]), CambiarParametro));
                }
                else
                {
                    foreach (var parametro in ParametrosSeccion)
                        parametro.Poner(Cm(Activa.Parametros[parametro.Nombre]));
                }
            }
            else if (ParametrosSeccion.Count > 0)
            {
                ParametrosSeccion.Clear();
            }
            foreach (var propiedad in new[]
            {
                nameof(Forma), nameof(EsRectangular), nameof(EsCircular), nameof(EsIrregular), nameof(EsParametrica),
                nameof(AnchoCm), nameof(PeralteCm), nameof(RadioCm), nameof(GiroGrados), nameof(NombreColumna),
                nameof(TituloColumna), nameof(HaySeleccion),
            })
                OnPropertyChanged(propiedad);
            _cargando = false;
        }

        /// <summary>
        /// Feet to cm rounded to 0.1 for display.
        /// </summary>
        private static double Cm(double ft) => Math.Round(ft / CmToFt, 1);

        private IEnumerable<ColumnaDiseno> Todas() => Footings.SelectMany(z => z.Columnas);

        private FootingItemViewModel? ZapataDe(ColumnaDiseno columna) => ZapataPorId(columna.ZapataId);

        private FootingItemViewModel? ZapataPorId(long id) => Footings.FirstOrDefault(z => z.Id == id);

        /// <summary>
        /// Pending columns plus footings with any staged change.
        /// </summary>
        public int PendientesCount => Todas().Count(c => c.Pendiente) + Footings.Count(f => f.TieneCambios);

        public string ProgressText => string.Format(CultureInfo.CurrentCulture, Lang.Get("SmartCol_Progress"),
            Todas().Count(c => c.EnModelo), PendientesCount);

        public string CommitButtonText => PendientesCount > 0
            ? string.Format(CultureInfo.CurrentCulture, Lang.Get("SmartCol_CommitN"), PendientesCount)
            : Lang.Get("SmartCol_Commit");

        public RelayCommand AplicarCommand { get; }

        /// <summary>
        /// Sends staged footing edits and orders for pending columns. Columns that Pedido cannot
        /// describe (type unknown and plan not irregular) are left out of this commit. The model
        /// design of columns about to be updated is taken first, so the commit's undo step can send
        /// it back.
        /// </summary>
        private void Aplicar()
        {
            var zapatas = Footings.Where(f => f.TieneCambios).Select(OrdenZapata).ToList();
            var pedidos = Footings
                .SelectMany(z => z.Columnas.Where(c => c.Pendiente).Select(c => Pedido(z, c)))
                .OfType<ColumnPlacementOrder>()
                .ToList();
            if (zapatas.Count == 0 && pedidos.Count == 0) return;
            // Lo que habia en el modelo antes de actualizar, para poder deshacerlo despues.
            var antes = pedidos.Where(o => o.EsActualizacion && _enModelo.ContainsKey(o.ColumnaId))
                .Select(o => _enModelo[o.ColumnaId].Copia())
                .ToList();
            IsBusy = true;
            StatusMessage = Lang.Get("SmartCol_Placing");
            ContadoresCambiaron();
            _bridge.Aplicar(zapatas, pedidos, Array.Empty<long>(), r => OnAplicado(r, antes));
        }

        /// <summary>
        /// A footing with only a pending turn sends CambiaTipo false with default type, sizes and a
        /// centred anchor, plus the turn.
        /// </summary>
        private static FootingEditOrder OrdenZapata(FootingItemViewModel zapata)
        {
            var pendiente = zapata.PendingFootingEdit;
            return new FootingEditOrder
            {
                FootingIdValue = zapata.Id,
                CambiaTipo = pendiente != null,
                BaseSymbolIdValue = pendiente?.BaseSymbolIdValue ?? 0,
                Sizes = pendiente?.Sizes ?? Array.Empty<ColumnSizeParameter>(),
                WidthParameter = pendiente?.WidthParameter,
                DepthParameter = pendiente?.DepthParameter,
                TypeName = pendiente?.TypeName,
                LevelIdValue = pendiente?.LevelIdValue ?? 0,
                Anchor = pendiente?.Anchor ?? FootingAnchor.Centered,
                RotacionRad = zapata.GiroPendienteRad,
            };
        }

        /// <summary>
        /// Builds the placement order. Sizes start from the type's own values and the column's
        /// shape overwrites the relevant ones. For rectangles WidthParameter carries the long
        /// parameter and DepthParameter the short one. Irregular plans need no type and send their
        /// family plan. The Auto base level goes out as 0.
        /// </summary>
        private ColumnPlacementOrder? Pedido(FootingItemViewModel zapata, ColumnaDiseno columna)
        {
            var tipo = Simbolo(columna.SimboloBaseId);
            if (tipo == null && columna.Forma != FormaColumna.Irregular) return null;
            var sizes = tipo?.CloneParameters() ?? new List<ColumnSizeParameter>();
            string? ancho = null;
            string? peralte = null;
            if (tipo != null && columna.Forma == FormaColumna.Circular && CircularDe(tipo) is { } circular)
            {
                ancho = circular.nombre;
                Poner(sizes, circular.nombre, circular.diametro ? columna.Radio * 2 : columna.Radio);
            }
            else if (tipo != null && columna.Forma == FormaColumna.Rectangular)
            {
                (ancho, peralte) = MapeoDe(tipo);
                Poner(sizes, ancho, columna.B);
                Poner(sizes, peralte, columna.H);
            }
            else if (tipo != null && columna.Forma == FormaColumna.Parametrica)
            {
                foreach (var p in columna.Parametros)
                    Poner(sizes, p.Key, p.Value);
            }
            return new ColumnPlacementOrder
            {
                ColumnaId = columna.Id,
                FootingIdValue = zapata.Id,
                ElementIdValue = columna.ElementoId,
                BaseSymbolIdValue = columna.SimboloBaseId,
                Forma = columna.Forma,
                Sizes = sizes,
                WidthParameter = ancho,
                DepthParameter = peralte,
                Perfil = columna.Forma == FormaColumna.Irregular ? columna.PerfilFamilia() : new List<Pt2>(),
                TypeName = columna.Nombre,
                BaseLevelIdValue = SelectedBaseLevel?.IdValue ?? 0,
                TopLevelIdValue = SelectedTopLevel?.IdValue ?? 0,
                Centro = columna.Centro,
                RotacionRad = columna.AnguloRad,
                BaseElevationFt = zapata.Data.ColumnBaseElevationFt,
            };
        }

        /// <summary>
        /// Missing or read-only names are ignored; values are written in cm rounded to 2 decimals.
        /// </summary>
        private static void Poner(List<ColumnSizeParameter> sizes, string? nombre, double valorFt)
        {
            var parametro = sizes.FirstOrDefault(x => x.Name == nombre);
            if (parametro != null && !parametro.IsReadOnly)
                parametro.ValueCm = Math.Round(valorFt / CmToFt, 2);
        }

        /// <summary>
        /// Footings that succeeded take the updated data, and their unplaced columns that no longer
        /// fit are marked failed. Failed columns keep their design with the error shown. Placed
        /// ones take the element id, name, type and family from Revit, are registered as the new
        /// model snapshot, and any new type joins the catalog.
        /// </summary>
        private void OnAplicado(ResultadoAplicar resultado, List<ColumnaDiseno> antes)
        {
            IsBusy = false;
            int zapatasFallidas = 0;
            foreach (var outcome in resultado.Zapatas)
            {
                var zapata = ZapataPorId(outcome.FootingIdValue);
                if (zapata == null) continue;
                if (!outcome.Success || outcome.Updated == null)
                {
                    zapatasFallidas++;
                    continue;
                }
                zapata.UpdateData(outcome.Updated);
                MarcarLasQueNoCaben(zapata);
            }

            var colocadas = new List<long>();
            var actualizadas = new HashSet<Guid>();
            foreach (var outcome in resultado.Columnas)
            {
                var columna = Todas().FirstOrDefault(c => c.Id == outcome.ColumnaId);
                if (columna == null) continue;
                if (!outcome.Success)
                {
                    columna.Estado = EstadoColumna.Fallida;
                    columna.Mensaje = outcome.Error;
                    continue;
                }
                RegistrarSimbolo(outcome.Simbolo);
                if (columna.EnModelo) actualizadas.Add(columna.Id);
                else colocadas.Add(outcome.ElementIdValue);
                columna.ElementoId = outcome.ElementIdValue;
                columna.Estado = EstadoColumna.Colocada;
                columna.Mensaje = null;
                if (!string.IsNullOrWhiteSpace(outcome.TypeName)) columna.Nombre = outcome.TypeName;
                if (outcome.SymbolIdValue != 0)
                {
                    columna.SimboloBaseId = outcome.SymbolIdValue;
                    if (!string.IsNullOrEmpty(outcome.FamilyName)) columna.Familia = outcome.FamilyName;
                    if (columna.Forma == FormaColumna.Parametrica && Simbolo(outcome.SymbolIdValue) is { } tipo)
                        columna.Parametros = ParametrosDe(tipo);
                }
                Registrar(columna);
            }

            // Tras enviar a Revit, lo unico deshacible es el propio envio.
            _deshacer.Clear();
            var restaurar = antes.Where(a => actualizadas.Contains(a.Id)).ToList();
            if (colocadas.Count > 0 || restaurar.Count > 0)
                _deshacer.Add(new PasoDeshacer { Colocadas = colocadas, Restaurar = restaurar });

            int fallidas = resultado.Columnas.Count(o => !o.Success);
            // Example: 3 column results with 1 failure and 1 footing success give 3 done and 1
            // failed.
            int hechas = resultado.Columnas.Count - fallidas + resultado.Zapatas.Count - zapatasFallidas;
            string? error = resultado.Columnas.FirstOrDefault(o => !o.Success)?.Error
                ?? resultado.Zapatas.FirstOrDefault(o => !o.Success)?.Error;
            StatusMessage = fallidas + zapatasFallidas == 0
                ? string.Format(CultureInfo.CurrentCulture, Lang.Get("SmartCol_PlacedOk"), hechas)
                : string.Format(CultureInfo.CurrentCulture, Lang.Get("SmartCol_PlacedWithErrors"), hechas, fallidas + zapatasFallidas)
                    + (string.IsNullOrWhiteSpace(error) ? string.Empty : " " + error);
            // Reloads the footing panel from the possibly updated footing data.
            if (_editingFooting != null) SelectFootingForEdit(_editingFooting);
            ContadoresCambiaron();
            RefrescarCampos();
            Invalidar();
        }

        private void ContadoresCambiaron()
        {
            OnPropertyChanged(nameof(PendientesCount));
            OnPropertyChanged(nameof(CommitButtonText));
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(TituloColumna));
            AplicarCommand.RaiseCanExecuteChanged();
        }

        // Zapatas: tipo, medidas, nivel y giro de las seleccionadas.
        private bool _loadingFooting;
        /// <summary>
        /// Fixed side along the footing's long axis for a resize: -1 or 1 keeps that side fixed, 0
        /// keeps the centre. `_anclaV` is the same along the short axis.
        /// </summary>
        private int _anclaU;
        private int _anclaV;
        private FootingItemViewModel? _editingFooting;
        private string? _selectedFootingFamily;
        private ColumnSymbolInfo? _selectedFootingType;
        private string? _selectedFootingLengthParameter;
        private string? _selectedFootingWidthParameter;
        private LevelInfo? _selectedFootingLevel;

        public ObservableCollection<ColumnSizeParameterViewModel> FootingSizeParameters { get; }
        public ObservableCollection<string> FootingFamilyNames { get; }
        public ObservableCollection<ColumnSymbolInfo> FootingTypes { get; }
        public ObservableCollection<string> FootingParameterNames { get; }

        public FootingItemViewModel? EditingFooting
        {
            get => _editingFooting;
            private set
            {
                if (!SetProperty(ref _editingFooting, value)) return;
                OnPropertyChanged(nameof(HayZapataEnEdicion));
            }
        }

        public bool HayZapataEnEdicion => _editingFooting != null;

        public IReadOnlyList<FootingItemViewModel> ZapatasSeleccionadas => _zapatasSel;

        public bool ZapataSeleccionada(FootingItemViewModel zapata) => _zapatasSel.Contains(zapata);

        public void SeleccionarZapata(FootingItemViewModel? zapata, bool alternar = false)
        {
            if (zapata == null)
            {
                _zapatasSel.Clear();
                EditingFooting = null;
                ResaltarEnRevit();
                Invalidar();
            }
            else if (alternar && _zapatasSel.Remove(zapata))
            {
                var ultima = _zapatasSel.LastOrDefault();
                if (ultima != null) SelectFootingForEdit(ultima);
                else EditingFooting = null;
                ResaltarEnRevit();
                Invalidar();
            }
            else
            {
                if (!alternar) _zapatasSel.Clear();
                if (!_zapatasSel.Contains(zapata)) _zapatasSel.Add(zapata);
                SelectFootingForEdit(zapata);
            }
        }

        public void SeleccionarZapatas(IEnumerable<FootingItemViewModel> zapatas, bool agregar)
        {
            if (!agregar) _zapatasSel.Clear();
            foreach (var zapata in zapatas)
                if (!_zapatasSel.Contains(zapata)) _zapatasSel.Add(zapata);
            var ultima = _zapatasSel.LastOrDefault();
            if (ultima != null)
            {
                SelectFootingForEdit(ultima);
                return;
            }
            EditingFooting = null;
            ResaltarEnRevit();
            Invalidar();
        }

        public void IniciarGiroZapatas() => Deshacible();

        /// <summary>
        /// Absolute turn from each footing's starting pending turn plus the drag delta, normalised.
        /// `iniciales` comes from the drag start.
        /// </summary>
        public void GirarZapatas(double deltaRad, IReadOnlyDictionary<long, double> iniciales)
        {
            foreach (var zapata in _zapatasSel)
                zapata.GiroPendienteRad = ColocacionEnZapata.Normalizar(
                    (iniciales.TryGetValue(zapata.Id, out double inicial) ? inicial : 0) + deltaRad);
            Invalidar();
        }

        public void TerminarGiroZapatas()
        {
            OnPropertyChanged(nameof(GiroZapataGrados));
            ContadoresCambiaron();
            Invalidar();
        }

        /// <summary>
        /// The getter shows the edited footing's angle. The setter makes each selected footing's
        /// pending turn the target minus its current long-axis angle. Example: a footing at 30
        /// degrees set to 90 stores a pending turn of 60.
        /// </summary>
        public double GiroZapataGrados
        {
            get => _editingFooting == null ? 0 : Math.Round(ColocacionEnZapata.Grados0a360(_editingFooting.AnguloRad), 2);
            set
            {
                if (_loadingFooting || _zapatasSel.Count == 0) return;
                Deshacible();
                foreach (var zapata in _zapatasSel)
                    zapata.GiroPendienteRad = ColocacionEnZapata.Normalizar(
                        value * Grado - Math.Atan2(zapata.Data.DirLong.Y, zapata.Data.DirLong.X));
                TerminarGiroZapatas();
            }
        }

        /// <summary>
        /// Refills the footing types of this family. Outside a load, the first type is chosen,
        /// which reloads sizes and stages an edit.
        /// </summary>
        public string? SelectedFootingFamily
        {
            get => _selectedFootingFamily;
            set
            {
                if (!SetProperty(ref _selectedFootingFamily, value)) return;
                FootingTypes.Clear();
                foreach (var s in _foundationSymbols.Where(s => string.Equals(s.FamilyName, value, StringComparison.CurrentCultureIgnoreCase)))
                    FootingTypes.Add(s);
                if (!_loadingFooting)
                    SelectedFootingType = FootingTypes.FirstOrDefault();
            }
        }

        /// <summary>
        /// Outside a load, a new type reloads the size parameters from the type's values and stages
        /// the edit.
        /// </summary>
        public ColumnSymbolInfo? SelectedFootingType
        {
            get => _selectedFootingType;
            set
            {
                if (!SetProperty(ref _selectedFootingType, value)) return;
                if (!_loadingFooting)
                {
                    LoadFootingSizeParameters(value?.SizeParameters);
                    CaptureFootingEdit();
                }
            }
        }

        public string? SelectedFootingLengthParameter
        {
            get => _selectedFootingLengthParameter;
            set
            {
                if (SetProperty(ref _selectedFootingLengthParameter, value)) CaptureFootingEdit();
            }
        }

        public string? SelectedFootingWidthParameter
        {
            get => _selectedFootingWidthParameter;
            set
            {
                if (SetProperty(ref _selectedFootingWidthParameter, value)) CaptureFootingEdit();
            }
        }

        public LevelInfo? SelectedFootingLevel
        {
            get => _selectedFootingLevel;
            set
            {
                if (SetProperty(ref _selectedFootingLevel, value)) CaptureFootingEdit();
            }
        }

        /// <summary>
        /// A user-typed name is recorded under the current size signature, so the same sizes get it
        /// again, and the edit is staged.
        /// </summary>
        public string FootingTypeName
        {
            get => _footingTypeName;
            set
            {
                if (!SetProperty(ref _footingTypeName, value) || _loadingFooting) return;
                _nombresZapata.Registrar(FirmaZapata(), value);
                CaptureFootingEdit();
            }
        }

        /// <summary>
        /// Only rectangular footings with both a length and a width parameter mapped can be
        /// resized.
        /// </summary>
        public bool ZapataRedimensionable => _editingFooting != null && _editingFooting.Data.IsRectangular
            && _selectedFootingLengthParameter != null && _selectedFootingWidthParameter != null;

        /// <summary>
        /// Old handlers are removed before clearing, so discarded view models no longer stage
        /// edits. Parameters are cloned before being wrapped. The length and width parameters are
        /// then matched to the edited footing's current dimensions, the width search being given
        /// the length match.
        /// </summary>
        private void LoadFootingSizeParameters(IReadOnlyList<ColumnSizeParameter>? parametros)
        {
            foreach (var parametro in FootingSizeParameters)
                parametro.ValueChanged -= OnFootingSizeChanged;
            FootingSizeParameters.Clear();
            FootingParameterNames.Clear();
            if (parametros == null) return;
            foreach (var parametro in parametros.Select(p => p.Clone()))
            {
                var vm = new ColumnSizeParameterViewModel(parametro);
                vm.ValueChanged += OnFootingSizeChanged;
                FootingSizeParameters.Add(vm);
                FootingParameterNames.Add(parametro.Name);
            }
            if (_editingFooting == null) return;
            // Cual parametro mide el largo y cual el ancho de la zapata en edicion.
            var modelos = FootingSizeParameters.Select(x => x.Model).ToList();
            _selectedFootingLengthParameter = SeccionesColumna.ParametroQueMide(modelos, _editingFooting.Data.LengthFt, null);
            _selectedFootingWidthParameter = SeccionesColumna.ParametroQueMide(modelos, _editingFooting.Data.WidthFt, _selectedFootingLengthParameter);
            OnPropertyChanged(nameof(SelectedFootingLengthParameter));
            OnPropertyChanged(nameof(SelectedFootingWidthParameter));
            OnPropertyChanged(nameof(ZapataRedimensionable));
        }

        private void OnFootingSizeChanged(object? sender, EventArgs e)
        {
            if (_loadingFooting) return;
            ActualizarNombreZapata();
            CaptureFootingEdit();
        }

        /// <summary>
        /// Signature of the editable sizes in tenths of a cm. Example: L 150 cm and W 100 cm give
        /// "Z|L=1500|W=1000".
        /// </summary>
        private string FirmaZapata() => "Z|" + string.Join("|", FootingSizeParameters
            .Where(p => p.IsEditable)
            .Select(p => p.Name + "=" + Math.Round(p.ValueCm * 10).ToString(CultureInfo.InvariantCulture)));

        /// <summary>
        /// Uses a type of the selected family whose editable sizes all match within 0.05 cm, else a
        /// generated name such as "Z-150x100", or "Z" when either size is missing. It is assigned
        /// under `_loadingFooting`, so it is not recorded as a user name.
        /// </summary>
        private void ActualizarNombreZapata()
        {
            string firma = FirmaZapata();
            string? existente = _foundationSymbols.FirstOrDefault(s =>
                string.Equals(s.FamilyName, _selectedFootingFamily, StringComparison.CurrentCultureIgnoreCase)
                && FootingSizeParameters.Where(p => p.IsEditable).All(p =>
                {
                    var propio = s.SizeParameters.FirstOrDefault(x => x.Name == p.Name);
                    return propio != null && Math.Abs(propio.ValueCm - p.ValueCm) <= 0.05;
                }))?.TypeName;
            double largo = ValorZapataCm(_selectedFootingLengthParameter);
            double ancho = ValorZapataCm(_selectedFootingWidthParameter);
            string nombre = _nombresZapata.Para(firma, existente, () => largo > 0 && ancho > 0
                ? "Z-" + Math.Round(largo, 1).ToString("0.#", CultureInfo.InvariantCulture)
                    + "x" + Math.Round(ancho, 1).ToString("0.#", CultureInfo.InvariantCulture)
                : "Z");
            _loadingFooting = true;
            FootingTypeName = nombre;
            _loadingFooting = false;
        }

        private double ValorZapataCm(string? parametro)
            => FootingSizeParameters.FirstOrDefault(p => p.Name == parametro)?.ValueCm ?? 0;

        /// <summary>Arrastre de un lado de la zapata en el lienzo: el lado opuesto queda fijo.</summary>
        public bool RedimensionarZapata(FootingItemViewModel zapata, int lado, double medidaFt)
        {
            if (zapata != _editingFooting || !ZapataRedimensionable) return false;
            bool largo = lado == 0 || lado == 2;
            var parametro = FootingSizeParameters.FirstOrDefault(p =>
                p.Name == (largo ? _selectedFootingLengthParameter : _selectedFootingWidthParameter));
            if (parametro == null || !parametro.IsEditable) return false;
            if (largo) _anclaU = lado == 0 ? -1 : 1;
            else _anclaV = lado == 1 ? -1 : 1;
            parametro.ValueCm = Math.Round(Math.Max(10, medidaFt / CmToFt), 1);
            return true;
        }

        public double LargoZapataCm => ValorZapataCm(_selectedFootingLengthParameter);
        public double AnchoZapataCm => ValorZapataCm(_selectedFootingWidthParameter);

        /// <summary>Medida escrita en el panel: la zapata crece o se reduce centrada.</summary>
        public void PonerMedidaZapata(bool largo, double cm)
        {
            if (_editingFooting == null || !ZapataRedimensionable || cm < 10) return;
            var parametro = FootingSizeParameters.FirstOrDefault(p =>
                p.Name == (largo ? _selectedFootingLengthParameter : _selectedFootingWidthParameter));
            if (parametro == null || !parametro.IsEditable) return;
            if (largo) _anclaU = 0;
            else _anclaV = 0;
            parametro.ValueCm = Math.Round(cm, 1);
        }

        /// <summary>
        /// Stages the panel state on the edited footing: a preview rectangle for the canvas and the
        /// full order. DepthParameter carries the length parameter and WidthParameter the width. A
        /// blank type name is sent as null.
        /// </summary>
        private void CaptureFootingEdit()
        {
            if (_loadingFooting || _editingFooting == null || _selectedFootingType == null) return;
            _editingFooting.RectanguloPropuesto = RectanguloPropuesto(_editingFooting);
            _editingFooting.PendingFootingEdit = new FootingEditOrder
            {
                FootingIdValue = _editingFooting.Id,
                CambiaTipo = true,
                BaseSymbolIdValue = _selectedFootingType.SymbolIdValue,
                Sizes = FootingSizeParameters.Select(p => p.Model.Clone()).ToList(),
                WidthParameter = _selectedFootingWidthParameter,
                DepthParameter = _selectedFootingLengthParameter,
                TypeName = string.IsNullOrWhiteSpace(_footingTypeName) ? null : _footingTypeName.Trim(),
                LevelIdValue = SelectedFootingLevel?.IdValue ?? 0,
                Anchor = AnclaMundo(_editingFooting.Data),
            };
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Lang.Get("SmartCol_FootingStagedMsg"),
                Footings.Count(f => f.TieneCambios));
            ContadoresCambiaron();
            Invalidar();
        }

        /// <summary>Planta que tendra la zapata rectangular con las medidas del panel, respetando el lado anclado.</summary>
        private Poly2? RectanguloPropuesto(FootingItemViewModel zapata)
        {
            var data = zapata.Data;
            double largo = ValorZapataCm(_selectedFootingLengthParameter) * CmToFt;
            double ancho = ValorZapataCm(_selectedFootingWidthParameter) * CmToFt;
            if (!data.IsRectangular || largo <= 0 || ancho <= 0) return null;
            double du = -_anclaU * (largo - data.LengthFt) / 2;
            double dv = -_anclaV * (ancho - data.WidthFt) / 2;
            var centro = data.ToWorld(new Pt2(du, dv));
            var u = data.DirLong * (largo / 2);
            var v = data.DirShort * (ancho / 2);
            return new Poly2(new[] { centro - u - v, centro + u - v, centro + u + v, centro - u + v });
        }

        /// <summary>
        /// Converts the local anchors into world X and Y anchors. The local axis closer to world X
        /// decides which anchor goes with X, and AnclaDe flips Min and Max when that axis points
        /// the negative way.
        /// </summary>
        private FootingAnchor AnclaMundo(FootingData d)
            => Math.Abs(d.DirLong.X) >= Math.Abs(d.DirLong.Y)
                ? new FootingAnchor(AnclaDe(_anclaU, d.DirLong.X), AnclaDe(_anclaV, d.DirShort.Y))
                : new FootingAnchor(AnclaDe(_anclaV, d.DirShort.X), AnclaDe(_anclaU, d.DirLong.Y));

        /// <summary>
        /// Loads the footing under `_loadingFooting` and resets both anchors. A staged edit
        /// overrides the model's type, sizes, name, parameter mapping and level, so reselecting a
        /// footing shows its pending state. Change notifications are raised once, after loading.
        /// </summary>
        public void SelectFootingForEdit(FootingItemViewModel footing)
        {
            _loadingFooting = true;
            EditingFooting = footing;
            _anclaU = 0;
            _anclaV = 0;
            var pending = footing.PendingFootingEdit;
            long symbolId = pending?.BaseSymbolIdValue ?? footing.Data.TypeSymbolIdValue;
            var tipo = _foundationSymbols.FirstOrDefault(s => s.SymbolIdValue == symbolId);
            if (tipo != null)
            {
                SelectedFootingFamily = tipo.FamilyName;
                SelectedFootingType = FootingTypes.FirstOrDefault(t => t.SymbolIdValue == symbolId) ?? tipo;
            }
            LoadFootingSizeParameters(footing.Data.SizeParameters);
            if (pending != null)
            {
                foreach (var p in pending.Sizes)
                {
                    var vm = FootingSizeParameters.FirstOrDefault(x => x.Name == p.Name);
                    if (vm != null) vm.ValueCm = p.ValueCm;
                }
                _footingTypeName = pending.TypeName ?? string.Empty;
                _selectedFootingLengthParameter = pending.DepthParameter ?? _selectedFootingLengthParameter;
                _selectedFootingWidthParameter = pending.WidthParameter ?? _selectedFootingWidthParameter;
                SelectedFootingLevel = Levels.FirstOrDefault(l => l.IdValue == pending.LevelIdValue) ?? SelectedFootingLevel;
            }
            else
            {
                _footingTypeName = footing.Data.TypeName;
                SelectedFootingLevel = Levels.FirstOrDefault(l => l.Name == footing.Data.LevelName) ?? SelectedFootingLevel;
            }
            _loadingFooting = false;
            ResaltarEnRevit();
            foreach (var propiedad in new[]
            {
                nameof(FootingTypeName), nameof(SelectedFootingLengthParameter), nameof(SelectedFootingWidthParameter),
                nameof(ZapataRedimensionable), nameof(GiroZapataGrados),
            })
                OnPropertyChanged(propiedad);
            ContadoresCambiaron();
            Invalidar();
        }

        /// <summary>
        /// Only unplaced columns are marked, since placed ones exist in the model whatever the
        /// footing becomes.
        /// </summary>
        private void MarcarLasQueNoCaben(FootingItemViewModel zapata)
        {
            foreach (var columna in zapata.Columnas.Where(c => !c.EnModelo && !EsValida(zapata, c)).ToList())
            {
                columna.Estado = EstadoColumna.Fallida;
                columna.Mensaje = Lang.Get("SmartCol_DoesNotFit");
            }
        }

        /// <summary>
        /// Deletes elements through the bridge. Columns leave the canvas only as the callback
        /// confirms them, and the message reports the confirmed count.
        /// </summary>
        private void BorrarDelModelo(List<long> ids, string claveAviso)
        {
            IsBusy = true;
            ContadoresCambiaron();
            _bridge.Aplicar(Array.Empty<FootingEditOrder>(), Array.Empty<ColumnPlacementOrder>(), ids, r =>
            {
                IsBusy = false;
                QuitarDelLienzo(new HashSet<long>(r.Borradas));
                StatusMessage = string.Format(CultureInfo.CurrentCulture, Lang.Get(claveAviso), r.Borradas.Count);
                ContadoresCambiaron();
                Invalidar();
            });
        }

        /// <summary>
        /// Removes the placed columns with these element ids along with their snapshot and flag. If
        /// any were selected, the selection is trimmed and a new active column chosen. Returns
        /// whether anything was removed.
        /// </summary>
        private bool QuitarDelLienzo(HashSet<long> ids)
        {
            if (ids.Count == 0) return false;
            var quitadas = Todas().Where(c => c.EnModelo && ids.Contains(c.ElementoId)).ToList();
            foreach (var columna in quitadas)
            {
                ZapataDe(columna)?.Columnas.Remove(columna);
                _enModelo.Remove(columna.Id);
                _holgadas.Remove(columna.Id);
            }
            if (quitadas.Any(_seleccion.Contains))
            {
                _seleccion.RemoveAll(quitadas.Contains);
                Primaria(_seleccion.LastOrDefault());
            }
            return quitadas.Count > 0;
        }

        /// <summary>Aplica al lienzo los cambios hechos en el modelo fuera del editor; las columnas con cambios pendientes
        /// no se tocan.</summary>
        private void Sincronizar(CambiosDelModelo cambios)
        {
            bool cambio = false;
            foreach (var zapata in Footings.Where(z => cambios.Borrados.Contains(z.Id)).ToList())
            {
                Footings.Remove(zapata);
                _zapatasSel.Remove(zapata);
                if (zapata == _editingFooting) EditingFooting = null;
                cambio = true;
            }
            foreach (var data in cambios.Zapatas)
            {
                var zapata = ZapataPorId(data.IdValue);
                if (zapata == null || MismaZapata(zapata.Data, data)) continue;
                zapata.UpdateData(data);
                MarcarLasQueNoCaben(zapata);
                if (zapata == _editingFooting) SelectFootingForEdit(zapata);
                cambio = true;
            }
            cambio |= QuitarDelLienzo(cambios.Borrados);
            cambio |= QuitarDelLienzo(new HashSet<long>(cambios.ColumnasFuera));
            foreach (var leida in cambios.Columnas)
            {
                RegistrarSimbolo(leida.Simbolo);
                var nueva = Interpretar(leida);
                var actual = Todas().FirstOrDefault(c => c.ElementoId == nueva.ElementoId);
                if (actual != null && actual.Pendiente) continue;
                if (actual != null && actual.ZapataId == nueva.ZapataId && actual.MismoDiseno(nueva)) continue;
                if (actual != null)
                {
                    var anterior = ZapataDe(actual);
                    var destino = ZapataPorId(nueva.ZapataId);
                    if (destino == null) continue;
                    Copiar(nueva, actual);
                    if (anterior != destino)
                    {
                        anterior?.Columnas.Remove(actual);
                        actual.ZapataId = nueva.ZapataId;
                        destino.Columnas.Add(actual);
                    }
                    Registrar(actual);
                }
                else
                {
                    var zapata = ZapataPorId(nueva.ZapataId);
                    if (zapata != null)
                    {
                        Incorporar(zapata, nueva);
                        MarcarLasQueNoCaben(zapata);
                    }
                }
                cambio = true;
            }
            if (!cambio) return;
            ContadoresCambiaron();
            RefrescarCampos();
            Invalidar();
        }

        /// <summary>
        /// Footings count as unchanged when type, centre, length, width and top agree within 0.001
        /// ft and the long axes are parallel within a dot product of 0.999999.
        /// </summary>
        private static bool MismaZapata(FootingData a, FootingData b)
            => a.TypeSymbolIdValue == b.TypeSymbolIdValue
                && a.Center.DistanceTo(b.Center) < 0.001
                && Math.Abs(a.LengthFt - b.LengthFt) < 0.001
                && Math.Abs(a.WidthFt - b.WidthFt) < 0.001
                && Math.Abs(a.TopElevationFt - b.TopElevationFt) < 0.001
                && a.DirLong.Dot(b.DirLong) > 0.999999;

        private bool _mostrarMuros;
        public bool MostrarMuros
        {
            get => _mostrarMuros;
            set
            {
                if (!SetProperty(ref _mostrarMuros, value)) return;
                if (value) LeerMuros();
                Invalidar();
            }
        }

        public IReadOnlyList<MuroPlanta>? Muros { get; private set; }

        /// <summary>Lee los muros entre la cara de las zapatas y el nivel superior (o tres metros si no hay uno por encima).</summary>
        private void LeerMuros()
        {
            if (_leyendoMuros || Footings.Count == 0) return;
            _leyendoMuros = true;
            double desde = Footings.Min(f => f.Data.TopElevationFt);
            double hasta = SelectedTopLevel != null && SelectedTopLevel.ElevationFt > desde + 0.5
                ? SelectedTopLevel.ElevationFt
                : desde + 300 * CmToFt;
            _bridge.LeerMuros(Footings.Select(f => f.Data).ToList(), desde, hasta, muros =>
            {
                _leyendoMuros = false;
                Muros = muros;
                if (_mostrarMuros && muros.Count == 0) Aviso("SmartCol_NoWalls");
                Invalidar();
            });
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        private void Aviso(string clave) => StatusMessage = Lang.Get(clave);

        private void Invalidar() => CanvasInvalidated?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// A whole number or a decimal with a point or comma, as found in type names.
        /// </summary>
        private static readonly Regex Numero = new Regex(@"\d+(?:[.,]\d+)?", RegexOptions.Compiled);

        /// <summary>
        /// 0 gives Center. Otherwise the side sign times the axis direction picks Min or Max.
        /// Example: side -1 on an axis pointing to -X gives Max, since that edge lies on the
        /// greater world X.
        /// </summary>
        internal static ResizeAnchor AnclaDe(int lado, double componente)
            => lado == 0 ? ResizeAnchor.Center
                : lado * Math.Sign(componente) < 0 ? ResizeAnchor.KeepMin : ResizeAnchor.KeepMax;

        /// <summary>Un paso de deshacer: instantanea del lienzo o, si ya se envio a Revit, lo colocado y lo actualizado.</summary>
        private sealed class PasoDeshacer
        {
            public List<ColumnaDiseno>? Columnas { get; set; }
            public Dictionary<long, double>? Giros { get; set; }
            public List<long>? Colocadas { get; set; }
            public List<ColumnaDiseno>? Restaurar { get; set; }
            public bool EnModelo => Colocadas != null || Restaurar != null;
        }
    }
}
