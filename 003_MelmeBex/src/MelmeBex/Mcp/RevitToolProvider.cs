/*
 * Answers an external assistant's tool calls against the active Revit project and returns each
 * result as a JSON string. ListTools publishes the tool catalogue, leaving out any tool that
 * NoDisponible gives a reason against. Ejecutar sends each call by name to a method that reads the
 * document. Names it does not know go to the partner handlers, one after another. The read methods
 * share small helpers for ids, type names, level names and short element summaries. They also
 * share a per-thread image list that a caller opens before a call and MostrarImagen fills during
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace MelmeBex.Mcp
{
    /// <summary>
    /// Catálogo de herramientas con las que un cliente externo (Claude Code, ChatGPT, Ollama por
    /// un adaptador) interroga o construye un proyecto Revit.
    /// </summary>
    public sealed partial class RevitToolProvider : IToolProvider
    {
        private readonly RevitDispatcher _despachador;
        /// <summary>
        /// Called on every availability check instead of being read once, so a change to the write
        /// setting shows up at the next ListTools call.
        /// </summary>
        private readonly Func<bool> _escrituraPermitida;

        /// <summary>
        /// JSON schema for a tool that takes no arguments: an object with an empty property list.
        /// </summary>
        private const string SinArgumentos = "{\"type\":\"object\",\"properties\":{}}";

        /// <summary>
        /// Set by Todas the first time it is read and kept for the rest of the process by all
        /// instances, since it is static.
        /// </summary>
        private static ToolDefinition[] _todas;

        private static List<Microsoft.CodeAnalysis.MetadataReference> _referencias;

        /// <summary>
        /// Source text of the using directives for System, LINQ, text, JSON and the Revit DB,
        /// structure, architecture, mechanical, plumbing, electrical and UI namespaces, one per
        /// line.
        /// </summary>
        private const string CabeceraDeScript =
            "using System;\n" +
            "using System.Collections.Generic;\n" +
            "using System.Linq;\n" +
            "using System.Text;\n" +
            "using System.Text.Json;\n" +
            "using Autodesk.Revit.DB;\n" +
            "using Autodesk.Revit.DB.Structure;\n" +
            "using Autodesk.Revit.DB.Architecture;\n" +
            "using Autodesk.Revit.DB.Mechanical;\n" +
            "using Autodesk.Revit.DB.Plumbing;\n" +
            "using Autodesk.Revit.DB.Electrical;\n" +
            "using Autodesk.Revit.UI;\n";

        /// <summary>
        /// Source text of a helper that keeps only the file-name part of the name, so
        /// "../x/informe.CSV" becomes "informe.CSV". It accepts that name because the extension
        /// check is case-insensitive. It rejects other extensions and content over 20,971,520
        /// characters, which is a length check and not a byte count. It writes UTF-8 without a
        /// byte-order mark into a fixed folder under My Documents, creating the folder when needed,
        /// and returns the full path.
        /// </summary>
        private const string AyudaGuardar =
            "    static string Guardar(string nombre, string contenido)\n" +
            "    {\n" +
            "        var permitidas = new[] { \".csv\", \".txt\", \".json\", \".md\", \".html\", \".xml\", \".tsv\" };\n" +
            "        string archivo = System.IO.Path.GetFileName(nombre ?? string.Empty);\n" +
            "        string ext = System.IO.Path.GetExtension(archivo).ToLowerInvariant();\n" +
            "        if (archivo.Length == 0 || Array.IndexOf(permitidas, ext) < 0) throw new InvalidOperationException(\"Guardar solo acepta \" + string.Join(\", \", permitidas));\n" +
            "        if ((contenido ?? string.Empty).Length > 20 * 1024 * 1024) throw new InvalidOperationException(\"Guardar admite como mucho 20 MB.\");\n" +
            "        string carpeta = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), \"Evvilin IA\");\n" +
            "        System.IO.Directory.CreateDirectory(carpeta);\n" +
            "        string ruta = System.IO.Path.Combine(carpeta, archivo);\n" +
            "        System.IO.File.WriteAllText(ruta, contenido ?? string.Empty, new UTF8Encoding(false));\n" +
            "        return ruta;\n" +
            "    }\n";

        /// <summary>
        /// Shared wording that explains how view coordinates are read for each kind of view.
        /// </summary>
        private const string CoordenadasDeVista = "Coordenadas [x, y] en metros de la vista: en plantas, X e Y del proyecto; en cortes y alzados, x a lo largo de la vista (revit_view_frame) y la elevación; en vistas de dibujo, leyendas y láminas, las del plano de la vista.";

        /// <summary>
        /// Number of feet in one metre; multiplying a length in metres by it gives Revit's internal
        /// feet, so 2 m becomes about 6.5617 ft.
        /// </summary>
        private const double PiesPorMetro = 3.280839895013123;
        /// <summary>
        /// Upper bound used for list limits and for how many selected elements Seleccion writes.
        /// </summary>
        private const int MaximoPorLlamada = 10000;
        private const int MaximoDeAngulos = 8;
        private const double MetrosDeCorte = 1.2;
        private const double AjusteDeEncuadre = 1.4;
        private const double MetrosDeOjos = 1.6;
        private const double AperturaInterior = 1.7;

        public RevitToolProvider(RevitDispatcher despachador, Func<bool> escrituraPermitida)
        {
            _despachador = despachador;
            _escrituraPermitida = escrituraPermitida;
        }

        /// <summary>
        /// Tope de imágenes por llamada.
        /// </summary>
        private const int MaximoDeImagenes = 12;

        /// <summary>
        /// Imágenes que la llamada en curso va sumando. Un valor por hilo, no un campo del
        /// proveedor: la misma instancia atiende a varias peticiones a la vez y cada una tiene que
        /// recoger solo las suyas. Vacío cuando nadie está midiendo.
        /// </summary>
        [ThreadStatic]
        private static List<ToolImage> _imagenes;

        /// <summary>
        /// The concatenation order fixes the order in which tools are listed. The array is built
        /// once, so later changes to the source sequences are not seen.
        /// </summary>
        private static ToolDefinition[] Todas
            => _todas ?? (_todas = Basicas.Concat(DeLecturaGeometria).Concat(DeEscritura).Concat(DeDocumentacion)
                .Concat(DeDetalle).Concat(DeModelado).Concat(DeRender).Concat(DeCodigo).ToArray());

        /// <summary>
        /// Availability is worked out again on each call, so blocked tools and write tools without
        /// permission drop out while the rest stay.
        /// </summary>
        public IReadOnlyList<ToolDefinition> ListTools() => Todas.Where(h => NoDisponible(h) == null).ToArray();

        /// <summary>
        /// Motivo por el que una herramienta no está disponible ahora, o null si lo está.
        /// </summary>
        private string NoDisponible(ToolDefinition def)
        {
            // A policy block wins over everything else, even for read-only tools.
            string bloqueo = McpPoliticas.Bloqueo(def.Name);
            if (bloqueo != null) return bloqueo;
            // A read-only tool is available once it is not blocked. A tool that changes the model
            // also needs the permission callback to return true.
            if (def.ReadOnly || _escrituraPermitida()) return null;
            // The message blames the organisation only when the policy value is exactly false. Any
            // other value leads to the message that asks the user to turn on the panel setting.
            return McpPoliticas.Escritura == false
                ? "Su organización no permite que la IA modifique el modelo."
                : "La escritura está desactivada. El usuario debe activar \"Permitir que la IA modifique el modelo\" en el panel Evvilin IA.";
        }

        /// <summary>
        /// Alta una imagen para la llamada en curso si la hay y queda sitio. Devuelve si la metió
        /// para que la herramienta pueda incluir la imagen en su respuesta y no enviar los píxeles
        /// dos veces por dos caminos.
        /// </summary>
        private static bool MostrarImagen(string ruta)
        {
            // Read into a local once. A null list means no call on this thread is collecting
            // images, so the image is not added.
            List<ToolImage> lista = _imagenes;
            // After MaximoDeImagenes images, here 12, every further image is refused and the tool
            // has to send it some other way.
            if (lista == null || lista.Count >= MaximoDeImagenes) return false;

            // A null preview counts as not added, and the list stays unchanged.
            ToolImage imagen = McpImagen.VistaPrevia(ruta, 1568);
            if (imagen == null) return false;

            lista.Add(imagen);
            return true;
        }

        /// <summary>
        /// Resolves the tool name to its handler and returns that handler's JSON. The argument
        /// element a is handed on untouched for each handler to read its own fields.
        /// </summary>
        private string Ejecutar(string nombre, JsonElement a, UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc?.Document;
            // Every tool, even plain project info, needs an active document. Without one the call
            // fails before any dispatch.
            if (doc == null) throw new InvalidOperationException("No hay ningún proyecto abierto en Revit.");

            switch (nombre)
            {
                case "revit_project_info": return InfoProyecto(app, uidoc, doc);
                case "revit_list_levels": return Niveles(doc);
                case "revit_list_views": return Vistas(doc, Args.Texto(a, "view_type"), Args.Entero(a, "limit", 100, 1, MaximoPorLlamada));
                case "revit_list_sheets": return Laminas(doc, Args.Entero(a, "limit", 200, 1, MaximoPorLlamada));
                case "revit_count_by_category": return ContarPorCategoria(doc);
                case "revit_find_elements": return Buscar(doc, a);
                case "revit_get_element": return Elemento(doc, a);
                case "revit_get_selection": return Seleccion(uidoc, doc);
                case "revit_warnings": return Advertencias(doc, Args.Entero(a, "limit", 50, 1, 5000));
                case "revit_family_types": return TiposDeFamilia(doc, Args.Texto(a, "category"), Args.Entero(a, "limit", 100, 1, MaximoPorLlamada));
                case "revit_select_elements": return Seleccionar(uidoc, doc, a);
                case "revit_set_parameter": return CambiarParametro(doc, a);
                case "revit_create_walls": return CrearMuros(doc, a);
                case "revit_execute_code": return EjecutarCodigo(app, uidoc, doc, a);
                case "revit_run_batch": return EjecutarLote(app, doc, a);
                case "revit_render": return Renderizar(uidoc, doc, a);
                default:
                    // Each partner handler returns null for names it does not own, so the first
                    // non-null result wins. A name that none of them handles ends in an exception.
                    return EjecutarEscritura(nombre, uidoc, doc, a)
                        ?? EjecutarDocumentacion(nombre, uidoc, doc, a)
                        ?? EjecutarDetalle(nombre, uidoc, doc, a)
                        ?? EjecutarModelado(nombre, uidoc, doc, a)
                        ?? throw new InvalidOperationException("Herramienta sin implementar: " + nombre);
            }
        }

        /// <summary>
        /// Every id in the JSON output goes through this conversion, so ids are always written as
        /// 64-bit numbers.
        /// </summary>
        private static long Id(Element e) => ElementIdConverter.ToLong(e.Id);

        /// <summary>
        /// Returns "Family: Type" when the type has a family name and just the type name when it
        /// does not. For example, "Basic Wall" with "Generic 200" gives "Basic Wall: Generic 200".
        /// An element whose type id resolves to no ElementType gives an empty string.
        /// </summary>
        private static string NombreDeTipo(Document doc, Element e)
        {
            var tipo = doc.GetElement(e.GetTypeId()) as ElementType;
            if (tipo == null) return string.Empty;
            return string.IsNullOrEmpty(tipo.FamilyName) ? tipo.Name : tipo.FamilyName + ": " + tipo.Name;
        }

        /// <summary>
        /// An element with no level, or with a level id that resolves to nothing, gives an empty
        /// string rather than null.
        /// </summary>
        private static string NombreDeNivel(Document doc, Element e)
        {
            ElementId id = e.LevelId;
            if (id == null || id == ElementId.InvalidElementId) return string.Empty;
            return doc.GetElement(id)?.Name ?? string.Empty;
        }

        /// <summary>
        /// Escribe un resumen corto de un elemento: es lo que basta para orientarse y pedir luego
        /// el detalle de los que interesan, sin volcar su geometría o sus parámetros enteros.
        /// </summary>
        private static void EscribirResumen(Utf8JsonWriter w, Document doc, Element e)
        {
            // Writes a single object with no property name, so the caller must already have an
            // array open.
            w.WriteStartObject();
            w.WriteNumber("id", Id(e));
            w.WriteString("name", e.Name ?? string.Empty);
            w.WriteString("category", e.Category?.Name ?? string.Empty);
            w.WriteString("type", NombreDeTipo(doc, e));
            w.WriteString("level", NombreDeNivel(doc, e));
            w.WriteEndObject();
        }

        private static string InfoProyecto(UIApplication app, UIDocument uidoc, Document doc)
            => JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                w.WriteString("title", doc.Title);
                // The document path and the user name go through McpPrivacidad before they are
                // written, not raw.
                w.WriteString("path", McpPrivacidad.Ruta(doc.PathName));
                w.WriteString("revit_version", app.Application.VersionNumber);
                w.WriteString("revit_build", app.Application.VersionBuild);
                w.WriteBoolean("is_workshared", doc.IsWorkshared);
                w.WriteBoolean("is_modified", doc.IsModified);
                w.WriteString("user", McpPrivacidad.Usuario(app.Application.Username));
                // Falls back to the document's active view when the UI has none. With no view at
                // all, the id is written as -1 and the name and type as empty strings.
                View vista = uidoc.ActiveView ?? doc.ActiveView;
                w.WriteStartObject("active_view");
                w.WriteNumber("id", vista != null ? Id(vista) : -1);
                w.WriteString("name", vista?.Name ?? string.Empty);
                w.WriteString("type", vista != null ? vista.ViewType.ToString() : string.Empty);
                w.WriteEndObject();
                w.WriteEndObject();
            });

        private static string Niveles(Document doc)
        {
            List<Level> niveles = new FilteredElementCollector(doc)
                .OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            return JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                w.WriteNumber("count", niveles.Count);
                w.WriteStartArray("levels");
                foreach (Level l in niveles)
                {
                    w.WriteStartObject();
                    w.WriteNumber("id", Id(l));
                    w.WriteString("name", l.Name);
                    JsonOut.Metros(w, "elevation_m", l.Elevation);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            });
        }

        private static string Vistas(Document doc, string tipo, int limite)
        {
            IEnumerable<View> todas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser);
            // The filter compares with the ViewType enum name and ignores case, so "floorplan"
            // matches FloorPlan. An unknown type gives an empty list, not an error.
            if (!string.IsNullOrWhiteSpace(tipo))
                todas = todas.Where(v => string.Equals(v.ViewType.ToString(), tipo, StringComparison.OrdinalIgnoreCase));

            // Sorted by type name and then by view name before the limit is applied. The count is
            // the number returned, not the total that matched.
            List<View> lista = todas.OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name).Take(limite).ToList();
            return JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                w.WriteNumber("count", lista.Count);
                w.WriteStartArray("views");
                foreach (View v in lista)
                {
                    w.WriteStartObject();
                    w.WriteNumber("id", Id(v));
                    w.WriteString("name", v.Name);
                    w.WriteString("type", v.ViewType.ToString());
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            });
        }

        private static string Laminas(Document doc, int limite)
        {
            List<ViewSheet> laminas = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .OrderBy(s => s.SheetNumber).Take(limite).ToList();
            return JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                w.WriteNumber("count", laminas.Count);
                w.WriteStartArray("sheets");
                foreach (ViewSheet s in laminas)
                {
                    w.WriteStartObject();
                    w.WriteNumber("id", Id(s));
                    w.WriteString("number", s.SheetNumber);
                    w.WriteString("name", s.Name);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            });
        }

        private static string ContarPorCategoria(Document doc)
        {
            // Counts only instances, not types. Elements without a category are dropped, and the
            // grouping uses display names. The result is ordered by count from highest to lowest,
            // with ties ordered by name.
            var grupos = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements()
                .Where(e => e.Category != null)
                .GroupBy(e => e.Category.Name)
                .Select(g => new { categoria = g.Key, cantidad = g.Count() })
                .OrderByDescending(g => g.cantidad).ThenBy(g => g.categoria).ToList();
            return JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                w.WriteStartArray("categories");
                foreach (var g in grupos)
                {
                    w.WriteStartObject();
                    w.WriteString("category", g.categoria);
                    w.WriteNumber("count", g.cantidad);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            });
        }

        /// <summary>
        /// Acepta el nombre de la enumeración (OST_Walls), el nombre que ve el usuario (Muros) o
        /// una forma en minúsculas con espacios ("walls", "puertas"), que es como se la nombran
        /// los modelos de lenguaje.
        /// </summary>
        private static BuiltInCategory? ResolverCategoria(Document doc, string texto)
        {
            // Tries four readings in order: the enum name as written, then "OST_" plus the text
            // without spaces (so "walls" gives OST_Walls), then an exact display name, then a
            // display name that contains the text. IsDefined rejects numeric strings that TryParse
            // would accept but that name no member. The partial match returns the first category
            // in iteration order that contains the text. Callers must not pass null, because
            // Replace and IndexOf need a value.
            BuiltInCategory bic;
            if (Enum.TryParse(texto, true, out bic) && Enum.IsDefined(typeof(BuiltInCategory), bic)) return bic;
            if (Enum.TryParse("OST_" + texto.Replace(" ", string.Empty), true, out bic)
                && Enum.IsDefined(typeof(BuiltInCategory), bic)) return bic;

            foreach (Category c in doc.Settings.Categories)
                if (string.Equals(c.Name, texto, StringComparison.OrdinalIgnoreCase)) return CategoryExtensions.GetBuiltInCategory(c);
            foreach (Category c in doc.Settings.Categories)
                if (c.Name.IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0) return CategoryExtensions.GetBuiltInCategory(c);
            return null;
        }

        private static string Buscar(Document doc, JsonElement a)
        {
            string categoria = Args.Texto(a, "category");
            string contiene = Args.Texto(a, "name_contains");
            string nivel = Args.Texto(a, "level");
            int limite = Args.Entero(a, "limit", 50, 1, 5000);
            // The offset counts matching elements, not pages.
            int salto = Args.Entero(a, "offset", 0, 0, int.MaxValue);

            var coleccion = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            if (!string.IsNullOrWhiteSpace(categoria))
            {
                BuiltInCategory? bic = ResolverCategoria(doc, categoria);
                if (bic == null) throw new InvalidOperationException("No existe la categoría \"" + categoria + "\".");
                // Replaces the unfiltered collector so the category filter runs inside Revit
                // before any element is loaded. A name that cannot be resolved ends the call with
                // an error.
                coleccion = new FilteredElementCollector(doc).OfCategory(bic.Value).WhereElementIsNotElementType();
            }

            IEnumerable<Element> filtrados = coleccion.ToElements();
            if (!string.IsNullOrWhiteSpace(contiene))
                filtrados = filtrados.Where(e => (e.Name ?? string.Empty).IndexOf(contiene, StringComparison.OrdinalIgnoreCase) >= 0);
            if (!string.IsNullOrWhiteSpace(nivel))
                filtrados = filtrados.Where(e => string.Equals(NombreDeNivel(doc, e), nivel, StringComparison.OrdinalIgnoreCase));

            // Materialised before paging so that total_found counts every match. For example, 120
            // matches with offset 100 and limit 50 return 20 elements.
            List<Element> todos = filtrados.ToList();
            List<Element> pagina = todos.Skip(salto).Take(limite).ToList();

            return JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                w.WriteNumber("total_found", todos.Count);
                w.WriteNumber("offset", salto);
                w.WriteNumber("returned", pagina.Count);
                w.WriteStartArray("elements");
                foreach (Element e in pagina) EscribirResumen(w, doc, e);
                w.WriteEndArray();
                w.WriteEndObject();
            });
        }

        /// <summary>
        /// Prefers the formatted display string, with project units. When that is null it falls
        /// back to the raw stored value, where doubles are in internal units with up to four
        /// decimals. Any exception while reading gives an empty string, so one bad parameter does
        /// not stop the whole element dump.
        /// </summary>
        private static string ValorDeParametro(Parameter p)
        {
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return p.AsString() ?? string.Empty;
                    case StorageType.Integer:
                        return p.AsValueString() ?? p.AsInteger().ToString(CultureInfo.InvariantCulture);
                    case StorageType.Double:
                        return p.AsValueString() ?? p.AsDouble().ToString("0.####", CultureInfo.InvariantCulture);
                    case StorageType.ElementId:
                        return p.AsValueString() ?? ElementIdConverter.ToLong(p.AsElementId()).ToString(CultureInfo.InvariantCulture);
                    default:
                        return string.Empty;
                }
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Throws with the id in the message instead of returning null, so callers can use the
        /// result directly.
        /// </summary>
        private static Element ElementoPorId(Document doc, long id)
        {
            Element e = doc.GetElement(ElementIdConverter.ToElementId(id));
            if (e == null) throw new InvalidOperationException("No existe el elemento con id " + id + ".");
            return e;
        }

        private static string Elemento(Document doc, JsonElement a)
        {
            long? id = Args.Largo(a, "id");
            // The id argument is required. Without it the call fails before the document is
            // touched.
            if (id == null) throw new InvalidOperationException("Falta el argumento id.");
            Element e = ElementoPorId(doc, id.Value);

            var parametros = new List<Parameter>();
            // Copied out of the Parameters set into a list so LINQ can filter and sort it.
            foreach (Parameter p in e.Parameters) parametros.Add(p);
            // Parameters without a definition are skipped. The rest are sorted by name, and
            // parameters with the same name are all kept.
            List<Parameter> ordenados = parametros.Where(p => p.Definition != null).OrderBy(p => p.Definition.Name).ToList();

            string json = JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                w.WriteNumber("id", id.Value);
                w.WriteString("name", e.Name ?? string.Empty);
                w.WriteString("category", e.Category?.Name ?? string.Empty);
                w.WriteString("type", NombreDeTipo(doc, e));
                w.WriteString("level", NombreDeNivel(doc, e));
                w.WriteStartArray("parameters");
                foreach (Parameter p in ordenados)
                {
                    w.WriteStartObject();
                    w.WriteString("name", p.Definition.Name);
                    w.WriteString("value", ValorDeParametro(p));
                    w.WriteBoolean("read_only", p.IsReadOnly);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            });

            return json;
        }

        private static string Seleccion(UIDocument uidoc, Document doc)
        {
            // The count reports the full selection. The array is capped at MaximoPorLlamada
            // entries and skips ids that no longer resolve to an element, so it can be shorter
            // than the count.
            List<ElementId> ids = uidoc.Selection.GetElementIds().ToList();
            return JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                w.WriteNumber("count", ids.Count);
                w.WriteStartArray("elements");
                foreach (ElementId id in ids.Take(MaximoPorLlamada))
                {
                    Element e = doc.GetElement(id);
                    if (e != null) EscribirResumen(w, doc, e);
                }
                w.WriteEndArray();
                w.WriteEndObject();
            });
        }
    }
}
