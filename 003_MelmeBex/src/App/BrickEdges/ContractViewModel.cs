/*
 * Drafts a works contract from the open Revit model. ContractSource sends detected level and
 * work-item data to OnDetected, which rebuilds the level checklist and the priced lines. It sends
 * generation results to OnCompleted, which records the output path. Both callbacks are marshalled
 * onto the dispatcher captured at construction, so every observable property and collection is
 * touched only on that thread. A DebouncedRefresh watcher triggers detection again when the model
 * changes, and can queue a regeneration over the last output path. Project and party details plus
 * contract conditions are kept in a JSON file between sessions.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeBex.Localization;
using MelmeBex.Models.Contratos;
using MelmeBex.Models.MemoriaDescriptiva.Regional;
using MelmeBex.Models.Metrados.Regional;
using App.Resources;
using ContractDocuments;
using Diagnostics2;
using Finishes;

namespace App.BrickEdges
{
    /// <summary>
    /// ViewModel del panel de contrato de obra: detección de partidas, precios
    /// regionales editables, resumen por nivel y generación del contrato.
    /// </summary>
    public partial class ContractViewModel : ObservableObject
    {
        /// <summary>
        /// Source of detections and generations; its Detected and Completed events are subscribed
        /// in the constructor and removed in Shutdown.
        /// </summary>
        private readonly ContractSource _handler;
        /// <summary>
        /// Dispatcher of the thread that built this instance; callbacks from other threads are run
        /// through it with Invoke.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Supplies regional default prices per work-item key and country, and loads and saves the
        /// user's stored prices.
        /// </summary>
        private readonly CurrencyConverter _precios = new CurrencyConverter();
        /// <summary>
        /// Latest detection result; starts empty so quantity lookups work before the first
        /// detection arrives.
        /// </summary>
        private ContratoModelData _data = new ContratoModelData();
        /// <summary>
        /// Work-item key to user-confirmed unit price for the current country code, loaded at start
        /// and replaced on each generation.
        /// </summary>
        private Dictionary<string, double> _overrides = new Dictionary<string, double>();
        /// <summary>
        /// While true, Precio changes on lines do not mark them as manual or retotal, so a rebuild
        /// is never mistaken for a user edit.
        /// </summary>
        private bool _actualizandoPrecios;

        /// <summary>
        /// JSON file in the roaming application data folder that holds the persisted project and
        /// condition settings.
        /// </summary>
        private static readonly string PersistPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Evvilin", "BIMTools", "contrato.json");

        // === Proyecto (capturado desde Revit, persistido localmente) ===
        [ObservableProperty] private string _nombreObra = "";
        [ObservableProperty] private string _direccionObra = "";
        [ObservableProperty] private string _propietarioNombre = "";
        [ObservableProperty] private string _propietarioDoc = "";
        [ObservableProperty] private string _propietarioDomicilio = "";
        [ObservableProperty] private string _contratistaNombre = "";
        [ObservableProperty] private string _contratistaDoc = "";
        [ObservableProperty] private string _contratistaDomicilio = "";
        [ObservableProperty] private string _representante = "";
        [ObservableProperty] private string _representanteDoc = "";
        [ObservableProperty] private string _responsable = "";
        [ObservableProperty] private string _colegiatura = "";
        [ObservableProperty] private string _jurisdiccion = "";
        /// <summary>
        /// Null means no logo; set by SeleccionarLogo, cleared by QuitarLogo, and dropped on load
        /// when the file no longer exists.
        /// </summary>
        [ObservableProperty] private string? _logoPath;
        /// <summary>
        /// Not persisted, so every session starts with today's date.
        /// </summary>
        [ObservableProperty] private DateTime _fecha = DateTime.Today;

        // === Alcance ===
        [ObservableProperty] private bool _modoPorNivel = true;
        /// <summary>
        /// One checkbox per detected level; toggling any of them reprices the lines.
        /// </summary>
        public ObservableCollection<SelectableItem> Niveles { get; } = new ObservableCollection<SelectableItem>();
        /// <summary>
        /// Priced lines for the current scope; only items with a positive quantity in that scope
        /// appear.
        /// </summary>
        public ObservableCollection<InvoiceLine> Lineas { get; } = new ObservableCollection<InvoiceLine>();
        /// <summary>
        /// Formatted sum of included lines, rebuilt by RecalcularTotales.
        /// </summary>
        [ObservableProperty] private string _totalTexto = "";
        [ObservableProperty] private string _monedaTexto = "";

        // === Condiciones ===
        [ObservableProperty] private double _adelantoPct = 50;
        /// <summary>
        /// Values below 1 are sent as 1 when the contract is generated.
        /// </summary>
        [ObservableProperty] private int _plazoSemanas = 8;
        [ObservableProperty] private bool _incluirGarantia = true;
        [ObservableProperty] private bool _incluirResolucion = true;
        [ObservableProperty] private bool _incluirControversias = true;

        // === Idioma de salida ===
        public ObservableCollection<SelectOption> Idiomas { get; } = new ObservableCollection<SelectOption>();
        /// <summary>
        /// Output language of the contract, which can differ from the UI language used for
        /// on-screen descriptions.
        /// </summary>
        [ObservableProperty] private SelectOption? _idiomaSeleccionado;

        // === Estado / control ===
        [ObservableProperty] private string _paisDetectado = "";
        /// <summary>Regeneración automática al cambiar el modelo.</summary>
        [ObservableProperty] private bool _tiempoReal = true;
        /// <summary>true mientras se genera el contrato.</summary>
        [ObservableProperty] private bool _isBusy;
        /// <summary>
        /// Last user-facing message: detection summary, validation problems or generation outcome.
        /// </summary>
        [ObservableProperty] private string _statusMessage = "";

        // Moneda/cultura regional (perfil regional y país detectado).
        private string _cc = "US";
        /// <summary>
        /// Defaults used until CargarPaisRegional overwrites them from the region profile.
        /// </summary>
        private string _currencyCode = StringTable.GetString437();
        private string _currencySymbol = StringTable.GetString438();
        private string _countryName = StringTable.GetString439();
        private string _cultureName = StringTable.GetString440();

        // Vigilante de cambios del modelo => detección auto.
        private DebouncedRefresh? _vigilante;

        /// <summary>
        /// Must run on the UI thread, because the current dispatcher is captured here. uiApp is
        /// only passed on to the model watcher.
        /// </summary>
        public ContractViewModel(ContractSource handler, UIApplication? uiApp = null)
        {
            // The handler is required; every detection and generation goes through it.
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            _dispatcher = Dispatcher.CurrentDispatcher;

            // Subscribed before the first detection request so its result reaches OnDetected.
            _handler.Detected += OnDetected;
            _handler.Completed += OnCompleted;

            // Languages are loaded before the persisted settings so a saved language code can be
            // matched against Idiomas.
            CargarIdiomas();
            // Sets _cc, which the following LoadRates call needs to pick the country's stored
            // prices.
            CargarPaisRegional();
            _overrides = _precios.LoadRates(_cc);

            CargarPersistencia();

            // Shows a reading status until OnDetected replaces it with the detection summary.
            StatusMessage = Lang.Get("Juan_Cont_Lectura");

            // Detección automática inicial.
            _handler.RequestDetection();

            // Vigilante: cada cambio del modelo vuelve a detectar.
            _vigilante = new DebouncedRefresh(uiApp, OnModelChanged, 900);
            // From here on, model changes call OnModelChanged; Shutdown disposes the watcher.
            _vigilante.Subscribe();
        }

        /// <summary>
        /// Four literal languages come first, followed by the entries read from the string table.
        /// </summary>
        private void CargarIdiomas()
        {
            // Idiomas disponibles.
            foreach (var (code, display) in new[]
            {
                ("ES", "Español"), ("EN", "English"), ("FR", "Français"), ("PT", "Português"),
                (StringTable.DecodedString407(), StringTable.DecodedString408()),
                (StringTable.DecodedString409(), StringTable.GetString410()),
                (StringTable.GetString411(), StringTable.GetString412()),
                (StringTable.GetString413(), StringTable.GetString414()),
                (StringTable.GetString415(), StringTable.GetString416()),
                (StringTable.GetString417(), StringTable.GetString418())
            })
                Idiomas.Add(new SelectOption { Code = code, Display = display });
            // Matches the current UI language code; when it is not in the list the first entry
            // (ES) is selected.
            IdiomaSeleccionado = Idiomas.FirstOrDefault(i => i.Code == Lang.CurrentLang) ?? Idiomas[0];
        }

        /// <summary>
        /// Resolves the country code, country name, currency and culture used for pricing and for
        /// formatting totals.
        /// </summary>
        private void CargarPaisRegional()
        {
            // Currency and culture always come from this region profile, even when a saved country
            // code overrides _cc.
            var region = RegionProfileContext.Current;
            string? guardado = CountryDetectionService.LoadSettings()?.CountryCode;
            // A saved country code wins over the region's and is normalized, e.g. " us " becomes
            // "US".
            _cc = string.IsNullOrWhiteSpace(guardado) ? region.CountryCode : guardado!.Trim().ToUpperInvariant();
            var normativa = NormativaRegistry.GetForCountry(_cc);
            _countryName = normativa.PaisNombre;
            _currencyCode = region.Currency.Code;
            _currencySymbol = region.Currency.Symbol;
            _cultureName = region.Culture?.Name ?? StringTable.GetString440();
            PaisDetectado = _countryName + StringTable.DecodedString398() + _cc + StringTable.DecodedString399();
            MonedaTexto = _currencySymbol + StringTable.GetString442() + _currencyCode;
        }

        /// <summary>
        /// Cambio del modelo: si hay una generación previa y el tiempo real está activo,
        /// deja pendiente la regeneración; siempre vuelve a detectar.
        /// </summary>
        private void OnModelChanged()
        {
            // A regeneration is only queued once a generation has succeeded, since _ultimaRuta is
            // set only on success; detection runs either way.
            if (TiempoReal && _ultimaRuta != null)
                _regenerarPendiente = true; // lo atiende OnDetected
            _handler.RequestDetection();
        }

        /// <summary>
        /// Rebuilds levels and lines from a detection, fills empty project fields from the model
        /// info, and runs any queued regeneration.
        /// </summary>
        private void OnDetected(ContratoModelData data, ProjectInfo2? info)
        {
            void apply()
            {
                // A null detection is replaced by an empty one, so the level and price rebuild
                // below still runs and simply yields no items.
                _data = data ?? new ContratoModelData();

                // Conservar la selección de niveles al refrescar.
                var previos = new HashSet<string>(Niveles.Where(n => n.IsSelected).Select(n => n.Nombre));
                // True when levels were already listed. Then only previously selected names stay
                // selected and new levels start unchecked; on an empty list every level is
                // selected.
                bool primeraCarga = Niveles.Count > 0;

                Niveles.Clear();
                foreach (var n in _data.Niveles)
                {
                    // Element count shown for the level is the sum of Elementos over its work
                    // items.
                    var cant = _data.Partidas.Where(p => p.Nivel == n).Sum(p => p.Elementos);
                    var nv = new SelectableItem
                    {
                        Nombre = n,
                        Detalle = string.Format(Lang.Get("Juan_Cont_NivelDetalle"), cant),
                        IsSelected = !primeraCarga || previos.Contains(n)
                    };
                    // Each level checkbox reprices on its own, so selection changes need no
                    // command.
                    nv.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SelectableItem.IsSelected)) RecalcularPrecios(); };
                    Niveles.Add(nv);
                }

                // Model info only fills fields that are still blank, and values equal to the
                // listed literals are skipped.
                if (info != null)
                {
                    // Solo relleno campos vacíos: la edición del usuario manda.
                    if (string.IsNullOrWhiteSpace(NombreObra) && !string.IsNullOrWhiteSpace(info.NombreObra)
                        && !info.NombreObra.Equals("Project1", StringComparison.OrdinalIgnoreCase)
                        && !info.NombreObra.Equals("Proyecto1", StringComparison.OrdinalIgnoreCase))
                        NombreObra = info.NombreObra;
                    if (string.IsNullOrWhiteSpace(PropietarioNombre) && !string.IsNullOrWhiteSpace(info.Propietario)
                        && !info.Propietario.Equals("Owner", StringComparison.OrdinalIgnoreCase)
                        && !info.Propietario.Equals("Autodesk", StringComparison.OrdinalIgnoreCase))
                        PropietarioNombre = info.Propietario;
                    if (string.IsNullOrWhiteSpace(DireccionObra) && !string.IsNullOrWhiteSpace(info.Direccion)
                        && !info.Direccion.StartsWith("1st", StringComparison.OrdinalIgnoreCase)
                        && !info.Direccion.StartsWith("1ra", StringComparison.OrdinalIgnoreCase))
                        DireccionObra = info.Direccion;
                }

                // Runs after the levels are rebuilt, because pricing reads the current level
                // selection.
                RecalcularPrecios();

                StatusMessage = string.Format(Lang.Get("Juan_Cont_Detectado"), _data.Partidas.Count, _data.Niveles.Count);
                // When the price source does not know the country, a notice with the country name
                // is appended to the summary.
                if (!_precios.IsKnownCountry(_cc))
                    StatusMessage += "  •  " + string.Format(Lang.Get("Juan_Cont_SinNormativa"), _countryName);

                // The pending flag is always cleared here; if a generation is still running, the
                // queued regeneration is dropped rather than retried.
                if (_regenerarPendiente)
                {
                    _regenerarPendiente = false;
                    if (TiempoReal && _ultimaRuta != null && !IsBusy)
                        GenerarContrato(true);
                }
            }

            // Invoke blocks the calling thread until the update has run on the UI thread.
            if (_dispatcher.CheckAccess()) apply(); else _dispatcher.Invoke((Action)apply);
        }

        /// <summary>
        /// Switching between per-level and whole-model scope changes quantities, so lines are
        /// rebuilt.
        /// </summary>
        partial void OnModoPorNivelChanged(bool value) => RecalcularPrecios();

        /// <summary>
        /// Recalcula precios (por defecto/regional o del usuario) y el total.
        /// Conserva la inclusión y los precios manuales del usuario al refrescar.
        /// </summary>
        private void RecalcularPrecios()
        {
            // Set before the lines are cleared and reset in finally, so an exception cannot leave
            // price edits ignored.
            _actualizandoPrecios = true;
            try
            {
                // Snapshot of user choices by key, so inclusion and manual prices survive the
                // rebuild.
                var previos = Lineas.ToDictionary(l => l.Key, l => (l.Incluir, l.Precio, l.EsManual));
                Lineas.Clear();

                // Null in whole-model mode, which asks CantidadDe for quantities across all
                // levels.
                var nivelesSel = ObtenerNivelesSeleccionados();
                var cultura = Lang.CurrentLang;

                // Lines follow the fixed order of PartidaKeys.Orden, not the detection order.
                foreach (var key in PartidaKeys.Orden)
                {
                    double cant = _data.CantidadDe(key, nivelesSel);
                    if (cant <= 0) continue; // solo lo relevante al alcance seleccionado

                    // Returns the stored user price when there is one for this key and country,
                    // otherwise the regional default, along with whether it is manual.
                    var (precio, manual) = _precios.ConvertWithCache(key, _cc, _overrides);
                    var nuevo = new InvoiceLine
                    {
                        Key = key,
                        Descripcion = StringLookup.Translate(cultura, StringTable.GetString443() + key),
                        Unidad = PartidaKeys.UnidadMetrica(key),
                        Cantidad = Math.Round(cant, 2),
                        PrecioAuto = _precios.Convert(key, _cc),
                        Precio = precio,
                        EsManual = manual
                    };
                    // A line kept from before keeps its inclusion, and a manual price from the
                    // previous pass overrides the stored or default one.
                    if (previos.TryGetValue(key, out var prev))
                    {
                        nuevo.Incluir = prev.Incluir;
                        if (prev.EsManual) { nuevo.Precio = prev.Precio; nuevo.EsManual = true; }
                    }
                    // Changes a line reports through Cambiado, such as inclusion, retotal without
                    // repricing.
                    nuevo.Cambiado = RecalcularTotales;
                    // An edited price counts as manual only if it differs from the default by more
                    // than 0.005: with a default of 12.50, 12.504 stays automatic and 12.51
                    // becomes manual.
                    nuevo.PropertyChanged += (_, e) => { if (!_actualizandoPrecios && e.PropertyName == nameof(InvoiceLine.Precio)) { nuevo.EsManual = Math.Abs(nuevo.Precio - nuevo.PrecioAuto) > 0.005; RecalcularTotales(); } };
                    Lineas.Add(nuevo);
                }
            }
            finally { _actualizandoPrecios = false; }
            // Runs outside the flagged block so the total reflects the final lines.
            RecalcularTotales();
        }

        /// <summary>
        /// Null means whole-model scope; an empty list means per-level scope with nothing selected.
        /// </summary>
        private List<string>? ObtenerNivelesSeleccionados()
            => ModoPorNivel ? Niveles.Where(n => n.IsSelected).Select(n => n.Nombre).ToList() : null;

        /// <summary>
        /// Sums the subtotals of included lines only and formats them with the regional culture.
        /// </summary>
        private void RecalcularTotales()
        {
            double total = Lineas.Where(l => l.Incluir).Sum(l => l.Subtotal);
            var cultura = TryCultura();
            // For example, a total of 12345.6 shows as the symbol, a space and 12,345.60 under a
            // culture using comma grouping and a dot decimal.
            TotalTexto = _currencySymbol + " " + total.ToString("#,##0.00", cultura);
        }

        /// <summary>
        /// Falls back to the current culture when the regional culture name cannot be resolved.
        /// </summary>
        private System.Globalization.CultureInfo TryCultura()
        {
            try { return System.Globalization.CultureInfo.GetCultureInfo(_cultureName); }
            catch { return System.Globalization.CultureInfo.CurrentCulture; }
        }

        // === Commands ===

        [RelayCommand]
        private void SeleccionarLogo()
        {
            // Title and file filter come from localized strings.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Lang.Get("Juan_Cont_LogoTitulo"),
                Filter = Lang.Get("Juan_Cont_LogoFiltro")
            };
            // Only a confirmed dialog changes the logo; cancelling keeps the current one.
            if (dlg.ShowDialog() == true) LogoPath = dlg.FileName;
        }

        /// <summary>
        /// Clears the logo so the contract is generated without one.
        /// </summary>
        [RelayCommand]
        private void QuitarLogo() => LogoPath = null;

        /// <summary>
        /// Manual generation: writes to a path chosen by the handler and opens the result when
        /// done.
        /// </summary>
        [RelayCommand]
        private void Generar() => GenerarContrato(false);

        /// <summary>Genera el contrato; auto = regeneración sobre la última ruta, sin abrir el archivo.</summary>
        private void GenerarContrato(bool auto)
        {
            // One generation at a time; IsBusy is cleared only in OnCompleted.
            if (IsBusy) return;

            // A work name and at least one included line with a positive quantity are required;
            // otherwise only the status message changes.
            if (string.IsNullOrWhiteSpace(NombreObra)) { StatusMessage = Lang.Get("Juan_Cont_FaltaObra"); return; }
            var seleccion = Lineas.Where(l => l.Incluir && l.Cantidad > 0).ToList();
            if (seleccion.Count == 0) { StatusMessage = Lang.Get("Juan_Cont_FaltaPartida"); return; }

            // Precios confirmados por el usuario se guardan (reproducibilidad).
            _overrides = Lineas.Where(l => l.EsManual && l.Precio > 0).ToDictionary(l => l.Key, l => l.Precio);
            _precios.SaveRates(_cc, _overrides);

            // Settings are saved on every generation, including automatic ones.
            SaveSettings();
            // The level list is empty in whole-model mode; the payment and duration conditions are
            // copied as entered.
            var cfg = new ContratoConfig
            {
                Modo = ModoPorNivel ? ContratoScopeMode.PorNivel : ContratoScopeMode.PorPartidas,
                NivelesSeleccionados = ModoPorNivel ? Niveles.Where(n => n.IsSelected).Select(n => n.Nombre).ToList() : new List<string>(),
                PartidasSeleccionadas = seleccion.Select(l => l.Key).ToList(),
                LanguageCode = IdiomaSeleccionado?.Code ?? Lang.CurrentLang,
                AdelantoPct = AdelantoPct,
                PlazoSemanas = Math.Max(1, PlazoSemanas),
                IncluirGarantia = IncluirGarantia,
                IncluirResolucion = IncluirResolucion,
                IncluirControversias = IncluirControversias
            };

            // Unit price of each selected line by key, used by both branches below.
            var precios = seleccion.ToDictionary(l => l.Key, l => l.Precio);
            // Bundles the party data, configuration and regional currency and culture so the
            // handler has everything it needs to build the document.
            var resuelto = new ContratoResolved
            {
                Datos = DatosActuales(),
                Config = cfg,
                CountryCode = _cc, CountryName = _countryName,
                CurrencyCode = _currencyCode, CurrencySymbol = _currencySymbol,
                CultureName = _cultureName,
                ArchivoModelo = _data.ArchivoModelo, FechaExtraccion = _data.FechaExtraccion
            };

            // Las líneas del contrato se copian aquí, en el hilo de UI, antes de encolar la generación.
            var idioma = resuelto.Config.LanguageCode;
            // In per-level mode a key with no price here was not selected, so it is skipped.
            var lineasConPrecio = precios;
            // Per-level mode creates one line per key and level with a positive quantity, ordered
            // by key and then by level, with the same unit price on every level.
            if (resuelto.Config.Modo == ContratoScopeMode.PorNivel)
            {
                var nivelesSel = ObtenerNivelesSeleccionados() ?? new List<string>();
                foreach (var key in PartidaKeys.Orden)
                {
                    if (!lineasConPrecio.TryGetValue(key, out var precioActual)) continue;
                    foreach (var nv in nivelesSel)
                    {
                        // Quantity is read again for this one level rather than split from the
                        // line total, and rounded to 2 decimals.
                        var cantNivel = _data.CantidadDe(key, new[] { nv });
                        if (cantNivel <= 0) continue;
                        resuelto.Lineas.Add(new LineaContrato
                        {
                            Key = key,
                            Descripcion = StringLookup.Translate(idioma, StringTable.GetString443() + key),
                            Nivel = nv,
                            Unidad = PartidaKeys.UnidadMetrica(key),
                            CantidadMetrica = Math.Round(cantNivel, 2),
                            PrecioUnitario = precioActual,
                            PrecioManual = Lineas.First(l => l.Key == key).EsManual
                        });
                    }
                }
            }
            else
            {
                // Whole-model mode copies each selected line as shown, with an empty level and the
                // already rounded quantity.
                foreach (var l in seleccion)
                    resuelto.Lineas.Add(new LineaContrato
                    {
                        Key = l.Key, Descripcion = StringLookup.Translate(idioma, StringTable.GetString443() + l.Key), Nivel = "",
                        Unidad = l.Unidad, CantidadMetrica = l.Cantidad, PrecioUnitario = l.Precio,
                        PrecioManual = l.EsManual
                    });
            }

            // A regeneration writes over the last output path; a manual one leaves OutputPath
            // unset.
            if (auto) resuelto.Config.OutputPath = _ultimaRuta; // regenera sobre la misma ruta

            IsBusy = true;
            // Remembered so OnCompleted can tell an automatic run from a manual one.
            _generandoAuto = auto;
            StatusMessage = Lang.Get("Juan_Cont_Generando");
            // Must be the last step: the request is only sent once IsBusy and the mode flag are
            // set.
            _handler.RequestGenerate(resuelto);
        }

        /// <summary>
        /// _generandoAuto marks the running generation as automatic; _regenerarPendiente is set by
        /// OnModelChanged and consumed by OnDetected.
        /// </summary>
        private bool _generandoAuto, _regenerarPendiente;

        /// <summary>
        /// All text fields are trimmed; the logo path and the date are passed unchanged.
        /// </summary>
        private ContratoProjectData DatosActuales() => new ContratoProjectData
        {
            NombreObra = NombreObra.Trim(),
            DireccionObra = DireccionObra.Trim(),
            Propietario = new ParteContractual { Nombre = PropietarioNombre.Trim(), Documento = PropietarioDoc.Trim(), Domicilio = PropietarioDomicilio.Trim() },
            Contratista = new ParteContractual { Nombre = ContratistaNombre.Trim(), Documento = ContratistaDoc.Trim(), Domicilio = ContratistaDomicilio.Trim(), Representante = Representante.Trim(), DocumentoRepresentante = RepresentanteDoc.Trim() },
            ResponsableTecnico = Responsable.Trim(),
            ColegiaturaResponsable = Colegiatura.Trim(),
            Jurisdiccion = Jurisdiccion.Trim(),
            LogoPath = LogoPath,
            Fecha = Fecha
        };

        /// <summary>
        /// Clears the busy state, and on success stores the output path that later regenerations
        /// write to.
        /// </summary>
        private void OnCompleted(OperationResult result)
        {
            void done()
            {
                IsBusy = false;
                var auto = _generandoAuto;
                _generandoAuto = false;
                if (result.Success)
                {
                    // Only success updates the path, so a failed generation keeps the previous
                    // target.
                    _ultimaRuta = result.OutputPath;
                    if (auto)
                        StatusMessage = string.Format(Lang.Get("Juan_Cont_AutoActualizado"), DateTime.Now.ToString("T"));
                    else
                    {
                        StatusMessage = string.Format(Lang.Get("Juan_Cont_Generado"), result.OutputPath);
                        // Manual success opens the generated file.
                        AbrirCarpeta(result.OutputPath);
                    }
                }
                else if (auto)
                {
                    StatusMessage = Lang.Get("Juan_Cont_AutoFallido");
                }
                else
                {
                    // The REMOVE_FILE error code gets its own localized message; any other error
                    // text is inserted into the generic error message.
                    StatusMessage = result.Error == "REMOVE_FILE"
                        ? Lang.Get("Juan_Cont_ArchivoAbierto")
                        : string.Format(Lang.Get("Juan_Cont_Error"), result.Error);
                }
            }

            // Same marshalling as OnDetected: run directly on the UI thread, otherwise Invoke and
            // wait.
            if (_dispatcher.CheckAccess()) done(); else _dispatcher.Invoke((Action)done);
        }

        /// <summary>Ruta de la última generación — objetivo de la regeneración automática.</summary>
        private string? _ultimaRuta;

        /// <summary>
        /// Opens the file itself with its associated application via the shell, and only when it
        /// exists; any failure is logged, not thrown.
        /// </summary>
        private static void AbrirCarpeta(string? path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) { ErrorLogger.LogException(nameof(ContractViewModel), "Juan_Cont_AbrirDOCX", ex); }
        }

        // === Persistencia local del proyecto ===
        private sealed class PersistedSettings
        {
            /// <summary>
            /// Defaults match the field defaults, so properties missing from the JSON load the same
            /// values as a fresh start.
            /// </summary>
            public string NombreObra { get; set; } = "";
            public string DireccionObra { get; set; } = "";
            public string PropietarioNombre { get; set; } = "";
            public string PropietarioDoc { get; set; } = "";
            public string PropietarioDomicilio { get; set; } = "";
            public string ContratistaNombre { get; set; } = "";
            public string ContratistaDoc { get; set; } = "";
            public string ContratistaDomicilio { get; set; } = "";
            public string Representante { get; set; } = "";
            public string RepresentanteDoc { get; set; } = "";
            public string Responsable { get; set; } = "";
            public string Colegiatura { get; set; } = "";
            public string Jurisdiccion { get; set; } = "";
            public string? LogoPath { get; set; }
            public string? Idioma { get; set; }
            public double AdelantoPct { get; set; } = 50;
            public int PlazoSemanas { get; set; } = 8;
            public bool IncluirGarantia { get; set; } = true;
            public bool IncluirResolucion { get; set; } = true;
            public bool IncluirControversias { get; set; } = true;
            public bool ModoPorNivel { get; set; } = true;
        }

        /// <summary>
        /// Restores saved values over the defaults. A missing or null file changes nothing, and any
        /// read or parse error is only logged.
        /// </summary>
        private void CargarPersistencia()
        {
            try
            {
                if (!File.Exists(PersistPath)) return;
                var p = System.Text.Json.JsonSerializer.Deserialize<PersistedSettings>(File.ReadAllText(PersistPath));
                if (p == null) return;
                NombreObra = p.NombreObra; DireccionObra = p.DireccionObra;
                PropietarioNombre = p.PropietarioNombre; PropietarioDoc = p.PropietarioDoc; PropietarioDomicilio = p.PropietarioDomicilio;
                ContratistaNombre = p.ContratistaNombre; ContratistaDoc = p.ContratistaDoc; ContratistaDomicilio = p.ContratistaDomicilio;
                Representante = p.Representante; RepresentanteDoc = p.RepresentanteDoc;
                Responsable = p.Responsable; Colegiatura = p.Colegiatura; Jurisdiccion = p.Jurisdiccion;
                // A logo whose file no longer exists is dropped.
                LogoPath = !string.IsNullOrWhiteSpace(p.LogoPath) && File.Exists(p.LogoPath) ? p.LogoPath : null;
                AdelantoPct = p.AdelantoPct; PlazoSemanas = p.PlazoSemanas;
                IncluirGarantia = p.IncluirGarantia; IncluirResolucion = p.IncluirResolucion; IncluirControversias = p.IncluirControversias;
                // Setting this can rebuild the lines through OnModoPorNivelChanged, which with no
                // detection yet yields no lines.
                ModoPorNivel = p.ModoPorNivel;
                // An unknown saved language code keeps the current selection.
                if (!string.IsNullOrWhiteSpace(p.Idioma))
                    IdiomaSeleccionado = Idiomas.FirstOrDefault(i => i.Code == p.Idioma) ?? IdiomaSeleccionado;
            }
            catch (Exception ex) { ErrorLogger.LogException(nameof(ContractViewModel), "Juan_Cont_CargarPersistencia", ex); }
        }

        /// <summary>
        /// Public so callers can also save outside generation; write errors are logged and never
        /// thrown.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                var p = new PersistedSettings
                {
                    NombreObra = NombreObra.Trim(), DireccionObra = DireccionObra.Trim(),
                    PropietarioNombre = PropietarioNombre.Trim(), PropietarioDoc = PropietarioDoc.Trim(), PropietarioDomicilio = PropietarioDomicilio.Trim(),
                    ContratistaNombre = ContratistaNombre.Trim(), ContratistaDoc = ContratistaDoc.Trim(), ContratistaDomicilio = ContratistaDomicilio.Trim(),
                    Representante = Representante.Trim(), RepresentanteDoc = RepresentanteDoc.Trim(),
                    Responsable = Responsable.Trim(), Colegiatura = Colegiatura.Trim(), Jurisdiccion = Jurisdiccion.Trim(),
                    LogoPath = LogoPath,
                    Idioma = IdiomaSeleccionado?.Code,
                    AdelantoPct = AdelantoPct, PlazoSemanas = PlazoSemanas,
                    IncluirGarantia = IncluirGarantia, IncluirResolucion = IncluirResolucion, IncluirControversias = IncluirControversias,
                    ModoPorNivel = ModoPorNivel
                };
                // Creates the folder on first save so WriteAllText does not fail.
                Directory.CreateDirectory(Path.GetDirectoryName(PersistPath)!);
                File.WriteAllText(PersistPath, System.Text.Json.JsonSerializer.Serialize(p, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { ErrorLogger.LogException(nameof(ContractViewModel), StringTable.GetString450(), ex); }
        }

        /// <summary>
        /// Saves the settings, disposes the watcher so model changes stop triggering detection, and
        /// detaches from the handler so its events no longer reach this instance.
        /// </summary>
        public void Shutdown()
        {
            SaveSettings();
            _vigilante?.Dispose();
            _vigilante = null;
            _handler.Detected -= OnDetected;
            _handler.Completed -= OnCompleted;
        }
    }
}
