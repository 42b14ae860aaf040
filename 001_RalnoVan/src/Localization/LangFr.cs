/*
 * Supplies the French display text for the add-in's ribbon tab, panels and buttons, each form's
 * labels, selection prompts and report headings, as one static lookup table. Callers pass a fixed
 * key and get the French string back. Key prefixes group the entries: Panel_ and Btn_ for ribbon
 * items, Sel_ for selection prompts, Tx_ for labels that all begin with the product name, and a
 * per-form prefix such as Footing_ or BBS_ for the text on that form. The table is built once,
 * when the class is first initialized, and every caller then shares that one instance.
 */
using System.Collections.Generic;

namespace RalnoVan.Localization;

/// <summary>
/// Static, so it is never instantiated and holds no per-caller state; its only member is the string
/// table below. Renaming or removing a key here breaks every lookup that uses the old key, so
/// callers need to change with it.
/// </summary>
public static class LangFr
{
    public static Dictionary<string, string> Strings { get; } = new Dictionary<string, string>
    {
        // ═══════════════════════════════════════════════════
        //  RALNOVAN — THÔNG TIN CHÍNH
        // ═══════════════════════════════════════════════════
        ["Tab_Name"] = "RalnoVan",
        ["Panel_GenerateRebar"] = "Générer Armature",
        ["Panel_ModifyRebar"] = "Modifier Armature",
        ["Panel_RebarVisibility"] = "Visibilité Armature",
        ["Panel_RebarAnalysis"] = "Analyse Armature",
        ["Panel_AboutLicense"] = "À propos/Licence",

        ["Btn_FootingRebar"] = "Armature\nSemelle",
        ["Btn_ComplexFooting"] = "Semelle\nComplexe",
        ["Btn_ColumnRebar"] = "Armature\nPoteau",
        ["Btn_BeamRebar"] = "Armature\nPoutre",
        ["Btn_SlabRebar"] = "Armature\nDalle",
        ["Btn_WallRebar"] = "Armature\nMur",
        ["Btn_EndWallRebar"] = "Mur\nExtrémité",
        ["Btn_CornerWallRebar"] = "Mur\nAngle",
        ["Btn_CrankLap"] = "Recouvrement\nCoudé",
        ["Btn_PointLap"] = "Recouvrement\nPonctuel",
        ["Btn_PinRebar"] = "Fixer\nArmature",
        ["Btn_SplitRebar"] = "Diviser\nArmature",
        ["Btn_RebarColor"] = "Couleur\nArmature",
        ["Btn_ShowHide3D"] = "Afficher/Masquer\nArmature 3D",
        ["Btn_ShowHide"] = "Afficher/Masquer\nArmature",
        ["Btn_CutRebar"] = "Couper\nArmature",
        ["Btn_RatioRebar"] = "Ratio\nArmature",
        ["Btn_RebarWeight"] = "Poids\nArmature",
        ["Btn_About"] = "À propos\nRalnoVan",
        ["Btn_Validate"] = "Valider\nLicence",
        ["Btn_BorePileRebar"] = "Pieu Foré\nArmature",
        ["Btn_RoundColumnRebar"] = "Colonne Ronde\nArmature",
        ["Btn_CurveBeamRebar"] = "Poutre Courbe\nArmature",
        ["Btn_QuickRebar"] = "Armature\nRapide",
        ["Btn_RecPinRebar"] = "Pin Rec\nArmature",
        ["Btn_FootingView"] = "Vue\nSemelle",
        ["Btn_BeamView"] = "Vue\nPoutre",
        ["Btn_ColumnView"] = "Vue\nColonne",
        ["Btn_BeamTypical"] = "Typique\nPoutre",
        ["Btn_ColumnTypical"] = "Typique\nColonne",
        ["Btn_RColumnTypical"] = "Typique\nCol. Ronde",
        ["Btn_RebarSelection"] = "Sélection\nArmature",
        ["Btn_BBS"] = "BBS",
        ["Btn_LoadRebar"] = "Charger\nArmature",

        ["Panel_ViewGenerator"] = "Générateur de Vues",
        ["Panel_TypicalGenerator"] = "Générateur Typique",

        // ═══════════════════════════════════════════════════
        //  FORM: GÉNÉRATEUR D'ARMATURE DE SEMELLE
        // ═══════════════════════════════════════════════════
        ["Footing_Title"] = "Générateur d'Armature de Semelle",
        ["Footing_GeneralSettings"] = "Paramètres Généraux",
        ["Footing_TopMm"] = "Dessus (mm)",
        ["Footing_SideMm"] = "Côté (mm)",
        ["Footing_BottomMm"] = "Dessous (mm)",
        ["Footing_Partition"] = "Partition :",
        ["Footing_TabTopLayer"] = "Nappe Supérieure",
        ["Footing_TabBottomLayer"] = "Nappe Inférieure",
        ["Footing_TabSideRebar"] = "Armature Latérale",
        ["Footing_TabColumnRebar"] = "Armature Poteau",
        ["Footing_EnableTopLayer"] = "Activer Nappe Supérieure",
        ["Footing_EnableBottomLayer"] = "Activer Nappe Inférieure",
        ["Footing_EnableSideRebar"] = "Activer Armature Latérale",
        ["Footing_EnableColumnRebar"] = "Activer Armature Poteau",
        ["Footing_BarDiameter"] = "Diamètre de Barre :",
        ["Footing_Shape"] = "Forme :",
        ["Footing_SpacingMm"] = "Espacement (mm) :",
        ["Footing_CustomLeg"] = "Patte Personnalisée (mm) :",
        ["Footing_NumberOfBars"] = "Nombre de Barres :",
        ["Footing_CoverMm"] = "Enrobage (mm) :",
        ["Footing_MainBarDia"] = "Diamètre Barre Principale :",
        ["Footing_TotalBars"] = "Total de Barres :",
        ["Footing_StirrupDia"] = "Diamètre Cadre :",
        ["Footing_StirrupSpc"] = "Espacement Cadre (mm) :",
        ["Btn_Generate"] = "Générer",
        ["Btn_Cancel"] = "Annuler",
        ["Stirrup_Spacing"] = "Espacement :",
        ["Stirrup_BothSides"] = "Deux côtés",
        ["Stirrup_Hint"] = "Format : nb@espacement(m), R@espacement(m)",
        ["Stirrup_Example"] = "Ex : 4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20",
        ["Sel_Footings"] = "Sélectionnez les semelles, puis cliquez sur Terminer",
        ["Tx_FootingRebar"] = "RalnoVan : Générer Armature de Semelle",

        // ═══════════════════════════════════════════════════
        //  FORM: SEMELLE COMPLEXE
        // ═══════════════════════════════════════════════════
        ["CxFooting_Title"] = "Générateur d'Armature de Semelle Complexe",
        ["Sel_CxFootings"] = "Sélectionnez les semelles complexes, puis cliquez sur Terminer",
        ["Tx_CxFootingRebar"] = "RalnoVan : Générer Armature de Semelle Complexe",

        // ═══════════════════════════════════════════════════
        //  FORM: ARMATURE DE POTEAU
        // ═══════════════════════════════════════════════════
        ["ColRebar_Title"] = "Générateur d'Armature de Poteau",
        ["ColRebar_Partition"] = "Partition :",
        ["ColRebar_Cover"] = "Enrobage (mm) :",
        ["ColRebar_TabMainBars"] = "Barres Principales",
        ["ColRebar_BarType"] = "Type de Barre :",
        ["ColRebar_Shape"] = "Forme :",
        ["ColRebar_NumBars"] = "Nombre de Barres :",
        ["ColRebar_TabStirrups"] = "Cadres",
        ["ColRebar_SupportSpacing"] = "Espacement Appui (mm) :",
        ["ColRebar_MidSpacing"] = "Espacement Central (mm) :",
        ["ColRebar_TabEnding"] = "Terminaison",
        ["ColRebar_IsTopColumn"] = "Poteau Supérieur / Toiture",
        ["ColRebar_Description"] = "Description :",
        ["ColRebar_DescSplice"] = "Prolonge les barres pour recouvrement (40× Dia).",
        ["ColRebar_DescTop"] = "Génère un crochet à 90° dans le béton.",
        ["Sel_Columns"] = "Sélectionnez les poteaux, puis cliquez sur Terminer",
        ["Tx_ColumnRebar"] = "RalnoVan : Générer Armature de Poteau",

        // ═══════════════════════════════════════════════════
        //  FORM: ARMATURE DE POUTRE
        // ═══════════════════════════════════════════════════
        ["Beam_Title"] = "Générateur d'Armature de Poutre",
        ["Beam_GeneralSettings"] = "Paramètres Généraux",
        ["Beam_Partition"] = "Partition :",
        ["Beam_Cover"] = "Enrobage (mm) :",
        ["Beam_TabTopBars"] = "Barres Supérieures",
        ["Beam_TabBotBars"] = "Barres Inférieures",
        ["Beam_TabStirrups"] = "Cadres",
        ["Beam_TopMain"] = "Barres Principales Sup (U-Shape)",
        ["Beam_TopAdd"] = "Additionnel Sup (Appuis)",
        ["Beam_BotMain"] = "Barres Principales Inf (U-Shape)",
        ["Beam_BotAdd"] = "Additionnel Inf (Mi-Travée)",
        ["Beam_StirrupConfig"] = "Configuration des Cadres",
        ["Beam_Diameter"] = "Diamètre :",
        ["Beam_Shape"] = "Forme :",
        ["Beam_Count"] = "Nombre :",
        ["Beam_SupSpacing"] = "Espacement (Appui) mm :",
        ["Beam_MidSpacing"] = "Espacement (Milieu) mm :",
        ["Beam_ZonesInfo"] = "Zones : Appui (L/4) - Milieu (L/2) - Appui (L/4)",
        ["Sel_Beams"] = "Sélectionnez les poutres, puis cliquez sur Terminer",
        ["Tx_BeamRebar"] = "RalnoVan : Générer Armature de Poutre",

        // ═══════════════════════════════════════════════════
        //  FORM: ARMATURE DE DALLE
        // ═══════════════════════════════════════════════════
        ["Slab_Title"] = "Générateur d'Armature de Dalle",
        ["Slab_CoverSection"] = "A. Enrobage Béton (mm)",
        ["Slab_CoverValue"] = "Valeur Enrobage :",
        ["Slab_TabTopLayer"] = "Nappe Supérieure (Mat)",
        ["Slab_TabBotLayer"] = "Nappe Inférieure (Mat)",
        ["Slab_EnableTop"] = "Activer Nappe Supérieure",
        ["Slab_EnableBot"] = "Activer Nappe Inférieure",
        ["Slab_Diameter"] = "Diamètre :",
        ["Slab_Shape"] = "Forme :",
        ["Slab_Spacing"] = "Espacement (mm) :",
        ["Slab_Note"] = "* Inclut les directions X et Y.",
        ["Sel_Slabs"] = "Sélectionnez les dalles, puis cliquez sur Terminer",
        ["Tx_SlabRebar"] = "RalnoVan : Générer Armature de Dalle",

        // ═══════════════════════════════════════════════════
        //  FORM: ARMATURE DE MUR
        // ═══════════════════════════════════════════════════
        ["Wall_Title"] = "Générateur d'Armature de Mur",
        ["Wall_GeneralSettings"] = "Section 1 – Paramètres Généraux",
        ["Wall_Partition"] = "Partition :",
        ["Wall_Cover"] = "Enrobage (mm) :",
        ["Wall_Layers"] = "Couches",
        ["Wall_1Layer"] = "1 Couche (Centre)",
        ["Wall_2Layers"] = "2 Couches (Faces)",
        ["Wall_RebarDetails"] = "Section 2 – Détails d'Armature",
        ["Wall_Diameter"] = "Diamètre :",
        ["Wall_Shape"] = "Forme :",
        ["Wall_Spacing"] = "Espacement (mm) :",
        ["Sel_Walls"] = "Sélectionnez les murs, puis cliquez sur Terminer",
        ["Tx_WallRebar"] = "RalnoVan : Générer Armature de Mur",

        // ═══════════════════════════════════════════════════
        //  FORM: ARMATURE D'EXTRÉMITÉ/ANGLE DE MUR
        // ═══════════════════════════════════════════════════
        ["EndWall_Title"] = "Configuration d'Armature d'Extrémité de Mur",
        ["EndWall_RebarType"] = "Type de Barre :",
        ["EndWall_RebarShape"] = "Forme de Barre :",
        ["EndWall_Partition"] = "Partition :",
        ["EndWall_Cover"] = "Enrobage (mm) :",
        ["EndWall_Spacing"] = "Espacement (mm) :",
        ["EndWall_BendLength"] = "Longueur de Pliage (mm) :",
        ["EndWall_Auto40D"] = "Auto (40D)",
        ["EndWall_CreationMode"] = "Mode de Création :",
        ["EndWall_BothSides"] = "Deux Côtés",
        ["EndWall_OneSide"] = "Un Côté (Sélectionner)",
        ["EndWall_BtnCreate"] = "Créer",
        ["Sel_EndWalls"] = "Sélectionnez les murs pour armature d'extrémité, puis cliquez sur Terminer",
        ["Tx_EndWallRebar"] = "RalnoVan : Générer Armature d'Extrémité de Mur",

        ["CornerWall_Title"] = "Configuration d'Armature d'Angle de Mur",
        ["CornerWall_RebarType"] = "Type de Barre :",
        ["CornerWall_Partition"] = "Partition :",
        ["CornerWall_Cover"] = "Enrobage (mm) :",
        ["CornerWall_Spacing"] = "Espacement (mm) :",
        ["CornerWall_LegLength"] = "Longueur de Patte (mm) :",
        ["CornerWall_Auto40D"] = "Auto (40D)",
        ["CornerWall_BtnCreate"] = "Créer",
        ["CornerWall_Need2Walls"] = "Veuillez sélectionner exactement 2 murs formant un angle.",
        ["Sel_CornerWalls"] = "Sélectionnez 2 murs formant un angle",
        ["Tx_CornerWallRebar"] = "RalnoVan : Générer Armature d'Angle de Mur",

        // ═══════════════════════════════════════════════════
        //  FORM: RECOUVREMENT COUDÉ
        // ═══════════════════════════════════════════════════
        ["CrankLap_Title"] = "Configuration de Recouvrement Coudé",
        ["CrankLap_LapLength"] = "Longueur de Recouvrement (× diamètre) :",
        ["CrankLap_CrankSlope"] = "Pente du Coude (1:N) :",
        ["CrankLap_BtnCreate"] = "Créer",
        ["CrankLap_BtnCancel"] = "Annuler",
        ["CrankLap_SelBars"] = "Sélectionnez les barres pour recouvrement, puis cliquez sur Terminer",
        ["CrankLap_SelBottom"] = "Sélectionnez la barre INFÉRIEURE",
        ["CrankLap_SelTop"] = "Sélectionnez la barre SUPÉRIEURE",
        ["CrankLap_InvalidSelection"] = "Sélection de barre invalide. Veuillez sélectionner des barres valides.",
        ["Tx_CrankLap"] = "RalnoVan : Recouvrement Coudé",

        // ═══════════════════════════════════════════════════
        //  FORM: ARMATURE PIN
        // ═══════════════════════════════════════════════════
        ["PinRebar_Title"] = "Créer Armature Pin",
        ["PinRebar_BarDiameter"] = "Diamètre de Barre :",
        ["PinRebar_RebarShape"] = "Forme de Barre :",
        ["PinRebar_Spacing"] = "Espacement (mm) :",
        ["PinRebar_BtnCreate"] = "Créer",
        ["PinRebar_BtnCancel"] = "Annuler",
        ["PinRebar_SelFirst"] = "Sélectionnez la PREMIÈRE barre",
        ["PinRebar_SelSecond"] = "Sélectionnez la DEUXIÈME barre",
        ["Tx_PinRebar"] = "RalnoVan : Armature Pin",

        // ═══════════════════════════════════════════════════
        //  FORM: DIVISER L'ARMATURE
        // ═══════════════════════════════════════════════════
        ["SplitRebar_SelRebar"] = "Sélectionnez l'armature à diviser",
        ["SplitRebar_PickPoint"] = "Sélectionnez le point de coupe",
        ["SplitRebar_NeedMultiple"] = "L'armature doit avoir plus de 2 barres pour diviser.",
        ["SplitRebar_Failed"] = "Impossible de diviser l'armature.",
        ["Tx_SplitRebar"] = "RalnoVan : Diviser Armature",

        // ═══════════════════════════════════════════════════
        //  FORM: COULEUR D'ARMATURE
        // ═══════════════════════════════════════════════════
        ["RebarColor_Title"] = "Couleur d'Armature par Diamètre",
        ["RebarColor_Partition"] = "Sélectionner Partition :",
        ["RebarColor_ColDiameter"] = "Nom du Diamètre",
        ["RebarColor_ColColor"] = "Couleur",
        ["RebarColor_Hint"] = "* Double-cliquez sur une ligne pour définir la couleur.",
        ["RebarColor_BtnRandom"] = "Couleur Aléatoire",
        ["RebarColor_BtnReset"] = "Réinitialiser",
        ["RebarColor_BtnApply"] = "Appliquer",
        ["RebarColor_BtnClose"] = "Fermer",
        ["Tx_RebarColor"] = "RalnoVan : Couleur d'Armature",
        ["Tx_ShowHide3D"] = "RalnoVan : Afficher/Masquer Armature 3D",
        ["Tx_ShowHideRebar"] = "RalnoVan : Afficher/Masquer Armature",

        // ═══════════════════════════════════════════════════
        //  FORM: COUPER L'ARMATURE
        // ═══════════════════════════════════════════════════
        ["CutRebar_SelectPrompt"] = "Sélectionnez les éléments d'armature, puis cliquez sur Terminer",
        ["CutRebar_NoRebar"] = "Aucune armature trouvée dans la sélection.",
        ["CutRebar_Title"] = "Coupe Économique d'Armature (Stock 12m + Recouvrement Auto)",
        ["CutRebar_Header"] = "Rapport d'Optimisation et de Coupe d'Armature",
        ["CutRebar_BtnCopy"] = "Copier dans le Presse-papiers",
        ["CutRebar_BtnClose"] = "Fermer",
        ["CutRebar_CopiedMsg"] = "Rapport copié dans le presse-papiers.",
        ["CutRebar_TabPatterns"] = "Patrons de Coupe",
        ["CutRebar_TabStock"] = "Stock Total Nécessaire",
        ["CutRebar_TabWaste"] = "Analyse des Déchets",
        ["CutRebar_TabInput"] = "Données d'Entrée",
        ["CutRebar_ColRebarType"] = "Type d'Armature",
        ["CutRebar_ColPatternId"] = "ID Patron",
        ["CutRebar_ColQtyBars"] = "Qté (Barres)",
        ["CutRebar_ColCuttingPattern"] = "Patron de Coupe (m)",
        ["CutRebar_ColUsed"] = "Utilisé (m)",
        ["CutRebar_ColWaste"] = "Déchet (m)",
        ["CutRebar_ColEfficiency"] = "Efficacité",
        ["CutRebar_ColDiameter"] = "Diamètre (mm)",
        ["CutRebar_ColTotalBars"] = "Total Barres 12m Nécessaires",
        ["CutRebar_ColTotalWaste"] = "Déchet Total (m)",
        ["CutRebar_ColWastePct"] = "Déchet %",
        ["CutRebar_ColType"] = "Type",
        ["CutRebar_ColOrigLen"] = "Longueur Originale (m)",
        ["CutRebar_ColQty"] = "Qté",
        ["Tx_CutRebar"] = "RalnoVan : Coupe d'Armature",

        // ═══════════════════════════════════════════════════
        //  FORM: CALCULATEUR DE RATIO D'ARMATURE
        // ═══════════════════════════════════════════════════
        ["RatioRebar_SelectPrompt"] = "Sélectionnez les éléments structurels et l'armature, puis cliquez sur Terminer",
        ["RatioRebar_NoData"] = "Aucune donnée structurelle ou d'armature trouvée.",
        ["RatioRebar_Title"] = "Calculateur de Ratio d'Armature",
        ["RatioRebar_Header"] = "Rapport de Ratio d'Armature Structurelle",
        ["RatioRebar_LblVolume"] = "Volume Total de Béton :",
        ["RatioRebar_LblMass"] = "Masse Totale d'Armature :",
        ["RatioRebar_LblRatio"] = "RATIO D'ARMATURE :",
        ["RatioRebar_LblDetail"] = "Liste Détaillée des Éléments",
        ["RatioRebar_BtnClose"] = "Fermer",
        ["RatioRebar_ColCategory"] = "Catégorie",
        ["RatioRebar_ColTypeName"] = "Type / Nom",
        ["RatioRebar_ColValue"] = "Valeur",
        ["RatioRebar_ColUnit"] = "Unité",
        ["RatioRebar_CatRebar"] = "Armature",
        ["Tx_RatioRebar"] = "RalnoVan : Ratio d'Armature",

        // ═══════════════════════════════════════════════════
        //  FORM: CALCULATEUR DE POIDS D'ARMATURE
        // ═══════════════════════════════════════════════════
        ["RebarWeight_SelectPrompt"] = "Sélectionnez les éléments d'armature, puis cliquez sur Terminer",
        ["RebarWeight_Title"] = "Calculateur de Poids d'Armature",
        ["RebarWeight_Header"] = "Poids Total de l'Armature",
        ["RebarWeight_LblWeightKg"] = "Poids Total (kg)",
        ["RebarWeight_BtnAdd"] = "+ Ajouter Sélection",
        ["RebarWeight_BtnReSelect"] = "Resélectionner",
        ["RebarWeight_BtnCopy"] = "Copier le Résultat dans le Presse-papiers",
        ["RebarWeight_BtnClose"] = "Fermer",
        ["RebarWeight_CopiedMsg"] = "Résultat copié dans le presse-papiers.",
        ["Tx_RebarWeight"] = "RalnoVan : Poids d'Armature",

        // ═══════════════════════════════════════════════════
        //  ARMATURE RAPIDE
        // ═══════════════════════════════════════════════════
        ["QuickRebar_SelHost"] = "Sélectionnez l'élément structurel hôte",
        ["QuickRebar_PickStart"] = "Sélectionnez le point de départ",
        ["QuickRebar_PickEnd"] = "Sélectionnez le point d'arrivée",
        ["Tx_QuickRebar"] = "RalnoVan : Armature Rapide",

        // ═══════════════════════════════════════════════════
        //  FORM: RECOUVREMENT PONCTUEL
        // ═══════════════════════════════════════════════════
        ["PointLap_Title"] = "Recouvrement Ponctuel",
        ["PointLap_BarType"] = "Type de Barre :",
        ["PointLap_LapMultiplier"] = "Longueur de Recouvrement (× Dia) :",
        ["PointLap_Offset"] = "Décalage (mm) :",
        ["PointLap_BtnCreate"] = "Créer",
        ["PointLap_BtnCancel"] = "Annuler",
        ["PointLap_SelRebar"] = "Sélectionnez l'armature à raccorder",
        ["PointLap_PickPoint"] = "Sélectionnez le point de recouvrement",
        ["Tx_PointLap"] = "RalnoVan : Recouvrement Ponctuel",

        // ═══════════════════════════════════════════════════
        //  FORM: ÉPINGLES RECTANGULAIRES
        // ═══════════════════════════════════════════════════
        ["RecPin_Title"] = "Épingles Rectangulaires",
        ["RecPin_BarType"] = "Type de Barre :",
        ["RecPin_Shape"] = "Forme :",
        ["RecPin_Spacing"] = "Espacement (mm) :",
        ["RecPin_BtnCreate"] = "Créer",
        ["RecPin_BtnCancel"] = "Annuler",
        ["RecPin_SelBars"] = "Sélectionnez les barres pour épingles rectangulaires, puis Terminer",
        ["Tx_RecPinRebar"] = "RalnoVan : Épingles Rectangulaires",

        // ═══════════════════════════════════════════════════
        //  FORM: NOMENCLATURE DE FERRAILLAGE (BBS)
        // ═══════════════════════════════════════════════════
        ["BBS_Title"] = "Nomenclature de Ferraillage",
        ["BBS_Header"] = "Nomenclature de Ferraillage",
        ["BBS_SelectPrompt"] = "Sélectionnez les armatures pour la nomenclature, puis Terminer (ou Échap pour tout)",
        ["BBS_NoRebar"] = "Aucune armature trouvée.",
        ["BBS_LblTotalWeight"] = "Poids Total : ",
        ["BBS_LblTotalBars"] = "    Total Barres : ",
        ["BBS_BtnCopy"] = "Copier dans le Presse-papiers",
        ["BBS_BtnClose"] = "Fermer",
        ["BBS_CopiedMsg"] = "Rapport copié dans le presse-papiers.",

        // ═══════════════════════════════════════════════════
        //  FORM: FILTRE DE SÉLECTION D'ARMATURE
        // ═══════════════════════════════════════════════════
        ["RebarSel_Title"] = "Filtre de Sélection d'Armature",
        ["RebarSel_Header"] = "Filtrer les Armatures dans la Vue Active",
        ["RebarSel_BarTypes"] = "Types de Barres :",
        ["RebarSel_Diameters"] = "Diamètres :",
        ["RebarSel_Partitions"] = "Partitions :",
        ["RebarSel_HostCats"] = "Catégories Hôtes :",
        ["RebarSel_BtnSelect"] = "Sélectionner",
        ["RebarSel_BtnCancel"] = "Annuler",
        ["RebarSel_NoRebar"] = "Aucune armature trouvée dans la vue active.",
        ["RebarSel_NoMatch"] = "Aucune armature ne correspond aux critères de filtre.",
        ["RebarSel_Selected"] = "{0} éléments d'armature sélectionnés.",

        // ═══════════════════════════════════════════════════
        //  FORM: CHARGER ARMATURE
        // ═══════════════════════════════════════════════════
        ["LoadRebar_Title"] = "Charger Armature depuis un Fichier",
        ["LoadRebar_Header"] = "Charger les Positions d'Armature depuis CSV/JSON",
        ["LoadRebar_Browse"] = "Parcourir...",
        ["LoadRebar_FileTitle"] = "Sélectionner le Fichier de Données d'Armature",
        ["LoadRebar_BtnLoad"] = "Charger et Placer",
        ["LoadRebar_BtnCancel"] = "Annuler",
        ["LoadRebar_PickHost"] = "Sélectionnez l'élément hôte pour l'armature",
        ["LoadRebar_Result"] = "{0} sur {1} armatures placées avec succès.",
        ["Tx_LoadRebar"] = "RalnoVan : Charger Armature",

        // ═══════════════════════════════════════════════════
        //  FORM: GÉNÉRATEUR DE VUES
        // ═══════════════════════════════════════════════════
        ["View_FootingTitle"] = "Générateur de Vues de Semelle",
        ["View_FootingHeader"] = "Générer les Sections de Semelle",
        ["View_BeamTitle"] = "Générateur de Vues de Poutre",
        ["View_BeamHeader"] = "Générer les Sections de Poutre",
        ["View_ColumnTitle"] = "Générateur de Vues de Poteau",
        ["View_ColumnHeader"] = "Générer les Sections de Poteau",
        ["View_LongSection"] = "Section Longitudinale",
        ["View_CrossSection"] = "Section Transversale",
        ["View_PlanSection"] = "Section en Plan",
        ["View_Offset"] = "Marge (mm) :",
        ["View_SelFootings"] = "Sélectionnez les semelles, puis cliquez sur Terminer",
        ["View_SelBeams"] = "Sélectionnez les poutres, puis cliquez sur Terminer",
        ["View_SelColumns"] = "Sélectionnez les poteaux, puis cliquez sur Terminer",
        ["View_Created"] = "{0} vues de section créées.",
        ["Tx_FootingView"] = "RalnoVan : Vue de Semelle",
        ["Tx_BeamView"] = "RalnoVan : Vue de Poutre",
        ["Tx_ColumnView"] = "RalnoVan : Vue de Poteau",

        // ═══════════════════════════════════════════════════
        //  FORM: GÉNÉRATEUR TYPIQUE
        // ═══════════════════════════════════════════════════
        ["Typical_BeamTitle"] = "Détail Type de Poutre",
        ["Typical_BeamHeader"] = "Section Transversale Type de Poutre",
        ["Typical_ColumnTitle"] = "Détail Type de Poteau",
        ["Typical_ColumnHeader"] = "Section Transversale Type de Poteau",
        ["Typical_RColumnTitle"] = "Détail Type de Poteau Circulaire",
        ["Typical_RColumnHeader"] = "Section Type de Poteau Circulaire",
        ["Typical_Width"] = "Largeur (mm) :",
        ["Typical_Height"] = "Hauteur (mm) :",
        ["Typical_Depth"] = "Profondeur (mm) :",
        ["Typical_Diameter"] = "Diamètre (mm) :",
        ["Typical_TopBars"] = "Barres Supérieures :",
        ["Typical_BotBars"] = "Barres Inférieures :",
        ["Typical_TotalBars"] = "Total Barres :",
        ["Typical_StirrupSpacing"] = "Espacement des Cadres (mm) :",
        ["Typical_Cover"] = "Enrobage (mm) :",
        ["Tx_BeamTypical"] = "RalnoVan : Type de Poutre",
        ["Tx_ColumnTypical"] = "RalnoVan : Type de Poteau",
        ["Tx_RColumnTypical"] = "RalnoVan : Type de Poteau Circulaire",

        // ═══════════════════════════════════════════════════
        //  FORM: À PROPOS
        // ═══════════════════════════════════════════════════
        ["About_Title"] = "À Propos de RalnoVan",
        ["About_Version"] = "Version :",
        ["About_Description"] = "Plugin professionnel d'automatisation de ferraillage pour Revit.",
        ["About_Company"] = "Entreprise :",
        ["About_Platform"] = "Plateforme :",
        ["About_Framework"] = "Framework :",
        ["About_Copyright"] = "© 2025 Evvilin. Tous droits réservés.",
        ["About_Close"] = "Fermer",

        // ═══════════════════════════════════════════════════
        //  FORM: VALIDATION DE LICENCE
        // ═══════════════════════════════════════════════════
        ["License_Title"] = "Valider la Licence",
        ["License_Key"] = "Clé de Licence :",
        ["License_Validate"] = "Valider",
        ["License_Close"] = "Fermer",
        ["License_StatusValid"] = "La licence est VALIDE.",
        ["License_StatusInvalid"] = "Clé de licence invalide.",
        ["License_StatusEmpty"] = "Veuillez saisir une clé de licence."
    };
}
