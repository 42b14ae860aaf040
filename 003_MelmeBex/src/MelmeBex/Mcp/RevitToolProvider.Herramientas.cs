/*
 * The tool catalogue, listed in the order Todas joins its groups, and the handlers that Ejecutar
 * names without a piece of their own: the documentation router, the batch, warnings, family
 * types, selection, one parameter, walls, filled regions, datum bubbles and room tags. The batch
 * handlers fill the job classes of the other pieces and run them in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelmeBex.Mcp
{
    public sealed partial class RevitToolProvider
    {
        /// <summary>
        /// The read-only query tools. Unlike the write groups below, these entries pass no readOnly
        /// argument. Each input schema is a JSON Schema string, and SinArgumentos is used wherever
        /// a tool lists no properties. Only revit_select_elements marks a field as required.
        /// </summary>
        private static IEnumerable<ToolDefinition> Basicas => new[]
        {
            new ToolDefinition("revit_project_info", "Datos del proyecto abierto: título, ruta, versión de Revit, vista activa y unidades.", SinArgumentos),
            new ToolDefinition("revit_list_levels", "Niveles del modelo con su elevación en metros.", SinArgumentos),
            new ToolDefinition("revit_list_views", "Vistas del modelo, opcionalmente de un tipo (view_type).", "{\"type\":\"object\",\"properties\":{\"view_type\":{\"type\":\"string\"},\"limit\":{\"type\":\"integer\"}}}"),
            new ToolDefinition("revit_list_sheets", "Láminas del modelo con su número y nombre.", "{\"type\":\"object\",\"properties\":{\"limit\":{\"type\":\"integer\"}}}"),
            new ToolDefinition("revit_count_by_category", "Cuántos elementos hay de cada categoría.", SinArgumentos),
            new ToolDefinition("revit_find_elements", "Busca elementos por categoría, nivel, tipo o texto en sus parámetros.", "{\"type\":\"object\",\"properties\":{\"category\":{\"type\":\"string\"},\"name_contains\":{\"type\":\"string\"},\"level\":{\"type\":\"string\"},\"limit\":{\"type\":\"integer\"},\"offset\":{\"type\":\"integer\"}}}"),
            new ToolDefinition("revit_get_element", "Un elemento por id, con sus parámetros.", "{\"type\":\"object\",\"properties\":{\"id\":{\"type\":\"integer\"}}}"),
            new ToolDefinition("revit_get_selection", "Los elementos que el usuario tiene seleccionados.", SinArgumentos),
            new ToolDefinition("revit_warnings", "Advertencias del modelo con los elementos implicados.", "{\"type\":\"object\",\"properties\":{\"limit\":{\"type\":\"integer\"}}}"),
            new ToolDefinition("revit_family_types", "Tipos de familia cargados, opcionalmente de una categoría.", "{\"type\":\"object\",\"properties\":{\"category\":{\"type\":\"string\"},\"limit\":{\"type\":\"integer\"}}}"),
            new ToolDefinition("revit_select_elements", "Selecciona en Revit los elementos de ids.", "{\"type\":\"object\",\"properties\":{\"ids\":{\"type\":\"array\"}},\"required\":[\"ids\"]}"),
        };

        /// <summary>
        /// Read tools for geometry, view frames, line styles, other open documents, annotations,
        /// sheets and rebar; positions are given in metres. revit_view_annotations,
        /// revit_sheet_info and revit_rebar_in_hosts are among the names that EjecutarDocumentacion
        /// routes below.
        /// </summary>
        private static IEnumerable<ToolDefinition> DeLecturaGeometria => new[]
        {
            new ToolDefinition("revit_element_geometry", "Caja envolvente y ubicación de los elementos de ids, en metros.", "{\"type\":\"object\",\"properties\":{\"ids\":{\"type\":\"array\"}}}"),
            new ToolDefinition("revit_view_frame", "Marco de una vista: origen, direcciones, recorte y escala.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"}}}"),
            new ToolDefinition("revit_line_styles", "Estilos de línea del proyecto.", SinArgumentos),
            new ToolDefinition("revit_open_documents", "Otros documentos abiertos en la misma sesión.", SinArgumentos),
            new ToolDefinition("revit_source_views", "Vistas de dibujo, leyendas y tablas de otro documento abierto.", "{\"type\":\"object\",\"properties\":{\"document\":{\"type\":\"string\"},\"view_type\":{\"type\":\"string\"},\"name_contains\":{\"type\":\"string\"},\"limit\":{\"type\":\"integer\"}}}"),
            new ToolDefinition("revit_view_annotations", "Anotaciones de una vista con sus cajas y los solapes entre ellas.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"limit\":{\"type\":\"integer\"},\"overlaps\":{\"type\":\"boolean\"}}}"),
            new ToolDefinition("revit_sheet_info", "Una lámina: cajetín, ventanas y tablas colocadas.", "{\"type\":\"object\",\"properties\":{\"sheet_id\":{\"type\":\"integer\"}},\"required\":[\"sheet_id\"]}"),
            new ToolDefinition("revit_rebar_in_hosts", "Armaduras alojadas en los elementos de ids.", "{\"type\":\"object\",\"properties\":{\"host_ids\":{\"type\":\"array\"}}}"),
        };

        /// <summary>
        /// Tools that change the model, each flagged readOnly: false. A "required" list only tells
        /// the client which fields it must send. Handlers such as CambiarParametro and CrearMuros
        /// still read those fields themselves and throw when one is missing.
        /// </summary>
        private static IEnumerable<ToolDefinition> DeEscritura => new[]
        {
            new ToolDefinition("revit_set_parameter", "Cambia un parámetro de un elemento.", "{\"type\":\"object\",\"properties\":{\"id\":{\"type\":\"integer\"},\"parameter\":{\"type\":\"string\"},\"value\":{\"type\":\"string\"}},\"required\":[\"id\",\"parameter\",\"value\"]}", readOnly: false),
            new ToolDefinition("revit_set_parameters", "Cambia parámetros de varios elementos.", "{\"type\":\"object\",\"properties\":{\"parameter\":{\"type\":\"string\"},\"value\":{\"type\":\"string\"},\"ids\":{\"type\":\"array\"}},\"required\":[\"parameter\",\"value\"]}", readOnly: false),
            new ToolDefinition("revit_create_walls", "Crea muros entre puntos [x, y] en metros sobre un nivel.", "{\"type\":\"object\",\"properties\":{\"walls\":{\"type\":\"array\"},\"level\":{\"type\":\"string\"},\"type\":{\"type\":\"string\"},\"height_m\":{\"type\":\"number\"}},\"required\":[\"walls\"]}", readOnly: false),
            new ToolDefinition("revit_create_level", "Crea un nivel a una elevación en metros.", "{\"type\":\"object\",\"properties\":{\"elevation_m\":{\"type\":\"number\"},\"name\":{\"type\":\"string\"}}}", readOnly: false),
            new ToolDefinition("revit_create_grid", "Crea ejes entre dos puntos en metros.", "{\"type\":\"object\",\"properties\":{\"grids\":{\"type\":\"array\"}}}", readOnly: false),
            new ToolDefinition("revit_create_floor", "Crea un suelo con un contorno de puntos en metros.", "{\"type\":\"object\",\"properties\":{\"level\":{\"type\":\"string\"},\"floor_type\":{\"type\":\"string\"},\"boundary\":{\"type\":\"array\"}}}", readOnly: false),
            new ToolDefinition("revit_place_family", "Coloca un tipo de familia en un punto.", "{\"type\":\"object\",\"properties\":{\"type\":{\"type\":\"string\"},\"point\":{\"type\":\"array\"},\"level\":{\"type\":\"string\"},\"z_m\":{\"type\":\"number\"},\"rotation_deg\":{\"type\":\"number\"},\"host_wall_id\":{\"type\":\"integer\"}},\"required\":[\"type\"]}", readOnly: false),
            new ToolDefinition("revit_create_room", "Crea una habitación en un punto de un nivel.", "{\"type\":\"object\",\"properties\":{\"point\":{\"type\":\"array\"},\"level\":{\"type\":\"string\"},\"name\":{\"type\":\"string\"},\"number\":{\"type\":\"string\"}}}", readOnly: false),
            new ToolDefinition("revit_create_view", "Crea una planta, planta estructural o vista 3D.", "{\"type\":\"object\",\"properties\":{\"kind\":{\"type\":\"string\"},\"name\":{\"type\":\"string\"},\"level\":{\"type\":\"string\"}}}", readOnly: false),
            new ToolDefinition("revit_create_sheet", "Crea una lámina con un cajetín.", "{\"type\":\"object\",\"properties\":{\"number\":{\"type\":\"string\"},\"name\":{\"type\":\"string\"}},\"required\":[\"name\",\"number\"]}", readOnly: false),
            new ToolDefinition("revit_move_elements", "Mueve elementos un vector en metros.", "{\"type\":\"object\",\"properties\":{\"dx_m\":{\"type\":\"number\"},\"dy_m\":{\"type\":\"number\"},\"dz_m\":{\"type\":\"number\"},\"ids\":{\"type\":\"array\"}}}", readOnly: false),
            new ToolDefinition("revit_copy_elements", "Copia elementos desplazados un vector en metros.", "{\"type\":\"object\",\"properties\":{\"dx_m\":{\"type\":\"number\"},\"dy_m\":{\"type\":\"number\"},\"dz_m\":{\"type\":\"number\"},\"ids\":{\"type\":\"array\"}}}", readOnly: false),
            new ToolDefinition("revit_rotate_elements", "Gira elementos alrededor de un eje vertical.", "{\"type\":\"object\",\"properties\":{\"center\":{\"type\":\"array\"},\"angle_deg\":{\"type\":\"number\"},\"ids\":{\"type\":\"array\"}}}", readOnly: false),
            new ToolDefinition("revit_delete_elements", "Elimina los elementos de ids.", "{\"type\":\"object\",\"properties\":{\"ids\":{\"type\":\"array\"}}}", readOnly: false),
        };

        /// <summary>
        /// View and sheet documentation tools. Every name in this group is routed by
        /// EjecutarDocumentacion below rather than by a handler in this file.
        /// </summary>
        private static IEnumerable<ToolDefinition> DeDocumentacion => new[]
        {
            new ToolDefinition("revit_view_properties", "Cambia escala, nivel de detalle, estilo visual, disciplina o plantilla de una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"scale\":{\"type\":\"integer\"},\"detail_level\":{\"type\":\"string\"},\"template\":{\"type\":\"string\"},\"discipline\":{\"type\":\"string\"}},\"required\":[\"view_id\"]}", readOnly: false),
            new ToolDefinition("revit_view_crop", "Activa, muestra u oculta el recorte de una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"min\":{\"type\":\"array\"},\"max\":{\"type\":\"array\"},\"active\":{\"type\":\"boolean\"},\"visible\":{\"type\":\"boolean\"},\"annotation_crop\":{\"type\":\"boolean\"}},\"required\":[\"view_id\"]}", readOnly: false),
            new ToolDefinition("revit_duplicate_view", "Duplica una vista, con o sin detalle o como dependiente.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"mode\":{\"type\":\"string\"},\"name\":{\"type\":\"string\"}},\"required\":[\"view_id\"]}", readOnly: false),
            new ToolDefinition("revit_hide_in_view", "Oculta o muestra elementos en una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"hide\":{\"type\":\"boolean\"},\"ids\":{\"type\":\"array\"}}}", readOnly: false),
            new ToolDefinition("revit_place_on_sheet", "Coloca una vista o tabla en una lámina.", "{\"type\":\"object\",\"properties\":{\"sheet_id\":{\"type\":\"integer\"},\"view_id\":{\"type\":\"integer\"},\"center\":{\"type\":\"array\"}},\"required\":[\"sheet_id\",\"view_id\"]}", readOnly: false),
            new ToolDefinition("revit_move_viewports", "Mueve ventanas o tablas de una lámina a nuevos centros.", "{\"type\":\"object\",\"properties\":{\"items\":{\"type\":\"array\"}},\"required\":[\"items\"]}", readOnly: false),
            new ToolDefinition("revit_create_dimensions", "Crea cotas entre referencias de elementos en una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"dimensions\":{\"type\":\"array\"},\"dimension_type\":{\"type\":\"string\"}},\"required\":[\"dimensions\"]}", readOnly: false),
            new ToolDefinition("revit_create_tags", "Etiqueta elementos en una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"tags\":{\"type\":\"array\"}},\"required\":[\"tags\"]}", readOnly: false),
            new ToolDefinition("revit_edit_tags", "Mueve etiquetas, cambia su tipo, orientación o directriz.", "{\"type\":\"object\",\"properties\":{\"tags\":{\"type\":\"array\"},\"text_after_link\":{\"type\":\"string\"}},\"required\":[\"tags\"]}", readOnly: false),
            new ToolDefinition("revit_create_text_notes", "Crea notas de texto en una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"notes\":{\"type\":\"array\"},\"text_type\":{\"type\":\"string\"}},\"required\":[\"notes\"]}", readOnly: false),
            new ToolDefinition("revit_change_type", "Cambia el tipo de los elementos indicados.", "{\"type\":\"object\",\"properties\":{\"type\":{\"type\":\"string\"},\"ids\":{\"type\":\"array\"}},\"required\":[\"type\"]}", readOnly: false),
            new ToolDefinition("revit_rebar_presentation", "Cambia cómo se presentan las armaduras en una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"mode\":{\"type\":\"string\"},\"unobscured\":{\"type\":\"boolean\"},\"ids\":{\"type\":\"array\"}}}", readOnly: false),
        };

        /// <summary>
        /// Detail and annotation tools. The last three, revit_create_filled_regions,
        /// revit_grid_bubbles and revit_create_room_tags, are served at the end of this file by
        /// CrearRegiones, BurbujasDeEjes and EtiquetarHabitaciones.
        /// </summary>
        private static IEnumerable<ToolDefinition> DeDetalle => new[]
        {
            new ToolDefinition("revit_create_detail_lines", "Dibuja líneas y arcos de detalle en una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"line_style\":{\"type\":\"string\"},\"lines\":{\"type\":\"array\"},\"arcs\":{\"type\":\"array\"}}}", readOnly: false),
            new ToolDefinition("revit_copy_views_from_document", "Copia vistas de dibujo, leyendas y tablas de otro documento abierto.", "{\"type\":\"object\",\"properties\":{\"document\":{\"type\":\"string\"},\"view_ids\":{\"type\":\"array\"}}}", readOnly: false),
            new ToolDefinition("revit_edit_text_notes", "Edita el texto, posición, ancho o tipo de notas de texto.", "{\"type\":\"object\",\"properties\":{\"notes\":{\"type\":\"array\"}},\"required\":[\"notes\"]}", readOnly: false),
            new ToolDefinition("revit_create_section", "Crea un corte a partir de dos puntos y una profundidad.", "{\"type\":\"object\",\"properties\":{\"start\":{\"type\":\"array\"},\"end\":{\"type\":\"array\"},\"z_min_m\":{\"type\":\"number\"},\"z_max_m\":{\"type\":\"number\"},\"depth_m\":{\"type\":\"number\"},\"view_type\":{\"type\":\"string\"},\"template\":{\"type\":\"string\"},\"name\":{\"type\":\"string\"},\"scale\":{\"type\":\"integer\"}}}", readOnly: false),
            new ToolDefinition("revit_set_section_box", "Ajusta el recorte de un corte.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"x_min\":{\"type\":\"number\"},\"x_max\":{\"type\":\"number\"},\"z_min\":{\"type\":\"number\"},\"z_max\":{\"type\":\"number\"},\"depth_m\":{\"type\":\"number\"}},\"required\":[\"view_id\"]}", readOnly: false),
            new ToolDefinition("revit_set_view_range", "Ajusta el rango de vista de una planta.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"top_m\":{\"type\":\"number\"},\"cut_m\":{\"type\":\"number\"},\"bottom_m\":{\"type\":\"number\"},\"depth_m\":{\"type\":\"number\"}}}", readOnly: false),
            new ToolDefinition("revit_set_viewport_labels", "Ajusta el título de las ventanas de una lámina.", "{\"type\":\"object\",\"properties\":{\"items\":{\"type\":\"array\"}},\"required\":[\"items\"]}", readOnly: false),
            new ToolDefinition("revit_create_spot_elevations", "Crea cotas de elevación en una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"items\":{\"type\":\"array\"},\"spot_type\":{\"type\":\"string\"}},\"required\":[\"items\"]}", readOnly: false),
            new ToolDefinition("revit_place_view_family", "Coloca familias de detalle o anotación en una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"items\":{\"type\":\"array\"}},\"required\":[\"items\"]}", readOnly: false),
            new ToolDefinition("revit_category_visibility", "Muestra u oculta categorías en una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"items\":{\"type\":\"array\"}},\"required\":[\"view_id\"]}", readOnly: false),
            new ToolDefinition("revit_override_elements", "Cambia color, grosor o medio tono de elementos o categorías en una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"reset\":{\"type\":\"boolean\"},\"halftone\":{\"type\":\"boolean\"},\"line_weight\":{\"type\":\"integer\"},\"ids\":{\"type\":\"array\"}}}", readOnly: false),
            new ToolDefinition("revit_create_filled_regions", "Crea regiones rellenas en una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"regions\":{\"type\":\"array\"},\"region_type\":{\"type\":\"string\"}},\"required\":[\"regions\"]}", readOnly: false),
            new ToolDefinition("revit_grid_bubbles", "Muestra u oculta las burbujas de ejes y niveles en una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"items\":{\"type\":\"array\"}},\"required\":[\"items\"]}", readOnly: false),
            new ToolDefinition("revit_create_room_tags", "Etiqueta habitaciones en una vista.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"items\":{\"type\":\"array\"},\"tag_type\":{\"type\":\"string\"}},\"required\":[\"items\"]}", readOnly: false),
        };

        /// <summary>
        /// Structural modelling, schedule and type tools. Beams, columns and footings each require
        /// both their coordinate list and a type name.
        /// </summary>
        private static IEnumerable<ToolDefinition> DeModelado => new[]
        {
            new ToolDefinition("revit_create_beams", "Crea vigas entre puntos en metros.", "{\"type\":\"object\",\"properties\":{\"beams\":{\"type\":\"array\"},\"level\":{\"type\":\"string\"},\"type\":{\"type\":\"string\"}},\"required\":[\"beams\",\"type\"]}", readOnly: false),
            new ToolDefinition("revit_create_columns", "Crea columnas en puntos en metros.", "{\"type\":\"object\",\"properties\":{\"points\":{\"type\":\"array\"},\"type\":{\"type\":\"string\"},\"base_level\":{\"type\":\"string\"},\"top_level\":{\"type\":\"string\"},\"base_offset_m\":{\"type\":\"number\"},\"top_offset_m\":{\"type\":\"number\"},\"rotation_deg\":{\"type\":\"number\"},\"structural\":{\"type\":\"boolean\"},\"top_level_override\":{\"type\":\"string\"}},\"required\":[\"points\",\"type\"]}", readOnly: false),
            new ToolDefinition("revit_create_footings", "Crea zapatas aisladas en puntos en metros.", "{\"type\":\"object\",\"properties\":{\"points\":{\"type\":\"array\"},\"type\":{\"type\":\"string\"},\"level\":{\"type\":\"string\"},\"offset_m\":{\"type\":\"number\"},\"rotation_deg\":{\"type\":\"number\"}},\"required\":[\"points\",\"type\"]}", readOnly: false),
            new ToolDefinition("revit_create_openings", "Crea huecos en muros.", "{\"type\":\"object\",\"properties\":{\"openings\":{\"type\":\"array\"}},\"required\":[\"openings\"]}", readOnly: false),
            new ToolDefinition("revit_create_schedule", "Crea una tabla de planificación de una categoría con los campos pedidos.", "{\"type\":\"object\",\"properties\":{\"category\":{\"type\":\"string\"},\"name\":{\"type\":\"string\"},\"itemize\":{\"type\":\"boolean\"},\"fields\":{\"type\":\"array\"},\"sort_by\":{\"type\":\"array\"},\"filters\":{\"type\":\"array\"}},\"required\":[\"category\"]}", readOnly: false),
            new ToolDefinition("revit_duplicate_type", "Duplica un tipo y le aplica parámetros.", "{\"type\":\"object\",\"properties\":{\"type\":{\"type\":\"string\"},\"new_name\":{\"type\":\"string\"}},\"required\":[\"new_name\",\"type\"]}", readOnly: false),
            new ToolDefinition("revit_set_type_parameters", "Cambia parámetros de un tipo.", "{\"type\":\"object\",\"properties\":{\"type\":{\"type\":\"string\"}},\"required\":[\"type\"]}", readOnly: false),
        };

        /// <summary>
        /// revit_render passes no readOnly argument, and LimitePara gives it a 30-minute limit
        /// instead of the 2-minute default.
        /// </summary>
        private static IEnumerable<ToolDefinition> DeRender => new[]
        {
            new ToolDefinition("revit_render", "Imágenes realistas del modelo abierto desde ángulos, desde la calle, dentro de habitaciones o de una vista existente.", "{\"type\":\"object\",\"properties\":{\"view_id\":{\"type\":\"integer\"},\"street\":{\"type\":\"boolean\"},\"style\":{\"type\":\"string\"},\"background\":{\"type\":\"string\"},\"pixels\":{\"type\":\"integer\"},\"level\":{\"type\":\"string\"},\"angles\":{\"type\":\"array\"},\"rooms\":{\"type\":\"array\"}}}"),
        };

        /// <summary>
        /// Script execution and batch runs. Both get the 30-minute limit from LimitePara.
        /// EjecutarLote caps a revit_run_batch call at 200 entries and treats a missing
        /// stop_on_error as false.
        /// </summary>
        private static IEnumerable<ToolDefinition> DeCodigo => new[]
        {
            new ToolDefinition("revit_execute_code", "Ejecuta un script C# sobre la API de Revit (app, uidoc, doc, sel, input, log).", "{\"type\":\"object\",\"properties\":{\"code\":{\"type\":\"string\"},\"members\":{\"type\":\"string\"},\"transaction\":{\"type\":\"boolean\"},\"transaction_name\":{\"type\":\"string\"},\"input\":{\"type\":\"string\"}},\"required\":[\"code\"]}", readOnly: false),
            new ToolDefinition("revit_run_batch", "Ejecuta varias herramientas seguidas en una sola llamada.", "{\"type\":\"object\",\"properties\":{\"calls\":{\"type\":\"array\"},\"stop_on_error\":{\"type\":\"boolean\"}},\"required\":[\"calls\"]}", readOnly: false),
        };

        /// <summary>
        /// Maps a tool name to its documentation handler and returns that handler's JSON. Any name
        /// not listed yields null, so null here means "not routed by this method" and not an empty
        /// answer. The list mixes write tools with three read tools from DeLecturaGeometria.
        /// </summary>
        private string? EjecutarDocumentacion(string nombre, UIDocument uidoc, Document doc, JsonElement a) => nombre switch
        {
            "revit_view_annotations" => AnotacionesDeVista(doc, uidoc, a),
            "revit_view_properties" => PropiedadesDeVista(doc, a),
            "revit_sheet_info" => InfoDeLamina(doc, a),
            "revit_rebar_in_hosts" => ArmadurasEnAnfitriones(doc, a),
            "revit_view_crop" => Recorte(doc, a),
            "revit_duplicate_view" => DuplicarVista(doc, a),
            "revit_hide_in_view" => OcultarEnVista(doc, uidoc, a),
            "revit_place_on_sheet" => ColocarEnLamina(doc, a),
            "revit_move_viewports" => MoverVentanas(doc, a),
            "revit_create_dimensions" => CrearCotas(doc, uidoc, a),
            "revit_create_tags" => CrearEtiquetas(doc, uidoc, a),
            "revit_edit_tags" => CambiarEtiquetas(doc, a),
            "revit_create_text_notes" => CrearTextos(doc, uidoc, a),
            "revit_change_type" => CambiarTipo(doc, a),
            "revit_rebar_presentation" => PresentacionArmadura(doc, uidoc, a),
            _ => null,
        };

        /// <summary>
        /// Runs the calls of revit_run_batch through a BatchRunContext that carries the provider,
        /// the application, the parsed call list and a result list. It then serialises whatever
        /// WriteResults writes.
        /// </summary>
        private string EjecutarLote(UIApplication app, Document doc, JsonElement a)
        {
            // ListaObligatoria throws before anything runs when "calls" is missing, not an array,
            // empty or longer than 200. A batch of 201 calls is therefore refused whole rather
            // than cut short. A missing or non-boolean stop_on_error reads as false, and the
            // stopwatch starts here, before RunAll.
            var contexto = new BatchRunContext
            {
                lista = ListaObligatoria(a, "calls", 200),
                Provider = this,
                resultados = new List<(string, bool, string)>(),
                app = app,
                detener = Booleano(a, "stop_on_error") ?? false,
                reloj = Stopwatch.StartNew(),
            };
            // RunAll is called before WriteResults is handed to JsonOut.Escribir; the result list
            // paired with it is created empty above.
            contexto.RunAll();
            return JsonOut.Escribir(contexto.WriteResults);
        }

        /// <summary>
        /// Lists the document's warnings. "count" is the full number returned by GetWarnings, while
        /// the array holds at most limite entries. For example, 40 warnings with limite 10 answer
        /// count 40 and list the first 10. A limite of 0 or below leaves the array empty, because
        /// Take returns nothing for those values.
        /// </summary>
        private static string Advertencias(Document doc, int limite)
        {
            IList<FailureMessage> avisos = doc.GetWarnings();
            return JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                w.WriteNumber("count", avisos.Count);
                w.WriteStartArray("warnings");
                // Each listed warning becomes an object with its description text and the ids of
                // the elements it names.
                foreach (FailureMessage m in avisos.Take(limite))
                {
                    w.WriteStartObject();
                    w.WriteString("text", m.GetDescriptionText());
                    w.WriteStartArray("element_ids");
                    // Ids go through ElementIdConverter.ToLong, so the JSON carries plain integers
                    // whatever the ElementId form is.
                    foreach (ElementId id in m.GetFailingElements()) w.WriteNumberValue(ElementIdConverter.ToLong(id));
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            });
        }

        /// <summary>
        /// Returns loaded family types, optionally filtered by a case-insensitive substring of the
        /// category name. A blank categoria keeps every symbol; with a filter, symbols whose
        /// category is null are dropped. The list is sorted by GetSymbolDisplayName before Take, so
        /// the limit keeps the first names in that order.
        /// </summary>
        private static string TiposDeFamilia(Document doc, string categoria, int limite)
        {
            var tipos = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => string.IsNullOrWhiteSpace(categoria)
                            || (s.Category != null && s.Category.Name.IndexOf(categoria, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(GetSymbolDisplayName).Take(limite).ToList();
            return JsonOut.Escribir(w =>
            {
                w.WriteStartObject();
                // Unlike Advertencias, "count" here is taken after Take, so it is the number of
                // types returned and not the total in the project.
                w.WriteNumber("count", tipos.Count);
                w.WriteStartArray("types");
                foreach (FamilySymbol s in tipos)
                {
                    w.WriteStartObject();
                    w.WriteNumber("id", Id(s));
                    // The family name comes from the Family element when it is available and falls
                    // back to the symbol's own FamilyName when Family is null.
                    JsonOut.TextoONulo(w, "family", s.Family?.Name ?? s.FamilyName);
                    w.WriteString("name", s.Name);
                    // The category can only be null here when no categoria filter was given, since
                    // the filter above excludes symbols without a category.
                    JsonOut.TextoONulo(w, "category", s.Category?.Name);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            });
        }

        /// <summary>
        /// Replaces the user's current selection with the ids taken from the arguments and echoes
        /// them back as selected_ids. No transaction is opened, because setting the selection does
        /// not modify the model.
        /// </summary>
        private static string Seleccionar(UIDocument uidoc, Document doc, JsonElement a)
        {
            List<ElementId> ids = IdsDe(doc, a);
            uidoc.Selection.SetElementIds(ids);
            return RespuestaIds("selected_ids", ids.Select(ToLongId));
        }

        /// <summary>
        /// Sets one named parameter on one element. id, parameter and value are all required. The
        /// element, the parameter and its read-only state are checked before any transaction
        /// starts, so bad input fails without opening one.
        /// </summary>
        private static string CambiarParametro(Document doc, JsonElement a)
        {
            long id = Args.Largo(a, "id") ?? throw new InvalidOperationException("Falta id.");
            string nombre = Args.Texto(a, "parameter") ?? throw new InvalidOperationException("Falta parameter.");
            string valor = Args.Texto(a, "value") ?? throw new InvalidOperationException("Falta value.");
            Element e = ElementoPorId(doc, id);
            // LookupParameter matches by name and returns the first parameter it finds. When two
            // parameters share a name, the first one found is the one changed.
            Parameter p = e.LookupParameter(nombre) ?? throw new InvalidOperationException("El elemento no tiene el parámetro \"" + nombre + "\".");
            if (p.IsReadOnly) throw new InvalidOperationException("El parámetro \"" + nombre + "\" es de solo lectura.");
            bool hecho = false;
            // AplicarParametro runs as the transaction body and its result is captured in hecho.
            // avisos receives the text of the warnings that were silenced during the commit.
            var avisos = EnTransaccionConAvisos(doc, "cambiar " + nombre, () => hecho = AplicarParametro(p, valor));
            // hecho is checked only after the transaction has returned. A value that
            // AplicarParametro did not apply produces this error, which names the value.
            if (!hecho) throw new InvalidOperationException("Revit no aceptó el valor \"" + valor + "\".");
            // The answer carries the id, an empty error list (which Respuesta leaves out because
            // it is empty), any warnings, and the parameter's value as read back after the change.
            return Respuesta("ids", new[] { id }, new List<string>(), avisos, w => JsonOut.TextoONulo(w, "value", ValorDeParametro(p)));
        }

        /// <summary>
        /// Creates straight walls from a list of start/end entries given in metres. All of them are
        /// made inside one transaction, and each wall runs as its own batch item.
        /// </summary>
        private static string CrearMuros(Document doc, JsonElement a)
        {
            var lista = ListaObligatoria(a, "walls", MaximoPorLlamada);
            Level nivel = NivelPorTexto(doc, Args.Texto(a, "level"));
            string texto = Args.Texto(a, "type");
            // With no type given, the first WallType the collector returns is used. With a name,
            // whatever TipoPorTexto returns must be a WallType: `as` turns any other element type
            // into null, and the `??` then throws. A name that resolves to a floor type is
            // therefore rejected with this message.
            WallType tipo = string.IsNullOrWhiteSpace(texto)
                ? new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault()
                : TipoPorTexto(doc, texto) as WallType ?? throw new InvalidOperationException("\"" + texto + "\" no es un tipo de muro.");
            // Reached only when no type name was given and the project holds no wall types at all.
            if (tipo == null) throw new InvalidOperationException("El proyecto no tiene tipos de muro.");
            // height_m defaults to 3.0 m. It is multiplied by PiesPorMetro, the same metre-to-foot
            // factor that Pies applies to the points, because Wall.Create takes a height in feet.
            double alto = (Args.Numero(a, "height_m") ?? 3.0) * PiesPorMetro;
            var creadas = new List<long>();
            var errores = new List<string>();
            var avisos = EnTransaccionConAvisos(doc, "crear muros", () =>
            {
                // n starts at 0 and is raised before each item runs, so the labels count from 1.
                // "muro 2" always names the second entry of walls, even when the first entry
                // failed.
                int n = 0;
                foreach (JsonElement m in lista)
                {
                    n++;
                    // A failure in one wall, such as equal start and end points that
                    // Line.CreateBound rejects, is stored as "muro n: message" and the loop
                    // continues. The transaction still commits the walls that were made. For
                    // example, three entries with a bad second one answer with two ids and one
                    // error.
                    UnoDelLote(doc, "muro " + n, errores, () =>
                    {
                        // A point given as [x, y] takes the level's elevation, already in feet, as
                        // its z. A third value is read as metres and converted. For example, start
                        // [2, 0] on a level at 10 ft becomes XYZ(2·PiesPorMetro, 0, 10).
                        XYZ p0 = Pies(PuntoXY(m, "start"), nivel.Elevation), p1 = Pies(PuntoXY(m, "end"), nivel.Elevation);
                        // The wall is created with a base offset of 0, no flip and as
                        // non-structural, on the resolved level and type.
                        Wall muro = Wall.Create(doc, Line.CreateBound(p0, p1), tipo.Id, nivel.Id, alto, 0, false, false);
                        creadas.Add(Id(muro));
                    });
                }
            });
            return Respuesta("ids", creadas, errores, avisos);
        }

        /// <summary>
        /// Fills a FilledRegionBatch and runs its CreateFilledRegions as the body of one
        /// transaction. The view, the item list and the available types are resolved first, so
        /// argument errors throw before any change is made.
        /// </summary>
        private static string CrearRegiones(Document doc, UIDocument uidoc, JsonElement a)
        {
            var trabajo = new FilledRegionBatch();
            trabajo.doc = doc;
            // VistaDe uses view_id when it is present and the active view otherwise. It throws
            // when the id is not a view or when there is no active view.
            trabajo.ActiveView = VistaDe(doc, uidoc, a, "view_id");
            trabajo.lista = ListaObligatoria(a, "regions", MaximoPorLlamada);
            // Every FilledRegionType in the project is handed to the batch. If there are none, the
            // call stops here, before any transaction is opened.
            trabajo.tipos = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
            if (trabajo.tipos.Count == 0) throw new InvalidOperationException("El proyecto no tiene tipos de región rellena.");
            // region_type is passed on as read and may be null when the argument is absent.
            trabajo.general = Args.Texto(a, "region_type");
            // The result lists are created before the transaction, so the handler can read them
            // for Respuesta once the job has run.
            trabajo.creadas = new List<long>();
            trabajo.errores = new List<string>();
            // Any exception that escapes CreateFilledRegions makes EnTransaccionConAvisos roll
            // back the whole transaction and rethrow it to the caller. Failures recorded in
            // errores do not do this.
            var avisos = EnTransaccionConAvisos(doc, "regiones rellenas", trabajo.CreateFilledRegions);
            return Respuesta("ids", trabajo.creadas, trabajo.errores, avisos, null);
        }

        /// <summary>
        /// Follows the same pattern as CrearRegiones, using a DatumBubbleSetter driven by "items".
        /// The ids it reports are read from hechos after the transaction.
        /// </summary>
        private static string BurbujasDeEjes(Document doc, UIDocument uidoc, JsonElement a)
        {
            var trabajo = new DatumBubbleSetter();
            trabajo.doc = doc;
            trabajo.ActiveView = VistaDe(doc, uidoc, a, "view_id");
            // "items" is required, must be non-empty and may hold at most MaximoPorLlamada
            // entries; otherwise ListaObligatoria throws before the transaction starts.
            trabajo.lista = ListaObligatoria(a, "items", MaximoPorLlamada);
            trabajo.hechos = new List<long>();
            trabajo.errores = new List<string>();
            var avisos = EnTransaccionConAvisos(doc, "burbujas de ejes", trabajo.CreateDatumBubbles);
            return Respuesta("ids", trabajo.hechos, trabajo.errores, avisos, null);
        }

        /// <summary>
        /// Follows the same pattern for room tags, using a RoomTagBatch with "items" and an
        /// optional tag type. Its ids come from creadas and its per-item failures from errores.
        /// </summary>
        private static string EtiquetarHabitaciones(Document doc, UIDocument uidoc, JsonElement a)
        {
            var trabajo = new RoomTagBatch();
            trabajo.doc = doc;
            trabajo.ActiveView = VistaDe(doc, uidoc, a, "view_id");
            trabajo.lista = ListaObligatoria(a, "items", MaximoPorLlamada);
            // A blank or missing tag_type leaves tipo null; otherwise the symbol is looked up by
            // BuscarSimbolo before the transaction opens.
            trabajo.tipo = SimboloOpcional(doc, Args.Texto(a, "tag_type"));
            trabajo.creadas = new List<long>();
            trabajo.errores = new List<string>();
            // The job's CreateRoomTags runs inside one transaction, whose silenced warnings are
            // returned alongside the ids and errors.
            var avisos = EnTransaccionConAvisos(doc, "etiquetas de habitación", trabajo.CreateRoomTags);
            return Respuesta("ids", trabajo.creadas, trabajo.errores, avisos, null);
        }
    }
}
