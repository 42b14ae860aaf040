/*
 * Adds a wall to a Revit document from a loosely typed parameter dictionary, as part of the chat
 * window class. The level is resolved first, then the wall type, then the size in meters, which is
 * converted to Revit's internal feet. Placement uses the active plan view's crop box, or the
 * origin when there is none. The result is a tuple of a success flag, a readable Spanish summary
 * and three integers. Every failure, including any exception from Revit, comes back as a failed
 * tuple rather than a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using MelmeBex.Helpers.Chat;
using MelmeBex.Services.Chat;
using MelmeBex.Services.SoffIA;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow : Window
    {
        private readonly ChatWindowViewModel _viewModel;
        private readonly IAService _iaService;
        private readonly UIApplication _uiApp;
        private readonly ExternalEvent _externalEvent;
        private readonly RevitExternalEventHandler _externalEventHandler;
        private AIResponseCache _aiCache;
        private RateLimiter _rateLimiter;
        private GeminiLiveVoiceService _neuralVoiceService;
        private TextToSpeechService _ttsService;
        private SpeechToTextService _sttService;
        private ChatPythonVoiceService _chatVoiceService;
        private Process _pythonServerProcess;
        private VoskVoiceService _voskService;
        private WebSpeechVoiceService _webSpeechService;
        private AzureSpeechRestService _azureSpeechService;
        private IntelligentRouter _router;
        private IConnectivityChecker _connectivityChecker;
        private IOfflineModeService _offlineModeService;
        private IChatModeRouter _chatModeRouter;
        private DispatcherTimer _recordingTimer;
        private const int DoubleClickThresholdMs = 400;
        private CancellationTokenSource _voiceCallCts;
        private CancellationTokenSource _voiceCts;
        private DispatcherTimer _callTimer;
        /// <summary>
        /// Static, so one value is shared by every ChatWindow instance in the process.
        /// </summary>
        internal static bool CrearSoloParaMotor;
        private bool _vozPendiente;
        private Task _motoresDeVoz;
        private string _webSpeechInitError;
        private AIActionExecutor _actionExecutor;
        private CancellationTokenSource _streamCts;
        private SoffIABridgeServer? _soffIA;
        private SoffIARevitHandler? _soffIAHandler;
        private bool _soffIAInitialized;
        private bool _skipAiThisCall;
        private const string NeuralVoiceMale = "Orus";
        private const string NeuralVoiceFemale = "Aoede";
        private string _lastFallbackReply;
        /// <summary>
        /// Static like the flag above, so its value is shared across windows.
        /// </summary>
        internal static bool CerrandoDeVerdad;
        private CoreWebView2Environment _webViewEnvironment;
        private DispatcherTimer? _progressAnimationTimer;

        /// <summary>
        /// Crear un muro en el documento actual
        /// </summary>
        private (bool, string, int, int, int) CreateWallInternal(Document doc, Dictionary<string, object> parameters)
        {
            // Wall.Create throws unless the caller already has a Transaction open on doc, and the
            // catch below turns that into a failed result.
            try
            {
                // Obtener el nivel actual
                Level? currentLevel = null;
                var activeView = doc.ActiveView;
                // The level is resolved in a fixed order: the active plan view's level, then the
                // "Level" parameter, then the lowest level in the project. A plan view with a
                // level therefore overrides any "Level" value that is passed.
                if (activeView is ViewPlan viewPlan)
                {
                    currentLevel = viewPlan.GenLevel;
                }

                // Si no hay nivel de vista en planta, buscar el nivel indicado por nombre
                if (currentLevel == null && parameters.ContainsKey("Level"))
                {
                    // The name match ignores case, and a name that matches nothing falls through
                    // to the lowest-level fallback rather than failing.
                    var levelName = parameters["Level"]?.ToString();
                    currentLevel = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .FirstOrDefault(l => l.Name.Equals(levelName, StringComparison.OrdinalIgnoreCase));
                }

                // Ordering by Elevation picks the lowest level, so a project with levels at 0 and
                // 3 m uses the one at 0.
                if (currentLevel == null)
                {
                    // Intentar obtener cualquier nivel
                    currentLevel = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .OrderBy(l => l.Elevation)
                        .FirstOrDefault();
                }

                if (currentLevel == null)
                {
                    // Failed results always carry 0, 0, 0 in the three integer slots.
                    return (false, "No se encontró ningún nivel en el proyecto", 0, 0, 0);
                }

                // Obtener el tipo de muro
                WallType? wallType = null;
                // An unknown type name is not an error and simply falls through to the most-used
                // type.
                if (parameters.ContainsKey("WallType"))
                {
                    var typeName = parameters["WallType"]?.ToString();
                    wallType = new FilteredElementCollector(doc)
                        .OfClass(typeof(WallType))
                        .Cast<WallType>()
                        .FirstOrDefault(w => w.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase));
                }

                // Si no se especifica tipo, usar el más común
                if (wallType == null)
                {
                    // Groups the existing walls by type and takes the largest group.
                    // OrderByDescending is stable, so on a tie the type met first in collector
                    // order wins. A project with no walls yields null.
                    var mostCommon = new FilteredElementCollector(doc)
                        .OfClass(typeof(Wall))
                        .Cast<Wall>()
                        .GroupBy(w => w.WallType.Id)
                        .OrderByDescending(g => g.Count())
                        .FirstOrDefault();

                    if (mostCommon != null)
                    {
                        // The as-cast leaves wallType null if the id does not resolve to a
                        // WallType, which sends control to the basic-type fallback.
                        wallType = doc.GetElement(mostCommon.Key) as WallType;
                    }
                }

                // Fallback: buscar cualquier tipo básico
                if (wallType == null)
                {
                    // Only Basic kinds are considered here, so curtain and stacked types are never
                    // chosen by this fallback.
                    wallType = new FilteredElementCollector(doc)
                        .OfClass(typeof(WallType))
                        .Cast<WallType>()
                        .FirstOrDefault(w => w.Kind == WallKind.Basic);
                }

                if (wallType == null)
                {
                    return (false, "No se encontró ningún tipo de muro en el proyecto", 0, 0, 0);
                }

                // Parámetros del muro
                double length = 5.0; // metros por defecto
                // Length and height are taken in meters.
                double height = 3.0; // metros por defecto

                if (parameters.ContainsKey("Length"))
                {
                    // Parsing tries the invariant culture first, then the current one, and does no
                    // range check. Text that cannot be parsed keeps the default of 5 m instead of failing.
                    if (TryParseMeters(parameters["Length"], out double l))
                        length = l;
                }

                if (parameters.ContainsKey("Height"))
                {
                    if (TryParseMeters(parameters["Height"], out double h))
                        height = h;
                }

                // Convertir a pies (unidades internas de Revit)
                double lengthFt = length / 0.3048;
                // Revit stores lengths in feet, so 5 m becomes 5 / 0.3048 ≈ 16.404 ft.
                double heightFt = height / 0.3048;

                // Obtener punto de inserción del centro de la vista
                XYZ startPoint;
                XYZ endPoint;

                // The wall is centred on the crop box only when cropping is active. Z is forced to
                // 0, because height comes from the level and a base offset of 0.
                if (activeView is ViewPlan vp && vp.CropBoxActive)
                {
                    var cropBox = vp.CropBox;
                    // Example: with a crop box from (0,0) to (40,20) ft the centre is (20,10). A 5
                    // m wall then runs from X ≈ 11.798 to 28.202 ft at Y = 10.
                    var center = (cropBox.Min + cropBox.Max) / 2;

                    // Crear muro horizontal desde el centro
                    startPoint = new XYZ(center.X - (lengthFt / 2), center.Y, 0);
                    endPoint = new XYZ(center.X + (lengthFt / 2), center.Y, 0);
                }
                else
                {
                    // Usar origen como fallback
                    startPoint = XYZ.Zero;
                    // Without a cropped plan view, the wall runs from the origin along +X for the
                    // full length.
                    endPoint = new XYZ(lengthFt, 0, 0);
                }

                // Verificar si hay parámetros de offset
                if (parameters.ContainsKey("OffsetX") || parameters.ContainsKey("OffsetY"))
                {
                    // Offsets are given in meters. A failed TryParse sets its out value to 0, so a
                    // bad value means no shift on that axis.
                    double offsetX = 0, offsetY = 0;
                    if (parameters.ContainsKey("OffsetX"))
                        TryParseMeters(parameters["OffsetX"], out offsetX);
                    if (parameters.ContainsKey("OffsetY"))
                        TryParseMeters(parameters["OffsetY"], out offsetY);

                    // Example: OffsetX = 2 shifts both ends by 2 / 0.3048 ≈ 6.562 ft.
                    var offset = new XYZ(offsetX / 0.3048, offsetY / 0.3048, 0);
                    startPoint += offset;
                    endPoint += offset;
                }

                // Crear el muro
                var line = Line.CreateBound(startPoint, endPoint);
                // Height is passed in feet with a base offset of 0, not flipped and not
                // structural.
                var newWall = Wall.Create(doc, line, wallType.Id, currentLevel.Id, heightFt, 0, false, false);

                // Calcular espesor y área
                double thicknessMeters = wallType.Width * 0.3048;
                // The area comes from the requested meters, not the built geometry, so 5 m × 3 m
                // reports 15.00 m2.
                double area = length * height;

                return (true,
                    $"Muro creado exitosamente\n" +
                    $" Tipo: {wallType.Name}\n" +
                    $" Nivel: {currentLevel.Name}\n" +
                    $" Longitud: {length:F2} m\n" +
                    $" Altura: {height:F2} m\n" +
                    $" Espesor: {thicknessMeters:F3} m\n" +
                    $" Area: {area:F2} m2",
                    1, 0, 1);
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; the exception itself is not rethrown.
                return (false, "Error al crear muro: " + ex.Message,
                    0, 0, 0);
            }
        }

        private static bool TryParseMeters(object? value, out double result)
        {
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
                || double.TryParse(text, out result);
        }
    }
}
