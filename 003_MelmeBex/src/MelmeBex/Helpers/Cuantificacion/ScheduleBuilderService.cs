/*
 * Builds one Revit schedule view from a ScheduleConfig inside a single transaction. It creates the
 * schedule for the configured category and adds hidden filter fields. It then adds the requested
 * columns, reusing filter fields when they coincide, filters by level, sorts and groups, sets
 * totals and body styles, and applies a view template. After a regeneration it hides empty
 * columns, writes a five-row title block with project data and logo, sizes body and header columns
 * from their text, and finally swaps out schedules of the same name while re-placing the new one
 * on their sheets. Field lookup goes through FindField, which tries native parameter ids, exact
 * names, a synonym map and finally partial names. Almost every Revit call goes through TrySet or a
 * local try/catch, so a rejected setting is logged and the build carries on with what worked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.BrickEdges;
using Autodesk.Revit.DB;
using MelmeBex.Models.Cuantificacion;
using Diagnostics2;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Holds only the document and the logger; each CrearTabla call builds a fresh schedule and
    /// keeps no state between calls, so one instance can serve several configurations on the same
    /// document.
    /// </summary>
    public class ScheduleBuilderService : IScheduleBuilder
    {
        private const double MM_TO_FEET = 304.8; // convierte mm a pies (unidad interna de Revit)

        /// <summary>
        /// Every collector, regeneration, deletion, rename and image import targets this document,
        /// and CrearTabla opens its transaction on the same one.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Receives the progress and warning lines; exceptions caught in TrySet and in the small
        /// local catch blocks go to ErrorLogger instead.
        /// </summary>
        private readonly ILogService _logger;

        /// <summary>
        /// Both dependencies are mandatory; a null document or logger throws ArgumentNullException
        /// at construction rather than failing later inside the transaction.
        /// </summary>
        public ScheduleBuilderService(Document doc, ILogService logger)
        {
            _doc    = doc    ?? throw new ArgumentNullException(nameof(doc));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// A null config becomes a failed Result without opening a transaction; otherwise
        /// BuildSchedule runs through RevitTransactionHelper.ExecuteInTransaction under a
        /// transaction named after the table, and its ScheduleResultInfo is the result value.
        /// </summary>
        public Result<ScheduleResultInfo> CrearTabla(ScheduleConfig config)
        {
            if (config == null) return Result<ScheduleResultInfo>.Failure("Config nula.");
            return RevitTransactionHelper.ExecuteInTransaction(
                _doc, "EVVILIN — " + config.NombreTabla,
                () => BuildSchedule(config));
        }

        // Tablas resumen generadas por una versión anterior: llevaban este sufijo en el nombre.
        private const string SufijoResumenAnterior = " (RESUMEN)";

        /// <summary>
        /// The order of steps matters. Earlier schedules are collected before the new one is named.
        /// Filter fields are added before the visible columns so AddFields can reuse and unhide
        /// them. The level field found by AddFields feeds both the level filter and the sorting.
        /// Everything that reads cell text runs only after a regeneration.
        /// </summary>
        private ScheduleResultInfo BuildSchedule(ScheduleConfig config)
        {
            // The configured category value is cast to long and turned into an ElementId; the same
            // id is later used to match earlier schedules, so only schedules of this exact
            // category are candidates for replacement.
            ElementId categoryId = ElementIdConverter.ToElementId((long)config.BuiltInCategoryId);
            // CreateSchedule gives an empty schedule of that category with a Revit default name,
            // which is overwritten just below.
            ViewSchedule schedule = ViewSchedule.CreateSchedule(_doc, categoryId);

            // El «Nivel» es un filtro, no una columna: así la tabla de cada nivel
            // lleva el nombre del nivel y no se repite el mismo texto en todas sus filas.
            string nombreBase = string.IsNullOrWhiteSpace(config.NivelFiltro)
                ? config.NombreTabla
                : config.NombreTabla + " — " + config.NivelFiltro;

            // Las tablas generadas antes con el mismo nombre se reemplazan
            // en lugar de producir «Nombre (2)», «Nombre (3)»...
            var tablasAnteriores = TablasAnteriores(nombreBase, categoryId);
            // While the earlier schedules still exist their name is taken, so the new schedule
            // first gets a suffixed name and Reemplazar renames it once they are deleted; e.g.
            // "Muros — Nivel 1" already present gives "Muros — Nivel 1 (2)" here and "Muros —
            // Nivel 1" at the end.
            string scheduleName = GetUniqueScheduleName(nombreBase);
            schedule.Name = scheduleName;
            _logger.Info("Creando: " + scheduleName);

            // The schedulable fields are read once, before any field is added, and this one list
            // is shared by the filter, column and level steps; all lookups by parameter id or name
            // run against it.
            IList<SchedulableField> available = schedule.Definition.GetSchedulableFields();

            // Filters go first: each condition's field is added hidden, and when the same
            // parameter is later requested as a column, TryAddSchedulableField finds it through
            // CampoEnTabla and makes it visible instead of adding it a second time.
            ApplyRevitFilter(schedule, config.FiltroRevit, available);

            // fieldCount counts the columns added, safety-net ones included; groupFields and
            // orderFields keep config order; levelField is the first added field whose Revit name
            // looks like a level, or null.
            var (fieldCount, groupFields, orderFields, levelField) = AddFields(schedule, available, config.Campos);

            // Runs after AddFields so an existing level column is reused as the filter field; only
            // when none was added does ApplyLevelFilter look one up and add it hidden.
            ApplyLevelFilter(schedule, config.NivelFiltro, levelField, available);

            // Sorting needs the final field ids, so it runs after every column and filter field
            // exists.
            ApplySortGrouping(schedule, config, groupFields, orderFields, levelField);
            // Sets itemization, grand totals and title flags and styles the body; these definition
            // flags are in place before the regeneration, so the rows and total the appearance
            // step reads already reflect them.
            ApplyBehavior(schedule, config);

            // The template comes after the definition is finished; when it controls content
            // parameters only its other settings are copied, so the fields and filters just built
            // stay as they are.
            TryApplyViewTemplate(schedule, config.PlantillaVista);

            // Regeneration refreshes the table data so the row counts and cell text read by
            // ApplyProfessionalAppearance reflect the new fields, filters and sorting; a failure
            // is only logged.
            try { _doc.Regenerate(); } catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.BuildSchedule", ex); }

            ApplyProfessionalAppearance(schedule, config);

            // Solo si todo ha quedado creado: si algo falló antes se deja la tabla anterior
            // intacta, y si sí se reemplaza se recoloca la nueva en los planos que la tenían
            if (tablasAnteriores.Count > 0 && Reemplazar(tablasAnteriores, schedule, nombreBase))
                scheduleName = nombreBase;

            // Rows are counted at the very end, after empty columns are hidden and the header
            // written; GetScheduleRowCount gives 0 if the body can't be read.
            int rowCount = GetScheduleRowCount(schedule);
            var info = new ScheduleResultInfo
            {
                NombreTabla      = scheduleName,
                ScheduleId       = ElementIdConverter.ToLong(schedule.Id),
                CantidadCampos   = fieldCount,
                CantidadFilas    = rowCount,
                Mensaje          = string.Format("Tabla '{0}' creada — {1} campos, {2} filas.", scheduleName, fieldCount, rowCount)
            };
            _logger.Info(info.Mensaje ?? "");
            return info;
        }

        /// <summary>
        /// Adds each requested column in config order and returns what the later steps need. Names
        /// are de-duplicated ignoring case, and unresolved names are logged and skipped. If nothing
        /// was added, or only a count-like column, Family and Type and a count are added so the
        /// table still shows something.
        /// </summary>
        private (int fieldCount,
                  List<ScheduleField> groupFields,
                  List<ScheduleField> orderFields,
                  ScheduleField? levelField)
        AddFields(ViewSchedule schedule,
                  IList<SchedulableField> available,
                  IList<CampoConfig> campos)
        {
            // Keyed on NombreRevit ignoring case, so "Area" and "AREA" in one config give one
            // column; a name is recorded only after its field was actually added, so a name that
            // failed does not block a later identical entry.
            var ocupados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var groupFields = new List<ScheduleField>();
            var orderFields = new List<ScheduleField>();
            ScheduleField? levelField = null;
            int fieldCount = 0;

            foreach (var campo in campos)
            {
                // Entries with a blank Revit name are skipped silently, without a warning.
                if (string.IsNullOrWhiteSpace(campo.NombreRevit)) continue;
                if (ocupados.Contains(campo.NombreRevit)) continue;   // no duplicar

                // Calculated entries try a normal field and then the native Count field; other
                // entries go through TryAddSchedulableField, which can hand back a hidden filter
                // field already in the table.
                ScheduleField? field = campo.EsCalculado
                    ? TryAddCalculatedField(schedule, available, campo.NombreRevit)
                    : TryAddSchedulableField(schedule, available, campo.NombreRevit);

                if (field == null)
                {
                    _logger.Warning("'" + campo.NombreRevit + "' no disponible — omitido.");
                    continue;
                }

                // Heading, hidden flag, alignment and totals each sit in their own TrySet so one
                // rejected property doesn't stop the others; AplicarFormato may afterwards replace
                // the heading with UnidadesPais.Encabezado of the display name.
                if (!string.IsNullOrEmpty(campo.NombreMostrar))
                    TrySet(() => field.ColumnHeading = campo.NombreMostrar!);
                if (campo.EsOculto) TrySet(() => field.IsHidden = true);

                TrySet(() => field.HorizontalAlignment = AlineacionDe(campo.Alineacion));
                // Marks only this column for totals; whether a grand total row appears is set
                // separately in ApplyBehavior from IncluirTotales.
                if (campo.EsTotalizable) TrySet(() => field.DisplayType = ScheduleFieldDisplayType.Totals);

                AplicarFormato(field, campo);

                ocupados.Add(campo.NombreRevit);
                fieldCount++;

                // Listas separadas: agrupación y orden por separado
                if (campo.EsAgrupacion) groupFields.Add(field);
                else if (campo.EsOrden) orderFields.Add(field);

                // Level detection uses the Revit name, not the display name, and keeps only the
                // first match; e.g. "Base Constraint" qualifies through "constraint".
                if (levelField == null && IsLevelField(campo.NombreRevit))
                    levelField = field;

                _logger.Info("+ " + (campo.NombreMostrar ?? campo.NombreRevit));
            }

            // Triggers when nothing was added, or when the single added name contains count,
            // recuento or cantidad in any case. Example: campos ["Count"] gives fieldCount 1 with
            // a matching name, so Family and Type is added as a grouping field. The native count
            // is not added again, because "Count" also satisfies the second test below.
            if (fieldCount == 0 || (fieldCount == 1 && ocupados.All(k =>
                    k.IndexOf("count",    StringComparison.OrdinalIgnoreCase) >= 0 ||
                    k.IndexOf("recuento", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    k.IndexOf("cantidad", StringComparison.OrdinalIgnoreCase) >= 0)))
            {
                try
                {
                    // Family and Type is located by its native parameter id, not by name, so it is
                    // found whatever the interface language; it goes into groupFields so the rows
                    // are grouped by type.
                    ElementId fytId = new ElementId(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM);
                    var famType = available.FirstOrDefault(f => f.ParameterId == fytId);
                    if (famType != null)
                    {
                        var fieldF = schedule.Definition.AddField(famType);
                        TrySet(() => fieldF.ColumnHeading = "Familia y Tipo");
                        groupFields.Add(fieldF);
                        fieldCount++;
                        _logger.Info("+ Familia y Tipo (red de seguridad)");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warning("Red de seguridad Familia y Tipo: " + ex.Message);
                }

                // ocupados holds only configured names, so when no configured field resolved, Any
                // is false and a "Cantidad" count column follows Family and Type; with Family and
                // Type missing too, fieldCount stays 0 and no count is added.
                if (fieldCount > 0 && !ocupados.Any(k =>
                    k.IndexOf("count",    StringComparison.OrdinalIgnoreCase) >= 0 ||
                    k.IndexOf("recuento", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    k.IndexOf("cantidad", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    try
                    {
                        // ScheduleFieldType.Count adds Revit's native count column; it joins
                        // neither groupFields nor orderFields.
                        var fieldC = schedule.Definition.AddField(ScheduleFieldType.Count);
                        TrySet(() => fieldC.ColumnHeading = "Cantidad");
                        fieldCount++;
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning("Red de seguridad Cantidad: " + ex.Message);
                    }
                }
            }

            return (fieldCount, groupFields, orderFields, levelField);
        }

        // Formato de unidades según el país; si la unidad no vale para el campo no se toca.

        private static void AplicarFormato(ScheduleField field, CampoConfig campo)
        {
            // Calculated fields, counts and angles keep Revit's default format; the Recuento
            // magnitude is formatted only when the column is totalized.
            if (campo.EsCalculado || campo.Magnitud == MagnitudTipo.Conteo ||
                campo.Magnitud == MagnitudTipo.Angulo) return;
            if (campo.Magnitud == MagnitudTipo.Recuento && !campo.EsTotalizable) return;

            // Metric versus imperial is decided from the country factor for length alone. A factor
            // of exactly 1.0 selects meters, square meters, cubic meters, kilograms and
            // millimeters. Any other value selects feet, square feet, cubic yards, pounds and
            // inches.
            bool metros = UnidadesPais.Factor(MagnitudTipo.Longitud) == 1.0;
            ForgeTypeId unidad;
            // Default accuracy is 0.01; volumes use 0.001, and the Menor magnitude uses 0.1 in
            // millimeters or 0.001 in inches. Any other magnitude falls to Fixed, a plain number.
            double precision = 0.01;
            switch (campo.Magnitud)
            {
                case MagnitudTipo.Longitud:
                    unidad = metros ? UnitTypeId.Meters : UnitTypeId.Feet; break;
                case MagnitudTipo.Area:
                    unidad = metros ? UnitTypeId.SquareMeters : UnitTypeId.SquareFeet; break;
                case MagnitudTipo.Volumen:
                    unidad = metros ? UnitTypeId.CubicMeters : UnitTypeId.CubicYards; precision = 0.001; break;
                case MagnitudTipo.Masa:
                    unidad = metros ? UnitTypeId.Kilograms : UnitTypeId.PoundsMass; break;
                case MagnitudTipo.Menor:                        // diámetros, espesores, espaciados
                    unidad = metros ? UnitTypeId.Millimeters : UnitTypeId.Inches;
                    precision = metros ? 0.1 : 0.001; break;
                default:
                    unidad = UnitTypeId.Fixed; break;           // número simple
            }

            // The whole override runs in one TrySet, so any rejection leaves the field with its
            // current format. The unit is applied only if the field has a measurable spec and the
            // unit is valid for it; e.g. a column configured as Area whose spec is a length
            // rejects square meters and keeps both its format and heading.
            TrySet(() =>
            {
                ForgeTypeId specId = field.GetSpecTypeId();
                if (specId == null || specId.Empty()) return;
                if (!UnitUtils.IsMeasurableSpec(specId)) return;
                if (!UnitUtils.IsValidUnit(specId, unidad)) return;

                // The override carries only the chosen unit and accuracy; rounding and the other
                // options keep the defaults of a new FormatOptions.
                var opciones = new FormatOptions(unidad) { Accuracy = precision };
                // Si la unidad admite más de un símbolo se fija explícitamente uno de ellos.
                if (FormatOptions.CanHaveSymbol(unidad))
                {
                    // When more than one symbol is valid, the second entry of Revit's list is set;
                    // with one or none the options keep the symbol they were created with.
                    IList<ForgeTypeId> simbolos = FormatOptions.GetValidSymbols(unidad);
                    if (simbolos.Count > 1)
                        opciones.SetSymbolTypeId(simbolos[1]);
                }
                // The heading is rewritten only after SetFormatOptions succeeds, so a rejected
                // unit also keeps the heading set in AddFields.
                field.SetFormatOptions(opciones);
                if (!string.IsNullOrEmpty(campo.NombreMostrar))
                    field.ColumnHeading = UnidadesPais.Encabezado(campo.NombreMostrar!, campo.Magnitud);
            });
        }

        /// <summary>
        /// Añade un campo normal buscándolo por nombre entre los disponibles.
        /// Si ya está en la tabla (mismo parámetro) se reutiliza y se vuelve visible.
        /// </summary>
        private ScheduleField? TryAddSchedulableField(ViewSchedule schedule,
                                                        IList<SchedulableField> fields,
                                                        string fieldName)
        {
            // Lookup goes through FindField with partial matching allowed; any exception during
            // lookup or AddField becomes a warning and null, which AddFields then logs as
            // unavailable.
            try
            {
                SchedulableField? target = FindField(fields, fieldName);
                if (target == null) return null;

                // A filter condition may already have added this parameter as a hidden column;
                // returning it avoids two columns for the same parameter and type.
                ScheduleField? existente = CampoEnTabla(schedule, target);
                if (existente != null)
                {
                    TrySet(() => existente.IsHidden = false);   // si estaba oculto, que se lea
                    return existente;
                }
                return schedule.Definition.AddField(target);
            }
            catch (Exception ex)
            {
                _logger.Warning("AddField '" + fieldName + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A name FindField resolves is added directly; otherwise a name containing count, recuento
        /// or cantidad falls back to the native Count field, and anything else returns null.
        /// </summary>
        private ScheduleField? TryAddCalculatedField(ViewSchedule schedule,
                                                      IList<SchedulableField> fields,
                                                      string fieldName)
        {
            // Intentar como campo normal primero — Revit resuelve bien "Count", "Area" etc.
            try
            {
                var target = FindField(fields, fieldName);
                if (target != null) return schedule.Definition.AddField(target);
            }
            catch (Exception ex)
            {
                _logger.Warning("No se pudo agregar el campo al schedule: " + ex.Message);
            }

            // Si el nombre es de recuento se usa el campo de recuento nativo.
            string n = (fieldName ?? "").ToLowerInvariant();
            // Lowercased substring test; e.g. "Recuento de piezas" gets the native count, while
            // "Total" returns null.
            if (n.Contains("count") || n.Contains("recuento") || n.Contains("cantidad"))
            {
                try { return schedule.Definition.AddField(ScheduleFieldType.Count); }
                catch (Exception ex) { _logger.Warning("Count fallback: " + ex.Message); }
            }

            return null;
        }

        /// <summary>
        /// Busca el campo en la lista disponible.
        /// Prioridad:
        ///   1. Mapa de BuiltInParameters → comparación por ParameterId (sin ambigüedad
        ///      idioma/nombre). Un mismo nombre visible puede mapear a varios parámetros.
        ///   2. Match exacto (case-insensitive) por nombre.
        ///   3. Mapa ES→EN y sinónimos.
        ///   4. Parcial (contains, min 4 chars) — último recurso.
        /// </summary>
        private SchedulableField? FindField(IList<SchedulableField> fields,
                                             string fieldName,
                                             bool   parcial = true)
        {
            // GetName can throw for some fields, so a failure counts as an empty name, which never
            // matches any request.
            string GetFieldDisplayName(SchedulableField f)
            {
                try { return f.GetName(_doc) ?? ""; }
                catch { return ""; }
            }

            // An empty request returns null before any step or log line.
            if (string.IsNullOrEmpty(fieldName)) return null;

            // Paso 1 — built-in (no depende del nombre visible del campo)
            if (KnownBuiltins.TryGetValue(fieldName, out var bips))
            {
                // Ids are tried in array order and the first one present in this category wins;
                // e.g. "Volume" takes HOST_VOLUME_COMPUTED when the category exposes it and only
                // otherwise the second id.
                foreach (var bip in bips)
                {
                    var bipId = new ElementId(bip);
                    var bipExacto = fields.FirstOrDefault(f => f.ParameterId == bipId);
                    if (bipExacto != null)
                    {
                        _logger.Info("? '" + fieldName + "' nativo: '" + bipExacto.GetName(_doc) + "'");
                        return bipExacto;
                    }
                }
            }

            // Paso 2 — exacto (case-insensitive)
            var exacto = fields.FirstOrDefault(f =>
                string.Equals(GetFieldDisplayName(f), fieldName, StringComparison.OrdinalIgnoreCase));
            if (exacto != null)
            {
                _logger.Info("? '" + fieldName + "' exacto: '" + GetFieldDisplayName(exacto) + "'");
                return exacto;
            }

            // Paso 3 — mapa ES→EN / sinónimos
            if (FallbackMap.TryGetValue(fieldName, out var alternatives))
            {
                // Alternatives are tried in list order, each compared exactly ignoring case; e.g.
                // "Length" without a native match tries "Longitud", then "Cut Length", and so on.
                foreach (var fb in alternatives)
                {
                    var found = fields.FirstOrDefault(f =>
                        string.Equals(GetFieldDisplayName(f), fb, StringComparison.OrdinalIgnoreCase));
                    if (found != null)
                    {
                        _logger.Info("? '" + fieldName + "' fallback: '" + GetFieldDisplayName(found) + "'");
                        return found;
                    }
                }
            }

            // Paso 4 — parcial (contains, min 4 chars)
            if (parcial && fieldName.Length >= 4)
            {
                // Returns the first field, in the order of the schedulable list, whose display
                // name contains the request ignoring case; e.g. "Desfase" takes whichever offset
                // field comes first. Requests under four characters, such as "Luz", never match
                // here.
                var parcialF = fields.FirstOrDefault(f =>
                    GetFieldDisplayName(f).IndexOf(fieldName, StringComparison.OrdinalIgnoreCase) >= 0);
                if (parcialF != null)
                {
                    _logger.Info("? '" + fieldName + "' parcial: '" + GetFieldDisplayName(parcialF) + "'");
                    return parcialF;
                }
            }

            _logger.Warning("? '" + fieldName + "' sin coincidencia.");
            return null;
        }

        /// <summary>
        /// At most four sort or group entries are added, counted by a shared counter. Grouping
        /// fields go first, then order fields, then the level field. Example: two grouping fields
        /// and one order field leave room for the level sort as the fourth. Five grouping fields
        /// drop the fifth with a warning and add no order or level sort.
        /// </summary>
        private void ApplySortGrouping(ViewSchedule schedule,
                                       ScheduleConfig config,
                                       List<ScheduleField> groupFields,
                                       List<ScheduleField> orderFields,
                                       ScheduleField? levelField)
        {
            // Como mucho 4 campos de orden/agrupación.
            int grupos = 0;

            // Agrupados (campos marcados EsAgrupacion)
            foreach (var gf in groupFields)
            {
                if (grupos >= 4) { _logger.Warning($"Agrupación omitida ({gf.ColumnHeading}): Revit admite {4} campos de orden."); continue; }
                try
                {
                    // Grouping entries get a header row and, when IncluirTotales is set, a footer
                    // row; blank lines between groups stay off.
                    var sortGroup = new ScheduleSortGroupField(gf.FieldId)
                    {
                        ShowHeader    = true,
                        ShowFooter    = config.IncluirTotales,
                        ShowBlankLine = false
                    };
                    schedule.Definition.AddSortGroupField(sortGroup);
                    grupos++;
                    _logger.Info("Agrupado por: " + gf.ColumnHeading);
                }
                catch (Exception ex)
                {
                    _logger.Warning("Agrupación fallida (" + gf.ColumnHeading + "): " + ex.Message);
                }
            }

            // Ordenados (campos marcados EsOrden) — p.ej. Mark
            foreach (var of in orderFields)
            {
                // Si el campo de orden es el mismo que el de Level, lo omitimos
                if (levelField != null && of.FieldId.IntegerValue == levelField.FieldId.IntegerValue) continue;
                // Once four entries exist the remaining order fields are dropped without a
                // warning, unlike grouping fields.
                if (grupos >= 4) break;
                try
                {
                    // Order entries only sort: no header or footer is set on them.
                    var sortGroup = new ScheduleSortGroupField(of.FieldId)
                    {
                        ShowBlankLine = false
                    };
                    schedule.Definition.AddSortGroupField(sortGroup);
                    grupos++;
                    _logger.Info("Ordenado por: " + of.ColumnHeading);
                }
                catch (Exception ex)
                {
                    _logger.Warning("Orden fallido (" + of.ColumnHeading + "): " + ex.Message);
                }
            }

            // Orden por Level si está disponible y visible.
            bool nivelOculto = false;
            // A read failure leaves nivelOculto false, so the field counts as visible; a level
            // column the config marked hidden is not used for sorting.
            if (levelField != null) TrySet(() => { nivelOculto = levelField.IsHidden; });

            // The level sort is added last and is not counted, so it only needs a free slot among
            // the first four.
            if (levelField != null && !nivelOculto && grupos < 4)
            {
                try
                {
                    var levelSort = new ScheduleSortGroupField(levelField.FieldId)
                    {
                        ShowBlankLine = false
                    };
                    schedule.Definition.AddSortGroupField(levelSort);
                    _logger.Info("Ordenado por Nivel");
                }
                catch (Exception ex)
                {
                    _logger.Warning("Orden por nivel fallido: " + ex.Message);
                }
            }
        }

        // ── FILTRO POR NIVEL ─────────────────────────────────────
        // Crea un ScheduleFilter con el Level elegido. Si no hay campo «Nivel» en la tabla,
        // lo añade oculto y filtra por él.

        private void ApplyLevelFilter(ViewSchedule schedule, string? nivelNombre, ScheduleField? levelField, IList<SchedulableField> available)
        {
            // No level name means no level filter at all.
            if (string.IsNullOrWhiteSpace(nivelNombre)) return;
            try
            {
                ScheduleField? sf = levelField;
                if (sf == null)
                {
                    // Campos de nivel por orden de preferencia
                    SchedulableField? sfLvl = FindField(available, "Level", parcial: true)
                                           ?? FindField(available, "Nivel", parcial: true)
                                           ?? FindField(available, "Base Level", parcial: true)
                                           ?? FindField(available, "Nivel base", parcial: true)
                                           ?? FindField(available, "Reference Level", parcial: true)
                                           ?? FindField(available, "Base Constraint", parcial: true);
                    // If no candidate resolves, the table is still created unfiltered and only a
                    // warning records it. Candidates are tried in the listed order, each through
                    // the full FindField chain with partial matching.
                    if (sfLvl == null)
                    {
                        _logger.Warning("La categoría no expone campo de Nivel: la tabla se crea SIN filtrar por '" + nivelNombre + "'.");
                        return;
                    }
                    sf = schedule.Definition.AddField(sfLvl);
                    TrySet(() => sf.IsHidden = true);          // se filtra por él, no hace falta que se vea
                }

                // Se filtra por el ElementId del nivel; si no se encuentra, por su nombre.
                Autodesk.Revit.DB.Level? nivel = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Level))
                    .Cast<Autodesk.Revit.DB.Level>()
                    .FirstOrDefault(l => l.Name.Equals(nivelNombre, StringComparison.OrdinalIgnoreCase));

                // When a level of that name exists, ignoring case, the filter compares the level's
                // element id; otherwise it falls back to an Equal text filter on the name as
                // given. If several levels match, the first collected one is used.
                ScheduleFilter filtro = nivel != null
                    ? new ScheduleFilter(sf.FieldId, ScheduleFilterType.Equal, nivel.Id)
                    : new ScheduleFilter(sf.FieldId, ScheduleFilterType.Equal, nivelNombre);
                schedule.Definition.AddFilter(filtro);
                _logger.Info("Filtro por nivel aplicado: '" + nivelNombre + "'");
            }
            catch (Exception ex)
            {
                // Any Revit rejection, such as a filter type not allowed for this field, leaves
                // the table without a level filter and logs a warning.
                _logger.Warning("No se pudo filtrar por nivel '" + nivelNombre + "': " + ex.Message);
            }
        }

        // ── FILTRO REVIT ─────────────────────────────────────────

        private void ApplyRevitFilter(ViewSchedule schedule, string filtroRevit,
                                       IList<SchedulableField> available)
        {
            // FiltroCuantificacion.Condiciones turns the filter text into conditions; each is
            // applied on its own, so a bad one doesn't stop the rest, and Revit requires every
            // schedule filter added to hold for a row to show.
            foreach (var condicion in FiltroCuantificacion.Condiciones(filtroRevit))
                AplicarUnaCondicion(schedule, condicion, available);
        }

        /// <summary>
        /// Applies one condition through one of three routes. The fire-protection route filters by
        /// classification text. The usual route resolves the field by native ids, or by name
        /// without partial matching. Structural conditions whose field is missing fall back to the
        /// structural usage field. Every failure ends in a warning and no filter.
        /// </summary>
        private void AplicarUnaCondicion(ViewSchedule schedule, CondicionFiltro condicion,
                                         IList<SchedulableField> available)
        {
            try
            {
                string? valor = condicion.Valor;
                OperadorFiltro operador = condicion.Operador;

                SchedulableField? campo;
                if (condicion.EsSistemaContraIncendio)
                {
                    // El texto de clasificación de los sistemas contra incendios sale del propio proyecto.
                    campo = CampoNativo(available, (BuiltInParameter)(-1140325));
                    // The match text is read from the project; when it is null no filter is added,
                    // and the warning appears only for a non-negated condition, since excluding a
                    // classification that isn't present changes no rows.
                    string? texto = FiltroCuantificacion.TextoClasificacionContraIncendio(_doc);
                    if (texto == null)
                    {
                        if (!condicion.Niega)
                            _logger.Warning("No hay tuberías contra incendios con clasificación de sistema: la tabla no se filtra.");
                        return;
                    }
                    valor = texto;
                }
                else
                {
                    // Con parámetros nativos conocidos se prueban estos primero.
                    BuiltInParameter[] bips = FiltroCuantificacion.ParametrosNativos(condicion);
                    // When FiltroCuantificacion lists native ids, the first one present in the
                    // category is used and name lookup is never tried; otherwise the name goes
                    // through FindField with partial matching off, so a filter never lands on a
                    // merely similar field.
                    campo = bips.Length > 0
                          ? bips.Select(b => CampoNativo(available, b)).FirstOrDefault(f => f != null)
                          : FindField(available, condicion.Parametro, parcial: false);

                    // Sin ese campo, lo estructural se filtra por el uso estructural.
                    if (campo == null && FiltroCuantificacion.EsEstructural(condicion))
                    {
                        SchedulableField? usoNativo = CampoNativo(available, (BuiltInParameter)(-1001119));
                        if (usoNativo != null)
                        {
                        // Reuses the usage column when a column for it already exists; otherwise
                        // it is added here.
                        ScheduleField sfUso = CampoEnTabla(schedule, usoNativo) ?? schedule.Definition.AddField(usoNativo);
                        TrySet(() => sfUso.IsHidden = true);   // solo filtra
                        // Equality binds before ^, so this is (value == 1) XOR Niega, and a null
                        // integer is not 1. Example: value 1 and not negated gives true and a
                        // NotEqual 0 filter. Value 1 negated, or value 0 not negated, gives false
                        // and an Equal 0 filter.
                        bool esCargaPortante = FiltroCuantificacion.ValorEntero(condicion) == 1 ^ condicion.Niega;
                        schedule.Definition.AddFilter(new ScheduleFilter(
                            sfUso.FieldId,
                            esCargaPortante ? ScheduleFilterType.NotEqual : ScheduleFilterType.Equal, 0));
                        _logger.Info($"Filtro aplicado: {condicion} (por Uso estructural)");
                        return;
                        }
                    }
                }
                // Reached with null when no route found a field; only the condition is skipped,
                // the table is still built.
                if (campo == null)
                {
                    _logger.Warning($"Campo de filtro '{condicion.Parametro}' no disponible en esta categoría: condición '{condicion}' omitida.");
                    return;
                }

                // Si el campo ya está en la tabla se reutiliza; no se añade dos veces
                ScheduleField? sf2 = CampoEnTabla(schedule, campo);
                if (sf2 == null)
                {
                    ScheduleField nuevo = schedule.Definition.AddField(campo);
                    TrySet(() => nuevo.IsHidden = true);
                    sf2 = nuevo;
                }

                // Filter types are chosen in a fixed order. The presence operators come first,
                // then an integer value with Equal or NotEqual, then the fire-protection text with
                // Contains or NotContains, and otherwise TipoDeFiltro on the raw text. Example:
                // ValorEntero 3 with Niega gives NotEqual 3; text "HEA" with EmpiezaCon gives
                // BeginsWith "HEA".
                int? entero = FiltroCuantificacion.ValorEntero(condicion);
                ScheduleFilter filtro;
                if (operador == OperadorFiltro.TieneValor)
                    filtro = new ScheduleFilter(sf2.FieldId, ScheduleFilterType.HasValue);
                else if (operador == OperadorFiltro.SinValor)
                    filtro = new ScheduleFilter(sf2.FieldId, ScheduleFilterType.HasNoValue);
                else if (entero != null)
                    filtro = new ScheduleFilter(sf2.FieldId,
                        condicion.Niega ? ScheduleFilterType.NotEqual : ScheduleFilterType.Equal, entero.Value);
                else if (condicion.EsSistemaContraIncendio)
                    filtro = new ScheduleFilter(sf2.FieldId,
                        condicion.Niega ? ScheduleFilterType.NotContains : ScheduleFilterType.Contains, valor);
                else
                    filtro = new ScheduleFilter(sf2.FieldId, TipoDeFiltro(operador), valor);

                schedule.Definition.AddFilter(filtro);
                _logger.Info($"Filtro aplicado: {condicion}");
            }
            catch (Exception ex)
            {
                _logger.Warning($"Filtro '{condicion}' fallido: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps the remaining text operators; any other operator becomes Equal. Niega is not read
        /// here, so negation of a text value comes only from the operator itself.
        /// </summary>
        private static ScheduleFilterType TipoDeFiltro(OperadorFiltro operador)
        {
            switch (operador)
            {
                case OperadorFiltro.Distinto:        return ScheduleFilterType.NotEqual;
                case OperadorFiltro.EmpiezaCon:      return ScheduleFilterType.BeginsWith;
                case OperadorFiltro.NoEmpiezaCon:    return ScheduleFilterType.NotBeginsWith;
                default:                             return ScheduleFilterType.Equal;
            }
        }

        /// <summary>SchedulableField de un parámetro nativo, o <c>null</c> si la categoría no lo tiene.</summary>
        private static SchedulableField? CampoNativo(IList<SchedulableField> available, BuiltInParameter bip)
        {
            // Returns the first available field with that native parameter id, or null when the
            // category lacks it.
            var id = new ElementId(bip);
            return available.FirstOrDefault(f => f.ParameterId == id);
        }

        /// <summary>Campo ya colgado en la tabla (mismo parámetro), o <c>null</c>.</summary>
        private static ScheduleField? CampoEnTabla(ViewSchedule schedule, SchedulableField campo)
        {
            // Walks the fields in display order and requires both parameter id and field type to
            // match, so two fields sharing a parameter id but of different types are not treated
            // as the same column.
            ScheduleDefinition def = schedule.Definition;
            foreach (ScheduleFieldId fid in def.GetFieldOrder())
            {
                ScheduleField field = def.GetField(fid);
                if (field.ParameterId == campo.ParameterId && field.FieldType == campo.FieldType)
                    return field;
            }
            return null;
        }

        /// <summary>
        /// Headers and title are forced on, and IsItemized is the inverse of Resumen, so a summary
        /// collapses rows that share their sort and group values. With totals on, a grand total row
        /// titled "TOTAL GENERAL" is added. Body styling runs last, on the table data as it stands
        /// before the regeneration in BuildSchedule.
        /// </summary>
        private void ApplyBehavior(ViewSchedule schedule, ScheduleConfig config)
        {
            TrySet(() => schedule.Definition.ShowHeaders = true);
            TrySet(() => schedule.Definition.IsItemized  = !config.Resumen);
            if (config.IncluirTotales)
            {
                TrySet(() => schedule.Definition.ShowGrandTotal      = true);
                TrySet(() => schedule.Definition.ShowGrandTotalTitle = true);
                TrySet(() => schedule.Definition.GrandTotalTitle     = "TOTAL GENERAL");
            }
            TrySet(() => schedule.Definition.ShowTitle   = true);
            TrySet(() => schedule.Definition.ShowHeaders = true);

            AplicarEstiloCuerpo(schedule);
        }

        // Cuerpo: primera fila como cabecera tintada y el resto de filas con fondo de datos.

        private void AplicarEstiloCuerpo(ViewSchedule schedule)
        {
            // Styles every body cell. The first body row, where the column headings sit, gets bold
            // centered 8 pt text on the title colors. Every later row gets regular left-aligned 8
            // pt text on the value colors. All cells use Calibri, with the border style when one
            // was found.
            try
            {
                TableData tableData = schedule.GetTableData();
                if (tableData == null) return;

                // An invalid id means no border: the border override flags stay off, so Revit's
                // own grid lines remain.
                ElementId lineaBorde = ObtenerEstiloLineaBorde();
                bool conBorde = lineaBorde != null && lineaBorde != ElementId.InvalidElementId;

                // The override flags are set on the style before the values; they select which of
                // the values assigned below take effect on the cell.
                TableCellStyle CreateCellStyle(ColorRgb fondo, ColorRgb texto, bool bold, double pts, HorizontalAlignmentStyle alin)
                {
                    var style = new TableCellStyle();
                    var opt = new TableCellStyleOverrideOptions
                    {
                        BackgroundColor = true, FontColor = true, Bold = true,
                        FontSize = true, HorizontalAlignment = true, Font = true
                    };
                    if (conBorde)
                    {
                        opt.BorderTopLineStyle    = true;
                        opt.BorderBottomLineStyle = true;
                        opt.BorderLeftLineStyle   = true;
                        opt.BorderRightLineStyle  = true;
                    }
                    style.SetCellStyleOverrideOptions(opt);
                    if (conBorde)
                    {
                        style.BorderTopLineStyle    = lineaBorde;
                        style.BorderBottomLineStyle = lineaBorde;
                        style.BorderLeftLineStyle   = lineaBorde;
                        style.BorderRightLineStyle  = lineaBorde;
                    }
                    style.BackgroundColor = new Color(fondo.R, fondo.G, fondo.B);
                    style.TextColor = new Color(texto.R, texto.G, texto.B);
                    style.IsFontBold = bold;
                    style.TextSize = pts;
                    style.FontHorizontalAlignment = alin;
                    style.FontName = "Calibri";
                    return style;
                }

                TableSectionData? header = tableData.GetSectionData(SectionType.Header);
                TableSectionData? cuerpo = tableData.GetSectionData(SectionType.Body);
                if (cuerpo != null && cuerpo.NumberOfRows > 0)
                {
                    var estiloCabecera = CreateCellStyle(PaletaHoja.TituloFondo, PaletaHoja.TituloTexto, true, 8.0, HorizontalAlignmentStyle.Center);
                    var estiloDatos    = CreateCellStyle(PaletaHoja.ValorFondo,  PaletaHoja.ValorTexto, false, 8.0, HorizontalAlignmentStyle.Left);
                    // Each cell is styled in its own TrySet, so a cell Revit refuses is skipped
                    // and the rest are still styled.
                    for (int cc = cuerpo.FirstColumnNumber; cc <= cuerpo.LastColumnNumber; cc++)
                    {
                        int c = cc;
                        TrySet(() => cuerpo.SetCellStyle(cuerpo.FirstRowNumber, c, estiloCabecera));
                        for (int rr = cuerpo.FirstRowNumber + 1; rr <= cuerpo.LastRowNumber; rr++)
                        {
                            int r = rr;
                            TrySet(() => cuerpo.SetCellStyle(r, c, estiloDatos));
                        }
                    }
                }

                if (header != null)
                {
                    TrySet(() => schedule.Definition.ShowHeaders = true);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("Estilo del cuerpo de la tabla: " + ex.Message);
            }
        }

        /// <summary>
        /// 304.8 mm make one foot, Revit's internal length unit; e.g. 8 mm gives 8 / 304.8 ≈ 0.0262
        /// ft, the title row height used in ApplyHeader.
        /// </summary>
        internal static double ConvertMmToFeet(double mm) => mm / MM_TO_FEET;
        /// <summary>
        /// Copies the R, G and B components of a ColorRgb into a Revit Color for the header styles.
        /// </summary>
        internal static Autodesk.Revit.DB.Color ToRevitColor(ColorRgb c) => new Autodesk.Revit.DB.Color(c.R, c.G, c.B);

        // ── Plantilla de vista ───────────────────────────────────

        /// <summary>
        /// Aplica la plantilla de vista (por nombre) a la tabla. Si la plantilla controla
        /// campos o filtros, solo se aplican sus demás parámetros.
        /// No lanza: si la plantilla no existe o Revit rechaza algo, queda como aviso.
        /// </summary>
        private void TryApplyViewTemplate(ViewSchedule schedule, string? templateName)
        {
            // A null schedule or a blank template name returns without a warning.
            if (schedule == null || string.IsNullOrWhiteSpace(templateName)) return;
            if (templateName!.StartsWith("(", StringComparison.Ordinal)) return;     // ej. "(ninguna)"
            try
            {
                // Only template schedules are searched, by name ignoring case; the first match is
                // used.
                ViewSchedule? template = new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .FirstOrDefault(v => v != null && v.IsTemplate &&
                        string.Equals(v.Name, templateName, StringComparison.OrdinalIgnoreCase));

                if (template == null)
                {
                    _logger.Warning("View Template '" + templateName + "' no encontrada en el documento.");
                    return;
                }

                List<ElementId> contenido = ParametrosDeContenido(template, schedule);
                // With no content parameters under its control, the template is attached through
                // ViewTemplateId and keeps governing the schedule from then on.
                if (contenido.Count == 0)
                {
                    schedule.ViewTemplateId = template!.Id;
                    _logger.Info(" Plantilla aplicada: '" + template.Name + "'");
                    return;
                }

                // Los parámetros de contenido se marcan temporalmente como no controlados
                // y se aplica el resto de la plantilla.
                var libres = new List<ElementId>(template!.GetNonControlledTemplateParameterIds());
                // The template's own non-controlled list is saved first. The content ids are then
                // added to it, so ApplyViewTemplateParameters copies every other setting once
                // without touching the content parameters. In this path the schedule is not
                // attached to the template.
                try
                {
                    template.SetNonControlledTemplateParameterIds(
                        new List<ElementId>(template.GetNonControlledTemplateParameterIds()).Concat(contenido).ToList());
                    schedule.ApplyViewTemplateParameters(template);
                }
                finally
                {
                    // restaurar siempre: la plantilla del usuario no puede quedar modificada
                    template.SetNonControlledTemplateParameterIds(libres);
                }
                _logger.Info(" Plantilla '" + template.Name + "': controla campos o filtros de su propia categoría; se aplicó solo su apariencia.");
            }
            catch (Exception ex)
            {
                _logger.Warning("No se pudo aplicar View Template '" + templateName + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Parámetros de contenido (campos, filtros...) que la plantilla controla de verdad,
        /// cuando es de la misma categoría que la tabla (o sin categoría). Con una plantilla
        /// de otra categoría la lista sale vacía.
        /// </summary>
        private static List<ElementId> ParametrosDeContenido(ViewSchedule template, ViewSchedule schedule)
        {
            // A template with an invalid category counts as matching any schedule; a template of
            // another category gives an empty list, so the caller attaches it directly.
            ElementId catPlantilla = template.Definition.CategoryId;
            bool mismaCategoria = catPlantilla == ElementId.InvalidElementId
                                  || catPlantilla == schedule.Definition.CategoryId;
            if (!mismaCategoria) return new List<ElementId>();

            var controlados = template.GetTemplateParameterIds();
            var libres      = template.GetNonControlledTemplateParameterIds();
            // Keeps the content ids that are among the template's parameters and not in its
            // non-controlled list; e.g. with all four present and one already released, three are
            // returned.
            return ParametrosQueFijanContenido
                .Select(b => new ElementId(b))
                .Where(id => controlados.Contains(id) && !libres.Contains(id))
                .ToList();
        }

        // ── Apariencia profesional (estilo de Revit) ─────────────
        // Se usan exclusivamente TableCellStyle + anchos de columna nativos de Revit.

        /// <summary>
        /// Aspecto profesional con estilo nativo de Revit:
        ///  - Oculta las columnas sin ningún valor.
        ///  - Regenera para que la cabecera y los anchos lean valores reales.
        ///  - Cabecera con título, pares de datos y logo.
        ///  - Anchos por columna con GridColumnWidth, en pies.
        /// </summary>
        private void ApplyProfessionalAppearance(ViewSchedule schedule, ScheduleConfig config)
        {
            // Hiding empty columns changes which body columns exist, and the regeneration makes
            // that visible in the table data before the header and widths are laid out. Each step
            // catches its own errors, and the outer catch logs anything else as a partial
            // appearance.
            try
            {
                OcultarColumnasVacias(schedule);
                try { _doc.Regenerate(); } catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.ApplyProfessionalAppearance", ex); }
                ApplyHeader(schedule.GetTableData(), config);
                ApplyColumnWidths(schedule);
            }
            catch (Exception ex)
            {
                _logger.Warning("Apariencia parcial: " + ex.Message);
            }
        }

        /// <summary>
        /// Oculta las columnas visibles sin ningún valor en el cuerpo, siempre que queden
        /// al menos dos columnas con datos. Las que ya estaban ocultas no se tocan.
        /// </summary>
        private void OcultarColumnasVacias(ViewSchedule schedule)
        {
            // Only visible columns are examined, and the body column index advances only for them,
            // because hidden fields have no body column; cell positions are thus matched to fields
            // by display order.
            try
            {
                ScheduleDefinition def = schedule.Definition;
                IList<ScheduleFieldId> orden = def.GetFieldOrder();
                TableSectionData? cuerpo = schedule.GetTableData()?.GetSectionData(SectionType.Body);
                int filas = cuerpo?.NumberOfRows ?? 0;
                if (filas == 0) return;

                var visibles = new List<(ScheduleField field, bool conValor)>();
                int col = 0;
                foreach (ScheduleFieldId fid in orden)
                {
                    ScheduleField? field = null;
                    try { field = def.GetField(fid); } catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.OcultarColumnasVacias", ex); }
                    if (field == null) continue;

                    bool yaOculta = false;
                    try { yaOculta = field.IsHidden; } catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.OcultarColumnasVacias", ex); }
                    if (yaOculta) continue;               // el usuario ya decidió: no se toca

                    bool conValor = false;
                    // Row 0 of the body holds the column headings, so the scan starts at 1 and
                    // stops at the first non-blank cell; a column blank in every data row counts
                    // as empty even though its heading has text.
                    for (int r = 1; r < filas && !conValor; r++)
                    {
                        try
                        {
                            string texto = schedule.GetCellText(SectionType.Body, r, col);
                            if (!string.IsNullOrWhiteSpace(texto)) conValor = true;
                        }
                        catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.OcultarColumnasVacias", ex); }
                    }
                    visibles.Add((field, conValor));
                    col++;
                }

                // At least two columns with data must remain; e.g. four visible columns with data
                // in two hide the other two, while data in only one hides nothing.
                int conDatos = visibles.Count(v => v.conValor);
                if (conDatos < 2) return;
                foreach (var (f, _) in visibles.Where(v => !v.conValor))
                {
                    TrySet(() => f.IsHidden = true);
                    _logger.Info("Columna vacía ocultada: '" + f.ColumnHeading + "'");
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("Ocultar columnas vacías: " + ex.Message);
            }
        }

        /// <summary>
        /// Cabecera de la tabla: título a todo lo ancho, cuatro filas de pares
        /// etiqueta/valor a izquierda y derecha y, si cabe, el logo o el nombre de la empresa.
        /// </summary>
        private void ApplyHeader(TableData? tableData, ScheduleConfig config)
        {
            try
            {
                // Returns when there is no header section or it has no rows.
                TableSectionData? s = tableData?.GetSectionData(SectionType.Header);
                if (s == null || s.NumberOfRows == 0) return;

                string nombreProyecto = string.Empty;
                try { nombreProyecto = _doc.Title ?? string.Empty; } catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.ApplyHeader", ex); }
                // Header content comes from EncabezadoBuilder using the config, the document title
                // (empty if unreadable) and the level's index, which stays -1 without a level
                // filter.
                EncabezadoHoja enc = EncabezadoBuilder.Desde(config, nombreProyecto, IndiceDeNivel(config.NivelFiltro));

                ElementId lineaBorde = ObtenerEstiloLineaBorde();
                bool conBorde = lineaBorde != null && lineaBorde != ElementId.InvalidElementId;

                // Same factory as in AplicarEstiloCuerpo, with the colors converted through
                // ToRevitColor.
                TableCellStyle CreateCellStyle(ColorRgb fondo, ColorRgb texto, bool bold, double pts, HorizontalAlignmentStyle alin)
                {
                    var style = new TableCellStyle();
                    var opt = new TableCellStyleOverrideOptions
                    {
                        BackgroundColor = true, FontColor = true, Bold = true,
                        FontSize = true, HorizontalAlignment = true, Font = true
                    };
                    if (conBorde)
                    {
                        opt.BorderTopLineStyle    = true;
                        opt.BorderBottomLineStyle = true;
                        opt.BorderLeftLineStyle   = true;
                        opt.BorderRightLineStyle  = true;
                    }
                    style.SetCellStyleOverrideOptions(opt);
                    if (conBorde)
                    {
                        style.BorderTopLineStyle    = lineaBorde;
                        style.BorderBottomLineStyle = lineaBorde;
                        style.BorderLeftLineStyle   = lineaBorde;
                        style.BorderRightLineStyle  = lineaBorde;
                    }
                    style.BackgroundColor = ToRevitColor(fondo);
                    style.TextColor = ToRevitColor(texto);
                    style.IsFontBold = bold;
                    style.TextSize = pts;
                    style.FontHorizontalAlignment = alin;
                    style.FontName = "Calibri";
                    return style;
                }

                // ancho is the number of header columns; e.g. a one-column header gets up to four
                // columns appended on the right, stopping at the first insertion Revit refuses.
                int firstCol = s.FirstColumnNumber;
                int lastCol  = s.LastColumnNumber;
                int ancho    = lastCol - firstCol + 1;

                // Se intenta llegar a cinco columnas: etiqueta y valor a cada lado y el logo.
                if (ancho < 5)
                {
                    for (int add = ancho; add < 5; add++)
                    {
                        bool ok = false;
                        try
                        {
                            if (s.CanInsertColumn(s.LastColumnNumber + 1))
                            {
                                s.InsertColumn(s.LastColumnNumber + 1);
                                ok = true;
                            }
                        }
                        catch (Exception ex) { _logger.Warning("InsertColumn header: " + ex.Message); }
                        if (!ok) break;
                    }
                    firstCol = s.FirstColumnNumber;
                    lastCol  = s.LastColumnNumber;
                    ancho    = lastCol - firstCol + 1;
                }

                // With a single column, for instance when no insertion was allowed,
                // EscribirEncabezadoPlano puts everything into that one cell.
                if (ancho < 2)   // sin sitio para pares: todo en una sola celda
                {
                    EscribirEncabezadoPlano(s, enc, firstCol, CreateCellStyle);
                    return;
                }

                // Siempre 5 filas: título + cuatro pares.
                while (s.NumberOfRows < 5)
                {
                    // The row count is compared before and after each insert, so a refused
                    // insertion ends the loop instead of repeating forever; the pair rows below
                    // are still written through TrySet, so writes to rows that don't exist only
                    // log.
                    int filasAntes = s.NumberOfRows;
                    TrySet(() => s.InsertRow(s.LastRowNumber + 1));
                    if (s.NumberOfRows == filasAntes) break;   // sin filas nuevas no se insiste
                }
                int f = s.FirstRowNumber;

                // Fila superior: título a todo lo ancho.
                for (int cc = firstCol; cc <= lastCol; cc++)
                {
                    int c = cc;
                    TrySet(() => s.SetCellStyle(f, c, CreateCellStyle(PaletaHoja.TituloFondo, PaletaHoja.TituloTexto, true, 11.0, HorizontalAlignmentStyle.Center)));
                }
                // The title row's cells are styled one by one, then merged across the full width,
                // and the text goes into the first merged cell.
                TrySet(() => s.MergeCells(new TableMergedCell(f, firstCol, f, lastCol)));
                TrySet(() => s.SetCellText(f, firstCol, enc.Titulo));
                // The title row is 8 mm high, converted to feet.
                TrySet(() => s.SetRowHeight(f, ConvertMmToFeet(8.0)));

                // Layout depends on width. Two columns hold the left label and value only, and
                // three merge the left value over columns two and three. Four add a right pair but
                // no logo. Five or more add the right pair and a logo in the fifth column, and
                // extra columns are used only by the title row. A value of -1 marks a column that
                // isn't used.
                int colEtiqIzq = firstCol;
                int colValIzq  = firstCol + 1;
                int colEtiqDer = ancho >= 4 ? firstCol + 2 : -1;
                int colValDer  = ancho >= 4 ? firstCol + 3 : -1;
                int colLogo    = ancho >= 5 ? firstCol + 4 : -1;

                // These are the last columns each value spans; e.g. with ancho 3 and firstCol 0,
                // colEtiqDer is -1, so finValIzq is 2 and the left value merges columns 1 and 2.
                int finValIzq = colEtiqDer > 0 ? colValIzq : lastCol;
                int finValDer = colLogo    > 0 ? colValDer  : lastCol;

                var izq = enc.ParesIzquierda;
                var der = enc.ParesDerecha;
                // Four pair rows sit under the title; each read and write is wrapped on its own,
                // so a missing pair or a refused merge loses only that cell.
                for (int i = 0; i < 4; i++)
                {
                    int q = f + 1 + i;

                    TrySet(() => s.SetCellText(q, colEtiqIzq, izq[i].Item1));
                    TrySet(() => s.SetCellStyle(q, colEtiqIzq, CreateCellStyle(PaletaHoja.EtiquetaFondo, PaletaHoja.EtiquetaTexto, true, 8.0, HorizontalAlignmentStyle.Center)));
                    if (finValIzq > colValIzq)
                        TrySet(() => s.MergeCells(new TableMergedCell(q, colValIzq, q, finValIzq)));
                    TrySet(() => s.SetCellText(q, colValIzq,  izq[i].Item2));
                    TrySet(() => s.SetCellStyle(q, colValIzq, CreateCellStyle(PaletaHoja.ValorFondo, PaletaHoja.ValorTexto, false, 8.0, HorizontalAlignmentStyle.Center)));

                    if (colEtiqDer > 0)
                    {
                        TrySet(() => s.SetCellText(q, colEtiqDer, der[i].Item1));
                        TrySet(() => s.SetCellStyle(q, colEtiqDer, CreateCellStyle(PaletaHoja.EtiquetaFondo, PaletaHoja.EtiquetaTexto, true, 8.0, HorizontalAlignmentStyle.Center)));

                        bool esAcento = i == 0;   // nivel/planta: el dato que distingue la tabla
                        ColorRgb fondo = esAcento ? enc.AcentoNivel : PaletaHoja.ValorFondo;
                        // The accent background takes the title text color when it is dark and the
                        // normal value color when EsClaro is true, so the text stays readable.
                        ColorRgb tinta = esAcento && !enc.AcentoNivel.EsClaro ? PaletaHoja.TituloTexto : PaletaHoja.ValorTexto;

                        if (finValDer > colValDer)
                            TrySet(() => s.MergeCells(new TableMergedCell(q, colValDer, q, finValDer)));
                        TrySet(() => s.SetCellText(q, colValDer,  der[i].Item2));
                        TrySet(() => s.SetCellStyle(q, colValDer, CreateCellStyle(fondo, tinta, esAcento, 8.0, HorizontalAlignmentStyle.Center)));
                    }

                    TrySet(() => s.SetRowHeight(q, ConvertMmToFeet(5.0)));   // 5 mm por fila de pares
                }

                // The logo cell spans rows f+1 to f+4 of its column, beside the four pair rows.
                if (colLogo > 0)
                {
                    int fIniLogo = f + 1;
                    int fFinLogo = f + 4;
                    TrySet(() => s.MergeCells(new TableMergedCell(fIniLogo, colLogo, fFinLogo, colLogo)));
                    TrySet(() => s.SetCellStyle(fIniLogo, colLogo, CreateCellStyle(PaletaHoja.ValorFondo, PaletaHoja.ValorTexto, true, 9.0, HorizontalAlignmentStyle.Center)));

                    bool logoInsertado = false;
                    // An image type found or imported from LogoPath goes into the merged cell;
                    // with no logo, or when any step fails, the company name is written there
                    // instead.
                    if (enc.TieneLogo)
                    {
                        try
                        {
                            ImageType? logoType = ObtenerOImportarLogo(enc.LogoPath!);
                            if (logoType != null)
                            {
                                s.InsertImage(fIniLogo, colLogo, logoType.Id);
                                logoInsertado = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Warning("Logo en la tabla: " + ex.Message);
                        }
                    }
                    if (!logoInsertado)
                        TrySet(() => s.SetCellText(fIniLogo, colLogo, enc.Empresa));
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("Encabezado de tabla: " + ex.Message);
            }
        }

        /// <summary>
        /// Respaldo a una sola celda: título y pares unidos por saltos de línea.
        /// Solo se usa con menos de dos columnas en la cabecera.
        /// </summary>
        private void EscribirEncabezadoPlano(TableSectionData section, EncabezadoHoja enc,
                                             int col, Func<ColorRgb, ColorRgb, bool, double,
                                             HorizontalAlignmentStyle, TableCellStyle> estilo)
        {
            // Pairs with an empty value are dropped; e.g. title "T", left ("A","1") and ("B",""),
            // right ("C","3") give "T\nA: 1\nC: 3".
            var lineas = new List<string> { enc.Titulo };
            foreach (var (e, v) in enc.ParesIzquierda) if (!string.IsNullOrEmpty(v)) lineas.Add(e + ": " + v);
            foreach (var (e, v) in enc.ParesDerecha)   if (!string.IsNullOrEmpty(v)) lineas.Add(e + ": " + v);
            TrySet(() => section.SetCellText(section.FirstRowNumber, col, string.Join("\n", lineas)));
            TrySet(() => section.SetCellStyle(section.FirstRowNumber, col,
                estilo(PaletaHoja.TituloFondo, PaletaHoja.TituloTexto, true, 9.0, HorizontalAlignmentStyle.Left)));
        }

        /// <summary>Índice del nivel en el modelo, para su color. <c>-1</c> si no se conoce.</summary>
        private int IndiceDeNivel(string? nombreNivel)
        {
            // Returns the position in the list FilteredCollectorHelper.GetLevels gives, compared
            // by name ignoring case; -1 for no name, no match or an error.
            if (string.IsNullOrWhiteSpace(nombreNivel)) return -1;
            try
            {
                var niveles = FilteredCollectorHelper.GetLevels(_doc);
                for (int i = 0; i < niveles.Count; i++)
                    if (string.Equals(niveles[i].Name, nombreNivel, StringComparison.OrdinalIgnoreCase)) return i;
            }
            catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.IndiceDeNivel", ex); }
            return -1;
        }

        /// <summary>
        /// Picks the first subcategory of the Lines category that yields a projection graphics
        /// style, in the order SubCategories enumerates them; InvalidElementId when none, which
        /// turns borders off in both style factories.
        /// </summary>
        private ElementId ObtenerEstiloLineaBorde()
        {
            try
            {
                var globalSub = Autodesk.Revit.DB.Category.GetCategory(_doc,
                    BuiltInCategory.OST_Lines);
                if (globalSub != null)
                {
                    foreach (Autodesk.Revit.DB.Category sub in globalSub.SubCategories)
                    {
                        try
                        {
                            var style = sub.GetGraphicsStyle(
                                GraphicsStyleType.Projection);
                            if (style != null) return style.Id;
                        }
                        catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.ObtenerEstiloLineaBorde", ex); }
                    }
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.ObtenerEstiloLineaBorde", ex); }
            return ElementId.InvalidElementId;
        }

        /// <summary>Busca en el proyecto un ImageType con el mismo nombre de archivo; si no, lo importa.</summary>
        private ImageType? ObtenerOImportarLogo(string ruta)
        {
            try
            {
                // Reuse is decided by file name only, ignoring folder and case, so a logo.png from
                // another folder reuses the image already in the project; a type whose Path can't
                // be read never matches.
                string nombre = Path.GetFileName(ruta);
                ImageType? existente = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ImageType))
                    .Cast<ImageType>()
                    .FirstOrDefault(t =>
                    {
                        try { return string.Equals(Path.GetFileName(t.Path), nombre, StringComparison.OrdinalIgnoreCase); }
                        catch { return false; }
                    });
                if (existente != null) return existente;

                // Otherwise a new image type is created from the path with ImageTypeSource.Link;
                // any failure returns null, and the caller writes the company name.
                var opts = new ImageTypeOptions(ruta, false, ImageTypeSource.Link);
                return ImageType.Create(_doc, opts);
            }
            catch (Exception ex)
            {
                _logger.Warning("No se pudo importar el logo '" + ruta + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Ancho por columna según los caracteres de su cabecera y de sus valores
        /// (hasta 60 filas), entre 16 y 140 mm, puesto en pies.
        /// </summary>
        private void ApplyColumnWidths(ViewSchedule schedule)
        {
            try
            {
                // Width per visible column is clamp(characters × 1.9 + 4, 16, 140) mm, where
                // characters is the longest of the heading and the first 60 body cells. Example:
                // 10 characters give 23 mm ≈ 0.0755 ft. 3 give 9.7, raised to 16. 80 give 156, cut
                // to 140.
                ScheduleDefinition def = schedule.Definition;
                IList<ScheduleFieldId> order = def.GetFieldOrder();
                TableSectionData? cuerpo = schedule.GetTableData()?.GetSectionData(SectionType.Body);
                // acotar el escaneo: con 60 filas basta para medir anchos
                int filasMedicion = Math.Min(cuerpo?.NumberOfRows ?? 0, 60);

                // col advances only for visible fields, matching the body columns left after empty
                // ones were hidden; the scan starts at row 0, so the heading row counts too.
                int col = 0;
                double totalMm = 0;
                foreach (ScheduleFieldId fid in order)
                {
                    ScheduleField? f = null;
                    try { f = def.GetField(fid); } catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.ApplyColumnWidths", ex); }
                    if (f == null) continue;
                    bool ocu = false;
                    try { ocu = f.IsHidden; } catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.ApplyColumnWidths", ex); }
                    if (ocu) continue;

                    int maxLen = 0;
                    // ColumnHeading is preferred; GetName() is used only when the heading is null.
                    try { maxLen = (f.ColumnHeading ?? f.GetName() ?? "").Trim().Length; }
                    catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.ApplyColumnWidths", ex); }

                    for (int r = 0; r < filasMedicion; r++)
                    {
                        try
                        {
                            string? text = schedule.GetCellText(SectionType.Body, r, col);
                            if (text != null && text.Trim().Length > maxLen)
                                maxLen = text.Trim().Length;
                        }
                        catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.ApplyColumnWidths", ex); }
                    }

                    // 16–140 mm según contenido
                    double mm = Math.Max(16.0, Math.Min(140.0, maxLen * 1.9 + 4.0));
                    ScheduleField fLocal = f;
                    TrySet(() => fLocal.GridColumnWidth = mm / MM_TO_FEET);
                    // totalMm sums the applied widths and is passed on as the body width the
                    // header must match.
                    totalMm += mm;
                    col++;
                }
                AlinearAnchosHeader(schedule, totalMm);
            }
            catch (Exception ex)
            {
                _logger.Warning("Anchos dinámicos: " + ex.Message);
            }
        }

        /// <summary>
        /// Reparte el ancho total entre las columnas de la cabecera: la primera (etiquetas)
        /// entre 26 y 45 mm y el resto a partes iguales.
        /// </summary>
        private void AlinearAnchosHeader(ViewSchedule schedule, double totalMm)
        {
            // Header columns are given the body's total width. Nothing changes with fewer than two
            // header columns or under 60 mm. Example: 200 mm over 5 columns gives a first column
            // of 44 mm (22 % of 200) and 39 mm for each other, summing to 200. For 100 mm, 22 is
            // raised to 26 and the rest share 74.
            try
            {
                TableSectionData? h = schedule.GetTableData()?.GetSectionData(SectionType.Header);
                if (h == null) return;
                int first = h.FirstColumnNumber;
                int last  = h.LastColumnNumber;
                int n = last - first + 1;
                if (n < 2 || totalMm < 60) return;

                double colEtiqueta = Math.Max(26.0, Math.Min(45.0, totalMm * 0.22));
                double resto = (totalMm - colEtiqueta) / (n - 1);

                TrySet(() => h.SetColumnWidth(first, colEtiqueta / MM_TO_FEET));
                for (int c = first + 1; c <= last; c++)
                {
                    int cc = c;
                    double w = resto;
                    TrySet(() => h.SetColumnWidth(cc, w / MM_TO_FEET));
                }
            }
            catch (Exception ex) { _logger.Warning("Anchos de header: " + ex.Message); }
        }

        /// <summary>
        /// Any value other than Centro or Derecha gives Left.
        /// </summary>
        private static ScheduleHorizontalAlignment AlineacionDe(AlineacionTipo tipo)
        {
            switch (tipo)
            {
                case AlineacionTipo.Centro:    return ScheduleHorizontalAlignment.Center;
                case AlineacionTipo.Derecha:   return ScheduleHorizontalAlignment.Right;
                default:                       return ScheduleHorizontalAlignment.Left;
            }
        }

        /// <summary>
        /// Case-insensitive substring test on the Revit name; e.g. "Nivel base" and "Top
        /// Constraint" count as level fields, "Piso" does not.
        /// </summary>
        private static bool IsLevelField(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            if (lower.Contains("offset") || lower.Contains("desfase")) return false;   // desfases: longitudes, no niveles
            return lower.Contains("level")  ||
                   lower.Contains("nivel")  ||
                   lower.Contains("constraint") ||
                   lower.Contains("restriccion");
        }

        /// <summary>Tablas que esta misma herramienta generó antes con ese nombre.</summary>
        private List<ViewSchedule> TablasAnteriores(string nombre, ElementId categoriaId)
        {
            // Matches non-template schedules of the same category whose name equals nombre, or
            // nombre plus SufijoResumenAnterior, ignoring case; on error the empty list means
            // nothing is replaced.
            try
            {
                // Nombre exacto (mismo nivel) y su resumen anterior, que iba como sufijo.
                return new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                    .Where(v => !v.IsTemplate
                             && v.Definition.CategoryId == categoriaId
                             && (string.Equals(v.Name, nombre, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(v.Name, nombre + SufijoResumenAnterior,
                                               StringComparison.OrdinalIgnoreCase)))
                    .ToList();
            }
            catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.TablasAnteriores", ex); return new List<ViewSchedule>(); }
        }

        /// <summary>
        /// Sustituye las tablas anteriores por la recién creada: borra las viejas, da su
        /// nombre a la nueva y la coloca en el mismo sitio de cada plano donde estaban.
        ///
        /// Devuelve <c>false</c> si la tabla anterior con ese nombre no se pudo borrar;
        /// entonces la nueva conserva su nombre único.
        /// </summary>
        private bool Reemplazar(List<ViewSchedule> anteriores, ViewSchedule nueva, string nombre)
        {
            // Each placement keeps sheet id, point and rotation. They are read before each Delete,
            // while still readable, and appended only after the delete succeeds. Only one
            // placement per sheet is kept, so if both old tables sat on one sheet, the first
            // collected position wins.
            var colocaciones = new List<(ElementId, XYZ, ViewportRotation)>();
            bool borradoOk = true;
            foreach (ViewSchedule anterior in anteriores)
            {
                try
                {
                    var en = new List<(ElementId, XYZ, ViewportRotation)>();
                    foreach (ScheduleSheetInstance s in new FilteredElementCollector(_doc)
                                   .OfClass(typeof(ScheduleSheetInstance))
                                   .Cast<ScheduleSheetInstance>()
                                   .Where(i => i.ScheduleId == anterior.Id))
                    {
                        en.Add((s.OwnerViewId, s.Point, s.Rotation));
                    }

                    _doc.Delete(anterior.Id);
                    colocaciones.AddRange(en.Where(s =>
                        colocaciones.All(c => c.Item1 != s.Item1)));
                }
                catch (Exception ex)
                {
                    _logger.Warning("No se pudo reemplazar la tabla anterior '" + anterior.Name + "': " + ex.Message);
                    // Only a failed delete of the table with the exact name blocks the rename,
                    // since that name would still be taken; a suffixed table that can't be deleted
                    // is just logged.
                    if (string.Equals(anterior.Name, nombre, StringComparison.OrdinalIgnoreCase)) borradoOk = false;
                }
            }

            if (!borradoOk) return false;

            // Con el nombre ya liberado, la tabla nueva pasa a llamarse como las que
            // reemplaza y se coloca en cada plano donde estaban aquéllas.
            nueva.Name = nombre;
            // Each placement creates a new sheet instance at the old point, and rotation is set
            // only when it wasn't None; a placement that fails is logged and the others continue.
            foreach (var c in colocaciones)
            {
                try
                {
                    var colocada = ScheduleSheetInstance.Create(_doc, c.Item1, nueva.Id, c.Item2);
                    if (c.Item3 != ViewportRotation.None)
                        TrySet(() => colocada.Rotation = c.Item3);
                }
                catch (Exception ex)
                {
                    _logger.Warning("La tabla '" + nombre + "' no se pudo volver a colocar en un plano: " + ex.Message);
                }
            }

            _logger.Info("Tabla '" + nombre + "' reemplazada" +
                         (colocaciones.Count > 0 ? $" y recolocada en {colocaciones.Count} plano(s)." : "."));
            return true;
        }

        /// <summary>Nombre libre para la tabla: el base o «Nombre (n)» a partir de 2.</summary>
        private string GetUniqueScheduleName(string baseName)
        {
            // Collects every schedule name, templates included, ignoring case; if reading fails
            // the set stays empty and baseName is returned as is. Example: "Muros" and "Muros (2)"
            // taken gives "Muros (3)", the first free number from 2 up.
            var existentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var collector = new FilteredElementCollector(_doc))
                {
                    foreach (ViewSchedule v in collector.OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
                        existentes.Add(v.Name);
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.GetUniqueScheduleName", ex); }

            if (!existentes.Contains(baseName)) return baseName;
            int n = 2;
            while (existentes.Contains(string.Format("{0} ({1})", baseName, n))) n++;
            return string.Format("{0} ({1})", baseName, n);
        }

        /// <summary>
        /// Reads the body section's row count; 0 when there is no body or reading fails.
        /// </summary>
        private static int GetScheduleRowCount(ViewSchedule schedule)
        {
            try
            {
                TableSectionData? cuerpo = schedule.GetTableData()?.GetSectionData(SectionType.Body);
                return cuerpo?.NumberOfRows ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>Ejecuta la acción y registra el fallo sin propagarlo.</summary>
        private static void TrySet(System.Action action)
        {
            // Every exception is swallowed and logged under one fixed location name, so callers
            // can't tell whether the action ran; code that depends on the outcome checks it
            // afterwards, as ApplyHeader does with the row count.
            try { action(); }
            catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "ScheduleBuilderService.TrySet", ex); }
        }

        /// <summary>
        /// Mapa inglés → alternativas (ESP/sinónimos). Se consulta antes de la búsqueda
        /// parcial para no caer en falsos positivos.
        /// </summary>
        private static readonly Dictionary<string, List<string>> FallbackMap
            = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "Family and Type",    new List<string>{ "Familia y tipo", "Familia y Tipo", "Type" } },
            { "Familia y tipo",     new List<string>{ "Family and Type", "Type" } },

            { "Count",              new List<string>{ "Recuento", "Cantidad" } },
            { "Recuento",           new List<string>{ "Count", "Cantidad" } },

            { "Area",               new List<string>{ "Área", "Superficie" } },
            { "Área",               new List<string>{ "Area", "Superficie" } },
            { "Volume",             new List<string>{ "Volumen" } },
            { "Volumen",            new List<string>{ "Volume" } },
            { "Length",             new List<string>{ "Longitud", "Cut Length", "Longitud de corte",
                                                       "Column Length", "Total Bar Length", "Foundation Length",
                                                       "Largo", "Longitud de cimentación" } },
            { "Longitud",           new List<string>{ "Length", "Cut Length", "Longitud de corte" } },
            { "Cut Length",         new List<string>{ "Longitud de corte", "Length", "Longitud" } },
            { "Longitud de corte",  new List<string>{ "Cut Length", "Length", "Longitud" } },
            { "Column Length",      new List<string>{ "Longitud de columna", "Longitud del pilar", "Length", "Longitud" } },
            { "Longitud de columna",new List<string>{ "Column Length", "Length" } },
            { "Total Bar Length",   new List<string>{ "Longitud total de barra", "Length", "Longitud" } },
            { "Width",              new List<string>{ "Anchura", "Ancho", "Foundation Width", "Ancho de cimentacion", "Ancho de zapata" } },
            { "Anchura",            new List<string>{ "Width", "Ancho" } },
            { "Ancho",              new List<string>{ "Width", "Anchura" } },
            { "Height",             new List<string>{ "Altura", "Alto", "Unconnected Height" } },
            { "Altura",             new List<string>{ "Height", "Alto" } },
            { "Unconnected Height", new List<string>{ "Altura no conectada", "Altura sin conexión", "Height" } },
            { "Thickness",          new List<string>{ "Espesor", "Grosor", "Foundation Thickness", "Espesor de cimiento", "Espesor de cimentación" } },
            { "Espesor",            new List<string>{ "Thickness", "Grosor" } },

            { "Level",              new List<string>{ "Nivel" } },
            { "Nivel",              new List<string>{ "Level" } },
            { "Base Level",         new List<string>{ "Nivel base", "Nivel Base" } },
            { "Nivel base",         new List<string>{ "Base Level", "Nivel Base" } },
            { "Top Level",          new List<string>{ "Nivel superior", "Nivel Superior" } },
            { "Nivel superior",     new List<string>{ "Top Level", "Nivel Superior" } },
            { "Reference Level",    new List<string>{ "Nivel de referencia", "Nivel de Referencia" } },
            { "Nivel de referencia",new List<string>{ "Reference Level" } },
            { "Base Constraint",    new List<string>{ "Restriccion de base", "Restriccion de Base" } },
            { "Restricción de base", new List<string>{ "Base Constraint" } },
            { "Top Constraint",     new List<string>{ "Restricción superior", "Restricción Superior" } },
            { "Restricción superior", new List<string>{ "Top Constraint" } },

            { "Perimeter",          new List<string>{ "Perímetro", "Perimetro" } },
            { "Perímetro",          new List<string>{ "Perimeter" } },
            { "Mark",               new List<string>{ "Marca" } },
            { "Marca",              new List<string>{ "Mark" } },
            { "Comments",           new List<string>{ "Comentarios" } },
            { "Comentarios",        new List<string>{ "Comments" } },

            { "Structural Material", new List<string>{ "Material estructural", "Material Estructural" } },
            { "Material estructural", new List<string>{ "Structural Material" } },
            { "Structural Usage",    new List<string>{ "Uso estructural", "Uso Estructural" } },
            { "Uso estructural",     new List<string>{ "Structural Usage" } },
            { "Size",                new List<string>{ "Tamaño" } },
            { "Tamaño",              new List<string>{ "Size" } },
            { "System Type",         new List<string>{ "Tipo de sistema", "Tipo de Sistema" } },

            { "Rebar Bar Type",      new List<string>{ "Tipo de barra de armadura", "Tipo de Barra" } },
            { "Bar Diameter",        new List<string>{ "Diámetro de barra", "Diametro" } },
            { "Major Wire Diameter", new List<string>{ "Diámetro de barras principales" } },
            { "Minor Wire Diameter", new List<string>{ "Diámetro de barras secundarias" } },
            { "Major Wire Spacing",  new List<string>{ "Espaciado principal", "Espaciado Mayor" } },
            { "Minor Wire Spacing",  new List<string>{ "Espaciado secundario", "Espaciado Menor" } },

            { "Host Mark",           new List<string>{ "Marca del anfitrion", "Elemento Anfitrión" } },
            { "Partition",           new List<string>{ "Partición", "Grupo" } },
            { "Slope",               new List<string>{ "Pendiente" } },
            { "Pendiente",           new List<string>{ "Slope" } },
            { "Span",                new List<string>{ "Luz", "Longitud de luz" } },

            { "Column Location Mark", new List<string>{ "Marca de posición de columna", "Mark" } },
            { "Actual Tread Depth",   new List<string>{ "Profundidad real de huella", "Huella Real" } },
            { "Actual Riser Height",  new List<string>{ "Altura real de contrahuella", "Contrahuella Real" } },
            { "Actual Number of Risers", new List<string>{ "Número real de contrahuellas", "Nú Contrahuellas" } },
            { "Height Offset From Level", new List<string>{ "Desfase de altura desde nivel", "Desfase de Nivel" } },
            { "Base Offset",          new List<string>{ "Desfase de base", "Desfase Base" } },
            { "Top Offset",           new List<string>{ "Desfase superior", "Desfase Superior" } },
            { "Start Level Offset",   new List<string>{ "Desfase del nivel de inicio", "Desfase Inicio" } },
            { "End Level Offset",     new List<string>{ "Desfase del nivel de fin", "Desfase Fin" } },
            { "Elevation at Bottom",  new List<string>{ "Elevación en la parte inferior", "Elevacion Fondo" } },
            { "Elevation at Top",     new List<string>{ "Elevación en la parte superior", "Elevacion Cima" } },
            { "Offset at Bottom",     new List<string>{ "Desfase en la parte inferior", "Desfase Fondo" } },
            { "Offset at Top",        new List<string>{ "Desfase en la parte superior", "Desfase Cima" } },
            { "Base Elevation",       new List<string>{ "Elevación de base", "Cota de base" } },
            { "Top Elevation",        new List<string>{ "Elevación superior", "Cota superior" } },
            { "Base Offset from Level", new List<string>{ "Desfase de base desde nivel", "Desfase Base" } },
            { "Top Offset from Level",  new List<string>{ "Desfase superior desde nivel", "Desfase Superior" } },
            { "Base Constraint Level",  new List<string>{ "Nivel de restricción de base", "Nivel Base" } },
            { "Top Constraint Level",   new List<string>{ "Nivel de restricción superior", "Nivel Superior" } },
        };

        /// <summary>
        /// Nombres de campo frecuentes (ES/EN) y sus parámetros nativos, probados en orden.
        /// Se consulta antes que la búsqueda por nombre.
        /// </summary>
        private static readonly Dictionary<string, BuiltInParameter[]> KnownBuiltins
            = new Dictionary<string, BuiltInParameter[]>(StringComparer.OrdinalIgnoreCase)
        {
            // Magnitudes base
            { "Volume",   new[] { BuiltInParameter.HOST_VOLUME_COMPUTED, (BuiltInParameter)(-1018503) } },
            { "Volumen",  new[] { BuiltInParameter.HOST_VOLUME_COMPUTED, (BuiltInParameter)(-1018503) } },
            { "Area",     new[] { BuiltInParameter.HOST_AREA_COMPUTED } },
            { "Área",     new[] { BuiltInParameter.HOST_AREA_COMPUTED } },
            { "Superficie", new[] { BuiltInParameter.HOST_AREA_COMPUTED } },
            { "Perimeter", new[] { (BuiltInParameter)(-1001953) } },
            { "Perímetro", new[] { (BuiltInParameter)(-1001953) } },
            { "Mark",     new[] { BuiltInParameter.ALL_MODEL_MARK } },
            { "Marca",    new[] { BuiltInParameter.ALL_MODEL_MARK } },
            { "Comments", new[] { BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS } },
            { "Comentarios", new[] { BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS } },

            // Identidad
            { "Family and Type", new[] { BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM } },
            { "Familia y tipo",  new[] { BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM } },
            { "Type",            new[] { BuiltInParameter.ELEM_TYPE_PARAM } },
            { "Tipo",            new[] { BuiltInParameter.ELEM_TYPE_PARAM } },
            { "Family",          new[] { BuiltInParameter.ELEM_FAMILY_PARAM } },
            { "Familia",         new[] { BuiltInParameter.ELEM_FAMILY_PARAM } },

            // Ubicación vertical
            { "Level",   new[] { (BuiltInParameter)(-1001352), (BuiltInParameter)(-1002062), (BuiltInParameter)(-1001383), (BuiltInParameter)(-1001952), BuiltInParameter.WALL_BASE_CONSTRAINT } },
            { "Nivel",   new[] { (BuiltInParameter)(-1001352), (BuiltInParameter)(-1002062), (BuiltInParameter)(-1001383), (BuiltInParameter)(-1001952), BuiltInParameter.WALL_BASE_CONSTRAINT } },

            // Dimensiones
            { "Length",   new[] { BuiltInParameter.CURVE_ELEM_LENGTH, (BuiltInParameter)(-1001375) } },
            { "Longitud", new[] { BuiltInParameter.CURVE_ELEM_LENGTH, (BuiltInParameter)(-1001375) } },
            { "Width",   new[] { BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.FAMILY_WIDTH_PARAM, (BuiltInParameter)(-1114101) } },
            { "Ancho",   new[] { BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.FAMILY_WIDTH_PARAM, (BuiltInParameter)(-1114101) } },
            { "Height",  new[] { BuiltInParameter.FAMILY_HEIGHT_PARAM, BuiltInParameter.FAMILY_HEIGHT_PARAM, BuiltInParameter.WALL_USER_HEIGHT_PARAM, BuiltInParameter.FAMILY_HEIGHT_PARAM, (BuiltInParameter)(-1114102) } },
            { "Altura",  new[] { BuiltInParameter.FAMILY_HEIGHT_PARAM, BuiltInParameter.FAMILY_HEIGHT_PARAM, BuiltInParameter.WALL_USER_HEIGHT_PARAM, BuiltInParameter.FAMILY_HEIGHT_PARAM } },
            { "Thickness", new[] { (BuiltInParameter)(-1001900), (BuiltInParameter)(-1001000) } },
            { "Espesor", new[] { (BuiltInParameter)(-1001900), (BuiltInParameter)(-1001000) } },

            // Restricciones y desfases verticales
            { "Base Constraint", new[] { BuiltInParameter.WALL_BASE_CONSTRAINT } },
            { "Top Constraint",  new[] { BuiltInParameter.WALL_HEIGHT_TYPE } },
            { "Base Offset",     new[] { BuiltInParameter.WALL_BASE_OFFSET } },
            { "Top Offset",      new[] { BuiltInParameter.WALL_TOP_OFFSET } },
            { "Base Level",      new[] { BuiltInParameter.FAMILY_BASE_LEVEL_PARAM } },
            { "Top Level",       new[] { BuiltInParameter.FAMILY_TOP_LEVEL_PARAM } },
            { "Reference Level",  new[] { (BuiltInParameter)(-1001383) } },
            { "Height Offset From Level",     new[] { (BuiltInParameter)(-1001951) } },
            { "Start Level Offset",            new[] { (BuiltInParameter)(-1001571) } },
            { "End Level Offset",              new[] { (BuiltInParameter)(-1001572) } },
            { "Elevation at Bottom",    new[] { (BuiltInParameter)(-1001561) } },

            // Longitud de corte y marcas de posición
            { "Cut Length",        new[] { (BuiltInParameter)(-1001384) } },
            { "Column Location Mark", new[] { (BuiltInParameter)(-1002563) } },

            // Estructura
            { "Structural Usage",   new[] { (BuiltInParameter)(-1001381), (BuiltInParameter)(-1001119) } },
            { "Structural",         new[] { (BuiltInParameter)(-1001954), (BuiltInParameter)(-1001596) } },

            // MEP / sistemas y armaduras
            { "System Classification", new[] { (BuiltInParameter)(-1140325) } },
            { "Bar Diameter",     new[] { (BuiltInParameter)(-1017000) } },
            { "Total Bar Length", new[] { (BuiltInParameter)(-1017005) } },
            { "Host Mark",        new[] { (BuiltInParameter)(-1154619) } },
            { "Partition",       new[] { (BuiltInParameter)(-1154614) } },

            // Escaleras
            { "Actual Number of Risers", new[] { (BuiltInParameter)(-1007246) } },
            { "Actual Riser Height", new[] { (BuiltInParameter)(-1007206) } },
            { "Actual Tread Depth",  new[] { (BuiltInParameter)(-1007250) } },

            // Tamaños, sistemas y pendientes
            { "Size", new[] { (BuiltInParameter)(-1114240) } },
            { "System Type",        new[] { (BuiltInParameter)(-1140334) } },
            { "Slope",        new[] { (BuiltInParameter)(-1140256), (BuiltInParameter)(-1006016) } },
        };

        /// <summary>Parámetros de plantilla que fijan el contenido de la tabla.</summary>
        private static readonly BuiltInParameter[] ParametrosQueFijanContenido =
        {
            (BuiltInParameter)(-1007800),
            (BuiltInParameter)(-1007801),
            (BuiltInParameter)(-1007803),
            (BuiltInParameter)(-1007804)
        };
    }
}
