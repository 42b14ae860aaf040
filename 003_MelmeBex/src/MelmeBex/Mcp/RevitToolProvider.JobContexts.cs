/*
 * Builds element schedules, runs batches of tool calls, reports user-script outcomes, copies
 * drafting, legend and schedule views between documents and measures clearance inside rooms, using
 * small nested helper classes that hold each job's state. BuildSchedule resolves the requested
 * fields first and keys them by the caller's names, so the sort and filter steps that follow can
 * look them up. The batch, script and copy contexts each do their work and then write one JSON
 * object through a Utf8JsonWriter. Several contexts store a delegate field on first use and reuse
 * it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace MelmeBex.Mcp
{
    public sealed partial class RevitToolProvider : IToolProvider
    {
        private sealed partial class ElementExportOptions
        {
            /// <summary>
            /// Fields are resolved before sorting and filtering, because both only accept fields
            /// already added to the table. Every problem goes into errores and the build carries
            /// on, so one bad field, sort key or filter never stops the schedule from being
            /// created.
            /// </summary>
            internal void BuildSchedule()
            {
                ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, cat.Id);
                ScheduleDefinition definition = schedule.Definition;
                IList<SchedulableField> disponibles = definition.GetSchedulableFields();
                var agregados = new Dictionary<string, ScheduleField>(StringComparer.OrdinalIgnoreCase);
                // An exact case-insensitive name match wins; only when none exists is the first
                // field whose name contains the request used. So "Area" takes a field named "Area"
                // if there is one, and otherwise the first field in Revit's list whose name
                // contains "Area".
                foreach (string campo in campos)
                {
                    var matcher = new ScheduleFieldMatcher { Owner = this, FieldName = campo };
                    SchedulableField encontrado = disponibles.FirstOrDefault(matcher.MatchesExactName) ?? disponibles.FirstOrDefault(matcher.ContainsName);
                    // The dictionary is keyed by the requested text, not by Revit's field name, so
                    // sort_by and filters must repeat the names exactly as given in the field list
                    // (case aside). A repeated name is looked up again and the dictionary keeps
                    // the later field.
                    if (encontrado == null) errores.Add("campo no disponible: " + matcher.FieldName);
                    else agregados[matcher.FieldName] = definition.AddField(encontrado);
                }
                if (Spec.TryGetProperty("sort_by", out JsonElement orden) && orden.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in orden.EnumerateArray())
                    {
                        // A JSON null gives an empty name, which is then reported as missing. A
                        // number or object makes GetString throw instead.
                        string nombreCampo = item.GetString() ?? string.Empty;
                        if (agregados.TryGetValue(nombreCampo, out ScheduleField campoTabla)) definition.AddSortGroupField(new ScheduleSortGroupField(campoTabla.FieldId));
                        else errores.Add("orden: el campo " + nombreCampo + " no está en la tabla");
                    }
                }
                if (Spec.TryGetProperty("filters", out JsonElement filtros) && filtros.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement filtro in filtros.EnumerateArray())
                    {
                        string nombreCampo = Args.Texto(filtro, "field") ?? string.Empty;
                        if (!agregados.TryGetValue(nombreCampo, out ScheduleField campoTabla))
                        {
                            errores.Add("filtro: el campo " + nombreCampo + " no está en la tabla");
                            continue;
                        }
                        // A missing operator, or any text not matched below, becomes Equal, so a
                        // misspelt "greater_than" filters for equality without an error.
                        string operador = (Args.Texto(filtro, "operator") ?? "equal").ToLowerInvariant();
                        ScheduleFilterType tipo;
                        switch (operador)
                        {
                            case "not_equal":
                                tipo = ScheduleFilterType.NotEqual;
                                break;
                            case "contains":
                                tipo = ScheduleFilterType.Contains;
                                break;
                            case "greater":
                                tipo = ScheduleFilterType.GreaterThan;
                                break;
                            case "less":
                                tipo = ScheduleFilterType.LessThan;
                                break;
                            default:
                                tipo = ScheduleFilterType.Equal;
                                break;
                        }
                        // The value always goes to Revit as a string, even for the greater and
                        // less comparisons.
                        definition.AddFilter(new ScheduleFilter(campoTabla.FieldId, tipo, Args.Texto(filtro, "value") ?? string.Empty));
                    }
                }
                // Itemizing is only touched when the spec set it; otherwise the schedule keeps
                // Revit's default.
                if (detallar.HasValue) definition.IsItemized = detallar.Value;
                // The delegate is stored on first use so later calls reuse it. NombreUnico
                // receives the requested name together with this existence test.
                if (!string.IsNullOrWhiteSpace(nombre)) schedule.Name = NombreUnico(NameExistsPredicate ?? (NameExistsPredicate = NameExists), nombre);
                // Id and final are read after the rename, so WriteName reports the name the
                // schedule actually ended up with.
                id = Id(schedule);
                final = schedule.Name;
            }

            /// <summary>
            /// Exact, case-sensitive comparison over every view in the document, schedules
            /// included.
            /// </summary>
            internal bool NameExists(string n) => new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Any(x => x.Name == n);

            internal void WriteName(Utf8JsonWriter w) => w.WriteString("name", final);
        }

        /// <summary>
        /// Holds the requested name so the exact and contains tests can be passed to FirstOrDefault
        /// as method groups. Both tests ignore case and read names through the owner's document.
        /// </summary>
        private sealed class ScheduleFieldMatcher
        {
            public string FieldName;
            public ElementExportOptions Owner;

            internal bool MatchesExactName(SchedulableField f) => string.Equals(f.GetName(Owner.doc), FieldName, StringComparison.OrdinalIgnoreCase);

            internal bool ContainsName(SchedulableField f) => f.GetName(Owner.doc).IndexOf(FieldName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Measures free space from a point toward the target point mira, using the rayo
        /// intersector, and tests whether a point lies in the room ambiente at the level piso.
        /// </summary>
        private sealed class RoomProbe
        {
            public XYZ mira;
            public ReferenceIntersector rayo;
            public Room ambiente;
            public double piso;

            /// <summary>
            /// Five horizontal rays fan out around the direction to mira: the direction is rotated
            /// about the vertical axis by -35, -17, 0, 17 and 35 degrees, with Z kept. The nearest
            /// hit among them is the clearance. A ray that hits nothing counts as 50, and the
            /// result never exceeds the straight distance to mira. For example, hits at 3.2 and 4.0
            /// with mira 2.5 away give 2.5.
            /// </summary>
            internal double MeasureClearance(XYZ p)
            {
                XYZ direccion = (mira - p).Normalize();
                double minimo = double.MaxValue;
                foreach (double grados in new[] { -35d, -17d, 0d, 17d, 35d })
                {
                    double radianes = grados * Math.PI / 180d;
                    double cos = Math.Cos(radianes);
                    double sin = Math.Sin(radianes);
                    // Standard 2D rotation of X and Y; at 0 degrees cos is 1 and sin is 0, so the
                    // direction is unchanged.
                    var girada = new XYZ(direccion.X * cos - direccion.Y * sin, direccion.X * sin + direccion.Y * cos, direccion.Z);
                    ReferenceWithContext impacto = rayo.FindNearest(p, girada);
                    minimo = Math.Min(minimo, impacto?.Proximity ?? 50d);
                }
                return Math.Min(minimo, p.DistanceTo(mira));
            }

            /// <summary>
            /// The room test uses p's X and Y but a height PiesPorMetro above piso, so the result
            /// does not depend on p's own Z.
            /// </summary>
            internal bool IsInsideRoom(XYZ p) => ambiente.IsPointInRoom(new XYZ(p.X, p.Y, piso + PiesPorMetro));
        }

        private sealed class BatchRunContext
        {
            public JsonElement lista;
            public RevitToolProvider Provider;
            public List<(string, bool, string)> resultados;
            public UIApplication app;
            public bool detener;
            public Stopwatch reloj;

            /// <summary>
            /// Calls run in list order, each one isolated by its own try. A failure is recorded and
            /// later calls still run unless detener is set, in which case the loop stops right
            /// after the first failure and the results gathered so far are kept.
            /// </summary>
            internal void RunAll()
            {
                foreach (JsonElement llamada in lista.EnumerateArray())
                {
                    string nombre = Args.Texto(llamada, "name") ?? string.Empty;
                    // A missing or non-object arguments value becomes an empty object, so each
                    // tool always receives an object.
                    JsonElement argumentos = llamada.TryGetProperty("arguments", out JsonElement dados) && dados.ValueKind == JsonValueKind.Object
                        ? dados
                        : JsonDocument.Parse("{}").RootElement;
                    try
                    {
                        var matcher = new ToolNameMatcher { nombre = nombre };
                        // The unknown-name check comes first, so the nested-batch refusal below
                        // only applies once the name is found in Todas.
                        ToolDefinition herramienta = Todas.FirstOrDefault(matcher.MatchesName) ?? throw new InvalidOperationException("herramienta desconocida: " + nombre);
                        if (nombre == "revit_run_batch") throw new InvalidOperationException("un lote no puede contener otro lote");
                        // A non-null reason from NoDisponible means the tool cannot run now; it is
                        // turned into an error for this call only.
                        string motivo = Provider.NoDisponible(herramienta);
                        if (motivo != null) throw new InvalidOperationException(motivo);
                        resultados.Add((nombre, true, Provider.Ejecutar(nombre, argumentos, app)));
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is kept, passed through
                        // McpPrivacidad.LimpiarError, never the exception itself.
                        resultados.Add((nombre, false, McpPrivacidad.LimpiarError(ex.Message)));
                        if (detener) break;
                    }
                }
            }

            internal void WriteResults(Utf8JsonWriter w)
            {
                w.WriteStartObject();
                // All() on an empty list is true, so an empty batch reports ok with a count of 0.
                w.WriteBoolean("ok", resultados.All(r => r.Item2));
                w.WriteNumber("count", resultados.Count);
                w.WriteNumber("elapsed_ms", reloj.ElapsedMilliseconds);
                w.WriteStartArray("results");
                foreach ((string nombre, bool ok, string texto) in resultados)
                {
                    w.WriteStartObject();
                    w.WriteString("name", nombre);
                    w.WriteBoolean("ok", ok);
                    // Successful output that EsJson accepts is embedded as a real JSON value
                    // rather than as a quoted string. Any other output is written as text under
                    // "result" on success or "error" on failure.
                    if (ok && EsJson(texto))
                    {
                        w.WritePropertyName("result");
                        using (JsonDocument parsed = JsonDocument.Parse(texto))
                        {
                            parsed.RootElement.WriteTo(w);
                        }
                    }
                    else w.WriteString(ok ? "result" : "error", texto);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
        }

        private sealed class ToolNameMatcher
        {
            public string nombre;

            /// <summary>
            /// Ordinal, case-sensitive comparison, so tool names must match exactly.
            /// </summary>
            internal bool MatchesName(ToolDefinition h) => h.Name == nombre;
        }

        private sealed class ScriptRunContext
        {
            public Microsoft.CodeAnalysis.SyntaxTree arbol;
            public int lineaInicio;
            public List<(int, string)> prohibidos;
            public object resultado;
            public MethodInfo metodo;
            public UIApplication app;
            public UIDocument uidoc;
            public Document doc;
            public JsonElement entrada;
            public string error;
            public bool transaccion;
            public List<string> registro;
            public List<string> avisos;
            public long msCompilar;
            public Stopwatch reloj;
            public Func<(int, string), string> ErrorFormatter;

            internal string LocationPrefix(int posicion)
            {
                int linea = arbol.GetLineSpan(new Microsoft.CodeAnalysis.Text.TextSpan(posicion, 0)).StartLinePosition.Line + 1 - lineaInicio + 1;
                return linea >= 1 ? "línea " + linea + ": " : "miembros: ";
            }

            internal string FormatDiagnostic(Microsoft.CodeAnalysis.Diagnostic d) => LocationPrefix(d.Location.SourceSpan.Start) + d.GetMessage(null);

            internal void WritePolicyFailure(Utf8JsonWriter w)
            {
                w.WriteStartObject();
                w.WriteBoolean("ok", false);
                w.WriteString("stage", "policy");
                // Only the first 20 blocked uses are listed; the formatter delegate is stored on
                // first use.
                ListaDeTextos(w, "errors", prohibidos.Take(20).Select(ErrorFormatter ?? (ErrorFormatter = FormatProhibited)).ToList());
                w.WriteString("note", "Los scripts solo pueden usar la API de Revit y .NET básico (System, System.Linq, System.Collections, System.Text, System.Text.Json, System.Globalization); archivos, red, procesos, registro, reflexión, hilos, eventos y la cinta están bloqueados. Para guardar datos use Guardar(nombre, texto).");
                w.WriteEndObject();
            }

            internal string FormatProhibited((int, string) p) => LocationPrefix(p.Item1) + "no se permite " + p.Item2;

            /// <summary>
            /// Calls the compiled static method with the application, UI document, document and
            /// input. Reflection wraps anything the script throws in TargetInvocationException, so
            /// the inner exception is rethrown with its original stack trace and the caller sees
            /// the script's own error. resultado is only set when the call returns.
            /// </summary>
            internal void Invoke2()
            {
                try
                {
                    resultado = metodo.Invoke(null, new object[] { app, uidoc, doc, entrada });
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }

            internal void WriteResult(Utf8JsonWriter w)
            {
                w.WriteStartObject();
                // The outcome depends only on error. When the run failed inside a transaction, the
                // note tells the caller the model was left unchanged.
                w.WriteBoolean("ok", error == null);
                if (error != null)
                {
                    w.WriteString("stage", "run");
                    w.WriteString("error", error);
                    if (transaccion) w.WriteString("note", "La transacción se deshizo: el modelo no cambió.");
                }
                else
                {
                    w.WritePropertyName("result");
                    EscribirValor(w, resultado, 0);
                }
                // Log and warnings appear only when non-empty and are capped at 5000 and 30
                // entries.
                if (registro.Count > 0) ListaDeTextos(w, "log", registro.Take(5000));
                if (avisos.Count > 0) ListaDeTextos(w, "warnings", avisos.Take(30));
                w.WriteNumber("compile_ms", msCompilar);
                w.WriteNumber("elapsed_ms", reloj.ElapsedMilliseconds);
                w.WriteEndObject();
            }
        }

        private sealed class CopyViewsContext
        {
            public Document destino;
            public List<long> ids;
            public List<string> errores;
            public Document src;
            public CopyPasteOptions opciones;
            public List<(long, long, string, string)> resultado;
            public List<string> avisos;
            public Func<ElementId, Element> ElementLookup;

            internal bool ViewNameExists(string n) => new FilteredElementCollector(destino).OfClass(typeof(View)).Cast<View>().Any(x => x.Name == n);

            /// <summary>
            /// Each source id is handed to UnoDelLote with a label naming it and the shared error
            /// list, so copies are tried one at a time.
            /// </summary>
            internal void CopyAll()
            {
                foreach (long idOrigen in ids)
                {
                    var copier = new ViewCopier { Job = this, idOrigen = idOrigen };
                    UnoDelLote(destino, "vista " + copier.idOrigen, errores, copier.CopyView);
                }
            }

            /// <summary>
            /// Resolves ids in the destination document; used to turn the ids returned by a copy
            /// into views.
            /// </summary>
            internal Element GetElementById(ElementId i) => destino.GetElement(i);

            internal void WriteResults(Utf8JsonWriter w)
            {
                w.WriteStartObject();
                // ok means at least one view was copied, even if others failed and appear under
                // errors.
                w.WriteBoolean("ok", resultado.Count > 0);
                w.WriteNumber("count", resultado.Count);
                w.WriteStartArray("views");
                foreach ((long origen, long nuevo, string nombre, string tipo) in resultado)
                {
                    w.WriteStartObject();
                    w.WriteNumber("source_id", origen);
                    w.WriteNumber("id", nuevo);
                    w.WriteString("name", nombre);
                    w.WriteString("type", tipo);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                if (errores.Count > 0) ListaDeTextos(w, "errors", errores);
                if (avisos.Count > 0) ListaDeTextos(w, "warnings", avisos.Take(20));
                w.WriteEndObject();
            }
        }

        private sealed class ViewCopier
        {
            public long idOrigen;
            public CopyViewsContext Job;

            /// <summary>
            /// A legend is made by duplicating an existing view in the destination, clearing that
            /// duplicate's own content and copying the source content into it view to view. A
            /// drafting view or schedule is first copied as a whole element between documents. Any
            /// other view type throws, and the surrounding batch step records the failure.
            /// </summary>
            internal void CopyView()
            {
                View origen = Job.src.GetElement(ElementIdConverter.ToElementId(idOrigen)) as View ?? throw new InvalidOperationException("no es una vista de " + Job.src.Title);
                View copia;
                if (origen.ViewType == ViewType.Legend)
                {
                    View plantilla = new FilteredElementCollector(Job.destino).OfClass(typeof(View)).Cast<View>().FirstOrDefault(DelegateCache2.Shared.IsNonTemplateDraftingView)
                        ?? throw new InvalidOperationException("el proyecto necesita al menos una leyenda para copiar leyendas");
                    // Plain duplication is used when allowed; otherwise the view is duplicated
                    // with its detailing, which the loop below removes.
                    ViewDuplicateOption opcion = plantilla.CanViewBeDuplicated(ViewDuplicateOption.Duplicate) ? ViewDuplicateOption.Duplicate : ViewDuplicateOption.WithDetailing;
                    copia = Job.destino.GetElement(plantilla.Duplicate(opcion)) as View ?? throw new InvalidOperationException("no se pudo crear la leyenda");
                    foreach (ElementId existente in ContenidoPropio(Job.destino, copia))
                    {
                        try
                        {
                            // Each element is deleted on its own and failures are ignored, so one
                            // element that cannot be removed does not stop the legend copy.
                            Job.destino.Delete(existente);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    copia.Scale = origen.Scale;
                    List<ElementId> contenido = ContenidoPropio(Job.src, origen);
                    if (contenido.Count > 0) ElementTransformUtils.CopyElements(origen, contenido, copia, Transform.Identity, Job.opciones);
                }
                else if (origen.ViewType == ViewType.DraftingView || origen is ViewSchedule)
                {
                    View copiada = null;
                    try
                    {
                        // The copy may return several ids; the first one that resolves to a View
                        // in the destination is taken.
                        ICollection<ElementId> copiados = ElementTransformUtils.CopyElements(Job.src, new List<ElementId> { origen.Id }, Job.destino, Transform.Identity, Job.opciones);
                        copiada = copiados.Select(Job.ElementLookup ?? (Job.ElementLookup = Job.GetElementById)).OfType<View>().FirstOrDefault();
                    }
                    catch (Exception) when (origen.ViewType == ViewType.DraftingView)
                    {
                        copiada = null;
                    }
                    if (copiada == null)
                    {
                        if (origen.ViewType != ViewType.DraftingView) throw new InvalidOperationException("Revit no copió la tabla");
                        // First throws if the destination has no family type that matches
                        // IsDraftingViewFamily. The rebuilt view gets the source scale and its
                        // content copied view to view.
                        ViewFamilyType tipoVista = new FilteredElementCollector(Job.destino).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(DelegateCache2.Shared.IsDraftingViewFamily);
                        copiada = ViewDrafting.Create(Job.destino, tipoVista.Id);
                        copiada.Scale = origen.Scale;
                        List<ElementId> contenido = ContenidoPropio(Job.src, origen);
                        if (contenido.Count > 0) ElementTransformUtils.CopyElements(origen, contenido, copiada, Transform.Identity, Job.opciones);
                    }
                    copia = copiada;
                }
                else throw new InvalidOperationException("solo se copian vistas de dibujo, leyendas y tablas (" + origen.ViewType + ")");

                // Renaming is skipped when the names already match, or when a schedule's new name
                // starts with the source name. For example, a schedule that arrives as "Puertas 2"
                // from "Puertas" keeps that name.
                if (copia.Name != origen.Name && (!(copia is ViewSchedule) || !copia.Name.StartsWith(origen.Name, StringComparison.Ordinal)))
                {
                    try
                    {
                        // A failed rename is ignored, so the copy stays with whatever name Revit
                        // gave it.
                        copia.Name = NombreUnico(Job.ViewNameExists, origen.Name);
                    }
                    catch (Exception)
                    {
                    }
                }
                // The result records the source id, the new id, the final name and the source view
                // type as text.
                Job.resultado.Add((idOrigen, Id(copia), copia.Name, origen.ViewType.ToString()));
            }
        }

        private sealed partial class ViewBoundsInfo
        {
            public View view;
            public Document doc;
            public Func<ElementId, BoundingBoxXYZ> BoundingBoxLookup;
        }
    }
}
