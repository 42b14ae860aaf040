/*
 * Builds interior finish elements for rooms and deletes them again. Analizar turns the parameters
 * into a layer plan, collects host and linked rooms as entries whose boundaries are computed
 * lazily, and builds a profile per room. It then runs a fixed series of transactions inside one
 * transaction group, which is either merged into a single undo step or rolled back as a whole.
 * Every created element passes through RegisterFinish, which fills the shared report and per-call
 * maps and writes the room key and label/level parameters onto the element. ReplaceFinishes and
 * DeleteFinishes later match elements by those same keys and labels, and every step runs through
 * RunInTransaction, which turns an uncommitted transaction into an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Finishes
{
    /// <summary>
    /// Acabados de una habitación: generación y reemplazo dentro de un único grupo de transacciones.
    /// </summary>
    public partial class RoomFinishBuilder
    {
        /// <summary>
        /// Genera los acabados de los ambientes seleccionados (proyecto o vínculo) o, si se indicaron
        /// caras, los de esas caras.
        /// </summary>
        public FinishCheckResult Analizar(FinishParameters parameters,
            Action<Element, string, string> estampar = null)
        {
            // The state object carries the plan and the selection through the helper step objects,
            // and it points back to this builder so those steps can use its document and report.
            var state = new ApplyState { Analyzer = this };

            // The report and these maps are instance fields that RegisterFinish fills. They are
            // reset here so that a second call on the same builder does not carry ids, surfaces or
            // face sets over from the previous run.
            report = new FinishCheckResult();
            _estampar = estampar;
            _superficie.Clear();
            _ambienteDe.Clear();
            _zocalos.Clear();
            _caras.Clear();

            // A null plan means no finish type was requested or resolved, and BuildFinishPlan has
            // already written the message into the report.
            state.pila = BuildFinishPlan(parameters);
            if (state.pila == null) return report;
            // When faces are given, BuildFinishes does the work and its result is returned
            // directly. Room collection and this method's transaction group are skipped.
            if (parameters.Caras != null && parameters.Caras.Count > 0) return BuildFinishes(parameters, state.pila);

            // Entries hold only keys and labels at this point. Each boundary is built later, when
            // its Entrada delegate is called in the loop below.
            state.seleccion = CollectRoomEntries(parameters);
            if (state.seleccion.Count == 0)
            {
                report.Message = StringTable.LookupString6376();
                return report;
            }

            FileLogger.LogInfo(StringTable.LookupString6338(), StringTable.LookupString6377());
            FileLogger.LogInfo(string.Format(StringTable.LookupString6378(), state.seleccion.Count), StringTable.LookupString6377());

            using (var g = new TransactionGroup(_doc, StringTable.LookupString6379()))
            {
                g.Start();
                try
                {
                    var actions = new AnalysisActions { SelectionHolder = state };

                    // The selection step commits in its own transaction before any boundary is
                    // read.
                    RunInTransaction(StringTable.LookupString6342(), actions.SelectionHolder.ApplySelection);

                    var entradas = new List<SlabSpec>();
                    foreach (RoomEntry s in actions.SelectionHolder.seleccion)
                    {
                        SlabSpec e = null;
                        // A boundary that throws is logged as a warning. It then falls through as
                        // null and is reported with the same error as an empty contour, so one bad
                        // room does not stop the others.
                        try { e = s.Entrada(); }
                        catch (Exception ex)
                        {
                            FileLogger.LogWarning(StringTable.LookupString6380() + s.Etiqueta + StringTable.DecodedString368() + ex.Message,
                                StringTable.LookupString6377());
                        }

                        if (e == null || e.Contorno.Count == 0)
                            report.Errors.Add(StringTable.DecodedString221() + s.Etiqueta + StringTable.LookupString6381());
                        else
                            entradas.Add(e);
                    }

                    // Pieces are collected once from the host document and shared by every room's
                    // profile build.
                    PieceCollector piezas = PieceCollector.CollectFromDocument(_doc);

                    actions.analisis = new List<SlabProfile>();
                    foreach (SlabSpec e in entradas)
                    {
                        SlabProfile r = null;
                        // ArrancarEnLosa and the builder tolerance go to every profile. A throw is
                        // logged and then treated like a null result below.
                        try { r = SlabProfile.Build(e, piezas, parameters.ArrancarEnLosa, _tolerancia); }
                        catch (Exception ex)
                        {
                            FileLogger.LogException(ex, StringTable.LookupString6382() + e.Etiqueta + StringTable.DecodedString221(),
                                StringTable.LookupString6377());
                        }

                        if (r == null)
                        {
                            report.Errors.Add(StringTable.DecodedString221() + e.Etiqueta + StringTable.LookupString6383());
                            continue;
                        }
                        // Missing slab, missing ceiling and scattered ceiling height are recorded
                        // as warnings, and the room is still processed.
                        if (!r.LosaEncontrada) report.AmbientesSinLosa.Add(e.Etiqueta);
                        // A room without a ceiling height is listed only when ceiling finishes or
                        // a suspended ceiling are planned, because otherwise its height is not
                        // needed.
                        if (!r.ZTecho.HasValue && (actions.SelectionHolder.pila.AplicarTecho || actions.SelectionHolder.pila.Cielo != null))
                            report.AmbientesSinTecho.Add(e.Etiqueta);
                        // Dispersión del techo por encima de 5 cm.
                        if (r.DispersionTecho > 0.16404199475065617)
                            report.Avisos.Add(StringTable.DecodedString221() + e.Etiqueta + StringTable.LookupString6384());

                        // Beam envelopes are set before BuildFaceSet runs, so the face set is
                        // built from the room after the adjustment.
                        AdjustBeamFinishes(r, actions.SelectionHolder.pila);

                        // The face set is keyed by the profile object and kept in _caras for the
                        // later steps.
                        _caras[r] = BuildFaceSet(r, actions.SelectionHolder.pila);

                        actions.analisis.Add(r);
                    }

                    report.AmbientesProcesados = actions.analisis.Count;

                    // Pairing, filtering, marking and colouring each commit as separate
                    // transactions in this order. If any commit fails, RunInTransaction throws,
                    // and the catch below rolls back the whole group.
                    RunInTransaction(StringTable.LookupString6343(), actions.RunPairActions);
                    RunInTransaction(StringTable.LookupString6385(), actions.RunFilterActions);
                    RunInTransaction(StringTable.LookupString6344(), actions.RunMarkActions);
                    RunInTransaction(StringTable.LookupString6345(), actions.RunColorActions);

                    // The tag step runs only when a profiled skirting or a moulding was planned.
                    if (actions.SelectionHolder.pila.ZocaloPerfil != null || actions.SelectionHolder.pila.Moldura != null)
                        RunInTransaction(StringTable.LookupString6346(), actions.RunTagActions);

                    // Only ids whose elements still pass ElementExists are kept, so an element
                    // removed during a step is not counted or tallied.
                    report.CreatedElementIds = report.CreatedElementIds.Where(actions.SelectionHolder.ElementExists).ToList();

                    // If nothing survives, the group is rolled back, so the document is left as it
                    // was before the call.
                    if (report.CreatedElementIds.Count == 0)
                    {
                        g.RollBack();
                        report.Success = false;
                        report.Message = StringTable.LookupString6386();
                        return report;
                    }

                    TallyCreatedElements();

                    // The clash check is optional. It runs after the tally and before the group is
                    // merged.
                    if (parameters.ValidarColisiones) CheckClashes(actions.analisis);

                    // Assimilate merges all committed transactions of the group into a single undo
                    // entry.
                    g.Assimilate();
                    report.Success = true;
                    FileLogger.LogInfo(StringTable.LookupString6387() + report.BuildReport() + StringTable.LookupString6351() + report.CrossingsSummary(),
                        StringTable.LookupString6377());
                }
                catch (Exception ex)
                {
                    // The group is rolled back only if it is still open, because the early-return
                    // branch may already have ended it.
                    if (g.HasStarted() && !g.HasEnded()) g.RollBack();
                    report.Success = false;
                    report.Message = StringTable.GetString5016() + ex.Message;
                    FileLogger.LogException(ex, StringTable.LookupString6388(), StringTable.LookupString6377());
                }
            }

            return report;
        }

        /// <summary>
        /// Desmontaje: borra los acabados creados por esta función para las caras o ambientes indicados.
        /// </summary>
        public FinishCheckResult ReplaceFinishes(FinishParameters parameters)
        {
            // The sets object carries the parameters and the key sets into the update step that
            // runs inside the transaction.
            var sets = new ParameterSets { Owner = this, parameters = parameters };

            report = new FinishCheckResult();
            // Both sets use ordinal comparison, so matching is exact and case-sensitive.
            sets.claves = new HashSet<string>(StringComparer.Ordinal);
            sets.legado = new HashSet<string>(StringComparer.Ordinal);

            if (sets.parameters.Caras != null && sets.parameters.Caras.Count > 0)
            {
                // In face mode the keys come only from the face references, and no legacy labels
                // are collected.
                foreach (Reference c in sets.parameters.Caras) sets.claves.Add(CreateReferenceKey(c));
            }
            else
            {
                List<RoomEntry> sel = CollectRoomEntries(sets.parameters);
                foreach (RoomEntry s in sel) sets.claves.Add(s.Clave);
                // Host rooms also contribute a label plus separator plus level-name string.
                // DeleteFinishes rebuilds the same format from two element parameters to match
                // elements that carry a finish mark but no room key.
                foreach (RoomEntry s in sel.Where(s => s.EsHost)) sets.legado.Add(s.Etiqueta + StringTable.DecodedString175() + s.Nivel);
            }
            // With no keys, the method returns before any transaction group is opened.
            if (sets.claves.Count == 0)
            {
                report.Message = StringTable.LookupString6389();
                return report;
            }

            using (var g = new TransactionGroup(_doc, StringTable.LookupString6390()))
            {
                g.Start();
                try
                {
                    var update = new FaceParameterUpdate { Sets = sets };
                    update.porCaras = update.Sets.parameters.Caras != null && update.Sets.parameters.Caras.Count > 0;
                    RunInTransaction(StringTable.LookupString6391(), update.ApplyParameters);

                    // Reemplazados starts at zero on the fresh report. If the update leaves it at
                    // zero, the group is rolled back, yet the call still counts as a success with
                    // a "nothing replaced" message.
                    if (report.Reemplazados == 0) g.RollBack();
                    else g.Assimilate();

                    report.Success = true;
                    report.Message = report.Reemplazados == 0
                        ? StringTable.LookupString6393()
                        : string.Format(StringTable.LookupString6392(), report.Reemplazados);
                }
                catch (Exception ex)
                {
                    if (g.HasStarted() && !g.HasEnded()) g.RollBack();
                    report.Success = false;
                    report.Message = StringTable.GetString5016() + ex.Message;
                    FileLogger.LogException(ex, StringTable.LookupString6394(), StringTable.LookupString6395());
                }
            }

            return report;
        }

        /// <summary>
        /// Builds one entry per usable room: selected host rooms first, then linked rooms. Rooms
        /// with zero or negative area are skipped, which is how Revit reports unplaced or
        /// unenclosed rooms.
        /// </summary>
        private List<RoomEntry> CollectRoomEntries(FinishParameters parameters)
        {
            var lista = new List<RoomEntry>();

            // Null id lists are treated as empty.
            foreach (ElementId id in parameters.SelectedRoomIds ?? new List<ElementId>())
            {
                Element el = _doc.GetElement(id);
                if (!(el is Room r) || r.Area <= 0) continue;

                lista.Add(new RoomEntry
                {
                    Clave = FinishHelpers.GetRoomUniqueKey(r),
                    Etiqueta = FinishHelpers.GetRoomLabel(r),
                    Nivel = (_doc.GetElement(r.LevelId) as Autodesk.Revit.DB.Level)?.Name ?? string.Empty,
                    EsHost = true,
                    Entrada = () => CreateRoomBoundary(r)
                });
            }

            // Linked entries leave EsHost false and Nivel empty, so they never add legacy labels
            // in ReplaceFinishes.
            foreach ((ElementId vinculo, string roomId) in parameters.AmbientesVinculados ?? new List<(ElementId, string)>())
            {
                Element el = _doc.GetElement(vinculo);
                if (!(el is RevitLinkInstance li)) continue;

                Document vdoc = li.GetLinkDocument();
                var r = vdoc?.GetElement(roomId) as Room;
                // GetElement with a string looks the room up by UniqueId in the linked document. A
                // link that is not loaded yields a null document and skips the entry.
                if (r == null || r.Area <= 0) continue;

                lista.Add(new RoomEntry
                {
                    Clave = FinishHelpers.BuildLinkKey(vinculo, roomId),
                    Etiqueta = FinishHelpers.GetRoomLabel(r) + StringTable.LookupString6396(),
                    Entrada = () => CreateLinkedRoomBoundary(li, r)
                });
            }

            return lista;
        }

        private SlabSpec CreateRoomBoundary(Room room)
        {
            var nivel = _doc.GetElement(room.LevelId) as Autodesk.Revit.DB.Level;
            if (nivel == null) return null;

            // The base height is the level elevation plus the room's lower offset, with a missing
            // parameter counted as 0. For example, a level at 10.0 ft with an offset of 0.5 gives
            // a ZBase of 10.5.
            double off = room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0;
            return new SlabSpec
            {
                Etiqueta = FinishHelpers.GetRoomLabel(room),
                Clave = FinishHelpers.GetRoomUniqueKey(room),
                Nivel = nivel,
                Contorno = GetRoomLoops(room, null),
                ZBase = nivel.Elevation + off,
                AlturaLibre = room.UnboundedHeight
            };
        }

        /// <summary>
        /// Room del vínculo: se lee en su documento y se convierte a coordenadas de host con el
        /// TotalTransform.
        /// </summary>
        private SlabSpec CreateLinkedRoomBoundary(RevitLinkInstance li, Room r)
        {
            var filtro = new BaseLevelFilter();
            Transform tf = li.GetTotalTransform();
            Document ldoc = li.GetLinkDocument();
            var nivel = ldoc?.GetElement(r.LevelId) as Autodesk.Revit.DB.Level;
            if (nivel == null) return null;

            double off = r.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0;
            // Only the Z of the transformed point is kept, so the base height is expressed in host
            // coordinates.
            filtro.zBase = tf.OfPoint(new XYZ(0, 0, nivel.Elevation + off)).Z;

            // Nivel del proyecto host cuya elevación sea la más cercana por debajo;
            // si el vínculo queda más abajo que todo, el más próximo.
            var niveles = new FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.Level))
                .Cast<Autodesk.Revit.DB.Level>().ToList();

            // The candidate is the highest host level that passes the filter's at-or-below test.
            // If none passes, the fallback is the level with the smallest ElevationDelta. A host
            // project with no levels returns null, and Analizar then reports the room as having an
            // empty contour.
            Autodesk.Revit.DB.Level host = niveles.Where(filtro.IsAtOrBelowBase)
                                                .OrderByDescending(x => x.Elevation).FirstOrDefault()
                                        ?? niveles.OrderBy(filtro.ElevationDelta).FirstOrDefault();
            if (host == null) return null;

            return new SlabSpec
            {
                Etiqueta = FinishHelpers.GetRoomLabel(r) + StringTable.LookupString6396(),
                Clave = FinishHelpers.BuildLinkKey(li.Id, r.UniqueId),
                Nivel = host,
                Contorno = GetRoomLoops(r, tf),
                ZBase = filtro.zBase,
                AlturaLibre = r.UnboundedHeight
            };
        }

        /// <summary>
        /// Contorno de un Room por sus BoundarySegments (borde de acabado), transformado con tf
        /// cuando se indica uno.
        /// </summary>
        private static List<CurveLoop> GetRoomLoops(Room room, Autodesk.Revit.DB.Transform tf)
        {
            var loops = new List<CurveLoop>();
            // The Finish location takes boundaries at the finish face of bounding elements rather
            // than at their core or centre.
            IList<IList<BoundarySegment>> segs = room.GetBoundarySegments(new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            });
            if (segs == null) return loops;

            // Each inner list is one closed loop, the outer boundary or a hole. Segments without a
            // curve are skipped, and loops that end up empty are dropped. A null result gives an
            // empty list, which Analizar reports as an error.
            foreach (IList<BoundarySegment> grupo in segs)
            {
                var bucle = new CurveLoop();
                foreach (BoundarySegment bs in grupo)
                {
                    Curve c = bs.GetCurve();
                    if (c == null) continue;
                    bucle.Append(tf == null ? c : c.CreateTransformed(tf));
                }
                if (bucle.Any()) loops.Add(bucle);
            }
            return loops;
        }

        /// <summary>
        /// Resolves every requested type into layer lists on a plan. The call order fixes the list
        /// order: wall layers run plaster, paste, sealer, paint, and floor layers run screed,
        /// adhesive, ceramic.
        /// </summary>
        private BuildSettings BuildFinishPlan(FinishParameters parameters)
        {
            var plan = new BuildSettings();
            AddLayer(plan.Muro, ResolveLayer(parameters.AplicarTarrajeo, parameters.TarrajeoTypeId, StringTable.GetString1299(), FinishKind.Tarrajeo));
            AddLayer(plan.Muro, ResolveLayer(parameters.AplicarPastaMural, parameters.PastaMuralTypeId, StringTable.GetString1274(), FinishKind.Pasta));
            AddLayer(plan.Muro, ResolveLayer(parameters.AplicarSellador, parameters.SelladorTypeId, StringTable.GetString1265(), FinishKind.Sellador));
            AddLayer(plan.Muro, ResolveLayer(parameters.AplicarPintura, parameters.PinturaTypeId, StringTable.GetString1270(), FinishKind.Pintura));

            // A skirting needs a height above one centimetre. A non-default design produces a
            // swept profile, and otherwise a wall type produces a wall-based skirting. Any other
            // type id is ignored.
            if (parameters.AplicarZocalo && parameters.ZocaloAltura > CentimetreInFeet)
            {
                if (parameters.ZocaloDiseno != default)
                {
                    // Espesor mínimo de medio centímetro.
                    double espesor = Math.Max(parameters.ZocaloEspesor, 0.016404199475065617);
                    plan.ZocaloPerfil = new FinishProfile
                    {
                        Seccion = MoldingProfiles.BuildProfile(parameters.ZocaloDiseno, parameters.ZocaloAltura, espesor),
                        Material = parameters.ZocaloMaterialId ?? ElementId.InvalidElementId,
                        Nombre = DescribeLayer(StringTable.LookupString6397() + MoldingProfiles.GetProfileLabel(parameters.ZocaloDiseno),
                            parameters.ZocaloAltura, espesor, parameters.ZocaloMaterialId),
                        Diseno = StringTable.LookupString6397() + MoldingProfiles.GetProfileLabel(parameters.ZocaloDiseno),
                        Alto = parameters.ZocaloAltura,
                        Espesor = espesor,
                        EsZocalo = true
                    };
                }
                else if (_doc.GetElement(parameters.ZocaloTypeId) is WallType)
                {
                    plan.Zocalo = ResolveLayer(true, parameters.ZocaloTypeId, StringTable.GetString1260(), FinishKind.Otro);
                    plan.ZocaloAltura = parameters.ZocaloAltura;
                }
            }

            // The moulding uses its size as both height and thickness.
            if (parameters.AplicarMoldura && parameters.MolduraTamano > CentimetreInFeet)
            {
                plan.Moldura = new FinishProfile
                {
                    Seccion = MoldingProfiles.BuildScaledProfile(parameters.MolduraDiseno, parameters.MolduraTamano),
                    Material = parameters.MolduraMaterialId ?? ElementId.InvalidElementId,
                    Nombre = DescribeLayer(StringTable.LookupString6398() + MoldingProfiles.GetMoldingLabel(parameters.MolduraDiseno),
                        parameters.MolduraTamano, parameters.MolduraTamano, parameters.MolduraMaterialId),
                    Diseno = StringTable.LookupString6398() + MoldingProfiles.GetMoldingLabel(parameters.MolduraDiseno),
                    Alto = parameters.MolduraTamano,
                    Espesor = parameters.MolduraTamano
                };
            }

            // Ceiling layers are always resolved. Whether they are used depends on AplicarTecho,
            // set below.
            AddLayer(plan.Techo, ResolveLayer(true, parameters.TarrajeoTechoTypeId, StringTable.LookupString6399(), FinishKind.Tarrajeo));
            AddLayer(plan.Techo, ResolveLayer(true, parameters.PastaTechoTypeId, StringTable.LookupString6400(), FinishKind.Pasta));
            AddLayer(plan.Techo, ResolveLayer(true, parameters.SelladorTechoTypeId, StringTable.LookupString6401(), FinishKind.Sellador));
            AddLayer(plan.Techo, ResolveLayer(true, parameters.PinturaTechoTypeId, StringTable.LookupString6402(), FinishKind.Pintura));

            AddLayer(plan.Piso, ResolveLayer(parameters.AplicarContrapiso, parameters.ContrapisoTypeId, StringTable.GetString1277(), FinishKind.Otro));
            AddLayer(plan.Piso, ResolveLayer(parameters.AplicarPegamentoPiso, parameters.PegamentoPisoTypeId, StringTable.GetString1282(), FinishKind.Otro));
            AddLayer(plan.Piso, ResolveLayer(parameters.AplicarCeramica, parameters.CeramicaTypeId, StringTable.GetString1290(), FinishKind.Otro));

            if (parameters.AplicarCieloRaso && _doc.GetElement(parameters.CieloRasoTypeId) is CeilingType)
            {
                plan.Cielo = ResolveLayer(true, parameters.CieloRasoTypeId, StringTable.GetString1254(), FinishKind.Otro);
                plan.CieloDescuelgue = Math.Max(0d, parameters.CieloRasoOffset);
            }

            // For each of the four roles, a beam finish pairs the first wall layer of that role,
            // used for the sides, with the ceiling layer of that role, used for the bottom. A role
            // present in only one list still produces an entry with the other side null.
            FinishKind[] roles = { FinishKind.Tarrajeo, FinishKind.Pasta, FinishKind.Sellador, FinishKind.Pintura };
            foreach (FinishKind rol in roles)
            {
                var kind = new FinishKindState { Role = rol };
                Layer costado = plan.Muro.FirstOrDefault(kind.MatchesRole);
                Layer fondo = plan.Techo.FirstOrDefault(kind.IsRole);
                if (costado != null || fondo != null) plan.Viga.Add(new BeamFinish { Costado = costado, Fondo = fondo });
            }

            // Ceiling and beam finishes count as requested only when they were asked for and have
            // at least one layer.
            plan.AplicarTecho = parameters.AplicarAcabadosTecho && plan.Techo.Count > 0;
            plan.AplicarVigas = parameters.AplicarAcabadosVigas && plan.Viga.Count > 0;
            if (parameters.AplicarAcabadosTecho && plan.Techo.Count == 0) report.Avisos.Add(StringTable.LookupString6403());

            // Unused ceiling or beam layers do not count toward having something to build.
            bool hayAcabados = plan.Muro.Count > 0 || plan.Zocalo != null || plan.Piso.Count > 0 || plan.AplicarTecho
                || plan.AplicarVigas || plan.Cielo != null || plan.ZocaloPerfil != null || plan.Moldura != null;
            if (!hayAcabados)
            {
                report.Message = StringTable.LookupString6404();
                return null;
            }
            return plan;
        }

        /// <summary>
        /// For each beam, the envelope is the footprint offset outward by the plan's side
        /// thickness, or the footprint itself when that thickness is effectively zero or the offset
        /// returns null. The envelope bottom is lowered by the bottom thickness. For example,
        /// ZFondo 9.0 with FondoViga 0.05 gives ZEnvolvente 8.95.
        /// </summary>
        private static void AdjustBeamFinishes(SlabProfile ambiente, BuildSettings plan)
        {
            double costado = plan.CostadoViga;
            foreach (PieceVolume viga in ambiente.Vigas)
            {
                viga.Envolvente = costado > 1e-09
                    ? SolidBuilder.OffsetLoops(viga.Huella, costado) ?? viga.Huella
                    : viga.Huella;
                viga.PoligonosEnvolvente = SolidBuilder.LoopsToPointLists(viga.Envolvente);
                viga.ZEnvolvente = viga.ZFondo - plan.FondoViga;
            }
        }

        private void RunInTransaction(string nombre, Action accion)
        {
            // A new handler per transaction keeps Descartados and SinResolver limited to this
            // step.
            var vigilante = new FailureHandler(IsSurface);
            using (var t = new Transaction(_doc, nombre))
            {
                FailureHandlingOptions opt = t.GetFailureHandlingOptions();
                opt.SetFailuresPreprocessor(vigilante);
                // Clearing failures after rollback stops Revit from showing them again to the user
                // once the transaction is rolled back.
                opt.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(opt);
                t.Start();

                accion();

                TransactionStatus estado = t.Commit();

                // Discarded failures are reported as errors even when the commit succeeds.
                foreach (string d in vigilante.Descartados)
                    report.Errors.Add(StringTable.LookupString6405() + d);

                // Any status other than Committed becomes an exception carrying the step name and
                // the distinct unresolved messages. The caller's catch then rolls back the whole
                // group.
                if (estado != TransactionStatus.Committed)
                    throw new InvalidOperationException(
                        StringTable.LookupString6406() + nombre + StringTable.DecodedString221() +
                        (vigilante.SinResolver.Count > 0
                            ? StringTable.DecodedString180() + string.Join(StringTable.GetString5282(), vigilante.SinResolver.Distinct())
                            : StringTable.GetCachedString1038()));
            }
        }

        /// <summary>
        /// Runs one per-room action and turns any exception into a report error plus a log entry,
        /// so later actions still run.
        /// </summary>
        private void InvokeSafely(SlabProfile ambiente, string etiqueta, Action accion)
        {
            try { accion(); }
            catch (Exception ex)
            {
                report.Errors.Add(StringTable.DecodedString221() + ambiente.Entrada.Etiqueta + StringTable.LookupString6407() + etiqueta +
                    StringTable.GetString1471() + ex.Message);
                FileLogger.LogException(ex, StringTable.LookupString6408() + etiqueta + StringTable.LookupString6370() +
                    ambiente.Entrada.Etiqueta + StringTable.DecodedString221(), StringTable.LookupString6409());
            }
        }

        private void BuildRoomGroups(List<RoomEntry> entradas)
        {
            // Deletes everything keyed to the given entries, plus legacy-marked elements matched
            // through SourceLabelOf for host entries. No extra ids are passed.
            DeleteFinishes(
                new HashSet<string>(entradas.Select(s => s.Clave), StringComparer.Ordinal),
                new HashSet<string>(entradas.Where(s => s.EsHost).Select(DelegateCache2.Callbacks.SourceLabelOf), StringComparer.Ordinal),
                null);
        }

        /// <summary>
        /// Deletes the extra ids, plus walls, floors, ceilings and DirectShapes whose stored room
        /// key is in claves. Elements with no key are deleted only if they carry a finish mark and
        /// their name and level parameters join to a string in legado.
        /// </summary>
        private void DeleteFinishes(HashSet<string> claves, HashSet<string> legado, ICollection<ElementId> ademas = null)
        {
            var borrar = new List<ElementId>();
            var extra = new HashSet<ElementId>(ademas ?? new List<ElementId>());
            borrar.AddRange(extra);

            IEnumerable<Element> candidatos = new FilteredElementCollector(_doc).OfClass(typeof(Wall)).WhereElementIsNotElementType().ToElements()
                .Concat(new FilteredElementCollector(_doc).OfClass(typeof(Floor)).WhereElementIsNotElementType().ToElements())
                .Concat(new FilteredElementCollector(_doc).OfClass(typeof(Ceiling)).WhereElementIsNotElementType().ToElements())
                .Concat(new FilteredElementCollector(_doc).OfClass(typeof(DirectShape)).WhereElementIsNotElementType().ToElements());

            foreach (Element el in candidatos)
            {
                string clave = FinishHelpers.ReadRoomKey(el);
                // Extra ids are already in the list, and skipping them here keeps them from being
                // added twice.
                if (extra.Contains(el.Id)) continue;

                if (clave != null)
                {
                    if (claves.Contains(clave)) borrar.Add(el.Id);
                }
                else
                {
                    if (!FinishHelpers.HasFinishMark(el)) continue;
                    string nombre = el.LookupParameter(StringTable.GetString1252())?.AsString() ?? string.Empty;
                    string nivel = el.LookupParameter(StringTable.GetString1253())?.AsString() ?? string.Empty;
                    if (legado.Contains(nombre + StringTable.DecodedString175() + nivel)) borrar.Add(el.Id);
                }
            }

            // When nothing matches, the method returns without touching Reemplazados, so it stays
            // at its current value.
            if (borrar.Count == 0) return;

            ICollection<ElementId> eliminados = _doc.Delete(borrar);
            // Reemplazados takes the number of ids requested. The count Delete returns, which can
            // include dependent elements, is only logged.
            report.Reemplazados = borrar.Count;
            FileLogger.LogInfo(string.Format(StringTable.LookupString6410(), borrar.Count, eliminados != null ? eliminados.Count : 0),
                StringTable.LookupString6411());
        }

        /// <summary>
        /// Records a newly created element in the report and the per-call maps, then writes onto
        /// the element the label, level name and room key that the delete path matches against.
        /// </summary>
        private void RegisterFinish(Element elemento, SlabProfile ambiente, string superficie, bool esZocalo = false)
        {
            report.CreatedElementIds.Add(elemento.Id);
            _superficie[elemento.Id] = superficie;
            _ambienteDe[elemento.Id] = ambiente;
            if (esZocalo) _zocalos.Add(elemento.Id);

            FinishHelpers.StoreFinishParams(elemento, superficie, ambiente.Entrada.Etiqueta, ambiente.Entrada.Nivel.Name);
            FinishHelpers.StoreRoomKey(elemento, ambiente.Entrada.Clave);

            // Identidad adicional delegada en el llamador; null = no estampar.
            try { _estampar?.Invoke(elemento, ambiente.Entrada.Etiqueta, superficie); }
            catch (Exception ex)
            {
                FileLogger.LogDebug(string.Format(StringTable.LookupString6412(), elemento.Id, ex.Message), StringTable.LookupString6413());
            }
        }

        /// <summary>
        /// Losa de acabado sobre la huella llevada al nivel; su desfase respecto al nivel queda en z y
        /// se marca como no estructural.
        /// </summary>
        private void CreateFloorFinish(IList<CurveLoop> loops, Layer capa, SlabProfile ambiente, double z, string superficie)
        {
            Level nivel = ambiente.Entrada.Nivel;
            try
            {
                // The loops are moved to the level elevation and the height is then applied as an
                // offset. The first loop becomes the boundary and the rest become openings. An
                // empty loop list makes xy[0] throw, which lands in the catch as a room error.
                List<CurveLoop> xy = SolidBuilder.MoveLoopsToElevation(loops, nivel.Elevation);

                Floor floor = FloorFactory.CreateFloorFromLoops(_doc, xy[0],
                    xy.Skip(1).ToList(), capa.Tipo, nivel.Id);
                if (floor == null) return;

                // The offset is z minus the level elevation. For example, a level at 10.0 ft and z
                // at 10.05 gives an offset of 0.05.
                floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(z - nivel.Elevation);
                Parameter ajuste = floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                // The structural flag is cleared only when the parameter exists and is writable.
                if (ajuste != null && !ajuste.IsReadOnly) ajuste.Set(0);

                RegisterFinish(floor, ambiente, superficie, false);
            }
            catch (Exception ex)
            {
                report.Errors.Add(StringTable.DecodedString221() + ambiente.Entrada.Etiqueta + StringTable.LookupString6368() +
                    capa.Nombre.ToLowerInvariant() + StringTable.DecodedString398() + ex.Message + StringTable.LookupString6361());
                FileLogger.LogWarning(StringTable.LookupString6414() + capa.Nombre + StringTable.LookupString6370() +
                    ambiente.Entrada.Etiqueta + StringTable.DecodedString368() + ex.Message, StringTable.LookupString6415());
            }
        }

        /// <summary>
        /// Muro de acabado entre dos puntos en planta, al nivel del ambiente, de zDesde a zHasta.
        /// Se omite si la altura o el largo no llegan a un centímetro.
        /// </summary>
        private void CreateWallSegment(Point2D inicio, Point2D fin, Layer capa, SlabProfile ambiente,
            double zDesde, double zHasta, string superficie, bool esZocalo = false)
        {
            // For example, a run from 3.00 to 3.02 ft spans about 0.6 cm and is skipped without
            // any error.
            if (zHasta - zDesde < CentimetreInFeet || (fin - inicio).Largo < CentimetreInFeet) return;

            Level nivel = ambiente.Entrada.Nivel;
            try
            {
                // The location line always lies at the level elevation. CreateWall receives the
                // vertical range separately as zDesde and zHasta.
                var n = Line.CreateBound(
                    new XYZ(inicio.X, inicio.Y, nivel.Elevation),
                    new XYZ(fin.X, fin.Y, nivel.Elevation));

                CreateWall(n, capa, ambiente, zDesde, zHasta, superficie, esZocalo);
            }
            catch (Exception ex)
            {
                report.Errors.Add(StringTable.DecodedString221() + ambiente.Entrada.Etiqueta + StringTable.LookupString6368() +
                    capa.Nombre.ToLowerInvariant() + StringTable.DecodedString398() + ex.Message + StringTable.LookupString6361());
                FileLogger.LogWarning(StringTable.LookupString6416() + capa.Nombre + StringTable.LookupString6370() +
                    ambiente.Entrada.Etiqueta + StringTable.DecodedString368() + ex.Message, StringTable.LookupString6417());
            }
        }
    }
}
