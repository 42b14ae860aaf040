/*
 * Creates a terrain in the active Revit document from one of two sources: a polygon drawn on a
 * WebView2-hosted map, whose bounding box drives a DEM download and surface sampling, or a
 * surveyed point file that is parsed and meshed locally. The page posts JSON messages that
 * OnMapMessage handles, and the window calls page functions through ExecJs. Both paths end in
 * TerrainImporter.Import passed to RunOnRevitThread, under the shared _ocupado flag that Ocupar
 * keeps in step with the buttons. After a file import the window can watch that file, debounce its
 * change events and re-import it over the same terrain when its fingerprint changes. Preferences
 * load in the constructor and are saved after each successful import and on close.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Addin.BrickPlacement;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Budgeting;
using RevitDispatcher2 = Budgeting.RevitDispatcher2;
using TerrainMesher = Finishes.TerrainMesher;
using MelmeBex.Localization;
using ContractDocuments;
using Diagnostics2;
using Finishes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ComboBox = System.Windows.Controls.ComboBox;

namespace MelmeBex.UI.Views.BIM
{
    public partial class EarBimWindow : Window
    {
        /// <summary>
        /// Every number written into settings, the map HTML or JavaScript goes through this
        /// culture, so decimals always use a dot whatever the user's locale; text shown to the user
        /// uses CurrentCulture instead.
        /// </summary>
        private static readonly CultureInfo Ic = CultureInfo.InvariantCulture;

        /// <summary>
        /// Only read to check for an active document before an import starts; the Revit work itself
        /// goes through _eventos.
        /// </summary>
        private readonly UIApplication _uiApp;
        private readonly RevitDispatcher2 _eventos;
        /// <summary>
        /// Loaded once here and then changed in place by map messages and SaveSettings; nothing
        /// reaches disk until SettingsStore.Save.
        /// </summary>
        private readonly PluginSettings _settings;

        /// <summary>
        /// Created at the start of InitWebView; if the core fails to start, the control exists but
        /// CoreWebView2 stays null, which is why LoadMap and ExecJs check it.
        /// </summary>
        private WebView2? _webView;
        /// <summary>Anillo de la zona en WGS84 (lat, lng), en el orden en que el
        /// usuario lo dibujó.</summary>
        private List<(double Lat, double Lng)>? _zona;
        /// <summary>
        /// True while any import runs; set only through Ocupar so the buttons follow it, and it
        /// makes ReleerSeguidoAsync postpone its re-read.
        /// </summary>
        private bool _ocupado;
        /// <summary>
        /// Stays at 30 when the saved resolution matches no combo item, because ApplySettings only
        /// overwrites it with a parsed tag.
        /// </summary>
        private int _resolucionM = 30;

        // ---- Seguimiento en vivo --------------------------------------------
        // Un solo archivo a la vez. La huella permite ignorar las reescrituras que
        // dejan el mismo contenido, en lugar de volver a importar en bucle.
        private FileSystemWatcher? _vigia;
        /// <summary>
        /// Debounce timer for file changes; each watcher event restarts it, so the re-read runs
        /// once, 1.5 s after the last event of a burst.
        /// </summary>
        private readonly DispatcherTimer _espera;
        /// <summary>
        /// Null when nothing is followed; ReleerSeguidoAsync compares it with its own snapshot
        /// after awaiting, to notice a stop or a switch made meanwhile.
        /// </summary>
        private string? _archivoSeguido;
        /// <summary>
        /// Set only after a file import reaches Revit successfully, so a failed import keeps the
        /// previous fingerprint and the next change is tried again.
        /// </summary>
        private string _huellaArchivo = "";
        /// <summary>
        /// -1 means nothing is followed, the same value a fresh file import passes as reemplazar.
        /// </summary>
        private long _terrenoSeguido = -1;
        /// <summary>
        /// Passed back on each re-import so the replacement terrain keeps the local origin of the
        /// one it replaces.
        /// </summary>
        private Vertex3D? _origenSeguido;

        // Lo último importado desde archivo: al activar el seguimiento se vigila
        // ese archivo sin volver a pedirlo.
        private string? _ultimoArchivo;
        /// <summary>
        /// Kept apart from the follow state so turning on ChkSeguir later can watch this terrain
        /// even if no following was active at import time.
        /// </summary>
        private ImportResult? _ultimoTerreno;

        internal EarBimWindow(UIApplication uiApp, RevitDispatcher2 eventos)
        {
            _uiApp = uiApp;
            _eventos = eventos;
            _settings = SettingsStore.Load();

            // Debounce: así una ráfaga de eventos del FSW no encola una re-medida
            // por cada uno.
            _espera = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            // The timer is stopped first so one burst causes one re-read; ReleerSeguidoAsync may
            // start it again to retry later.
            _espera.Tick += async (_, _) =>
            {
                _espera.Stop();
                await ReleerSeguidoAsync();
            };

            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this);

            // Must run after InitializeComponent, which creates the combos, and before
            // InitWebView, because LoadMap injects _resolucionM into the page.
            ApplySettings();
            InitWebView();
        }

        // ------------------------------------------------------------------
        // Preferencias
        // ------------------------------------------------------------------

        private void ApplySettings()
        {
            // Saved values pick items by tag, e.g. Resolution 10 becomes "10" and selects the
            // second item; a value with no matching tag leaves the combo without a selection.
            Elegir(CmbResolution, _settings.Resolution.ToString(Ic));
            Elegir(CmbSource, _settings.DataSource);
            Elegir(CmbPointFormat, _settings.FormatoPuntos);
            Elegir(CmbDensidad, _settings.DensidadPuntos.ToString(Ic));

            // Reading back from the selected item keeps _resolucionM to one of the listed values;
            // with no selection, parsing a null tag fails and 30 remains.
            if (int.TryParse(Etiqueta(CmbResolution), out var r)) _resolucionM = r;

            ChkSuavizarSat.IsChecked = _settings.SuavizarCurvas;
            ChkCoordReales.IsChecked = _settings.CoordenadasReales;
            ChkSuavizar.IsChecked = _settings.DensificarPuntos;
            ChkSeguir.IsChecked = false;     // cada sesión abre apagado
        }

        /// <summary>
        /// Copies the current controls and map state into _settings and writes them; called after
        /// each successful import and from OnClosed.
        /// </summary>
        private void SaveSettings()
        {
            _settings.Resolution = _resolucionM;
            // Combos with no selection give null tags, so each setting falls back to its default
            // here.
            _settings.DataSource = Etiqueta(CmbSource) ?? "copernicus";
            _settings.SuavizarCurvas = ChkSuavizarSat.IsChecked ?? false;
            _settings.CoordenadasReales = ChkCoordReales.IsChecked ?? false;
            _settings.FormatoPuntos = Etiqueta(CmbPointFormat) ?? "Auto";
            _settings.DensificarPuntos = ChkSuavizar.IsChecked ?? false;
            // A density tag that doesn't parse leaves the stored density unchanged.
            if (double.TryParse(Etiqueta(CmbDensidad) ?? "", NumberStyles.Float, Ic, out var d))
                _settings.DensidadPuntos = d;

            _settings.SeguirArchivo = ChkSeguir.IsChecked ?? false;

            // A null zone does not clear the stored ring here; only selectionCleared and BtnClear
            // do, so a selection with fewer than three points keeps the last saved ring.
            if (_zona != null) _settings.Zona = _zona.Select(v => new[] { v.Lat, v.Lng }).ToList();
            SettingsStore.Save(_settings);
        }

        /// <summary>
        /// Tags are matched case-insensitively and the first match wins; a null or unknown tag
        /// changes nothing.
        /// </summary>
        private static void Elegir(ComboBox combo, string? tag)
        {
            foreach (ComboBoxItem it in combo.Items)
            {
                if (string.Equals(it.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                { it.IsSelected = true; return; }
            }
        }

        /// <summary>
        /// Null when nothing is selected or the item has no Tag; every caller supplies its own
        /// default.
        /// </summary>
        private static string? Etiqueta(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString();

        // ------------------------------------------------------------------
        // Mapa
        // ------------------------------------------------------------------

        private async void InitWebView()
        {
            // async void, so every failure must be caught here; the fallback message, disabled
            // buttons and an error dialog replace the map.
            try
            {
                _webView = new WebView2
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch
                };
                MapContainer.Children.Add(_webView);

                // A fixed folder under LocalApplicationData serves as the WebView2 user data
                // folder; CreateDirectory does nothing if it already exists.
                var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MelmeBex", "EarBim", "WebCache");
                Directory.CreateDirectory(cache);

                // Null browser folder and options use the installed runtime with default settings.
                var entorno = await CoreWebView2Environment.CreateAsync(null, cache, null);
                await _webView.EnsureCoreWebView2Async(entorno);

                // Subscribed before LoadMap so messages the page posts while loading are not lost.
                _webView.CoreWebView2.WebMessageReceived += OnMapMessage;
                LoadMap();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EarBim", "EarBimWindow.InitWebView", ex.Message, ex);
                // Ocupar also checks this visibility, so BtnImport stays disabled for the life of
                // the window once the map has failed.
                FallbackMsg.Visibility = Visibility.Visible;
                BtnImport.IsEnabled = false;
                BtnClear.IsEnabled = false;
                Dialogs.Error("WebView2: " + ex.Message, Title);
            }
        }

        /// <summary>
        /// Carga el mapa por NavigateToString desde el recurso embebido, con la
        /// última vista, capa, resolución y zona guardadas.
        /// </summary>
        private void LoadMap()
        {
            // Without a started core there is nowhere to navigate; this also covers a call after
            // OnClosed has disposed the control.
            if (_webView?.CoreWebView2 == null) return;

            var asm = typeof(EarBimWindow).Assembly;
            // The page is an embedded resource; if it is missing the error dialog shows only its
            // file name and the map stays blank.
            using var recurso = asm.GetManifestResourceStream("MelmeBex.Resources.EarBim.MapHost.html");
            if (recurso == null)
            {
                Dialogs.Error("MapHost.html", Title);
                return;
            }

            string html;
            using (var sr = new StreamReader(recurso))
                html = sr.ReadToEnd();

            // Drops null entries and entries with fewer than two values, and keeps only the first
            // two, so [lat, lng, z] becomes [lat, lng].
            var anillo = _settings.Zona
                .Where(v => v != null && v.Length >= 2)
                .Select(v => new[] { v[0], v[1] })
                .ToList();

            // Plain text substitution of placeholders: coordinates with six decimals, zoom rounded
            // with F0 (12.6 gives "13"), and the ring as a JSON array only when it has at least
            // three vertices, otherwise the literal null.
            html = html
                .Replace("_CFG_LAT_", _settings.LastCenterLat.ToString("F6", Ic))
                .Replace("_CFG_LNG_", _settings.LastCenterLng.ToString("F6", Ic))
                .Replace("_CFG_ZOOM_", _settings.LastZoom.ToString("F0", Ic))
                .Replace("_CFG_LAYER_", _settings.Capa)
                .Replace("_CFG_RES_", _resolucionM.ToString(Ic))
                .Replace("_CFG_ZONA_", anillo.Count >= 3 ? JsonConvert.SerializeObject(anillo) : "null");

            _webView.CoreWebView2.NavigateToString(html);
        }

        /// <summary>
        /// Messages are JSON objects with a "type" field; unknown types are ignored and any parse
        /// or conversion error is only logged.
        /// </summary>
        private void OnMapMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var msg = JObject.Parse(e.TryGetWebMessageAsString());
                switch (msg["type"]?.Value<string>())
                {
                    case "selectionChanged":
                        // Each point arrives as a two-element array read as (lat, lng), matching
                        // the order of _zona; fewer than three points means no zone, which
                        // disables BtnImport via ActualizarEstimado.
                        var pts = new List<(double, double)>();
                        foreach (var p in msg["points"] as JArray ?? new JArray())
                            pts.Add((p[0]!.Value<double>(), p[1]!.Value<double>()));
                        _zona = pts.Count >= 3 ? pts : null;
                        ActualizarEstimado();
                        break;

                    case "selectionCleared":
                        _zona = null;
                        // Also clears the stored ring so the next LoadMap does not redraw it.
                        _settings.Zona.Clear();
                        ActualizarEstimado();
                        break;

                    case "mapMoved":
                        // Missing keys keep the previous values; the view only reaches disk on the
                        // next SaveSettings.
                        _settings.LastCenterLat = msg["lat"]?.Value<double>() ?? _settings.LastCenterLat;
                        _settings.LastCenterLng = msg["lng"]?.Value<double>() ?? _settings.LastCenterLng;
                        _settings.LastZoom = msg["zoom"]?.Value<double>() ?? _settings.LastZoom;
                        break;

                    case "layerChanged":
                        _settings.Capa = msg["layer"]?.Value<string>() ?? _settings.Capa;
                        break;
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("EarBim", "EarBimWindow.OnMapMessage", ex); }
        }

        /// <summary>
        /// The script's return value is ignored; with no core the call silently does nothing.
        /// </summary>
        private async Task ExecJs(string js)
        {
            if (_webView?.CoreWebView2 != null)
                await _webView.CoreWebView2.ExecuteScriptAsync(js);
        }

        // ------------------------------------------------------------------
        // Muestreo
        // ------------------------------------------------------------------

        /// <summary>
        /// Paso pedido en metros: la resolución nativa (30) se pide como 0; el
        /// resto, tal cual.
        /// </summary>
        private double PasoPedido => _resolucionM == 30 ? 0 : _resolucionM;

        /// <summary>Presupuesto de puntos al muestrear.</summary>
        private const int LimitePuntos = 15_000;

        /// <summary>Centro del rectángulo envolvente de la zona dibujada.</summary>
        private static (double Lat, double Lng) Centro(IReadOnlyList<(double Lat, double Lng)> zona) => (
            (zona.Min(v => v.Lat) + zona.Max(v => v.Lat)) / 2d,
            (zona.Min(v => v.Lng) + zona.Max(v => v.Lng)) / 2d);

        /// <summary>
        /// Unit depends on size: 9,500 m² shows as "9,500 m²", 25,000 m² as "2.50 ha", 3,400,000 m²
        /// as "3.40 km²", using the user's number format.
        /// </summary>
        private static string FormatoArea(double m2)
            => m2 < 10_000 ? m2.ToString("N0", CultureInfo.CurrentCulture) + " m²"
             : m2 < 1_000_000 ? (m2 / 10_000).ToString("N2", CultureInfo.CurrentCulture) + " ha"
             : (m2 / 1_000_000).ToString("N2", CultureInfo.CurrentCulture) + " km²";

        /// <summary>
        /// Recomputes the point estimate shown on the map whenever the zone or resolution changes;
        /// async void, so errors are caught and logged here.
        /// </summary>
        private async void ActualizarEstimado()
        {
            try
            {
                if (_zona == null)
                {
                    BtnImport.IsEnabled = false;
                    return;
                }

                // The bounding-box centre picks the UTM zone for the polygon and the latitude for
                // the DEM sample spacing.
                var (lat, lng) = Centro(_zona);
                var poligono = SurfaceBuilder.ProjectZone(_zona, UtmZone.FromLongitude(lat, lng));
                var pasoDem = SurfaceBuilder.CellStepDegrees(lat, DemTiles.SamplesPerDegreeForLatitude(lat));
                // FitCellSize returns the step and gives the cell count through celdas; a step of
                // 0 means native spacing, so the DEM step is shown instead.
                var paso = SurfaceBuilder.FitCellSize(poligono, PasoPedido, pasoDem, out var celdas, LimitePuntos);
                var pasoMostrado = paso > 0 ? paso : pasoDem;
                // Marks a widened step, e.g. 5 m requested and 7.5 m returned; with native
                // resolution PasoPedido is 0, so any positive returned step counts as widened.
                var abierto = paso > 0 && paso > PasoPedido + 1e-9;

                // Unlike Ocupar, this also requires a valid polygon.
                BtnImport.IsEnabled = !_ocupado && poligono.Valido;

                var aviso = abierto
                    ? string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_PasoAbierto"), pasoMostrado, LimitePuntos)
                    : "";
                // The warning is serialized with JsonConvert so it reaches the page as a quoted,
                // escaped JS string, e.g. setEstimate(1234,10.0,"").
                await ExecJs(string.Format(Ic, "setEstimate({0},{1:F1},{2});", celdas, pasoMostrado, JsonConvert.SerializeObject(aviso)));
            }
            catch (Exception ex) { ErrorLogger.LogException("EarBim", "EarBimWindow.ActualizarEstimado", ex); }
        }

        private async void CmbResolution_Changed(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // IsLoaded filters out the SelectionChanged raised while ApplySettings selects the
                // saved item in the constructor; LoadMap passes that value to the page instead.
                if (!IsLoaded || !int.TryParse(Etiqueta(CmbResolution), out var r)) return;
                _resolucionM = r;
                await ExecJs(string.Format("setResolution({0});", r));
                ActualizarEstimado();
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "EarBimWindow.CmbResolution_Changed", $"[EarBim] CmbResolution: {ex.Message}", ex); }
        }

        /// <summary>
        /// Clears both the in-memory zone and the stored ring, then tells the page to remove its
        /// drawing.
        /// </summary>
        private async void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _zona = null;
                _settings.Zona.Clear();
                BtnImport.IsEnabled = false;
                await ExecJs("clearSelection();");
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "EarBimWindow.BtnClear_Click", $"[EarBim] BtnClear: {ex.Message}", ex); }
        }

        private async void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            // Re-checked because the button state can lag behind a zone change or a running
            // import.
            if (_ocupado || _zona == null) return;
            if (_uiApp.ActiveUIDocument?.Document == null)
            {
                Dialogs.Show("EAR BIM", Lang.Get("Common_NoDocument"), Dialogs.MessageIcon.Warning);
                return;
            }

            // Works on a copy so a map message replacing _zona during the awaits cannot change
            // this run.
            var zona = _zona.ToList();
            var (lat, lng) = Centro(zona);
            var huso = UtmZone.FromLongitude(lat, lng);
            // Any tag other than "srtm", including no selection, picks Copernicus.
            var fuente = Etiqueta(CmbSource) == "srtm" ? PointSourceMode.Srtm : PointSourceMode.Copernicus;
            // All inputs are captured before the first await, so changing the controls mid-import
            // has no effect on this run.
            var pasoM = PasoPedido;
            var suave = ChkSuavizarSat.IsChecked ?? false;
            var reales = ChkCoordReales.IsChecked ?? false;

            using var cts = new CancellationTokenSource();
            var progreso = new ImportProgressWindow(cts) { Owner = this };
            Ocupar(true);
            progreso.Show();
            try
            {
                var avance = new Progress<ProgressReport>(p => progreso.Report(p));
                // Tiles are requested for the zone's bounding box; the token lets cancellation
                // stop the download.
                var bajada = await DemTiles.LoadGridAsync(fuente,
                    zona.Min(v => v.Lat), zona.Max(v => v.Lat),
                    zona.Min(v => v.Lng), zona.Max(v => v.Lng),
                    avance, cts.Token);

                progreso.Report(new ProgressReport { Message = Lang.Get("EarBim_Muestreando") });
                // Sampling runs on the thread pool; passing the token to Task.Run only prevents a
                // start that was already cancelled.
                var superficie = await Task.Run(
                    () => SurfaceBuilder.BuildSurface(bajada.Ventana, zona, huso, pasoM, suave, LimitePuntos), cts.Token);

                progreso.SinCancelar(Lang.Get("EarBim_CreatingSurface"));
                // The source label joins every source reported by the download, e.g. two sources
                // as "A + B".
                var pedido = new ImportRequest(superficie, SurfaceSource.Satelite, reales, string.Join(" + ", bajada.Fuentes))
                {
                    Huso = huso,
                    Lat = lat,
                    Lng = lng
                };
                // DocumentoActivo runs on the Revit thread and throws into the catch below if the
                // document closed during the download; no token is passed, so this step cannot be
                // cancelled.
                var r = await _eventos.RunOnRevitThread(app => TerrainImporter.Import(app, DocumentoActivo(app), pedido));

                progreso.Close();
                // Settings, including the zone, are saved only after a successful import.
                SaveSettings();
                Dialogs.Success(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_Creado"), r.Puntos, pedido.Fuente), Title);

                var texto = new StringBuilder();
                texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResPuntos"), r.Puntos, superficie.Nativos, superficie.Interpolados));
                texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResPaso"), superficie.PasoM, superficie.PasoDemM));
                texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResFuente"), pedido.Fuente));
                texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResCotas"), superficie.MinZ, superficie.MaxZ));
                texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResArea"), FormatoArea(superficie.AreaM2)));
                // The filled-gaps line appears only when the download had to fill some.
                if (bajada.Rellenos > 0)
                    texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResHuecos"), bajada.Rellenos));
                Resumen(texto, r);

                Dialogs.Show("EAR BIM", texto.ToString().TrimEnd(), Dialogs.MessageIcon.Information);
            }
            catch (OperationCanceledException)
            {
                progreso.Close();
                // Cancellation is reported as information, not as an error.
                Dialogs.Info(Lang.Get("EarBim_Cancelado"), Title);
            }
            catch (Exception ex)
            {
                progreso.Close();
                Dialogs.Error(ex.Message, Title);
                Dialogs.Show("EAR BIM", ex.Message, Dialogs.MessageIcon.Error);
            }
            finally
            {
                // Runs on every path, so the buttons always come back after a success, a
                // cancellation or an error.
                Ocupar(false);
            }
        }

        // ------------------------------------------------------------------
        // Importar puntos
        // ------------------------------------------------------------------

        /// <summary>
        /// Guarda del modelo activo para lo que corre en el hilo de Revit. Sin
        /// documento activo la operación no procede: se lanza dentro del try de cada
        /// handler para que termine por su rama de error existente.
        /// </summary>
        private static Document DocumentoActivo(UIApplication app)
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null)
            {
                throw new InvalidOperationException(Lang.Get("Common_NoDocument"));
            }
            return doc;
        }

        private async void BtnImportPoints_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is not even opened while another import is running.
            if (_ocupado) return;
            if (_uiApp.ActiveUIDocument?.Document == null)
            {
                Dialogs.Show("EAR BIM", Lang.Get("Common_NoDocument"), Dialogs.MessageIcon.Warning);
                return;
            }

            var dlg = new OpenFileDialog
            {
                Title = Lang.Get("EarBim_ImportarPuntosCsvTxt"),
                Filter = "CSV / TXT (*.csv;*.txt;*.xyz;*.pnezd)|*.csv;*.txt;*.xyz;*.pnezd|*.*|*.*"
            };
            if (!(dlg.ShowDialog(this) ?? false)) return;

            // Any previous watch stops before the new file is imported, so its events cannot start
            // a re-import against the old terrain.
            DetenerSeguimiento();
            // -1 and a null origin make this a new terrain rather than a replacement.
            var r = await ImportarArchivoAsync(dlg.FileName, -1, null, enVivo: false);
            // Null means the error was already reported inside ImportarArchivoAsync; the
            // last-import state is then left as it was.
            if (r == null) return;

            _ultimoArchivo = dlg.FileName;
            _ultimoTerreno = r;
            // With the box already checked, the newly imported file is watched at once; otherwise
            // ChkSeguir_Changed starts it later from _ultimoArchivo.
            if (ChkSeguir.IsChecked ?? false) Seguir(dlg.FileName, r);
        }

        /// <summary>
        /// Shared by manual imports and live re-imports; enVivo swaps the full summary for a short
        /// timestamped notice and suppresses the error box, so a watched file does not raise modal
        /// dialogs on each save.
        /// </summary>
        private async Task<ImportResult?> ImportarArchivoAsync(string ruta, long reemplazar, Vertex3D? origenLocal, bool enVivo)
        {
            Ocupar(true);
            try
            {
                // A tag that is not a PointFormat name, or no selection, falls back to Auto.
                if (!Enum.TryParse<PointFormat>(Etiqueta(CmbPointFormat) ?? "", out var formato)) formato = PointFormat.Auto;

                // 0 means no densification; with the box checked the density tag is used, e.g. "5"
                // gives 5, and an unparseable tag gives 2.
                var paso = 0d;
                if ((ChkSuavizar.IsChecked ?? false)
                    && !double.TryParse(Etiqueta(CmbDensidad) ?? "", NumberStyles.Float, Ic, out paso))
                    paso = 2d;
                var reales = ChkCoordReales.IsChecked ?? false;

                // Lines and fingerprint come from the same read, so the stored fingerprint matches
                // exactly the content that was imported.
                var (lineas, huella) = await LeerArchivoAsync(ruta);
                var lectura = PointFileReader.ParseLines(lineas, formato);
                // Fewer than three points cannot form a surface; the throw ends in the catch,
                // which reports the count.
                if (lectura.Puntos.Count < 3)
                    throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_PocosPuntos"), lectura.Puntos.Count));

                // Meshing runs on the thread pool to keep the window responsive.
                var superficie = await Task.Run(() => TerrainMesher.BuildMesh(lectura.Puntos, paso));

                var pedido = new ImportRequest(superficie, SurfaceSource.Campo, reales, Path.GetFileName(ruta))
                {
                    Archivo = ruta,
                    Reemplazar = reemplazar,
                    OrigenLocal = origenLocal
                };
                var r = await _eventos.RunOnRevitThread(app => TerrainImporter.Import(app, DocumentoActivo(app), pedido));

                // Recorded only after Revit succeeded, for both manual and live imports, so the
                // watcher compares against the last content that actually made it into the model.
                _huellaArchivo = huella;
                SaveSettings();

                if (enVivo)
                {
                    Dialogs.Success(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_Actualizado"),
                        DateTime.Now.ToString("HH:mm:ss", CultureInfo.CurrentCulture), superficie.Nativos, Path.GetFileName(ruta)), Title);
                    return r;
                }

                Dialogs.Success(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_Creado"), r.Puntos, pedido.Fuente), Title);

                var texto = new StringBuilder();
                // Optional lines below appear only for non-zero counts, so a clean file gives a
                // short summary.
                texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResMedidos"), superficie.Nativos, lectura.Columnas));
                if (superficie.Interpolados > 0)
                    texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResDensificados"), superficie.Interpolados, paso));
                if (superficie.Repetidos > 0)
                    texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResRepetidos"), superficie.Repetidos));
                if (superficie.Recortados > 0)
                    texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResSueltos"), superficie.Recortados));
                if (lectura.Ignoradas > 0)
                    texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResIgnoradas"), lectura.Ignoradas));
                texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResCotas"), superficie.MinZ, superficie.MaxZ));
                texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResArea"), FormatoArea(superficie.AreaM2)));
                Resumen(texto, r);

                Dialogs.Show("EAR BIM", texto.ToString().TrimEnd(), Dialogs.MessageIcon.Information);
                return r;
            }
            catch (Exception ex)
            {
                Dialogs.Error(ex.Message, Title);
                if (!enVivo) Dialogs.Show("EAR BIM", ex.Message, Dialogs.MessageIcon.Error);
                // Null tells both callers to keep their previous state.
                return null;
            }
            finally
            {
                // Runs on every path, so the busy flag and buttons are always restored.
                Ocupar(false);
            }
        }

        private static void Resumen(StringBuilder texto, ImportResult r)
        {
            // Common ending of both summaries: replacements, origin placement and warnings from
            // the importer.
            if (r.Reemplazados > 0) texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResReemplazo"), r.Reemplazados));
            // The zone suffix is added only when the result carries one, e.g. " (UTM 30N)".
            var huso = string.IsNullOrEmpty(r.Huso) ? "" : " (UTM " + r.Huso + ")";
            // Three cases: no shared coordinates means an internal origin; shared and
            // georeferenced shows the origin's easting, northing and elevation; shared only shows
            // the zone.
            if (!r.Compartidas)
                texto.AppendLine(Lang.Get("EarBim_ResOrigenInterno"));
            else if (r.Georreferenciado)
                texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResUbicado"), r.EsteOrigen, r.NorteOrigen, r.CotaOrigen, huso));
            else
                texto.AppendLine(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_ResCompartidas"), huso));

            // Importer warnings come last, one per line, in the order the result lists them.
            foreach (var a in r.Avisos) texto.AppendLine(a);
        }

        // ------------------------------------------------------------------
        // Seguimiento en vivo
        // ------------------------------------------------------------------

        private void Seguir(string ruta, ImportResult terreno)
        {
            // One file at a time: any earlier watch is dropped first.
            DetenerSeguimiento();

            var carpeta = Path.GetDirectoryName(ruta);
            // A path without a folder cannot be watched; since the state was just reset, following
            // simply stays off.
            if (string.IsNullOrEmpty(carpeta)) return;

            _archivoSeguido = ruta;
            _terrenoSeguido = terreno.ElementId;
            _origenSeguido = terreno.OrigenLocal;

            // The filter is the exact file name, so other files in the folder raise no events.
            _vigia = new FileSystemWatcher(carpeta, Path.GetFileName(ruta))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size
                             | NotifyFilters.LastWrite | NotifyFilters.CreationTime
            };

            // Watcher events arrive on pool threads, so the timer restart is posted to the
            // window's dispatcher; each event pushes the re-read 1.5 s past the latest one.
            FileSystemEventHandler cambio = (_, _) =>
                Dispatcher.BeginInvoke(new Action(() => { _espera.Stop(); _espera.Start(); }));

            _vigia.Changed += cambio;
            _vigia.Created += cambio;
            // RenamedEventArgs needs its own handler type, so it is forwarded to the same
            // debounce.
            _vigia.Renamed += (s, a) => cambio(s, a);
            _vigia.EnableRaisingEvents = true;

            Dialogs.Info(string.Format(CultureInfo.CurrentCulture, Lang.Get("EarBim_Siguiendo"), Path.GetFileName(ruta)), Title);
        }

        private void DetenerSeguimiento()
        {
            // Stopping the timer first keeps a pending tick from re-importing after following
            // ends; the fingerprint and last import are kept.
            _espera.Stop();
            if (_vigia != null)
            {
                _vigia.EnableRaisingEvents = false;
                _vigia.Dispose();
                _vigia = null;
            }
            _archivoSeguido = null;
            _terrenoSeguido = -1;
            _origenSeguido = null;
        }

        private async Task ReleerSeguidoAsync()
        {
            // Snapshot of the path so the check after the import can tell whether following
            // changed meanwhile.
            var ruta = _archivoSeguido;
            // A missing file, e.g. mid-replacement, is skipped without retry; a later Created or
            // Renamed event restarts the timer.
            if (ruta == null || !File.Exists(ruta)) return;

            // Si hay una importación en curso, reintentar al terminar.
            if (_ocupado)
            {
                // Polls again every 1.5 s until the running import finishes.
                _espera.Start();
                return;
            }

            try
            {
                // Only the fingerprint is needed here; ImportarArchivoAsync reads the file again.
                var (_, huella) = await LeerArchivoAsync(ruta);
                if (huella == _huellaArchivo) return; // mismo contenido → sin re-medir
            }
            catch (IOException)
            {
                // An IOException, e.g. while the writer still holds the file, schedules another
                // try instead of giving up.
                _espera.Start();
                return;
            }

            // Reemplaza el mismo terreno, con el mismo origen local.
            var r = await ImportarArchivoAsync(ruta, _terrenoSeguido, _origenSeguido, enVivo: true);
            // The last import is updated even if following stopped meanwhile, so a later restart
            // replaces the current terrain.
            if (r != null && _ultimoArchivo == ruta) _ultimoTerreno = r;
            // Skipped if following stopped or switched to another file during the import.
            if (r != null && _archivoSeguido == ruta)
            {
                // Se sigue el NUEVO: la re-medida reemplaza al anterior, así que
                // el Id viejo podría quedar colgando.
                _terrenoSeguido = r.ElementId;
            }
        }

        private void ChkSeguir_Changed(object sender, RoutedEventArgs e)
        {
            // Turning off only shows the notice if a file was actually being followed.
            if (!(ChkSeguir.IsChecked ?? false))
            {
                if (_archivoSeguido != null)
                    Dialogs.Info(Lang.Get("EarBim_SeguimientoDetenido"), Title);
                DetenerSeguimiento();
            }
            // Encender con un archivo ya cargado vigila ESE archivo sin reinterpretarlo.
            else if (_archivoSeguido == null
                     && _ultimoArchivo != null && _ultimoTerreno != null
                     && File.Exists(_ultimoArchivo))
            {
                // Does nothing if already following or nothing has been imported yet;
                // BtnImportPoints_Click starts the watch after the next import.
                Seguir(_ultimoArchivo, _ultimoTerreno);
            }
        }

        // ------------------------------------------------------------------
        // Estado
        // ------------------------------------------------------------------

        private void Ocupar(bool ocupado)
        {
            // BtnImport also needs a zone and a working map; polygon validity is only checked by
            // ActualizarEstimado.
            _ocupado = ocupado;
            BtnImport.IsEnabled = !ocupado && _zona != null && FallbackMsg.Visibility != Visibility.Visible;
            BtnImportPoints.IsEnabled = !ocupado;
        }

        // ------------------------------------------------------------------
        // Eventos de la ventana
        // ------------------------------------------------------------------

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no system title bar, so dragging this border is the only way to move
            // it.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
        private void BtnMinimizar_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        protected override void OnClosed(EventArgs e)
        {
            // The watcher stops first so no re-import starts against a closing window; then
            // settings are saved, including the last map view and layer.
            DetenerSeguimiento();
            SaveSettings();
            try
            {
                // Unsubscribing and disposal errors are only logged so base.OnClosed still runs.
                if (_webView?.CoreWebView2 != null)
                    _webView.CoreWebView2.WebMessageReceived -= OnMapMessage;
                _webView?.Dispose();
                _webView = null;
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "EarBimWindow.OnClosed", $"[EarBim] OnClosed dispose: {ex.Message}", ex); }
            base.OnClosed(e);
        }

        /// <summary>
        /// The point file's lines and a SHA-256 fingerprint of its bytes, from one read; the
        /// fingerprint tells a rewrite with the same content from a real change.
        /// </summary>
        private static async Task<(string[] Lineas, string Huella)> LeerArchivoAsync(string ruta)
        {
            byte[] datos;
            using (var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true))
            {
                datos = new byte[fs.Length];
                var leidos = 0;
                while (leidos < datos.Length)
                {
                    var n = await fs.ReadAsync(datos, leidos, datos.Length - leidos);
                    if (n == 0) break;
                    leidos += n;
                }
            }
            string huella;
            using (var sha = SHA256.Create()) huella = Convert.ToBase64String(sha.ComputeHash(datos));
            var texto = new StreamReader(new MemoryStream(datos), detectEncodingFromByteOrderMarks: true).ReadToEnd();
            return (texto.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None), huella);
        }
    }
}
