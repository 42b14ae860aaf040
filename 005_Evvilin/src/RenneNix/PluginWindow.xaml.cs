/*
 * Runs a modeless window inside ETABS or SAP2000 that exchanges commands and model packages with a
 * Revit bridge over BridgeChannel, driven by a one-second DispatcherTimer on the UI thread. Each
 * tick reads Revit's published state, republishes this host's own state, answers queued commands,
 * and mirrors the local selection back to Revit. Incoming PushAll and SyncNow packages pass
 * through Fusionar, which either holds them in _enRevision for the user or hands them to Aplicar
 * and FusionModelo. Lock state found there or in LeerModeloLocal sets _bloqueado, which the next
 * PublicarEstado reports. The two selection sets, _ultimaSeleccion and _recibidaDeRevit, stop
 * selections from bouncing back and forth between the two programs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Evvilin.Bridge;

namespace RenneNix
{
    /// <summary>
    /// Complemento de ETABS/SAP2000 en su propia ventana no modal, con un
    /// latido cada segundo sobre el canal del puente.
    ///
    /// Envía y recibe los mismos paquetes (BridgeModel) que el puente de
    /// Revit y los entrega a FusionModelo.
    /// </summary>
    public partial class PluginWindow : Window
    {
        /// <summary>
        /// Object-type codes compared against the types array that SelectObj.GetSelected returns;
        /// only these two kinds are mirrored to Revit.
        /// </summary>
        private const int TipoBarra = 2;
        private const int TipoArea = 5;

        /// <summary>
        /// May be null; every method that touches it checks first and falls back to placeholder
        /// text, an empty result or a message.
        /// </summary>
        private readonly CSiAPIv1.cSapModel _sapModel;
        private readonly BridgeApp _host;
        private readonly string _nombreHost;
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Revit's liveness as of the previous tick, so RevisarRevit logs only on a change and
        /// SeguirSeleccion stops sending while Revit is absent.
        /// </summary>
        private bool _revitVisto;
        /// <summary>
        /// Revit's live-sync flag for this host; it decides which verb BtnLive sends and is echoed
        /// back as LiveSyncEnabled.
        /// </summary>
        private bool _liveRevit;
        /// <summary>
        /// Changed only through MostrarBloqueo and published as ModelLocked; _objetos below is the
        /// frame plus area count from LeerModeloLocal, published as MappedElements.
        /// </summary>
        private bool _bloqueado;
        private int _objetos;
        /// <summary>
        /// Counts ticks so the local model is re-read on every fifth one.
        /// </summary>
        private int _ciclos;

        /// <summary>
        /// Último conjunto de nombres que este complemento le compartió a
        /// Revit por seguir la selección. Sirve para detectar un cambio real
        /// en lo seleccionado sin reenviar siempre lo mismo.
        /// </summary>
        private HashSet<string> _ultimaSeleccion = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Nombres que vinieron del último `SelectElements`. Si lo que se
        /// seleccionó localmente coincide con eso, es eco y no se le vuelve
        /// a mandar a Revit.
        /// </summary>
        private HashSet<string> _recibidaDeRevit = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Paquetes que llegaron de Revit y quedaron retenidos para que se
        /// revisen antes de meterse al modelo.
        /// </summary>
        private readonly List<BridgeModel> _enRevision = new List<BridgeModel>();

        public PluginWindow(CSiAPIv1.cSapModel sapModel, BridgeApp host)
        {
            InitializeComponent();
            _sapModel = sapModel;
            _host = host;
            // Unknown and any other host fall back to the label CSI, which then shows in the
            // title, the header and the log messages.
            _nombreHost = host == BridgeApp.SAP2000 ? "SAP2000" : host == BridgeApp.ETABS ? "ETABS" : "CSI";

            Title = "EVVILIN · " + _nombreHost;
            TbTitulo.Text = "Revit ↔ " + _nombreHost;
            TbLocalTitulo.Text = _nombreHost.ToUpperInvariant();

            // Folders are ensured before the first read or publish made by the tick below.
            BridgeChannel.EnsureFolders();

            // Read before the first tick so the first published state already carries the object
            // count and the lock flag.
            LeerModeloLocal();

            // DispatcherTimer raises Tick on the UI thread, so Tick can write to controls without
            // marshalling.
            _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) => Tick();
            _timer.Start();

            // The timer stops first so no tick republishes state after ClearState removes this
            // host's entry from the channel.
            Closed += (s, e) =>
            {
                _timer.Stop();
                BridgeChannel.ClearState(_host);
            };

            Registrar("Complemento abierto en " + _nombreHost + ".");
            // One tick right away, so status and buttons are correct before the first second
            // elapses.
            Tick();
        }

        // ------------------------------------------------------------------
        // Latido: comprueba a Revit, publica, atiende órdenes.
        // ------------------------------------------------------------------
        private void Tick()
        {
            // Order matters: RevisarRevit refreshes _revitVisto and _liveRevit before
            // PublicarEstado reports them, and SeguirSeleccion runs after the commands so a
            // SelectElements just handled has already updated the echo sets.
            RevisarRevit();
            PublicarEstado();
            AtenderOrdenes();
            SeguirSeleccion();

            // With one-second ticks this re-reads counts and lock state every five seconds, on
            // ticks 5, 10, 15 and so on.
            if ((++_ciclos % 5) == 0) LeerModeloLocal();
        }

        private void RevisarRevit()
        {
            // A null state is treated as Revit not running.
            var estado = BridgeChannel.ReadLiveState(BridgeApp.Revit);
            bool vivo = estado != null;

            if (vivo != _revitVisto)
            {
                _revitVisto = vivo;
                Registrar(vivo ? "Revit conectado." : "Revit no está disponible.");
            }

            // SetResourceReference binds to the brush keys in the window resources rather than
            // assigning a fixed brush.
            ChipRevit.SetResourceReference(Border.BackgroundProperty, vivo ? "BadgeGreenBg" : "BadgeGrayBg");
            TbRevitStatus.SetResourceReference(TextBlock.ForegroundProperty, vivo ? "BadgeGreenFg" : "BadgeGrayFg");
            PuntoRevit.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, vivo ? "MacOSGreen" : "MacOSGray4");

            // The four Revit-facing buttons follow liveness together; the unlock and review
            // buttons are not affected.
            BtnPushAll.IsEnabled = BtnSyncNow.IsEnabled = BtnLive.IsEnabled = BtnMostrar.IsEnabled = vivo;

            if (estado == null)
            {
                TbRevitStatus.Text = "Sin Revit";
                TbRevitModel.Text = "—";
                TbRevitDetalle.Text = "Abra el puente en Revit";
                BtnLive.Content = "Pausar";
                return;
            }

            // LiveSyncPara gives Revit's live-sync setting for this particular host.
            _liveRevit = estado.LiveSyncPara(_host);
            TbRevitStatus.Text = "Revit " + estado.HostVersion;
            TbRevitModel.Text = string.IsNullOrWhiteSpace(estado.ModelPath)
                ? "Sin guardar"
                : System.IO.Path.GetFileNameWithoutExtension(estado.ModelPath);
            TbRevitDetalle.Text = (_liveRevit ? "Tiempo real" : "En pausa")
                + " · " + estado.PendingChanges + " pendientes";
            BtnLive.Content = _liveRevit ? "Pausar" : "Reanudar";
        }

        private void PublicarEstado()
        {
            // Rebuilt and published on every tick; any exception is swallowed so one failed write
            // does not skip command handling in the same tick.
            try
            {
                BridgeChannel.PublishState(new BridgeHostState
                {
                    App = _host,
                    HostVersion = VersionHost(),
                    ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id,
                    ModelPath = RutaModelo(),
                    LiveSyncEnabled = _liveRevit,
                    MappedElements = _objetos,
                    ModelLocked = _bloqueado,
                    StatusText = _bloqueado
                        ? "Modelo bloqueado por resultados de análisis"
                        : "Complemento abierto"
                });
            }
            catch { }
        }

        private void AtenderOrdenes()
        {
            // Every received command gets exactly one result published under its Id, including
            // unknown verbs and commands that throw.
            foreach (var orden in BridgeChannel.Receive(_host))
            {
                var resultado = new BridgeCommandResult { CommandId = orden.Id };
                try
                {
                    switch (orden.Verb)
                    {
                        case BridgeVerb.Ping:
                            resultado.Success = true;
                            resultado.Message = "Complemento activo";
                            break;

                        // Both verbs are handled the same way: the payload's modelPath names the
                        // package and Fusionar fills the result. A missing key leaves ruta null.
                        case BridgeVerb.PushAll:
                        case BridgeVerb.SyncNow:
                            {
                                string ruta;
                                orden.Payload.TryGetValue("modelPath", out ruta);
                                Fusionar(ruta, resultado);
                                break;
                            }

                        case BridgeVerb.SelectElements:
                            {
                                // The count reported back is how many objects CSI actually
                                // selected, which can be lower than the number of ids sent.
                                string ids;
                                orden.Payload.TryGetValue("elementIds", out ids);
                                resultado.ItemsAffected = SeleccionarDesdeRevit(ids);
                                resultado.Success = true;
                                resultado.Message = resultado.ItemsAffected + " objetos seleccionados";
                                break;
                            }

                        // Verbs this window does not handle, such as ImportResults, get a failed
                        // result instead of being dropped.
                        default:
                            resultado.Success = false;
                            resultado.Message = "Orden no atendida: " + orden.Verb;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    resultado.Success = false;
                    resultado.Message = ex.Message;
                    Registrar("Error atendiendo " + orden.Verb + ": " + ex.Message);
                }

                BridgeChannel.PublishResult(resultado);
            }
        }

        /// <summary>
        /// Intercambio acordado: Revit manda, CSI responde. Lo que llegue no
        /// se escribe sobre el modelo a ciegas: se compara contra el actual
        /// y, si toca algo existente, se deja a consideración del usuario.
        /// Si no hay modelo, o lo que llega solo crea, se entrega directo.
        /// </summary>
        private void Fusionar(string ruta, BridgeCommandResult r)
        {
            // Without a model the result only gets a message; nothing is loaded or queued.
            if (_sapModel == null)
            {
                r.Message = "El complemento no recibió el modelo de " + _nombreHost + ".";
                return;
            }

            var paquete = BridgeModel.Load(ruta);
            // A missing or empty package is reported instead of applied.
            if (paquete == null || paquete.Count == 0)
            {
                r.Message = "No llegó geometría de Revit.";
                return;
            }

            // With the review box cleared, packages skip the comparison and go straight to
            // Aplicar.
            if (ChkRevisar.IsChecked.GetValueOrDefault())
            {
                FusionModelo.Diferencias dif;
                try
                {
                    // True for ETABS and Unknown, false only for SAP2000; Aplicar passes the same
                    // value.
                    bool existente = _host != BridgeApp.SAP2000;
                    dif = new FusionModelo(_sapModel, existente).Comparar(paquete);
                }
                catch (Exception ex)
                {
                    // Si la comparación falla, no conviene bloquear el envío:
                    // se sigue con diferencias vacías y se avisa en la bitácora.
                    dif = new FusionModelo.Diferencias();
                    Registrar("No se pudo comparar: " + ex.Message);
                }

                // Once anything is waiting, every later package also waits, even one that only
                // creates, so the queue keeps arrival order. The command still reports success
                // because it was accepted.
                if (_enRevision.Count > 0 || dif.TocaLoExistente)
                {
                    _enRevision.Add(paquete);
                    MostrarRevision(dif);
                    r.Success = true;
                    r.Message = "En revisión en " + _nombreHost + ": " + dif.Resumen;
                    Registrar("Cambios de Revit en revisión: " + dif.Resumen + ".");
                    return;
                }
            }

            // Reached when review is off, or when nothing is queued and the comparison found
            // nothing that touches existing objects.
            Aplicar(paquete, r);
        }

        private void Aplicar(BridgeModel paquete, BridgeCommandResult r)
        {
            if (_sapModel == null) return;

            var fusion = new FusionModelo(_sapModel, _host != BridgeApp.SAP2000);
            // Creado and Desbloqueado go on to apply the package; Bloqueado shows the banner and
            // returns without applying it.
            switch (fusion.Preparar())
            {
                case FusionModelo.Estado.Creado:
                    Registrar("No había modelo abierto: se creó uno en blanco (kN, m).");
                    break;
                case FusionModelo.Estado.Desbloqueado:
                    Registrar("Modelo vacío desbloqueado para recibir a Revit.");
                    break;
                case FusionModelo.Estado.Bloqueado:
                    MostrarBloqueo(true);
                    r.Message = _nombreHost + " tiene el modelo bloqueado por resultados de análisis. "
                        + "Desbloquéelo desde el complemento para recibir los cambios.";
                    Registrar("Cambios de Revit en espera: el modelo está bloqueado.");
                    return;
            }

            // Clears the banner and _bloqueado once preparation got through, so the next published
            // state no longer reports a lock.
            MostrarBloqueo(false);
            fusion.Aplicar(paquete);
            // Refreshes the counts now instead of waiting for the fifth tick.
            LeerModeloLocal();

            // Success requires zero failures; ItemsAffected sums four counters, for example 3
            // created, 2 updated, 0 adopted and 1 removed give 6.
            r.Success = fusion.Fallidos == 0;
            r.ItemsAffected = fusion.Creados + fusion.Actualizados + fusion.Adoptados + fusion.Quitados;
            r.Message = fusion.Resumen;
            Registrar("Desde Revit: " + fusion.Resumen + ".");
        }

        private void MostrarRevision(FusionModelo.Diferencias dif)
        {
            PanelRevision.Visibility = Visibility.Visible;
            // With one package held, the title shows its summary; with more, it also gives the
            // count, for example 3 envíos de Revit en espera.
            TbRevisionTitulo.Text = _enRevision.Count == 1
                ? "Revit envía: " + dif.Resumen
                : _enRevision.Count + " envíos de Revit en espera. Último: " + dif.Resumen;

            var lineas = string.Join("\n", dif.Detalle);
            // At 40 or more detail lines an ellipsis line is appended.
            if (dif.Detalle.Count >= 40) lineas += "\n…";
            TbRevisionDetalle.Text = lineas;
            // The detail block collapses when the comparison produced no lines, as after a failed
            // comparison.
            TbRevisionDetalle.Visibility = dif.Detalle.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;

            // Que se note aunque la ventana esté atrás.
            try { this.Activate(); } catch { }
        }

        private void BtnAplicarRevision_Click(object sender, RoutedEventArgs e)
        {
            // The queue is copied and cleared first, so Aplicar works on a snapshot and the panel
            // is already closed. Packages are applied in arrival order, each with its own result
            // that is only logged, not published to the channel.
            var pendientes = _enRevision.ToList();
            _enRevision.Clear();
            PanelRevision.Visibility = Visibility.Collapsed;

            foreach (var paquete in pendientes)
            {
                var r = new BridgeCommandResult();
                Aplicar(paquete, r);
                if (!r.Success && !string.IsNullOrEmpty(r.Message))
                    Registrar(r.Message);
            }
        }

        private void BtnDescartarRevision_Click(object sender, RoutedEventArgs e)
        {
            // The count is logged before the list is cleared; the discarded packages are not kept
            // anywhere.
            Registrar("Se descartaron " + _enRevision.Count + " envío(s) de Revit. "
                + "«Traer modelo» los vuelve a pedir completos.");
            _enRevision.Clear();
            PanelRevision.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The only place that changes _bloqueado, which keeps the banner and the published
        /// ModelLocked flag in step.
        /// </summary>
        private void MostrarBloqueo(bool bloqueado)
        {
            _bloqueado = bloqueado;
            AvisoBloqueo.Visibility = bloqueado ? Visibility.Visible : Visibility.Collapsed;
            TbAviso.Text = "El modelo tiene resultados de análisis y está bloqueado. "
                + "Al desbloquearlo se borran esos resultados.";
        }

        private void BtnDesbloquear_Click(object sender, RoutedEventArgs e)
        {
            if (_sapModel == null) return;
            try
            {
                // El API de CSI usa 0 para éxito: Ret != 0 es un error.
                int ret = _sapModel.SetModelIsLocked(false);
                if (ret != 0)
                {
                    Registrar(_nombreHost + " no permitió desbloquear el modelo.");
                    return;
                }
                MostrarBloqueo(false);
                Registrar("Modelo desbloqueado.");

                // After unlocking, the full model is requested so changes held back while locked
                // can arrive again.
                EnviarARevit(BridgeVerb.PushAll, "Se pidió a Revit el modelo completo.");
            }
            catch (Exception ex)
            {
                Registrar("No se pudo desbloquear: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Revit ↔ CSI: seguir la selección.
        // BridgeModel convierte entre el ElementId de Revit y el nombre del
        // objeto en CSI.
        // ------------------------------------------------------------------
        private int SeleccionarDesdeRevit(string idsCsv)
        {
            // No model, or empty or whitespace input, selects nothing and leaves the echo sets
            // untouched.
            if (_sapModel == null || string.IsNullOrWhiteSpace(idsCsv)) return 0;

            // Tokens are split on commas, semicolons or spaces; unparsable or non-positive tokens
            // become 0 and are dropped. For example, "12, 34;x" gives ids 12 and 34, each mapped
            // to a CSI name by BridgeModel.ObjectName.
            var nombres = idsCsv.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => { long v; return long.TryParse(t, out v) ? v : 0; })
                .Where(id => id > 0)
                .Select(BridgeModel.ObjectName)
                .ToList();

            // The previous selection is cleared so the result matches exactly what Revit sent.
            _sapModel.SelectObj.ClearSelection();
            int seleccionados = 0;
            var hallados = new List<string>();
            foreach (var nombre in nombres)
            {
                // Un nombre solo existe en la lista de su tipo: barras o áreas.
                if (_sapModel.FrameObj.SetSelected(nombre, true) == 0) { seleccionados++; hallados.Add(nombre); }
                else if (_sapModel.AreaObj.SetSelected(nombre, true) == 0) { seleccionados++; hallados.Add(nombre); }
            }

            // A failed view refresh is ignored because the selection is already set.
            try { _sapModel.View.RefreshView(0, false); } catch { }

            // Anotar para el eco: lo que entró de Revit no se le devuelve. Only the names found
            // here count, since they are all the selection will show.
            _recibidaDeRevit = new HashSet<string>(hallados, StringComparer.OrdinalIgnoreCase);
            // Both sets take the names selected, so the next SeguirSeleccion sees no change and
            // does not send them back.
            _ultimaSeleccion = new HashSet<string>(_recibidaDeRevit, StringComparer.OrdinalIgnoreCase);
            return seleccionados;
        }

        /// <summary>
        /// Solo lo que viene de Revit: barras y áreas seleccionadas.
        /// </summary>
        private List<string> SeleccionLocal()
        {
            var nombres = new List<string>();
            if (_sapModel == null) return nombres;

            int n = 0;
            int[] tipos = Array.Empty<int>();
            string[] objs = Array.Empty<string>();
            // The CSI API returns 0 on success; a non-zero code or null arrays give an empty list.
            if (_sapModel.SelectObj.GetSelected(ref n, ref tipos, ref objs) != 0
                || objs == null || tipos == null) return nombres;
            // Bounded by the smallest of n and the two array lengths, so a count that disagrees
            // with the arrays cannot index past them.
            var total = Math.Min(n, Math.Min(objs.Length, tipos.Length));

            for (int i = 0; i < total; i++)
            {
                // Solo barras y áreas: lo demás no viene de Revit.
                if (tipos[i] != TipoBarra
                    && tipos[i] != TipoArea) continue;
                nombres.Add(objs[i]);
            }
            return nombres;
        }

        private void SeguirSeleccion()
        {
            // Does nothing while following is off or Revit was not seen on this tick.
            if (!ChkSeguir.IsChecked.GetValueOrDefault() || !_revitVisto) return;

            try
            {
                var actual = new HashSet<string>(SeleccionLocal(), StringComparer.OrdinalIgnoreCase);

                // An unchanged selection sends nothing; a new set is remembered even when it is
                // not sent, so it is not weighed again on every tick.
                if (actual.SetEquals(_ultimaSeleccion)) return;
                _ultimaSeleccion = actual;

                // Selección vacía o igual a la que llegó de Revit: no re-enviar.
                if (actual.Count == 0 || actual.SetEquals(_recibidaDeRevit)) return;

                // Example: after Revit selects 12 and 34, a local set with those same two names is
                // echo; adding a third name makes it differ from both sets, so it is sent with
                // mode select.
                EnviarSeleccion(actual, enfocar: false);
            }
            catch { }
        }

        private int EnviarSeleccion(IEnumerable<string> nombres, bool enfocar)
        {
            // Names without a positive Revit id are dropped and duplicates removed; if none are
            // left, nothing is sent and 0 is returned.
            var ids = nombres.Select(BridgeModel.IdFromName).Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0) return 0;

            BridgeChannel.Send(new BridgeCommand
            {
                Target = BridgeApp.Revit,
                Source = _host,
                Verb = BridgeVerb.SelectElements,
                Payload =
                {
                    ["elementIds"] = string.Join(",", ids),
                    ["mode"] = enfocar ? "focus" : "select"
                }
            });
            // Returns the number of ids placed in the command.
            return ids.Count;
        }

        private void BtnMostrar_Click(object sender, RoutedEventArgs e)
        {
            // Sends with mode focus instead of select; the count decides which log line appears.
            var n = EnviarSeleccion(SeleccionLocal(), enfocar: true);
            Registrar(n > 0 ? n + " objetos mostrados en Revit."
                : "La selección no tiene objetos que vengan de Revit.");
        }

        private void BtnPushAll_Click(object sender, RoutedEventArgs e) =>
            EnviarARevit(BridgeVerb.PushAll, "Se pidió a Revit el modelo completo.");

        private void BtnSyncNow_Click(object sender, RoutedEventArgs e) =>
            EnviarARevit(BridgeVerb.SyncNow, "Se pidió a Revit enviar los cambios pendientes.");

        /// <summary>
        /// The verb follows Revit's last reported state: live sends DisableLiveSync, paused sends
        /// EnableLiveSync.
        /// </summary>
        private void BtnLive_Click(object sender, RoutedEventArgs e) =>
            EnviarARevit(_liveRevit ? BridgeVerb.DisableLiveSync : BridgeVerb.EnableLiveSync,
                _liveRevit ? "Se pidió a Revit pausar el tiempo real." : "Se pidió a Revit reanudar el tiempo real.");

        private void EnviarARevit(BridgeVerb verbo, string mensaje)
        {
            // Liveness is read again here instead of taken from _revitVisto, which can be up to
            // one tick old.
            if (BridgeChannel.ReadLiveState(BridgeApp.Revit) == null)
            {
                Registrar("Revit no está disponible.");
                return;
            }

            var id = BridgeChannel.Send(new BridgeCommand
            {
                Target = BridgeApp.Revit,
                Source = _host,
                Verb = verbo
            });

            // An empty id from Send is taken to mean the command was not left in the channel.
            Registrar(string.IsNullOrEmpty(id) ? "No se pudo dejar la orden en el canal." : mensaje);
        }

        // ------------------------------------------------------------------
        // Modelo local
        // ------------------------------------------------------------------
        private void LeerModeloLocal()
        {
            // Shows the file name without folder or extension; an empty path means the model has
            // not been saved.
            TbLocalModel.Text = string.IsNullOrEmpty(RutaModelo())
                ? "Sin guardar"
                : System.IO.Path.GetFileNameWithoutExtension(RutaModelo());

            if (_sapModel == null)
            {
                TbLocalCount.Text = "—";
                return;
            }

            try
            {
                int barras = 0, areas = 0;
                string[] nb = Array.Empty<string>();
                string[] na = Array.Empty<string>();
                // Return codes are not checked; counts and name arrays are used as returned, and
                // null arrays are treated as empty below.
                _sapModel.FrameObj.GetNameList(ref barras, ref nb);
                _sapModel.AreaObj.GetNameList(ref areas, ref na);

                // Contar lo que viene de Revit ayuda a ver eco o mezcla.
                int deRevit = (nb ?? Array.Empty<string>())
                    .Concat(na ?? Array.Empty<string>())
                    .Count(x => BridgeModel.IdFromName(x) > 0);

                // Counts every frame and area, not only those from Revit; the total is published
                // as MappedElements on the next tick.
                _objetos = barras + areas;
                TbLocalCount.Text = barras + " barras · " + areas + " áreas · " + deRevit + " de Revit";

                // A locked model is flagged only when it holds objects, so an empty locked model
                // shows no banner here; the banner clears once the lock is gone.
                if (_sapModel.GetModelIsLocked() && barras + areas > 0) MostrarBloqueo(true);
                else if (_bloqueado) MostrarBloqueo(false);
            }
            catch
            {
                TbLocalCount.Text = "—";
            }
        }

        private string RutaModelo()
        {
            // Any failure or a missing model gives an empty string, which callers read as an
            // unsaved model.
            try { return _sapModel?.GetModelFilename(true) ?? string.Empty; }
            catch { return string.Empty; }
        }

        private string VersionHost()
        {
            try
            {
                if (_sapModel == null) return string.Empty;
                string programa = string.Empty;
                double version = 0;
                // Only the program name is returned; the numeric version is read and then
                // discarded.
                _sapModel.GetVersion(ref programa, ref version);
                return programa ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private void Registrar(string mensaje)
        {
            // The newest entry goes on top; past 6000 characters the oldest text at the bottom is
            // cut, possibly in the middle of a line.
            TbLog.Text = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + mensaje + "\n" + TbLog.Text;
            if (TbLog.Text.Length > 6000) TbLog.Text = TbLog.Text.Substring(0, 6000);
        }
    }
}
