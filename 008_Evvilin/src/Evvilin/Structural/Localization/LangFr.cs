/*
 * Holds the French text table under the same keys as the English and Spanish tables. Like the
 * others, it is an internal static class whose get-only property returns a dictionary built once,
 * when the type is first touched. Placeholders {0} and {1} stand in the same positions as in the
 * other tables. The spaces before colons and inside « » are part of the stored values, so they
 * appear in every formatted result.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;

namespace Evvilin.Structural.Localization
{
    /// <summary>
    /// Strings de idioma: francés.
    /// </summary>
    internal static class LangFr
    {
        /// <summary>
        /// Matching is ordinal and case-sensitive, so "zapata_TopSteel" finds nothing. Formatting
        /// "{0} barres colorees dans {1} valeurs" with 12 and 3 gives "12 barres colorees dans 3
        /// valeurs". "Configuration « {0} » chargee" with "Losa" gives "Configuration « Losa »
        /// chargee", keeping both inner spaces. A key repeated in this initializer keeps only its
        /// last value, without any error. The dictionary can still be modified after creation,
        /// because only the property lacks a setter.
        /// </summary>
        public static Dictionary<string, string> Strings { get; } = new()
        {
        ["Common_CloseWindow"]                    = "Fermer la fenêtre",
        ["Common_Collapse"]                       = "Réduire/Développer",
        ["Common_Configuration"]                  = "Configuration",
        ["Common_Minimize"]                       = "Minimiser",
        ["Common_MinimizeWindow"]                 = "Réduire la fenêtre",
        ["Common_Ready"]                          = "Prêt",
        ["Common_Type"]                           = "Type :",
        ["RebarColor_BarParameter"]               = "Parametre",
        ["RebarColor_ClickToChangeColor"]         = "Changer la couleur",
        ["RebarColor_CopyConfig"]                 = "Copier la configuration",
        ["RebarColor_DeleteConfig"]               = "Supprimer la configuration",
        ["RebarColor_Instance"]                   = "Instance",
        ["RebarColor_KeepOverrides"]              = "Retirer les couleurs a la fermeture",
        ["RebarColor_ReadyToApply"]               = "Pret",
        ["RebarColor_RefreshParams"]              = "Actualiser les parametres",
        ["RebarColor_SaveConfig"]                 = "Enregistrer la configuration",
        ["RebarColor_Title"]                      = "Couleur avancee de l'armature",
        ["RebarColor_EnSesion"]                   = "<En session>",
        ["RebarColor_Tipo"]                       = "Type",
        ["RebarColor_ColValue"]                   = "Valeur",
        ["RebarColor_ColCount"]                   = "Barres",
        ["RebarColor_ColColor"]                   = "Couleur",
        ["RebarColor_Aplicar"]                    = "Appliquer",
        ["RebarColor_Restablecer"]                = "Reinitialiser",
        ["RebarColor_Valores"]                    = "{0} valeurs",
        ["RebarColor_Aplicados"]                  = "{0} barres colorees dans {1} valeurs",
        ["RebarColor_Restablecidas"]              = "{0} barres sans couleur",
        ["RebarColor_Cargada"]                    = "Configuration « {0} » chargee",
        ["RebarColor_Guardada"]                   = "Configuration « {0} » enregistree",
        ["RebarColor_Copiada"]                    = "Copiee sous « {0} »",
        ["RebarColor_Eliminada"]                  = "Configuration « {0} » supprimee",
        ["RebarColor_SufijoCopia"]                = "copie",
        ["RebarColor_Tx"]                         = "CJ : couleur avancee de l'armature",
        ["RebarColor_TxRestablecer"]              = "CJ : retirer la couleur de l'armature",
        ["RC_SinAceroVisible"]                    = "Aucune armature visible dans « {0} ». Affichez-la avec On/Off et appliquez a nouveau.",
        ["RC_SinProyecto"]                        = "Ouvrez un projet pour colorer son armature.",
        ["RC_SinBarras"]                          = "Il n'y a pas d'armature dans le modele.",
        ["RC_SinParametros"]                      = "Les barres n'ont pas de parametres de ce groupe.",
        ["RC_SinValores"]                         = "Le parametre « {0} » n'a pas de valeurs dans les barres.",
        ["RC_SinValores_Corto"]                   = "Il n'y a pas de valeurs a colorer.",
        ["RC_SeleccionaValores"]                  = "Cochez au moins une valeur a colorer.",
        ["RC_VistaNoAdmite"]                      = "La vue « {0} » n'autorise pas les remplacements graphiques.",
        ["RC_NoSeAplico"]                         = "Revit n'a pas confirme la modification ; la vue est restee telle quelle.",
        ["RC_NadaQueGuardar"]                     = "Il n'y a pas de valeurs a enregistrer.",
        ["RC_EligeConfiguracion"]                 = "Choisissez une configuration enregistree.",
        ["RecorColum_AllColumns"]                 = "Toutes",
        ["RecorColum_AllColumnsTip"]              = "Sélectionner toutes les colonnes du modèle",
        ["RecorColum_Analyze"]                    = "Analyser",
        ["RecorColum_AnalyzeTip"]                 = "Analyser les intersections poutre-colonne",
        ["RecorColum_Beams"]                      = "Poutres",
        ["RecorColum_Column"]                     = "Colonne",
        ["RecorColum_ColumnSelection"]            = "Sélection des Colonnes",
        ["RecorColum_ColumnsToCut"]               = "Colonnes à découper :",
        ["RecorColum_ExecuteCut"]                 = "Exécuter la Découpe",
        ["RecorColum_ExecuteCutTip"]              = "Exécuter l'opération de découpe",
        ["RecorColum_IntersectionAnalysis"]       = "Analyse des Intersections",
        ["RecorColum_NoBeamsIntersecting"]        = "Pas de poutres intersectantes :",
        ["RecorColum_NoColumnsSelected"]          = "Aucune colonne sélectionnée",
        ["RecorColum_Result"]                     = "Résultat",
        ["RecorColum_SelectColumnsPrompt"]        = "Sélectionnez les poteaux à couper (rectangle)",
        ["RecorColum_SelectToBegin"]              = "Sélectionner des colonnes pour commencer",
        ["RecorColum_Status"]                     = "Statut",
        ["RecorColum_Subtitle"]                   = "Recépage de Poteaux",
        ["RecorColum_Title"]                      = "TELBEVEL SAC",
        ["RecorColum_TopLevel"]                   = "Niveau Supérieur",
        ["RecorColum_TotalAnalyzed"]              = "Total analysé :",
        ["RecorColum_WithErrors"]                 = "Avec erreurs :",
        ["SI_ActionTaken"]                        = "Action Réalisée",
        ["SI_AutoCorrection"]                     = "Auto-Correction",
        ["SI_BIMQuality"]                         = "Qualité BIM",
        ["SI_BIMQualityResults"]                  = "Résultats de Qualité BIM",
        ["SI_Connections"]                        = "Connexions",
        ["SI_CorrectionResults"]                  = "Résultats de Correction",
        ["SI_Diameter"]                           = "Diamètre",
        ["SI_Dimensions"]                         = "Dimensions",
        ["SI_Duplicates"]                         = "Doublons",
        ["SI_Element"]                            = "Élément",
        ["SI_ExtractAnalyzeRebar"]                = "Extraire et analyser le ferraillage du modèle",
        ["SI_ExtractRebar"]                       = "Extraire le Ferraillage",
        ["SI_Foundations"]                        = "Fondations",
        ["SI_Levels"]                             = "Niveaux",
        ["SI_Location"]                           = "Emplacement",
        ["SI_Materials"]                          = "Matériaux",
        ["SI_Message"]                            = "Message",
        ["SI_Nomenclature"]                       = "Nomenclature",
        ["SI_Parameters"]                         = "Paramètres",
        ["SI_Problem"]                            = "Problème",
        ["SI_Quantity"]                           = "Quantité",
        ["SI_RebarScheduleByDiameter"]            = "Nomenclature des Aciers par Diamètre",
        ["SI_Recommendation"]                     = "Recommandation",
        ["SI_ReinforcementAnalysis"]              = "Analyse du Ferraillage",
        ["SI_Run"]                                = "Exécuter",
        ["SI_RunQA"]                              = "Lancer le Contrôle QA",
        ["SI_RunValidation"]                      = "Lancer la Validation",
        ["SI_Severity"]                           = "Sévérité",
        ["SI_Status"]                             = "État",
        ["SI_StructuralValidation"]               = "Validation Structurelle",
        ["SI_Title"]                              = "Intelligence Structurelle",
        ["SI_TotalLength"]                        = "Longueur Totale",
        ["SI_TotalWeight"]                        = "Poids Total",
        ["SI_ValidationResults"]                  = "Résultats de Validation",
        ["Zapata_BarDiameter"]                    = "Diamètre de Barre",
        ["Zapata_BottomSteel"]                    = "Acier Inférieur",
        ["Zapata_Brand"]                          = "EVVILIN",
        ["Zapata_CoverAndSpacing"]                = "Enrobage et Espacement",
        ["Zapata_CoverCm"]                        = "Enrobage (cm)",
        ["Zapata_IncludeHooks"]                   = "Retours d'extrémité",
        ["Zapata_NormPreset"]                     = "Préréglage Normatif",
        ["Zapata_PlaceSteel"]                     = "Placer l'Acier",
        ["Zapata_PlanView"]                       = "Vue en Plan",
        ["Zapata_SectionView"]                    = "Vue en Coupe",
        ["Zapata_SelectFootingPrompt"]            = "Sélectionnez une semelle structurelle",
        ["Zapata_SpacingXCm"]                     = "Espacement X (cm)",
        ["Zapata_SpacingYCm"]                     = "Espacement Y (cm)",
        ["Zapata_SteelLayers"]                    = "Couches d'Acier",
        ["Zapata_Subtitle"]                       = "Armature de Semelle",
        ["Zapata_TopSteel"]                       = "Acier Supérieur",
        };
    }
}
