/*
 * Holds the Spanish text table under the same keys as the English and French tables. The only
 * member is a get-only property whose dictionary is built once, when the type is initialized. The
 * placeholders {0} and {1} keep the same numbers and meaning as in the other tables. Quoted names
 * use «» where the English table uses double quotes.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;

namespace Evvilin.Structural.Localization
{
    /// <summary>
    /// Strings de idioma: español.
    /// </summary>
    internal static class LangEs
    {
        /// <summary>
        /// A key is found only when its case matches exactly. Formatting "Configuración «{0}»
        /// guardada" with "Losa" gives "Configuración «Losa» guardada", and "{0} barras coloreadas
        /// en {1} valores" with 12 and 3 gives "12 barras coloreadas en 3 valores". If a key were
        /// written twice, the later value would silently replace the earlier one. A new key should
        /// be added to all three tables with the same placeholders; otherwise, formatting a table
        /// whose value has fewer placeholders than arguments simply drops the extra arguments.
        /// </summary>
        public static Dictionary<string, string> Strings { get; } = new()
        {
        ["Common_CloseWindow"]                    = "Cerrar ventana",
        ["Common_Collapse"]                       = "Colapsar/Expandir",
        ["Common_Configuration"]                  = "Configuración",
        ["Common_Minimize"]                       = "Minimizar",
        ["Common_MinimizeWindow"]                 = "Minimizar ventana",
        ["Common_Ready"]                          = "Listo",
        ["Common_Type"]                           = "Tipo:",
        ["RebarColor_BarParameter"]               = "Parámetro",
        ["RebarColor_ClickToChangeColor"]         = "Cambiar color",
        ["RebarColor_CopyConfig"]                 = "Copiar configuración",
        ["RebarColor_DeleteConfig"]               = "Eliminar configuración",
        ["RebarColor_Instance"]                   = "Instancia",
        ["RebarColor_KeepOverrides"]              = "Quitar los colores al cerrar",
        ["RebarColor_ReadyToApply"]               = "Listo",
        ["RebarColor_RefreshParams"]              = "Actualizar parámetros",
        ["RebarColor_SaveConfig"]                 = "Guardar configuración",
        ["RebarColor_Title"]                      = "Color avanzado de acero",
        ["RebarColor_EnSesion"]                   = "<En sesión>",
        ["RebarColor_Tipo"]                       = "Tipo",
        ["RebarColor_ColValue"]                   = "Valor",
        ["RebarColor_ColCount"]                   = "Barras",
        ["RebarColor_ColColor"]                   = "Color",
        ["RebarColor_Aplicar"]                    = "Aplicar",
        ["RebarColor_Restablecer"]                = "Restablecer",
        ["RebarColor_Valores"]                    = "{0} valores",
        ["RebarColor_Aplicados"]                  = "{0} barras coloreadas en {1} valores",
        ["RebarColor_Restablecidas"]              = "{0} barras sin color",
        ["RebarColor_Cargada"]                    = "Configuración «{0}» cargada",
        ["RebarColor_Guardada"]                   = "Configuración «{0}» guardada",
        ["RebarColor_Copiada"]                    = "Copiada como «{0}»",
        ["RebarColor_Eliminada"]                  = "Configuración «{0}» eliminada",
        ["RebarColor_SufijoCopia"]                = "copia",
        ["RebarColor_Tx"]                         = "CJ: color avanzado de acero",
        ["RebarColor_TxRestablecer"]              = "CJ: quitar color del acero",
        ["RC_SinAceroVisible"]                    = "No hay acero visible en «{0}». Enciéndelo con On/Off y vuelve a aplicar.",
        ["RC_SinProyecto"]                        = "Abre un proyecto para colorear su acero.",
        ["RC_SinBarras"]                          = "No hay acero en el modelo.",
        ["RC_SinParametros"]                      = "Las barras no tienen parámetros de este grupo.",
        ["RC_SinValores"]                         = "El parámetro «{0}» no tiene valores en las barras.",
        ["RC_SinValores_Corto"]                   = "No hay valores para colorear.",
        ["RC_SeleccionaValores"]                  = "Marca al menos un valor para colorear.",
        ["RC_VistaNoAdmite"]                      = "La vista «{0}» no admite cambios gráficos.",
        ["RC_NoSeAplico"]                         = "Revit no confirmó el cambio; la vista quedó como estaba.",
        ["RC_NadaQueGuardar"]                     = "No hay valores para guardar.",
        ["RC_EligeConfiguracion"]                 = "Elige una configuración guardada.",
        ["RecorColum_AllColumns"]                 = "Todas",
        ["RecorColum_AllColumnsTip"]              = "Seleccionar todas las columnas del modelo",
        ["RecorColum_Analyze"]                    = "Analizar",
        ["RecorColum_AnalyzeTip"]                 = "Analizar intersecciones viga-columna",
        ["RecorColum_Beams"]                      = "Vigas",
        ["RecorColum_Column"]                     = "Columna",
        ["RecorColum_ColumnSelection"]            = "Selección de Columnas",
        ["RecorColum_ColumnsToCut"]               = "Columnas a cortar:",
        ["RecorColum_ExecuteCut"]                 = "Ejecutar Corte",
        ["RecorColum_ExecuteCutTip"]              = "Ejecutar operación de corte",
        ["RecorColum_IntersectionAnalysis"]       = "Análisis de Intersecciones",
        ["RecorColum_NoBeamsIntersecting"]        = "Sin vigas intersecando:",
        ["RecorColum_NoColumnsSelected"]          = "No hay columnas seleccionadas",
        ["RecorColum_Result"]                     = "Resultado",
        ["RecorColum_SelectColumnsPrompt"]        = "Seleccione columnas estructurales a recortar (rectángulo)",
        ["RecorColum_SelectToBegin"]              = "Seleccionar columnas para comenzar",
        ["RecorColum_Status"]                     = "Estado",
        ["RecorColum_Subtitle"]                   = "Recorte de Columnas",
        ["RecorColum_Title"]                      = "TELBEVEL SAC",
        ["RecorColum_TopLevel"]                   = "Nivel Superior",
        ["RecorColum_TotalAnalyzed"]              = "Total analizado:",
        ["RecorColum_WithErrors"]                 = "Con errores:",
        ["SI_ActionTaken"]                        = "Acción Realizada",
        ["SI_AutoCorrection"]                     = "Auto-Corrección",
        ["SI_BIMQuality"]                         = "Calidad BIM",
        ["SI_BIMQualityResults"]                  = "Resultados de Calidad BIM",
        ["SI_Connections"]                        = "Conexiones",
        ["SI_CorrectionResults"]                  = "Resultados de Corrección",
        ["SI_Diameter"]                           = "Diámetro",
        ["SI_Dimensions"]                         = "Dimensiones",
        ["SI_Duplicates"]                         = "Duplicados",
        ["SI_Element"]                            = "Elemento",
        ["SI_ExtractAnalyzeRebar"]                = "Extraer y analizar el refuerzo del modelo",
        ["SI_ExtractRebar"]                       = "Extraer Acero",
        ["SI_Foundations"]                        = "Cimentaciones",
        ["SI_Levels"]                             = "Niveles",
        ["SI_Location"]                           = "Ubicación",
        ["SI_Materials"]                          = "Materiales",
        ["SI_Message"]                            = "Mensaje",
        ["SI_Nomenclature"]                       = "Nomenclatura",
        ["SI_Parameters"]                         = "Parámetros",
        ["SI_Problem"]                            = "Problema",
        ["SI_Quantity"]                           = "Cantidad",
        ["SI_RebarScheduleByDiameter"]            = "Tabla de Acero por Diámetro",
        ["SI_Recommendation"]                     = "Recomendación",
        ["SI_ReinforcementAnalysis"]              = "Análisis de Refuerzo",
        ["SI_Run"]                                = "Correr",
        ["SI_RunQA"]                              = "Ejecutar Verificación QA",
        ["SI_RunValidation"]                      = "Ejecutar Validación",
        ["SI_Severity"]                           = "Severidad",
        ["SI_Status"]                             = "Estado",
        ["SI_StructuralValidation"]               = "Validación Estructural",
        ["SI_Title"]                              = "Structural Intelligence",
        ["SI_TotalLength"]                        = "Longitud Total",
        ["SI_TotalWeight"]                        = "Peso Total",
        ["SI_ValidationResults"]                  = "Resultados de Validación",
        ["Zapata_BarDiameter"]                    = "Diámetro de Barra",
        ["Zapata_BottomSteel"]                    = "Acero Inferior",
        ["Zapata_Brand"]                          = "EVVILIN",
        ["Zapata_CoverAndSpacing"]                = "Recubrimiento y Espaciamiento",
        ["Zapata_CoverCm"]                        = "Recubrimiento (cm)",
        ["Zapata_IncludeHooks"]                   = "Patas en los extremos",
        ["Zapata_NormPreset"]                     = "Preset Normativo",
        ["Zapata_PlaceSteel"]                     = "Colocar Acero",
        ["Zapata_PlanView"]                       = "Vista en Planta",
        ["Zapata_SectionView"]                    = "Vista en Sección",
        ["Zapata_SelectFootingPrompt"]            = "Seleccione una zapata estructural",
        ["Zapata_SpacingXCm"]                     = "Espaciamiento X (cm)",
        ["Zapata_SpacingYCm"]                     = "Espaciamiento Y (cm)",
        ["Zapata_SteelLayers"]                    = "Capas de Acero",
        ["Zapata_Subtitle"]                       = "Acero en Zapatas",
        ["Zapata_TopSteel"]                       = "Acero Superior",
        };
    }
}
