/*
 * Resolves a free-form chat request to a command key, or null, in stages that stop at the first
 * hit. Resolver first reduces the text with Normalizar to lowercase, accent-free words separated
 * by single spaces. It then compares that string ordinally with the keys of Frases, first whole
 * and then as a contained run of words. If neither matches, it stems the words with Palabras and
 * Raiz and scores them against each key's stems in ResolverPorPalabras, and only after that passes
 * the raw text to ResolverEnRegistro. The tables are static and built once per type; the methods
 * here only read them, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MelmeBex.Models.Chat
{
    /// <summary>
    /// Vocabulario de ordenes del chat ("abre X", "exporta a PDF en lote"): el motor
    /// las resuelve a una clave de comando de forma deterministica.
    /// </summary>
    public static partial class VocabularioMotor
    {
        /// <summary>Numero de comandos que el motor conoce.</summary>
        public static int Comandos => Catalogo().Count;

        /// <summary>Forma canonica de una frase: minusculas, sin acentos ni simbolos, espacios no repetidos</summary>
        public static string Normalizar(string texto)
        {
            // Null, empty and whitespace-only input all give the empty string, never null, so
            // callers can check Length; Resolver depends on this to stop early.
            if (string.IsNullOrWhiteSpace(texto)) return "";
            // Canonical decomposition (FormD) splits an accented letter into its base letter
            // followed by a combining mark, for example "ó" into "o" plus a combining acute. The
            // loop below can then drop the mark and keep the letter, so "Sección" comes out as
            // "seccion".
            string descompuesto = texto.Normalize(NormalizationForm.FormD);
            // Each input char adds at most one char to the output, so the decomposed length is an
            // upper bound and the builder never has to grow.
            StringBuilder sin_acentos = new StringBuilder(descompuesto.Length);
            // Each char is either dropped (a combining mark), kept in lowercase (a letter or
            // digit other than the sharp s), or turned into at most one separating space.
            foreach (char c in descompuesto)
            {
                // Combining marks are skipped before the separator branch, so an accent never
                // splits a word; "canción" stays one word, "cancion", and is not cut into two.
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                // ToLowerInvariant lowercases the same way whatever the current culture is, so the
                // result can be compared ordinally with the keys in Frases. Any other char becomes
                // a space, but only when something has been written already and the last char is
                // not a space. Leading punctuation therefore disappears and runs of separators
                // collapse to one space. Example: "3D-Ansicht  erstellen!" becomes "3d ansicht
                // erstellen " before the trim and then matches the key "3d ansicht erstellen".
                if (char.IsLetterOrDigit(c) && char.ToLowerInvariant(c) != 'ß') sin_acentos.Append(char.ToLowerInvariant(c));
                else if (sin_acentos.Length > 0 && sin_acentos[sin_acentos.Length - 1] != ' ') sin_acentos.Append(' ');
            }
            // Because of the loop above, the string can only end in one extra space and never
            // starts with one, so Trim leaves exactly single spaces between words. Palabras relies
            // on this when it splits on ' ', and so do the word-boundary checks in Resolver.
            return sin_acentos.ToString().Trim();
        }

        /// <summary>
        /// Quita el sufijo plural y la ultima letra del infinitivo: conceptos -> concepto,
        /// levantar -> levanta. Basta para casar "ejes" con "eje", "levantar" con "levanta"
        /// y "muros" con "muro".
        /// </summary>
        private static string Raiz(string palabra)
        {
            // At most one plural suffix is removed because of the else-if. "es" is only cut from
            // words longer than four letters, so "niveles" becomes "nivel". A four-letter word
            // like "ejes" falls through to the single "s" rule and becomes "eje". "conceptos" does
            // not end in "es", so it also loses only its "s".
            if (palabra.Length > 4 && palabra.EndsWith("es", StringComparison.Ordinal)) palabra = palabra.Substring(0, palabra.Length - 2);
            else if (palabra.Length > 3 && palabra.EndsWith("s", StringComparison.Ordinal)) palabra = palabra.Substring(0, palabra.Length - 1);
            // The infinitive step runs after the plural step and cuts only the final "r" of "ar",
            // "er" or "ir" from words longer than three letters. "exportar" becomes "exporta" and
            // so matches the imperative "exporta". English words are affected too: "parameters"
            // becomes "parameter" and then "paramete", the same stem as "parameter". A
            // three-letter word such as "ver" is left as it is.
            if (palabra.Length > 3 && (palabra.EndsWith("ar", StringComparison.Ordinal) ||
                palabra.EndsWith("er", StringComparison.Ordinal) || palabra.EndsWith("ir", StringComparison.Ordinal)))
                palabra = palabra.Substring(0, palabra.Length - 1);
            // The stem does not need to be a real word, because it is only ever compared ordinally
            // with other outputs of Raiz.
            return palabra;
        }

        /// <summary>
        /// Expects a string already in Normalizar's form, with single spaces and no leading or
        /// trailing space. Resolver's normalized text meets this, and the keys of Frases are
        /// written in that form.
        /// </summary>
        private static string[] Palabras(string frase)
        {
            // The length and Vacias filters run on the word as written, before stemming. Stop
            // words must therefore be listed in normalized but unstemmed form, and "las" is
            // removed before it could become "la". One-letter words such as "a" or "y" are always
            // dropped. Order and duplicates are kept. Example: "crear los muros" gives ["crea",
            // "muro"].
            return frase.Split(' ').Where(p => p.Length > 1 && !Vacias.Contains(p)).Select(Raiz).ToArray();
        }

        /// <summary>
        /// Encuentra el trigger mas parecido a lo dicho aunque haya sufijos.
        /// Cada palabra util del trigger debe estar en la frase;
        /// gana el de mayor cobertura de la frase, y se exige mas de la mitad de sus palabras.
        /// A igual cobertura se queda el primero encontrado.
        /// </summary>
        private static string ResolverPorPalabras(string[] dichas)
        {
            // Stays null unless some key passes every test below; Resolver then falls back to the
            // registry.
            string mejor = null;
            // Starts at zero, so the first key that passes the more-than-half threshold always
            // replaces it.
            double mejorCobertura = 0;
            // Every key is scored on every call. When scores tie, the winner is decided by the
            // dictionary's enumeration order.
            foreach (KeyValuePair<string, string> par in Frases)
            {
                // The key goes through the same Palabras and Raiz rules as the spoken words, so
                // both sides are stems and can be compared directly. The stems are recomputed for
                // every key on every call; nothing is cached.
                string[] esperadas = Palabras(par.Key);
                // A key left with no useful words, for example one made only of one-letter or stop
                // words, is skipped here and can never win.
                if (esperadas.Length == 0) continue;
                // Counts how many of the key's stems appear anywhere among the spoken stems. The
                // order of the words does not matter, so "muros crear" covers the key "crear muro"
                // just as "crear muros" does.
                int cubiertas = esperadas.Count(p => dichas.Contains(p));
                // A partly matched key is rejected outright. With spoken ["crea", "muro"], the key
                // "crear ventana" covers only 1 of its 2 stems and is skipped.
                if (cubiertas != esperadas.Length) continue;                      // el trigger entero debe estar
                // Since every key stem is now covered, the coverage is the number of key stems
                // divided by the number of spoken stems, that is, the share of the request the key
                // explains. "crear los muros" gives ["crea", "muro"], and the key "crear muro"
                // scores 2 / 2 = 1.0. Longer fully matched keys therefore score higher.
                double cobertura = (double)cubiertas / dichas.Length;
                // Exactly half is not enough. "crear los muros curvos altos" gives ["crea",
                // "muro", "curvo", "alto"], and the key "crear muro" scores 2 / 4 = 0.5 and is
                // rejected, because too much of the request would be left unexplained.
                if (cobertura <= 0.5) continue;                                  // exige más de la mitad de las palabras
                // The comparison is strict, so a later key with the same coverage does not
                // displace the one already kept.
                if (cobertura > mejorCobertura)                                  // a igual cobertura se queda el primero
                {
                    // The best coverage is stored together with the command key, because later
                    // keys are measured against this value.
                    mejorCobertura = cobertura;
                    mejor = par.Value;
                }
            }
            // Returns the command key of the highest-coverage key, or null when no key was fully
            // contained in more than half of the spoken words.
            return mejor;
        }

        /// <summary>
        /// Frase -> clave de comando. Primero la frase exacta, luego la frase mas larga
        /// contenida como palabras enteras, luego por palabras y por ultimo en el registro.
        /// </summary>
        public static string Resolver(string texto)
        {
            // The normalized form is used for the first three stages, but the original texto is
            // kept and given unchanged to the registry lookup at the end.
            string normal = Normalizar(texto);
            // Null, blank, or input made only of symbols such as "?!" normalizes to empty and
            // resolves to null without any lookup.
            if (normal.Length == 0) return null;
            // Exact ordinal lookup, so the keys of Frases must already be in Normalizar's form.
            // "Exportar a PDF" normalizes to "exportar a pdf" and resolves here to EXPORT_TO_PDF.
            if (Frases.TryGetValue(normal, out string exacta)) return exacta;
            // Holds the command key of the longest key found inside the request so far.
            string contenida = null;
            // The length in chars of that key; it is zero until a key is found, so any matching
            // key can win at first.
            int mejor = 0;
            // The keys are compared as raw normalized substrings; no stemming or stop-word removal
            // happens in this stage.
            foreach (KeyValuePair<string, string> par in Frases)
            {
                // Keys no longer than the current best are skipped, so the longest contained key
                // wins. Of keys with equal length, the first in enumeration order is kept.
                if (par.Key.Length <= mejor) continue;
                // A quick substring test that rejects most keys before the word-boundary checks
                // below.
                if (!normal.Contains(par.Key)) continue;
                // Normalized text has single spaces as its only separators, so a key is a whole
                // run of words exactly when it sits at the start, at the end, or between spaces.
                // The key "import excel" is contained in "reimport excel" but fits none of these
                // forms, so it is rejected and cannot match on part of a word.
                if (normal.Length == par.Key.Length || normal.StartsWith(par.Key + " ", StringComparison.Ordinal)
                    || normal.EndsWith(" " + par.Key, StringComparison.Ordinal) || normal.Contains(" " + par.Key + " "))
                {
                    // Example: "revisa la salud del modelo mep ya" contains both "salud del
                    // modelo" (16 chars) and "salud del modelo mep" (20 chars). Whichever comes
                    // first, the longer key wins, giving MEP_MODEL_HEALTH instead of
                    // MODEL_HEALTH_CHECK.
                    contenida = par.Value;
                    // The best length is updated so that only strictly longer contained keys can
                    // replace this one.
                    mejor = par.Key.Length;
                }
            }
            // A contained key ends the search, and the looser word-overlap stage is not run.
            if (contenida != null) return contenida;
            // The stemmed words let inflected forms match. "exporta a pdf" does not contain
            // "exportar a pdf" as a substring, but its stems ["exporta", "pdf"] equal those of
            // that key, so the next stage scores it 1.0.
            string[] dichas = Palabras(normal);
            // If every word was a stop word or a single letter, as in "de la", the result is null
            // and the registry is never consulted.
            if (dichas.Length == 0) return null;
            // The registry lookup receives the original texto and not the normalized string, and
            // it runs only when word overlap finds no key.
            return ResolverPorPalabras(dichas) ?? ResolverEnRegistro(texto);
        }

        /// <summary>
        /// Frase normalizada -> clave de comando, en varias lenguas. Si la frase contiene
        /// varias, gana la mas larga.
        /// </summary>
        private static readonly Dictionary<string, string> Frases = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["3d ansicht erstellen"] = "CREATE_3D_VIEW", ["abstande prufen"] = "MEP_CHECK_CLEARANCES", ["achsen abgleichen"] = "MEP_SYNC_LEVELS_GRIDS", ["achsen umnummerieren"] = "RENUMBER_GRIDS",
            ["acotar muros"] = "DIMENSION_WALLS", ["add shared param"] = "SHARED_PARAMETER_ADD", ["affecter un sous projet"] = "WORKSET_ASSIGN", ["agregar param comp"] = "SHARED_PARAMETER_ADD",
            ["air balance"] = "MEP_AIR_BALANCE", ["aislar categoria"] = "ISOLATE_CATEGORY", ["aislar por param"] = "ISOLATE_BY_PARAMETER", ["ajouter un param partage"] = "SHARED_PARAMETER_ADD",
            ["align and connect"] = "MEP_JOIN_RUNS", ["align elements"] = "ALIGN_ELEMENTS", ["align tags"] = "ALIGN_TAGS", ["align viewport"] = "VIEWPORT_ALIGN",
            ["aligner et connecter"] = "MEP_JOIN_RUNS", ["aligner la fenetre de vue"] = "VIEWPORT_ALIGN", ["aligner le cadrage"] = "MATCH_CROP_REGIONS", ["aligner les elements"] = "ALIGN_ELEMENTS",
            ["aligner les etiquettes"] = "ALIGN_TAGS", ["alinear elementos"] = "ALIGN_ELEMENTS", ["alinear etiquetas"] = "ALIGN_TAGS", ["alinear niveles"] = "MEP_SYNC_LEVELS_GRIDS",
            ["alinear ventana"] = "VIEWPORT_ALIGN", ["alinear y conectar"] = "MEP_JOIN_RUNS", ["alle grundrisse erstellen"] = "CREATE_ALL_FLOOR_PLANS", ["alles beschriften"] = "TAG_ALL_ELEMENTS",
            ["alturas cielos"] = "CEILING_HEIGHTS_CHECK", ["alturas de cielos"] = "CEILING_HEIGHTS_CHECK", ["amb no colocados"] = "FIND_UNPLACED_ROOMS", ["analizar modelo"] = "ANALYZE_MODEL",
            ["analyser le modele"] = "ANALYZE_MODEL", ["analyze model"] = "ANALYZE_MODEL", ["anordnung erstellen"] = "ARRAY_ELEMENTS", ["ansichten auf planen"] = "PLACE_VIEWS_ON_SHEETS",
            ["ansichten umbenennen"] = "RENAME_VIEWS_BATCH", ["ansichtsfenster ausrichten"] = "VIEWPORT_ALIGN", ["ansichtsfilter"] = "CREATE_VIEW_FILTER", ["ansichtskonfiguration kopieren"] = "COPY_VIEW_SETTINGS",
            ["ansichtsvorlagen"] = "VIEW_TEMPLATES", ["aplicar plantilla"] = "APPLY_VIEW_TEMPLATE", ["appliquer le style de ligne"] = "MATCH_LINE_STYLES", ["appliquer les proprietes"] = "MATCH_TYPE_PROPERTIES",
            ["appliquer un gabarit"] = "APPLY_VIEW_TEMPLATE", ["apply template"] = "APPLY_VIEW_TEMPLATE", ["arbeitsbereich zuweisen"] = "WORKSET_ASSIGN", ["arbeitsebene"] = "SET_WORK_PLANE",
            ["area de servicio de equipos"] = "MEP_MAINTENANCE_CLEARANCES", ["asignar subproyecto"] = "WORKSET_ASSIGN", ["assign workset"] = "WORKSET_ASSIGN", ["au enwande auf achsen"] = "CREATE_EXTERIOR_WALLS_ON_GRIDS",
            ["audit mep model"] = "MEP_MODEL_HEALTH", ["auditar modelo mep"] = "MEP_MODEL_HEALTH", ["auditer le modele mep"] = "MEP_MODEL_HEALTH", ["auf ebenen kopieren"] = "COPY_TO_LEVELS",
            ["auslass beschriftung"] = "MEP_DIFFUSER_TAGS", ["auslasse beschriften"] = "MEP_DIFFUSER_TAGS", ["ausrichten und verbinden"] = "MEP_JOIN_RUNS", ["ausschnitt angleichen"] = "MATCH_CROP_REGIONS",
            ["auto dimensionar ductos"] = "MEP_SIZE_DUCTS", ["auto number points"] = "MEP_AUTONUMBER_POINTS", ["auto numerado de puntos"] = "MEP_AUTONUMBER_POINTS", ["auto size ducts"] = "MEP_SIZE_DUCTS",
            ["avance por sector"] = "MEP_SECTOR_REPORT", ["balance air"] = "MEP_AIR_BALANCE", ["balance de aire"] = "MEP_AIR_BALANCE", ["balance loads"] = "MEP_BALANCE_LOADS",
            ["balance panel"] = "MEP_BALANCE_LOADS", ["balancear cargas"] = "MEP_BALANCE_LOADS", ["balancear el aire"] = "MEP_AIR_BALANCE", ["balancear el tablero"] = "MEP_BALANCE_LOADS",
            ["batch export dwg"] = "EXPORT_DWG_BATCH", ["batch export pdf"] = "EXPORT_PDF_BATCH", ["batch modify"] = "MODIFY_ELEMENTS_BATCH", ["batch number"] = "NUMBER_ELEMENTS_BATCH",
            ["batch parameters"] = "BATCH_PARAMETERS", ["batch phase change"] = "PHASE_CHANGE_BATCH", ["batch print"] = "BATCH_PRINT", ["bericht nach sektor"] = "MEP_SECTOR_REPORT",
            ["beschriftungen ausrichten"] = "ALIGN_TAGS", ["beschriftungen zentrieren"] = "CENTER_ROOM_TAGS", ["bewehrung generieren"] = "GENERATE_REINFORCEMENT", ["boden erstellen"] = "CREATE_FLOOR",
            ["borrar vistas respaldo"] = "DELETE_BACKUP_VIEWS", ["brandschutz mengen"] = "MEP_FIRE_TAKEOFF", ["brandschutz mengenermittlung"] = "MEP_FIRE_TAKEOFF", ["buscar advertencias"] = "FIND_WARNINGS",
            ["buscar elementos"] = "FIND_ELEMENTS", ["buscar elementos sin conexion"] = "MEP_ELEMENTS_WITHOUT_CONNECTION", ["buscar elementos sin sistema"] = "MEP_ELEMENTS_WITHOUT_SYSTEM", ["buscar parametros vacios"] = "MEP_EMPTY_PARAMETERS",
            ["caida de tension"] = "MEP_VOLTAGE_DROP", ["calcul de coffrage"] = "CALCULATE_FORMWORK", ["calcul de quantites"] = "QUANTITY_TAKEOFF", ["calcular area muros"] = "WALL_AREA_CALCULATE",
            ["calcular bajantes"] = "MEP_SIZE_STACKS", ["calcular ductos"] = "MEP_SIZE_DUCTS", ["calculate wall area"] = "WALL_AREA_CALCULATE", ["calculer la surface des murs"] = "WALL_AREA_CALCULATE",
            ["calculer les chutes"] = "MEP_SIZE_STACKS", ["calculer les gaines"] = "MEP_SIZE_DUCTS", ["calculo encofrado"] = "CALCULATE_FORMWORK", ["cambiar fase lote"] = "PHASE_CHANGE_BATCH",
            ["cambiar opcion diseno"] = "DESIGN_OPTION_SWITCH", ["cargar familias"] = "LOAD_FAMILIES_FROM_FOLDER", ["caudales de aire"] = "MEP_AIR_BALANCE", ["ceiling heights"] = "CEILING_HEIGHTS_CHECK",
            ["center tags"] = "CENTER_ROOM_TAGS", ["centrar etiquetas"] = "CENTER_ROOM_TAGS", ["centrer les etiquettes"] = "CENTER_ROOM_TAGS", ["change design option"] = "DESIGN_OPTION_SWITCH",
            ["changement de phase par lot"] = "PHASE_CHANGE_BATCH", ["changer l option de conception"] = "DESIGN_OPTION_SWITCH", ["charger les familles"] = "LOAD_FAMILIES_FROM_FOLDER", ["check clearances"] = "MEP_CHECK_CLEARANCES",
            ["check slopes"] = "MEP_CHECK_SLOPES", ["check sprinklers"] = "MEP_SPRINKLER_COVERAGE", ["check voltage drop"] = "MEP_VOLTAGE_DROP", ["chercher les elements sans systeme"] = "MEP_ELEMENTS_WITHOUT_SYSTEM",
            ["chercher les parametres vides"] = "MEP_EMPTY_PARAMETERS", ["chute de tension"] = "MEP_VOLTAGE_DROP", ["clashes priorizados"] = "MEP_PRIORITIZED_CLASHES", ["clean lines"] = "CLEAN_MODEL_LINES",
            ["clearances de mantenimiento"] = "MEP_MAINTENANCE_CLEARANCES", ["cobertura de rociadores"] = "MEP_SPRINKLER_COVERAGE", ["cobertura de sprinklers"] = "MEP_SPRINKLER_COVERAGE", ["colocar cotas"] = "PLACE_DIMENSIONS",
            ["colocar iluminarias"] = "MEP_PLACE_LUMINAIRES", ["colocar luminarias"] = "MEP_PLACE_LUMINAIRES", ["colocar tomacorrientes"] = "MEP_PLACE_RECEPTACLES", ["colocar tomas"] = "MEP_PLACE_RECEPTACLES",
            ["compter par categorie"] = "COUNT_ELEMENTS_BY_CATEGORY", ["computo cantidades"] = "QUANTITY_TAKEOFF", ["computo de cantidades"] = "QUANTITY_TAKEOFF", ["conectores abiertos"] = "MEP_ELEMENTS_WITHOUT_CONNECTION",
            ["conflits prioritaires"] = "MEP_PRIORITIZED_CLASHES", ["conjunto laminas"] = "CREATE_SHEET_SET", ["connecteurs ouverts"] = "MEP_ELEMENTS_WITHOUT_CONNECTION", ["contar por categoria"] = "COUNT_ELEMENTS_BY_CATEGORY",
            ["controler les degagements"] = "MEP_CHECK_CLEARANCES", ["controler les pentes"] = "MEP_CHECK_SLOPES", ["convert lines"] = "CONVERT_LINES", ["convertir les lignes"] = "CONVERT_LINES",
            ["convertir lineas"] = "CONVERT_LINES", ["copiar a niveles"] = "COPY_TO_LEVELS", ["copiar config vista"] = "COPY_VIEW_SETTINGS", ["copiar elemento"] = "COPY_ELEMENT",
            ["copier la config de vue"] = "COPY_VIEW_SETTINGS", ["copier un element"] = "COPY_ELEMENT", ["copier vers les niveaux"] = "COPY_TO_LEVELS", ["copy element"] = "COPY_ELEMENT",
            ["copy to levels"] = "COPY_TO_LEVELS", ["copy view config"] = "COPY_VIEW_SETTINGS", ["cortar conduit"] = "MEP_CUT_RUNS", ["cortar tubos"] = "MEP_CUT_RUNS",
            ["coter les murs"] = "DIMENSION_WALLS", ["count by category"] = "COUNT_ELEMENTS_BY_CATEGORY", ["couper les troncons"] = "MEP_CUT_RUNS", ["couverture des sprinklers"] = "MEP_SPRINKLER_COVERAGE",
            ["crear cielo raso"] = "CREATE_CEILING", ["crear columna"] = "CREATE_COLUMN", ["crear laminas"] = "CREATE_SHEETS", ["crear leyenda"] = "CREATE_LEGEND",
            ["crear matriz"] = "ARRAY_ELEMENTS", ["crear muro"] = "CREATE_WALL", ["crear piso"] = "CREATE_FLOOR", ["crear planta"] = "CREATE_FLOOR_PLAN_BY_LEVEL",
            ["crear puerta"] = "CREATE_DOOR", ["crear seccion"] = "CREATE_SECTION", ["crear tablas mep"] = "MEP_GENERATE_SCHEDULES", ["crear todas plantas"] = "CREATE_ALL_FLOOR_PLANS",
            ["crear ventana"] = "CREATE_WINDOW", ["crear vista 3d"] = "CREATE_3D_VIEW", ["crear vista3 d"] = "CREATE_3D_VIEW", ["create 3d view"] = "CREATE_3D_VIEW",
            ["create all plans"] = "CREATE_ALL_FLOOR_PLANS", ["create array"] = "ARRAY_ELEMENTS", ["create ceiling"] = "CREATE_CEILING", ["create column"] = "CREATE_COLUMN",
            ["create door"] = "CREATE_DOOR", ["create floor"] = "CREATE_FLOOR", ["create legend"] = "CREATE_LEGEND", ["create mep schedules"] = "MEP_GENERATE_SCHEDULES",
            ["create plan"] = "CREATE_FLOOR_PLAN_BY_LEVEL", ["create section"] = "CREATE_SECTION", ["create sheets"] = "CREATE_SHEETS", ["create wall"] = "CREATE_WALL",
            ["create window"] = "CREATE_WINDOW", ["creer des feuilles"] = "CREATE_SHEETS", ["creer les nomenclatures mep"] = "MEP_GENERATE_SCHEDULES", ["creer tous les plans"] = "CREATE_ALL_FLOOR_PLANS",
            ["creer un mur"] = "CREATE_WALL", ["creer un plafond"] = "CREATE_CEILING", ["creer un plan"] = "CREATE_FLOOR_PLAN_BY_LEVEL", ["creer un plancher"] = "CREATE_FLOOR",
            ["creer un poteau"] = "CREATE_COLUMN", ["creer un reseau"] = "ARRAY_ELEMENTS", ["creer une fenetre"] = "CREATE_WINDOW", ["creer une legende"] = "CREATE_LEGEND",
            ["creer une porte"] = "CREATE_DOOR", ["creer une section"] = "CREATE_SECTION", ["creer une vue 3d"] = "CREATE_3D_VIEW", ["cuantificar electrico"] = "MEP_ELECTRICAL_TAKEOFF",
            ["cuantificar incendios"] = "MEP_FIRE_TAKEOFF", ["cuantificar sanitario"] = "MEP_PLUMBING_TAKEOFF", ["cut pipes"] = "MEP_CUT_RUNS", ["cut runs"] = "MEP_CUT_RUNS",
            ["decke erstellen"] = "CREATE_CEILING", ["deckenhohen"] = "CEILING_HEIGHTS_CHECK", ["decouper les tubes"] = "MEP_CUT_RUNS", ["degagements de maintenance"] = "MEP_MAINTENANCE_CLEARANCES",
            ["delete backup views"] = "DELETE_BACKUP_VIEWS", ["delete element"] = "DELETE_ELEMENT", ["deplacer un element"] = "MOVE_ELEMENT", ["dessiner les conduits"] = "MEP_DRAW_CONDUIT",
            ["detect clashes"] = "CLASH_DETECTION", ["detectar conflictos"] = "CLASH_DETECTION", ["detectar redes huerfanas"] = "MEP_ORPHAN_NETWORKS", ["detecter les clashs"] = "CLASH_DETECTION",
            ["detecter les reseaux orphelins"] = "MEP_ORPHAN_NETWORKS", ["diagrama unifilar"] = "MEP_SINGLE_LINE_DIAGRAM", ["diametro de bajantes"] = "MEP_SIZE_STACKS", ["dibujar tubos"] = "MEP_DRAW_CONDUIT",
            ["diffuser tags"] = "MEP_DIFFUSER_TAGS", ["dimension walls"] = "DIMENSION_WALLS", ["dimensionar bajantes"] = "MEP_SIZE_STACKS", ["dimensionar ductos"] = "MEP_SIZE_DUCTS",
            ["dimensionner les chutes"] = "MEP_SIZE_STACKS", ["dimensionner les gaines"] = "MEP_SIZE_DUCTS", ["distribuer les elements"] = "DISTRIBUTE_ELEMENTS", ["distribuir elementos"] = "DISTRIBUTE_ELEMENTS",
            ["distribuir luminarias"] = "MEP_PLACE_LUMINAIRES", ["distribuir tomacorrientes"] = "MEP_PLACE_RECEPTACLES", ["distribute elements"] = "DISTRIBUTE_ELEMENTS", ["dividir muros"] = "SPLIT_WALLS",
            ["dividir tubos"] = "MEP_CUT_RUNS", ["diviser les murs"] = "SPLIT_WALLS", ["door window schedule"] = "DOOR_WINDOW_SCHEDULE", ["draw conduit"] = "MEP_DRAW_CONDUIT",
            ["draw conduits"] = "MEP_DRAW_CONDUIT", ["duplicar laminas"] = "DUPLICATE_SHEETS", ["duplicar tipo"] = "DUPLICATE_TYPE", ["duplicate sheets"] = "DUPLICATE_SHEETS",
            ["duplicate type"] = "DUPLICATE_TYPE", ["dupliquer le type"] = "DUPLICATE_TYPE", ["dupliquer les feuilles"] = "DUPLICATE_SHEETS", ["dwg stapelexport"] = "EXPORT_DWG_BATCH",
            ["ebenen uberprufen"] = "CHECK_LEVELS", ["ebenen und achsen abgleichen"] = "MEP_SYNC_LEVELS_GRIDS", ["eigenschaften andern"] = "MODIFY_ELEMENT_PROPERTIES", ["eigenschaften angleichen"] = "MATCH_TYPE_PROPERTIES",
            ["einlinienschema"] = "MEP_SINGLE_LINE_DIAGRAM", ["einlinienschema erzeugen"] = "MEP_SINGLE_LINE_DIAGRAM", ["electrical takeoff"] = "MEP_ELECTRICAL_TAKEOFF", ["elektro mengen"] = "MEP_ELECTRICAL_TAKEOFF",
            ["elektro mengenermittlung"] = "MEP_ELECTRICAL_TAKEOFF", ["elektropunkte nummerieren"] = "MEP_AUTONUMBER_POINTS", ["elem sin anfitrion"] = "FIND_UNHOSTED_ELEMENTS", ["element drehen"] = "ROTATE_ELEMENT",
            ["element kopieren"] = "COPY_ELEMENT", ["element loschen"] = "DELETE_ELEMENT", ["element report"] = "ELEMENT_COUNT_REPORT", ["element verschieben"] = "MOVE_ELEMENT",
            ["elementbericht"] = "ELEMENT_COUNT_REPORT", ["elemente ausrichten"] = "ALIGN_ELEMENTS", ["elemente beschriften"] = "TAG_ELEMENTS", ["elemente ohne system"] = "MEP_ELEMENTS_WITHOUT_SYSTEM",
            ["elemente ohne system suchen"] = "MEP_ELEMENTS_WITHOUT_SYSTEM", ["elemente ohne verbindung"] = "MEP_ELEMENTS_WITHOUT_CONNECTION", ["elemente suchen"] = "FIND_ELEMENTS", ["elemente verteilen"] = "DISTRIBUTE_ELEMENTS",
            ["elementos sin conexion"] = "MEP_ELEMENTS_WITHOUT_CONNECTION", ["elementos sin sistema"] = "MEP_ELEMENTS_WITHOUT_SYSTEM", ["elements sans connexion"] = "MEP_ELEMENTS_WITHOUT_CONNECTION", ["elements sans hote"] = "FIND_UNHOSTED_ELEMENTS",
            ["elements sans systeme"] = "MEP_ELEMENTS_WITHOUT_SYSTEM", ["elements without connection"] = "MEP_ELEMENTS_WITHOUT_CONNECTION", ["elements without system"] = "MEP_ELEMENTS_WITHOUT_SYSTEM", ["eliminar elemento"] = "DELETE_ELEMENT",
            ["empalmar tramos"] = "MEP_JOIN_RUNS", ["empty parameters"] = "MEP_EMPTY_PARAMETERS", ["entwurfsoption andern"] = "DESIGN_OPTION_SWITCH", ["equilibrage d air"] = "MEP_AIR_BALANCE",
            ["equilibrar cargas"] = "MEP_BALANCE_LOADS", ["equilibrer l air"] = "MEP_AIR_BALANCE", ["equilibrer le tableau"] = "MEP_BALANCE_LOADS", ["equilibrer les charges"] = "MEP_BALANCE_LOADS",
            ["espace de service"] = "MEP_MAINTENANCE_CLEARANCES", ["espacio de mantenimiento"] = "MEP_MAINTENANCE_CLEARANCES", ["estado del modelo mep"] = "MEP_MODEL_HEALTH", ["estandarizar parametros mep"] = "MEP_STANDARDIZE_PARAMETERS",
            ["etiquetar difusores"] = "MEP_DIFFUSER_TAGS", ["etiquetar elementos"] = "TAG_ELEMENTS", ["etiquetar todo"] = "TAG_ALL_ELEMENTS", ["etiquetas de rejillas"] = "MEP_DIFFUSER_TAGS",
            ["etiqueter les diffuseurs"] = "MEP_DIFFUSER_TAGS", ["etiqueter les elements"] = "TAG_ELEMENTS", ["etiquettes de diffuseurs"] = "MEP_DIFFUSER_TAGS", ["excel importieren"] = "IMPORT_EXCEL_DATA",
            ["excel verknupfen"] = "LINK_ELEMENT_TO_EXCEL", ["export dwg par lot"] = "EXPORT_DWG_BATCH", ["export mep takeoff"] = "MEP_EXPORT_TAKEOFF_EXCEL", ["export pdf par lot"] = "EXPORT_PDF_BATCH",
            ["export schedules"] = "EXPORT_SCHEDULES", ["export takeoff to excel"] = "MEP_EXPORT_TAKEOFF_EXCEL", ["export to dwg"] = "EXPORT_TO_DWG", ["export to pdf"] = "EXPORT_TO_PDF",
            ["exportar a dwg"] = "EXPORT_TO_DWG", ["exportar a pdf"] = "EXPORT_TO_PDF", ["exportar d w g"] = "EXPORT_TO_DWG", ["exportar d w g lote"] = "EXPORT_DWG_BATCH",
            ["exportar dwg lote"] = "EXPORT_DWG_BATCH", ["exportar metrados a excel"] = "MEP_EXPORT_TAKEOFF_EXCEL", ["exportar metrados mep"] = "MEP_EXPORT_TAKEOFF_EXCEL", ["exportar p d f"] = "EXPORT_TO_PDF",
            ["exportar p d f lote"] = "EXPORT_PDF_BATCH", ["exportar pdf lote"] = "EXPORT_PDF_BATCH", ["exportar tablas"] = "EXPORT_SCHEDULES", ["exporter en dwg"] = "EXPORT_TO_DWG",
            ["exporter en pdf"] = "EXPORT_TO_PDF", ["exporter les metres vers excel"] = "MEP_EXPORT_TAKEOFF_EXCEL", ["exporter les nomenclatures"] = "EXPORT_SCHEDULES", ["exporter metres mep"] = "MEP_EXPORT_TAKEOFF_EXCEL",
            ["ext walls on grids"] = "CREATE_EXTERIOR_WALLS_ON_GRIDS", ["fallleitungen bemessen"] = "MEP_SIZE_STACKS", ["fallleitungen berechnen"] = "MEP_SIZE_STACKS", ["familien bereinigen"] = "PURGE_UNUSED_FAMILIES",
            ["familien laden"] = "LOAD_FAMILIES_FROM_FOLDER", ["fenster erstellen"] = "CREATE_WINDOW", ["filled region"] = "CREATE_FILLED_REGION", ["filtre de vue"] = "CREATE_VIEW_FILTER",
            ["filtro de vista"] = "CREATE_VIEW_FILTER", ["filtro vista"] = "CREATE_VIEW_FILTER", ["find elements without system"] = "MEP_ELEMENTS_WITHOUT_SYSTEM", ["find empty parameters"] = "MEP_EMPTY_PARAMETERS",
            ["find orphan networks"] = "MEP_ORPHAN_NETWORKS", ["finish schedule"] = "FLOOR_FINISH_SCHEDULE", ["fire protection takeoff"] = "MEP_FIRE_TAKEOFF", ["flip"] = "FLIP_ELEMENTS",
            ["formwork calculation"] = "CALCULATE_FORMWORK", ["freiraume prufen"] = "MEP_CHECK_CLEARANCES", ["gabarits de vue"] = "VIEW_TEMPLATES", ["gefalle kontrollieren"] = "MEP_CHECK_SLOPES",
            ["gefalle prufen"] = "MEP_CHECK_SLOPES", ["gefullte region"] = "CREATE_FILLED_REGION", ["gemeinsamen parameter hinzufugen"] = "SHARED_PARAMETER_ADD", ["generar refuerzo"] = "GENERATE_REINFORCEMENT",
            ["generar schedules mep"] = "MEP_GENERATE_SCHEDULES", ["generar tablas mep"] = "MEP_GENERATE_SCHEDULES", ["generar unifilar"] = "MEP_SINGLE_LINE_DIAGRAM", ["generate mep schedules"] = "MEP_GENERATE_SCHEDULES",
            ["generate rebar"] = "GENERATE_REINFORCEMENT", ["generate single line"] = "MEP_SINGLE_LINE_DIAGRAM", ["generer l armature"] = "GENERATE_REINFORCEMENT", ["generer le unifilaire"] = "MEP_SINGLE_LINE_DIAGRAM",
            ["generer les nomenclatures mep"] = "MEP_GENERATE_SCHEDULES", ["geometrie trennen"] = "UNJOIN_GEOMETRY", ["geometrie verbinden"] = "JOIN_GEOMETRY", ["grafiken uberschreiben"] = "OVERRIDE_GRAPHICS",
            ["grafiken zurucksetzen"] = "RESET_GRAPHICS", ["grundriss erstellen"] = "CREATE_FLOOR_PLAN_BY_LEVEL", ["hacer el unifilar"] = "MEP_SINGLE_LINE_DIAGRAM", ["hauteurs de plafond"] = "CEILING_HEIGHTS_CHECK",
            ["hide category"] = "HIDE_CATEGORY", ["igualar est linea"] = "MATCH_LINE_STYLES", ["igualar estilo linea"] = "MATCH_LINE_STYLES", ["igualar propiedades"] = "MATCH_TYPE_PROPERTIES",
            ["igualar recorte"] = "MATCH_CROP_REGIONS", ["import excel"] = "IMPORT_EXCEL_DATA", ["importar excel"] = "IMPORT_EXCEL_DATA", ["importer excel"] = "IMPORT_EXCEL_DATA",
            ["impression par lot"] = "BATCH_PRINT", ["imprimir en lote"] = "BATCH_PRINT", ["informe por sector"] = "MEP_SECTOR_REPORT", ["intelligenter planer"] = "SMART_SCHEDULER",
            ["interferencias priorizadas"] = "MEP_PRIORITIZED_CLASHES", ["isolate by param"] = "ISOLATE_BY_PARAMETER", ["isolate category"] = "ISOLATE_CATEGORY", ["isoler la categorie"] = "ISOLATE_CATEGORY",
            ["isoler par parametre"] = "ISOLATE_BY_PARAMETER", ["jeu de feuilles"] = "CREATE_SHEET_SET", ["join geometry"] = "JOIN_GEOMETRY", ["join mep runs"] = "MEP_JOIN_RUNS",
            ["join runs"] = "MEP_JOIN_RUNS", ["joindre la geometrie"] = "JOIN_GEOMETRY", ["joindre les troncons"] = "MEP_JOIN_RUNS", ["kanale bemessen"] = "MEP_SIZE_DUCTS",
            ["kanale berechnen"] = "MEP_SIZE_DUCTS", ["kategorie ausblenden"] = "HIDE_CATEGORY", ["kategorie isolieren"] = "ISOLATE_CATEGORY", ["kollisionen priorisieren"] = "MEP_PRIORITIZED_CLASHES",
            ["konflikte erkennen"] = "CLASH_DETECTION", ["lasten ausgleichen"] = "MEP_BALANCE_LOADS", ["lay out conduit"] = "MEP_ROUTE_CONDUIT", ["lay out lighting"] = "MEP_PLACE_LUMINAIRES",
            ["lay out receptacles"] = "MEP_PLACE_RECEPTACLES", ["leere parameter"] = "MEP_EMPTY_PARAMETERS", ["leere parameter suchen"] = "MEP_EMPTY_PARAMETERS", ["leerrohr fuhren"] = "MEP_ROUTE_CONDUIT",
            ["leerrohr schneiden"] = "MEP_CUT_RUNS", ["leerrohr verlegen"] = "MEP_ROUTE_CONDUIT", ["leerrohr zeichnen"] = "MEP_DRAW_CONDUIT", ["leerrohre verlegen"] = "MEP_ROUTE_CONDUIT",
            ["legende erstellen"] = "CREATE_LEGEND", ["leitungen verbinden"] = "MEP_JOIN_RUNS", ["leuchten platzieren"] = "MEP_PLACE_LUMINAIRES", ["leuchten verteilen"] = "MEP_PLACE_LUMINAIRES",
            ["lier excel"] = "LINK_ELEMENT_TO_EXCEL", ["limpiar lineas"] = "CLEAN_MODEL_LINES", ["linien bereinigen"] = "CLEAN_MODEL_LINES", ["linien konvertieren"] = "CONVERT_LINES",
            ["linienstil angleichen"] = "MATCH_LINE_STYLES", ["link excel"] = "LINK_ELEMENT_TO_EXCEL", ["list parameters"] = "LIST_PARAMETERS", ["listar parametros"] = "LIST_PARAMETERS",
            ["lister les parametres"] = "LIST_PARAMETERS", ["load families"] = "LOAD_FAMILIES_FROM_FOLDER", ["luft abgleichen"] = "MEP_AIR_BALANCE", ["luftabgleich"] = "MEP_AIR_BALANCE",
            ["ma e platzieren"] = "PLACE_DIMENSIONS", ["maintenance clearances"] = "MEP_MAINTENANCE_CLEARANCES", ["masquer la categorie"] = "HIDE_CATEGORY", ["match crop"] = "MATCH_CROP_REGIONS",
            ["match line style"] = "MATCH_LINE_STYLES", ["match properties"] = "MATCH_TYPE_PROPERTIES", ["mengen nach excel exportieren"] = "MEP_EXPORT_TAKEOFF_EXCEL", ["mengenermittlung"] = "QUANTITY_TAKEOFF",
            ["mep bauteillisten erzeugen"] = "MEP_GENERATE_SCHEDULES", ["mep listen erstellen"] = "MEP_GENERATE_SCHEDULES", ["mep mengen exportieren"] = "MEP_EXPORT_TAKEOFF_EXCEL", ["mep model health"] = "MEP_MODEL_HEALTH",
            ["mep modell prufen"] = "MEP_MODEL_HEALTH", ["mep parameter normieren"] = "MEP_STANDARDIZE_PARAMETERS", ["mep parameter vereinheitlichen"] = "MEP_STANDARDIZE_PARAMETERS", ["merge runs"] = "MEP_JOIN_RUNS",
            ["metrado contra incendios"] = "MEP_FIRE_TAKEOFF", ["metrado electrico"] = "MEP_ELECTRICAL_TAKEOFF", ["metrado sanitario"] = "MEP_PLUMBING_TAKEOFF", ["metrados a excel"] = "MEP_EXPORT_TAKEOFF_EXCEL",
            ["metrar contra incendios"] = "MEP_FIRE_TAKEOFF", ["metrar lo electrico"] = "MEP_ELECTRICAL_TAKEOFF", ["metrar sanitarias"] = "MEP_PLUMBING_TAKEOFF", ["metre electrique"] = "MEP_ELECTRICAL_TAKEOFF",
            ["metre plomberie"] = "MEP_PLUMBING_TAKEOFF", ["metre protection incendie"] = "MEP_FIRE_TAKEOFF", ["miroir"] = "MIRROR_ELEMENTS", ["mirror"] = "MIRROR_ELEMENTS",
            ["model conduit"] = "MEP_DRAW_CONDUIT", ["model health"] = "MODEL_HEALTH_CHECK", ["modelado de tubos"] = "MEP_DRAW_CONDUIT", ["modelar conduit"] = "MEP_DRAW_CONDUIT",
            ["modelar tuberia"] = "MEP_DRAW_CONDUIT", ["modelar tubos"] = "MEP_DRAW_CONDUIT", ["modell analysieren"] = "ANALYZE_MODEL", ["modell optimieren"] = "OPTIMIZE_MODEL",
            ["modellzustand"] = "MODEL_HEALTH_CHECK", ["modificar en lote"] = "MODIFY_ELEMENTS_BATCH", ["modificar propiedades"] = "MODIFY_ELEMENT_PROPERTIES", ["modification par lot"] = "MODIFY_ELEMENTS_BATCH",
            ["modifier les proprietes"] = "MODIFY_ELEMENT_PROPERTIES", ["modify properties"] = "MODIFY_ELEMENT_PROPERTIES", ["move element"] = "MOVE_ELEMENT", ["mover elemento"] = "MOVE_ELEMENT",
            ["muros en ejes"] = "CREATE_WALLS_ON_GRIDS", ["muros ext en ejes"] = "CREATE_EXTERIOR_WALLS_ON_GRIDS", ["murs ext sur les trames"] = "CREATE_EXTERIOR_WALLS_ON_GRIDS", ["murs sur les trames"] = "CREATE_WALLS_ON_GRIDS",
            ["nach dwg exportieren"] = "EXPORT_TO_DWG", ["nach kategorie zahlen"] = "COUNT_ELEMENTS_BY_CATEGORY", ["nach parameter auswahlen"] = "SELECT_BY_PARAMETER", ["nach parameter isolieren"] = "ISOLATE_BY_PARAMETER",
            ["nach pdf exportieren"] = "EXPORT_TO_PDF", ["nach typ auswahlen"] = "SELECT_BY_TYPE", ["nettoyer les lignes"] = "CLEAN_MODEL_LINES", ["nicht platzierte raume"] = "FIND_UNPLACED_ROOMS",
            ["nicht verwendete bereinigen"] = "PURGE_UNUSED", ["nicht zugewiesene elemente"] = "FIND_UNHOSTED_ELEMENTS", ["nomenclature de finitions"] = "FLOOR_FINISH_SCHEDULE", ["nomenclature portes fenetres"] = "DOOR_WINDOW_SCHEDULE",
            ["normaliser les parametres mep"] = "MEP_STANDARDIZE_PARAMETERS", ["number electrical points"] = "MEP_AUTONUMBER_POINTS", ["numerar en lote"] = "NUMBER_ELEMENTS_BATCH", ["numerar puntos electricos"] = "MEP_AUTONUMBER_POINTS",
            ["numerar salidas electricas"] = "MEP_AUTONUMBER_POINTS", ["numerotation auto des points"] = "MEP_AUTONUMBER_POINTS", ["numerotation par lot"] = "NUMBER_ELEMENTS_BATCH", ["numeroter les points electriques"] = "MEP_AUTONUMBER_POINTS",
            ["oberflachen bemalen"] = "PAINT_SURFACES", ["oberflachentabelle"] = "FLOOR_FINISH_SCHEDULE", ["ocultar categoria"] = "HIDE_CATEGORY", ["offene anschlusse"] = "MEP_ELEMENTS_WITHOUT_CONNECTION",
            ["open connectors"] = "MEP_ELEMENTS_WITHOUT_CONNECTION", ["optimiser le modele"] = "OPTIMIZE_MODEL", ["optimizar modelo"] = "OPTIMIZE_MODEL", ["optimize model"] = "OPTIMIZE_MODEL",
            ["orphan networks"] = "MEP_ORPHAN_NETWORKS", ["override graphics"] = "OVERRIDE_GRAPHICS", ["paint surfaces"] = "PAINT_SURFACES", ["parameter auflisten"] = "LIST_PARAMETERS",
            ["parameter synchronisieren"] = "SYNC_PARAMETERS", ["parametres par lot"] = "BATCH_PARAMETERS", ["parametres vides"] = "MEP_EMPTY_PARAMETERS", ["parametros en lote"] = "BATCH_PARAMETERS",
            ["parametros sin llenar"] = "MEP_EMPTY_PARAMETERS", ["parametros vacios"] = "MEP_EMPTY_PARAMETERS", ["partir tubos"] = "MEP_CUT_RUNS", ["pdf stapelexport"] = "EXPORT_PDF_BATCH",
            ["peindre les surfaces"] = "PAINT_SURFACES", ["pendientes de desague"] = "MEP_CHECK_SLOPES", ["pieces non placees"] = "FIND_UNPLACED_ROOMS", ["pintar superficies"] = "PAINT_SURFACES",
            ["pivoter un element"] = "ROTATE_ELEMENT", ["place dimensions"] = "PLACE_DIMENSIONS", ["place light fixtures"] = "MEP_PLACE_LUMINAIRES", ["place luminaires"] = "MEP_PLACE_LUMINAIRES",
            ["place outlets"] = "MEP_PLACE_RECEPTACLES", ["place receptacles"] = "MEP_PLACE_RECEPTACLES", ["placer des cotes"] = "PLACE_DIMENSIONS", ["placer les luminaires"] = "MEP_PLACE_LUMINAIRES",
            ["placer les prises"] = "MEP_PLACE_RECEPTACLES", ["plan de travail"] = "SET_WORK_PLANE", ["plan set"] = "CREATE_SHEET_SET", ["plane duplizieren"] = "DUPLICATE_SHEETS",
            ["plane erstellen"] = "CREATE_SHEETS", ["planificateur intelligent"] = "SMART_SCHEDULER", ["plano de trabajo"] = "SET_WORK_PLANE", ["plano trabajo"] = "SET_WORK_PLANE",
            ["plantillas de vista"] = "VIEW_TEMPLATES", ["plantillas vista"] = "VIEW_TEMPLATES", ["plumbing takeoff"] = "MEP_PLUMBING_TAKEOFF", ["prioriser les conflits"] = "MEP_PRIORITIZED_CLASHES",
            ["priorisierte kollisionen"] = "MEP_PRIORITIZED_CLASHES", ["prioritized clashes"] = "MEP_PRIORITIZED_CLASHES", ["priorizar clashes"] = "MEP_PRIORITIZED_CLASHES", ["programador inteligente"] = "SMART_SCHEDULER",
            ["proponer recorrido"] = "MEP_SUGGESTED_ROUTING", ["punkte automatisch nummerieren"] = "MEP_AUTONUMBER_POINTS", ["purgar familias"] = "PURGE_UNUSED_FAMILIES", ["purgar no usados"] = "PURGE_UNUSED",
            ["purge families"] = "PURGE_UNUSED_FAMILIES", ["purge unused"] = "PURGE_UNUSED", ["purger les familles"] = "PURGE_UNUSED_FAMILIES", ["purger les non utilises"] = "PURGE_UNUSED",
            ["quantifier electrique"] = "MEP_ELECTRICAL_TAKEOFF", ["quantifier incendie"] = "MEP_FIRE_TAKEOFF", ["quantifier la plomberie"] = "MEP_PLUMBING_TAKEOFF", ["quantify electrical"] = "MEP_ELECTRICAL_TAKEOFF",
            ["quantify fire protection"] = "MEP_FIRE_TAKEOFF", ["quantify plumbing"] = "MEP_PLUMBING_TAKEOFF", ["quantity takeoff"] = "QUANTITY_TAKEOFF", ["raccorder les troncons"] = "MEP_JOIN_RUNS",
            ["rank clashes"] = "MEP_PRIORITIZED_CLASHES", ["rapport d elements"] = "ELEMENT_COUNT_REPORT", ["rapport de secteur"] = "MEP_SECTOR_REPORT", ["rapport de surfaces de pieces"] = "ROOM_AREA_REPORT",
            ["rapport par secteur"] = "MEP_SECTOR_REPORT", ["raume prufen"] = "CHECK_ROOMS", ["raumflachen bericht"] = "ROOM_AREA_REPORT", ["raumtrenner"] = "CREATE_ROOM_SEPARATION",
            ["rechercher des elements"] = "FIND_ELEMENTS", ["rechercher les avertissements"] = "FIND_WARNINGS", ["recortar tuberia"] = "MEP_CUT_RUNS", ["recortar tubos"] = "MEP_CUT_RUNS",
            ["redes huerfanas"] = "MEP_ORPHAN_NETWORKS", ["reflejar"] = "MIRROR_ELEMENTS", ["regeln validieren"] = "RULE_VALIDATION", ["region rellena"] = "CREATE_FILLED_REGION",
            ["region remplie"] = "CREATE_FILLED_REGION", ["reinitialiser les graphismes"] = "RESET_GRAPHICS", ["remplacer les graphismes"] = "OVERRIDE_GRAPHICS", ["rename views"] = "RENAME_VIEWS_BATCH",
            ["renombrar vistas"] = "RENAME_VIEWS_BATCH", ["renommer les vues"] = "RENAME_VIEWS_BATCH", ["renumber grids"] = "RENUMBER_GRIDS", ["renumerar ejes"] = "RENUMBER_GRIDS",
            ["renumeroter les trames"] = "RENUMBER_GRIDS", ["repartir les luminaires"] = "MEP_PLACE_LUMINAIRES", ["repartir les prises"] = "MEP_PLACE_RECEPTACLES", ["repartir luminarias"] = "MEP_PLACE_LUMINAIRES",
            ["repartir tomacorrientes"] = "MEP_PLACE_RECEPTACLES", ["report by sector"] = "MEP_SECTOR_REPORT", ["reporte areas amb"] = "ROOM_AREA_REPORT", ["reporte elementos"] = "ELEMENT_COUNT_REPORT",
            ["reporte por sector"] = "MEP_SECTOR_REPORT", ["reseaux orphelins"] = "MEP_ORPHAN_NETWORKS", ["reset graphics"] = "RESET_GRAPHICS", ["restablecer graficos"] = "RESET_GRAPHICS",
            ["retourner"] = "FLIP_ELEMENTS", ["review rooms"] = "CHECK_ROOMS", ["review warnings"] = "CHECK_WARNINGS", ["revisar advertencias"] = "CHECK_WARNINGS",
            ["revisar ambientes"] = "CHECK_ROOMS", ["revisar caida de tension"] = "MEP_VOLTAGE_DROP", ["revisar holguras"] = "MEP_CHECK_CLEARANCES", ["revisar pendientes"] = "MEP_CHECK_SLOPES",
            ["revisar rociadores"] = "MEP_SPRINKLER_COVERAGE", ["rohre schneiden"] = "MEP_CUT_RUNS", ["rohre zeichnen"] = "MEP_DRAW_CONDUIT", ["room area report"] = "ROOM_AREA_REPORT",
            ["room separator"] = "CREATE_ROOM_SEPARATION", ["rotar elemento"] = "ROTATE_ELEMENT", ["rotate element"] = "ROTATE_ELEMENT", ["route conduit"] = "MEP_ROUTE_CONDUIT",
            ["route conduits"] = "MEP_ROUTE_CONDUIT", ["router le conduit"] = "MEP_ROUTE_CONDUIT", ["router les conduits"] = "MEP_ROUTE_CONDUIT", ["rutear conduit"] = "MEP_ROUTE_CONDUIT",
            ["rutear conduits"] = "MEP_ROUTE_CONDUIT", ["rutear tuberia electrica"] = "MEP_ROUTE_CONDUIT", ["ruteo sugerido"] = "MEP_SUGGESTED_ROUTING", ["salud del modelo"] = "MODEL_HEALTH_CHECK",
            ["salud del modelo mep"] = "MEP_MODEL_HEALTH", ["salud modelo"] = "MODEL_HEALTH_CHECK", ["sanitar mengen"] = "MEP_PLUMBING_TAKEOFF", ["sanitar mengenermittlung"] = "MEP_PLUMBING_TAKEOFF",
            ["sante du modele"] = "MODEL_HEALTH_CHECK", ["sante du modele mep"] = "MEP_MODEL_HEALTH", ["schalungsberechnung"] = "CALCULATE_FORMWORK", ["schema unifilaire"] = "MEP_SINGLE_LINE_DIAGRAM",
            ["schnitt erstellen"] = "CREATE_SECTION", ["search elements"] = "FIND_ELEMENTS", ["search warnings"] = "FIND_WARNINGS", ["seccionar tubos"] = "MEP_CUT_RUNS",
            ["sector report"] = "MEP_SECTOR_REPORT", ["sektorbericht"] = "MEP_SECTOR_REPORT", ["seleccionar por param"] = "SELECT_BY_PARAMETER", ["seleccionar por tipo"] = "SELECT_BY_TYPE",
            ["select by param"] = "SELECT_BY_PARAMETER", ["select by type"] = "SELECT_BY_TYPE", ["selectionner par parametre"] = "SELECT_BY_PARAMETER", ["selectionner par type"] = "SELECT_BY_TYPE",
            ["separador ambiente"] = "CREATE_ROOM_SEPARATION", ["separar geometria"] = "UNJOIN_GEOMETRY", ["separate geometry"] = "UNJOIN_GEOMETRY", ["separateur de piece"] = "CREATE_ROOM_SEPARATION",
            ["separer la geometrie"] = "UNJOIN_GEOMETRY", ["service space"] = "MEP_MAINTENANCE_CLEARANCES", ["sheet set"] = "CREATE_SHEET_SET", ["sicherungsansichten loschen"] = "DELETE_BACKUP_VIEWS",
            ["sincronizar ejes"] = "MEP_SYNC_LEVELS_GRIDS", ["sincronizar niveles y ejes"] = "MEP_SYNC_LEVELS_GRIDS", ["sincronizar parametros"] = "SYNC_PARAMETERS", ["single line diagram"] = "MEP_SINGLE_LINE_DIAGRAM",
            ["size ducts"] = "MEP_SIZE_DUCTS", ["size stacks"] = "MEP_SIZE_STACKS", ["size the stacks"] = "MEP_SIZE_STACKS", ["sketch conduit"] = "MEP_DRAW_CONDUIT",
            ["smart scheduler"] = "SMART_SCHEDULER", ["sobrescribir graficos"] = "OVERRIDE_GRAPHICS", ["spannungsfall"] = "MEP_VOLTAGE_DROP", ["spannungsfall prufen"] = "MEP_VOLTAGE_DROP",
            ["spiegeln"] = "MIRROR_ELEMENTS", ["split pipes"] = "MEP_CUT_RUNS", ["split runs"] = "MEP_CUT_RUNS", ["split walls"] = "SPLIT_WALLS",
            ["sprinkler coverage"] = "MEP_SPRINKLER_COVERAGE", ["sprinkler prufen"] = "MEP_SPRINKLER_COVERAGE", ["sprinklerabdeckung"] = "MEP_SPRINKLER_COVERAGE", ["standardize mep parameters"] = "MEP_STANDARDIZE_PARAMETERS",
            ["standards ubertragen"] = "TRANSFER_STANDARDS", ["stapel anderung"] = "MODIFY_ELEMENTS_BATCH", ["stapel nummerierung"] = "NUMBER_ELEMENTS_BATCH", ["stapel parameter"] = "BATCH_PARAMETERS",
            ["stapel phasenwechsel"] = "PHASE_CHANGE_BATCH", ["stapeldruck"] = "BATCH_PRINT", ["steckdosen platzieren"] = "MEP_PLACE_RECEPTACLES", ["steckdosen verteilen"] = "MEP_PLACE_RECEPTACLES",
            ["strange schneiden"] = "MEP_CUT_RUNS", ["strange verbinden"] = "MEP_JOIN_RUNS", ["stutze erstellen"] = "CREATE_COLUMN", ["sugerir ruteo"] = "MEP_SUGGESTED_ROUTING",
            ["suggerer un trace"] = "MEP_SUGGESTED_ROUTING", ["suggest routing"] = "MEP_SUGGESTED_ROUTING", ["suggested routing"] = "MEP_SUGGESTED_ROUTING", ["supprimer les vues de sauvegarde"] = "DELETE_BACKUP_VIEWS",
            ["supprimer un element"] = "DELETE_ELEMENT", ["sync grids"] = "MEP_SYNC_LEVELS_GRIDS", ["sync levels and grids"] = "MEP_SYNC_LEVELS_GRIDS", ["sync parameters"] = "SYNC_PARAMETERS",
            ["synchroniser les axes"] = "MEP_SYNC_LEVELS_GRIDS", ["synchroniser les parametres"] = "SYNC_PARAMETERS", ["synchroniser niveaux et axes"] = "MEP_SYNC_LEVELS_GRIDS", ["tabellen exportieren"] = "EXPORT_SCHEDULES",
            ["tabla acabados"] = "FLOOR_FINISH_SCHEDULE", ["tabla puertas vent"] = "DOOR_WINDOW_SCHEDULE", ["tag all"] = "TAG_ALL_ELEMENTS", ["tag diffusers"] = "MEP_DIFFUSER_TAGS",
            ["tag elements"] = "TAG_ELEMENTS", ["tags de difusores"] = "MEP_DIFFUSER_TAGS", ["tout etiqueter"] = "TAG_ALL_ELEMENTS", ["trace suggere"] = "MEP_SUGGESTED_ROUTING",
            ["tracer les conduits"] = "MEP_DRAW_CONDUIT", ["transfer standards"] = "TRANSFER_STANDARDS", ["transferer les standards"] = "TRANSFER_STANDARDS", ["transferir estandares"] = "TRANSFER_STANDARDS",
            ["trasse vorschlagen"] = "MEP_SUGGESTED_ROUTING", ["trassenvorschlag"] = "MEP_SUGGESTED_ROUTING", ["trazar tubos"] = "MEP_DRAW_CONDUIT", ["trim runs"] = "MEP_CUT_RUNS",
            ["tuberias sueltas"] = "MEP_ORPHAN_NETWORKS", ["tur erstellen"] = "CREATE_DOOR", ["tur fenster tabelle"] = "DOOR_WINDOW_SCHEDULE", ["typ duplizieren"] = "DUPLICATE_TYPE",
            ["umdrehen"] = "FLIP_ELEMENTS", ["unhosted elements"] = "FIND_UNHOSTED_ELEMENTS", ["unificar parametros mep"] = "MEP_STANDARDIZE_PARAMETERS", ["unifier les parametres mep"] = "MEP_STANDARDIZE_PARAMETERS",
            ["unify mep parameters"] = "MEP_STANDARDIZE_PARAMETERS", ["union de tramos"] = "MEP_JOIN_RUNS", ["unir conduit"] = "MEP_JOIN_RUNS", ["unir geometria"] = "JOIN_GEOMETRY",
            ["unir tramos"] = "MEP_JOIN_RUNS", ["unir tramos mep"] = "MEP_JOIN_RUNS", ["unir tuberias"] = "MEP_JOIN_RUNS", ["unplaced rooms"] = "FIND_UNPLACED_ROOMS",
            ["validar reglas"] = "RULE_VALIDATION", ["validate rules"] = "RULE_VALIDATION", ["valider les regles"] = "RULE_VALIDATION", ["verificar caida de tension"] = "MEP_VOLTAGE_DROP",
            ["verificar clearances"] = "MEP_CHECK_CLEARANCES", ["verificar niveles"] = "CHECK_LEVELS", ["verificar pendientes"] = "MEP_CHECK_SLOPES", ["verificar separaciones"] = "MEP_CHECK_CLEARANCES",
            ["verifier la chute de tension"] = "MEP_VOLTAGE_DROP", ["verifier les avertissements"] = "CHECK_WARNINGS", ["verifier les degagements"] = "MEP_CHECK_CLEARANCES", ["verifier les niveaux"] = "CHECK_LEVELS",
            ["verifier les pentes"] = "MEP_CHECK_SLOPES", ["verifier les pieces"] = "CHECK_ROOMS", ["verifier les sprinklers"] = "MEP_SPRINKLER_COVERAGE", ["verify clearances"] = "MEP_CHECK_CLEARANCES",
            ["verify levels"] = "CHECK_LEVELS", ["verify slopes"] = "MEP_CHECK_SLOPES", ["verteiler ausgleichen"] = "MEP_BALANCE_LOADS", ["verwaiste netze"] = "MEP_ORPHAN_NETWORKS",
            ["verwaiste netze finden"] = "MEP_ORPHAN_NETWORKS", ["view filter"] = "CREATE_VIEW_FILTER", ["view templates"] = "VIEW_TEMPLATES", ["views on sheets"] = "PLACE_VIEWS_ON_SHEETS",
            ["vincular excel"] = "LINK_ELEMENT_TO_EXCEL", ["vistas en laminas"] = "PLACE_VIEWS_ON_SHEETS", ["voltage drop"] = "MEP_VOLTAGE_DROP", ["voltear"] = "FLIP_ELEMENTS",
            ["vorlage anwenden"] = "APPLY_VIEW_TEMPLATE", ["vues sur les feuilles"] = "PLACE_VIEWS_ON_SHEETS", ["walls on grids"] = "CREATE_WALLS_ON_GRIDS", ["wand erstellen"] = "CREATE_WALL",
            ["wande auf achsen"] = "CREATE_WALLS_ON_GRIDS", ["wande bema en"] = "DIMENSION_WALLS", ["wande teilen"] = "SPLIT_WALLS", ["wandflache berechnen"] = "WALL_AREA_CALCULATE",
            ["warnungen prufen"] = "CHECK_WARNINGS", ["warnungen suchen"] = "FIND_WARNINGS", ["wartungsfreiraume"] = "MEP_MAINTENANCE_CLEARANCES", ["wartungsraum"] = "MEP_MAINTENANCE_CLEARANCES",
            ["work plane"] = "SET_WORK_PLANE", ["zustand des mep modells"] = "MEP_MODEL_HEALTH",
        };

        /// <summary>Clave de comando -> nombre visible del comando</summary>
        private static readonly Dictionary<string, string> Nombres = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ALIGN_ELEMENTS"] = "Align Elements", ["ALIGN_TAGS"] = "Align Tags", ["ANALYZE_MODEL"] = "Analizar Modelo", ["APPLY_VIEW_TEMPLATE"] = "Aplicar Plantilla",
            ["ARRAY_ELEMENTS"] = "Anordnung erstellen", ["BATCH_PARAMETERS"] = "Batch Parameters", ["BATCH_PRINT"] = "Batch Print", ["CALCULATE_FORMWORK"] = "Calcul de Coffrage",
            ["CEILING_HEIGHTS_CHECK"] = "Alturas de Cielos", ["CENTER_ROOM_TAGS"] = "Beschriftungen zentrieren", ["CHECK_LEVELS"] = "Ebenen überprüfen", ["CHECK_ROOMS"] = "Review Rooms",
            ["CHECK_WARNINGS"] = "Review Warnings", ["CLASH_DETECTION"] = "Detect Clashes", ["CLEAN_MODEL_LINES"] = "Clean Lines", ["CONVERT_LINES"] = "Convert Lines",
            ["COPY_ELEMENT"] = "Copiar Elemento", ["COPY_TO_LEVELS"] = "Auf Ebenen kopieren", ["COPY_VIEW_SETTINGS"] = "Ansichtskonfiguration kopieren", ["COUNT_ELEMENTS_BY_CATEGORY"] = "Compter par Catégorie",
            ["CREATE_3D_VIEW"] = "3D-Ansicht erstellen", ["CREATE_ALL_FLOOR_PLANS"] = "Alle Grundrisse erstellen", ["CREATE_CEILING"] = "Crear Cielo Raso", ["CREATE_COLUMN"] = "Crear Columna",
            ["CREATE_DOOR"] = "Crear Puerta", ["CREATE_EXTERIOR_WALLS_ON_GRIDS"] = "Außenwände auf Achsen", ["CREATE_FILLED_REGION"] = "Filled Region", ["CREATE_FLOOR"] = "Boden erstellen",
            ["CREATE_FLOOR_PLAN_BY_LEVEL"] = "Crear Planta", ["CREATE_LEGEND"] = "Crear Leyenda", ["CREATE_ROOM_SEPARATION"] = "Raumtrenner", ["CREATE_SECTION"] = "Crear Sección",
            ["CREATE_SHEETS"] = "Crear Láminas", ["CREATE_SHEET_SET"] = "Conjunto Láminas", ["CREATE_VIEW_FILTER"] = "Ansichtsfilter", ["CREATE_WALL"] = "Crear Muro",
            ["CREATE_WALLS_ON_GRIDS"] = "Muros en Ejes", ["CREATE_WINDOW"] = "Crear Ventana", ["DELETE_BACKUP_VIEWS"] = "Borrar Vistas Respaldo", ["DELETE_ELEMENT"] = "Delete Element",
            ["DESIGN_OPTION_SWITCH"] = "Cambiar Opción Diseño", ["DIMENSION_WALLS"] = "Acotar Muros", ["DISTRIBUTE_ELEMENTS"] = "Distribuer les Éléments", ["DOOR_WINDOW_SCHEDULE"] = "Door/Window Schedule",
            ["DUPLICATE_SHEETS"] = "Duplicar Láminas", ["DUPLICATE_TYPE"] = "Duplicar Tipo", ["ELEMENT_COUNT_REPORT"] = "Element Report", ["EXPORT_DWG_BATCH"] = "Batch Export DWG",
            ["EXPORT_PDF_BATCH"] = "Batch Export PDF", ["EXPORT_SCHEDULES"] = "Export Schedules", ["EXPORT_TO_DWG"] = "Export to DWG", ["EXPORT_TO_PDF"] = "Export to PDF",
            ["FIND_ELEMENTS"] = "Buscar Elementos", ["FIND_UNHOSTED_ELEMENTS"] = "Elem Sin Anfitrión", ["FIND_UNPLACED_ROOMS"] = "Amb No Colocados", ["FIND_WARNINGS"] = "Buscar Advertencias",
            ["FLIP_ELEMENTS"] = "Flip", ["FLOOR_FINISH_SCHEDULE"] = "Finish Schedule", ["GENERATE_REINFORCEMENT"] = "Bewehrung generieren", ["HIDE_CATEGORY"] = "Hide Category",
            ["IMPORT_EXCEL_DATA"] = "Excel importieren", ["ISOLATE_BY_PARAMETER"] = "Aislar por Parám", ["ISOLATE_CATEGORY"] = "Aislar Categoría", ["JOIN_GEOMETRY"] = "Geometrie verbinden",
            ["LINK_ELEMENT_TO_EXCEL"] = "Excel verknüpfen", ["LIST_PARAMETERS"] = "List Parameters", ["LOAD_FAMILIES_FROM_FOLDER"] = "Cargar Familias", ["MATCH_CROP_REGIONS"] = "Aligner le Cadrage",
            ["MATCH_LINE_STYLES"] = "Appliquer le Style de Ligne", ["MATCH_TYPE_PROPERTIES"] = "Appliquer les Propriétés", ["MEP_AIR_BALANCE"] = "Balance de Aire", ["MEP_AUTONUMBER_POINTS"] = "Auto-numerado de Puntos",
            ["MEP_BALANCE_LOADS"] = "Balancear Cargas", ["MEP_CHECK_CLEARANCES"] = "Verificar Clearances", ["MEP_CHECK_SLOPES"] = "Verificar Pendientes", ["MEP_DIFFUSER_TAGS"] = "Tags de Difusores",
            ["MEP_ELECTRICAL_TAKEOFF"] = "Metrado Eléctrico", ["MEP_ELEMENTS_WITHOUT_CONNECTION"] = "Elementos Sin Conexión", ["MEP_ELEMENTS_WITHOUT_SYSTEM"] = "Elementos Sin Sistema", ["MEP_EMPTY_PARAMETERS"] = "Parámetros Vacíos",
            ["MEP_EXPORT_TAKEOFF_EXCEL"] = "Exportar Metrados a Excel", ["MEP_FIRE_TAKEOFF"] = "Metrado Contra Incendios", ["MEP_GENERATE_SCHEDULES"] = "Generar Schedules MEP", ["MEP_MAINTENANCE_CLEARANCES"] = "Clearances de Mantenimiento",
            ["MEP_MODEL_HEALTH"] = "Salud del Modelo MEP", ["MEP_ORPHAN_NETWORKS"] = "Detectar Redes Huérfanas", ["MEP_PLACE_LUMINAIRES"] = "Colocar Iluminarias", ["MEP_JOIN_RUNS"] = "Union",
            ["MEP_PLACE_RECEPTACLES"] = "Colocar Tomacorrientes", ["MEP_PLUMBING_TAKEOFF"] = "Metrado Sanitario", ["MEP_PRIORITIZED_CLASHES"] = "Clashes Priorizados", ["MEP_DRAW_CONDUIT"] = "Modelar Tubos",
            ["MEP_CUT_RUNS"] = "Recortar Tubos", ["MEP_ROUTE_CONDUIT"] = "Rutear Conduit", ["MEP_SECTOR_REPORT"] = "Reporte por Sector", ["MEP_SINGLE_LINE_DIAGRAM"] = "Diagrama Unifilar",
            ["MEP_SIZE_DUCTS"] = "Auto-dimensionar Ductos", ["MEP_SIZE_STACKS"] = "Dimensionar Bajantes", ["MEP_SPRINKLER_COVERAGE"] = "Cobertura de Rociadores", ["MEP_STANDARDIZE_PARAMETERS"] = "Estandarizar Parámetros MEP",
            ["MEP_SUGGESTED_ROUTING"] = "Ruteo Sugerido", ["MEP_SYNC_LEVELS_GRIDS"] = "Sincronizar Niveles y Ejes", ["MEP_VOLTAGE_DROP"] = "Verificar Caída de Tensión", ["MIRROR_ELEMENTS"] = "Miroir",
            ["MODEL_HEALTH_CHECK"] = "Model Health", ["MODIFY_ELEMENTS_BATCH"] = "Batch Modify", ["MODIFY_ELEMENT_PROPERTIES"] = "Eigenschaften ändern", ["MOVE_ELEMENT"] = "Déplacer un Élément",
            ["NUMBER_ELEMENTS_BATCH"] = "Batch Number", ["OPTIMIZE_MODEL"] = "Modell optimieren", ["OVERRIDE_GRAPHICS"] = "Grafiken überschreiben", ["PAINT_SURFACES"] = "Oberflächen bemalen",
            ["PHASE_CHANGE_BATCH"] = "Batch Phase Change", ["PLACE_DIMENSIONS"] = "Colocar Cotas", ["PLACE_VIEWS_ON_SHEETS"] = "Ansichten auf Plänen", ["PURGE_UNUSED"] = "Nicht Verwendete bereinigen",
            ["PURGE_UNUSED_FAMILIES"] = "Familien bereinigen", ["QUANTITY_TAKEOFF"] = "Calcul de Quantités", ["RENAME_VIEWS_BATCH"] = "Ansichten umbenennen", ["RENUMBER_GRIDS"] = "Achsen umnummerieren",
            ["RESET_GRAPHICS"] = "Grafiken zurücksetzen", ["ROOM_AREA_REPORT"] = "Rapport de Surfaces de Pièces", ["ROTATE_ELEMENT"] = "Element drehen", ["RULE_VALIDATION"] = "Regeln validieren",
            ["SELECT_BY_PARAMETER"] = "Nach Parameter auswählen", ["SELECT_BY_TYPE"] = "Nach Typ auswählen", ["SET_WORK_PLANE"] = "Arbeitsebene", ["SHARED_PARAMETER_ADD"] = "Add Shared Param",
            ["SMART_SCHEDULER"] = "Intelligenter Planer", ["SPLIT_WALLS"] = "Dividir Muros", ["SYNC_PARAMETERS"] = "Parameter synchronisieren", ["TAG_ALL_ELEMENTS"] = "Alles beschriften",
            ["TAG_ELEMENTS"] = "Elemente beschriften", ["TRANSFER_STANDARDS"] = "Standards übertragen", ["UNJOIN_GEOMETRY"] = "Geometrie trennen", ["VIEWPORT_ALIGN"] = "Align Viewport",
            ["VIEW_TEMPLATES"] = "Ansichtsvorlagen", ["WALL_AREA_CALCULATE"] = "Calcular Área Muros", ["WORKSET_ASSIGN"] = "Affecter un Sous-projet",
        };

        /// <summary>
        /// Verbos que solo piden lanzar algo y no distinguen un comando de otro; se guardan ya reducidos a su raiz.
        /// </summary>
        private static readonly HashSet<string> VerbosDeLanzar = new HashSet<string>(
            new[] { "abre", "abrir", "abreme", "ejecuta", "ejecutar", "lanza", "lanzar", "inicia", "iniciar", "arranca",
                "muestra", "mostrar", "usa", "usar", "open", "run", "launch", "start", "show" }.Select(Raiz),
            StringComparer.Ordinal);

        /// <summary>Palabras que no nombran nada y se descartan antes de comparar</summary>
        private static readonly HashSet<string> Vacias = new HashSet<string>(StringComparer.Ordinal)
        {
            "el", "la", "los", "las", "un", "una", "unos", "unas", "de", "del", "en", "por", "para",
            "con", "y", "o", "que", "me", "al", "porfavor", "favor", "quiero", "puedes", "podrias",
            "necesito", "hazme", "haz", "dame", "the", "an", "of", "to", "please"
        };
    }
}
