/*
 * Turns queued navigation requests into camera moves on a 3D view, and adds view-wide helpers for
 * transparency, discipline hiding, saving and restoring. Callers on any thread hand a CameraIntent
 * to Submit, which queues it and raises an external event. Revit later calls Execute on its API
 * thread, which drains every queued intent, rotates and moves the eye, keeps it at eye height
 * above the floor when walking, and shortens moves that would hit geometry. It then writes the new
 * orientation in one transaction. The first orientation seen for a view is kept so a reset request
 * or Restaurar can return to it, and the ray intersectors are cached per view and rebuilt when the
 * active view changes. Results go out through events: mode changes, descriptions of what lies
 * ahead, X-ray state, status notices and collision pings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.RGNavigator
{
    /// <summary>
    /// Mueve la vista 3D en el hilo principal de Revit. El event handler corre
    /// en el hilo de API, así que es seguro tocar la cámara acá.
    /// </summary>
    public sealed class CameraNavigator : IExternalEventHandler
    {
        // En Revit 1 pie = 0,3048 m. Los metros del usuario se convierten a pies acá.
        private const double MetrosAPies = 3.280839895013123;
        /// <summary>
        /// PiesAMetros is the inverse conversion. Ray proximities come back in Revit's internal
        /// feet, so reported distances and collision margins pass through it before being compared
        /// in meters.
        /// </summary>
        private const double PiesAMetros = 0.3048;

        /// <summary>
        /// Used only to read the current selection when X-ray is limited to selected elements.
        /// Execute works with the UIApplication that Revit passes in.
        /// </summary>
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Shared settings object. Execute writes ModoVuelo and AlturaOjos back into it, so hotkey
        /// mode switches and eye-height changes stay stored there.
        /// </summary>
        private readonly RGNavigatorSettings _settings;
        /// <summary>
        /// Thread-safe queue. Submit fills it from any thread, and only Execute or Drain empty it,
        /// both on Revit's API thread.
        /// </summary>
        private readonly ConcurrentQueue<CameraIntent> _queue = new ConcurrentQueue<CameraIntent>();
        /// <summary>
        /// Created once in the constructor with this object as the handler. Each Raise schedules a
        /// later Execute call.
        /// </summary>
        private readonly ExternalEvent _event;

        // Estado del RESET de vista: la orientación con la que se abrió la vista.
        private ViewOrientation3D _orientacionInicial;
        /// <summary>
        /// Whether the captured view was in perspective, so Restaurar can switch the projection
        /// back.
        /// </summary>
        private bool _eraPerspectiva;
        /// <summary>
        /// Id of the view whose orientation was captured. A different active view triggers a fresh
        /// capture, and Restaurar ignores any other view.
        /// </summary>
        private ElementId _vistaInicialId;

        // Rayos inteligentes: un intersector para apoyarse en el suelo
        // y otro para detectar choques.
        // Cache simple invalidable: si cambia la vista, se recalculan.
        private ReferenceIntersector _rayosSuelo;
        /// <summary>
        /// Collision intersector, also reused to describe what lies ahead.
        /// </summary>
        private ReferenceIntersector _rayosChoque;
        /// <summary>
        /// View the cached intersectors were built for. ObtenerRayos drops both caches when this
        /// differs from the view passed in.
        /// </summary>
        private ElementId _vistaDeLosRayos;

        // La descripción "a lo que mirás" es costosa: se calcula 1 de cada N
        // ticks para no pegarle al rayo 30 veces por segundo.
        private int _ticksParaDescripcion;

        // Altura del suelo suavizada entre ticks: al entrar o salir de una
        // escalera/losa inclinada el salto de suelo puede ser de 15 cm de golpe
        // y eso se sentiría como un tirón de la cámara. Se amortigua en el tiempo.
        private double _alturaSueloSuavizada = double.NaN;
        /// <summary>
        /// Last text sent through DescripcionCambiada. Anunciar compares against it so the same
        /// text is never raised twice in a row. Because it starts empty, a first "nothing ahead"
        /// result raises nothing.
        /// </summary>
        private string _ultimaDescripcion = "";

        // Lo que los rayos X tocaron, para poder quitarlo después.
        private readonly List<ElementId> _categoriasConRayosX = new List<ElementId>();
        /// <summary>
        /// Element ids overridden when X-ray ran in selection-only mode. QuitarRayosX resets each
        /// listed id, then clears both lists.
        /// </summary>
        private readonly List<ElementId> _elementosConRayosX = new List<ElementId>();
        /// <summary>
        /// View the current X-ray overrides were applied to, so removal targets that view while it still exists.
        /// </summary>
        private View3D _vistaConRayosX;

        /// <summary>Se dispara cuando cambia el modo (caminar/volar) por el hotkey.</summary>
        public event Action<ModoNavegacion> ModoCambiado;

        /// <summary>Descripción de lo que la cámara está mirando. Vacía = nada.</summary>
        public event Action<string> DescripcionCambiada;

        /// <summary>True si los rayos X están aplicados en la vista actual.</summary>
        public bool RayosXActivos { get; private set; }
        /// <summary>
        /// Raised with the new value only after an X-ray apply or removal has committed.
        /// </summary>
        public event Action<bool> RayosXCambiaron;

        /// <summary>Aviso de estado para el overlay (ej: "vista bloqueada").</summary>
        public event Action<string> Aviso;

        /// <summary>Se disparó una colisión (choque con geometría). El UI lo usa para un ping.</summary>
        public event Action Chocado;

        /// <summary>
        /// The constructor takes the initial mode from settings. After that it changes only in
        /// Execute, when a mode toggle request is processed.
        /// </summary>
        public ModoNavegacion Modo { get; private set; } = ModoNavegacion.Caminar;

        /// <summary>
        /// ExternalEvent.Create is called here, so the navigator has to be built where the Revit
        /// API may be used.
        /// </summary>
        public CameraNavigator(UIApplication uiApp, RGNavigatorSettings settings)
        {
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _event = ExternalEvent.Create(this);
            Modo = _settings.Navigation.ModoVuelo ? ModoNavegacion.Volar : ModoNavegacion.Caminar;
        }

        /// <summary>
        /// Callable from any thread. Several calls made before Revit runs the event all land in the
        /// queue, and the next Execute applies them together as one tick.
        /// </summary>
        public void Submit(CameraIntent intent)
        {
            // Null or empty intents are dropped before raising, so idle input never leads to a
            // transaction.
            if (intent == null || intent.IsEmpty) return;
            _queue.Enqueue(intent);
            // A failed raise is only logged. The intent stays queued and is applied by the next
            // Execute that does run.
            try { _event.Raise(); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "CameraNavigator.Submit", ex); }
        }

        // ------------------------------ API ExternalEvent ------------------------------

        public string GetName() => "RGNavigator.CameraNavigator";

        /// <summary>
        /// Order matters here. All intents are applied first, then mode and eye height, then floor
        /// snapping, then reset, and then a single transaction writes the camera. Only after that
        /// do viewpoint capture, the X-ray toggle and the description run, and each may open its
        /// own transaction.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                var uidoc = app.ActiveUIDocument;
                // With no document or no 3D view, pending intents are thrown away rather than
                // kept. Input made while another kind of view is active is never replayed.
                if (uidoc == null) { Drain(); return; }

                var v3d = uidoc.ActiveView as View3D;
                if (v3d == null) { Drain(); return; }
                // A locked view cannot take a new orientation, so pending input is discarded and
                // the overlay receives a notice key instead.
                if (v3d.IsLocked) { Drain(); Aviso?.Invoke("RG_ViewLocked"); return; }

                // Capturar la orientación original la primera vez que vemos esta vista.
                if (_orientacionInicial == null || _vistaInicialId != v3d.Id)
                {
                    // The first view seen, or any switch to a different view, replaces the reset
                    // target. Reset therefore returns to how the current view looked when
                    // navigation first touched it.
                    _orientacionInicial = v3d.GetOrientation();
                    _vistaInicialId = v3d.Id;
                    _eraPerspectiva = v3d.IsPerspective;
                    // NaN makes the next floor snap jump straight to the target height, instead of
                    // easing from a height measured in another view.
                    _alturaSueloSuavizada = double.NaN;
                }

                // posOriginal stays fixed for the whole tick, so horizontal movement can be
                // detected after all intents have moved eye.
                var orient = v3d.GetOrientation();
                var posOriginal = orient.EyePosition;
                var eye = posOriginal;
                var fwd = orient.ForwardDirection.Normalize();
                // Normalized so the rotations and cross products below work on unit vectors.
                var up = orient.UpDirection.Normalize();

                bool resetPedido = false, capturarPedido = false, toggleXray = false, cambioModo = false;
                // Eye-height changes from all intents in the tick are summed in meters and clamped
                // once afterwards.
                double alturaExtra = 0;

                // ---- 1) Aplicar TODO lo pedido en este tick ----
                while (_queue.TryDequeue(out var i))
                {
                    // Flags are OR-ed across intents. Two resets or two X-ray requests in one tick
                    // act as one, and two mode toggles in one tick give a single switch.
                    if (i.RequestReset) resetPedido = true;
                    if (i.RequestCaptureViewpoint) capturarPedido = true;
                    if (i.RequestXrayToggle) toggleXray = true;
                    if (i.RequestModeToggle) cambioModo = true;
                    alturaExtra += i.EyeHeightDelta;

                    // Each intent rotates first and then moves along the freshly rotated
                    // direction. A turn and a step in the same intent therefore step along the new
                    // heading.
                    var rotada = Mirar(fwd, up, i.LookYawDeg, i.LookPitchDeg);
                    fwd = rotada.f; up = rotada.u;

                    // Moves chain: each intent starts where the previous one left the eye, and
                    // each step is checked for collisions on its own.
                    eye = Mover(v3d, eye, fwd, up, i);
                }

                if (cambioModo)
                {
                    // The stored ModoVuelo is updated as well, so the chosen mode is kept in
                    // settings.
                    Modo = Modo == ModoNavegacion.Caminar ? ModoNavegacion.Volar : ModoNavegacion.Caminar;
                    _settings.Navigation.ModoVuelo = Modo == ModoNavegacion.Volar;
                    // Clearing the smoothed height makes the first walking snap after a switch
                    // land directly at eye height, instead of easing down from flying altitude.
                    _alturaSueloSuavizada = double.NaN;
                    ModoCambiado?.Invoke(Modo);
                }

                // Altura de ojos: se limita entre 0,4 m y 3 m.
                if (Math.Abs(alturaExtra) > 1e-6)
                {
                    // Example: at 2.9 m, a +0.3 m change clamps to 3.0 m, and at 0.5 m a −0.3 m
                    // change clamps to 0.4 m. Values stay in meters here and are converted to feet
                    // only when snapping.
                    _settings.Navigation.AlturaOjos = Math.Max(0.4, Math.Min(3.0,
                        _settings.Navigation.AlturaOjos + alturaExtra));
                }

                // En caminar, el suelo se pega cuando la cámara se movió horizontalmente,
                // cambió el modo, todavía no hay altura suavizada o se tocó la altura de ojos.
                bool seMovio = Math.Abs(eye.X - posOriginal.X) > 1e-6
                            || Math.Abs(eye.Y - posOriginal.Y) > 1e-6;
                // In flying mode the Z chosen by Mover is left alone. In walking mode a pure look
                // rotation does not snap, which avoids a downward ray on every mouse movement.
                if (Modo == ModoNavegacion.Caminar && (seMovio || cambioModo
                                                       || double.IsNaN(_alturaSueloSuavizada)
                                                       || Math.Abs(alturaExtra) > 1e-6))
                {
                    eye = PegarAlSuelo(v3d, eye);
                }

                // ---- 2) RESET (dentro del mismo TX para que no haya dos commits) ----
                if (resetPedido && _orientacionInicial != null)
                {
                    // Reset runs after the floor snap, so it overrides any movement queued in the
                    // same tick. Unlike Restaurar, it does not switch the projection back.
                    eye = _orientacionInicial.EyePosition;
                    fwd = _orientacionInicial.ForwardDirection.Normalize();
                    up = _orientacionInicial.UpDirection.Normalize();
                    _alturaSueloSuavizada = double.NaN;
                }

                // Coherencia: right = fwd × up debe ser no nulo.
                var right = fwd.CrossProduct(up);
                // When forward is parallel to up there is no right vector, and the tick ends
                // without writing the camera. The queue is already empty at this point.
                if (right.IsZeroLength()) { Drain(); return; }
                // Rebuilding up from right and forward makes it exactly perpendicular to forward.
                // Without this, small drift from repeated rotations would pile up in the
                // orientation handed to ViewOrientation3D.
                up = right.CrossProduct(fwd).Normalize();

                // Every tick that reaches this point commits one transaction, so each one adds an
                // entry to the document's undo history.
                using (var tx = new Transaction(v3d.Document, "RG Navigator"))
                {
                    tx.Start();
                    // Se suprimen los avisos que la transacción deje sin resolver al cerrar.
                    var opts = tx.GetFailureHandlingOptions();
                    opts.SetFailuresPreprocessor(new SuppressAllFailures());
                    opts.SetClearAfterRollback(true);
                    opts.SetForcedModalHandling(false);
                    tx.SetFailureHandlingOptions(opts);

                    // Forcing perspective happens inside the same transaction as the move, so both
                    // land in one undo step.
                    if (!v3d.IsPerspective && _settings.Navigation.ForzarPerspectiva) v3d.ToggleToPerspective();
                    v3d.SetOrientation(new ViewOrientation3D(eye, up, fwd));
                    tx.Commit(opts);
                }

                // ---- 3) Acciones posteriores al movimiento de la cámara ----
                if (capturarPedido) GuardarPuntoDeVista(v3d);

                // Runs after the camera commit in its own transaction. In selection-only mode it
                // reads the selection through _uiApp.
                if (toggleXray) AlternarRayosX(v3d);

                // The counter advances only while descriptions are enabled. With a threshold of 5,
                // every fifth tick that gets this far casts the description ray, and then the
                // counter starts over.
                if (_settings.Navigation.ShowDescriptions && ++_ticksParaDescripcion >= 5)
                {
                    _ticksParaDescripcion = 0;
                    ReportarElementoAlFrente(v3d, eye, fwd);
                }
            }
            catch (Exception ex)
            {
                // Any failure empties the queue, so one bad intent is not retried on every later
                // tick.
                Drain();
                Diagnostics2.ErrorLogger.LogException(
                    "MelmeBex",
                    "CameraNavigator.Execute",
                    "[RGNavigator] No se pudo mover la cámara: " + ex.Message, ex);
            }
        }

        // --------------------------- Validación de la cámara ---------------------------
        private (XYZ f, XYZ u) Mirar(XYZ fwd, XYZ up, double yawDeg, double pitchDeg)
        {
            // La mira vertical se limita a ±MaxPitchDeg respecto del horizonte.
            // Si el giro pedido pasaría el límite, se recorta para llegar justo al tope.
            if (Math.Abs(yawDeg) > 0.0001)
            {
                // Yaw turns around the global Z axis. The negative sign makes a positive yaw turn
                // clockwise as seen from above. Forward and up both rotate, so they stay
                // perpendicular.
                var toTop = Transform.CreateRotation(XYZ.BasisZ, -yawDeg * Math.PI / 180.0);
                fwd = toTop.OfVector(fwd).Normalize();
                up = toTop.OfVector(up).Normalize();
            }
            if (Math.Abs(pitchDeg) > 0.0001)
            {
                // The pitch axis is the camera's right vector, so pitching keeps the horizontal
                // heading. A positive angle turns forward toward up.
                var right = fwd.CrossProduct(up);
                // If forward and up are parallel there is no axis; pitch is skipped, but any yaw
                // already applied is kept.
                if (right.IsZeroLength()) return (fwd, up);
                right = right.Normalize();

                double delta = pitchDeg * Math.PI / 180.0;
                var rotated = Transform.CreateRotation(right, delta).OfVector(fwd).Normalize();

                // The limit never drops below 1 degree, so a zero or negative MaxPitchDeg still
                // allows a little vertical look.
                double limite = Math.Max(1.0, _settings.Navigation.MaxPitchDeg) * Math.PI / 180.0;
                // Elevation comes from the Z component of the unit forward vector. It is clamped
                // to [-1, 1] so rounding cannot make Asin return NaN.
                double antes = Math.Asin(Math.Max(-1.0, Math.Min(1.0, fwd.Z)));
                double despues = Math.Asin(Math.Max(-1.0, Math.Min(1.0, rotated.Z)));
                double aplicar = delta;

                // The second test makes sure the move changes elevation at all, which keeps the
                // division below away from zero.
                if (Math.Abs(despues) > limite && Math.Abs(despues - antes) > 1e-9)
                {
                    // Se pide pasar el borde: se recorta el movimiento en vez de
                    // ignorarlo, así el mouse llega justo al tope.
                    double lim = Math.Sign(despues) * limite;
                    // Example: with a limit of 80°, forward at 70° and a request of 20°, the
                    // rotated vector would sit at 90°. So aplicar = 20 × (80 − 70) / (90 − 70) =
                    // 10°, which lands exactly on 80°.
                    aplicar = delta * (lim - antes) / (despues - antes);
                }

                // When forward already sits on the limit, the scaled angle comes out zero and
                // nothing rotates. Pushing further past the edge then has no effect.
                if (Math.Abs(aplicar) > 1e-9)
                {
                    var trans = Transform.CreateRotation(right, aplicar);
                    fwd = trans.OfVector(fwd).Normalize();
                    up = trans.OfVector(up).Normalize();
                }
            }
            return (fwd, up);
        }

        /// <summary>
        /// Movimiento en la propia vista. Caminar TIENE que ser XY puro: la Z la
        /// pone sólo el PegarAlSuelo. Volar sí usa el forward completo: ahí sí
        /// vale elevarse.
        /// </summary>
        private XYZ Mover(View3D v3d, XYZ eye, XYZ fwd, XYZ up, CameraIntent i)
        {
            // Right vector used for strafing. When forward and up are parallel it falls back to
            // world X.
            var derecha = fwd.CrossProduct(up);
            derecha = derecha.IsZeroLength() ? XYZ.BasisX : derecha.Normalize();

            XYZ dir;
            if (Modo == ModoNavegacion.Caminar)
            {
                var fwdPlano = new XYZ(fwd.X, fwd.Y, 0.0); // quitar la componente vertical
                // Looking straight up or down leaves no horizontal heading, so walking falls back
                // to world Y.
                fwdPlano = fwdPlano.IsZeroLength() ? XYZ.BasisY : fwdPlano.Normalize();
                var derPlana = new XYZ(derecha.X, derecha.Y, 0.0);
                derPlana = derPlana.IsZeroLength() ? XYZ.BasisX : derPlana.Normalize();
                // Intent amounts act as meters. Forward 1 and right 1 give a diagonal step of
                // about 1.41 m, not 1 m.
                dir = fwdPlano.Multiply(i.MoveForward) + derPlana.Multiply(i.MoveRight);
            }
            else
            {
                // In flight, MoveUp always adds along world Z wherever the camera looks. Forward
                // follows the full, possibly tilted, view direction.
                dir = fwd.Multiply(i.MoveForward) + derecha.Multiply(i.MoveRight) + XYZ.BasisZ.Multiply(i.MoveUp);
            }

            // A zero move returns early and skips the collision ray.
            if (dir.IsZeroLength()) return eye;

            double metros = dir.GetLength();
            var unit = dir.Normalize();

            // The collision check can only shorten the length and keeps the direction. A blocked
            // move therefore stops short; it does not slide along the obstacle.
            if (_settings.Navigation.Colisiones) metros = MetrosLibres(v3d, eye, unit, metros);

            // The only conversion to feet in the move path; everything before it works in meters.
            return eye + unit.Multiply(metros * MetrosAPies);
        }

        /// <summary>
        /// Metros que realmente se puede avanzar antes de chocar con geometría.
        /// Rayo desde el ojo en la dirección del movimiento, con margen: el paso se
        /// recorta a <c>metros − radio</c>, así la cámara frena a ese radio del
        /// objeto en vez de penetrarlo. 3D puro: una escalera o una sección
        /// inclinada también bloquean como corresponde.
        /// </summary>
        private double MetrosLibres(View3D v3d, XYZ eye, XYZ direccion, double metros)
        {
            // Without an intersector the full step is allowed, so missing categories turn
            // collisions off instead of blocking movement.
            var intersector = ObtenerRayos(v3d, choque: true);
            if (intersector == null) return metros;

            // The margin is at least 0.1 m, even if the setting is smaller.
            double radio = Math.Max(0.1, _settings.Navigation.RadioColision);
            // The ray reaches the step plus the radius, and hits farther away cannot stop this
            // step. Example: a 0.5 m step with a 0.3 m radius only looks 0.8 m ahead.
            double alcancePies = (metros + radio) * MetrosAPies;

            try
            {
                var refs = intersector.Find(eye, direccion);
                if (refs == null || refs.Count == 0) return metros;

                // Hits at nearly zero distance are skipped, so a surface the eye already touches
                // does not freeze it in place.
                double distMin = refs.Select(r => r.Proximity)
                                     .Where(d => d > 1e-6 && d <= alcancePies)
                                     .DefaultIfEmpty(double.MaxValue)
                                     .Min();
                if (distMin == double.MaxValue) return metros;

                double hasta = distMin * PiesAMetros - radio;
                // Example with a 0.5 m step and a 0.3 m radius. A wall at 0.6 m allows 0.3 m and
                // gives no ping. A wall at 0.4 m leaves 0.1 m, more than half is cut, and Chocado
                // fires. A wall at 0.2 m gives a negative value that clamps to 0, so the eye never
                // moves backward.
                double permitido = Math.Max(0.0, Math.Min(metros, hasta));

                // Chocó de verdad = frenó por geometría antes de recorrer todo el paso.
                if (metros - permitido > metros * 0.5) Chocado?.Invoke();

                return permitido;
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "CameraNavigator.MetrosLibres", ex); return metros; }
        }

        /// <summary>
        /// Mantiene la cámara a la altura de ojos del usuario sobre el suelo bajo
        /// sus pies. Rayo hacia abajo con un pequeño margen arriba para no pegarse
        /// si el ojo ya está apenas debajo de una losa.
        /// </summary>
        private XYZ PegarAlSuelo(View3D v3d, XYZ eye)
        {
            var intersector = ObtenerRayos(v3d, choque: false);
            if (intersector == null) return eye;

            try
            {
                // The 0.5 offset is half a foot, not half a meter, because it is added in Revit's
                // internal units without conversion.
                var origen = eye + (XYZ.BasisZ.Multiply(0.5));
                // Casts straight down along world Z, whatever the camera's tilt.
                var refs = intersector.Find(origen, -XYZ.BasisZ);
                // With no floor below, the eye keeps its height and the smoothed value is left as
                // it was.
                if (refs == null || refs.Count == 0) return eye;

                // El más cercano por delante. El intersector ya filtró por categoría,
                // así que acá no hay que adivinar entre muros y pisos.
                double distancia = refs.Select(r => r.Proximity).Where(d => d > 1e-6)
                                     .DefaultIfEmpty(double.MaxValue).Min();
                if (distancia == double.MaxValue) return eye;

                // Proximity is the distance along the downward unit ray, so subtracting it from
                // the origin height gives the floor's Z in feet.
                double sueloZ = origen.Z - distancia;
                // Example: a floor at 10 ft with AlturaOjos 1.6 m gives a target of about 10 +
                // 5.25 = 15.25 ft.
                double alturaDeseada = sueloZ + _settings.Navigation.AlturaOjos * MetrosAPies;

                // Amortiguado: acercar la altura actual hacia la deseada en vez de
                // saltar directo, con una fracción fija por tick.
                _alturaSueloSuavizada = double.IsNaN(_alturaSueloSuavizada)
                    ? alturaDeseada
                    : _alturaSueloSuavizada + (alturaDeseada - _alturaSueloSuavizada) * 0.35;

                // Example: a smoothed value of 15.0 ft and a target of 15.5 ft give 15.175 ft on
                // this tick. The gap closes only on ticks where Execute calls this method. Only Z
                // changes; X and Y are kept.
                return new XYZ(eye.X, eye.Y, _alturaSueloSuavizada);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "CameraNavigator.PegarAlSuelo", ex); return eye; }
        }

        // -------------------------------- Intersectores --------------------------------

        private ReferenceIntersector ObtenerRayos(View3D v3d, bool choque)
        {
            // Cambió la vista: recalcular.
            if (_vistaDeLosRayos != v3d.Id) { _rayosSuelo = null; _rayosChoque = null; _vistaDeLosRayos = v3d.Id; }

            // Both caches share one view check, so after a view switch each intersector is rebuilt
            // when it is first used.
            var cached = choque ? _rayosChoque : _rayosSuelo;
            if (cached != null) return cached;

            try
            {
                var doc = v3d.Document;
                // Por categoría, no por "sólo visibles": una losa puede estar apagada
                // en la vista y así se la seguiría pisando. Las categorías sin
                // geometría simplemente no devuelven referencias.
                var ids = (choque ? CategoriasQueChocan : CategoriasDeSuelo)
                          .Select(c => Category.GetCategory(doc, c))
                          .Where(c => c != null)
                          .Select(c => c.Id)
                          .ToList();
                // When none of the categories exist in the document, null is returned and not
                // cached, so the lookup is retried on the next call.
                if (ids.Count == 0) return null;

                // Targeting faces makes Proximity the distance to the first surface hit along the
                // ray.
                var intersector = new ReferenceIntersector(
                    new ElementMulticategoryFilter((System.Collections.Generic.ICollection<ElementId>)ids),
                    FindReferenceTarget.Face,
                    v3d)
                {
                    // Linked models are searched too, so their floors and walls also carry and
                    // stop the camera.
                    FindReferencesInRevitLinks = true
                };

                if (choque) _rayosChoque = intersector; else _rayosSuelo = intersector;
                return intersector;
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "CameraNavigator.ObtenerRayos", ex); return null; }
        }

        // ------------------------------ Descripción ------------------------------

        /// <summary>
        /// Describe el elemento más cercano en la dirección de la mirada:
        /// categoría, tipo y distancia en metros.
        /// </summary>
        private void ReportarElementoAlFrente(View3D v3d, XYZ eye, XYZ fwd)
        {
            // Shares the collision intersector, so only categories that block movement can be
            // described.
            var intersector = ObtenerRayos(v3d, choque: true);
            if (intersector == null) return;

            try
            {
                var refs = intersector.Find(eye, fwd);
                // Unlike the collision check there is no reach limit. The nearest surface at any
                // distance along the look direction is reported.
                var masCercano = refs?.Where(r => r.Proximity > 1e-6)
                                      .OrderBy(r => r.Proximity)
                                      .FirstOrDefault();
                // An empty string tells listeners nothing is ahead. Anunciar raises it only if the
                // previous text was not already empty.
                if (masCercano == null) { Anunciar(""); return; }

                var doc = v3d.Document;
                var elemento = doc.GetElement(masCercano.GetReference().ElementId);
                if (elemento == null) { Anunciar(""); return; }

                var tipo = doc.GetElement(elemento.GetTypeId());
                double metros = masCercano.Proximity * PiesAMetros;

                // The category name is preferred, and the element's own name is used only when it
                // has no category.
                var partes = new List<string> { elemento.Category?.Name ?? elemento.Name };
                if (tipo != null && !string.IsNullOrWhiteSpace(tipo.Name)) partes.Add(tipo.Name);
                // The decimal separator follows the current culture. A hit 11.15 ft away is shown
                // as 3.4 m.
                partes.Add(string.Format("{0:0.0} m", metros));

                Anunciar(string.Join("  ·  ", partes));
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "CameraNavigator.ReportarElementoAlFrente", ex); }
        }

        private void Anunciar(string texto)
        {
            // Repeated identical results are swallowed, so listeners hear a description only when
            // it changes.
            if (texto == _ultimaDescripcion) return;
            _ultimaDescripcion = texto;
            DescripcionCambiada?.Invoke(texto);
        }

        private void Drain()
        {
            // Discards everything pending without applying any of it.
            while (_queue.TryDequeue(out _)) { }
        }

        /// <summary>Pide pasar al modo indicado si no es el actual.</summary>
        public void PedirModo(ModoNavegacion modo)
        {
            // Compares only with the mode already applied. The switch itself happens in a later
            // Execute, which is when ModoCambiado fires.
            if (Modo == modo) return;
            Submit(new CameraIntent { RequestModeToggle = true });
        }

        // ----------------------------- Punto de vista -----------------------------

        /// <summary>
        /// Guarda una copia de la vista actual con un nombre que lleva la fecha y hora.
        /// </summary>
        private void GuardarPuntoDeVista(View3D source)
        {
            // Called after the camera commit, so the copy carries the orientation just written.
            try
            {
                var doc = source.Document;
                using (var tx = new Transaction(doc, "RG Capture Viewpoint"))
                {
                    tx.Start();
                    var opts = tx.GetFailureHandlingOptions();
                    opts.SetFailuresPreprocessor(new SuppressAllFailures());
                    opts.SetClearAfterRollback(true);
                    opts.SetForcedModalHandling(false);
                    tx.SetFailureHandlingOptions(opts);

                    // El CopyElements crea una vista nueva del MISMO tipo (3D) con todos los settings.
                    var copiedIds = ElementTransformUtils.CopyElements(
                        doc,
                        new[] { source.Id },
                        doc,
                        Transform.Identity,
                        new CopyPasteOptions());

                    // Only the first id returned by CopyElements is examined. The loop exits after
                    // it, whether or not that id is a View.
                    foreach (var copyId in copiedIds)
                    {
                        if (doc.GetElement(copyId) is View copy)
                        {
                            // The name uses local time to the second. If the assignment fails, for
                            // instance because a view with that name already exists, the error is
                            // logged and the copy keeps the name Revit gave it.
                            string baseName = "RG-Viewpoint-" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

                            try { copy.Name = baseName; }
                            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "CameraNavigator.GuardarPuntoDeVista", ex); }
                        }
                        break;
                    }

                    tx.Commit();
                    // The notice is sent even when renaming failed, because that failure was
                    // caught inside the loop.
                    Aviso?.Invoke("RG_ViewpointSaved");
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "CameraNavigator.GuardarPuntoDeVista", "[RGNavigator] No se pudo guardar el punto de vista: " + ex.Message, ex);
            }
        }

        // ----------------------------------- Rayos X -----------------------------------

        /// <summary>
        /// Alterna los rayos X (superficies transparentes) en la vista.
        /// </summary>
        public void AlternarRayosX (View3D v3d)
        {
            // The choice rests only on RayosXActivos, not on what the view currently shows.
            if (RayosXActivos) QuitarRayosX(_vistaConRayosX?.IsValidObject == true ? _vistaConRayosX : v3d);
            else PonerRayosX(v3d);
        }
        public void PonerRayosX(View3D v3d)
        {
            try
            {
                var doc = v3d.Document;
                // The 0..1 setting becomes Revit's 0..100 percent, after clamping. For example,
                // 0.65 becomes 65.
                int transparencia = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, _settings.XRay.Transparency)) * 100.0);
                var overrides = new OverrideGraphicSettings();
                overrides.SetSurfaceTransparency(transparencia);

                using (var tx = new Transaction(doc, "RG Rayos X"))
                {
                    tx.Start();
                    var opts = tx.GetFailureHandlingOptions();
                    opts.SetFailuresPreprocessor(new SuppressAllFailures());
                    opts.SetClearAfterRollback(true);
                    opts.SetForcedModalHandling(false);
                    tx.SetFailureHandlingOptions(opts);

                    // Both lists are emptied first, so they record only this application.
                    _categoriasConRayosX.Clear();
                    _elementosConRayosX.Clear();

                    if (_settings.XRay.OnlySelected)
                    {
                        // Sólo la selección actual.
                        var seleccion = _uiApp.ActiveUIDocument?.Selection.GetElementIds();
                        // With nothing selected, the transaction rolls back, a notice is sent and
                        // RayosXActivos stays false.
                        if (seleccion == null || seleccion.Count == 0)
                        {
                            tx.RollBack();
                            Aviso?.Invoke("RG_XRay_NoSelection");
                            return;
                        }
                        foreach (var id in seleccion)
                        {
                            // Each selected id gets an override that sets only surface
                            // transparency, and the id is recorded so it can be reset later.
                            v3d.SetElementOverrides(id, overrides);
                            _elementosConRayosX.Add(id);
                        }
                    }
                    else
                    {
                        // Todas las categorías de modelo que se pueden sobreescribir en la vista 3D.
                        // Opcionalmente se excluyen las categorías estructurales.
                        var exceptoEstructura = _settings.XRay.ExcludeStructure
                            ? CategoriasEstructurales.Select(c => (int)c).ToHashSet()
                            : new HashSet<int>();

                        // Only model categories whose visibility the view can control are touched.
                        // A category that fails to take the override is logged and not recorded,
                        // so QuitarRayosX will not reset it.
                        foreach (Category cat in doc.Settings.Categories)
                        {
                            if (cat == null || !cat.get_AllowsVisibilityControl(v3d)) continue;
                            if (cat.CategoryType != CategoryType.Model) continue;
                            // Compares the category id, through ElementIdToInt, against the
                            // numeric values of the excluded BuiltInCategory entries.
                            if (exceptoEstructura.Contains(Annotations.ModelExtensions.ElementIdToInt(cat.Id))) continue;
                            try
                            {
                                v3d.SetCategoryOverrides(cat.Id, overrides);
                                _categoriasConRayosX.Add(cat.Id);
                            }
                            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "CameraNavigator.PonerRayosX", ex); }
                        }
                    }

                    // The state flips and the event fires only after a successful commit. An
                    // exception leaves RayosXActivos as it was.
                    tx.Commit(opts);
                    _vistaConRayosX = v3d;
                    RayosXActivos = true;
                    RayosXCambiaron?.Invoke(true);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "CameraNavigator.PonerRayosX", "[RGNavigator] No se pudieron aplicar los rayos X: " + ex.Message, ex);
            }
        }

        public void QuitarRayosX(View3D v3d)
        {
            try
            {
                var doc = v3d.Document;
                // Un OverrideGraphicSettings vacío vuelve a los valores por defecto.
                var overridesVacio = new OverrideGraphicSettings();

                using (var tx = new Transaction(doc, "RG Quitar rayos X"))
                {
                    tx.Start();
                    var opts = tx.GetFailureHandlingOptions();
                    opts.SetFailuresPreprocessor(new SuppressAllFailures());
                    opts.SetClearAfterRollback(true);
                    opts.SetForcedModalHandling(false);
                    tx.SetFailureHandlingOptions(opts);

                    // Only ids recorded by PonerRayosX are reset. Each one receives the empty
                    // settings in place of whatever override it carries at that moment.
                    foreach (var id in _categoriasConRayosX)
                    {
                        try { v3d.SetCategoryOverrides(id, overridesVacio); }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "CameraNavigator.QuitarRayosX", ex); }
                    }
                    foreach (var id in _elementosConRayosX)
                    {
                        try { v3d.SetElementOverrides(id, overridesVacio); }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "CameraNavigator.QuitarRayosX", ex); }
                    }

                    // The lists are cleared and the state flipped only after the commit, so a
                    // failed removal keeps the record for another try.
                    tx.Commit(opts);
                    _categoriasConRayosX.Clear();
                    _elementosConRayosX.Clear();
                    RayosXActivos = false;
                    RayosXCambiaron?.Invoke(false);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "CameraNavigator.QuitarRayosX", "[RGNavigator] No se pudieron quitar los rayos X: " + ex.Message, ex);
            }
        }

        /// <summary>Aplica o quita el filtro de disciplina ("Estructura", "Todo", etc.).</summary>
        public void AplicarDisciplina(View3D v3d, string disciplina)
        {
            try
            {
                var doc = v3d.Document;
                if (!CategoriasPorDisciplina.TryGetValue(disciplina ?? "Todo", out var permitidas))
                {
                    permitidas = new BuiltInCategory[0];
                }
                var set = permitidas.Select(c => (int)c).ToHashSet();

                using (var tx = new Transaction(doc, "RG Disciplina"))
                {
                    tx.Start();
                    var opts = tx.GetFailureHandlingOptions();
                    opts.SetFailuresPreprocessor(new SuppressAllFailures());
                    opts.SetClearAfterRollback(true);
                    opts.SetForcedModalHandling(false);
                    tx.SetFailureHandlingOptions(opts);

                    int cambios = 0;
                    foreach (Category cat in doc.Settings.Categories)
                    {
                        if (cat == null || cat.CategoryType != CategoryType.Model) continue;
                        if (!cat.get_AllowsVisibilityControl(v3d)) continue;

                        int catId = Annotations.ModelExtensions.ElementIdToInt(cat.Id);
                        // Every controllable model category is set either hidden or shown. Listed
                        // categories are hidden and all others are shown, so picking a discipline
                        // also reveals categories that were hidden by hand.
                        bool ocultar = set.Contains(catId);
                        try
                        {
                            // Only categories whose state differs are written, and cambios counts
                            // them.
                            if (v3d.GetCategoryHidden(cat.Id) != ocultar)
                            {
                                v3d.SetCategoryHidden(cat.Id, ocultar);
                                cambios++;
                            }
                        }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "CameraNavigator.AplicarDisciplina", ex); }
                    }

                    // When nothing changed, the rollback avoids an empty entry in the undo
                    // history.
                    if (cambios == 0) tx.RollBack();
                    else tx.Commit(opts);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "CameraNavigator.AplicarDisciplina", "[RGNavigator] No se pudo aplicar la disciplina: " + ex.Message, ex);
            }
        }

        // ------------------------------------ Reset ------------------------------------

        /// <summary>Vuelve la vista a su orientación y modo de cámara originales.</summary>
        public void Restaurar(View3D v3d)
        {
            // Only the view whose orientation was captured can be restored. For any other view, or
            // before Execute has seen a 3D view, this does nothing.
            if (_orientacionInicial == null || _vistaInicialId != v3d.Id) return;
            try
            {
                using (var tx = new Transaction(v3d.Document, "RG Restaurar vista"))
                {
                    tx.Start();
                    var opts = tx.GetFailureHandlingOptions();
                    opts.SetFailuresPreprocessor(new SuppressAllFailures());
                    opts.SetClearAfterRollback(true);
                    opts.SetForcedModalHandling(false);
                    tx.SetFailureHandlingOptions(opts);

                    // The projection is switched back before the orientation is set, both in the
                    // same transaction.
                    if (v3d.IsPerspective != _eraPerspectiva)
                    {
                        if (_eraPerspectiva) v3d.ToggleToPerspective();
                        else v3d.ToggleToIsometric();
                    }
                    v3d.SetOrientation(_orientacionInicial);
                    tx.Commit(opts);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "CameraNavigator.Restaurar", "[RGNavigator] No se pudo restaurar la vista: " + ex.Message, ex);
            }
        }

        // Categorías que cuentan como "suelo" para que la cámara se apoye:
        // pisos, escaleras, rampas, techos, fundaciones y terreno. Las categorías
        // que no tengan geometría en el proyecto simplemente no devuelven nada.
        private static readonly BuiltInCategory[] CategoriasDeSuelo =
        {
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_StairsRuns,
            BuiltInCategory.OST_StairsLandings,
            BuiltInCategory.OST_Ramps,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Topography,
        };

        /// <summary>
        /// Categorías contra las que la cámara choca: muros, columnas, estructura,
        /// puertas, pisos, techos, escaleras, paneles de muro cortina y mobiliario.
        /// </summary>
        private static readonly BuiltInCategory[] CategoriasQueChocan =
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_Furniture,
        };

        /// <summary>
        /// Categorías estructurales que los rayos X pueden excluir.
        /// </summary>
        private static readonly BuiltInCategory[] CategoriasEstructurales =
        {
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Rebar,
        };

        // Categorías de modelo que se ocultan al elegir cada disciplina. "Todo" no oculta nada.
        private static readonly Dictionary<string, BuiltInCategory[]> CategoriasPorDisciplina =
            new Dictionary<string, BuiltInCategory[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["Estructura"] = new[]
                {
                    BuiltInCategory.OST_Walls,
                    BuiltInCategory.OST_Doors,
                    BuiltInCategory.OST_Windows,
                    BuiltInCategory.OST_Furniture,
                    BuiltInCategory.OST_Casework,
                    BuiltInCategory.OST_PlumbingFixtures,
                    BuiltInCategory.OST_LightingFixtures,
                    BuiltInCategory.OST_DuctCurves,
                    BuiltInCategory.OST_PipeCurves,
                    BuiltInCategory.OST_Conduit,
                    BuiltInCategory.OST_CableTray,
                },
                // Arquitectura: se ocultan armaduras e instalaciones.
                ["Arquitectura"] = new[]
                {
                    BuiltInCategory.OST_Rebar,
                    BuiltInCategory.OST_DuctCurves,
                    BuiltInCategory.OST_PipeCurves,
                    BuiltInCategory.OST_Conduit,
                    BuiltInCategory.OST_CableTray,
                    BuiltInCategory.OST_DuctFitting,
                    BuiltInCategory.OST_PipeFitting,
                },
                ["MEP"] = new[]
                {
                    BuiltInCategory.OST_Furniture,
                    BuiltInCategory.OST_Casework,
                    BuiltInCategory.OST_Rebar,
                },
                ["Todo"] = new BuiltInCategory[0],
            };
    }
}
