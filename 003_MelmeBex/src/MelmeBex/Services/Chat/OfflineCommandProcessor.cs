/*
 * Turns a free-text Spanish request into a CommandMatch by testing it against a fixed table of
 * regular expressions built once in the constructor. ProcessCommand normalizes the input to
 * lowercase without accents or ñ and tries each command's patterns in turn. On the first hit it
 * hands the Match to that command's extractor to build a parameter dictionary, and scores the hit
 * with CalculateMatchConfidence. FindSimilarCommands is the fallback ranking: it strips regex
 * syntax from every pattern to get keywords and scores commands by the share of keywords found in
 * the input. Both paths read the same command table and pass patterns and input alike through
 * NormalizeText, so the two sides are always compared in the same form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Its only state is the command table, which is filled in the constructor and only read
    /// afterwards, so one instance can be reused across calls.
    /// </summary>
    public class OfflineCommandProcessor
    {
        /// <summary>
        /// Maps a command name such as create_wall to its CommandPattern, which holds the regex
        /// strings, the command type reported back, an optional extractor that turns a Match into
        /// parameters, and a Spanish description.
        /// </summary>
        private readonly Dictionary<string, CommandPattern> _commands;

        /// <summary>
        /// Builds the whole table eagerly, but the pattern strings only become regexes when
        /// ProcessCommand runs, so a malformed pattern is not detected here.
        /// </summary>
        public OfflineCommandProcessor()
        {
            _commands = InitializeCommands();
        }

        /// <summary>
        /// Entries are set through the indexer, so reusing a key silently replaces the earlier
        /// entry instead of throwing as Add would. Patterns may be written with accented letters
        /// and ñ because they pass through NormalizeText before use. For the same reason they must
        /// avoid uppercase escapes such as \S or \D, which that lowercasing would turn into \s and
        /// \d. Several commands accept the same phrases, and for those the dictionary's enumeration
        /// order decides which one ProcessCommand returns.
        /// </summary>
        private Dictionary<string, CommandPattern> InitializeCommands()
        {
            // Keys compare ordinally without case, so a lookup for CREATE_WALL would find
            // create_wall; the matching loops only enumerate the table and never look keys up.
            var commands = new Dictionary<string, CommandPattern>(StringComparer.OrdinalIgnoreCase);

            // Each of these patterns has the same four groups: the optional article, the plural s,
            // the number and the unit. ExtractWallParameters reads the height from group 3 by
            // position, so adding a capturing group before the number in any pattern would move
            // the height into the wrong group. The number is digits with an optional point and
            // decimals; a comma decimal does not match.
            commands["create_wall"] = new CommandPattern
            {
                Patterns = new[] { "crear (un )?muro(s)? de (\\d+\\.?\\d*)\\s*(metros?|m)", "hacer (un )?muro(s)? de (\\d+\\.?\\d*)\\s*(metros?|m)", "generar (un )?muro(s)? de (\\d+\\.?\\d*)\\s*(metros?|m)" },
                CommandType = RevitCommandType.CreateWall,
                ParameterExtractor = ExtractWallParameters,
                Description = "Crea muros con altura especificada"
            };
            // añadir is normalized to anadir, the same form that user input takes, so the request
            // matches whether or not the user types the ñ. The extractor ignores the Match, so
            // every phrase that reaches this entry yields the same parameters.
            commands["create_door"] = new CommandPattern
            {
                Patterns = new[] { "(crear|colocar|poner|insertar)\\s+(una? )?puerta(s)?", "(añadir|agregar)\\s+(una? )?puerta(s)?" },
                CommandType = RevitCommandType.CreateDoor,
                ParameterExtractor = ExtractDoorParameters,
                Description = "Coloca puertas en muros seleccionados"
            };
            commands["create_window"] = new CommandPattern
            {
                Patterns = new[] { "(crear|colocar|poner|insertar)\\s+(una? )?ventana(s)?", "(añadir|agregar)\\s+(una? )?ventana(s)?" },
                CommandType = RevitCommandType.CreateWindow,
                ParameterExtractor = ExtractWindowParameters,
                Description = "Coloca ventanas en muros"
            };
            // Both renumber entries share ExtractRenumberParameters, which reads no group by
            // position and instead scans for the first group that parses as an integer, so a level
            // number may sit in any group of these patterns.
            commands["renumber_doors"] = new CommandPattern
            {
                Patterns = new[] { "(re)?enumerar\\s+(las? )?puerta(s)?\\s+(del? )?(nivel|piso)\\s+(\\d+)", "renumerar\\s+(las? )?puerta(s)?", "numerar\\s+(las? )?puerta(s)?" },
                CommandType = RevitCommandType.RenumberDoors,
                ParameterExtractor = ExtractRenumberParameters,
                Description = "Renumera puertas por nivel o proyecto completo"
            };
            commands["renumber_windows"] = new CommandPattern
            {
                Patterns = new[] { "(re)?enumerar\\s+(las? )?ventana(s)?\\s+(del? )?(nivel|piso)\\s+(\\d+)", "renumerar\\s+(las? )?ventana(s)?", "numerar\\s+(las? )?ventana(s)?" },
                CommandType = RevitCommandType.RenumberWindows,
                ParameterExtractor = ExtractRenumberParameters,
                Description = "Renumera ventanas"
            };
            // The first pattern only recognizes the request. The second also captures a name made
            // of letters and underscores and, after a, en or con, everything to the end of the
            // input. Because input is normalized before matching, captured text arrives lowercase
            // and without accents.
            commands["update_parameters"] = new CommandPattern
            {
                Patterns = new[] { "(actualizar|modificar|cambiar)\\s+parámetro(s)?", "(establecer|asignar)\\s+parámetro\\s+([a-zA-Z_]+)\\s+(a|en|con)\\s+(.+)" },
                CommandType = RevitCommandType.UpdateParameters,
                ParameterExtractor = ExtractParameterUpdateInfo,
                Description = "Actualiza parámetros de elementos"
            };
            // Both patterns put the single element word in group 3, which
            // ExtractScheduleParameters reads by position; \w+ takes one word only, so 'generar
            // tabla de muros' captures just muros.
            commands["generate_schedule"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s+(un? )?schedule\\s+de\\s+(\\w+)", "(crear|generar)\\s+(tabla|listado)\\s+de\\s+(\\w+)" },
                CommandType = RevitCommandType.GenerateSchedule,
                ParameterExtractor = ExtractScheduleParameters,
                Description = "Genera schedules de elementos"
            };
            // The optional tail captures the format as the bare word pdf, dwg or dwf in group 4,
            // which ExtractExportParameters recognizes by value; without that tail the format
            // stays at its PDF default. 'exportar todas las vistas' also satisfies the last
            // pattern of export_dwg_batch, so enumeration order decides between the two.
            commands["export_views"] = new CommandPattern
            {
                Patterns = new[] { "exportar\\s+(todas? las? )?vista(s)?(\\s+a\\s+(PDF|DWG|DWF))?", "(guardar|export(ar)?)\\s+plano(s)?" },
                CommandType = RevitCommandType.ExportViews,
                ParameterExtractor = ExtractExportParameters,
                Description = "Exporta vistas a PDF/DWG"
            };
            // Group 2 holds the element word in both patterns, as ExtractCountParameters expects.
            // The first pattern only accepts walls, doors, windows or families; the second accepts
            // any single word after 'cantidad de'.
            commands["count_elements"] = new CommandPattern
            {
                Patterns = new[] { "(cuántos?|contar|cantidad de)\\s+(muros?|puertas?|ventanas?|familias?)", "(listar|mostrar)\\s+cantidad\\s+de\\s+(\\w+)" },
                CommandType = RevitCommandType.CountElements,
                ParameterExtractor = ExtractCountParameters,
                Description = "Cuenta elementos en el proyecto"
            };
            commands["select_by_type"] = new CommandPattern
            {
                Patterns = new[] { "seleccionar\\s+(todos?|todas?)\\s+(los?|las?)\\s+(\\w+)", "(seleccionar|filtrar)\\s+(\\w+)\\s+del?\\s+(nivel|piso)\\s+(\\d+)" },
                CommandType = RevitCommandType.SelectByType,
                ParameterExtractor = ExtractSelectionParameters,
                Description = "Selecciona elementos por tipo"
            };
            // A null extractor, as here and in most later entries, makes ProcessCommand report an
            // empty parameter dictionary.
            commands["delete_selection"] = new CommandPattern
            {
                Patterns = new[] { "(eliminar|borrar)\\s+(la )?selección", "(eliminar|borrar)\\s+(los?|las?)\\s+seleccionados?" },
                CommandType = RevitCommandType.DeleteSelection,
                ParameterExtractor = null,
                Description = "Elimina elementos seleccionados"
            };
            // Group 1 is the angle. \d+ accepts whole numbers only, so 'rotar 12.5 grados' matches
            // neither pattern, and a minus sign cannot be captured, so the angle is never
            // negative.
            commands["rotate_elements"] = new CommandPattern
            {
                Patterns = new[] { "rotar\\s+(\\d+)\\s*(grados?|°)", "girar\\s+(\\d+)\\s*(grados?|°)" },
                CommandType = RevitCommandType.RotateElements,
                ParameterExtractor = ExtractRotationParameters,
                Description = "Rota elementos seleccionados"
            };
            // Regex.Match is not anchored, so bare patterns such as interferencias?(\s+bim)? and
            // clash\s*(detection|test)? fire on any input that merely contains those words.
            commands["clash_detection"] = new CommandPattern
            {
                Patterns = new[] { "(deteccion|detectar|detecta|buscar|busca)\\s+(de )?(interferencias?|colisiones?|clash(es)?)", "interferencias?(\\s+bim)?", "clash\\s*(detection|test)?", "(analizar|analiza|revisar|revisa)\\s+(interferencias?|colisiones?)", "(buscar|encontrar)\\s+(conflictos?|choques?)" },
                CommandType = RevitCommandType.ClashDetection,
                ParameterExtractor = ExtractClashDetectionParameters,
                Description = "Detecta interferencias entre elementos BIM"
            };
            // cubicacion, metrado and the other single-word patterns match anywhere in the input.
            // Typed words such as área or cuántas arrive as area and cuantas after normalization,
            // which is why these patterns are written without accents.
            commands["quantity_takeoff"] = new CommandPattern
            {
                Patterns = new[] { "(cubicacion|cubicar|cubica)", "(extraer|extrae|calcular|calcula)\\s+(cantidades?|volumenes?|areas?)", "quantity\\s*takeoff", "(metrado|metraje|metrar)", "(cuantas?|cuanto)\\s+(material|volumen|area)", "(presupuesto|mediciones?)\\s+(de )?(cantidades?|material(es)?)" },
                CommandType = RevitCommandType.QuantityTakeoff,
                ParameterExtractor = ExtractQuantityParameters,
                Description = "Extrae cantidades y volumenes del modelo"
            };
            // schedules?\s*(automaticos?|inteligentes?)? only needs the word schedule, so any
            // phrase that satisfies generate_schedule or the door, window and room schedule
            // entries can match here too, and enumeration order picks the winner. The planillas
            // pattern keeps the category word inside the match, which ExtractSchedulerParameters
            // depends on.
            commands["smart_scheduler"] = new CommandPattern
            {
                Patterns = new[] { "(crear|genera|generar|hacer)\\s+(tablas?|planillas?|schedules?)\\s*(inteligentes?)?", "(programador|scheduler)\\s+inteligente", "tablas?\\s+automaticas?", "schedules?\\s*(automaticos?|inteligentes?)?", "planillas?\\s+(de )?(puertas?|ventanas?|muros?|equipos?)" },
                CommandType = RevitCommandType.SmartScheduler,
                ParameterExtractor = ExtractSchedulerParameters,
                Description = "Crea tablas de planificacion inteligentes"
            };
            // The last pattern keeps the topic word inside the match, so
            // ExtractValidationParameters can read accesibilidad or incendio from it; 'revisar
            // seguridad' also matches that pattern but keeps RuleSet All, because the extractor
            // checks for no seguridad keyword.
            commands["rule_validation"] = new CommandPattern
            {
                Patterns = new[] { "(validar|valida|verificar|verifica|revisar|revisa)\\s+(por )?(reglas?|normas?|codigo)", "validacion\\s+(de|por)\\s+reglas?", "(cumplimiento|cumple)\\s+(normativo|de normas?|de codigo)", "(chequear?|check)\\s+(codigo|normas?|reglas?)", "(revisar|verificar)\\s+(accesibilidad|seguridad|incendio)" },
                CommandType = RevitCommandType.RuleValidation,
                ParameterExtractor = ExtractValidationParameters,
                Description = "Valida el modelo contra reglas y normas"
            };
            // carga[r]? accepts carga or cargar. The import pattern keeps csv or excel inside the
            // match, so 'importar desde excel' gives ExtractBatchParameters the Source Excel.
            commands["batch_parameters"] = new CommandPattern
            {
                Patterns = new[] { "(actualizar|actualiza|modificar|modifica)\\s+(parametros?|propiedades?)\\s+(masivo|en lote|batch)", "(actualizador|actualizacion)\\s+masiv[oa]", "(batch|lote)\\s+(update|parameter|parametro)", "(cambiar|cambia)\\s+(todos?|multiples?)\\s+(parametros?)", "(importar|carga[r]?)\\s+(desde|de)\\s+(csv|excel)" },
                CommandType = RevitCommandType.BatchParameters,
                ParameterExtractor = ExtractBatchParameters,
                Description = "Actualiza parametros masivamente"
            };
            // plantillas?(\s+de\s+vistas?)? matches any input containing plantilla and is tried
            // first, so 'plantillas de vista de estructura' stops at 'plantillas de vista' and the
            // discipline word falls outside the match. 'templates de estructura' reaches the last
            // pattern, which keeps estructura inside the match.
            commands["view_templates"] = new CommandPattern
            {
                Patterns = new[] { "plantillas?(\\s+de\\s+vistas?)?", "view\\s*templates?", "(aplicar|aplica)\\s+plantillas?", "(configurar|configura)\\s+vistas?\\s+(por|de)\\s+(disciplina|nivel)", "templates?\\s+(de )?(arquitectura|estructura|mep|electrico)" },
                CommandType = RevitCommandType.ViewTemplates,
                ParameterExtractor = ExtractViewTemplateParameters,
                Description = "Gestiona plantillas de vista por disciplina"
            };
            commands["tag_all_elements"] = new CommandPattern
            {
                Patterns = new[] { "etiquet(ar|a)\\s+(todo|todos?|todas?|elementos?|muros?|puertas?|ventanas?|habitaciones?)", "tag\\s*(all|everything|walls?|doors?|windows?|rooms?)", "auto\\s*etiquet(ar|ado|as)", "etiquet(as|ado)\\s+automatic(as|os?)" },
                CommandType = RevitCommandType.TagAllElements,
                ParameterExtractor = ExtractTagParameters,
                Description = "Etiqueta automaticamente todos los elementos de una categoria"
            };
            commands["purge_unused"] = new CommandPattern
            {
                Patterns = new[] { "purgar\\s+(todo|modelo|no usados?|familias?|tipos?|materiales?)", "purge\\s*(all|unused|model)", "limpiar\\s+(modelo|familias?\\s+no usadas?)", "eliminar\\s+no\\s+usados?" },
                CommandType = RevitCommandType.PurgeUnused,
                ParameterExtractor = null,
                Description = "Purga familias, tipos y materiales no usados"
            };
            commands["batch_print"] = new CommandPattern
            {
                Patterns = new[] { "imprimir\\s+(todo|todas?|hojas?|laminas?|lote|batch)", "batch\\s*print", "imprimir\\s+proyecto", "imprimir\\s+todas?\\s+las?\\s+hojas?" },
                CommandType = RevitCommandType.BatchPrint,
                ParameterExtractor = null,
                Description = "Imprime multiples hojas en lote"
            };
            commands["export_dwg_batch"] = new CommandPattern
            {
                Patterns = new[] { "exportar\\s+(todo|todas?|vistas?)\\s+(a\\s+)?dwg", "export(ar)?\\s+dwg\\s+(lote|batch|todas?)", "dwg\\s*(batch|lote|export)", "exportar\\s+todas?\\s+las?\\s+vistas?" },
                CommandType = RevitCommandType.ExportDwgBatch,
                ParameterExtractor = ExtractExportParameters,
                Description = "Exporta vistas a DWG en lote"
            };
            commands["export_pdf_batch"] = new CommandPattern
            {
                Patterns = new[] { "exportar\\s+(todo|todas?|hojas?)\\s+(a\\s+)?pdf", "export(ar)?\\s+pdf\\s+(lote|batch|todas?)", "pdf\\s*(batch|lote|export)", "exportar\\s+todas?\\s+las?\\s+hojas?" },
                CommandType = RevitCommandType.ExportPdfBatch,
                ParameterExtractor = ExtractExportParameters,
                Description = "Exporta hojas a PDF en lote"
            };
            commands["dimension_walls"] = new CommandPattern
            {
                Patterns = new[] { "acot(ar|a)\\s+(muros?|paredes?|automatico)", "dimension(ar|es|s)?\\s+(walls?|muros?|automatico)", "cotas?\\s+automatic(as|os)?", "auto\\s*dimension", "acotado?\\s+automatic(o|a)?" },
                CommandType = RevitCommandType.DimensionWalls,
                ParameterExtractor = null,
                Description = "Acota muros automaticamente"
            };
            commands["delete_backup_views"] = new CommandPattern
            {
                Patterns = new[] { "eliminar\\s+(vistas?\\s+)?(backup|copia|copy)", "borrar\\s+(vistas?\\s+)?(copia|backup|copy)", "delete\\s+backup\\s+views?", "limpiar\\s+vistas?", "borrar\\s+copy\\s*of" },
                CommandType = RevitCommandType.DeleteBackupViews,
                ParameterExtractor = null,
                Description = "Elimina vistas backup (Copy of...)"
            };
            // The second pattern is just warnings?, so any input containing warning matches, with
            // or without a verb.
            commands["find_warnings"] = new CommandPattern
            {
                Patterns = new[] { "(buscar|listar|ver|mostrar|find)\\s+(warnings?|advertencias?|errores?)", "warnings?", "analizar\\s+warnings?", "find\\s+warnings?" },
                CommandType = RevitCommandType.FindWarnings,
                ParameterExtractor = null,
                Description = "Lista y categoriza warnings del modelo"
            };
            commands["viewport_align"] = new CommandPattern
            {
                Patterns = new[] { "alinear\\s+(viewports?|vistas?(\\s+en\\s+hoja)?)", "align\\s+viewports?", "ordenar\\s+viewports?", "alinear\\s+laminas?" },
                CommandType = RevitCommandType.ViewportAlign,
                ParameterExtractor = null,
                Description = "Alinea viewports en hojas"
            };
            // 'revisar modelo' and 'auditar modelo' are also matched by the first pattern of
            // audit_model, so enumeration order decides which of the two commands is returned.
            commands["model_health_check"] = new CommandPattern
            {
                Patterns = new[] { "(verificar|revisar|auditar|analizar)\\s+modelo", "salud\\s+(del\\s+)?modelo", "model\\s*health(\\s+check)?", "health\\s*check" },
                CommandType = RevitCommandType.ModelHealthCheck,
                ParameterExtractor = null,
                Description = "Auditoria completa del modelo"
            };
            commands["transfer_standards"] = new CommandPattern
            {
                Patterns = new[] { "transferir\\s+(estandares?|estilos?)", "transfer\\s+standards?", "copiar\\s+estilos?" },
                CommandType = RevitCommandType.TransferStandards,
                ParameterExtractor = null,
                Description = "Transfiere estandares entre proyectos"
            };
            commands["find_unplaced_rooms"] = new CommandPattern
            {
                Patterns = new[] { "(habitaciones?|rooms?)\\s+(sin\\s+colocar|no\\s+colocad[oa]s?|unplaced)", "find\\s+unplaced\\s+rooms?", "buscar\\s+habitaciones?" },
                CommandType = RevitCommandType.FindUnplacedRooms,
                ParameterExtractor = null,
                Description = "Encuentra habitaciones sin colocar"
            };
            commands["match_type_properties"] = new CommandPattern
            {
                Patterns = new[] { "(copiar|igualar|match)\\s+(tipo|type|propiedades?)", "match\\s+type" },
                CommandType = RevitCommandType.MatchTypeProperties,
                ParameterExtractor = null,
                Description = "Copia tipo entre elementos"
            };
            commands["create_sheet_set"] = new CommandPattern
            {
                Patterns = new[] { "crear\\s+(set|multiples?)\\s+(de\\s+)?hojas?", "sheet\\s+set", "crear\\s+laminas?\\s+multiples?" },
                CommandType = RevitCommandType.CreateSheetSet,
                ParameterExtractor = null,
                Description = "Crea set de hojas"
            };
            commands["duplicate_sheets"] = new CommandPattern
            {
                Patterns = new[] { "(duplicar|copiar)\\s+(hojas?|laminas?|sheets?)", "duplicate\\s+sheets?" },
                CommandType = RevitCommandType.DuplicateSheets,
                ParameterExtractor = null,
                Description = "Duplica hojas con viewports"
            };
            commands["match_crop_regions"] = new CommandPattern
            {
                Patterns = new[] { "(copiar|igualar|match)\\s+(recorte|crop)", "match\\s+crop(\\s+region)?" },
                CommandType = RevitCommandType.MatchCropRegions,
                ParameterExtractor = null,
                Description = "Copia region de recorte"
            };
            commands["find_unhosted_elements"] = new CommandPattern
            {
                Patterns = new[] { "(elementos?|buscar)\\s+(huerfanos?|sin\\s+host|unhosted)", "unhosted\\s+elements?" },
                CommandType = RevitCommandType.FindUnhostedElements,
                ParameterExtractor = null,
                Description = "Encuentra elementos huerfanos"
            };
            commands["check_levels"] = new CommandPattern
            {
                Patterns = new[] { "(verificar|revisar|check)\\s+(niveles?|levels?)", "elementos?\\s+por\\s+nivel" },
                CommandType = RevitCommandType.CheckLevels,
                ParameterExtractor = null,
                Description = "Verifica elementos por nivel"
            };
            commands["copy_to_levels"] = new CommandPattern
            {
                Patterns = new[] { "copiar\\s+(a|hacia)\\s+niveles?", "copy\\s+to\\s+levels?", "duplicar\\s+(a|hacia)\\s+niveles?" },
                CommandType = RevitCommandType.CopyToLevels,
                ParameterExtractor = null,
                Description = "Copia elementos a multiples niveles"
            };
            commands["isolate_by_parameter"] = new CommandPattern
            {
                Patterns = new[] { "aislar\\s+(por\\s+)?parametro", "isolate\\s+(by\\s+)?parameter", "filtrar\\s+por\\s+parametro" },
                CommandType = RevitCommandType.IsolateByParameter,
                ParameterExtractor = null,
                Description = "Aisla elementos por valor de parametro"
            };
            commands["select_by_parameter"] = new CommandPattern
            {
                Patterns = new[] { "seleccionar\\s+(por\\s+)?parametro", "select\\s+(by\\s+)?parameter", "buscar\\s+por\\s+parametro" },
                CommandType = RevitCommandType.SelectByParameter,
                ParameterExtractor = null,
                Description = "Selecciona elementos por parametro"
            };
            commands["room_area_report"] = new CommandPattern
            {
                Patterns = new[] { "(reporte|informe)\\s+(de\\s+)?areas?", "room\\s+area\\s+report", "calcular\\s+areas?(\\s+habitaciones?)?" },
                CommandType = RevitCommandType.RoomAreaReport,
                ParameterExtractor = null,
                Description = "Genera reporte de areas de habitaciones"
            };
            // 'tabla de puertas y ventanas' also satisfies the first pattern of
            // create_door_schedule, which stops after puertas.
            commands["door_window_schedule"] = new CommandPattern
            {
                Patterns = new[] { "(planilla|tabla|schedule)\\s+(de\\s+)?(carpinterias?|puertas?\\s+y?\\s*ventanas?)", "door\\s+window\\s+schedule" },
                CommandType = RevitCommandType.DoorWindowSchedule,
                ParameterExtractor = null,
                Description = "Crea planilla de puertas y ventanas"
            };
            // The first pattern accepts 'metros de muro' as well as 'area de muros', and typed
            // área arrives as area after normalization.
            commands["wall_area_calculate"] = new CommandPattern
            {
                Patterns = new[] { "(area|metros?)\\s+(de\\s+)?muros?", "wall\\s+area", "calcular\\s+muros?" },
                CommandType = RevitCommandType.WallAreaCalculate,
                ParameterExtractor = null,
                Description = "Calcula area de muros"
            };
            commands["floor_finish_schedule"] = new CommandPattern
            {
                Patterns = new[] { "(planilla|tabla)\\s+(de\\s+)?acabados?", "floor\\s+finish(\\s+schedule)?", "acabados?\\s+(de\\s+)?pisos?" },
                CommandType = RevitCommandType.FloorFinishSchedule,
                ParameterExtractor = null,
                Description = "Crea planilla de acabados de pisos"
            };
            commands["ceiling_heights_check"] = new CommandPattern
            {
                Patterns = new[] { "(verificar|revisar)\\s+(cielos?|alturas?\\s+cielo)", "ceiling\\s+heights?", "alturas?\\s+cielo\\s*raso" },
                CommandType = RevitCommandType.CeilingHeightsCheck,
                ParameterExtractor = null,
                Description = "Verifica alturas de cielo raso"
            };
            commands["element_count_report"] = new CommandPattern
            {
                Patterns = new[] { "(reporte|informe)\\s+(de\\s+)?cantidades?", "element\\s+count(\\s+report)?", "contar\\s+elementos?" },
                CommandType = RevitCommandType.ElementCountReport,
                ParameterExtractor = null,
                Description = "Genera reporte de cantidades por categoria"
            };
            commands["shared_parameter_add"] = new CommandPattern
            {
                Patterns = new[] { "(agregar|nuevo)\\s+parametro(\\s+compartido)?", "shared\\s+parameter(\\s+add)?", "parametro\\s+compartido" },
                CommandType = RevitCommandType.SharedParameterAdd,
                ParameterExtractor = null,
                Description = "Guia para agregar parametro compartido"
            };
            commands["workset_assign"] = new CommandPattern
            {
                Patterns = new[] { "(asignar|cambiar|mover)\\s+(a\\s+)?workset", "workset\\s+(assign|asignar)" },
                CommandType = RevitCommandType.WorksetAssign,
                ParameterExtractor = null,
                Description = "Asigna elementos a workset"
            };
            commands["phase_change_batch"] = new CommandPattern
            {
                Patterns = new[] { "(cambiar|actualizar|modificar)\\s+fase(s)?", "phase\\s+(change|cambiar)" },
                CommandType = RevitCommandType.PhaseChangeBatch,
                ParameterExtractor = null,
                Description = "Cambia fase de elementos en lote"
            };
            commands["design_option_switch"] = new CommandPattern
            {
                Patterns = new[] { "(opciones?|options?)\\s+(de\\s+)?dise(n|ñ)o", "design\\s+options?", "(cambiar|listar)\\s+opcion(es)?" },
                CommandType = RevitCommandType.DesignOptionSwitch,
                ParameterExtractor = null,
                Description = "Lista y gestiona opciones de diseno"
            };
            // \s* lets the verb and the noun touch, so 'crearpiso' matches too. 'crear pisos' is
            // also matched by create_level, which lists pisos among its nouns.
            commands["create_floor"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer|new)\\s*(pisos?|losas?|floors?)", "(pisos?|losas?)\\s+(crear|generar|nuevo)" },
                CommandType = RevitCommandType.CreateFloor,
                ParameterExtractor = null,
                Description = "Crea pisos/losas en el proyecto"
            };
            // 'crear techos falsos' also fits create_roof, which accepts techo without falsos. The
            // second pattern matches cielo raso or plafon anywhere in the input, with no verb.
            commands["create_ceiling"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s*(cielos?|techos?\\s+falsos?|ceilings?)", "(cielo\\s+raso|plafon)" },
                CommandType = RevitCommandType.CreateCeiling,
                ParameterExtractor = null,
                Description = "Crea cielos rasos"
            };
            commands["create_column"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer|new)\\s*(columnas?|pilares?|columns?)", "(columnas?|pilares?)\\s+(crear|generar)" },
                CommandType = RevitCommandType.CreateColumn,
                ParameterExtractor = null,
                Description = "Crea columnas estructurales"
            };
            commands["create_beam"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer|new)\\s*(vigas?|trabes?|beams?)", "(vigas?|trabes?)\\s+(crear|generar)" },
                CommandType = RevitCommandType.CreateBeam,
                ParameterExtractor = null,
                Description = "Crea vigas estructurales"
            };
            commands["create_roof"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s*(techos?|cubiertas?|roofs?)", "(techos?|cubiertas?)\\s+(crear|generar)" },
                CommandType = RevitCommandType.CreateRoof,
                ParameterExtractor = null,
                Description = "Crea techos/cubiertas"
            };
            commands["create_stairs"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s*(escaleras?|gradas?|stairs?)", "(escaleras?|gradas?)\\s+(crear|generar)" },
                CommandType = RevitCommandType.CreateStairs,
                ParameterExtractor = null,
                Description = "Crea escaleras"
            };
            commands["create_railing"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s*(barandillas?|barandas?|railings?)", "(barandillas?|barandas?)\\s+(crear|generar)" },
                CommandType = RevitCommandType.CreateRailing,
                ParameterExtractor = null,
                Description = "Crea barandillas"
            };
            commands["create_room"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s*(habitacion(es)?|cuartos?|espacios?|rooms?)", "(habitacion(es)?|cuartos?)\\s+(crear|generar)" },
                CommandType = RevitCommandType.CreateRoom,
                ParameterExtractor = null,
                Description = "Crea habitaciones"
            };
            commands["create_level"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s*(niveles?|levels?|pisos?)", "(niveles?)\\s+(crear|generar)" },
                CommandType = RevitCommandType.CreateLevel,
                ParameterExtractor = null,
                Description = "Crea niveles"
            };
            commands["create_grid"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s*(ejes?|rejillas?|grids?)", "(ejes?|rejillas?)\\s+(crear|generar)" },
                CommandType = RevitCommandType.CreateGrid,
                ParameterExtractor = null,
                Description = "Crea ejes/rejillas"
            };
            commands["create_foundation"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s*(fundacion(es)?|cimentacion(es)?|zapatas?|foundations?)", "(fundacion(es)?|zapatas?)\\s+(crear|generar)" },
                CommandType = RevitCommandType.CreateFoundation,
                ParameterExtractor = null,
                Description = "Crea fundaciones/cimentaciones"
            };
            // tuber(i|í)as? becomes tuber(i|i)as? after normalization and still matches tuberias.
            // 'crear tuberias electricas' fits both this entry and create_conduit.
            commands["create_pipe"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s*(tuber(i|í)as?|pipes?|tubos?)", "(tuber(i|í)as?|tubos?)\\s+(crear|generar)" },
                CommandType = RevitCommandType.CreatePipe,
                ParameterExtractor = null,
                Description = "Crea tuberías"
            };
            commands["create_duct"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s*(ductos?|ducts?|conductos?\\s+aire)", "(ductos?)\\s+(crear|generar)" },
                CommandType = RevitCommandType.CreateDuct,
                ParameterExtractor = null,
                Description = "Crea ductos HVAC"
            };
            commands["create_conduit"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s*(conduits?|tuber(i|í)as?\\s+el(e|é)ctric)", "(conduits?)\\s+(crear|generar)" },
                CommandType = RevitCommandType.CreateConduit,
                ParameterExtractor = null,
                Description = "Crea conduits eléctricos"
            };
            commands["place_electrical_fixture"] = new CommandPattern
            {
                Patterns = new[] { "(colocar|poner|crear)\\s*(tomacorrientes?|enchufes?|interruptores?|dispositivos?\\s+el(e|é)ctric)", "(tomacorrientes?|enchufes?)\\s+(colocar|poner|crear)" },
                CommandType = RevitCommandType.PlaceElectricalFixture,
                ParameterExtractor = null,
                Description = "Coloca dispositivos eléctricos"
            };
            commands["place_lighting_fixture"] = new CommandPattern
            {
                Patterns = new[] { "(colocar|poner|crear)\\s*(luminarias?|l(a|á)mparas?|luces?|focos?)", "(luminarias?|l(a|á)mparas?)\\s+(colocar|poner|crear)" },
                CommandType = RevitCommandType.PlaceLightingFixture,
                ParameterExtractor = null,
                Description = "Coloca luminarias"
            };
            commands["place_plumbing_fixture"] = new CommandPattern
            {
                Patterns = new[] { "(colocar|poner|crear)\\s*(sanitarios?|lavamanos?|inodoros?|duchas?|aparatos?\\s+sanitari)", "(sanitarios?|lavamanos?|inodoros?)\\s+(colocar|poner|crear)" },
                CommandType = RevitCommandType.PlacePlumbingFixture,
                ParameterExtractor = null,
                Description = "Coloca aparatos sanitarios"
            };
            commands["tag_all_in_view"] = new CommandPattern
            {
                Patterns = new[] { "etiquet(ar|a)\\s+todo\\s+(en\\s+)?(la\\s+)?vista", "tag\\s+all\\s+in\\s+view", "etiquet(ar|a)\\s+todo(s)?\\s+los?\\s+elementos?" },
                CommandType = RevitCommandType.TagAllInView,
                ParameterExtractor = null,
                Description = "Etiqueta todos los elementos en la vista"
            };
            // 'calcular areas habitaciones' fits both the second pattern here and the third
            // pattern of room_area_report, so enumeration order decides between them.
            commands["tag_rooms_with_area"] = new CommandPattern
            {
                Patterns = new[] { "etiquet(ar|a)\\s+(habitaciones?|rooms?)\\s+(con\\s+)?(a|á)rea", "(a|á)reas?\\s+(de\\s+)?(habitaciones?|rooms?|cuartos?)" },
                CommandType = RevitCommandType.TagRoomsWithArea,
                ParameterExtractor = null,
                Description = "Etiqueta habitaciones con nombre y área"
            };
            // secc(i|ió)n becomes secc(i|io)n after normalization, and either branch accepts
            // seccion.
            commands["create_section_view"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s*(secc(i|ió)n|corte|section)", "(secc(i|ió)n|corte)\\s+(crear|generar)" },
                CommandType = RevitCommandType.CreateSectionView,
                ParameterExtractor = null,
                Description = "Crea vista de sección/corte"
            };
            commands["create_elevation_view"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s*(elevaci(o|ó)n|fachada|alzado|elevation)", "(elevaci(o|ó)n|fachada)\\s+(crear|generar)" },
                CommandType = RevitCommandType.CreateElevationView,
                ParameterExtractor = null,
                Description = "Crea vista de elevación/fachada"
            };
            // (perspectiva|isom(e|é)trica) needs no verb, so any input that mentions perspectiva
            // or isometrica matches.
            commands["create_3d_view"] = new CommandPattern
            {
                Patterns = new[] { "(crear|generar|hacer)\\s*(vista\\s+)?3d", "(vista|view)\\s+3d", "(perspectiva|isom(e|é)trica)" },
                CommandType = RevitCommandType.Create3DView,
                ParameterExtractor = null,
                Description = "Crea vista 3D del modelo"
            };
            commands["create_door_schedule"] = new CommandPattern
            {
                Patterns = new[] { "(tabla|schedule|planificaci(o|ó)n)\\s+(de\\s+)?puertas?", "(crear|generar)\\s+(tabla|schedule)\\s+(de\\s+)?puertas?" },
                CommandType = RevitCommandType.CreateDoorSchedule,
                ParameterExtractor = null,
                Description = "Crea tabla de planificación de puertas"
            };
            commands["create_window_schedule"] = new CommandPattern
            {
                Patterns = new[] { "(tabla|schedule|planificaci(o|ó)n)\\s+(de\\s+)?ventanas?", "(crear|generar)\\s+(tabla|schedule)\\s+(de\\s+)?ventanas?" },
                CommandType = RevitCommandType.CreateWindowSchedule,
                ParameterExtractor = null,
                Description = "Crea tabla de planificación de ventanas"
            };
            commands["create_room_schedule"] = new CommandPattern
            {
                Patterns = new[] { "(tabla|schedule|planificaci(o|ó)n)\\s+(de\\s+)?habitaciones?", "(crear|generar)\\s+(tabla|schedule)\\s+(de\\s+)?habitaciones?" },
                CommandType = RevitCommandType.CreateRoomSchedule,
                ParameterExtractor = null,
                Description = "Crea tabla de planificación de habitaciones"
            };
            commands["export_ifc"] = new CommandPattern
            {
                Patterns = new[] { "export(ar)?\\s+(a\\s+)?ifc", "ifc\\s+export(ar)?", "guardar\\s+(como\\s+)?ifc" },
                CommandType = RevitCommandType.ExportIfc,
                ParameterExtractor = null,
                Description = "Exporta el modelo a formato IFC"
            };
            // nwc matches wherever those three letters appear in the input, even inside another
            // word.
            commands["export_navisworks"] = new CommandPattern
            {
                Patterns = new[] { "export(ar)?\\s+(a\\s+)?navisworks?", "navisworks?\\s+export(ar)?", "nwc" },
                CommandType = RevitCommandType.ExportNavisworks,
                ParameterExtractor = null,
                Description = "Exporta a Navisworks NWC"
            };
            commands["export_excel"] = new CommandPattern
            {
                Patterns = new[] { "export(ar)?\\s+(a\\s+)?excel", "excel\\s+export(ar)?", "guardar\\s+(como\\s+)?excel", "tabla\\s+(a|en)\\s+excel" },
                CommandType = RevitCommandType.ExportToExcel,
                ParameterExtractor = null,
                Description = "Exporta información del modelo a Excel"
            };
            // The object group is optional, so a verb followed by any whitespace is enough to
            // match, except that 'voltear puertas' and 'voltear ventanas' are left to flip_elements.
            commands["mirror_elements"] = new CommandPattern
            {
                Patterns = new[] { "(espejo|mirror|reflejar|voltear(?!\\s+(puertas?|ventanas?)))\\s+(elementos?|selecci(o|ó)n)?", "hacer\\s+espejo" },
                CommandType = RevitCommandType.MirrorElements,
                ParameterExtractor = null,
                Description = "Crea espejo de elementos"
            };
            commands["change_type"] = new CommandPattern
            {
                Patterns = new[] { "(cambiar|change)\\s+(tipo|type)", "(tipo|type)\\s+(cambiar|change)" },
                CommandType = RevitCommandType.ChangeType,
                ParameterExtractor = null,
                Description = "Cambia el tipo de elementos seleccionados"
            };
            commands["flip_elements"] = new CommandPattern
            {
                Patterns = new[] { "(voltear|flip|invertir)\\s+(elementos?|puertas?|ventanas?|muros?)", "(puertas?|ventanas?|muros?)\\s+(voltear|flip|invertir)" },
                CommandType = RevitCommandType.FlipElements,
                ParameterExtractor = null,
                Description = "Voltea la orientación de elementos"
            };
            // The object group is optional, so 'mover' followed by whitespace is enough to match.
            // 'mover a workset' therefore fits here as well as workset_assign. The verb must start
            // a word, so 'remover muros' is not taken as a move.
            commands["move_elements"] = new CommandPattern
            {
                Patterns = new[] { "\\b(mover|move|desplazar)\\s+(elementos?|selecci(o|ó)n)?", "(elementos?|selecci(o|ó)n)\\s+(mover|desplazar)" },
                CommandType = RevitCommandType.MoveElements,
                ParameterExtractor = null,
                Description = "Mueve los elementos seleccionados"
            };
            // The object group is optional here as well, so 'copiar tipo', 'copiar estilos',
            // 'duplicar hojas' and 'copiar a niveles' all match this entry besides their own
            // dedicated commands.
            commands["copy_elements"] = new CommandPattern
            {
                Patterns = new[] { "(copiar|copy|duplicar)\\s+(elementos?|selecci(o|ó)n)?", "(elementos?|selecci(o|ó)n)\\s+(copiar|duplicar)" },
                CommandType = RevitCommandType.CopyElements,
                ParameterExtractor = null,
                Description = "Copia los elementos seleccionados"
            };
            commands["hide_category"] = new CommandPattern
            {
                Patterns = new[] { "(ocultar|hide|esconder)\\s+(categor(i|í)a|muros?|puertas?|ventanas?|columnas?|vigas?)", "(muros?|puertas?|ventanas?|columnas?|vigas?)\\s+(ocultar|esconder)" },
                CommandType = RevitCommandType.HideCategory,
                ParameterExtractor = null,
                Description = "Oculta una categoría en la vista"
            };
            commands["isolate_category"] = new CommandPattern
            {
                Patterns = new[] { "(aislar|isolate|mostrar\\s+solo)\\s+(categor(i|í)a|muros?|puertas?|ventanas?|columnas?|vigas?)", "(muros?|puertas?|ventanas?|columnas?|vigas?)\\s+(aislar)" },
                CommandType = RevitCommandType.IsolateCategory,
                ParameterExtractor = null,
                Description = "Aísla una categoría en la vista"
            };
            commands["unhide_all"] = new CommandPattern
            {
                Patterns = new[] { "(mostrar|unhide|revelar)\\s+todo(s)?", "(desocultar|mostrar\\s+ocultos)", "quitar\\s+aislamiento" },
                CommandType = RevitCommandType.UnhideAll,
                ParameterExtractor = null,
                Description = "Muestra todos los elementos ocultos"
            };
            // No group captures a level number and there is no extractor, so a level named in the
            // input is not passed on.
            commands["select_all_on_level"] = new CommandPattern
            {
                Patterns = new[] { "seleccionar\\s+todo(s)?\\s+(en|del?)\\s+(nivel|level)", "(elementos?|todo)\\s+(en|del?)\\s+(nivel|level)" },
                CommandType = RevitCommandType.SelectAllOnLevel,
                ParameterExtractor = null,
                Description = "Selecciona todos los elementos en un nivel"
            };
            commands["select_similar"] = new CommandPattern
            {
                Patterns = new[] { "seleccionar\\s+similares?", "select\\s+similar", "(elementos?)\\s+similares?" },
                CommandType = RevitCommandType.SelectSimilar,
                ParameterExtractor = null,
                Description = "Selecciona elementos similares"
            };
            commands["sync_central"] = new CommandPattern
            {
                Patterns = new[] { "sincron(izar|iza)\\s+(modelo\\s+)?central", "sync\\s+central", "sincron(izar|iza)\\s+con\\s+central" },
                CommandType = RevitCommandType.SyncCentralModel,
                ParameterExtractor = null,
                Description = "Sincroniza con el modelo central"
            };
            commands["compact_model"] = new CommandPattern
            {
                Patterns = new[] { "compact(ar|a)\\s+(el\\s+)?modelo", "(reducir|comprimir)\\s+(tama(n|ñ)o|archivo)" },
                CommandType = RevitCommandType.CompactModel,
                ParameterExtractor = null,
                Description = "Compacta el modelo"
            };
            // The last pattern needs modelo right after cuanto, cuantos or que tiene, optionally
            // preceded by el, as in 'que tiene el modelo'.
            commands["model_summary"] = new CommandPattern
            {
                Patterns = new[] { "resumen\\s+(del?\\s+)?modelo", "(informaci(o|ó)n|info|datos)\\s+(del?\\s+)?modelo", "model\\s+summary", "(cu(a|á)ntos?|qu(e|é)\\s+tiene)\\s+(el\\s+)?modelo" },
                CommandType = RevitCommandType.ModelSummary,
                ParameterExtractor = null,
                Description = "Genera resumen ejecutivo del modelo BIM"
            };
            commands["get_project_info"] = new CommandPattern
            {
                Patterns = new[] { "(informaci(o|ó)n|info|datos)\\s+(del?\\s+)?proyecto", "project\\s+info", "(nombre|n(u|ú)mero|cliente|direcci(o|ó)n)\\s+(del?\\s+)?proyecto" },
                CommandType = RevitCommandType.GetProjectInfo,
                ParameterExtractor = null,
                Description = "Obtiene información del proyecto"
            };
            commands["audit_model"] = new CommandPattern
            {
                Patterns = new[] { "(auditar|audit|revisar)\\s+(el\\s+)?modelo", "auditor(i|í)a\\s+(del?\\s+)?modelo", "(verificar|chequear)\\s+est(a|á)ndares?" },
                CommandType = RevitCommandType.AuditModel,
                ParameterExtractor = null,
                Description = "Auditoría completa del modelo BIM"
            };
            // The second pattern answers count questions such as 'cuantas vistas hay' with the
            // same command that lists the views.
            commands["list_all_views"] = new CommandPattern
            {
                Patterns = new[] { "(listar|list|mostrar)\\s+(todas?\\s+)?(las?\\s+)?vistas?", "(cu(a|á)ntas?)\\s+vistas?\\s+(hay|tiene)" },
                CommandType = RevitCommandType.ListAllViews,
                ParameterExtractor = null,
                Description = "Lista todas las vistas del proyecto"
            };
            commands["list_all_sheets"] = new CommandPattern
            {
                Patterns = new[] { "(listar|list|mostrar)\\s+(todas?\\s+)?(las?\\s+)?hojas?", "(cu(a|á)ntas?)\\s+hojas?\\s+(hay|tiene)" },
                CommandType = RevitCommandType.ListAllSheets,
                ParameterExtractor = null,
                Description = "Lista todas las hojas del proyecto"
            };

            return commands;
        }

        /// <summary>
        /// Returns the first command whose pattern matches, or null when the input is blank or
        /// nothing matches. Patterns within a command are tried in array order. The first hit ends
        /// the search, even when a later pattern or command would have matched more of the text.
        /// </summary>
        public CommandMatch ProcessCommand(string userInput)
        {
            // Blank input returns null, the same value as a failed match, so a caller cannot tell
            // the two cases apart from the result.
            if (string.IsNullOrWhiteSpace(userInput))
                return null;

            // The input takes the same lowercase, accent-free form that each pattern is reduced to
            // before matching, so 'Crear Muro de 3 Metros ' becomes 'crear muro de 3 metros'.
            string normalizedInput = NormalizeText(userInput);

            // Dictionary does not promise that enumeration follows insertion order, and for
            // phrases accepted by several commands this order decides which command is returned.
            foreach (var command in _commands)
            {
                foreach (string pattern in command.Value.Patterns)
                {
                    // Each pattern is normalized again on every call and passed to Regex.Match
                    // unanchored, so it may hit anywhere in the text. A pattern that is not valid
                    // regex syntax throws ArgumentException here, on the first input that reaches
                    // it.
                    Match match = Regex.Match(normalizedInput, NormalizeText(pattern), RegexOptions.IgnoreCase);
                    if (match.Success)
                    {
                        // A null extractor and an extractor that returns null both yield an empty
                        // dictionary, so Parameters is never null on a successful match.
                        var parameters = command.Value.ParameterExtractor?.Invoke(match) ?? new Dictionary<string, object>();
                        // OriginalInput keeps the text exactly as the user typed it. The Match and
                        // every captured parameter value come from the normalized copy, so they
                        // are lowercase and without accents.
                        return new CommandMatch
                        {
                            Matched = true,
                            CommandType = command.Value.CommandType,
                            CommandName = command.Key,
                            Description = command.Value.Description,
                            Parameters = parameters,
                            Confidence = CalculateMatchConfidence(match),
                            OriginalInput = userInput
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Suggests up to maxResults commands whose patterns share enough plain words with the
        /// input. Each result has Matched false and its similarity as Confidence; Parameters is not
        /// assigned.
        /// </summary>
        public List<CommandMatch> FindSimilarCommands(string userInput, int maxResults = 3)
        {
            var suggestions = new List<CommandMatch>();
            // NormalizeText turns null or blank input into an empty string, which contains no
            // keyword, so such input yields an empty list instead of throwing.
            string normalizedInput = NormalizeText(userInput);

            foreach (var command in _commands)
            {
                foreach (string pattern in command.Value.Patterns)
                {
                    // For 'crear (un )?muro(s)? de (\d+\.?\d*)\s*(metros?|m)', stripping gives
                    // 'crear un muros de ddsmetrosm', so the keywords are crear, un, muros, de and
                    // ddsmetrosm.
                    string[] keywords = ExtractKeywords(NormalizeText(pattern));
                    double similarity = CalculateSimilarity(normalizedInput, keywords);
                    // The cut-off is strictly above 0.3. 'crear un muro' contains crear and un out
                    // of the five keywords above, giving 2/5 = 0.4, so create_wall is suggested. A
                    // score of 0.25 or exactly 0.3 is not enough.
                    if (similarity > 0.3)
                    {
                        suggestions.Add(new CommandMatch
                        {
                            Matched = false,
                            CommandType = command.Value.CommandType,
                            CommandName = command.Key,
                            Description = command.Value.Description,
                            Confidence = similarity,
                            OriginalInput = userInput
                        });
                        // Only the first pattern of a command that clears the threshold is used,
                        // so each command appears at most once and its score is not necessarily
                        // the best of its patterns.
                        break;
                    }
                }
            }

            // OrderByDescending is stable, so commands with equal scores keep their enumeration
            // order. Take with zero or a negative maxResults returns an empty list.
            return suggestions.OrderByDescending(m => m.Confidence).Take(maxResults).ToList();
        }

        /// <summary>
        /// Produces Height and Unit only when group 3 parses as a double; otherwise the dictionary
        /// comes back empty.
        /// </summary>
        private Dictionary<string, object> ExtractWallParameters(Match match)
        {
            var parameters = new Dictionary<string, object>();
            // Every create_wall pattern has four capturing groups, so Groups.Count is 5 and this
            // guard passes for all of them.
            if (match.Groups.Count > 3)
            {
                double height;
                // double.TryParse with the invariant culture reads the point as the decimal
                // separator. For 'crear muro de 3 metros', group 3 is '3' and Height becomes 3.0.
                // Unit is always meters, because every unit alternative in the patterns is a form
                // of metre.
                if (double.TryParse(match.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out height))
                {
                    parameters["Height"] = height;
                    parameters["Unit"] = "meters";
                }
            }
            return parameters;
        }

        /// <summary>
        /// Ignores the Match, so every phrase that reaches create_door gets the same two entries;
        /// ExtractWindowParameters below behaves the same way for windows.
        /// </summary>
        private Dictionary<string, object> ExtractDoorParameters(Match match)
        {
            return new Dictionary<string, object>
            {
                ["ElementType"] = "Door",
                ["AutoPlace"] = true
            };
        }

        private Dictionary<string, object> ExtractWindowParameters(Match match)
        {
            return new Dictionary<string, object>
            {
                ["ElementType"] = "Window",
                ["AutoPlace"] = true
            };
        }

        /// <summary>
        /// Starts from StartNumber 1 and an empty Prefix, then adds Level only if some group holds
        /// text that int.TryParse accepts. Groups are scanned upward from group 0, the whole match,
        /// and the first parsable group wins. Groups left empty by optional parts that did not take
        /// part fail to parse and are skipped.
        /// </summary>
        private Dictionary<string, object> ExtractRenumberParameters(Match match)
        {
            var parameters = new Dictionary<string, object>
            {
                ["StartNumber"] = 1,
                ["Prefix"] = ""
            };
            foreach (Group group in match.Groups)
            {
                int level;
                if (int.TryParse(group.Value, out level))
                {
                    parameters["Level"] = level;
                    break;
                }
            }
            return parameters;
        }

        /// <summary>
        /// Fills ParameterName and NewValue from groups 2 and 4 only when the match has at least
        /// five groups, counting group 0. The first update_parameters pattern has two capturing
        /// groups, three in all, so a match on it returns an empty dictionary.
        /// </summary>
        private Dictionary<string, object> ExtractParameterUpdateInfo(Match match)
        {
            var parameters = new Dictionary<string, object>();
            if (match.Groups.Count >= 5)
            {
                parameters["ParameterName"] = match.Groups[2].Value;
                parameters["NewValue"] = match.Groups[4].Value;
            }
            return parameters;
        }

        /// <summary>
        /// Stores group 3 exactly as it appears in the normalized input. When generate_schedule
        /// answers 'crear schedule de puertas', ElementType is 'puertas', the typed Spanish word
        /// and not a category name.
        /// </summary>
        private Dictionary<string, object> ExtractScheduleParameters(Match match)
        {
            var parameters = new Dictionary<string, object>();
            if (match.Groups.Count > 3)
            {
                parameters["ElementType"] = match.Groups[3].Value;
            }
            return parameters;
        }

        /// <summary>
        /// Defaults to PDF and switches only when a whole group equals pdf, dwg or dwf, ignoring
        /// case. Group 0 is the whole matched phrase, so it qualifies only if the match is nothing
        /// but the format word. When export_views' first pattern matches 'exportar vistas a dwg',
        /// group 4 is 'dwg' and Format becomes DWG.
        /// </summary>
        private Dictionary<string, object> ExtractExportParameters(Match match)
        {
            var parameters = new Dictionary<string, object>
            {
                ["Format"] = "PDF"
            };
            foreach (Group group in match.Groups)
            {
                string format = group.Value.ToUpperInvariant();
                if (format == "PDF" || format == "DWG" || format == "DWF")
                {
                    parameters["Format"] = format;
                    break;
                }
            }
            return parameters;
        }

        /// <summary>
        /// Copies group 2 exactly as typed, so 'cuantos muros' gives 'muros' and the singular or
        /// plural form the user chose is kept.
        /// </summary>
        private Dictionary<string, object> ExtractCountParameters(Match match)
        {
            var parameters = new Dictionary<string, object>();
            if (match.Groups.Count > 2)
            {
                parameters["ElementType"] = match.Groups[2].Value;
            }
            return parameters;
        }

        /// <summary>
        /// Copies the element word, group 3 or group 2 in the level pattern, exactly as typed,
        /// without mapping it to a category.
        /// </summary>
        private Dictionary<string, object> ExtractSelectionParameters(Match match)
        {
            var parameters = new Dictionary<string, object>();
            if (match.Groups.Count > 4)
            {
                parameters["ElementType"] = match.Groups[2].Value;
            }
            else if (match.Groups.Count > 3)
            {
                parameters["ElementType"] = match.Groups[3].Value;
            }
            return parameters;
        }

        /// <summary>
        /// For 'girar 90 grados', group 1 is '90', so Angle becomes 90.0 and Unit is degrees.
        /// </summary>
        private Dictionary<string, object> ExtractRotationParameters(Match match)
        {
            var parameters = new Dictionary<string, object>();
            double angle;
            if (match.Groups.Count > 1 && double.TryParse(match.Groups[1].Value, out angle))
            {
                parameters["Angle"] = angle;
                parameters["Unit"] = "degrees";
            }
            return parameters;
        }

        /// <summary>
        /// Starts from TestType All with a report, then narrows TestType by the first keyword
        /// found, checking structural, then MEP, then architectural words. The whole normalized
        /// input is inspected, so words typed outside the matched span also count.
        /// </summary>
        private Dictionary<string, object> ExtractClashDetectionParameters(Match match)
        {
            var parameters = new Dictionary<string, object>
            {
                ["TestType"] = "All",
                ["ShowReport"] = true
            };
            // The text is already lowercase and accent-free because the match ran on normalized
            // input, which is why the keywords below carry no accents.
            string text = match.Result("$`$&$'").ToLowerInvariant();
            if (text.Contains("estructura") || text.Contains("structural"))
                parameters["TestType"] = "Structural";
            else if (text.Contains("mep") || text.Contains("mecanico"))
                parameters["TestType"] = "MEP";
            else if (text.Contains("arquitectura") || text.Contains("architectural"))
                parameters["TestType"] = "Architectural";
            return parameters;
        }

        /// <summary>
        /// The defaults cover all categories, CSV output and grouping by level. The first keyword
        /// found in the normalized input sets Categories, checked in the order walls, floors,
        /// columns, doors, windows, so an input that names both muro and puerta gives Walls.
        /// </summary>
        private Dictionary<string, object> ExtractQuantityParameters(Match match)
        {
            var parameters = new Dictionary<string, object>
            {
                ["Categories"] = "All",
                ["ExportFormat"] = "CSV",
                ["GroupByLevel"] = true
            };
            string text = match.Result("$`$&$'").ToLowerInvariant();
            if (text.Contains("muro") || text.Contains("wall"))
                parameters["Categories"] = "Walls";
            else if (text.Contains("piso") || text.Contains("floor"))
                parameters["Categories"] = "Floors";
            else if (text.Contains("columna") || text.Contains("column"))
                parameters["Categories"] = "Columns";
            else if (text.Contains("puerta") || text.Contains("door"))
                parameters["Categories"] = "Doors";
            else if (text.Contains("ventana") || text.Contains("window"))
                parameters["Categories"] = "Windows";
            return parameters;
        }

        /// <summary>
        /// Category defaults to Auto and takes the first of doors, windows, walls and equipment
        /// named in the matched span. 'planillas de puertas' matches the planillas pattern, its
        /// span contains puerta, and Category becomes Doors.
        /// </summary>
        private Dictionary<string, object> ExtractSchedulerParameters(Match match)
        {
            var parameters = new Dictionary<string, object>
            {
                ["Category"] = "Auto",
                ["IncludeFields"] = true,
                ["ApplyFilters"] = true
            };
            string text = match.Value.ToLowerInvariant();
            if (text.Contains("puerta") || text.Contains("door"))
                parameters["Category"] = "Doors";
            else if (text.Contains("ventana") || text.Contains("window"))
                parameters["Category"] = "Windows";
            else if (text.Contains("muro") || text.Contains("wall"))
                parameters["Category"] = "Walls";
            else if (text.Contains("equipo") || text.Contains("equipment"))
                parameters["Category"] = "Equipment";
            return parameters;
        }

        /// <summary>
        /// Picks one RuleSet from the matched span, testing accessibility, fire, structural and
        /// code words in that order, so 'validar codigo' gives BuildingCode.
        /// </summary>
        private Dictionary<string, object> ExtractValidationParameters(Match match)
        {
            var parameters = new Dictionary<string, object>
            {
                ["RuleSet"] = "All",
                ["GenerateReport"] = true
            };
            string text = match.Value.ToLowerInvariant();
            if (text.Contains("accesibilidad") || text.Contains("accessibility"))
                parameters["RuleSet"] = "Accessibility";
            else if (text.Contains("incendio") || text.Contains("fire"))
                parameters["RuleSet"] = "FireSafety";
            else if (text.Contains("estructura") || text.Contains("structural"))
                parameters["RuleSet"] = "Structural";
            else if (text.Contains("codigo") || text.Contains("code"))
                parameters["RuleSet"] = "BuildingCode";
            return parameters;
        }

        /// <summary>
        /// Source stays Interactive unless the matched span mentions csv or excel, and csv is
        /// tested first; PreviewMode is always true.
        /// </summary>
        private Dictionary<string, object> ExtractBatchParameters(Match match)
        {
            var parameters = new Dictionary<string, object>
            {
                ["Source"] = "Interactive",
                ["PreviewMode"] = true
            };
            string text = match.Value.ToLowerInvariant();
            if (text.Contains("csv"))
                parameters["Source"] = "CSV";
            else if (text.Contains("excel"))
                parameters["Source"] = "Excel";
            return parameters;
        }

        /// <summary>
        /// Discipline takes Spanish names without accents, and mep or hvac both map to Mecanico.
        /// Category stays All and OverwriteExisting stays false whatever the input says.
        /// </summary>
        private Dictionary<string, object> ExtractViewTemplateParameters(Match match)
        {
            var parameters = new Dictionary<string, object>
            {
                ["Discipline"] = "Auto",
                ["Category"] = "All",
                ["OverwriteExisting"] = false
            };
            string text = match.Value.ToLowerInvariant();
            if (text.Contains("arquitectura") || text.Contains("architectural"))
                parameters["Discipline"] = "Arquitectura";
            else if (text.Contains("estructura") || text.Contains("structural"))
                parameters["Discipline"] = "Estructura";
            else if (text.Contains("mecanico") || text.Contains("mep") || text.Contains("hvac"))
                parameters["Discipline"] = "Mecanico";
            else if (text.Contains("electrico") || text.Contains("electrical"))
                parameters["Discipline"] = "Electrico";
            else if (text.Contains("plomeria") || text.Contains("plumbing") || text.Contains("sanitario"))
                parameters["Discipline"] = "Plomeria";
            return parameters;
        }

        private Dictionary<string, object> ExtractTagParameters(Match match)
        {
            var parameters = new Dictionary<string, object>
            {
                ["Category"] = "All",
                ["IncludeLinked"] = false
            };
            string text = match.Value.ToLowerInvariant();
            if (text.Contains("muro") || text.Contains("wall"))
                parameters["Category"] = "Walls";
            else if (text.Contains("puerta") || text.Contains("door"))
                parameters["Category"] = "Doors";
            else if (text.Contains("ventana") || text.Contains("window"))
                parameters["Category"] = "Windows";
            else if (text.Contains("habitacion") || text.Contains("room"))
                parameters["Category"] = "Rooms";
            else if (text.Contains("columna") || text.Contains("column"))
                parameters["Category"] = "Columns";
            else if (text.Contains("piso") || text.Contains("floor"))
                parameters["Category"] = "Floors";
            return parameters;
        }

        /// <summary>
        /// Reduces text to the form that all matching uses. Null or blank text becomes an empty
        /// string. Otherwise the text is lowercased with the invariant culture, the five accented
        /// vowels and ñ become plain letters, and surrounding whitespace is trimmed. Other marks,
        /// such as ü, are left unchanged.
        /// </summary>
        private string NormalizeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            // Lowercasing comes first, so uppercase accented letters become á and the like and are
            // then caught by the lowercase replacements; 'Añadir Puerta' becomes 'anadir puerta'.
            return text.ToLowerInvariant()
                .Replace("á", "a")
                .Replace("é", "e")
                .Replace("í", "i")
                .Replace("ó", "o")
                .Replace("ú", "u")
                .Replace("ñ", "n")
                .Trim();
        }

        /// <summary>
        /// Scores an exact match between 0.5 and 1.0. It adds 0.3 when the pattern has at least two
        /// capturing groups and 0.2 when the matched text is longer than ten characters. 'ver
        /// warnings' fits find_warnings' first pattern (two groups, 12 characters) and scores 1.0.
        /// 'hay warnings' fits only the bare warnings? pattern (no groups, 8 characters) and scores
        /// 0.5.
        /// </summary>
        private double CalculateMatchConfidence(Match match)
        {
            double confidence = 0.5;
            // Groups.Count counts group 0 plus every capturing group in the pattern, whether or
            // not it took part, so this term depends only on which pattern matched, not on the
            // input.
            if (match.Groups.Count > 2) confidence += 0.3;
            if (match.Length > 10) confidence += 0.2;
            // The three terms add up to at most 1.0, so the cap only takes effect if the weights
            // are raised.
            return Math.Min(confidence, 1.0);
        }

        /// <summary>
        /// Turns a normalized pattern into plain words for FindSimilarCommands by deleting regex
        /// punctuation and splitting on literal spaces.
        /// </summary>
        private string[] ExtractKeywords(string pattern)
        {
            // Removes ( ) [ ] \ ^ $ . | ? * + but keeps the letters that followed a backslash, so
            // \s+ becomes s and glues neighbouring words together. Optional suffixes stay, so
            // muro(s)? becomes muros, and input containing only muro does not contain that
            // keyword.
            string cleaned = Regex.Replace(pattern, "[\\(\\)\\[\\]\\\\\\^\\$\\.\\|\\?\\*\\+]", "");
            // RemoveEmptyEntries drops the empty pieces left by repeated spaces or by a segment
            // that was only punctuation, so no keyword is ever empty.
            return cleaned.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns the fraction of keywords found in the input, from 0.0 to 1.0; two hits out of
        /// five keywords give 2 / 5 = 0.4.
        /// </summary>
        private double CalculateSimilarity(string input, string[] keywords)
        {
            // A pattern that yields no keywords scores 0.0 instead of dividing by zero.
            if (keywords.Length == 0)
                return 0.0;

            int matches = 0;
            foreach (string keyword in keywords)
            {
                // Containment is plain substring search, not word matching, so the keyword de is
                // found inside desplazar and un inside uno.
                if (input.Contains(keyword.ToLowerInvariant()))
                    matches++;
            }
            return (double)matches / keywords.Length;
        }
    }
}
