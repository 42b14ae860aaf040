/*
 * Holds the English text table.
 */
using App.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Markup;

namespace Evvilin.Structural.Localization
{
    /// <summary>
    /// Strings de idioma: inglés.
    /// </summary>
    internal static class LangEn
    {
        /// <summary>
        /// Lookups must match the key exactly, because the dictionary uses the default ordinal,
        /// case-sensitive comparer. Values with {0} or {1} are composite format strings: "{0} bars
        /// coloured in {1} values" formatted with 12 and 3 gives "12 bars coloured in 3 values".
        /// With the index-initializer form, a repeated key overwrites the earlier entry instead of
        /// throwing. The property has no setter, but the dictionary it returns can still be
        /// changed.
        /// </summary>
        public static Dictionary<string, string> Strings { get; } = new()
        {
        ["Common_CloseWindow"]                    = "Close window",
        ["Common_Collapse"]                       = "Collapse/Expand",
        ["Common_Configuration"]                  = "Configuration",
        ["Common_Minimize"]                       = "Minimize",
        ["Common_MinimizeWindow"]                 = "Minimize window",
        ["Common_Ready"]                          = "Ready",
        ["Common_Type"]                           = "Type:",
        ["RebarColor_BarParameter"]               = "Parameter",
        ["RebarColor_ClickToChangeColor"]         = "Change colour",
        ["RebarColor_CopyConfig"]                 = "Copy configuration",
        ["RebarColor_DeleteConfig"]               = "Delete configuration",
        ["RebarColor_Instance"]                   = "Instance",
        ["RebarColor_KeepOverrides"]              = "Remove the colours on close",
        ["RebarColor_ReadyToApply"]               = "Ready",
        ["RebarColor_RefreshParams"]              = "Refresh parameters",
        ["RebarColor_SaveConfig"]                 = "Save configuration",
        ["RebarColor_Title"]                      = "Advanced rebar colour",
        ["RebarColor_EnSesion"]                   = "<In session>",
        ["RebarColor_Tipo"]                       = "Type",
        ["RebarColor_ColValue"]                   = "Value",
        ["RebarColor_ColCount"]                   = "Bars",
        ["RebarColor_ColColor"]                   = "Colour",
        ["RebarColor_Aplicar"]                    = "Apply",
        ["RebarColor_Restablecer"]                = "Reset",
        ["RebarColor_Valores"]                    = "{0} values",
        ["RebarColor_Aplicados"]                  = "{0} bars coloured in {1} values",
        ["RebarColor_Restablecidas"]              = "{0} bars without colour",
        ["RebarColor_Cargada"]                    = "Configuration \"{0}\" loaded",
        ["RebarColor_Guardada"]                   = "Configuration \"{0}\" saved",
        ["RebarColor_Copiada"]                    = "Copied as \"{0}\"",
        ["RebarColor_Eliminada"]                  = "Configuration \"{0}\" deleted",
        ["RebarColor_SufijoCopia"]                = "copy",
        ["RebarColor_Tx"]                         = "CJ: advanced rebar colour",
        ["RebarColor_TxRestablecer"]              = "CJ: remove rebar colour",
        ["RC_SinAceroVisible"]                    = "There is no visible rebar in \"{0}\". Turn it on with On/Off and apply again.",
        ["RC_SinProyecto"]                        = "Open a project to colour its rebar.",
        ["RC_SinBarras"]                          = "There is no rebar in the model.",
        ["RC_SinParametros"]                      = "The bars have no parameters of this kind.",
        ["RC_SinValores"]                         = "The parameter \"{0}\" has no values in the bars.",
        ["RC_SinValores_Corto"]                   = "There are no values to colour.",
        ["RC_SeleccionaValores"]                  = "Check at least one value to colour.",
        ["RC_VistaNoAdmite"]                      = "The view \"{0}\" does not allow graphic overrides.",
        ["RC_NoSeAplico"]                         = "Revit did not confirm the change; the view was left as it was.",
        ["RC_NadaQueGuardar"]                     = "There are no values to save.",
        ["RC_EligeConfiguracion"]                 = "Choose a saved configuration.",
        ["RecorColum_AllColumns"]                 = "All",
        ["RecorColum_AllColumnsTip"]              = "Select all columns in the model",
        ["RecorColum_Analyze"]                    = "Analyze",
        ["RecorColum_AnalyzeTip"]                 = "Analyze beam-column intersections",
        ["RecorColum_Beams"]                      = "Beams",
        ["RecorColum_Column"]                     = "Column",
        ["RecorColum_ColumnSelection"]            = "Column Selection",
        ["RecorColum_ColumnsToCut"]               = "Columns to cut:",
        ["RecorColum_ExecuteCut"]                 = "Execute Cut",
        ["RecorColum_ExecuteCutTip"]              = "Execute the cutting operation",
        ["RecorColum_IntersectionAnalysis"]       = "Intersection Analysis",
        ["RecorColum_NoBeamsIntersecting"]        = "No beams intersecting:",
        ["RecorColum_NoColumnsSelected"]          = "No columns selected",
        ["RecorColum_Result"]                     = "Result",
        ["RecorColum_SelectColumnsPrompt"]        = "Select structural columns to cut (rectangle)",
        ["RecorColum_SelectToBegin"]              = "Select columns to begin",
        ["RecorColum_Status"]                     = "Status",
        ["RecorColum_Subtitle"]                   = "Column Trimming",
        ["RecorColum_Title"]                      = "TELBEVEL SAC",
        ["RecorColum_TopLevel"]                   = "Top Level",
        ["RecorColum_TotalAnalyzed"]              = "Total analyzed:",
        ["RecorColum_WithErrors"]                 = "With errors:",
        ["SI_ActionTaken"]                        = "Action Taken",
        ["SI_AutoCorrection"]                     = "Auto-Correction",
        ["SI_BIMQuality"]                         = "BIM Quality",
        ["SI_BIMQualityResults"]                  = "BIM Quality Results",
        ["SI_Connections"]                        = "Connections",
        ["SI_CorrectionResults"]                  = "Correction Results",
        ["SI_Diameter"]                           = "Diameter",
        ["SI_Dimensions"]                         = "Dimensions",
        ["SI_Duplicates"]                         = "Duplicates",
        ["SI_Element"]                            = "Element",
        ["SI_ExtractAnalyzeRebar"]                = "Extract and analyze reinforcement from the model",
        ["SI_ExtractRebar"]                       = "Extract Rebar",
        ["SI_Foundations"]                        = "Foundations",
        ["SI_Levels"]                             = "Levels",
        ["SI_Location"]                           = "Location",
        ["SI_Materials"]                          = "Materials",
        ["SI_Message"]                            = "Message",
        ["SI_Nomenclature"]                       = "Nomenclature",
        ["SI_Parameters"]                         = "Parameters",
        ["SI_Problem"]                            = "Problem",
        ["SI_Quantity"]                           = "Quantity",
        ["SI_RebarScheduleByDiameter"]            = "Rebar Schedule by Diameter",
        ["SI_Recommendation"]                     = "Recommendation",
        ["SI_ReinforcementAnalysis"]              = "Reinforcement Analysis",
        ["SI_Run"]                                = "Run",
        ["SI_RunQA"]                              = "Run QA Check",
        ["SI_RunValidation"]                      = "Run Validation",
        ["SI_Severity"]                           = "Severity",
        ["SI_Status"]                             = "Status",
        ["SI_StructuralValidation"]               = "Structural Validation",
        ["SI_Title"]                              = "Structural Intelligence",
        ["SI_TotalLength"]                        = "Total Length",
        ["SI_TotalWeight"]                        = "Total Weight",
        ["SI_ValidationResults"]                  = "Validation Results",
        ["Zapata_BarDiameter"]                    = "Bar Diameter",
        ["Zapata_BottomSteel"]                    = "Bottom Steel",
        ["Zapata_Brand"]                          = "EVVILIN",
        ["Zapata_CoverAndSpacing"]                = "Cover & Spacing",
        ["Zapata_CoverCm"]                        = "Cover (cm)",
        ["Zapata_IncludeHooks"]                   = "End legs",
        ["Zapata_NormPreset"]                     = "Normative Preset",
        ["Zapata_PlaceSteel"]                     = "Place Steel",
        ["Zapata_PlanView"]                       = "Plan View",
        ["Zapata_SectionView"]                    = "Section View",
        ["Zapata_SelectFootingPrompt"]            = "Select a structural footing",
        ["Zapata_SpacingXCm"]                     = "Spacing X (cm)",
        ["Zapata_SpacingYCm"]                     = "Spacing Y (cm)",
        ["Zapata_SteelLayers"]                    = "Steel Layers",
        ["Zapata_Subtitle"]                       = "Footing Rebar",
        ["Zapata_TopSteel"]                       = "Top Steel",
        };
    }
}
