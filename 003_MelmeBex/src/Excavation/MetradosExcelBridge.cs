/*
 * Publishes the model's full quantity takeoff to a live Excel workbook and handles requests coming
 * back from that workbook. Start gets the shared bridge host, registers callbacks for applying a
 * returned takeoff and for showing or isolating elements, and pushes everything if Excel is
 * already up. ConstruirPayload calls the orchestrator once and turns the result into ordered
 * header, item and element rows. EnviarMetrado fingerprints every row that has an Id and, when a
 * previous send exists, sends only new, changed or removed Ids. The fingerprint dictionary and the
 * Excel process id are the shared state that decides between a full and a delta send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Addin.BrickPlacement;
using App.BrickEdges;
using App.Quantities;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Models.Metrados;
using MelmeBex.Services.Sectorizar;
using Evvilin.Bridge;
using ContractDocuments;
using Diagnostics2;

namespace Excavation
{
    /// <summary>
    /// Interop con el Excel vivo: Revit levanta el bridge embebido, publica el
    /// metrado extraido (Extraer Todo) y escucha ApplyMetrado.
    /// </summary>
    public sealed class MetradosExcelBridge : IDisposable
    {
        /// <summary>Subcapitulo S10 de cada partida (codigo de item a 2 niveles).</summary>
        private static readonly Dictionary<string, string> Subcapitulos =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [StringTable.GetString1406()] = StringTable.GetString1407(),
                [StringTable.GetString1408()] = StringTable.GetString1409(),
                [StringTable.GetString1410()] = StringTable.GetString1411(),
                [StringTable.GetString1412()] = StringTable.GetString1413(),
                [StringTable.GetString1414()] = StringTable.GetString1415(),
                [StringTable.GetString1416()] = StringTable.GetString1417(),
                [StringTable.GetString1418()] = StringTable.GetString1419(),
                [StringTable.GetString1420()] = StringTable.GetString1421(),
                [StringTable.GetString1422()] = StringTable.GetString1423(),
                [StringTable.GetString1424()] = StringTable.GetString1425(),
                [StringTable.GetString1426()] = StringTable.GetString1427(),
                [StringTable.GetString1428()] = StringTable.GetString1429(),
                [StringTable.GetString1430()] = StringTable.GetString1431(),
                [StringTable.GetString1432()] = StringTable.GetString1433(),
                [StringTable.GetString1434()] = StringTable.GetString1433(),
                [StringTable.GetString1435()] = StringTable.GetString1436(),
                [StringTable.GetString1437()] = StringTable.GetString1438(),
                [StringTable.GetString1439()] = StringTable.GetString1440(),
                [StringTable.GetString1441()] = StringTable.GetString1442(),
                [StringTable.GetString1443()] = StringTable.GetString1444(),
                [StringTable.GetString1445()] = StringTable.GetString1446(),
                [StringTable.GetString1447()] = StringTable.GetString1448()
            };

        /// <summary>
        /// Supplies the active document, project name and the show/isolate actions that spreadsheet
        /// requests trigger.
        /// </summary>
        private readonly RevitDocumentService _revit;
        /// <summary>
        /// Optional injected orchestrator; when null, ExtraerCompleto resolves one from the service
        /// registry on each extraction.
        /// </summary>
        private readonly IMetradosOrchestrator? _orquestador;
        /// <summary>
        /// Set only between Start and Stop; Stop detaches and releases it before clearing it.
        /// </summary>
        private BridgeHost? _agent;
        private bool _enabled;
        private bool _disposed;

        /// <summary>Excel está puente arriba con cierto PID?</summary>
        private bool _excelVivo;
        /// <summary>
        /// Process id of the Excel seen at the last successful send, or 0 if none;
        /// DetectExcelChange compares it to spot a reopened Excel.
        /// </summary>
        private int _procesoExcel;

        /// <summary>
        /// Última huella enviada por Id estable. Habilita el envío incremental; se
        /// reinicia cuando aparece un Excel nuevo o su proceso cambia.
        /// </summary>
        private Dictionary<string, string>? _ultimoEstado;

        /// <summary>
        /// Texto de estado corto (para la tarjeta del módulo).
        /// </summary>
        public event Action<string>? StatusChanged;

        public MetradosExcelBridge(RevitDocumentService revit,
            IMetradosOrchestrator? orquestador = null)
        {
            // No bridge work happens here, so nothing is connected until Start is called.
            _revit = revit;
            _orquestador = orquestador;
        }

        public bool IsEnabled => _enabled;

        /// <summary>
        /// True si hay un Excel vivo puente arriba, leido del estado vivo que publica el bridge.
        /// </summary>
        public static bool IsExcelAlive =>
            BridgeChannel.ReadLiveState(BridgeApp.Excel) != null;

        /// <summary>
        /// Texto de estado para la UI: libre, o enlazado con la cantidad de filas
        /// mapeadas — desde el estado vivo del Excel.
        /// </summary>
        public static string ExcelStatusText
        {
            get
            {
                // Each call reads the live state afresh, so the text reflects the bridge at that
                // moment and not any cached field.
                var state = BridgeChannel.ReadLiveState(BridgeApp.Excel);
                if (state == null)
                    return "Excel libre — habilita el puente para enlazarlo.";
                return string.IsNullOrWhiteSpace(state.StatusText)
                    ? string.Format("Excel enlazado · {0} filas mapeadas", state.MappedElements)
                    : string.Format("{0} · {1} filas mapeadas", state.StatusText, state.MappedElements);
            }
        }

        /// <summary>
        /// Levanta el puente con Excel: registra los callbacks de ApplyMetrado y de
        /// seleccion y activa la sincronizacion en vivo.
        /// </summary>
        public void Start(UIApplication app)
        {
            // Guard makes repeated Start calls harmless; callbacks are registered only once per
            // enable cycle.
            if (_enabled) return;

            // The model path is set right after acquiring the host so the workbook can tell which
            // model the rows belong to.
            _agent = BridgeHost.Acquire(app);
            _agent.UpdateModelPath(_revit.Document);

            // Callbacks are wired before live sync is turned on, so a request arriving as soon as
            // sync starts already has a handler.
            var excelAgent = _agent.GetCallbacks(BridgeApp.Excel);
            excelAgent.ApplyMetrado = ApplyMetradoOnMain;
            excelAgent.SelectElements = AislarElementosOnMain;

            _agent.SetLiveSyncFor(BridgeApp.Excel, true);

            _enabled = true;

            // Puente ON sin Excel aun: el modulo levanto el agente y espera.
            if (!IsExcelAlive)
            {
                NotificarEstado("Puente activo · abre la planilla para enlazar.");
                return;
            }

            // Excel ya vivo: se retoma y se le envia el metrado completo.
            NotificarEstado("Excel enlazado · puente activo.");
            // PushFull skips the _enabled check, so it relies on _enabled being set just above
            // before it is called here.
            PushFull();
        }

        /// <summary>Apaga el puente. Excel queda abierto con su última vista.</summary>
        public void Stop()
        {
            // Clearing _enabled first makes PushDelta and DetectExcelChange stop at once even if
            // releasing the host throws.
            if (!_enabled) return;
            _enabled = false;
            if (_agent != null)
            {
                // Detaching the Excel origin before Release stops further Excel requests reaching
                // this instance; the workbook itself stays open.
                _agent.DetachOrigin(BridgeApp.Excel);
                _agent.Release();
                _agent = null;
            }
            NotificarEstado("Puente detenido · Excel no recibe actualizaciones.");
        }

        /// <summary>Envia al Excel ya vivo solo lo que cambio desde el ultimo envio.</summary>
        public void PushDelta()
        {
            // A disabled bridge does nothing and reports nothing, unlike PushFull, which does not
            // check this flag.
            if (!_enabled) return;
            if (!IsExcelAlive)
            {
                NotificarEstado("Excel libre — habilita el puente para enlazarlo.");
                return;
            }
            // With no earlier successful send, _ultimoEstado is null and EnviarMetrado sends
            // everything even though a delta was requested.
            EnviarMetrado(delta: true);
        }

        /// <summary>Envia el metrado completo al Excel.</summary>
        public void PushFull() => EnviarMetrado(delta: false);

        /// <summary>
        /// ¿Hay un Excel vivo recien aparecido? Lectura barata del estado vivo; un Excel
        /// nuevo (o con otro proceso) descarta el ultimo estado enviado.
        /// </summary>
        public bool DetectExcelChange()
        {
            // Returns false while disabled, so a caller polling this does not trigger sends after
            // Stop.
            if (!_enabled) return false;
            var state = BridgeChannel.ReadLiveState(BridgeApp.Excel);
            if (state == null)
            {
                // Only the change from alive to gone is reported, so polling a closed Excel does
                // not repeat the message.
                if (_excelVivo) NotificarEstado("Excel cerrado · esperando que se reabra.");
                _excelVivo = false;
                return false;
            }
            // This method never records the new process; _excelVivo and _procesoExcel change only
            // in ActualizarEstadoExcel after a successful send, so it keeps returning true until
            // then.
            bool nuevoExcel = !_excelVivo || state.ProcessId != _procesoExcel;
            // Excel recien abierto no conoce el estado anterior: arrancar completo.
            if (nuevoExcel) _ultimoEstado = null;
            return nuevoExcel;
        }

        /// <summary>Actualiza el modo del puente desde el estado vivo.</summary>
        private void ActualizarEstadoExcel()
        {
            // A missing state sets the process id to 0, which later makes any live Excel count as
            // new.
            var state = BridgeChannel.ReadLiveState(BridgeApp.Excel);
            _excelVivo = state != null;
            _procesoExcel = state?.ProcessId ?? 0;
        }

        /// <summary>Huella de una fila: recoge cantidades, dimensiones, veces y nombre.
        /// Un elemento es "el mismo" solo si su huella coincide con el envio anterior.</summary>
        private static string Huella(MetradoRow r) =>
            FormattableString.Invariant($"{r.Kind}|{r.Item}|{r.Descripcion}|{r.Unidad}|{r.Cantidad}|{r.Largo}|{r.Ancho}|{r.Alto}|{r.Diametro}|{r.Veces}");

        /// <summary>
        /// Empuja el metrado al Excel. Con <paramref name="delta"/> y un envio previo manda
        /// solo las filas que cambiaron (Id nuevo o con huella distinta) y los Id que sobran;
        /// si no, manda el metrado completo.
        /// </summary>
        private void EnviarMetrado(bool delta)
        {
            // Every failure is caught and shown as a status line, and because _ultimoEstado is
            // only replaced after Send, a failed attempt leaves the previous baseline for the next
            // delta.
            try
            {
                if (!IsExcelAlive)
                {
                    NotificarEstado("Excel no está abierto todavía — espera 3s tras activar el puente.");
                    return;
                }
                // The slow full extraction happens on every call, delta or not; only the amount
                // sent is reduced.
                var payload = ConstruirPayload();
                if (payload.Rows.Count == 0)
                {
                    NotificarEstado("No hay elementos extraídos para llevar al Excel.");
                    return;
                }

                // Huella de cada fila con Id (esto es el estado completo).
                var nuevo = new Dictionary<string, string>(StringComparer.Ordinal);
                // Rows with an empty Id (chapter and subchapter headers) are left out, so they
                // never count as changed or removed; a duplicate Id keeps the last row's
                // fingerprint.
                foreach (var r in payload.Rows)
                    if (r.Id.Length > 0) nuevo[r.Id] = Huella(r);

                var cuerpo = payload;
                // Example: the last send held A and B, the model now gives A changed and C new;
                // the delta carries rows A and C and lists B in RemovedIds.
                if (delta && _ultimoEstado != null)
                {
                    var diferencia = new MetradoPayload
                    {
                        EsDelta = true,
                        Proyecto = payload.Proyecto
                    };
                    foreach (var r in payload.Rows)
                    {
                        if (r.Id.Length == 0) continue;                                 // encabezados
                        if (!_ultimoEstado.TryGetValue(r.Id, out var huella) || huella != Huella(r))
                            diferencia.Rows.Add(r);                                     // nuevo o cambiado
                    }
                    foreach (var id in _ultimoEstado.Keys)
                        if (!nuevo.ContainsKey(id)) diferencia.RemovedIds.Add(id);

                    // When nothing differs the method returns without sending, so the baseline and
                    // the stored process id stay as they were.
                    if (diferencia.Rows.Count == 0 && diferencia.RemovedIds.Count == 0)
                    {
                        NotificarEstado("Excel enlazado · sin cambios respecto al último envío.");
                        return;
                    }
                    cuerpo = diferencia;
                }

                // An empty result means nothing was sent; the baseline is kept so the next attempt
                // still diffs against what Excel really has.
                var json = MetradoPayload.Save(cuerpo, "modelo");
                if (string.IsNullOrEmpty(json))
                {
                    NotificarEstado("No se pudo serializar el metrado — revisa el log.");
                    return;
                }

                // The serialized text returned by Save travels in the command payload under one
                // key taken from the string table.
                BridgeChannel.Send(new BridgeCommand
                {
                    Target = BridgeApp.Excel,
                    Source = BridgeApp.Revit,
                    Verb = BridgeVerb.ApplyMetrado,
                    Payload = { [StringTable.GetString1317()] = json }
                });

                MetradoPayload.Cleanup();
                // The baseline is the full fingerprint set even after a delta, so the next delta
                // compares against everything Excel now holds.
                _ultimoEstado = nuevo;   // recien aqui el Excel quedo al dia
                // Records the current process id so DetectExcelChange stops treating this Excel as
                // new.
                ActualizarEstadoExcel();

                var quitados = cuerpo.RemovedIds.Count > 0 ? $", {cuerpo.RemovedIds.Count} eliminados" : string.Empty;
                // The mapped-row count comes from the live state the bridge publishes, not from
                // the rows just sent.
                var estado = ExcelStatusText;
                NotificarEstado(cuerpo.EsDelta
                    ? $"Excel actualizado · {cuerpo.Rows.Count} filas cambiadas{quitados} · {estado}"
                    : $"Excel enlazado · {cuerpo.Rows.Count} filas llevadas · {estado}");
                AppLogger.LogInfo(
                    $"Metrados: {(cuerpo.EsDelta ? "delta" : "completo")} al Excel ok rows={cuerpo.Rows.Count} file={json}");
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "Metrados: enviar al Excel fallo");
                NotificarEstado("No se pudo enviar al Excel — revisa el log del addin.");
            }
        }

        /// <summary>El Excel devolvio un metrado: se guardan sus registros. Sin archivo,
        /// se le reenvia el metrado completo.</summary>
        private void ApplyMetradoOnMain(string runId)
        {
            try
            {
                // An empty run id is treated as a request for data, answered by sending the whole
                // takeoff.
                if (string.IsNullOrEmpty(runId))
                {
                    PushFull();
                    return;
                }
                var payload = MetradoPayload.Load(runId);
                if (payload == null)
                {
                    NotificarEstado(StringTable.GetString1326());
                    return;
                }
                // The status shows how many records SaveRecords reports as stored, as returned by
                // that call.
                int guardados = TakeoffStorage.SaveRecords(payload);
                NotificarEstado(string.Format(StringTable.GetString1327(), guardados));
                AppLogger.LogInfo(string.Format(StringTable.GetString1328(), guardados, runId));
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.GetString1329());
                NotificarEstado(StringTable.GetString1330());
            }
        }

        /// <summary>El Excel pidio ubicar o aislar elementos del modelo.</summary>
        private void AislarElementosOnMain(string ids, string accion)
        {
            try
            {
                // Tokens are comma-separated; anything that does not parse as a positive long is
                // dropped. Example: "12, abc, -3,45" gives [12, 45].
                var lista = new List<long>();
                foreach (var tok in (ids ?? string.Empty).Split(','))
                    if (long.TryParse(tok.Trim(), out var v) && v > 0) lista.Add(v);
                if (lista.Count == 0) { NotificarEstado("Sin elementos sobre los que actuar."); return; }
                // Only "AISLAR", compared ignoring case, isolates; any other action, including
                // null, just shows the elements.
                if (string.Equals(accion, "AISLAR", StringComparison.OrdinalIgnoreCase))
                    _revit.AislarElementos(lista);
                else
                    _revit.ShowElements(lista);
                NotificarEstado($"Revit: ubicados {lista.Count} elementos (mas internos).");
            }
            catch (Exception ex)
            {
                // Failures are only logged here; the workbook gets no status message for them.
                AppLogger.LogException(ex, "Metrados: apertura de elementos desde Excel fallo");
            }
        }

        // ====================================================================
        //  Construccion del payload — extraccion batch desde el orquestador.
        // ====================================================================

        /// <summary>
        /// Construye el payload desde toda la extraccion, agrupada por partida S10.
        /// </summary>
        private MetradoPayload ConstruirPayload()
        {
            // Project name failures are swallowed by SafeRun and become an empty string, so the
            // payload always has a non-null name.
            var payload = new MetradoPayload
            {
                Proyecto = SafeRun<string>(ObtenerProyecto) ?? string.Empty,
                Especialidad = "ESTRUCTURAS",
                Fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                HechoPor = "Revit"
            };

            // When extraction fails or no orchestrator exists, the payload goes out with no rows,
            // which EnviarMetrado reports as nothing extracted.
            var completo = SafeRun<MetradosCompletoDto?>(ExtraerCompleto);   // solo esta extraccion toma tiempo
            if (completo == null) return payload;

            var dto = TakeoffReport.Create(completo, completo.NombreProyecto);
            // One Id counter is shared by every family below, so repeated element Ids within a
            // category get numbered suffixes across the whole payload.
            var idsVistos = new Dictionary<string, int>(StringComparer.Ordinal);
            // Excavation and fill rows come before all the chapter families, so they head the
            // sheet.
            AgregarVolumenes(payload);

            // Partidas de concreto
            AgregarPartidas(payload, idsVistos, StringTable.GetString1336(), StringTable.GetString1337(), StringTable.GetString1338(), dto.Concreto,
                el => el.TipoEstructura + "|" + el.ResistenciaConcreto,
                el => "Concreto " + (el.FuenteResistencia == StringTable.GetString1402() ? StringTable.GetString1466() : el.ResistenciaConcreto) + " en " + Mayusculas(el.TipoEstructura),
                el => "M3",
                FilaConcreto);

            // Partidas de acero
            AgregarPartidas(payload, idsVistos, StringTable.GetString1336(), StringTable.GetString1337(), StringTable.GetString1339(), dto.Acero,
                el => el.TipoAcero == "Rebar" ? el.ElementoHost + "|" + el.Diametro + "|" + el.Grado : el.TipoAcero + "|" + el.Diametro,
                el => el.TipoAcero == "Rebar" ? "Acero " + Mayusculas(el.Grado) + " " + el.Diametro + " en " + Mayusculas(el.ElementoHost ?? "-") :
                      el.TipoAcero == "PerfilEstructural" ? "Acero estructural " + Mayusculas(el.Diametro) :
                      el.TipoAcero == "StreamlineSteel" ? "Acero " + Mayusculas(el.Diametro) + " (streamline)" :
                      "Acero " + Mayusculas(el.TipoAcero) + " - " + Mayusculas(el.Diametro),
                el => "KG",
                FilaAcero);

            // Formwork shares its chapter code with concrete and steel; AgregarPartidas adds that
            // chapter header only once.
            AgregarPartidas(payload, idsVistos, StringTable.GetString1336(), StringTable.GetString1337(), StringTable.GetString1340(), dto.Encofrado,
                el => el.TipoEstructura,
                el => "Encofrado de madera " + Mayusculas(el.TipoEstructura),
                el => "M2",
                el => FilaSimple(Describir(el.Nombre, el.Nivel, el.FuenteCantidad), el.AreaEncofrado));

            AgregarPartidas(payload, idsVistos, StringTable.GetString1341(), StringTable.GetString1342(), StringTable.GetString1343(), dto.Albanileria,
                el => el.TipoLadrillo + "|" + el.Aparejo,
                el => "Mamposteria de " + Mayusculas(el.TipoLadrillo) + StringTable.LazyText8263() + Mayusculas(el.Aparejo),
                el => "M2",
                el => FilaSimple(Describir(el.Nombre, el.Nivel, el.FuenteCantidad)
                    + string.Format(CultureInfo.InvariantCulture, StringTable.LazyText8264(), el.Longitud, el.Altura, el.CantidadLadrillos), el.Area));

            // Thickness is rounded to one decimal in the group key, so 1.48 and 1.52 cm merge, and
            // the description shows the raw thickness of the group's first element.
            AgregarPartidas(payload, idsVistos, StringTable.GetString1344(), StringTable.GetString1345(), StringTable.GetString1346(), dto.Tarrajeo,
                el => string.Format(StringTable.LazyText8265(), el.TipoTarrajeo, el.Superficie, Math.Round(el.EspesorCm, 1)),
                el => el.EspesorCm > 0
                    ? string.Format(CultureInfo.InvariantCulture, "Tarrajeo {0} en {1} e=1:3 e={2}cm", Mayusculas(el.TipoTarrajeo), Mayusculas(el.Superficie), el.EspesorCm)
                    : Mayusculas(el.TipoTarrajeo) + " en " + Mayusculas(el.Superficie),
                el => "M2",
                el => FilaSimple(Describir(el.Nombre, el.Nivel, el.FuenteCantidad, el.Ambiente), el.Area));

            // Varnish ignores coats in its description while still grouping by coat count in the
            // key.
            AgregarPartidas(payload, idsVistos, StringTable.GetString1344(), StringTable.GetString1345(), StringTable.GetString1347(), dto.Pintura,
                el => string.Format(StringTable.LazyText8265(), el.TipoPintura, el.Superficie, el.NumeroManos),
                el => el.TipoPintura == "Barniz"
                    ? "Barniz en " + Mayusculas(el.Superficie)
                    : string.Format("Pintura {0} en {1} ({2} manos)", Mayusculas(el.TipoPintura), Mayusculas(el.Superficie), el.NumeroManos),
                el => "M2",
                el => FilaSimple(Describir(el.Nombre, el.Nivel, el.FuenteCantidad, el.Ambiente), el.Area));

            AgregarPartidas(payload, idsVistos, StringTable.GetString1344(), StringTable.GetString1345(), StringTable.GetString1239(), dto.Pisos,
                el => el.TipoPiso + "|" + el.Formato + "|" + el.Superficie,
                el => (Mayusculas(el.TipoPiso) + " - " + Mayusculas(el.Formato) + " en " + Mayusculas(el.Superficie)).Replace(StringTable.GetStringSlot2785(), " - "),
                el => "M2",
                el => FilaSimple(Describir(el.Nombre, el.Nivel, el.FuenteCantidad, el.Ambiente), el.Area));

            // Width and height are rounded to two decimals in the key so tiny modelling
            // differences do not split one door type into several items.
            AgregarPartidas(payload, idsVistos, StringTable.GetString1348(), StringTable.GetString1349(), StringTable.GetString1350(), dto.Puertas,
                el => string.Format(StringTable.LazyText8265(), el.Material, Math.Round(el.Ancho, 2), Math.Round(el.Alto, 2)),
                el => el.Ancho > 0 && el.Alto > 0
                    ? string.Format(CultureInfo.InvariantCulture, StringTable.LazyText8270(), Mayusculas(el.Material), el.Ancho, el.Alto)
                    : StringTable.LazyText8269() + Mayusculas(el.Material),
                el => "UND",
                el => FilaSimple(Describir(el.Nombre, el.Nivel, el.FuenteCantidad), el.Cantidad <= 0 ? 1 : el.Cantidad));

            // Windows with a positive area are measured in M2 from width and height; otherwise
            // they fall back to a count in UND.
            AgregarPartidas(payload, idsVistos, StringTable.GetString1348(), StringTable.GetString1349(), StringTable.GetString1351(), dto.Ventanas,
                el => el.Material + "|" + (el.Area > 0 ? "M2" : "UND"),
                el => StringTable.LazyText8271() + Mayusculas(el.Material),
                el => el.Area > 0 ? "M2" : "UND",
                el =>
                {
                    // The negated comparison also sends a NaN area to the count branch.
                    if (!(el.Area > 0))
                        return FilaSimple(Describir(el.Nombre, el.Nivel, el.FuenteCantidad), el.Cantidad <= 0 ? 1 : el.Cantidad);
                    return new MetradoRow
                    {
                        Kind = StringTable.GetString1362(),
                        Descripcion = Describir(el.Nombre, el.Nivel, el.FuenteCantidad),
                        Cantidad = el.Cantidad <= 0 ? 1 : el.Cantidad,
                        Largo = el.Ancho,
                        Alto = el.Alto
                    };
                });

            AgregarPartidas(payload, idsVistos, StringTable.GetString1348(), StringTable.GetString1349(), StringTable.GetString1352(), dto.Muebles,
                el => el.TipoCarpinteria + "|" + el.Material,
                el => Mayusculas(el.TipoCarpinteria) + StringTable.LazyText8263() + Mayusculas(el.Material),
                el => "UND",
                el => FilaSimple(Describir(el.Nombre, el.Nivel, el.FuenteCantidad), el.Cantidad <= 0 ? 1 : el.Cantidad));

            // A plumbing element is linear when it has a length or a linear type; linear items use
            // meters and the length as quantity, others a count with at least 1.
            AgregarPartidas(payload, idsVistos, StringTable.GetString1353(), StringTable.GetString1354(), StringTable.GetString1355(), dto.Sanitarios,
                el => el.TipoElemento + "|" + el.Sistema + "|" + el.Material + "|" + el.Diametro,
                el => EsLineal(el.TipoElemento, el.Longitud)
                    ? Mayusculas(el.TipoElemento) + " - " + Mayusculas(el.Material) + " " + el.Diametro + "::" + Mayusculas(el.Sistema)
                    : (Mayusculas(LimpiarNombre(el.Nombre)) + " - " + el.Diametro).Trim(),
                el => EsLineal(el.TipoElemento, el.Longitud) ? "m" : "UND",
                el => FilaSimple(Describir(el.Nombre, el.Nivel, el.FuenteCantidad),
                    EsLineal(el.TipoElemento, el.Longitud) ? el.Longitud : (el.Cantidad <= 0 ? 1 : el.Cantidad)));

            // Electrical units: linear gives "m", lamps, equipment and devices give UND, and any
            // remaining type gets a unit from the string table.
            AgregarPartidas(payload, idsVistos, StringTable.GetString1356(), StringTable.GetString1357(), StringTable.GetString1358(), dto.Electricos,
                el => el.TipoElemento + "|" + el.Sistema + "|" + el.Material + "|" + el.Diametro + el.Calibre,
                el => el.TipoElemento == "Cable" ? "Cable " + Mayusculas(el.Material) + " " + el.Diametro
                    : el.TipoElemento == "Conduit" ? (StringTable.LazyText8274() + Mayusculas(el.Calibre) + " - " + Mayusculas(el.Material)).Trim()
                    : el.TipoElemento == "Luminaria" ? Mayusculas(LimpiarNombre(el.Nombre))
                    : "Instalacion " + Mayusculas(el.TipoElemento),
                el => EsLineal(el.TipoElemento, el.Longitud) ? "m"
                    : el.TipoElemento == "Luminaria" || el.TipoElemento == "Equipo" || el.TipoElemento == "Dispositivo" ? "UND"
                    : StringTable.GetString1465(),
                el => FilaSimple(Describir(el.Nombre, el.Nivel, el.FuenteCantidad),
                    EsLineal(el.TipoElemento, el.Longitud) ? el.Longitud : (el.Cantidad <= 0 ? 1 : el.Cantidad)));

            // The per-host bar detail comes after every chapter, and a null steel list becomes
            // empty so the method simply adds nothing.
            AgregarDetalleAcero(payload, dto.Acero ?? new List<ElementoAcero>());

            // Enriquecimiento global: agrega el sector a la descripcion de cada elemento.
            EnriquecerSector(payload);

            return payload;
        }

        /// <summary>Extraccion completa por el orquestador (o el registrado en los servicios).</summary>
        private MetradosCompletoDto? ExtraerCompleto()
        {
            // The injected orchestrator takes priority; the registry is only asked when none was
            // passed to the constructor.
            var orquestador = _orquestador ?? AppServices.ResolveOptional<IMetradosOrchestrator>();
            if (orquestador == null) return null;
            // No progress reporter or cancellation is passed, so the extraction always runs to
            // completion.
            var resultado = orquestador.ExtraerTodo(null, null, default(CancellationToken));
            return resultado.IsSuccess ? resultado.Value : null;
        }

        /// <summary>
        /// Agrega una familia de partidas: encabezado del capitulo, encabezado de cada
        /// subcapitulo S10 conocido, una fila de partida por grupo y una fila por elemento.
        /// </summary>
        private static void AgregarPartidas<T>(MetradoPayload p, Dictionary<string, int> ids, string codigo,
            string nombre, string categoria, IEnumerable<T>? elementos,
            Func<T, string> clave, Func<T, string> descripcion,
            Func<T, string> unidad, Func<T, MetradoRow> metrar)
            where T : ElementoBase
        {
            // Null or empty input adds nothing at all, not even a chapter header.
            var lista = elementos?.ToList() ?? new List<T>();
            if (lista.Count == 0) return;

            // Capitulo
            if (!p.Rows.Any(r => r.Kind == StringTable.GetString1400() && r.Item == codigo))
                p.Rows.Add(Encabezado(codigo, nombre));

            string? subcapActual = null;
            int sinCodigo = 0;
            // GroupBy keeps first-appearance order, so items appear in the order their first
            // element came from extraction.
            foreach (var grupo in lista.GroupBy(el => (Item: el.PartidaS10 ?? string.Empty, Clave: clave(el))))
            {
                var proto = grupo.First();
                // Si la partida viene sin código, autonumerar dentro del capitulo.
                string itemS10 = grupo.Key.Item;
                if (itemS10.Length == 0)
                {
                    sinCodigo++;
                    // The counter is local to this call, so auto-numbering restarts at 1 for each
                    // family, even when families share a chapter.
                    itemS10 = string.Format(StringTable.GetString1359(), codigo, sinCodigo);
                }
                else if (itemS10.Length >= 5 && itemS10.Substring(0, 5) != subcapActual)
                {
                    subcapActual = itemS10.Substring(0, 5);
                    // Unknown prefixes get no header; the Any check stops a second header when
                    // groups with the same prefix are not consecutive or come from another family.
                    if (Subcapitulos.TryGetValue(subcapActual, out var nombreSub) &&
                        !p.Rows.Any(r => r.Kind == StringTable.GetString1400() && r.Item == subcapActual))
                        p.Rows.Add(Encabezado(subcapActual, nombreSub));
                }

                string desc = descripcion(proto).Trim();
                if (grupo.Key.Item.Length == 0) desc += " (sin código S10 — ajustar)";
                // The item row Id uses the raw code (possibly empty), not the auto-number, so it
                // stays stable when renumbering shifts between extractions.
                p.Rows.Add(FilaPartida(categoria + "|" + grupo.Key.Item + "|" + grupo.Key.Clave, itemS10, desc, unidad(proto)));

                foreach (var el in grupo)
                {
                    // Kind and Id are overwritten here, so the row builders passed in need not set
                    // them.
                    var fila = metrar(el);
                    fila.Kind = StringTable.GetString1362();
                    fila.Id = IdUnico(ids, string.Format(StringTable.GetString1363(), el.ElementId, categoria));
                    p.Rows.Add(fila);
                }
            }
        }

        /// <summary>
        /// Returns the base id on first sight and a numbered variant after that; the same base
        /// three times gives base, then suffix 2, then suffix 3.
        /// </summary>
        private static string IdUnico(Dictionary<string, int> ids, string baseId)
        {
            if (!ids.TryGetValue(baseId, out var count))
            {
                ids[baseId] = 1;
                return baseId;
            }
            ids[baseId] = count + 1;
            return string.Format(StringTable.GetString1364(), baseId, count + 1);
        }

        private static MetradoRow FilaSimple(string descripcion, double cantidad) => new MetradoRow
        {
            Kind = StringTable.GetString1362(),
            Descripcion = descripcion,
            Cantidad = cantidad
        };

        /// <summary>Concreto con dimensiones que cuadran con el volumen (±2%): se lleva
        /// como largo × ancho × alto; si no, el volumen directo.</summary>
        private static MetradoRow FilaConcreto(ElementoConcreto el)
        {
            string desc = Describir(el.Nombre, el.Nivel, el.FuenteCantidad);
            double producto = el.Largo * el.Ancho * el.Alto;
            // Example: 4 × 0.3 × 0.5 = 0.6 against a volume of 0.61 differs by about 1.6%, so
            // dimensions are sent; against 0.65 it differs by about 7.7%, so 0.65 is sent as the
            // quantity. The volume check also prevents dividing by zero.
            bool cuadra = el.Largo > 0 && el.Ancho > 0 && el.Alto > 0 && el.Volumen > 0
                          && Math.Abs(producto - el.Volumen) / el.Volumen <= 0.02;
            if (!cuadra) return FilaSimple(desc, el.Volumen);
            return new MetradoRow
            {
                Kind = StringTable.GetString1362(),
                Descripcion = desc,
                Cantidad = 1,
                Largo = el.Largo,
                Ancho = el.Ancho,
                Alto = el.Alto
            };
        }

        private static MetradoRow FilaAcero(ElementoAcero el)
        {
            // When the bar belongs to a host, the host name is added to the element name so rows
            // of different hosts can be told apart.
            string desc = Describir(el.ElementoHost != null ? el.Nombre + " — " + el.ElementoHost : el.Nombre, el.Nivel, el.FuenteCantidad);
            // A bar with per-bar length and unit weight is sent as count × length × unit weight,
            // with the unit weight in the Ancho field. Example: 12 bars, 3.5 long, 0.56 unit
            // weight gives Cantidad 12, Largo 3.5, Ancho 0.56.
            if (el.TipoAcero == "Rebar" && el.LongitudPorBarra > 0 && el.PesoUnitario > 0)
                return new MetradoRow
                {
                    Kind = StringTable.GetString1362(),
                    Descripcion = desc,
                    Cantidad = el.Cantidad <= 0 ? 1 : el.Cantidad,
                    Largo = el.LongitudPorBarra,
                    Ancho = el.PesoUnitario
                };
            // Non-profile steel with length and unit weight is one piece of that length;
            // structural profiles always fall through to their total weight.
            if (el.TipoAcero != "PerfilEstructural" && el.Longitud > 0 && el.PesoUnitario > 0)
                return new MetradoRow
                {
                    Kind = StringTable.GetString1362(),
                    Descripcion = desc,
                    Cantidad = 1,
                    Largo = el.Longitud,
                    Ancho = el.PesoUnitario
                };
            return FilaSimple(desc, el.PesoTotal);
        }

        /// <summary>Elemento que se mide por longitud: tiene longitud o es de un tipo lineal.</summary>
        private static bool EsLineal(string tipo, double longitud)
        {
            // Any positive length makes the element linear whatever its type; a named linear type
            // with zero length is still linear, and its quantity is then that zero length.
            bool lineal = longitud > 0;
            return lineal || tipo == "Cable" || tipo == "Conduit" || tipo == StringTable.GetString1369();
        }

        /// <summary>
        /// Texto de catálogo Revit recortado y en MAYÚSCULAS para las descripciones.
        /// </summary>
        private static string Mayusculas(string? texto) => (texto ?? string.Empty).Trim().ToUpperInvariant();

        private static string LimpiarNombre(string? nombre)
        {
            // Keeps only the text before the first "::" and at most splits once, so
            // "Lavatorio::Tipo A" gives "Lavatorio"; a null name gives an empty string.
            var partes = (nombre ?? string.Empty).Split(new[] { "::" }, 2, StringSplitOptions.None);
            return partes[0].Trim();
        }

        /// <summary>
        /// Enriquece las filas de elemento con el sector — una sola lectura del parámetro
        /// por elemento (caché por id).
        /// </summary>
        private void EnriquecerSector(MetradoPayload payload)
        {
            // The outer catch means a failure part-way leaves earlier rows enriched and later ones
            // untouched, and the send goes on either way.
            try
            {
                var doc = _revit.Document;
                if (doc == null) return;
                var cache = new Dictionary<long, string>();
                foreach (var r in payload.Rows)
                {
                    // Solo filas de elemento que traen su id con el prefijo.
                    if (!r.Id.StartsWith("el-", StringComparison.Ordinal)) continue;
                    var partes = r.Id.Split('~');
                    if (partes.Length < 2 || !long.TryParse(partes[1], out var elementId)) continue;

                    // The cache holds one parameter read per element, even when the element
                    // appears in several categories; a failed read is cached as empty and not
                    // retried.
                    if (!cache.TryGetValue(elementId, out var sector))
                    {
                        sector = string.Empty;
                        try
                        {
                            var el = doc.GetElement(ElementIdConverter.ToElementId(elementId));
                            if (el != null) sector = SectorParametro.Leer(el);
                        }
                        catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), "Metrados: leer sector de elemento omitido", ex); }
                        cache[elementId] = sector;
                    }
                    // The suffix is skipped when the description already mentions that sector
                    // after a fixed marker, so the sector is not written twice.
                    if (sector.Length > 0
                        && !r.Descripcion.Contains("DESIGNADO AL ELEMENTO " + sector))
                        r.Descripcion = r.Descripcion + " — " + sector;
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "Metrados: enriquecer descripciones por sector fallo");
            }
        }

        /// <summary>
        /// Corte y relleno por elemento, medidos del modelo.
        /// </summary>
        private void AgregarVolumenes(MetradoPayload p)
        {
            // Collection failures give an empty list, so the volumes section is silently left out.
            var volumenes = SafeRun<List<ElementVolume>>(RecolectarVolumenes) ?? new List<ElementVolume>();
            if (volumenes.Count == 0) return;

            p.Rows.Add(Encabezado(StringTable.GetString1375(), StringTable.GetString1376()));
            // The cut and fill item rows are always added once volumes exist, even if no element
            // passes the threshold below.
            p.Rows.Add(FilaPartida(StringTable.GetString1377(), StringTable.GetString1378(), StringTable.GetString1379(), "M3"));
            foreach (var v in volumenes)
                if (v.CorteM3 > 0.001)
                    p.Rows.Add(new MetradoRow
                    {
                        Kind = StringTable.GetString1362(),
                        Id = string.Format(StringTable.GetString1380(), v.ElementId),
                        Descripcion = StringTable.GetString1381() + v.Nombre,
                        Cantidad = v.CorteM3
                    });

            p.Rows.Add(FilaPartida(StringTable.GetString1382(), StringTable.GetString1383(), StringTable.GetString1384(), "M3"));
            foreach (var v in volumenes)
                if (v.RellenoM3 > 0.001)
                    p.Rows.Add(new MetradoRow
                    {
                        Kind = StringTable.GetString1362(),
                        Id = string.Format(StringTable.GetString1385(), v.ElementId),
                        Descripcion = StringTable.GetString1386() + v.Nombre,
                        Cantidad = v.RellenoM3
                    });
        }

        /// <summary>
        /// Detalle de barras por elemento anfitrion: un encabezado por anfitrion (en orden
        /// fijo de tipos y luego natural) y una fila por barra.
        /// </summary>
        private void AgregarDetalleAcero(MetradoPayload p, List<ElementoAcero> aceros)
        {
            // Only rebar gets a detail section; profiles and other steel types appear only in the
            // steel chapter.
            var barras = aceros.Where(el => el.TipoAcero == "Rebar").ToList();
            if (barras.Count == 0) return;

            string[] orden =
            {
                StringTable.GetCachedString847(), StringTable.GetCachedString835(), StringTable.GetString1249(),
                StringTable.GetString1387(), StringTable.GetString1250(), StringTable.DecodedString260(),
                StringTable.GetString1388()
            };
            int numero = 0;
            // Hosts listed in the fixed order come first in that order, unknown hosts after them,
            // and ties are sorted with natural ordering so "V-2" comes before "V-10".
            var grupos = barras
                .GroupBy(el => el.ElementoHost ?? "-")
                .OrderBy(g =>
                {
                    int i = Array.IndexOf(orden, g.Key);
                    return i >= 0 ? i : orden.Length;
                })
                .ThenBy(g => g.Key, ComparadorNatural.Instancia);
            foreach (var grupo in grupos)
            {
                // Numbering starts at 1 and follows the sorted group order, so it can change when
                // a host is added or removed.
                numero++;
                p.Rows.Add(new MetradoRow
                {
                    Kind = StringTable.GetString1389(),
                    Id = StringTable.GetString1390() + grupo.Key,
                    Item = string.Format(StringTable.GetString1391(), numero),
                    Descripcion = StringTable.GetString1392() + grupo.Key.ToUpperInvariant()
                });
                // Each bar row uses Veces for the bar count and falls back to the total length
                // when no per-bar length is known.
                foreach (var el in grupo)
                    p.Rows.Add(new MetradoRow
                    {
                        Kind = StringTable.GetString1389(),
                        Id = string.Format(StringTable.GetString1393(), el.ElementId),
                        Descripcion = Describir(el.Nombre, el.Nivel, el.FuenteCantidad),
                        Diametro = NormalizarDiametro(el.Diametro),
                        Cantidad = 1,
                        Veces = el.Cantidad <= 0 ? 1 : el.Cantidad,
                        Largo = el.LongitudPorBarra > 0 ? el.LongitudPorBarra : el.Longitud
                    });
            }
        }

        private static string NormalizarDiametro(string? diametro)
        {
            // Trims the input and maps three specific values to replacements; anything else is
            // returned trimmed and unchanged, and null becomes empty.
            var d = (diametro ?? string.Empty).Trim();
            if (d == StringTable.GetString1394()) return StringTable.GetString1397();
            if (d == StringTable.GetString1395()) return StringTable.GetString1398();
            if (d == StringTable.GetString1396()) return StringTable.GetString1399();
            return d;
        }

        private static MetradoRow Encabezado(string item, string descripcion) => new MetradoRow
        {
            Kind = StringTable.GetString1400(),
            Item = item,
            Descripcion = descripcion
        };

        /// <summary>
        /// Item rows get an "it-" prefix so their Ids never collide with element Ids and are
        /// skipped by the sector step.
        /// </summary>
        private static MetradoRow FilaPartida(string id, string item, string descripcion, string unidad) => new MetradoRow
        {
            Kind = StringTable.DecodedString168(),
            Id = "it-" + id,
            Item = item,
            Descripcion = descripcion,
            Unidad = unidad
        };

        /// <summary>Descripcion de un elemento: nombre, nivel, ambiente y marca de la fuente de la cantidad.</summary>
        private static string Describir(string? nombre, string? nivel, string? fuente = null, string? ambiente = null)
        {
            // With a level the name is wrapped together with it; a null name then joins as empty
            // text, so only the level wrapping remains.
            string texto = !string.IsNullOrWhiteSpace(nivel)
                ? nombre + StringTable.DecodedString398() + nivel + StringTable.DecodedString399()
                : nombre ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(ambiente)) texto = texto + " — " + ambiente;
            // A quantity source marker is added only when the source equals one specific value;
            // any other source leaves the text unchanged.
            if (fuente == StringTable.GetString1402()) texto += StringTable.GetString1403();
            return texto;
        }

        private static T SafeRun<T>(Func<T> f)
        {
            try
            {
                // Any exception is logged and default is returned, null for the reference types
                // used here, so callers must handle null.
                return f();
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.GetString1404());
                return default!;
            }
        }

        private void NotificarEstado(string texto)
        {
            try
            {
                // A throwing subscriber is logged rather than allowed to abort a send or callback
                // halfway.
                StatusChanged?.Invoke(texto);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.GetString1405(), ex);
            }
        }

        public void Dispose()
        {
            // Repeated Dispose calls are ignored, and Stop itself does nothing when already
            // disabled.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }

        /// <summary>Nombre del proyecto para la hoja "modelo".</summary>
        private string ObtenerProyecto() => _revit.ObtenerNombreProyecto();

        /// <summary>
        /// Volume collection reads the current document each time it is called.
        /// </summary>
        private List<ElementVolume> RecolectarVolumenes() => VolumeCollector.CollectElementVolumes(_revit.Document);
    }
}
