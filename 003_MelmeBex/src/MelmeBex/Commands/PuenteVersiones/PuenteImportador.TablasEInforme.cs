/*
 * Rebuilds schedules, sheets, groups, curtain walls and footprint roofs from the imported package,
 * then reports how faithfully each package element was recreated. Each schedule, sheet and group
 * is built inside its own sub-transaction, so one failure rolls back only that item and adds a
 * line to result.Detalle. Schedules must run before sheets, because sheets look up created views
 * and schedules in _vistas. Groups need elements already created and recorded in _creados. The
 * report and the traceability file classify every element by the sets _comoForma, _recreadas and
 * _creados.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Annotations;
using Autodesk.Revit.DB;
using MelmeBex.Localization;
using Diagnostics2;

namespace MelmeBex.Commands.PuenteVersiones
{
    /// <summary>
    /// Importa un paquete al modelo actual. Crea como el original lo que Revit permite crear y, en
    /// otro caso, reproduce geometría, nombre y parámetros, registrándolo para poder distinguir más
    /// adelante lo que es fiel de lo que es sólo forma.
    /// </summary>
    internal sealed partial class PuenteImportador
    {
        /// <summary>
        /// Las tablas van antes que los planos, porque un plano puede colocar instancias de una tabla:
        /// hace falta haberlas creado antes.
        /// </summary>
        private void CrearTablas()
        {
            foreach (TablaDto t in package.Tablas)
            {
                using SubTransaction st = new SubTransaction(_doc);
                st.Start();
                try
                {
                    // A category id of 0 becomes InvalidElementId, which makes Revit create a
                    // multi-category schedule; any other value is cast to a built-in category.
                    ElementId cat = t.CategoriaId == 0 ? ElementId.InvalidElementId
                        : new ElementId((BuiltInCategory)t.CategoriaId);
                    ViewSchedule tabla = ViewSchedule.CreateSchedule(_doc, cat);
                    Nombrar(tabla, t.Nombre);
                    ScheduleDefinition def = tabla.Definition;
                    def.IsItemized = t.Itemizar;
                    // Failures in the title, header and total settings are only logged, so the
                    // schedule is still kept without them.
                    try
                    {
                        def.ShowTitle = t.Titulo;
                        def.ShowHeaders = t.Encabezados;
                        def.ShowGrandTotal = t.TotalGeneral;
                        // The total count is only set when the grand total is shown.
                        if (t.TotalGeneral) def.ShowGrandTotalCount = t.TotalCuenta;
                    }
                    catch (Exception x) { ErrorLogger.LogException("MelmeBex", "Puente.TotalesTabla", x); }

                    var campos = def.GetSchedulableFields();
                    // Un campo que no se encuentra deja un hueco, para que los índices de orden y
                    // filtros sigan apuntando al campo correcto.
                    var visibles = new List<ScheduleFieldId?>();
                    foreach (CampoDto c in t.Campos)
                    {
                        // When Width has a value, the field is matched by its parameter id as a
                        // long plus its field type. Otherwise it is matched by name and type, then
                        // by name alone. For example, a name found with a different field type
                        // still matches on the second lookup.
                        SchedulableField? sch = !c.Width.HasValue
                            ? campos.FirstOrDefault(f => f.GetName(_doc) == c.Nombre && (int)f.FieldType == c.TipoCampo)
                              ?? campos.FirstOrDefault(f => f.GetName(_doc) == c.Nombre)
                            : campos.FirstOrDefault(f => ModelExtensions.ElementIdToLong(f.ParameterId) == c.Width.GetValueOrDefault()
                                                         && (int)f.FieldType == c.TipoCampo);
                        if (sch == null) { visibles.Add(null); continue; }
                        ScheduleField campo = def.AddField(sch);
                        if (!string.IsNullOrEmpty(c.Cabecera)) campo.ColumnHeading = c.Cabecera;
                        campo.IsHidden = c.Oculto;
                        visibles.Add(campo.FieldId);
                    }

                    foreach (OrdenDto o in t.Orden)
                    {
                        // o.Campo is a position in t.Campos. Positions outside the list, or
                        // pointing at a field that was not found, skip that sort level.
                        if (o.Campo < 0 || o.Campo >= visibles.Count || visibles[o.Campo] == null) continue;
                        def.AddSortGroupField(new ScheduleSortGroupField(visibles[o.Campo]!,
                            o.Descendente ? ScheduleSortOrder.Descending : ScheduleSortOrder.Ascending)
                        { ShowHeader = o.Encabezado, ShowFooter = o.Pie, ShowBlankLine = o.LineaEnBlanco });
                    }

                    foreach (FiltroDto f in t.Filtros)
                    {
                        if (f.Campo < 0 || f.Campo >= visibles.Count || visibles[f.Campo] == null) continue;
                        ScheduleFieldId campoF = visibles[f.Campo]!;
                        ScheduleFilterType tipo = (ScheduleFilterType)f.Tipo;
                        try
                        {
                            ScheduleFilter flt;
                            // The value kind is chosen in a fixed order: text first, then a
                            // double, then an integer, and otherwise a filter with no value.
                            if (f.Txt != null) flt = new ScheduleFilter(campoF, tipo, f.Txt);
                            else if (f.NumericValue.HasValue) flt = new ScheduleFilter(campoF, tipo, f.NumericValue.Value);
                            else if (f.IntegerValue.HasValue) flt = new ScheduleFilter(campoF, tipo, f.IntegerValue.Value);
                            else flt = new ScheduleFilter(campoF, tipo);
                            def.AddFilter(flt);
                        }
                        catch (Exception x) { ErrorLogger.LogException("MelmeBex", "Puente.Filtro", x); }
                    }

                    // The mapping from the package id to the new schedule id is what CrearPlanos
                    // uses later to place schedule instances.
                    _vistas[t.Id] = tabla.Id;
                    st.Commit();
                }
                catch (Exception ex)
                {
                    // Rolling back discards the partly built schedule, so no half-configured
                    // schedule is left in the model.
                    st.RollBack();
                    result.Detalle.Add($"Tabla {t.Nombre}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Un plano lleva en la disposición qué vistas aparecen en él y dónde: una planta o una vista
        /// 3D van como viewport, una tabla como instancia de la tabla planificada.
        /// </summary>
        private void CrearPlanos()
        {
            // All title block types are collected once, outside the loop, and reused for every
            // sheet.
            var cajetines = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            int sinCajetin = 0;
            foreach (PlanoDto p in package.Planos)
            {
                using SubTransaction st = new SubTransaction(_doc);
                st.Start();
                try
                {
                    // An exact family and type match is preferred. If there is none and the
                    // original had a title block, the first one loaded is used. If the original
                    // had none, the sheet is created without a title block.
                    FamilySymbol? cajetin = cajetines
                        .FirstOrDefault(c => c.FamilyName == p.CajetinFamilia && c.Name == p.CajetinTipo)
                        ?? (p.CajetinFamilia != null ? cajetines.FirstOrDefault() : null);
                    // Un cajetín que no es el original se cuenta para avisarlo en el resultado.
                    if (p.CajetinFamilia != null && (cajetin == null || cajetin.FamilyName != p.CajetinFamilia)) sinCajetin++;
                    // A family symbol has to be active before instances of it can be placed, so it
                    // is activated on first use.
                    if (cajetin != null && !cajetin.IsActive) cajetin.Activate();
                    ViewSheet hoja = ViewSheet.Create(_doc, cajetin?.Id ?? ElementId.InvalidElementId);
                    // If another sheet already holds the number, the assignment throws and the
                    // catch block resolves it. If no clashing sheet is found there, the sheet
                    // keeps the number Revit gave it.
                    try { hoja.SheetNumber = p.Numero; }
                    catch
                    {
                        // Si el número ya lo lleva otro plano, ése pasa a llevar sufijo y el número
                        // queda para el plano importado.
                        ViewSheet? igual = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet))
                            .Cast<ViewSheet>().FirstOrDefault(x => x.Id != hoja.Id && x.SheetNumber == p.Numero);
                        if (igual != null) { igual.SheetNumber = p.Numero + " (plantilla)"; hoja.SheetNumber = p.Numero; }
                    }
                    hoja.Name = p.Nombre;

                    // El número y el nombre de la hoja se fijan aquí y no como parámetros.
                    var excluir = new HashSet<int> { -1007401, -1007400 };
                    // The remaining parameters are applied through _param, with "plano:" plus the
                    // package id passed as the last argument.
                    _param.Aplicar(hoja, p.Parametros.Where(x => x.BuiltInId == null || !excluir.Contains(x.BuiltInId.Value)).ToList(),
                        "plano:" + p.Id);

                    foreach (VentanaDto v in p.Ventanas)
                    {
                        // Views and schedules that were never created, or that failed, have no
                        // entry in _vistas, so their placements are silently skipped.
                        if (!_vistas.TryGetValue(v.VistaId, out ElementId vista)) continue;
                        try
                        {
                            XYZ centro = PuenteGeometria.ToXyz(v.Centro);
                            // A schedule placement returns right after its instance is created, so
                            // the viewport type and centring below never run for it.
                            if (v.EsTabla)
                            {
                                ScheduleSheetInstance.Create(_doc, hoja.Id, vista, centro);
                                continue;
                            }
                            // Una vista que ya está en otra hoja no se puede meter en esta por segunda vez.
                            if (!Viewport.CanAddViewToSheet(_doc, hoja.Id, vista)) continue;
                            Viewport vp = Viewport.Create(_doc, hoja.Id, vista, centro);
                            // El viewport se crea con el tipo por defecto: si el original llevaba otro,
                            // se pone ése.
                            if (v.TipoVentana != null)
                            {
                                Element? tipo = vp.GetValidTypes().Select(_doc.GetElement)
                                    .FirstOrDefault(x => x?.Name == v.TipoVentana);
                                if (tipo != null && vp.GetTypeId() != tipo.Id) vp.ChangeTypeId(tipo.Id);
                            }
                            // The box is centred again after the possible type change, so the
                            // viewport ends up at the recorded centre.
                            vp.SetBoxCenter(centro);
                        }
                        catch (Exception x) { ErrorLogger.LogException("MelmeBex", "Puente.Ventana", x); }
                    }
                    st.Commit();
                }
                catch (Exception ex)
                {
                    st.RollBack();
                    result.Detalle.Add($"Plano {p.Numero}: {ex.Message}");
                }
            }
            // One summary line covers all the sheets whose title block was substituted.
            if (sinCajetin > 0) result.Detalle.Add($"{sinCajetin} planos sin su cajetín original (no existe en esta versión): se usó otro cajetín de la plantilla.");
        }

        /// <summary>Por nombre y, si no coincide, el primero que haya.</summary>
        private T? PorNombreFiltro<T>(string? nombre, Func<T, bool> filtro) where T : Element
        {
            // The filter is applied before the name, so the fallback is the first element that
            // passes the filter. The result is null only when nothing passes it, or when nothing
            // of type T exists.
            List<T> todas = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>().Where(filtro).ToList();
            // A null name never matches, so it always falls through to the first element.
            T? encontrado = todas.FirstOrDefault(x => nombre != null && x.Name == nombre);
            if (encontrado == null)
            {
                encontrado = todas.FirstOrDefault();
            }
            return encontrado;
        }

        private void CrearGrupos()
        {
            foreach (GrupoDto g in package.Grupos)
            {
                using SubTransaction st = new SubTransaction(_doc);
                st.Start();
                try
                {
                    // Members are translated through _creados. Ids that were never created, or
                    // whose element no longer exists, are dropped. For example, 5 members with 2
                    // missing gives a group of 3.
                    List<ElementId> miembros = g.Miembros.Where(_creados.ContainsKey)
                        .Select(m => _creados[m]).Where(id => _doc.GetElement(id) != null).ToList();
                    // A group needs at least one element, so an empty one is rolled back and
                    // skipped without adding to Detalle.
                    if (miembros.Count == 0) { st.RollBack(); continue; }
                    Group grupo = _doc.Create.NewGroup(miembros);
                    // If renaming the group type fails, for example because the name is already
                    // taken, the failure is only logged and the group keeps its default type name.
                    try { grupo.GroupType.Name = g.Tipo; }
                    catch (Exception x) { ErrorLogger.LogException("MelmeBex", "Puente.NombreGrupo", x); }
                    st.Commit();
                }
                catch (Exception ex)
                {
                    st.RollBack();
                    result.Detalle.Add($"Grupo {g.Tipo}: {ex.Message}");
                }
            }
        }

        // ----------------------------------------------------------------- informe y trazabilidad

        /// <summary>Cómo quedó cada elemento del archivo en este modelo.</summary>
        private enum EstadoElemento
        {
            Nativo,
            FamiliaOriginal,
            /// <summary>Familia que no estaba: se ha reconstruido.</summary>
            FamiliaRecreada,
            /// <summary>Familia reconstruida como paramétrica.</summary>
            FamiliaParametrica,
            /// <summary>Sólo su geometría: la familia original no está y no se ha reconstruido.</summary>
            Geometria,
            NoImportado
        }

        /// <summary>
        /// The checks run in order of precedence. An element in both _comoForma and _creados
        /// reports Geometria. An element in _recreadas is FamiliaParametrica only when its type's
        /// family is in _reconstruidas.Parametricas, and FamiliaRecreada otherwise. An element only
        /// in _creados is FamiliaOriginal when its class is FamilyInstance, and Nativo otherwise.
        /// </summary>
        private EstadoElemento Estado(ElementoDto e)
        {
            if (_comoForma.Contains(e.Id)) return EstadoElemento.Geometria;
            if (_recreadas.Contains(e.Id))
                return _reconstruidas != null && _tipos.TryGetValue(e.TipoId, out TipoDto? t)
                       && _reconstruidas.Parametricas.Contains(t.Familia)
                    ? EstadoElemento.FamiliaParametrica : EstadoElemento.FamiliaRecreada;
            if (_creados.ContainsKey(e.Id)) return e.Clase == "FamilyInstance" ? EstadoElemento.FamiliaOriginal : EstadoElemento.Nativo;
            return EstadoElemento.NoImportado;
        }

        private static string Texto(EstadoElemento e)
        {
            // Each state maps to a localised label. Any unlisted value falls back to the
            // not-imported text.
            return e switch
            {
                EstadoElemento.Nativo => Lang.Get("Puente_EstNativo"),
                EstadoElemento.FamiliaOriginal => Lang.Get("Puente_EstFamilia"),
                EstadoElemento.FamiliaRecreada => Lang.Get("Puente_EstFamiliaRecreada"),
                EstadoElemento.FamiliaParametrica => Lang.Get("Puente_EstFamiliaParam"),
                EstadoElemento.Geometria => Lang.Get("Puente_EstGeometria"),
                _ => Lang.Get("Puente_EstNo")
            };
        }

        /// <summary>Lo que ha pasado, desglosado, para saber en qué se diferencia con el original.</summary>
        public string InformeCompleto(TimeSpan duracion)
        {
            // Informe builds the base summary, and this method appends the duration, phase
            // timings, documentation counts and a per-category breakdown.
            var sb = new System.Text.StringBuilder(Informe(package, result, ParametrosCreados));
            sb.AppendLine();
            sb.AppendLine(string.Format(Lang.Get("Puente_InfDuracion"), duracion.TotalMinutes));
            if (result.Tiempos.Count > 0) sb.AppendLine("  " + string.Join(" · ", result.Tiempos));
            // Created views and created schedules are counted separately: a _vistas key counts as
            // a view only if it matches a package view id, and as a schedule only if it matches a
            // package table id.
            sb.AppendLine(string.Format(Lang.Get("Puente_InfDocumentacion"),
                _vistas.Count(kv => package.Vistas.Any(v => v.Id == kv.Key)), package.Vistas.Count,
                _vistas.Count(kv => package.Tablas.Any(t => t.Id == kv.Key)), package.Tablas.Count,
                package.Planos.Count, package.Anotaciones.Count, package.Grupos.Count));
            sb.AppendLine();
            sb.AppendLine(Lang.Get("Puente_InfCategorias"));
            // Categories are listed from the largest to the smallest by element count.
            foreach (var grupo in package.Elementos.GroupBy(e => e.Categoria).OrderByDescending(g => g.Count()))
            {
                var estados = grupo.Select(Estado).ToList();
                int nat = estados.Count(x => x == EstadoElemento.Nativo);
                // The three family states are merged into one column. Each line reads total,
                // native, family, geometry and not imported, so 10 walls with 6 native, 3 geometry
                // and 1 missing print as "10 · 6 · 0 · 3 · 1".
                int fam = estados.Count(x => x is EstadoElemento.FamiliaOriginal or EstadoElemento.FamiliaRecreada
                                              or EstadoElemento.FamiliaParametrica);
                int geo = estados.Count(x => x == EstadoElemento.Geometria);
                int no = estados.Count(x => x == EstadoElemento.NoImportado);
                sb.AppendLine($"  {grupo.Key}: {grupo.Count()} · {nat} · {fam} · {geo} · {no}");
            }
            return sb.ToString();
        }

        /// <summary>Los tiempos de cada fase en una sola línea.</summary>
        public string Tiempos => string.Join(" · ", result.Tiempos);

        /// <summary>Una línea por elemento: qué id era en el original y qué id ha tomado aquí.</summary>
        public void GuardarTrazabilidad(string ruta)
        {
            var sb = new StringBuilder();
            // The header row comes from localisation, and the rows below are separated by
            // semicolons in the same column order.
            sb.AppendLine(Lang.Get("Puente_CsvCabecera"));
            foreach (ElementoDto e in package.Elementos)
            {
                _tipos.TryGetValue(e.TipoId, out TipoDto? t);
                // Elements that were not created get an empty new-id column instead of being left
                // out, so the file has one row for every package element.
                string nuevo = _creados.TryGetValue(e.Id, out ElementId? id) ? ModelExtensions.ElementIdToLong(id!).ToString() : "";
                // The numeric original id and the new id are written as they are, while the text
                // columns go through QuoteField.
                sb.AppendLine(string.Join(";", e.Id, QuoteField(e.UniqueId), QuoteField(e.Categoria), QuoteField(e.Clase),
                    QuoteField(t?.Familia), QuoteField(t?.Nombre), QuoteField(Texto(Estado(e))), nuevo));
            }
            // The UTF8Encoding(true) encoding writes a byte-order mark at the start of the file.
            File.WriteAllText(ruta, sb.ToString(), new UTF8Encoding(true));
        }

        // ----------------------------------------------------------------- muros cortina y cubiertas

        /// <summary>
        /// Un muro cortina se crea como tal: tipo de cortina, altura y desfase, y a la rejilla se le
        /// añaden las líneas que llevaba.
        /// </summary>
        private Element? CrearMuroCortina(ElementoDto e)
        {
            // Returns null, so no wall is created, when there is no valid level or no curve. The
            // caller receives null rather than an exception.
            ElementId nivel = Nivel(e);
            if (nivel == ElementId.InvalidElementId || e.Curva == null) return null;
            // The curve is built at the level's elevation, or at 0 if the id does not resolve to a
            // Level. Only the first resulting curve is used.
            double cota = _doc.GetElement(nivel) is Level l ? l.Elevation : 0;
            Curve? c = PuenteGeometria.Curvas(e.Curva, cota).FirstOrDefault();
            if (c == null) return null;
            WallType? tipo = TipoNativo<WallType>(e, w => w.Kind == WallKind.Curtain);
            if (tipo == null) return null;
            // The height is clamped to at least 0.1 internal units, so a zero or negative recorded
            // height still produces a wall. The final argument creates a non-structural wall.
            Wall muro = Wall.Create(_doc, c, tipo.Id, nivel, Math.Max(e.Altura, 0.1), e.DesfaseBase, e.Volteado, false);
            // Regeneration is needed before reading CurtainGrid, so the grid and the lines its
            // type places automatically exist and can be compared against.
            _doc.Regenerate();
            CurtainGrid? rejilla = muro.CurtainGrid;
            if (rejilla != null)
            {
                Completar(rejilla, e.LineasU, true);
                Completar(rejilla, e.LineasV, false);
            }
            // The wall counts as native only after creation and grid completion succeed.
            result.Nativos++;
            return muro;
        }

        /// <summary>
        /// Añade a la rejilla las líneas que no están ya, cada una situada por su punto y no por índice.
        /// </summary>
        private void Completar(CurtainGrid rejilla, List<double[]>? puntos, bool u)
        {
            if (puntos == null) return;
            // Only the existing lines in the same direction are compared, and lines without a
            // curve are ignored.
            var existentes = (u ? rejilla.GetUGridLineIds() : rejilla.GetVGridLineIds())
                .Select(_doc.GetElement).OfType<CurtainGridLine>().Select(l => l.FullCurve)
                .Where(c => c != null).ToList();
            foreach (double[] p in puntos)
            {
                XYZ q = PuenteGeometria.ToXyz(p);
                // A point within 0.01 internal units of an existing line is taken to be that line,
                // which avoids doubling the automatic grid lines from the wall type.
                if (existentes.Any(c => c.Distance(q) < 0.01)) continue;
                try
                {
                    // The false argument adds the line across the whole grid rather than one
                    // segment. Adding the new curve to existentes also skips any repeated points
                    // later in the same list.
                    CurtainGridLine nueva = rejilla.AddGridLine(u, q, false);
                    existentes.Add(nueva.FullCurve);
                }
                catch (Exception x) { ErrorLogger.LogException("MelmeBex", "Puente.LineaRejilla", x); }
            }
        }

        /// <summary>
        /// Una cubierta se crea por el contorno de la exterior, con el tipo de cubierta, la cota del
        /// nivel y las pendientes.
        /// </summary>
        private Element? CrearCubierta(ElementoDto e)
        {
            // Only the first contour is used as the footprint, and any further contours are
            // ignored.
            if (e.Contornos == null || e.Contornos.Count == 0) return null;
            if (_doc.GetElement(Nivel(e)) is not Level nivel) return null;
            // The roof type is resolved through TipoNativo with the Estructura comparer, and no
            // roof is created if none is found.
            RoofType? tipo = TipoNativo<RoofType>(e, null, (t, tp) => Estructura(t, tp));
            if (tipo == null) return null;
            var curvas = new CurveArray();
            foreach (CurvaDto c in e.Contornos[0])
                foreach (Curve k in PuenteGeometria.Curvas(c, nivel.Elevation)) curvas.Append(k);
            ModelCurveArray ladosCreados = new ModelCurveArray();
            // Revit returns the model curves it created for the footprint edges, and these are
            // walked in order.
            FootPrintRoof cubierta = _doc.Create.NewFootPrintRoof(curvas, nivel, tipo, out ladosCreados);
            int i = 0;
            // Edge settings are matched by position: the i-th returned edge takes the i-th entries
            // of the per-edge lists. Edges beyond the length of DefinePendiente keep Revit's
            // defaults.
            foreach (ModelCurve lado in ladosCreados)
            {
                if (e.DefinePendiente != null && i < e.DefinePendiente.Count)
                {
                    try
                    {
                        cubierta.set_DefinesSlope(lado, e.DefinePendiente[i]);
                        // A slope angle is only set on edges that define slope.
                        if (e.DefinePendiente[i] && e.Pendientes != null) cubierta.set_SlopeAngle(lado, e.Pendientes[i]);
                        if (e.Desfases != null) cubierta.set_Offset(lado, e.Desfases[i]);
                        // Overhangs whose absolute value is 1e-9 or less are treated as zero and
                        // left at the default.
                        if (e.Voladizos != null && Math.Abs(e.Voladizos[i]) > 1e-9) cubierta.set_Overhang(lado, e.Voladizos[i]);
                    }
                    catch (Exception x) { ErrorLogger.LogException("MelmeBex", "Puente.LadoCubierta", x); }
                }
                i++;
            }
            result.Nativos++;
            return cubierta;
        }
    }
}
