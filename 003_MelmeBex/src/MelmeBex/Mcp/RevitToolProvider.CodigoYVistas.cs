/*
 * Compiles caller-supplied C# into an in-memory assembly, screens it with a guard, then runs its
 * Run method, inside a Revit transaction unless told otherwise, and turns the returned object into
 * JSON with depth and size caps. Detail and view tool names are routed to their handlers, and
 * model points are converted to and from metre positions within a view. Other projects open in the
 * same session are found by title or path so that their views can be listed or copied into the
 * active document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using ClosedXML.Excel;

namespace MelmeBex.Mcp
{
    public sealed partial class RevitToolProvider : IToolProvider
    {
        // ---- La puerta de escape. ----------

        private string EjecutarCodigo(UIApplication app, UIDocument uidoc, Document doc, JsonElement a)
        {
            // Only code is required. The transaction flag defaults to true. The input is cloned so
            // it stays valid after the request's JsonDocument is gone, and a missing input becomes
            // a JSON null element.
            string codigo   = Args.Texto(a, "code") ?? throw new InvalidOperationException("Falta code.");
            string miembros = Args.Texto(a, "members");
            bool transaccion = Booleano(a, "transaction") ?? true;
            string etiquetaTransaccion = Args.Texto(a, "transaction_name") ?? "código";
            JsonElement entrada = a.TryGetProperty("input", out JsonElement e) ? e.Clone() : JsonDocument.Parse("null").RootElement.Clone();

            // The stopwatch starts before the script is wrapped, so compile_ms covers wrapping,
            // parsing, emitting and the guard check.
            Stopwatch reloj = Stopwatch.StartNew();
            // ArmarScript wraps the code and members into a full source text. The returned start
            // line feeds the diagnostic translation, and the spans are handed to the guard.
            string fuente = ArmarScript(codigo, miembros, out int lineaInicio, out List<Microsoft.CodeAnalysis.Text.TextSpan> areas);

            var arbol = CSharpSyntaxTree.ParseText(fuente, new CSharpParseOptions(LanguageVersion.Latest));
            // Each call gets a GUID-based assembly name, so scripts loaded repeatedly into the
            // same process never share an assembly name.
            CSharpCompilation compilacion = CSharpCompilation.Create(
                "McpScript_" + Guid.NewGuid().ToString("N"),
                new[] { arbol },
                ReferenciasDeCompilacion(),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));

            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                EmitResult result = compilacion.Emit(ms);
                // On failure, only error-severity diagnostics are kept, at most 20, mapped through
                // TraducirMensaje. They are returned under stage "compile" and nothing is loaded.
                if (!result.Success)
                {
                    List<string> errores = result.Diagnostics
                        .Where(d => d.Severity == DiagnosticSeverity.Error)
                        .Take(20).Select(d => TraducirMensaje(d, lineaInicio, fuente)).ToList();
                    return JsonOut.Escribir(w =>
                    {
                        w.WriteStartObject();
                        w.WriteBoolean("ok", false);
                        w.WriteString("stage", "compile");
                        ListaDeTextos(w, "errors", errores);
                        w.WriteEndObject();
                    });
                }
                // The bytes are copied out before the stream is disposed at the end of the using
                // block.
                bytes = ms.ToArray();
            }
            // The guard runs on a compilation that has already succeeded but before Assembly.Load.
            // Any single finding rejects the whole script and is both logged and returned.
            List<(int Linea, string Motivo)> prohibidos = McpGuardiaCodigo.Revisar(compilacion, arbol, areas);
            if (prohibidos.Count > 0)
            {
                // No se carga nada que se sepa que causa daño: ni compilado ni en ejecución.
                McpLog.Warn("revit_execute_code rechazado por la guardia: "
                            + string.Join("; ", prohibidos.Select(p => p.Motivo)));
                return JsonOut.Escribir(w => EscribirProhibidos(w, prohibidos, lineaInicio, fuente));
            }
            // Captured after the guard, so the compile figure includes the guard check.
            long msCompilar = reloj.ElapsedMilliseconds;

            // Every call loads a new assembly into the process. The generated source must provide
            // a type McpScript with a static __registro list and a Run method.
            Assembly asm = Assembly.Load(bytes);
            Type tipo = asm.GetType("McpScript") ?? throw new InvalidOperationException("No se generó el script.");
            // The log list is fetched before invocation. The same instance is passed to Run and
            // read afterwards, so anything the script adds ends up in the output.
            var registro    = (List<string>)tipo.GetField("__registro").GetValue(null);
            MethodInfo metodo = tipo.GetMethod("Run") ?? throw new InvalidOperationException("No se generó el método Run.");

            object resultado = null;
            List<string> avisos = new List<string>();
            string error = null;
            try
            {
                 // With a transaction, the warnings come from EnTransaccionConAvisos. Without one,
                 // avisos stays an empty list. Run receives app, uidoc, doc, the selection, the
                 // input and the log, in that order.
                 if (transaccion) avisos = EnTransaccionConAvisos(doc, etiquetaTransaccion, () =>
                    resultado = metodo.Invoke(null, new object[] { app, uidoc, doc, uidoc.Selection, entrada, registro }));
                else
                    resultado = metodo.Invoke(null, new object[] { app, uidoc, doc, uidoc.Selection, entrada, registro });
            }
            catch (Exception x)
            {
                // Reflection wraps the script's exception in TargetInvocationException. Unwrapping
                // it reports the script's own exception type and message.
                if (x is TargetInvocationException tie && tie.InnerException != null) x = tie.InnerException;
                // Up to three stack frames that mention McpScript are kept, to point at where in
                // the script it failed.
                IEnumerable<string> lineasScript = (x.StackTrace ?? string.Empty).Split('\n')
                    .Where(l => l.Contains("McpScript")).Take(3).Select(l => l.Trim());
                error = McpPrivacidad.LimpiarError(x.GetType().Name + ": " + x.Message
                    + (lineasScript.Any() ? " | " + string.Join(" | ", lineasScript) : string.Empty));
            }

            // Errors give ok=false with stage "run". Success gives the result, at most 500 log
            // entries each passed through LimpiarError, and the warnings. Both shapes carry the
            // timing fields.
            return JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                if (error != null)
                {
                    w.WriteBoolean("ok", false);
                    w.WriteString("stage", "run");
                    EscribirTraza(w, error);
                }
                else
                {
                    w.WriteBoolean("ok", true);
                    w.WritePropertyName("result");   EscribirValor(w, resultado, 0);
                    w.WriteStartArray("log");
                    foreach (string l in registro.Take(500)) w.WriteStringValue(McpPrivacidad.LimpiarError(l));
                    w.WriteEndArray();
                    ListaDeTextos(w, "warnings", avisos);
                }
                // run_ms is total elapsed minus the compile figure. Because it is read inside the
                // writer, it also includes writing the result and log. For example, 250 ms total
                // with 180 ms compile gives run_ms 70.
                double mscmp = reloj.ElapsedMilliseconds - msCompilar, mscomp = msCompilar; w.WriteNumber("compile_ms", mscomp); w.WriteNumber("run_ms", mscmp);
                w.WriteEndObject();
            });
        }

        /// <summary>
        /// Recursive serializer in which each nested level adds one to profundidad. Known scalar
        /// and Revit types come first, and only unknown objects reach the depth, collection and
        /// reflection fallback.
        /// </summary>
        private static void EscribirValor(Utf8JsonWriter w, object o, int profundidad)
        {
            switch (o)
            {
                case null:            w.WriteNullValue(); break;
                case string s:        w.WriteStringValue(s); break;
                case bool b:          w.WriteBooleanValue(b); break;
                // All integer types are widened to Int64, so a ulong above Int64.MaxValue makes
                // Convert.ToInt64 throw OverflowException.
                case int or long or short or byte or uint or ulong or ushort or sbyte:
                    w.WriteNumberValue(Convert.ToInt64(o)); break;
                // NaN and infinities are not valid JSON numbers and Utf8JsonWriter refuses them,
                // so they are written as strings such as "NaN". Finite values are rounded to six
                // decimals.
                case double d:        if (double.IsNaN(d) || double.IsInfinity(d)) w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture)); else w.WriteNumberValue(Math.Round(d, 6)); break;
                case float f:         w.WriteNumberValue(Math.Round(f, 6)); break;
                case decimal m:       w.WriteNumberValue(m); break;
                case Enum en:         w.WriteStringValue(en.ToString()); break;
                case JsonElement je:  je.WriteTo(w); break;
                case ElementId id:    w.WriteNumberValue(ElementIdConverter.ToLong(id)); break;
                // Revit stores lengths in feet, so each coordinate is multiplied by 0.3048 and
                // rounded to four decimals. For example, X = 10 ft becomes 3.048.
                case XYZ p:           w.WriteStartArray(); w.WriteNumberValue(Math.Round(p.X * 0.3048, 4)); w.WriteNumberValue(Math.Round(p.Y * 0.3048, 4)); w.WriteNumberValue(Math.Round(p.Z * 0.3048, 4)); w.WriteEndArray(); break;
                // Elements become a small summary object instead of being reflected. Name can
                // throw for some elements, so it falls back to an empty string.
                case Element el:
                    w.WriteStartObject();
                    w.WriteNumber("id", ElementIdConverter.ToLong(el.Id));
                    string n; try { n = el.Name; } catch (Exception) { n = string.Empty; }
                    w.WriteString("name", n);
                    w.WriteString("category", el.Category?.Name ?? string.Empty);
                    w.WriteString("class", el.GetType().Name);
                    w.WriteEndObject();
                    break;
                default:
                    // Level 0 is the returned object. Anything nested deeper than level 6 is
                    // written as its ToString text.
                    if (profundidad > 6) { w.WriteStringValue(o.ToString()); break; }
                    if (o is IDictionary dic)
                    {
                        w.WriteStartObject();
                        // Keys are written through ToString, and a null key becomes "null". Two
                        // keys with the same text produce repeated property names.
                        foreach (DictionaryEntry kv in dic) { w.WritePropertyName(kv.Key?.ToString() ?? "null"); EscribirValor(w, kv.Value, profundidad + 1); }
                        w.WriteEndObject();
                    }
                    else if (o is IEnumerable seq)
                    {
                        w.WriteStartArray();
                        int cuenta = 0;
                        // Strings never reach this branch because the string case comes first. A
                        // sequence stops after 100,000 items, and the rest are silently dropped.
                        foreach (object x in seq) { if (++cuenta > 100_000) break; EscribirValor(w, x, profundidad + 1); }
                        w.WriteEndArray();
                    }
                    else
                    {
                        Type tp = o.GetType();
                        // Types in an Autodesk namespace are not reflected. They, and types with
                        // no public non-indexed instance properties, fall back to ToString.
                        var props = tp.Namespace == null || !tp.Namespace.StartsWith("Autodesk", StringComparison.Ordinal)
                            ? tp.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(pi => pi.GetIndexParameters().Length == 0).ToList() : new List<PropertyInfo>();
                        if (props.Count == 0) { w.WriteStringValue(o.ToString()); break; }
                        w.WriteStartObject();
                        foreach (PropertyInfo pi in props)
                        {
                            // A getter that throws skips the whole property, because the name is
                            // only written after the value is read.
                            object v; try { v = pi.GetValue(o); } catch (Exception) { continue; }
                            w.WritePropertyName(pi.Name);
                            EscribirValor(w, v, profundidad + 1);
                        }
                        w.WriteEndObject();
                    }
                    break;
            }
        }

        // ---- Lo que falta en la mano: el apunte preciso, diagramas, estilos de línea -----------------

        private string EjecutarDetalle(string nombre, UIDocument uidoc, Document doc, JsonElement a)
        => nombre switch
        {
            "revit_line_styles"           => EstilosDeLinea(doc),
            "revit_create_detail_lines"   => CrearLineasDeDetalle(doc, uidoc, a),
            // Vistas de otros documentos abiertos en la misma sesión.
            "revit_open_documents"        => DocumentosAbiertos(uidoc, doc),
            "revit_source_views"          => VistasDeOtroDocumento(uidoc, doc, a),
            "revit_view_frame"            => MarcoDeVista(doc, uidoc, a),
            "revit_copy_views_from_document" => CopiarVistasDeDocumento(uidoc, doc, a),
            "revit_edit_text_notes"       => EditarTextos(doc, a),
            "revit_create_section"        => CrearCorte(doc, a),
            "revit_set_section_box"       => RecorteDeCorte(doc, a),
            "revit_set_view_range"        => RangoDeVista(doc, a),
            "revit_set_viewport_labels"   => TitulosDeVentanas(doc, a),
            "revit_create_spot_elevations" => CrearCotasDeNivel(doc, uidoc, a),
            "revit_place_view_family"     => ColocarFamiliaDeVista(doc, uidoc, a),
            "revit_category_visibility"   => VisibilidadDeCategorias(doc, a),
            "revit_override_elements"     => ModificarGraficos(doc, uidoc, a),
            "revit_create_filled_regions" => CrearRegiones(doc, uidoc, a),
            "revit_grid_bubbles"          => BurbujasDeEjes(doc, uidoc, a),
            "revit_create_room_tags"      => EtiquetarHabitaciones(doc, uidoc, a),
            _ => null
        };

        /// <summary>
        /// Only ViewSection counts as vertical here, which covers elevations and sections.
        /// </summary>
        private static bool EsVistaVertical(View v) => v is ViewSection;

        // Metros del modelo al punto real: en alzados y secciones, X es lo que se lee de izquierda
        // a derecha en la vista y Z la altura. En el resto de vistas, X e Y del modelo.
        private static XYZ PuntoVista(View v, double[] c)
        {
            // The horizontal offset c[0] is laid along RightDirection from the view origin, while
            // c[1] becomes an absolute model Z, not one relative to the origin. For example, c =
            // {2, 3} lands 2 m to the right of the origin at a height of 3 m.
            if (v is ViewSection vs)
            {
                XYZ o = vs.Origin;
                XYZ dir = vs.RightDirection;
                double s = c[0] * PiesPorMetro;
                return new XYZ(o.X + dir.X * s, o.Y + dir.Y * s, c[1] * PiesPorMetro);
            }
            // Sheets take the pair directly with a zero third argument. Other views pass
            // PlanoDe(v) to Pies.
            if (v is ViewSheet) return Pies(c, 0);
            return Pies(c, PlanoDe(v));
        }

        // Lo inverso: en qué posición de la vista cae un punto, en metros.
        private static double[] CoordenadasEnVista(View v, XYZ p)
        {
            if (v is ViewSection vs)
            {
                XYZ o = p - vs.Origin;
                XYZ dir = vs.RightDirection;
                // Se proyecta sólo la componente horizontal: en un alzado oblicuo la profundidad
                // no se ve y sumarla aplasta todo hacia el centro de la lámina.
                XYZ horizontal = new XYZ(dir.X, dir.Y, 0);
                // A right direction with no horizontal part falls back to the model X axis. The x
                // value is measured from the view origin, while the returned height is the point's
                // absolute Z.
                double x = o.DotProduct(horizontal.IsZeroLength() ? XYZ.BasisX : horizontal.Normalize());
                return new[] { Math.Round(x * 0.3048, 4), Math.Round(p.Z * 0.3048, 4) };
            }
            // Plan-like views return model X and Y in metres, and Z is dropped.
            return new[] { Math.Round(p.X * 0.3048, 4), Math.Round(p.Y * 0.3048, 4) };
        }

        /// <summary>
        /// The pair must have at least two entries. Only the first two are written.
        /// </summary>
        private static void ParJson(Utf8JsonWriter w, string nombre, double[] par)
        {
            w.WriteStartArray(nombre); w.WriteNumberValue(par[0]); w.WriteNumberValue(par[1]); w.WriteEndArray();
        }

        // El otro proyecto, el que ya está abierto en esta misma sesión.
        private static Document DocumentoFuente(UIDocument uidoc, Document activo, string texto)
        {
            // Family documents and the active document are never candidates.
            if (string.IsNullOrWhiteSpace(texto)) throw new InvalidOperationException("Falta document (título o parte de la ruta del proyecto abierto).");
            var abiertos = uidoc.Application.Application.Documents.Cast<Document>()
                                .Where(d => !d.IsFamilyDocument && !d.Equals(activo)).ToList();
            string t = texto.Trim();
            // Matches are tried in three rounds: exact title, then file name without extension,
            // then a substring of the title or path. Within each round the first document in
            // session order wins, so a broad substring can pick the wrong project when several
            // match.
            Document d = abiertos.FirstOrDefault(x => string.Equals(x.Title, t, StringComparison.OrdinalIgnoreCase));
            if (d == null) d = abiertos.FirstOrDefault(x => string.Equals(Path.GetFileNameWithoutExtension(x.PathName), t, StringComparison.OrdinalIgnoreCase));
            if (d == null) d = abiertos.FirstOrDefault(x => x.Title.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0
                                                         || (x.PathName ?? string.Empty).IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
            // The error lists the titles of the candidate projects, so the caller can retry with
            // an exact one.
            if (d == null) throw new InvalidOperationException(
                "No hay otro proyecto abierto que coincida con \"" + t + "\". Abiertos: "
                + string.Join(", ", abiertos.Select(x => x.Title)) + ". Ábrelo en esta misma sesión de Revit.");
            return d;
        }

        private static string DocumentosAbiertos(UIDocument uidoc, Document activo)
        {
            // Unlike DocumentoFuente, this list includes the active document and family documents,
            // marked by the active and family flags. Paths go through McpPrivacidad.Ruta before
            // output.
            var docs = uidoc.Application.Application.Documents.Cast<Document>().ToList();
            return JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                w.WriteNumber("count", docs.Count);
                w.WriteStartArray("documents");
                foreach (Document d in docs)
                {
                    w.WriteStartObject();
                    w.WriteString("title", d.Title);
                    w.WriteString("path", McpPrivacidad.Ruta(d.PathName));
                    w.WriteBoolean("active", d.Equals(activo));
                    w.WriteBoolean("family", d.IsFamilyDocument);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            });
        }

        // Las vistas de otro proyecto abierto: para ver qué hay y, de paso, tener su id a mano.
        private static string VistasDeOtroDocumento(UIDocument uidoc, Document activo, JsonElement a)
        {
            Document src = DocumentoFuente(uidoc, activo, Args.Texto(a, "document"));
            string tipo     = Args.Texto(a, "view_type");
            string contiene = Args.Texto(a, "name_contains");
            // The limit is read with a default of 300 and the bounds 1 and MaximoPorLlamada.
            int limite = Args.Entero(a, "limit", 300, 1, MaximoPorLlamada);

            // Templates and browser, internal and undefined view types are left out, because they
            // are not real views a caller could use.
            IEnumerable<View> q = new FilteredElementCollector(src).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser
                         && v.ViewType != ViewType.Internal && v.ViewType != ViewType.Undefined);
            // view_type is compared with the ViewType enum name, ignoring case. For example,
            // "floorplan" matches FloorPlan.
            if (!string.IsNullOrWhiteSpace(tipo))     q = q.Where(v => string.Equals(v.ViewType.ToString(), tipo, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(contiene)) q = q.Where(v => v.Name.IndexOf(contiene, StringComparison.OrdinalIgnoreCase) >= 0);
            // Sorting by type name and then view name before applying the limit makes the
            // truncated set the same on every call.
            List<View> lista = q.OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name).Take(limite).ToList();
            // The sheet lookup is built once for the source document and shared by every
            // EscribirVista call.
            Dictionary<long, string> laminas = VistasEnLaminas(src);

            return JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                w.WriteString("document", src.Title);
                w.WriteNumber("count", lista.Count);
                w.WriteStartArray("views");
                foreach (View v in lista)
                {
                    w.WriteStartObject();
                    EscribirVista(w, src, v, laminas, false);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            });
        }

        // Los elementos propios de una vista: los que dependen de ella, sin contar otras vistas.
        private static List<ElementId> ContenidoPropio(Document d, View v)
        => new FilteredElementCollector(d, v.Id).WhereElementIsNotElementType().ToElements()
            .Where(e => e.OwnerViewId == v.Id && e.Category != null && !(e is View))
            .Select(e => e.Id).ToList();

        // ---- Traerse vistas enteras de otro proyecto --------------

        private static string CopiarVistasDeDocumento(UIDocument uidoc, Document destino, JsonElement a)
        {
            Document src = DocumentoFuente(uidoc, destino, Args.Texto(a, "document"));
            List<long> ids = Args.ListaDeLargos(a, "view_ids");
            // Between 1 and 200 view ids are accepted per call.
            if (ids.Count == 0) throw new InvalidOperationException("Falta view_ids.");
            if (ids.Count > 200) throw new InvalidOperationException("Máximo 200 vistas por llamada.");

            var opciones = new CopyPasteOptions();
            // The duplicate-type-name handler is set once and reused for every copy below.
            opciones.SetDuplicateTypeNamesHandler(new UsarTiposDelDestino());
            var resultado = new List<(long origen, long copia, string nombre, string motivo)>();
            var errores   = new List<string>();
            // All copies share one transaction in the destination. Each view is copied on its own,
            // so a failure or a non-view id is recorded as an error and the loop moves on to the
            // next id.
            List<string> avisos = EnTransaccionConAvisos(destino, "traer vistas de " + src.Title, () =>
            {
                foreach (ElementId vid in ids.Select(x => new ElementId(x)))
                {
                    if (src.GetElement(vid) is not View origen)
                    {
                        errores.Add(ElementIdConverter.ToLong(vid) + ": no es una vista de " + src.Title + ".");
                        continue;
                    }
                    try
                    {
                        // CopyElements works across documents, and the identity transform keeps
                        // positions unchanged.
                        ICollection<ElementId> copiadas = ElementTransformUtils.CopyElements(
                            src, new List<ElementId> { vid }, destino, Transform.Identity, opciones);
                        // The returned ids can include more than views. Only View results are
                        // reported, each paired with the source id that produced it, and the
                        // tuple's motivo field carries the view type string.
                        foreach (ElementId cid in copiadas)
                            if (destino.GetElement(cid) is View v)
                                resultado.Add((ElementIdConverter.ToLong(vid), ElementIdConverter.ToLong(v.Id), v.Name, TipoDeVistaAmigable(v)));
                    }
                    catch (Exception x)
                    {
                        // The error uses the source view's name, because the failed copy has no
                        // destination id.
                        errores.Add(origen.Name + ": " + x.Message);
                    }
                }
            });

            return JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                w.WriteString("document", src.Title);
                w.WriteStartArray("copied");
                foreach (var c in resultado)
                {
                    w.WriteStartObject();
                    w.WriteNumber("source", c.origen); w.WriteNumber("element_id", c.copia);
                    w.WriteString("name", c.nombre);   w.WriteString("type", c.motivo);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                ListaDeTextos(w, "errors", errores);
                ListaDeTextos(w, "warnings", avisos);
                w.WriteEndObject();
            });
        }

        // view_frame: el marco de una vista.
        private static string MarcoDeVista(Document doc, UIDocument uidoc, JsonElement a)
        {
            // VistaDe resolves the view from view_id. The reply carries only the view's name, its
            // type and whether its crop box is active.
            View v = VistaDe(doc, uidoc, a, "view_id");
            return JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                w.WriteString("view_name", v.Name); w.WriteString("type", TipoDeVistaAmigable(v));
                w.WriteBoolean("has_crop", v.CropBoxActive);
                w.WriteEndObject();
            });
        }
    }
}
