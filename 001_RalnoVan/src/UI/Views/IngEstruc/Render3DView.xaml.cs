/*
 * Hosts a WebView2 page that draws the structural model. UpdateView turns the model into a compact
 * JSON payload and queues it. OnLoaded builds the WebView2 environment, extracts the bundled page
 * and navigates to it, and each successful navigation flushes the queued payload into
 * window.loadModel. Until navigation succeeds, _ready stays false and only the newest payload is
 * kept. Clicks in the page come back as web messages and are raised as ElementSelected, and any
 * bootstrap failure replaces the web view with a text panel showing the exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Helpers;
using RalnoVan.Models.IngEstruc;
using RalnoVan.Services.IngEstruc;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace RalnoVan.UI.Views.IngEstruc
{
    /// <summary>
    /// Visor 3D del Tab 3 — estructura, carga y deformada, sobre WebView2.
    ///
    /// Datos de entrada: <see cref="UpdateView"/>. Si el modelo está analizado
    /// (<see cref="StructuralModel.IsAnalyzed"/>), se envía la deformada con
    /// las curvas Hermite de <see cref="DeformedShapeService"/>.
    /// </summary>
    public partial class Render3DView : UserControl
    {
        public Render3DView() => InitializeComponent();

        // =================================================================
        // Estado del runtime
        // =================================================================
        private bool _initStarted;
        /// <summary>
        /// True only after the last navigation succeeded; NavigationCompleted sets it, and every
        /// push checks it first.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Newest unsent payload: each UpdateView overwrites it, so only the last model is sent
        /// once the page is ready, and a push clears it.
        /// </summary>
        private string? _pendingJson;
        private string? _assetsDir;
        /// <summary>
        /// Pending capture request, which PushPendingReal sends and clears after a successful
        /// navigation.
        /// </summary>
        private string? _pendingRealUrl;

        private bool _mostrarDeformada;   // la define UpdateView
        /// <summary>
        /// Segment count handed to DeformedShapeService.Curva; the flat Pts array holds three
        /// values for each point it returns.
        /// </summary>
        private const int SegmentosCurva = 8;

        /// <summary>
        /// Al seleccionar una barra en el visor se dispara este evento con el
        /// Id de la barra elegida.
        /// </summary>
        public event EventHandler<int>? ElementSelected;

        /// <summary>Puente de selección 3D: solo reenvía {type:'select', id}.</summary>
        private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // A message that is not a JSON object, or an id that cannot be cast to int, throws
                // here and is only logged.
                var msg = Newtonsoft.Json.Linq.JObject.Parse(e.WebMessageAsJson);
                // Messages of any other type, or without an id, are ignored.
                if ((string?)msg["type"] == "select" && msg["id"] != null)
                    ElementSelected?.Invoke(this, (int)msg["id"]);
            }
            catch (Exception ex) { Log.Debug("Render3DView.OnWebMessage: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Actualiza el visor con el modelo. Encola el payload JSON y lo empuja
        /// al runtime cuando este está listo (último gana).
        /// </summary>
        public void UpdateView(StructuralModel? model)
        {
            // The payload is built now, even before the page is ready, so a later push sends the
            // model as it was at this call.
            _pendingJson = BuildPayload(model);
            _mostrarDeformada = model?.IsAnalyzed == true;
            // Does nothing until the page has loaded; the queued JSON is then sent from
            // NavigationCompleted.
            PushPendingModel();
        }

        private static string BuildPayload(StructuralModel? model)
        {
            var payload = new PayloadDto();

            // A null model, or one with no nodes, yields analyzed false and empty node and element
            // arrays, even if the model has elements.
            if (model != null && model.NodeCount > 0)
            {
                payload.Analyzed = model.IsAnalyzed;
                // Sup is true for fixed or pinned nodes, and displacements are copied as they are
                // whether or not the model is analysed.
                payload.Nodes = model.Nodes.Select(n => new NodeDto
                {
                    Id = n.Id, X = n.X, Y = n.Y, Z = n.Z,
                    Dx = n.DispUx, Dy = n.DispUy, Dz = n.DispUz,
                    Sup = n.IsFixed || n.IsPinned
                }).ToList();

                // Any type other than Column is sent as "beam" and any shape other than Circular
                // as "rect". Disp averages the two end-node displacement magnitudes, so ends of
                // 0.005 and 0 give 0.0025.
                payload.Elements = model.Elements.Select(el => new ElementDto
                {
                    Id = el.Id,
                    Label = el.Label,
                    Type = el.Type == ElementType.Column ? "col" : "beam",
                    Shape = el.Section.Shape == SectionShape.Circular ? "circ" : "rect",
                    Sec = el.Section.Name,
                    B = el.Section.B, H = el.Section.H,
                    I = el.NodeI.Id, J = el.NodeJ.Id,
                    Dc = el.UtilizationRatio,
                    Disp = (DispPromedio(el.NodeI) + DispPromedio(el.NodeJ)) / 2.0,
                    N = el.AxialForce, M = el.MomentMax, V = el.ShearMax,
                    // Curva Hermite de la deformada (global), solo con el
                    // modelo analizado.
                    Pts = model.IsAnalyzed ? CurvaPlana(el) : null
                }).ToList();
            }

            return JsonConvert.SerializeObject(payload);
        }

        /// <summary>
        /// Curva Hermite como array plano [x,y,z,…] (m, coordenadas GLOBALES)
        /// para la deformada. null si falla.
        /// </summary>
        private static double[]? CurvaPlana(StructuralElement el)
        {
            try
            {
                // Any exception from the curve service or the loop below is caught, so a failing
                // element only loses its curve.
                var curva = DeformedShapeService.Curva(el, SegmentosCurva);
                // Point k lands at indices 3k to 3k+2, so point 2 fills indices 6, 7 and 8.
                var pts = new double[curva.Length * 3];
                for (int k = 0; k < curva.Length; k++)
                {
                    // Rounding to three decimals keeps the JSON short; 1.23456 becomes 1.235.
                    pts[k * 3] = Math.Round(curva[k][0], 3);
                    pts[k * 3 + 1] = Math.Round(curva[k][1], 3);
                    pts[k * 3 + 2] = Math.Round(curva[k][2], 3);
                }
                return pts;
            }
            catch (Exception ex)
            {
                Log.Debug($"Render3DView.CurvaPlana {el.Id}: {ex.Message}");
                // The element is still sent, with Pts null.
                return null;
            }
        }

        // =================================================================
        // Bootstrap WebView2
        // =================================================================
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once for a WPF control, and this flag keeps the
            // environment from being created twice.
            if (_initStarted) return;
            _initStarted = true;
            try
            {
                // Environment con UserDataFolder persistente:
                // AppData\Roaming\Evvilin\RC_Beam_LRFD\Cache\WebView2Env\
                string userDataFolder = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "Evvilin", "RC_Beam_LRFD", "Cache", "WebView2Env");
                // The folder must exist before CreateAsync uses it as the user data folder.
                System.IO.Directory.CreateDirectory(userDataFolder);
                var options = UI.Fonts.WebView2EnvironmentProvider.CreateOptions();
                // Lets other WebView2 environments share this user data folder instead of
                // demanding exclusive access.
                options.ExclusiveUserDataFolderAccess = false;
                // A null browser folder makes WebView2 use the installed runtime.
                var env = await CoreWebView2Environment.CreateAsync(
                    null,
                    userDataFolder,
                    options);

                // CoreWebView2 is null until this completes, so the settings and handlers below
                // must come after it.
                await Web.EnsureCoreWebView2Async(env);
                Web.DefaultBackgroundColor = System.Drawing.Color.White;
                Web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

                string profile = RuntimePaths.GetPreferredProfile();
                _assetsDir = System.IO.Path.Combine(RuntimePaths.GetWriteRoot(), "webview-host", profile);
                Log.Debug($"Render3DView: runtime profile={profile} assets={_assetsDir}");

                var (bundleOk, haveReason) = RuntimePaths.EnsureBundleExtracted();
                // A failed extraction becomes an exception so that it reaches the fallback panel
                // below.
                if (!bundleOk) throw new System.IO.FileNotFoundException(haveReason ?? "No se pudo extraer el runtime WebView2.");

                WebView2BootstrapService.Bootstrap(Web, _assetsDir);

                // Cleared before subscribing, so nothing is pushed until this navigation reports
                // success.
                _ready = false;
                Web.NavigationCompleted += (a, nav) =>
                {
                    // A failed navigation leaves _ready false and keeps both pending values
                    // queued, while a successful one flushes them.
                    _ready = nav.IsSuccess;
                    if (_ready) { PushPendingModel(); PushPendingReal(); }
                };
                // Puente de selección 3D (clic en barra): la página manda
                // {type:'select', id} → evento ElementSelected.
                await Web.EnsureCoreWebView2Async();
                // Subscribed before Navigate, so the handler is already in place when the page can
                // first send a selection.
                Web.CoreWebView2.WebMessageReceived += OnWebMessage;
                // The host name is the same profile string that names the assets folder.
                Web.CoreWebView2.Navigate(new Uri($"https://{profile}/ui/index.html").AbsoluteUri);
            }
            catch (Exception ex)
            {
                // Any failure in the steps above hides the web view and shows the exception type
                // and message in its place.
                FallbackPanel.Visibility = Visibility.Visible;
                Web.Visibility = Visibility.Collapsed;
                TxtFallbackDetail.Text = $"{ex.GetType().Name}\n{ex.Message}";
                Log.Debug("Render3DView.OnLoaded: bootstrap falló — " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Empuja el último payload pendiente al runtime, si está listo.
        /// </summary>
        private async void PushPendingModel()
        {
            if (!_ready) return;
            string? json = _pendingJson;
            if (json == null) return;
            // Cleared before the awaits, so an UpdateView that arrives meanwhile queues its own
            // payload instead of having it wiped; a failed push is not retried.
            _pendingJson = null;
            try
            {
                // ExecuteScriptAsync returns its result JSON-encoded, so stringifying the payload
                // yields a quoted JavaScript string literal, and loadModel receives the payload as
                // a string, not an object.
                string literal = await Web.CoreWebView2.ExecuteScriptAsync("JSON.stringify(" + json + ")");
                await Web.CoreWebView2.ExecuteScriptAsync("window.loadModel(" + literal + ")");
            }
            catch (Exception ex)
            {
                Log.Debug($"Render3DView.PushPendingModel: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Empuja la petición pendiente de captura al runtime, si está listo.
        /// </summary>
        private async void PushPendingReal()
        {
            if (!_ready) return;
            if (_pendingRealUrl == null) return;
            string url = _pendingRealUrl;
            _pendingRealUrl = null;
            try
            {
                // Same string hand-off as PushPendingModel, passed to window.captureReal.
                string literal = await Web.CoreWebView2.ExecuteScriptAsync("JSON.stringify(" + url + ")");
                await Web.CoreWebView2.ExecuteScriptAsync("window.captureReal(" + literal + ")");
            }
            catch (Exception ex)
            {
                Log.Debug($"Render3DView.PushPendingReal: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Establece el modo activo del runtime (deformada o no) y espera a que
        /// se vea (150 ms) antes de una nueva captura.
        /// </summary>
        public async System.Threading.Tasks.Task SetCaptureModeAsync(bool deformed)
        {
            try
            {
                // Before the page is ready this returns at once, with no delay and nothing queued.
                if (Web?.CoreWebView2 != null && _ready)
                {
                    // The && guard makes the call do nothing on a page that has no captureMode.
                    await Web.CoreWebView2.ExecuteScriptAsync(
                        "window.captureMode && window.captureMode(" + (deformed ? "true" : "false") + ")");
                    await System.Threading.Tasks.Task.Delay(150);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Render3DView.SetCaptureModeAsync: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // =================================================================
        // DTOs JSON → payload al runtime
        // =================================================================

        public sealed class PayloadDto
        {
            [JsonProperty("analyzed")]
            public bool Analyzed { get; set; }

            /// <summary>
            /// The lists start empty, so an empty model serialises as [] rather than null.
            /// </summary>
            [JsonProperty("nodes")]
            public System.Collections.Generic.List<NodeDto> Nodes { get; set; } = new System.Collections.Generic.List<NodeDto>();

            [JsonProperty("elements")]
            public System.Collections.Generic.List<ElementDto> Elements { get; set; } = new System.Collections.Generic.List<ElementDto>();
        }

        public sealed class NodeDto
        {
            /// <summary>
            /// Coordinates and displacements are copied unchanged from the node.
            /// </summary>
            [JsonProperty("id")] public int Id { get; set; }
            [JsonProperty("x")] public double X { get; set; }
            [JsonProperty("y")] public double Y { get; set; }
            [JsonProperty("z")] public double Z { get; set; }
            [JsonProperty("dx")] public double Dx { get; set; }
            [JsonProperty("dy")] public double Dy { get; set; }
            [JsonProperty("dz")] public double Dz { get; set; }
            [JsonProperty("sup")] public bool Sup { get; set; }
        }

        public sealed class ElementDto
        {
            [JsonProperty("id")] public int Id { get; set; }
            [JsonProperty("label")] public string Label { get; set; } = "";
            [JsonProperty("type")] public string Type { get; set; } = "";
            [JsonProperty("shape")] public string Shape { get; set; } = "";
            [JsonProperty("sec")] public string Sec { get; set; } = "";
            [JsonProperty("b")] public double B { get; set; }
            [JsonProperty("h")] public double H { get; set; }
            [JsonProperty("i")] public int I { get; set; }
            [JsonProperty("j")] public int J { get; set; }
            [JsonProperty("dc")] public double Dc { get; set; }
            /// <summary>
            /// Mean of the two end-node values returned by DispPromedio.
            /// </summary>
            [JsonProperty("disp")] public double Disp { get; set; }
            [JsonProperty("n")] public double N { get; set; }
            [JsonProperty("m")] public double M { get; set; }
            [JsonProperty("v")] public double V { get; set; }
            /// <summary>Curva Hermite [x,y,z,…] GLOBAL (m); null = recta.</summary>
            [JsonProperty("pts")]
            public double[]? Pts { get; set; }
        }

        /// <summary>
        /// Módulo del vector de desplazamiento (Dx,Dy,Dz) de un nodo, en metros.
        /// </summary>
        internal static double DispPromedio(StructuralNode n)
            => Math.Sqrt(n.DispUx * n.DispUx
                       + n.DispUy * n.DispUy
                       + n.DispUz * n.DispUz);
    }
}
