/*
 * Maps fixed text keys to the Italian text shown in the ribbon, the dialogs, the selection
 * prompts, the transaction names and the result messages. All of the table is held in one static
 * dictionary, which is built once when the type is first used. Keys are grouped by prefix: Panel_
 * and Btn_ for the ribbon, a prefix for each dialog (such as Footing_, Beam_ or CutRebar_), Sel_
 * for selection prompts and Tx_ for transaction names. Code elsewhere reads a value by passing the
 * same key string, so a key must match exactly under the default case-sensitive, ordinal
 * comparison.
 */
using System.Collections.Generic;

namespace RalnoVan.Localization;

/// <summary>
/// Italian language string table.
/// </summary>
public static class LangIt
{
    /// <summary>
    /// The dictionary is filled with index initializers, so a repeated key would quietly replace
    /// the earlier entry instead of throwing. The property has no setter, but the dictionary it
    /// returns can still be changed, and one shared instance is used by every caller. Reading a
    /// missing key through the indexer throws KeyNotFoundException, while TryGetValue returns false
    /// instead. Values are used exactly as written. A "\n" splits a ribbon label over two lines,
    /// "{0}" and "{1}" are composite-format placeholders that need arguments, and leading or
    /// trailing spaces in BBS_LblTotalWeight and BBS_LblTotalBars space out concatenated text.
    /// </summary>
    public static Dictionary<string, string> Strings { get; } = new Dictionary<string, string>
    {
        // ═══════════════════════════════════════════════════
        //  Ribbon
        // ═══════════════════════════════════════════════════
        ["Tab_Name"] = "RalnoVan",
        ["Panel_GenerateRebar"] = "Genera Armatura",
        ["Panel_ModifyRebar"] = "Modifica Armatura",
        ["Panel_RebarVisibility"] = "Visibilità Armatura",
        ["Panel_RebarAnalysis"] = "Analisi Armatura",
        ["Panel_AboutLicense"] = "Info/Licenza",

        // Ribbon Buttons
        ["Btn_FootingRebar"] = "Armatura\nPlinto",
        ["Btn_ComplexFooting"] = "Plinto\nComplesso",
        ["Btn_ColumnRebar"] = "Armatura\nPilastro",
        ["Btn_BeamRebar"] = "Armatura\nTrave",
        ["Btn_SlabRebar"] = "Armatura\nSolaio",
        ["Btn_WallRebar"] = "Armatura\nParete",
        ["Btn_EndWallRebar"] = "Parete\nEstremità",
        ["Btn_CornerWallRebar"] = "Parete\nAngolo",
        ["Btn_CrankLap"] = "Sovrapposizione\nPiegata",
        ["Btn_PointLap"] = "Sovrapposizione\nPuntuale",
        ["Btn_PinRebar"] = "Fissa\nArmatura",
        ["Btn_SplitRebar"] = "Dividi\nArmatura",
        ["Btn_RebarColor"] = "Colore\nArmatura",
        ["Btn_ShowHide3D"] = "Mostra/Nascondi\nArmatura 3D",
        ["Btn_ShowHide"] = "Mostra/Nascondi\nArmatura",
        ["Btn_CutRebar"] = "Taglia\nArmatura",
        ["Btn_RatioRebar"] = "Rapporto\nArmatura",
        ["Btn_RebarWeight"] = "Peso\nArmatura",
        ["Btn_About"] = "Info\nRalnoVan",
        ["Btn_Validate"] = "Valida\nLicenza",
        ["Btn_BorePileRebar"] = "Palo Trivellato\nArmatura",
        ["Btn_RoundColumnRebar"] = "Pilastro Circ.\nArmatura",
        ["Btn_CurveBeamRebar"] = "Trave Curva\nArmatura",
        ["Btn_QuickRebar"] = "Armatura\nRapida",
        ["Btn_RecPinRebar"] = "Staffa Rett.\nArmatura",
        ["Btn_FootingView"] = "Vista\nPlinto",
        ["Btn_BeamView"] = "Vista\nTrave",
        ["Btn_ColumnView"] = "Vista\nPilastro",
        ["Btn_BeamTypical"] = "Tipico\nTrave",
        ["Btn_ColumnTypical"] = "Tipico\nPilastro",
        ["Btn_RColumnTypical"] = "Tipico\nPil. Circ.",
        ["Btn_RebarSelection"] = "Selezione\nArmatura",
        ["Btn_BBS"] = "BBS",
        ["Btn_LoadRebar"] = "Carica\nArmatura",
        ["Panel_ViewGenerator"] = "Generatore Viste",
        ["Panel_TypicalGenerator"] = "Generatore Tipico",

        // ═══════════════════════════════════════════════════
        //  Footing Rebar Dialog Controls
        // ═══════════════════════════════════════════════════
        // Window
        ["Footing_Title"] = "Generatore Armatura Plinto",

        // Section 1
        ["Footing_GeneralSettings"] = "Impostazioni Generali",
        ["Footing_TopMm"] = "Superiore (mm)",
        ["Footing_SideMm"] = "Laterale (mm)",
        ["Footing_BottomMm"] = "Inferiore (mm)",
        ["Footing_Partition"] = "Partizione:",

        // TabItems
        ["Footing_TabTopLayer"] = "Strato Superiore",
        ["Footing_TabBottomLayer"] = "Strato Inferiore",
        ["Footing_TabSideRebar"] = "Armatura Laterale",
        ["Footing_TabColumnRebar"] = "Armatura Pilastro",

        // Enable checkboxes
        ["Footing_EnableTopLayer"] = "Abilita Strato Superiore",
        ["Footing_EnableBottomLayer"] = "Abilita Strato Inferiore",
        ["Footing_EnableSideRebar"] = "Abilita Armatura Laterale",
        ["Footing_EnableColumnRebar"] = "Abilita Armatura Pilastro",

        // Shared rebar fields
        ["Footing_BarDiameter"] = "Diametro Barra:",
        ["Footing_Shape"] = "Forma:",

        // Layer fields
        ["Footing_SpacingMm"] = "Passo (mm):",
        ["Footing_CustomLeg"] = "Gamba Personalizzata (mm):",

        // Side fields
        ["Footing_NumberOfBars"] = "Numero di Barre:",
        ["Footing_CoverMm"] = "Copriferro (mm):",

        // Pillar fields
        ["Footing_MainBarDia"] = "Diametro Barra Principale:",
        ["Footing_TotalBars"] = "Totale Barre:",
        ["Footing_StirrupDia"] = "Diametro Staffa:",
        ["Footing_StirrupSpc"] = "Passo Staffa (mm):",

        // Buttons
        ["Btn_Generate"] = "Genera",
        ["Btn_Cancel"] = "Annulla",

        // Stirrup combo
        ["Stirrup_Spacing"] = "Spaziatura:",
        ["Stirrup_BothSides"] = "Entrambi i lati",
        ["Stirrup_Hint"] = "Formato: n@spaziatura(m), R@spaziatura(m)",
        ["Stirrup_Example"] = "Es: 4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20",

        // Selection prompts
        ["Sel_Footings"] = "Selezionare i plinti, poi cliccare su Fine",
        ["Tx_FootingRebar"] = "RalnoVan: Genera Armatura Plinto",

        // Complex Footing (CxFooting)
        ["CxFooting_Title"] = "Generatore Armatura Plinto Complesso",
        ["Sel_CxFootings"] = "Selezionare i plinti complessi, poi cliccare su Fine",
        ["Tx_CxFootingRebar"] = "RalnoVan: Genera Armatura Plinto Complesso",

        // ═══════════════════════════════════════════════════
        //  Column Rebar Dialog (Pilastro)
        // ═══════════════════════════════════════════════════
        ["ColRebar_Title"] = "Generatore Armatura Pilastro",
        ["ColRebar_Partition"] = "Partizione:",
        ["ColRebar_Cover"] = "Copriferro (mm):",
        ["ColRebar_TabMainBars"] = "Barre Principali",
        ["ColRebar_BarType"] = "Tipo di Barra:",
        ["ColRebar_Shape"] = "Forma:",
        ["ColRebar_NumBars"] = "N. di Barre:",
        ["ColRebar_TabStirrups"] = "Staffe",
        ["ColRebar_SupportSpacing"] = "Passo Appoggio (mm):",
        ["ColRebar_MidSpacing"] = "Passo Centrale (mm):",
        ["ColRebar_TabEnding"] = "Terminazione",
        ["ColRebar_IsTopColumn"] = "Pilastro Superiore / Copertura",
        ["ColRebar_Description"] = "Descrizione:",
        ["ColRebar_DescSplice"] = "Prolunga le barre per sovrapposizione (40× Dia).",
        ["ColRebar_DescTop"] = "Genera un gancio a 90° nel calcestruzzo.",
        ["Sel_Columns"] = "Selezionare i pilastri, poi cliccare su Fine",
        ["Tx_ColumnRebar"] = "RalnoVan: Genera Armatura Pilastro",

        // ═══════════════════════════════════════════════════
        //  Beam Rebar Dialog (Trave)
        // ═══════════════════════════════════════════════════
        ["Beam_Title"] = "Generatore Armatura Trave",
        ["Beam_GeneralSettings"] = "Impostazioni Generali",
        ["Beam_Partition"] = "Partizione:",
        ["Beam_Cover"] = "Copriferro (mm):",
        ["Beam_TabTopBars"] = "Barre Superiori",
        ["Beam_TabBotBars"] = "Barre Inferiori",
        ["Beam_TabStirrups"] = "Staffe",
        ["Beam_TopMain"] = "Barre Principali Sup (U-Shape)",
        ["Beam_TopAdd"] = "Aggiuntive Sup (Appoggi)",
        ["Beam_BotMain"] = "Barre Principali Inf (U-Shape)",
        ["Beam_BotAdd"] = "Aggiuntive Inf (Mezzeria)",
        ["Beam_StirrupConfig"] = "Configurazione Staffe",
        ["Beam_Diameter"] = "Diametro:",
        ["Beam_Shape"] = "Forma:",
        ["Beam_Count"] = "Quantità:",
        ["Beam_SupSpacing"] = "Passo (Appoggio) mm:",
        ["Beam_MidSpacing"] = "Passo (Mezzeria) mm:",
        ["Beam_ZonesInfo"] = "Zone: Appoggio (L/4) - Mezzeria (L/2) - Appoggio (L/4)",
        ["Sel_Beams"] = "Selezionare le travi, poi cliccare su Fine",
        ["Tx_BeamRebar"] = "RalnoVan: Genera Armatura Trave",

        // ═══════════════════════════════════════════════════
        //  Slab Rebar Dialog (Solaio)
        // ═══════════════════════════════════════════════════
        ["Slab_Title"] = "Generatore Armatura Solaio",
        ["Slab_CoverSection"] = "A. Copriferro Calcestruzzo (mm)",
        ["Slab_CoverValue"] = "Valore Copriferro:",
        ["Slab_TabTopLayer"] = "Strato Superiore (Rete)",
        ["Slab_TabBotLayer"] = "Strato Inferiore (Rete)",
        ["Slab_EnableTop"] = "Abilita Strato Superiore",
        ["Slab_EnableBot"] = "Abilita Strato Inferiore",
        ["Slab_Diameter"] = "Diametro:",
        ["Slab_Shape"] = "Forma:",
        ["Slab_Spacing"] = "Passo (mm):",
        ["Slab_Note"] = "* Include entrambe le direzioni X e Y.",
        ["Sel_Slabs"] = "Selezionare i solai, poi cliccare su Fine",
        ["Tx_SlabRebar"] = "RalnoVan: Genera Armatura Solaio",

        // ═══════════════════════════════════════════════════
        //  Wall Rebar Dialog
        // ═══════════════════════════════════════════════════
        ["Wall_Title"] = "Generatore Armatura Parete",
        ["Wall_GeneralSettings"] = "Sezione 1 – Impostazioni Generali",
        ["Wall_Partition"] = "Partizione:",
        ["Wall_Cover"] = "Copriferro (mm):",
        ["Wall_Layers"] = "Strati",
        ["Wall_1Layer"] = "1 Strato (Centro)",
        ["Wall_2Layers"] = "2 Strati (Facce)",
        ["Wall_RebarDetails"] = "Sezione 2 – Dettagli Armatura",
        ["Wall_Diameter"] = "Diametro:",
        ["Wall_Shape"] = "Forma:",
        ["Wall_Spacing"] = "Passo (mm):",
        ["Sel_Walls"] = "Selezionare le pareti, poi cliccare su Fine",
        ["Tx_WallRebar"] = "RalnoVan: Genera Armatura Parete",

        // ═══════════════════════════════════════════════════
        //  Wall End Rebar Dialog
        // ═══════════════════════════════════════════════════
        ["EndWall_Title"] = "Configurazione Armatura Estremità Parete",
        ["EndWall_RebarType"] = "Tipo di Barra:",
        ["EndWall_RebarShape"] = "Forma della Barra:",
        ["EndWall_Partition"] = "Partizione:",
        ["EndWall_Cover"] = "Copriferro (mm):",
        ["EndWall_Spacing"] = "Passo (mm):",
        ["EndWall_BendLength"] = "Lunghezza di Piegatura (mm):",
        ["EndWall_Auto40D"] = "Auto (40D)",
        ["EndWall_CreationMode"] = "Modalità di Creazione:",
        ["EndWall_BothSides"] = "Entrambi i Lati",
        ["EndWall_OneSide"] = "Un Lato (Selezionare)",
        ["EndWall_BtnCreate"] = "Crea",
        ["Sel_EndWalls"] = "Selezionare le pareti per armatura di estremità, poi cliccare su Fine",
        ["Tx_EndWallRebar"] = "RalnoVan: Genera Armatura Estremità Parete",

        // ═══════════════════════════════════════════════════
        //  Corner Wall Rebar Dialog
        // ═══════════════════════════════════════════════════
        ["CornerWall_Title"] = "Configurazione Armatura Angolo Parete",
        ["CornerWall_RebarType"] = "Tipo di Barra:",
        ["CornerWall_Partition"] = "Partizione:",
        ["CornerWall_Cover"] = "Copriferro (mm):",
        ["CornerWall_Spacing"] = "Passo (mm):",
        ["CornerWall_LegLength"] = "Lunghezza Gamba (mm):",
        ["CornerWall_Auto40D"] = "Auto (40D)",
        ["CornerWall_BtnCreate"] = "Crea",
        ["CornerWall_Need2Walls"] = "Selezionare esattamente 2 pareti che formano un angolo.",
        ["Sel_CornerWalls"] = "Selezionare 2 pareti che formano un angolo",
        ["Tx_CornerWallRebar"] = "RalnoVan: Genera Armatura Angolo Parete",

        // ═══════════════════════════════════════════════════
        //  Crank Lap Dialog
        // ═══════════════════════════════════════════════════
        ["CrankLap_Title"] = "Configurazione Sovrapposizione Piegata",
        ["CrankLap_LapLength"] = "Lunghezza Sovrapposizione (× diametro):",
        ["CrankLap_CrankSlope"] = "Pendenza Piega (1:N):",
        ["CrankLap_BtnCreate"] = "Crea",
        ["CrankLap_BtnCancel"] = "Annulla",
        ["CrankLap_SelBars"] = "Selezionare le barre per sovrapposizione, poi cliccare su Fine",
        ["CrankLap_SelBottom"] = "Selezionare la barra INFERIORE",
        ["CrankLap_SelTop"] = "Selezionare la barra SUPERIORE",
        ["CrankLap_InvalidSelection"] = "Selezione barra non valida. Selezionare barre valide.",
        ["Tx_CrankLap"] = "RalnoVan: Sovrapposizione Piegata",

        // ═══════════════════════════════════════════════════
        //  Pin Rebar Dialog
        // ═══════════════════════════════════════════════════
        ["PinRebar_Title"] = "Crea Armatura Pin",
        ["PinRebar_BarDiameter"] = "Diametro Barra:",
        ["PinRebar_RebarShape"] = "Forma Armatura:",
        ["PinRebar_Spacing"] = "Passo (mm):",
        ["PinRebar_BtnCreate"] = "Crea",
        ["PinRebar_BtnCancel"] = "Annulla",
        ["PinRebar_SelFirst"] = "Selezionare la PRIMA barra",
        ["PinRebar_SelSecond"] = "Selezionare la SECONDA barra",
        ["Tx_PinRebar"] = "RalnoVan: Armatura Pin",

        // ═══════════════════════════════════════════════════
        //  Split Rebar
        // ═══════════════════════════════════════════════════
        ["SplitRebar_SelRebar"] = "Selezionare l'armatura da dividere",
        ["SplitRebar_PickPoint"] = "Selezionare il punto di divisione",
        ["SplitRebar_NeedMultiple"] = "L'armatura deve avere più di 2 barre per essere divisa.",
        ["SplitRebar_Failed"] = "Impossibile dividere l'armatura.",
        ["Tx_SplitRebar"] = "RalnoVan: Dividi Armatura",

        // ═══════════════════════════════════════════════════
        //  Rebar Color Dialog
        // ═══════════════════════════════════════════════════
        ["RebarColor_Title"] = "Colore Armatura per Diametro",
        ["RebarColor_Partition"] = "Seleziona Partizione:",
        ["RebarColor_ColDiameter"] = "Nome Diametro Armatura",
        ["RebarColor_ColColor"] = "Colore",
        ["RebarColor_Hint"] = "* Doppio clic su una riga per colore personalizzato.",
        ["RebarColor_BtnRandom"] = "Colore Casuale",
        ["RebarColor_BtnReset"] = "Ripristina",
        ["RebarColor_BtnApply"] = "Applica",
        ["RebarColor_BtnClose"] = "Chiudi",
        ["Tx_RebarColor"] = "RalnoVan: Colore Armatura",

        // ═══════════════════════════════════════════════════
        //  Show/Hide Rebar
        // ═══════════════════════════════════════════════════
        ["Tx_ShowHide3D"] = "RalnoVan: Mostra/Nascondi Armatura 3D",
        ["Tx_ShowHideRebar"] = "RalnoVan: Mostra/Nascondi Armatura",

        // ═══════════════════════════════════════════════════
        //  Cut Rebar Report
        // ═══════════════════════════════════════════════════
        ["CutRebar_SelectPrompt"] = "Selezionare elementi di armatura, poi cliccare su Fine",
        ["CutRebar_NoRebar"] = "Nessuna armatura trovata nella selezione.",
        ["CutRebar_Title"] = "Taglio Economico Armatura (Stock 12m + Sovrapposizione Auto)",
        ["CutRebar_Header"] = "Rapporto Ottimizzazione & Taglio Armatura",
        ["CutRebar_BtnCopy"] = "Copia negli Appunti",
        ["CutRebar_BtnClose"] = "Chiudi",
        ["CutRebar_CopiedMsg"] = "Rapporto copiato negli appunti.",
        ["CutRebar_TabPatterns"] = "Schemi di Taglio",
        ["CutRebar_TabStock"] = "Stock Totale Necessario",
        ["CutRebar_TabWaste"] = "Analisi Scarti",
        ["CutRebar_TabInput"] = "Dati di Ingresso",
        ["CutRebar_ColRebarType"] = "Tipo Armatura",
        ["CutRebar_ColPatternId"] = "ID Schema",
        ["CutRebar_ColQtyBars"] = "Qtà (Barre)",
        ["CutRebar_ColCuttingPattern"] = "Schema di Taglio (m)",
        ["CutRebar_ColUsed"] = "Utilizzato (m)",
        ["CutRebar_ColWaste"] = "Scarto (m)",
        ["CutRebar_ColEfficiency"] = "Efficienza",
        ["CutRebar_ColDiameter"] = "Diametro (mm)",
        ["CutRebar_ColTotalBars"] = "Totale Barre 12m Necessarie",
        ["CutRebar_ColTotalWaste"] = "Scarto Totale (m)",
        ["CutRebar_ColWastePct"] = "Scarto %",
        ["CutRebar_ColType"] = "Tipo",
        ["CutRebar_ColOrigLen"] = "Lunghezza Originale (m)",
        ["CutRebar_ColQty"] = "Qtà",
        ["Tx_CutRebar"] = "RalnoVan: Taglio Armatura",

        // ═══════════════════════════════════════════════════
        //  Rebar Ratio Calculator
        // ═══════════════════════════════════════════════════
        ["RatioRebar_SelectPrompt"] = "Selezionare elementi strutturali e armatura, poi cliccare su Fine",
        ["RatioRebar_NoData"] = "Nessun dato strutturale o di armatura trovato.",
        ["RatioRebar_Title"] = "Calcolatore Rapporto Armatura",
        ["RatioRebar_Header"] = "Rapporto Armatura Strutturale",
        ["RatioRebar_LblVolume"] = "Volume Totale Calcestruzzo:",
        ["RatioRebar_LblMass"] = "Massa Totale Armatura:",
        ["RatioRebar_LblRatio"] = "RAPPORTO ARMATURA:",
        ["RatioRebar_LblDetail"] = "Lista Dettagliata Elementi",
        ["RatioRebar_BtnClose"] = "Chiudi",
        ["RatioRebar_ColCategory"] = "Categoria",
        ["RatioRebar_ColTypeName"] = "Tipo / Nome",
        ["RatioRebar_ColValue"] = "Valore",
        ["RatioRebar_ColUnit"] = "Unità",
        ["RatioRebar_CatRebar"] = "Armatura",
        ["Tx_RatioRebar"] = "RalnoVan: Rapporto Armatura",

        // ═══════════════════════════════════════════════════
        //  Rebar Weight Calculator
        // ═══════════════════════════════════════════════════
        ["RebarWeight_SelectPrompt"] = "Selezionare elementi di armatura, poi cliccare su Fine",
        ["RebarWeight_Title"] = "Calcolatore Peso Armatura",
        ["RebarWeight_Header"] = "Peso Totale Armatura",
        ["RebarWeight_LblWeightKg"] = "Peso Totale (kg)",
        ["RebarWeight_BtnAdd"] = "+ Aggiungi Selezione",
        ["RebarWeight_BtnReSelect"] = "Riseleziona",
        ["RebarWeight_BtnCopy"] = "Copia Risultato negli Appunti",
        ["RebarWeight_BtnClose"] = "Chiudi",
        ["RebarWeight_CopiedMsg"] = "Risultato copiato negli appunti.",
        ["Tx_RebarWeight"] = "RalnoVan: Peso Armatura",

        // ═══════════════════════════════════════════════════
        //  Quick Rebar
        // ═══════════════════════════════════════════════════
        ["QuickRebar_SelHost"] = "Selezionare l'elemento strutturale ospite",
        ["QuickRebar_PickStart"] = "Selezionare il punto iniziale",
        ["QuickRebar_PickEnd"] = "Selezionare il punto finale",
        ["Tx_QuickRebar"] = "RalnoVan: Armatura Rapida",

        // ═══════════════════════════════════════════════════
        //  Point Lap Splice Dialog
        // ═══════════════════════════════════════════════════
        ["PointLap_Title"] = "Sovrapposizione Puntuale",
        ["PointLap_BarType"] = "Tipo di Barra:",
        ["PointLap_LapMultiplier"] = "Lunghezza Sovrapposizione (× Dia):",
        ["PointLap_Offset"] = "Offset (mm):",
        ["PointLap_BtnCreate"] = "Crea",
        ["PointLap_BtnCancel"] = "Annulla",
        ["PointLap_SelRebar"] = "Selezionare l'armatura per sovrapposizione",
        ["PointLap_PickPoint"] = "Selezionare il punto di sovrapposizione",
        ["Tx_PointLap"] = "RalnoVan: Sovrapposizione Puntuale",

        // ═══════════════════════════════════════════════════
        //  Rectangular Pin Dialog
        // ═══════════════════════════════════════════════════
        ["RecPin_Title"] = "Staffe Rettangolari",
        ["RecPin_BarType"] = "Tipo di Barra:",
        ["RecPin_Shape"] = "Forma:",
        ["RecPin_Spacing"] = "Passo (mm):",
        ["RecPin_BtnCreate"] = "Crea",
        ["RecPin_BtnCancel"] = "Annulla",
        ["RecPin_SelBars"] = "Selezionare barre per staffe rettangolari, poi cliccare su Fine",
        ["Tx_RecPinRebar"] = "RalnoVan: Staffe Rettangolari",

        // ═══════════════════════════════════════════════════
        //  BBS Report (Distinta Ferri)
        // ═══════════════════════════════════════════════════
        ["BBS_Title"] = "Distinta Ferri",
        ["BBS_Header"] = "Distinta Ferri",
        ["BBS_SelectPrompt"] = "Selezionare armatura per distinta, poi Fine (o Esc per tutto nella vista)",
        ["BBS_NoRebar"] = "Nessuna armatura trovata.",
        ["BBS_LblTotalWeight"] = "Peso Totale: ",
        ["BBS_LblTotalBars"] = "    Totale Barre: ",
        ["BBS_BtnCopy"] = "Copia negli Appunti",
        ["BBS_BtnClose"] = "Chiudi",
        ["BBS_CopiedMsg"] = "Rapporto copiato negli appunti.",

        // ═══════════════════════════════════════════════════
        //  Rebar Selection Dialog
        // ═══════════════════════════════════════════════════
        ["RebarSel_Title"] = "Filtro Selezione Armatura",
        ["RebarSel_Header"] = "Filtra Armatura nella Vista Attiva",
        ["RebarSel_BarTypes"] = "Tipi di Barra:",
        ["RebarSel_Diameters"] = "Diametri:",
        ["RebarSel_Partitions"] = "Partizioni:",
        ["RebarSel_HostCats"] = "Categorie Ospite:",
        ["RebarSel_BtnSelect"] = "Seleziona",
        ["RebarSel_BtnCancel"] = "Annulla",
        ["RebarSel_NoRebar"] = "Nessuna armatura trovata nella vista attiva.",
        ["RebarSel_NoMatch"] = "Nessuna armatura corrisponde ai criteri di filtro.",
        ["RebarSel_Selected"] = "{0} elementi di armatura selezionati.",

        // ═══════════════════════════════════════════════════
        //  Load Rebar from CSV/JSON
        // ═══════════════════════════════════════════════════
        ["LoadRebar_Title"] = "Carica Armatura da File",
        ["LoadRebar_Header"] = "Carica Posizioni Armatura da CSV/JSON",
        ["LoadRebar_Browse"] = "Sfoglia...",
        ["LoadRebar_FileTitle"] = "Selezionare File Dati Armatura",
        ["LoadRebar_BtnLoad"] = "Carica e Posiziona",
        ["LoadRebar_BtnCancel"] = "Annulla",
        ["LoadRebar_PickHost"] = "Selezionare l'elemento ospite per l'armatura",
        ["LoadRebar_Result"] = "{0} di {1} armature posizionate con successo.",
        ["Tx_LoadRebar"] = "RalnoVan: Carica Armatura",

        // ═══════════════════════════════════════════════════
        //  View Generator (Section Views)
        // ═══════════════════════════════════════════════════
        ["View_FootingTitle"] = "Generatore Viste Plinto",
        ["View_FootingHeader"] = "Genera Sezioni Plinto",
        ["View_BeamTitle"] = "Generatore Viste Trave",
        ["View_BeamHeader"] = "Genera Sezioni Trave",
        ["View_ColumnTitle"] = "Generatore Viste Pilastro",
        ["View_ColumnHeader"] = "Genera Sezioni Pilastro",
        ["View_LongSection"] = "Sezione Longitudinale",
        ["View_CrossSection"] = "Sezione Trasversale",
        ["View_PlanSection"] = "Sezione in Pianta",
        ["View_Offset"] = "Margine (mm):",
        ["View_SelFootings"] = "Selezionare i plinti, poi cliccare su Fine",
        ["View_SelBeams"] = "Selezionare le travi, poi cliccare su Fine",
        ["View_SelColumns"] = "Selezionare i pilastri, poi cliccare su Fine",
        ["View_Created"] = "{0} viste sezione create.",
        ["Tx_FootingView"] = "RalnoVan: Vista Plinto",
        ["Tx_BeamView"] = "RalnoVan: Vista Trave",
        ["Tx_ColumnView"] = "RalnoVan: Vista Pilastro",

        // ═══════════════════════════════════════════════════
        //  Typical Detail Generator
        // ═══════════════════════════════════════════════════
        ["Typical_BeamTitle"] = "Dettaglio Tipico Trave",
        ["Typical_BeamHeader"] = "Sezione Trasversale Tipica Trave",
        ["Typical_ColumnTitle"] = "Dettaglio Tipico Pilastro",
        ["Typical_ColumnHeader"] = "Sezione Trasversale Tipica Pilastro",
        ["Typical_RColumnTitle"] = "Dettaglio Tipico Pilastro Circolare",
        ["Typical_RColumnHeader"] = "Sezione Tipica Pilastro Circolare",
        ["Typical_Width"] = "Larghezza (mm):",
        ["Typical_Height"] = "Altezza (mm):",
        ["Typical_Depth"] = "Profondità (mm):",
        ["Typical_Diameter"] = "Diametro (mm):",
        ["Typical_TopBars"] = "Barre Superiori:",
        ["Typical_BotBars"] = "Barre Inferiori:",
        ["Typical_TotalBars"] = "Totale Barre:",
        ["Typical_StirrupSpacing"] = "Passo Staffe (mm):",
        ["Typical_Cover"] = "Copriferro (mm):",
        ["Tx_BeamTypical"] = "RalnoVan: Tipico Trave",
        ["Tx_ColumnTypical"] = "RalnoVan: Tipico Pilastro",
        ["Tx_RColumnTypical"] = "RalnoVan: Tipico Pilastro Circolare",

        // ═══════════════════════════════════════════════════
        //  About / License
        // ═══════════════════════════════════════════════════
        ["About_Title"] = "Info su RalnoVan",
        ["About_Version"] = "Versione:",
        ["About_Description"] = "Plugin professionale di automazione armatura per Revit.",
        ["About_Company"] = "Azienda:",
        ["About_Platform"] = "Piattaforma:",
        ["About_Framework"] = "Framework:",
        ["About_Copyright"] = "© 2025 Evvilin. Tutti i diritti riservati.",
        ["About_Close"] = "Chiudi",
        ["License_Title"] = "Valida Licenza",
        ["License_Key"] = "Chiave di Licenza:",
        ["License_Validate"] = "Valida",
        ["License_Close"] = "Chiudi",
        ["License_StatusValid"] = "La licenza è VALIDA.",
        ["License_StatusInvalid"] = "Chiave di licenza non valida.",
        ["License_StatusEmpty"] = "Inserire una chiave di licenza.",
    };
}
