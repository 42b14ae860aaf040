/*
 * Holds the static phrase tables that the chat window uses to turn a typed or spoken request into
 * a command code, a multi-step workflow, a suite module to open, a memory reset or a help request.
 * A phrase can resolve in two steps: "crear muro" maps to CREATE_WALLS in DirectCommandMapping,
 * and AutoCreateCommandMap then turns CREATE_WALLS into CREATE_WALL. The phrase dictionaries use
 * OrdinalIgnoreCase, so "Crear Muro" finds the same entry. EquivalentesDeBundles uses Ordinal, so
 * bundle ids must match exactly. VoiceCommandVariations uses the default comparer and is
 * case-sensitive. Every field is static readonly, so each table is built once and shared by every
 * window.
 */
using System;
using System.Windows;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Interfaz de Chat IA - El asistente de Revit (como Claude, pero integrado en Revit)
    /// </summary>
    public partial class ChatWindow : Window
    {
    /// <summary>
    /// Because this flag is static, one value is shared by every ChatWindow in the process. It
    /// starts false only once, when the type is first loaded, and not each time a window opens.
    /// After any window sets it to true, later windows in the same session see true until the
    /// add-in's process ends.
    /// </summary>
    private static bool _welcomeMessageShown = false;

    /// <summary>
    /// Accented and unaccented spellings are both listed because an ordinal comparison treats "que"
    /// and "qué" as different text. The array carries no comparer, so any case or accent folding
    /// comes from whatever reads it. Entries with a trailing space, such as "como " and "porque ",
    /// only occur in text where that word is followed by a space. For example, "comodo" does not
    /// contain "como ". Some entries begin with another entry: "para que" is the start of "para que
    /// sirve", and "que significa" overlaps with "qué significa" only when the accent is dropped.
    /// </summary>
    private static readonly string[] InformationalOpeners = new string[]
    {
        "que es", "qué es", "que son", "qué son", "como ", "cómo ", "por que", "por qué",
        "porque ", "porqué ", "para que", "para qué", "cual es", "cuál es", "cuales son",
        "cuáles son", "explica", "explícame", "explicame", "diferencia entre",
        "que significa", "qué significa", "para que sirve", "para qué sirve",
        "que recomiendas", "qué recomiendas"
    };

    /// <summary>
    /// Comandos conocidos que el usuario puede escribir de forma directa (sin necesidad
    /// de pasar por el LLM y gastar tokens). Detectados por keyword en el mensaje.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> DirectCommandMapping = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        // ARQUITECTURA — Vistas y hojas
        { "crear vistas por nivel", "CREATE_VIEWS_BY_LEVEL" },
        { "crear vistas nivel", "CREATE_VIEWS_BY_LEVEL" },
        { "vistas por nivel", "CREATE_VIEWS_BY_LEVEL" },
        { "crear leyendas", "CREATE_LEGENDS" },
        { "leyendas", "CREATE_LEGENDS" },
        { "crear hojas por nivel", "CREATE_SHEETS_BY_LEVEL" },
        { "hojas por nivel", "CREATE_SHEETS_BY_LEVEL" },
        { "crear vistas scope box", "CREATE_VIEWS_SCOPEBOX" },
        { "crear vistas habitacion", "CREATE_VIEWS_ROOM" },
        { "crear hojas categoria", "CREATE_SHEETS_CATEGORY" },
        { "crear planos estructurales", "CREATE_STRUCTURAL_PLANS" },
        { "crear estructurales", "CREATE_STRUCTURAL_PLANS" },
        { "planos estructurales", "CREATE_STRUCTURAL_PLANS" },

        // ARQUITECTURA — Tags
        { "etiquetar muros", "TAG_WALLS" },
        { "etiqueta muros", "TAG_WALLS" },
        { "tag muros", "TAG_WALLS" },
        { "taggear muros", "TAG_WALLS" },
        { "etiquetar puertas", "TAG_DOORS" },
        { "etiqueta puertas", "TAG_DOORS" },
        { "tag puertas", "TAG_DOORS" },
        { "etiquetar ventanas", "TAG_WINDOWS" },
        { "etiqueta ventanas", "TAG_WINDOWS" },
        { "tag ventanas", "TAG_WINDOWS" },
        { "etiquetar habitaciones", "TAG_ROOMS" },
        { "tag habitaciones", "TAG_ROOMS" },
        { "etiquetar rooms", "TAG_ROOMS" },
        { "etiquetar paneles", "TAG_CURTAIN_PANELS" },

        // ESTRUCTURA — Tags
        { "etiquetar columnas", "TAG_COLUMNS" },
        { "tag columnas", "TAG_COLUMNS" },
        { "etiquetar vigas", "TAG_BEAMS" },
        { "tag vigas", "TAG_BEAMS" },
        { "etiquetar fundaciones", "TAG_FOUNDATIONS" },
        { "tag fundaciones", "TAG_FOUNDATIONS" },

        // MEP — Tags
        { "etiquetar luminarias", "TAG_LIGHTING_FIXTURES" },
        { "tag luminarias", "TAG_LIGHTING_FIXTURES" },
        { "etiquetar tomacorrientes", "TAG_ELECTRICAL_FIXTURES" },
        { "tag tomacorrientes", "TAG_ELECTRICAL_FIXTURES" },
        { "etiquetar tomas", "TAG_ELECTRICAL_FIXTURES" },
        { "etiquetar interruptores", "TAG_SWITCHES" },
        { "tag interruptores", "TAG_SWITCHES" },
        { "etiquetar tableros", "TAG_PANELS" },
        { "tag tableros", "TAG_PANELS" },
        { "etiquetar sanitarios", "TAG_PLUMBING_FIXTURES" },
        { "tag sanitarios", "TAG_PLUMBING_FIXTURES" },
        { "etiquetar hvac", "TAG_HVAC" },
        { "tag hvac", "TAG_HVAC" },
        { "etiquetar difusores", "TAG_DIFFUSERS" },
        { "tag difusores", "TAG_DIFFUSERS" },

        // ARQUITECTURA — Acotaciones
        { "acotar muros", "DIM_WALLS" },
        { "acota muros", "DIM_WALLS" },
        { "dimensionar muros", "DIM_WALLS" },
        { "acotar habitaciones", "DIM_ROOMS" },
        { "acota habitaciones", "DIM_ROOMS" },
        { "acotar rooms", "DIM_ROOMS" },
        { "acotar muros exteriores", "DIM_EXTERIOR_WALLS" },
        { "acotar muros interiores", "DIM_INTERIOR_WALLS" },
        { "acotar muros y ejes", "DIM_WALLS_GRIDS" },
        { "acotar ejes", "DIM_GRIDS" },

        // ESTRUCTURA — Acotaciones
        { "acotar columnas", "DIM_COLUMNS" },
        { "acota columnas", "DIM_COLUMNS" },
        { "acotar fundaciones", "DIM_FOUNDATIONS" },
        { "acotar ejes estructurales", "DIM_STRUCTURAL_GRIDS" },
        { "acotar grids", "DIM_STRUCTURAL_GRIDS" },
        { "acotar estructura", "DIM_STRUCTURE" },
        { "acotar todo estructural", "DIM_STRUCTURE" },

        // MEP — Acotaciones
        { "acotar luminarias", "DIM_LIGHTING" },
        { "acotar sanitarios", "DIM_PLUMBING" },

        // DOCUMENTACIÓN
        { "colocar vistas en hojas", "PLACE_VIEWS_ON_SHEETS" },
        { "colocar vistas", "PLACE_VIEWS_ON_SHEETS" },
        { "vistas en hojas", "PLACE_VIEWS_ON_SHEETS" },
        { "crear planos electricos", "CREATE_ELECTRICAL_PLANS" },
        { "planos electricos", "CREATE_ELECTRICAL_PLANS" },
        { "crear planos sanitarios", "CREATE_PLUMBING_PLANS" },
        { "planos sanitarios", "CREATE_PLUMBING_PLANS" },
        { "crear planos mecanicos", "CREATE_MECHANICAL_PLANS" },
        { "planos mecanicos", "CREATE_MECHANICAL_PLANS" },

        // GENERACIÓN (crear elementos)
        { "crear muros", "CREATE_WALLS" },
        { "crear muro", "CREATE_WALLS" },
        { "crear puertas", "CREATE_DOORS" },
        { "crear puerta", "CREATE_DOORS" },
        { "crear ventanas", "CREATE_WINDOWS" },
        { "crear ventana", "CREATE_WINDOWS" },
        { "crear niveles", "CREATE_LEVELS" },
        { "crear nivel", "CREATE_LEVELS" },
        { "crear habitaciones", "CREATE_ROOMS" },
        { "crear habitacion", "CREATE_ROOMS" },
        { "crear columnas", "CREATE_COLUMNS" },
        { "crear columna", "CREATE_COLUMNS" },
        { "crear vigas", "CREATE_BEAMS" },
        { "crear viga", "CREATE_BEAMS" },
        { "crear losas", "CREATE_SLABS" },
        { "crear losa", "CREATE_SLABS" },
        { "crear fundaciones", "CREATE_FOUNDATIONS" },
        { "crear fundacion", "CREATE_FOUNDATIONS" },

        // TABLAS, VISTAS Y REVISION DEL MODELO
        { "crear tablas", "SMART_SCHEDULER" },
        { "crear tabla", "SMART_SCHEDULER" },
        { "crear tablas de cuantificacion", "SMART_SCHEDULER" },
        { "tablas de cuantificacion", "SMART_SCHEDULER" },
        { "tabla de cuantificacion", "SMART_SCHEDULER" },
        { "crear tabla de planificacion", "SMART_SCHEDULER" },
        { "crear tablas de planificacion", "SMART_SCHEDULER" },
        { "tablas de planificacion", "SMART_SCHEDULER" },
        { "crear vista 3d", "CREATE_3D_VIEW" },
        { "vista 3d", "CREATE_3D_VIEW" },
        { "crear secciones", "CREATE_SECTION" },
        { "crear seccion", "CREATE_SECTION" },
        { "detectar interferencias", "CLASH_DETECTION" },
        { "detectar choques", "CLASH_DETECTION" },
        { "salud del modelo", "MODEL_HEALTH_CHECK" },
        { "ver advertencias", "FIND_WARNINGS" },
        { "buscar advertencias", "FIND_WARNINGS" },
        { "purgar modelo", "PURGE_UNUSED" },
        { "purgar no usados", "PURGE_UNUSED" },
        { "contar elementos", "ELEMENT_COUNT_REPORT" },
        { "reporte de areas", "ROOM_AREA_REPORT" },
        { "areas de ambientes", "ROOM_AREA_REPORT" },
    };

    // ═══════════════════════════════════════════════
    // DETECCION DE COMANDOS PELIGROSOS
    // ═══════════════════════════════════════════════

    /// <summary>
    /// Marcadores que indican que un comando es destructivo o de gran alcance.
    /// Se compara contra el nombre del comando en mayusculas.
    /// </summary>
    private static readonly string[] DestructiveCommandMarkers = new string[]
    {
        "DELETE", "PURGE", "REMOVE", "UNJOIN", "DEMOLISH", "CLEAR_"
    };

    /// <summary>
    /// Mapea el codigo interno (ej: "CREATE_WALLS") al comando de auto-creacion equivalente.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> AutoCreateCommandMap = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "CREATE_WALLS", "CREATE_WALL" },
        { "CREATE_DOORS", "CREATE_DOOR" },
        { "CREATE_WINDOWS", "CREATE_WINDOW" },
        { "CREATE_COLUMNS", "CREATE_COLUMN" },
        { "CREATE_FLOORS", "CREATE_FLOOR" },
        { "CREATE_CEILINGS", "CREATE_CEILING" },
        { "CREATE_LEGENDS", "CREATE_LEGEND" },
        { "SMART_SCHEDULER", "SMART_SCHEDULER" },
        { "CREATE_3D_VIEW", "CREATE_3D_VIEW" },
        { "CREATE_SECTION", "CREATE_SECTION" },
        { "CLASH_DETECTION", "CLASH_DETECTION" },
        { "MODEL_HEALTH_CHECK", "MODEL_HEALTH_CHECK" },
        { "FIND_WARNINGS", "FIND_WARNINGS" },
        { "PURGE_UNUSED", "PURGE_UNUSED" },
        { "ELEMENT_COUNT_REPORT", "ELEMENT_COUNT_REPORT" },
        { "ROOM_AREA_REPORT", "ROOM_AREA_REPORT" }
    };

    /// <summary>
    /// Flujos predefinidos que encadenan varios comandos.
    /// Cada entrada tiene:
    ///   - Keywords: disparadores textuales
    ///   - Identifier: etiqueta humana para el mensaje
    ///   - Steps: lista de pares (comandoId, nombreHumano) en orden
    /// </summary>
    private static readonly (string[] Keywords, string Identifier, (string CommandId, string Human)[] Steps)[] Workflows = new[]
    {
        (
            new[] { "documentar el proyecto", "documenta el proyecto", "documentar proyecto", "documentacion completa", "documentación completa", "documenta todo" },
            "Documentar el proyecto",
            new (string, string)[]
            {
                ("CREATE_ALL_FLOOR_PLANS", "Crear vistas de planta por nivel"),
                ("TAG_ALL_ELEMENTS", "Etiquetar elementos"),
                ("DIMENSION_WALLS", "Acotar muros"),
                ("CREATE_SHEETS", "Crear láminas"),
                ("PLACE_VIEWS_ON_SHEETS", "Colocar vistas en láminas")
            }
        ),
        (
            new[] { "limpiar el modelo", "limpia el modelo", "limpieza del modelo" },
            "Limpiar el modelo",
            new (string, string)[]
            {
                ("PURGE_UNUSED", "Purgar elementos no usados"),
                ("FIND_WARNINGS", "Buscar advertencias"),
                ("MODEL_HEALTH_CHECK", "Chequeo de salud del modelo")
            }
        ),
        (
            // REVISAR / AUDITAR el modelo (diagnostico de solo-lectura)
            new[] { "revisar el modelo", "revisa el modelo", "auditar el modelo", "audita el modelo",
                    "auditoria del modelo", "auditoría del modelo" },
            "Revisar el modelo",
            new (string, string)[]
            {
                ("MODEL_HEALTH_CHECK", "Chequeo de salud"),
                ("FIND_WARNINGS", "Advertencias activas"),
                ("CHECK_LEVELS", "Verificar niveles"),
                ("CHECK_ROOMS", "Verificar ambientes")
            }
        ),
        (
            // PREPARAR ENTREGA: chequear + purgar + exportar PDF por lote
            new[] { "preparar entrega", "preparar para entrega", "prepara la entrega", "preparar la entrega" },
            "Preparar entrega",
            new (string, string)[]
            {
                ("MODEL_HEALTH_CHECK", "Chequeo de salud"),
                ("PURGE_UNUSED", "Purgar no usados"),
                ("EXPORT_PDF_BATCH", "Exportar láminas a PDF")
            }
        ),
        (
            new[] { "resumen del proyecto", "cuanto tiene el proyecto", "cuánto tiene el proyecto",
                    "resumen completo del modelo" },
            "Resumen del proyecto",
            new (string, string)[]
            {
                ("ELEMENT_COUNT_REPORT", "Conteo de elementos por categoría"),
                ("ROOM_AREA_REPORT", "Reporte de áreas de ambientes"),
                ("FIND_WARNINGS", "Advertencias activas")
            }
        )
    };

    /// <summary>
    /// Modulos de la SUITE que el conserje puede convocar directamente por chat.
    /// Cada entrada: keywords + sustantivos extra + label + descripcion + accion.
    /// Los que necesitan seleccion del usuario manejan su propio flujo.
    /// </summary>
    private static readonly (string[] Keywords, string[] ExtraNouns, string Label, string Desc, Action<Autodesk.Revit.UI.UIApplication> Action)[] SuiteModules = new (string[] Keywords, string[] ExtraNouns, string Label, string Desc, Action<Autodesk.Revit.UI.UIApplication> Action)[]
    {
        // ═══ REFUERZO / ARMADO DE ELEMENTOS (requieren seleccion en Revit) ═══
        (
            new[] { "aceros en las zapatas", "acero en zapatas", "aceros en zapatas",
                    "acero en la zapata", "reforzar zapata", "reforzar zapatas",
                    "refuerzo de zapata", "refuerzo de zapatas", "abrir zapata", "abre zapata" },
            new[] { "zapata", "zapatas" },
            "Refuerzo de Zapatas",
            "Convoco al especialista de Zapatas. Si no tienes una zapata seleccionada, tócala en Revit para continuar.",
            app => { Evvilin.Structural.Commands.Zapata.PushButton.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "aceros en las vigas", "acero en vigas", "aceros en vigas",
                    "reforzar viga", "reforzar vigas", "refuerzo de viga", "refuerzo de vigas",
                    "abrir viga", "abre viga" },
            new[] { "viga", "vigas" },
            "Refuerzo de Vigas",
            "Convoco al especialista de Vigas. Si no tienes vigas seleccionadas, selecciónalas en Revit con una ventana.",
            app => InvokeRebarCommand("RalnoVan.Commands.GenerateRebar.CmdBeamRebar", app)
        ),
        (
            new[] { "aceros en las losas", "acero en losas", "aceros en losas",
                    "reforzar losa", "reforzar losas", "refuerzo de losa", "refuerzo de losas",
                    "abrir losa", "abre losa" },
            new[] { "losa", "losas" },
            "Refuerzo de Losas",
            "Convoco al especialista de Losas.",
            app => { MelmeBex.Commands.Losa.PushButton.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "encofrar", "tarrajeo", "abrir encofra", "abrir encofrado" },
            new[] { "encofrado", "encofra" },
            "Encofrado",
            "Convoco al especialista de Encofrado.",
            app => { MelmeBex.Commands.Encofra.PushButton.OpenFromUiApp(app, out _); }
        ),

        // ═══ METRADOS Y COSTOS DEL PROYECTO ═══
        (
            new[] { "abrir metrados", "abre metrados", "hacer metrados", "hacer el metrado", "metrado del proyecto", "calcular metrados" },
            new[] { "metrados", "metrado" },
            "Metrados",
            "Convoco al especialista de Metrados del proyecto.",
            app => { MelmeBex.Commands.Metrados.AbrirMetradosCommand.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "abrir costos", "abre costos", "abrir presupuesto", "abre presupuesto", "hacer el presupuesto" },
            new[] { "costos", "presupuesto", "presupuestos" },
            "Costos",
            "Convoco al especialista de Costos y Presupuestos.",
            app =>
            {
                // Unlike the other suite modules, which receive only the UIApplication and an out
                // value, this one passes the document to AbrirDesdeSuite, so it has to be checked
                // here. The null-conditional yields null when either ActiveUIDocument or its
                // Document is null, and that case throws InvalidOperationException with a Spanish
                // message before AbrirDesdeSuite is reached. The exception leaves the lambda, so
                // whatever invokes this module's Action receives it. Nothing in the lambda catches
                // it.
                var __doc = app.ActiveUIDocument?.Document; if (__doc == null) throw new System.InvalidOperationException("No hay documento activo en Revit."); MelmeBex.Commands.Costos.PushButton.AbrirDesdeSuite(app, __doc);
            }
        ),
        (
            new[] { "abrir cuantificacion", "abre cuantificacion", "abrir cuantificación", "abre cuantificación" },
            new[] { "cuantificacion", "cuantificación" },
            "Cuantificación",
            "Convoco al especialista de Cuantificación.",
            app => { MelmeBex.Commands.Cuantificacion.Command.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "abrir sectorizar", "abre sectorizar", "abrir sectorizacion",
                    "abrir sectorización", "sectorizar el proyecto" },
            new[] { "sectorizar", "sectorizacion", "sectorización" },
            "Sectorizar",
            "Convoco al especialista de Sectorización.",
            app => { MelmeBex.Commands.Sectorizar.Command.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "abrir contratos", "abre contratos", "abrir contrato", "generar contrato" },
            new[] { "contratos", "contrato" },
            "Contratos",
            "Convoco al especialista de Contratos de obra.",
            app => { MelmeBex.Commands.Contratos.Command.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "plantillas de vista", "abrir plantillas", "aplicar plantillas de vista" },
            new[] { "plantillas" },
            "Plantillas de Vista",
            "Convoco al especialista de Plantillas de Vista.",
            app => InvokeExternalCommand("MelmeBex", "MelmeBex.Commands.ViewTemplates.App", app)
        ),

        (
            new[] { "recortar columnas", "recorte de columnas", "abrir recorcolum" },
            new[] { "recorcolum" },
            "Recorte de Columnas",
            "Convoco al especialista de Recorte de Columnas. Selecciona las columnas en Revit con una ventana.",
            app => { Evvilin.Structural.Commands.RecorColum.PushButton.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "memoria descriptiva", "abrir memoria", "generar memoria" },
            new[] { "memoria" },
            "Memoria Descriptiva",
            "Convoco al especialista de Memoria Descriptiva.",
            app => { MelmeBex.Commands.MemoriaDescriptiva.Command.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "abrir 4d", "planificacion 4d", "planificación 4d",
                    "abrir planificacion", "cronograma del proyecto" },
            new[] { "4d", "cronograma", "planificacion", "planificación" },
            "Planificación 4D",
            "Convoco al especialista de Planificación 4D BIM.",
            app => { MelmeBex.Commands.Planning4D.PushButton.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "abrir navisworks", "exportar a navisworks", "sincronizar navisworks" },
            new[] { "navisworks" },
            "Navisworks Bridge",
            "Convoco al especialista de integración con Navisworks.",
            app => { MelmeBex.Commands.RevitNavisworks.PushButton.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "abrir ladrillo", "muro de ladrillo", "colocar ladrillos" },
            new[] { "ladrillo", "ladrillos" },
            "Ladrillo",
            "Convoco al especialista de Ladrillos. Selecciona la losa en Revit para continuar.",
            app => InvokeExternalCommand("MelmeBex", "MelmeBex.Commands.Ladrillo.PushButton", app)
        ),
        (
            new[] { "abrir muro rapido", "abrir muro rápido", "muro entre columnas" },
            new[] { "muro rapido", "muro rápido" },
            "Muro Rápido",
            "Convoco al especialista de Muro Rápido. Selecciona las dos columnas en Revit.",
            app => { MelmeBex.Commands.Muro.PushButton.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "abrir acabados", "acabados de ambientes", "aplicar acabados" },
            new[] { "acabados" },
            "Acabados",
            "Convoco al especialista de Acabados. Selecciona los ambientes en Revit para continuar.",
            app => InvokeExternalCommand("MelmeBex", "MelmeBex.Commands.Acabados.PushButton", app)
        ),
        (
            new[] { "abrir expcad", "exportar cad", "exportar a cad", "exportar dwg pro" },
            new[] { "expcad" },
            "Exportar CAD Pro",
            "Convoco al especialista de Exportación a CAD.",
            app => { MelmeBex.Commands.expCAD.PushButton.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "deteccion de choques", "detección de choques", "abrir choques" },
            new[] { "choques" },
            "Detección de Choques",
            "Convoco al especialista de Detección de Choques.",
            app => { MelmeBex.Commands.DeteccionChoques.PushButton.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "abrir purga", "purga del modelo" },
            new[] { "purga" },
            "Purga del Modelo",
            "Convoco al especialista de Purga del Modelo.",
            app => { MelmeBex.Commands.PurgaModelo.PushButton.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "colorear vistas", "color de vistas", "abrir color vistas" },
            new[] { "color vistas" },
            "Color de Vistas",
            "Convoco al especialista de Color de Vistas.",
            app => InvokeExternalCommand("MelmeBex", "MelmeBex.Commands.ColorVistas.PushButton", app)
        ),
        (
            new[] { "abrir etabs", "exportar a etabs", "conectar etabs" },
            new[] { "etabs" },
            "Revit-ETABS",
            "Convoco al especialista de integración con ETABS.",
            app => { MelmeBex.Commands.RevitETABS.PushButton.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "abrir sap2000", "abrir sap 2000", "exportar a sap2000", "conectar sap2000" },
            new[] { "sap2000", "sap 2000" },
            "Revit-SAP2000",
            "Convoco al especialista de integración con SAP2000.",
            app => { MelmeBex.Commands.RevitSAP2000.PushButton.OpenFromUiApp(app, out _); }
        ),
        (
            new[] { "abrir topografia", "abrir topografía", "abrir ear bim", "terreno satelital" },
            new[] { "topografia", "topografía", "earbim", "ear bim" },
            "EAR BIM Topografía",
            "Convoco al especialista de Topografía EAR BIM.",
            app => InvokeExternalCommand("MelmeBex", "MelmeBex.Commands.BIM.PushButton", app)
        ),
        (
            new[] { "excavacion", "excavación", "corte de terreno", "excavar", "relleno de terreno" },
            new[] { "excavacion", "excavación" },
            "Excavación y Relleno",
            "Convoco al especialista de Excavación y Relleno del terreno.",
            app => InvokeExternalCommand("MelmeBex", "MelmeBex.Commands.EVVILIN.PushButton", app)
        ),

        // ═══ SMART BRICK, ACABADOS MANUAL, CARAS AU, INTELIGENCIA ESTRUCTURAL ═══
        (
            new[] { "aceros en columnas", "acero en columnas", "reforzar columna", "reforzar columnas", "refuerzo de columna", "refuerzo de columnas", "rebar columna", "armar columnas" },
            new[] { "columna", "columnas" },
            "Refuerzo de Columnas (Rebar)",
            "Convoco al módulo avanzado de refuerzo de columnas. Selecciona las columnas en Revit.",
            app => InvokeRebarCommand("RalnoVan.Commands.GenerateRebar.CmdColumnRebar", app)
        ),
        (
            new[] { "aceros en muros de corte", "refuerzo de placa", "refuerzo de muro de corte", "reforzar placa", "rebar muro", "armar placa", "armar muro de corte" },
            new[] { "placa", "muro de corte" },
            "Refuerzo de Placas/Muros (Rebar)",
            "Convoco al módulo avanzado de refuerzo de placas y muros de corte. Selecciona los muros en Revit.",
            app => InvokeRebarCommand("RalnoVan.Commands.GenerateRebar.CmdWallRebar", app)
        ),
        (
            new[] { "rebar zapata", "refuerzo avanzado de zapata", "armar zapata" },
            new[] { "rebar zapata" },
            "Refuerzo de Zapatas (Rebar Pro)",
            "Convoco al módulo avanzado de refuerzo de zapatas. Selecciona las zapatas en Revit.",
            app => InvokeRebarCommand("RalnoVan.Commands.GenerateRebar.CmdFootingRebar", app)
        ),
        (
            new[] { "rebar viga", "refuerzo avanzado de viga", "armar viga" },
            new[] { "rebar viga" },
            "Refuerzo de Vigas (Rebar Pro)",
            "Convoco al módulo avanzado de refuerzo de vigas. Selecciona las vigas en Revit.",
            app => InvokeRebarCommand("RalnoVan.Commands.GenerateRebar.CmdBeamRebar", app)
        ),
        (
            new[] { "rebar losa", "refuerzo avanzado de losa", "armar losa" },
            new[] { "rebar losa" },
            "Refuerzo de Losas (Rebar Pro)",
            "Convoco al módulo avanzado de refuerzo de losas. Selecciona las losas en Revit.",
            app => InvokeRebarCommand("RalnoVan.Commands.GenerateRebar.CmdSlabRebar", app)
        ),
        (
            new[] { "muro de ladrillo inteligente", "smart brick", "muro inteligente" },
            new[] { "smartbrick", "smart brick" },
            "Muro de Ladrillo Inteligente",
            "Convoco al especialista de Muro de Ladrillo Inteligente. Selecciona el eje/muro en Revit.",
            app => InvokeExternalCommand("MelmeBex", "MelmeBex.Commands.SmartBrick.SmartBrickWallCommand", app)
        ),
        (
            new[] { "acabados manual", "acabados manuales", "abrir acabados manual" },
            new[] { "acabados manual" },
            "Acabados Manual",
            "Convoco al especialista de Acabados Manual. Selecciona los ambientes en Revit.",
            app => InvokeExternalCommand("MelmeBex", "MelmeBex.Commands.AcabadosManual.PushButton", app)
        ),
        (
            new[] { "caras au", "acabados por caras", "acabado por cara", "acabados en caras" },
            new[] { "caras au" },
            "Caras AU",
            "Convoco al especialista de Acabados por caras. Selecciona las caras en Revit.",
            app => InvokeExternalCommand("MelmeBex", "MelmeBex.Commands.AcabadosCaras.PushButton", app)
        ),
        (
            new[] { "inteligencia estructural", "structural intelligence", "revisar estructura ia", "auditar estructura" },
            new[] { "inteligencia estructural" },
            "Inteligencia Estructural",
            "Convoco al especialista de Inteligencia Estructural (revisión y refuerzo asistido por IA).",
            app => { Evvilin.Structural.Commands.StructuralIntelligence.PushButton.OpenFromUiApp(app, out _); }
        ),

        // ═══ GRIDN8 (ejes y grillas) ═══
        (
            new[] { "crear ejes", "generar ejes", "grillas", "abrir gridn8", "ejes de referencia" },
            new[] { "ejes", "grillas", "gridn8" },
            "Ejes / Grillas (GridN8)",
            "Convoco al especialista de Ejes y Grillas.",
            app => { new MelmeBex.Commands.GridN8.PushButton().OpenFromUiApp(app, out _); }
        ),

        // ═══ MEP — INSTALACIONES ═══
        // Los componentes MEP requieren dialogos propios y graficos.
        // El conserje los detecta por palabra clave y delega al especialista correcto.
        (
            // ELECTRICA: auto-numerado de puntos
            new[] { "numeroter les points electriques", "punkte automatisch nummerieren", "numerotation auto des points",
                    "numerar salidas electricas", "numerar puntos electricos", "elektropunkte nummerieren",
                    "number electrical points", "auto numerado de puntos", "auto number points" },
            new[] { "auto numerado de puntos" },
            "Auto-numerado de Puntos",
            "Convoco al especialista MEP de Auto-numerado de Puntos.",
            app => InvokeMepCommand("SelreTix.Commands.Electrico.CmdAutoNumeradoPuntos", app)
        ),
        (
            // ELECTRICA: diagrama unifilar del tablero
            new[] { "einlinienschema erzeugen", "generer le unifilaire", "generate single line",
                    "single line diagram", "schema unifilaire", "diagrama unifilar",
                    "hacer el unifilar", "generar unifilar", "einlinienschema" },
            new[] { "diagrama unifilar" },
            "Diagrama Unifilar",
            "Convoco al especialista MEP de Diagrama Unifilar.",
            app => InvokeMepCommand("SelreTix.Commands.Electrico.CmdDiagramaUnifilar", app)
        ),
        (
            // ELECTRICA: verificar caida de tension
            new[] { "verifier la chute de tension", "verificar caida de tension",
                    "revisar caida de tension", "spannungsfall prufen", "check voltage drop",
                    "caida de tension", "chute de tension", "spannungsfall", "voltage drop" },
            new[] { "verificar caida de tension" },
            "Verificar Caída de Tensión",
            "Convoco al especialista MEP de Verificar Caída de Tensión.",
            app => InvokeMepCommand("SelreTix.Commands.Electrico.CmdCaidaTension", app)
        ),
        (
            // ELECTRICA: equilibrage de charges
            new[] { "equilibrer les charges", "equilibrer le tableau", "verteiler ausgleichen",
                    "balancear el tablero", "lasten ausgleichen", "equilibrar cargas",
                    "balancear cargas", "balance panel", "balance loads" },
            new[] { "balancear cargas" },
            "Balancear Cargas",
            "Convoco al especialista MEP de Balancear Cargas.",
            app => InvokeMepCommand("SelreTix.Commands.Electrico.CmdBalancearCargas", app)
        ),
        (
            // ELECTRICA: colocar iluminarias
            new[] { "repartir les luminaires", "placer les luminaires", "distribuir luminarias",
                    "leuchten platzieren", "leuchten verteilen", "repartir luminarias",
                    "place light fixtures", "colocar iluminarias", "colocar luminarias",
                    "place luminaires", "lay out lighting" },
            new[] { "colocar iluminarias" },
            "Colocar Iluminarias",
            "Convoco al especialista MEP de Colocar Iluminarias.",
            app => InvokeMepCommand("SelreTix.Commands.Electrico.CmdColocarIluminarias", app)
        ),
        (
            // ELECTRICA: colocar tomacorrientes
            new[] { "distribuir tomacorrientes", "repartir tomacorrientes", "steckdosen platzieren",
                    "steckdosen verteilen", "colocar tomacorrientes", "lay out receptacles",
                    "repartir les prises", "placer les prises", "place receptacles",
                    "colocar tomas", "place outlets" },
            new[] { "colocar tomacorrientes" },
            "Colocar Tomacorrientes",
            "Convoco al especialista MEP de Colocar Tomacorrientes.",
            app => InvokeMepCommand("SelreTix.Commands.Electrico.CmdColocarTomacorrientes", app)
        ),
        (
            // ELECTRICA: rutear conduit
            new[] { "rutear tuberia electrica", "router les conduits", "leerrohre verlegen", "leerrohr verlegen",
                    "router le conduit", "lay out conduit", "rutear conduits", "leerrohr fuhren",
                    "route conduits", "rutear conduit", "route conduit" },
            new[] { "rutear conduit" },
            "Rutear Conduit",
            "Convoco al especialista MEP de Rutear Conduit.",
            app => InvokeMepCommand("SelreTix.Commands.Electrico.CmdRutearConduit", app)
        ),
        (
            // ELECTRICA: metrado electrico
            new[] { "elektro mengenermittlung", "cuantificar electrico", "quantifier electrique",
                    "metrar lo electrico", "quantify electrical", "electrical takeoff",
                    "metrado electrico", "metre electrique", "elektro mengen" },
            new[] { "metrado electrico" },
            "Metrado Eléctrico",
            "Convoco al especialista MEP de Metrado Eléctrico.",
            app => InvokeMepCommand("SelreTix.Commands.Electrico.CmdMetradoElectrico", app)
        ),

        // SANITARIA
        (
            // SANITARIA: verificar pendientes
            new[] { "pendientes de desague", "gefalle kontrollieren", "controler les pentes",
                    "verificar pendientes", "verifier les pentes", "revisar pendientes",
                    "gefalle prufen", "verify slopes", "check slopes" },
            new[] { "verificar pendientes" },
            "Verificar Pendientes",
            "Convoco al especialista MEP de Verificar Pendientes.",
            app => InvokeMepCommand("SelreTix.Commands.Sanitario.CmdVerificarPendientes", app)
        ),
        (
            // SANITARIA: calculo hidraulico
            new[] { "calcul hydraulique", "hydraulische berechnung", "calculo hidraulico",
                    "calcular hidraulica", "hydraulic calculation", "perdida de carga",
                    "metodo de hunter", "hunter method", "presion de agua" },
            new[] { "calculo hidraulico" },
            "Calculo Hidraulico",
            "Convoco al especialista MEP de Calculo Hidraulico.",
            app => InvokeMepCommand("SelreTix.Commands.Sanitario.CmdCalculoHidraulico", app)
        ),
        (
            // SANITARIA: siphons verificar
            new[] { "verifier les siphons", "geruchverschluss prufen", "verificar trampas",
                    "verificar sifones", "revisar sifones", "check the traps",
                    "verify traps", "sellos de agua", "siphons verifier" },
            new[] { "verificar trampas" },
            "Verificar Trampas",
            "Convoco al especialista MEP de Verificar Trampas.",
            app => InvokeMepCommand("SelreTix.Commands.Sanitario.CmdVerificarTrampas", app)
        ),
        (
            // SANITARIA: ventilacion automatica
            new[] { "ventilation automatique", "automatische entluftung", "ventilacion automatica",
                    "ventilar aparatos", "automatic venting", "ventilar sanitarios",
                    "venteo automatico", "vent the fixtures", "entluftung" },
            new[] { "ventilacion automatica" },
            "Ventilacion Automatica",
            "Convoco al especialista MEP de Ventilacion Automatica.",
            app => InvokeMepCommand("SelreTix.Commands.Sanitario.CmdVentilacionAutomatica", app)
        ),
        (
            // SANITARIA: dimensionar bajantes
            new[] { "dimensionner les chutes", "fallleitungen berechnen", "fallleitungen bemessen",
                    "dimensionar bajantes", "diametro de bajantes", "calculer les chutes",
                    "calcular bajantes", "size the stacks", "size stacks" },
            new[] { "dimensionar bajantes" },
            "Dimensionar Bajantes",
            "Convoco al especialista MEP de Dimensionar Bajantes.",
            app => InvokeMepCommand("SelreTix.Commands.Sanitario.CmdDimensionarBajantes", app)
        ),
        (
            // SANITARIA: redes huerfanas
            new[] { "detecter les reseaux orphelins", "detectar redes huerfanas", "verwaiste netze finden",
                    "find orphan networks", "reseaux orphelins", "tuberias sueltas",
                    "verwaiste netze", "redes huerfanas", "orphan networks" },
            new[] { "detectar redes huerfanas" },
            "Detectar Redes Huérfanas",
            "Convoco al especialista MEP de Detectar Redes Huérfanas.",
            app => InvokeMepCommand("SelreTix.Commands.Sanitario.CmdRedesHuerfanas", app)
        ),
        (
            // SANITARIA: metrado sanitario
            new[] { "sanitar mengenermittlung", "quantifier la plomberie", "cuantificar sanitario",
                    "quantify plumbing", "metrar sanitarias", "metrado sanitario",
                    "plumbing takeoff", "metre plomberie", "sanitar mengen" },
            new[] { "metrado sanitario" },
            "Metrado Sanitario",
            "Convoco al especialista MEP de Metrado Sanitario.",
            app => InvokeMepCommand("SelreTix.Commands.Sanitario.CmdMetradoSanitario", app)
        ),

        // HVAC
        (
            // HVAC: dimensionar ductos
            new[] { "dimensionner les gaines", "auto dimensionar ductos", "calculer les gaines",
                    "dimensionar ductos", "kanale berechnen", "auto size ducts",
                    "kanale bemessen", "calcular ductos", "size ducts" },
            new[] { "auto dimensionar ductos" },
            "Auto-dimensionar Ductos",
            "Convoco al especialista MEP de Auto-dimensionar Ductos.",
            app => InvokeMepCommand("SelreTix.Commands.Hvac.CmdDimensionarDuctos", app)
        ),
        (
            // HVAC: balance de aire
            new[] { "balancear el aire", "equilibrage d air", "caudales de aire",
                    "equilibrer l air", "balance de aire", "luft abgleichen", "luftabgleich",
                    "balance air", "air balance" },
            new[] { "balance de aire" },
            "Balance de Aire",
            "Convoco al especialista MEP de Balance de Aire.",
            app => InvokeMepCommand("SelreTix.Commands.Hvac.CmdBalanceAire", app)
        ),
        (
            // HVAC: tags de difusores
            new[] { "etiqueter les diffuseurs", "etiquettes de diffuseurs", "etiquetas de rejillas",
                    "auslass beschriftung", "auslasse beschriften", "etiquetar difusores",
                    "tags de difusores", "tag diffusers", "diffuser tags" },
            new[] { "tags de difusores" },
            "Tags de Difusores",
            "Convoco al especialista MEP de Tags de Difusores.",
            app => InvokeMepCommand("SelreTix.Commands.Hvac.CmdTagsDifusores", app)
        ),
        (
            // HVAC: verificar clearances
            new[] { "controler les degagements", "verifier les degagements", "verificar separaciones",
                    "verificar clearances", "verify clearances", "revisar holguras",
                    "freiraume prufen", "check clearances", "abstande prufen" },
            new[] { "verificar clearances" },
            "Verificar Clearances",
            "Convoco al especialista MEP de Verificar Clearances.",
            app => InvokeMepCommand("SelreTix.Commands.Hvac.CmdVerificarClearances", app)
        ),

        // CONTRA INCENDIOS
        (
            // CI: cobertura de rociadores
            new[] { "couverture des sprinklers", "verifier les sprinklers", "cobertura de sprinklers",
                    "cobertura de rociadores", "sprinkler coverage", "revisar rociadores",
                    "sprinklerabdeckung", "check sprinklers", "sprinkler prufen" },
            new[] { "cobertura de rociadores" },
            "Cobertura de Rociadores",
            "Convoco al especialista MEP de Cobertura de Rociadores.",
            app => InvokeMepCommand("SelreTix.Commands.ContraIncendios.CmdCoberturaRociadores", app)
        ),
        (
            // CI: metrado
            new[] { "brandschutz mengenermittlung", "metre protection incendie", "quantify fire protection",
                    "metrado contra incendios", "fire protection takeoff", "metrar contra incendios",
                    "cuantificar incendios", "quantifier incendie", "brandschutz mengen" },
            new[] { "metrado contra incendios" },
            "Metrado Contra Incendios",
            "Convoco al especialista MEP de Metrado Contra Incendios.",
            app => InvokeMepCommand("SelreTix.Commands.ContraIncendios.CmdMetradoContraIncendios", app)
        ),
        (
            // CI: ruteo sugerido
            new[] { "proponer recorrido", "trasse vorschlagen", "suggerer un trace",
                    "suggested routing", "trassenvorschlag", "suggest routing",
                    "ruteo sugerido", "trace suggere", "sugerir ruteo" },
            new[] { "ruteo sugerido" },
            "Ruteo Sugerido",
            "Convoco al especialista MEP de Ruteo Sugerido.",
            app => InvokeMepCommand("SelreTix.Commands.ContraIncendios.CmdRuteoSugerido", app)
        ),

        // COORDINACION MEP
        (
            // COORD: clashes priorizados
            new[] { "interferencias priorizadas", "kollisionen priorisieren", "priorisierte kollisionen",
                    "prioriser les conflits", "conflits prioritaires", "prioritized clashes",
                    "clashes priorizados", "priorizar clashes", "rank clashes" },
            new[] { "clashes priorizados" },
            "Clashes Priorizados",
            "Convoco al especialista MEP de Clashes Priorizados.",
            app => InvokeMepCommand("SelreTix.Commands.Coordinacion.CmdClashesPriorizados", app)
        ),
        (
            // COORD: clearances de mantenimiento
            new[] { "clearances de mantenimiento", "area de servicio de equipos",
                    "degagements de maintenance", "espacio de mantenimiento",
                    "maintenance clearances", "espace de service", "wartungsfreiraume",
                    "service space", "wartungsraum" },
            new[] { "clearances de mantenimiento" },
            "Clearances de Mantenimiento",
            "Convoco al especialista MEP de Clearances de Mantenimiento.",
            app => InvokeMepCommand("SelreTix.Commands.Coordinacion.CmdClearancesMantenimiento", app)
        ),
        (
            // COORD: sincronizar niveles y ejes
            new[] { "synchroniser niveaux et axes", "ebenen und achsen abgleichen",
                    "sincronizar niveles y ejes", "sync levels and grids",
                    "synchroniser les axes", "achsen abgleichen", "sincronizar ejes",
                    "alinear niveles", "sync grids" },
            new[] { "sincronizar niveles y ejes" },
            "Sincronizar Niveles y Ejes",
            "Convoco al especialista MEP de Sincronizar Niveles y Ejes.",
            app => InvokeMepCommand("SelreTix.Commands.Coordinacion.CmdSincronizarNivelesEjes", app)
        ),
        (
            // COORD: reporte por sector
            new[] { "rapport par secteur", "bericht nach sektor", "reporte por sector",
                    "informe por sector", "rapport de secteur", "avance por sector",
                    "report by sector", "sektorbericht", "sector report" },
            new[] { "reporte por sector" },
            "Reporte por Sector",
            "Convoco al especialista MEP de Reporte por Sector.",
            app => InvokeMepCommand("SelreTix.Commands.Coordinacion.CmdReportePorSector", app)
        ),

        // AUDITORIA MEP
        (
            // AUD: salud del modelo MEP
            new[] { "zustand des mep modells", "estado del modelo mep", "auditer le modele mep",
                    "salud del modelo mep", "sante du modele mep", "auditar modelo mep",
                    "mep modell prufen", "mep model health", "audit mep model" },
            new[] { "salud del modelo mep" },
            "Salud del Modelo MEP",
            "Convoco al especialista MEP de Salud del Modelo MEP.",
            app => InvokeMepCommand("SelreTix.Commands.Auditoria.CmdSaludModeloMep", app)
        ),
        (
            // AUD: elementos sin sistema
            new[] { "chercher les elements sans systeme", "buscar elementos sin sistema",
                    "find elements without system", "elemente ohne system suchen",
                    "elements without system", "elementos sin sistema",
                    "elements sans systeme", "elemente ohne system" },
            new[] { "elementos sin sistema" },
            "Elementos Sin Sistema",
            "Convoco al especialista MEP de Elementos Sin Sistema.",
            app => InvokeMepCommand("SelreTix.Commands.Auditoria.CmdElementosSinSistema", app)
        ),
        (
            // AUD: conexiones sueltas
            new[] { "buscar elementos sin conexion", "elements without connection",
                    "elemente ohne verbindung", "elements sans connexion",
                    "elementos sin conexion", "connecteurs ouverts", "conectores abiertos",
                    "offene anschlusse", "open connectors" },
            new[] { "elementos sin conexion" },
            "Elementos Sin Conexión",
            "Convoco al especialista MEP de Elementos Sin Conexión.",
            app => InvokeMepCommand("SelreTix.Commands.Auditoria.CmdElementosSinConexion", app)
        ),
        (
            // AUD: parametros incompletos
            new[] { "chercher les parametres vides", "buscar parametros vacios",
                    "leere parameter suchen", "parametros sin llenar",
                    "find empty parameters", "parametros vacios", "empty parameters",
                    "parametres vides", "leere parameter" },
            new[] { "parametros vacios" },
            "Parámetros Vacíos",
            "Convoco al especialista MEP de Parámetros Vacíos.",
            app => InvokeMepCommand("SelreTix.Commands.Auditoria.CmdParametrosVacios", app)
        ),

        // DOCUMENTACION MEP
        (
            // DOC: generar schedules MEP
            new[] { "generer les nomenclatures mep", "creer les nomenclatures mep",
                    "mep bauteillisten erzeugen", "generate mep schedules",
                    "generar schedules mep", "mep listen erstellen",
                    "create mep schedules", "generar tablas mep", "crear tablas mep" },
            new[] { "generar schedules mep" },
            "Generar Schedules MEP",
            "Convoco al especialista MEP de Generar Schedules MEP.",
            app => InvokeMepCommand("SelreTix.Commands.Documentacion.CmdGenerarSchedules", app)
        ),
        (
            // DOC: exportar metrados a Excel
            new[] { "exporter les metres vers excel", "mengen nach excel exportieren",
                    "exportar metrados a excel", "export takeoff to excel",
                    "mep mengen exportieren", "exportar metrados mep", "exporter metres mep",
                    "export mep takeoff", "metrados a excel" },
            new[] { "exportar metrados a excel" },
            "Exportar Metrados a Excel",
            "Convoco al especialista MEP de Exportar Metrados a Excel.",
            app => InvokeMepCommand("SelreTix.Commands.Documentacion.CmdExportarMetradosExcel", app)
        ),
        (
            // DOC: estandarizar parametros MEP
            new[] { "mep parameter vereinheitlichen", "normaliser les parametres mep",
                    "estandarizar parametros mep", "unifier les parametres mep",
                    "standardize mep parameters", "mep parameter normieren",
                    "unificar parametros mep", "unify mep parameters" },
            new[] { "estandarizar parametros mep" },
            "Estandarizar Parámetros MEP",
            "Convoco al especialista MEP de Estandarizar Parámetros MEP.",
            app => InvokeMepCommand("SelreTix.Commands.Documentacion.CmdEstandarizarParametros", app)
        ),
    };

    /// <summary>
    /// Triggers que el usuario usa para reiniciar su memoria con el Conserje.
    /// </summary>
    private static readonly string[] MemoryResetTriggers = new string[]
    {
        "nueva conversacion", "nueva conversación",
        "borrar memoria", "limpiar memoria",
        "olvidar todo", "olvida todo",
        "empezar de nuevo", "reiniciar chat", "nuevo chat"
    };

    /// <summary>
    /// Triggers que el usuario usa para pedir la lista completa de habilidades del Conserje.
    /// </summary>
    private static readonly string[] SkillsCatalogTriggers = new string[]
    {
        "que puedes hacer", "qué puedes hacer",
        "que sabes hacer", "qué sabes hacer",
        "que puede hacer",
        "ayuda", "skills", "habilidades",
        "menu de comandos", "menú de comandos",
        "lista de comandos", "que comandos tienes",
        "quienes son tu equipo", "quién es tu equipo",
        "que modulos tienes", "qué módulos tienes", "tu equipo"
    };

    /// <summary>
    /// Triggers para colocar estribos en todas las vigas.
    /// </summary>
    private static readonly string[] AutoStirrupTriggers = new string[]
    {
        "estribos en todas las vigas", "reforzar todas las vigas",
        "acero en todas las vigas", "aceros en todas las vigas", "estribar todas las vigas",
        "estribos automaticos", "estribos automáticos", "refuerzo en todas las vigas",
        "colocar estribos en todas las vigas"
    };

    /// <summary>
    /// This is the footing counterpart of AutoStirrupTriggers, with accented and unaccented
    /// spellings of "automático". Every phrase here contains "zapatas", which is also one of the
    /// ExtraNouns of the "Refuerzo de Zapatas" suite module. For example, "reforzar todas las
    /// zapatas" contains that noun even though it does not contain the module keyword "reforzar
    /// zapatas". Whether a message goes to the automatic path or the module therefore depends on
    /// the order in which the reading code checks these tables.
    /// </summary>
    private static readonly string[] AutoRebarTriggers = new string[]
    {
        "aceros en todas las zapatas", "acero en todas las zapatas",
        "reforzar todas las zapatas", "refuerzo en todas las zapatas",
        "acero automatico en zapatas", "acero automático en zapatas",
        "aceros automaticos en zapatas", "aceros automáticos en zapatas"
    };

    /// <summary>
    /// Chains: secuencias de modulos de la SUITE que se suelen encadenar en flujos de proyecto.
    /// </summary>
    private static readonly (string[] Keywords, string Name, string[] Steps)[] SuiteChains = new[]
    {
        // ═══ EXPEDIENTE / PRESUPUESTO ═══
        (
            new[] { "expediente del proyecto", "expediente completo", "preparar expediente", "flujo completo del proyecto" },
            "Expediente del proyecto",
            new[] { "metrados", "costos", "contratos" }
        ),
        (
            new[] { "metra y presupuesta", "metrar y presupuestar", "flujo de presupuesto", "metrado y presupuesto" },
            "Metrado y presupuesto",
            new[] { "metrados", "costos" }
        ),
        // ═══ ESTRUCTURA COMPLETA ═══
        (
            new[] { "flujo estructural", "documentacion estructural completa", "documentación estructural completa",
                    "armar toda la estructura" },
            "Flujo estructural",
            new[] { "zapatas", "columnas", "vigas", "losas" }
        )
    };

    /// <summary>
    /// Mapa de equivalencias entre los codigos de bundle y los comandos de la SUITE.
    /// La llave es el id del bundle (ej: "BUNDLE_ARCH_DIM_WALLS").
    /// El valor es una tupla: (disciplina, comando).
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, (string Disc, string Cmd)> EquivalentesDeBundles = new System.Collections.Generic.Dictionary<string, (string Disc, string Cmd)>(StringComparer.Ordinal)
    {
        // ═══ ARQUITECTURA ═══
        { "BUNDLE_ARCH_DIM_WALLS",          ("DISCIPLINE_ARCHITECTURE", "DIM_WALLS") },
        { "BUNDLE_ARCH_DIM_ROOMS",          ("DISCIPLINE_ARCHITECTURE", "DIM_ROOMS") },
        { "BUNDLE_ARCH_DIM_EXTERIOR_WALLS", ("DISCIPLINE_ARCHITECTURE", "DIM_EXTERIOR_WALLS") },
        { "BUNDLE_ARCH_DIM_INTERIOR_WALLS", ("DISCIPLINE_ARCHITECTURE", "DIM_INTERIOR_WALLS") },
        { "BUNDLE_ARCH_DIM_WALLS_GRIDS",    ("DISCIPLINE_ARCHITECTURE", "DIM_WALLS_GRIDS") },
        { "BUNDLE_ARCH_TAG_WALLS",          ("DISCIPLINE_ARCHITECTURE", "TAG_WALLS") },
        { "BUNDLE_ARCH_TAG_DOORS",          ("DISCIPLINE_ARCHITECTURE", "TAG_DOORS") },
        { "BUNDLE_ARCH_TAG_WINDOWS",        ("DISCIPLINE_ARCHITECTURE", "TAG_WINDOWS") },
        { "BUNDLE_ARCH_TAG_ROOMS",          ("DISCIPLINE_ARCHITECTURE", "TAG_ROOMS") },
        { "BUNDLE_ARCH_TAG_CURTAIN_PANELS", ("DISCIPLINE_ARCHITECTURE", "TAG_CURTAIN_PANELS") },

        // ═══ ESTRUCTURA ═══
        { "BUNDLE_STRUCT_DIM_COLUMNS",      ("DISCIPLINE_STRUCTURE", "DIM_COLUMNS") },
        { "BUNDLE_STRUCT_DIM_FOUNDATIONS",  ("DISCIPLINE_STRUCTURE", "DIM_FOUNDATIONS") },
        { "BUNDLE_STRUCT_DIM_GRIDS",        ("DISCIPLINE_STRUCTURE", "DIM_GRIDS") },
        { "BUNDLE_STRUCT_DIM_ALL",          ("DISCIPLINE_STRUCTURE", "DIM_STRUCTURE") },
        { "BUNDLE_STRUCT_TAG_COLUMNS",      ("DISCIPLINE_STRUCTURE", "TAG_COLUMNS") },
        { "BUNDLE_STRUCT_TAG_BEAMS",        ("DISCIPLINE_STRUCTURE", "TAG_BEAMS") },
        { "BUNDLE_STRUCT_TAG_FOUNDATIONS",  ("DISCIPLINE_STRUCTURE", "TAG_FOUNDATIONS") },

        // ═══ ELECTRICAS ═══
        { "BUNDLE_ELEC_TAG_FIXTURES",       ("DISCIPLINE_ELECTRICAL", "TAG_LIGHTING_FIXTURES") },
        { "BUNDLE_ELEC_TAG_OUTLETS",        ("DISCIPLINE_ELECTRICAL", "TAG_OUTLETS") },
        { "BUNDLE_ELEC_TAG_PANELS",         ("DISCIPLINE_ELECTRICAL", "TAG_PANELS") },
        { "BUNDLE_ELEC_TAG_SWITCHES",       ("DISCIPLINE_ELECTRICAL", "TAG_SWITCHES") },
        { "BUNDLE_ELEC_DIM_FIXTURES",       ("DISCIPLINE_ELECTRICAL", "DIM_LIGHTING") },

        // ═══ MECANICAS ═══
        { "BUNDLE_MECH_TAG_DIFFUSERS",      ("DISCIPLINE_MECHANICAL", "TAG_DIFFUSERS") },
        { "BUNDLE_MECH_TAG_EQUIPMENT",      ("DISCIPLINE_MECHANICAL", "TAG_MECHANICAL") },

        // ═══ SANITARIAS ═══
        { "BUNDLE_PLUMB_TAG_FIXTURES",      ("DISCIPLINE_PLUMBING", "TAG_PLUMBING_FIXTURES") },
        { "BUNDLE_PLUMB_DIM_FIXTURES",      ("DISCIPLINE_PLUMBING", "DIM_PLUMBING") },
    };

    /// <summary>
    /// Mapeo inverso: texto del comando -> código en mayúsculas con guiones bajos.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> CommandTextToCode = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["crear vistas por nivel"] = "CREATE_VIEWS_BY_LEVEL",
        ["crear vistas nivel"] = "CREATE_VIEWS_BY_LEVEL",
        ["vistas por nivel"] = "CREATE_VIEWS_BY_LEVEL",
        ["crear leyendas"] = "CREATE_LEGENDS",
        ["leyendas"] = "CREATE_LEGENDS",
        ["crear hojas por nivel"] = "CREATE_SHEETS_BY_LEVEL",
        ["hojas por nivel"] = "CREATE_SHEETS_BY_LEVEL",
        ["crear vistas scope box"] = "CREATE_VIEWS_SCOPEBOX",
        ["crear vistas habitacion"] = "CREATE_VIEWS_ROOM",
        ["crear hojas categoria"] = "CREATE_SHEETS_CATEGORY",
        ["crear planos estructurales"] = "CREATE_STRUCTURAL_PLANS",
        ["crear estructurales"] = "CREATE_STRUCTURAL_PLANS",
        ["planos estructurales"] = "CREATE_STRUCTURAL_PLANS",
        ["crear estructurales scope box"] = "CREATE_STRUCTURAL_SCOPEBOX",

        // Tags
        ["etiquetar muros"] = "TAG_WALLS",
        ["etiqueta muros"] = "TAG_WALLS",
        ["tag muros"] = "TAG_WALLS",
        ["taggear muros"] = "TAG_WALLS",
        ["etiquetar puertas"] = "TAG_DOORS",
        ["etiqueta puertas"] = "TAG_DOORS",
        ["tag puertas"] = "TAG_DOORS",
        ["taggear puertas"] = "TAG_DOORS",
        ["etiquetar ventanas"] = "TAG_WINDOWS",
        ["etiqueta ventanas"] = "TAG_WINDOWS",
        ["tag ventanas"] = "TAG_WINDOWS",
        ["taggear ventanas"] = "TAG_WINDOWS",
        ["etiquetar habitaciones"] = "TAG_ROOMS",
        ["tag habitaciones"] = "TAG_ROOMS",
        ["taggear habitaciones"] = "TAG_ROOMS",
        ["etiquetar paneles"] = "TAG_CURTAIN_PANELS",
        ["etiquetar columnas"] = "TAG_COLUMNS",
        ["tag columnas"] = "TAG_COLUMNS",
        ["taggear columnas"] = "TAG_COLUMNS",
        ["etiquetar vigas"] = "TAG_BEAMS",
        ["tag vigas"] = "TAG_BEAMS",
        ["taggear vigas"] = "TAG_BEAMS",
        ["etiquetar fundaciones"] = "TAG_FOUNDATIONS",
        ["tag fundaciones"] = "TAG_FOUNDATIONS",
        ["etiquetar luminarias"] = "TAG_LIGHTING_FIXTURES",
        ["tag luminarias"] = "TAG_LIGHTING_FIXTURES",
        ["etiquetar tomacorrientes"] = "TAG_ELECTRICAL_FIXTURES",
        ["tag tomacorrientes"] = "TAG_ELECTRICAL_FIXTURES",
        ["etiquetar interruptores"] = "TAG_SWITCHES",
        ["tag interruptores"] = "TAG_SWITCHES",
        ["etiquetar tableros"] = "TAG_PANELS",
        ["tag tableros"] = "TAG_PANELS",
        ["etiquetar sanitarios"] = "TAG_PLUMBING_FIXTURES",
        ["tag sanitarios"] = "TAG_PLUMBING_FIXTURES",
        ["etiquetar hvac"] = "TAG_HVAC",
        ["tag hvac"] = "TAG_HVAC",
        ["etiquetar difusores"] = "TAG_DIFFUSERS",
        ["tag difusores"] = "TAG_DIFFUSERS",

        // Dimensiones
        ["acotar muros"] = "DIM_WALLS",
        ["acota muros"] = "DIM_WALLS",
        ["dimensionar muros"] = "DIM_WALLS",
        ["acotar habitaciones"] = "DIM_ROOMS",
        ["acota habitaciones"] = "DIM_ROOMS",
        ["acotar muros exteriores"] = "DIM_EXTERIOR_WALLS",
        ["acotar muros interiores"] = "DIM_INTERIOR_WALLS",
        ["acotar muros y ejes"] = "DIM_WALLS_GRIDS",
        ["acotar ejes"] = "DIM_GRIDS",
        ["acotar columnas"] = "DIM_COLUMNS",
        ["acota columnas"] = "DIM_COLUMNS",
        ["acotar fundaciones"] = "DIM_FOUNDATIONS",
        ["acotar ejes estructurales"] = "DIM_STRUCTURAL_GRIDS",
        ["acotar estructura"] = "DIM_STRUCTURE",
        ["acotar luminarias"] = "DIM_LIGHTING",
        ["acotar sanitarios"] = "DIM_PLUMBING",

        // Documentación
        ["colocar vistas en hojas"] = "PLACE_VIEWS_ON_SHEETS",
        ["colocar vistas"] = "PLACE_VIEWS_ON_SHEETS",
        ["vistas en hojas"] = "PLACE_VIEWS_ON_SHEETS",
        ["crear planos electricos"] = "CREATE_ELECTRICAL_PLANS",
        ["planos electricos"] = "CREATE_ELECTRICAL_PLANS",
        ["crear planos sanitarios"] = "CREATE_PLUMBING_PLANS",
        ["planos sanitarios"] = "CREATE_PLUMBING_PLANS",
        ["crear planos mecanicos"] = "CREATE_MECHANICAL_PLANS",
        ["planos mecanicos"] = "CREATE_MECHANICAL_PLANS",

        // Generación
        ["crear muros"] = "CREATE_WALLS",
        ["crear muro"] = "CREATE_WALLS",
        ["crear puertas"] = "CREATE_DOORS",
        ["crear puerta"] = "CREATE_DOORS",
        ["crear ventanas"] = "CREATE_WINDOWS",
        ["crear ventana"] = "CREATE_WINDOWS",
        ["crear columnas"] = "CREATE_COLUMNS",
        ["crear columna"] = "CREATE_COLUMNS",
        ["crear vigas"] = "CREATE_BEAMS",
        ["crear viga"] = "CREATE_BEAMS",
        ["crear niveles"] = "CREATE_LEVELS",
        ["crear nivel"] = "CREATE_LEVELS",
        ["crear habitaciones"] = "CREATE_ROOMS",
        ["crear habitacion"] = "CREATE_ROOMS"
    };

    /// <summary>
    /// Variaciones de pronunciación para comandos de voz.
    /// Incluye errores comunes de dicción en español.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> VoiceCommandVariations = new System.Collections.Generic.Dictionary<string, string[]>()
    {
        // ==========================================
        // COMANDOS DE SISTEMA
        // ==========================================
        ["set"] = new[] {
            "set", "sed", "cet", "zet",
            "activar", "activar ia", "activa", "activa la ia",
            "enciende", "enciende la ia", "prende", "prende la ia",
            "habilitar", "habilita", "iniciar ia", "inicia ia",
            "arranca", "arranca la ia"
        },
        ["not"] = new[] {
            "not", "nod", "no",
            "desactivar", "desactiva", "desactiva la ia",
            "apagar", "apaga", "apaga la ia",
            "detener", "detener ia", "parar", "para la ia",
            "deshabilitar", "deshabilita", "pausar", "pausa"
        },
        ["status"] = new[] {
            "status", "estado", "estatus", "como estas", "como esta",
            "que tal", "informacion", "info", "estadisticas", "stats",
            "reporte", "informe"
        },
        ["cache"] = new[] {
            "cache", "cach", "cachi", "memoria", "almacen",
            "guardado", "historial cache"
        },
        ["ratelimit"] = new[] {
            "ratelimit", "rate limit", "limite", "limites", "rate",
            "consumo", "cuanto he usado", "uso de api", "limite de uso"
        },
        ["conjor"] = new[] {
            "conjor", "conyor", "konjor", "evvilin",
            "bundles", "bandos", "bandels", "operaciones masivas",
            "tareas masivas", "automatizacion", "menu principal"
        },

        // ==========================================
        // DISCIPLINAS
        // ==========================================
        ["arquitectura"] = new[] {
            "arquitectura", "arquitecto", "arq", "arkitectura",
            "diseno arquitectonico", "planos arquitectonicos",
            "proyecto arquitectonico"
        },
        ["estructuras"] = new[] {
            "estructuras", "estructura", "estructural", "est",
            "ingenieria estructural", "calculo estructural",
            "elementos estructurales"
        },
        ["electricas"] = new[] {
            "electricas", "electrica", "electrico", "elec",
            "instalaciones electricas", "sistema electrico",
            "electricidad", "iluminacion"
        },
        ["sanitarias"] = new[] {
            "sanitarias", "sanitaria", "sanitario",
            "plomeria", "agua", "desague", "instalaciones sanitarias",
            "tuberias", "drenaje"
        },
        ["mecanicas"] = new[] {
            "mecanicas", "mecanica", "mecanico",
            "hvac", "aire acondicionado", "ventilacion",
            "climatizacion", "ductos"
        },

        // ==========================================
        // ACCIONES
        // ==========================================
        ["crear"] = new[] {
            "crear", "crea", "nuevo", "nueva", "generar", "genera",
            "hacer", "haz", "construir", "construye", "agregar", "agrega",
            "anadir", "anade"
        },
        ["documentar"] = new[] {
            "documentar", "documenta", "documentacion", "planos", "hojas",
            "laminas", "imprimir", "exportar", "generar planos"
        },
        ["analizar"] = new[] {
            "analizar", "analiza", "analisis", "revisar", "revisa",
            "verificar", "verifica", "chequear", "chequea", "inspeccionar"
        },
        ["modificar"] = new[] {
            "modificar", "modifica", "cambiar", "cambia", "editar", "edita",
            "actualizar", "actualiza", "ajustar", "ajusta"
        },

        // ==========================================
        // ELEMENTOS COMUNES
        // ==========================================
        ["muros"] = new[] { "muros", "muro", "paredes", "pared", "tabiques", "tabique", "muralla" },
        ["puertas"] = new[] { "puertas", "puerta", "accesos", "acceso", "entradas", "entrada" },
        ["ventanas"] = new[] { "ventanas", "ventana", "vidrios", "vidrio", "cristales", "cristal" },
        ["pisos"] = new[] { "pisos", "piso", "suelos", "suelo", "losas", "losa", "pavimento" },
        ["techos"] = new[] { "techos", "techo", "cubiertas", "cubierta", "azotea", "tejado" },
        ["escaleras"] = new[] { "escaleras", "escalera", "gradas", "grada", "escalinata" },
        ["habitaciones"] = new[] { "habitaciones", "habitacion", "cuartos", "cuarto", "espacios", "espacio", "ambientes", "ambiente", "rooms" },
        ["columnas"] = new[] { "columnas", "columna", "pilares", "pilar", "postes", "poste" },
        ["vigas"] = new[] { "vigas", "viga", "trabes", "trabe", "dinteles", "dintel" },
        ["fundaciones"] = new[] { "fundaciones", "fundacion", "cimientos", "cimiento", "zapatas", "zapata", "bases", "base" },
        ["luminarias"] = new[] { "luminarias", "luminaria", "lamparas", "lampara", "luces", "luz", "focos", "foco", "iluminacion" },
        ["tomacorrientes"] = new[] { "tomacorrientes", "tomacorriente", "enchufes", "enchufe", "contactos", "contacto", "tomas", "toma" },
        ["tuberias"] = new[] { "tuberias", "tuberia", "tubos", "tubo", "conductos", "conducto" },
        ["equipos"] = new[] { "equipos", "equipo", "aparatos", "aparato", "maquinas", "maquina" },

        // ==========================================
        // ACCIONES ESPECÍFICAS
        // ==========================================
        ["etiquetar"] = new[] { "etiquetar", "etiqueta", "etiquetar todo", "poner etiquetas", "agregar etiquetas", "tags", "rotular", "rotula" },
        ["acotar"] = new[] { "acotar", "acota", "dimensionar", "dimensiona", "medir", "medidas", "cotas", "cota", "dimensiones" },
        ["numerar"] = new[] { "numerar", "numera", "enumerar", "enumera", "poner numeros", "agregar numeros", "secuencia" },
        ["vistas"] = new[] { "vistas", "vista", "planos", "plano", "dibujos", "dibujo" },
        ["hojas"] = new[] { "hojas", "hoja", "laminas", "lamina", "sheets", "layouts" },
        ["niveles"] = new[] { "niveles", "nivel", "pisos", "plantas", "levels", "floors" },

        // ==========================================
        // COMANDOS ESPECIALES
        // ==========================================
        ["volver"] = new[] { "volver", "vuelve", "regresar", "regresa", "atras", "anterior", "back", "retroceder" },
        ["menu"] = new[] { "menu", "meni", "inicio", "principal", "home", "opciones" },
        ["ayuda"] = new[] { "ayuda", "ayudame", "help", "que puedo hacer", "comandos", "instrucciones", "como funciona" },
        ["cancelar"] = new[] { "cancelar", "cancela", "salir", "sale", "cerrar", "cierra", "detener", "parar", "stop" }
    };

    /// <summary>
    /// A single shared instance is seeded once, when the type is initialised. On .NET Framework, a
    /// parameterless Random seeds from the system tick count, so several instances created within
    /// the same tick would produce identical sequences. Reusing this one instance avoids that.
    /// Random's instance methods are not guaranteed to be thread-safe, so calls on this shared
    /// field should stay on one thread, such as the WPF UI thread.
    /// </summary>
    private static readonly Random _fallbackRng = new Random();

    /// <summary>
    /// This static list is shared by every ChatWindow and holds strong references to the windows it
    /// contains. A listed window therefore stays reachable from the type and cannot be
    /// garbage-collected until its entry is removed. List&lt;T&gt; has no built-in synchronisation,
    /// so adding, removing and enumerating entries must all happen on one thread. Entries must also
    /// not be added or removed while the list is being enumerated, because the enumerator throws if
    /// the list changes during a foreach.
    /// </summary>
    private static readonly System.Collections.Generic.List<ChatWindow> _vivas = new System.Collections.Generic.List<ChatWindow>();
    }
}
