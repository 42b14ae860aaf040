using System.Collections.Generic;

namespace RalnoVan.Localization;

/// <summary>
/// English localization strings for RalnoVan.
/// </summary>
public static class LangEn
{
    /// <summary>
    /// English language dictionary.
    /// </summary>
    public static Dictionary<string, string> Strings { get; } = new()
    {
        // Tab
        ["Tab_Name"] = "RalnoVan",

        // Panels
        ["Panel_GenerateRebar"] = "Generate Rebar",
        ["Panel_ModifyRebar"] = "Modify Rebar",
        ["Panel_RebarVisibility"] = "Rebar Visibility",
        ["Panel_RebarAnalysis"] = "Rebar Analysis",
        ["Panel_AboutLicense"] = "About/License",

        // Ribbon Buttons
        ["Btn_FootingRebar"] = "Footing\nRebar",
        ["Btn_ComplexFooting"] = "Complex\nFooting",
        ["Btn_ColumnRebar"] = "Column\nRebar",
        ["Btn_BeamRebar"] = "Beam\nRebar",
        ["Btn_SlabRebar"] = "Slab\nRebar",
        ["Btn_WallRebar"] = "Wall\nRebar",
        ["Btn_EndWallRebar"] = "End Wall\nRebar",
        ["Btn_CornerWallRebar"] = "Corner Wall\nRebar",
        ["Btn_CrankLap"] = "Crank\nLap",
        ["Btn_PointLap"] = "Point\nLap",
        ["Btn_PinRebar"] = "Pin\nRebar",
        ["Btn_SplitRebar"] = "Split\nRebar",
        ["Btn_RebarColor"] = "Rebar\nColor",
        ["Btn_ShowHide3D"] = "Show/Hide\n3D Rebar",
        ["Btn_ShowHide"] = "Show/Hide\nRebar",
        ["Btn_CutRebar"] = "Cut\nRebar",
        ["Btn_RatioRebar"] = "Ratio\nRebar",
        ["Btn_RebarWeight"] = "Rebar\nWeight",
        ["Btn_About"] = "About\nRalnoVan",
        ["Btn_Validate"] = "Validate\nLicense",
        ["Btn_BorePileRebar"] = "Bore Pile\nRebar",
        ["Btn_RoundColumnRebar"] = "Round Column\nRebar",
        ["Btn_CurveBeamRebar"] = "Curve Beam\nRebar",
        ["Btn_QuickRebar"] = "Quick\nRebar",
        ["Btn_RecPinRebar"] = "Rec Pin\nRebar",
        ["Btn_FootingView"] = "Footing\nView",
        ["Btn_BeamView"] = "Beam\nView",
        ["Btn_ColumnView"] = "Column\nView",
        ["Btn_BeamTypical"] = "Beam\nTypical",
        ["Btn_ColumnTypical"] = "Column\nTypical",
        ["Btn_RColumnTypical"] = "RColumn\nTypical",
        ["Btn_RebarSelection"] = "Rebar\nSelection",
        ["Btn_BBS"] = "BBS",
        ["Btn_LoadRebar"] = "Load\nRebar",
        ["Panel_ViewGenerator"] = "View Generator",
        ["Panel_TypicalGenerator"] = "Typical Generator",

        // Footing Dialog
        ["Footing_Title"] = "Footing Rebar Generator",
        ["Footing_GeneralSettings"] = "General Settings",
        ["Footing_TopMm"] = "Top (mm)",
        ["Footing_SideMm"] = "Side (mm)",
        ["Footing_BottomMm"] = "Bottom (mm)",
        ["Footing_Partition"] = "Partition:",
        ["Footing_TabTopLayer"] = "Top Layer",
        ["Footing_TabBottomLayer"] = "Bottom Layer",
        ["Footing_TabSideRebar"] = "Side Rebar",
        ["Footing_TabColumnRebar"] = "Column Rebar",
        ["Footing_EnableTopLayer"] = "Enable Top Layer",
        ["Footing_EnableBottomLayer"] = "Enable Bottom Layer",
        ["Footing_EnableSideRebar"] = "Enable Side Rebar",
        ["Footing_EnableColumnRebar"] = "Enable Column Rebar",
        ["Footing_BarDiameter"] = "Bar Diameter:",
        ["Footing_Shape"] = "Shape:",
        ["Footing_SpacingMm"] = "Spacing (mm):",
        ["Footing_CustomLeg"] = "Custom Leg (mm):",
        ["Footing_NumberOfBars"] = "Number of Bars:",
        ["Footing_CoverMm"] = "Cover (mm):",
        ["Footing_MainBarDia"] = "Main Bar Dia:",
        ["Footing_TotalBars"] = "Total Bars:",
        ["Footing_StirrupDia"] = "Stirrup Dia:",
        ["Footing_StirrupSpc"] = "Stirrup Spc (mm):",
        ["Btn_Generate"] = "Generate",
        ["Btn_Cancel"] = "Cancel",
        ["Stirrup_Spacing"] = "Spacing:",
        ["Stirrup_BothSides"] = "Both Sides",
        ["Stirrup_Hint"] = "Format: count@spacing(m), R@spacing(m)",
        ["Stirrup_Example"] = "Ex: 4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20",

        ["Sel_Footings"] = "Select footings, then click Finish",
        ["Tx_FootingRebar"] = "RalnoVan: Generate Footing Rebar",

        // Complex Footing
        ["CxFooting_Title"] = "Complex Footing Rebar Generator",
        ["Sel_CxFootings"] = "Select complex footings, then click Finish",
        ["Tx_CxFootingRebar"] = "RalnoVan: Generate Complex Footing Rebar",

        // Column Dialog
        ["ColRebar_Title"] = "Column Rebar Generator",
        ["ColRebar_Partition"] = "Partition:",
        ["ColRebar_Cover"] = "Cover (mm):",
        ["ColRebar_TabMainBars"] = "Main Bars",
        ["ColRebar_BarType"] = "Bar Type:",
        ["ColRebar_Shape"] = "Shape:",
        ["ColRebar_NumBars"] = "No. of Bars:",
        ["ColRebar_TabStirrups"] = "Stirrups",
        ["ColRebar_SupportSpacing"] = "Support Spacing (mm):",
        ["ColRebar_MidSpacing"] = "Mid Spacing (mm):",
        ["ColRebar_TabEnding"] = "Ending",
        ["ColRebar_IsTopColumn"] = "Is Top / Roof Column",
        ["ColRebar_Description"] = "Description:",
        ["ColRebar_DescSplice"] = "Extends bars for splice (40× Dia).",
        ["ColRebar_DescTop"] = "Generates 90° Hook inside concrete.",

        ["Sel_Columns"] = "Select columns, then click Finish",
        ["Tx_ColumnRebar"] = "RalnoVan: Generate Column Rebar",

        // Beam Dialog
        ["Beam_Title"] = "Beam Rebar Generator",
        ["Beam_GeneralSettings"] = "General Settings",
        ["Beam_Partition"] = "Partition:",
        ["Beam_Cover"] = "Cover (mm):",
        ["Beam_TabTopBars"] = "Top Bars",
        ["Beam_TabBotBars"] = "Bottom Bars",
        ["Beam_TabStirrups"] = "Stirrups",
        ["Beam_TopMain"] = "Top Main Bars (U-Shape)",
        ["Beam_TopAdd"] = "Top Additional (Supports)",
        ["Beam_BotMain"] = "Bottom Main Bars (U-Shape)",
        ["Beam_BotAdd"] = "Bottom Additional (Mid-Span)",
        ["Beam_StirrupConfig"] = "Stirrup Configuration",
        ["Beam_Diameter"] = "Diameter:",
        ["Beam_Shape"] = "Shape:",
        ["Beam_Count"] = "Count:",
        ["Beam_SupSpacing"] = "Spacing (Sup) mm:",
        ["Beam_MidSpacing"] = "Spacing (Mid) mm:",
        ["Beam_ZonesInfo"] = "Zones: Support (L/4) - Mid (L/2) - Support (L/4)",

        ["Sel_Beams"] = "Select beams, then click Finish",
        ["Tx_BeamRebar"] = "RalnoVan: Generate Beam Rebar",

        // Slab Dialog
        ["Slab_Title"] = "Slab Rebar Generator",
        ["Slab_CoverSection"] = "A. Concrete Cover (mm)",
        ["Slab_CoverValue"] = "Cover Value:",
        ["Slab_TabTopLayer"] = "Top Layer (Mat)",
        ["Slab_TabBotLayer"] = "Bottom Layer (Mat)",
        ["Slab_EnableTop"] = "Enable Top Layer",
        ["Slab_EnableBot"] = "Enable Bottom Layer",
        ["Slab_Diameter"] = "Diameter:",
        ["Slab_Shape"] = "Shape:",
        ["Slab_Spacing"] = "Spacing (mm):",
        ["Slab_Note"] = "* Includes both X and Y directions.",

        ["Sel_Slabs"] = "Select slabs, then click Finish",
        ["Tx_SlabRebar"] = "RalnoVan: Generate Slab Rebar",

        // Wall Dialog
        ["Wall_Title"] = "Wall Rebar Generator",
        ["Wall_GeneralSettings"] = "Section 1 – General Settings",
        ["Wall_Partition"] = "Partition:",
        ["Wall_Cover"] = "Cover (mm):",
        ["Wall_Layers"] = "Layers",
        ["Wall_1Layer"] = "1 Layer (Center)",
        ["Wall_2Layers"] = "2 Layers (Faces)",
        ["Wall_RebarDetails"] = "Section 2 – Rebar Details",
        ["Wall_Diameter"] = "Diameter:",
        ["Wall_Shape"] = "Shape:",
        ["Wall_Spacing"] = "Spacing (mm):",

        ["Sel_Walls"] = "Select walls, then click Finish",
        ["Tx_WallRebar"] = "RalnoVan: Generate Wall Rebar",

        // End Wall Dialog
        ["EndWall_Title"] = "End Wall Rebar Configuration",
        ["EndWall_RebarType"] = "Rebar Type:",
        ["EndWall_RebarShape"] = "Rebar Shape:",
        ["EndWall_Partition"] = "Partition:",
        ["EndWall_Cover"] = "Cover (mm):",
        ["EndWall_Spacing"] = "Spacing (mm):",
        ["EndWall_BendLength"] = "Bend Length (mm):",
        ["EndWall_Auto40D"] = "Auto (40D)",
        ["EndWall_CreationMode"] = "Creation Mode:",
        ["EndWall_BothSides"] = "Both Sides",
        ["EndWall_OneSide"] = "One Side (Pick)",
        ["EndWall_BtnCreate"] = "Create",

        ["Sel_EndWalls"] = "Select walls for end rebar, then click Finish",
        ["Tx_EndWallRebar"] = "RalnoVan: Generate End Wall Rebar",

        // Corner Wall Dialog
        ["CornerWall_Title"] = "Corner Wall Rebar Configuration",
        ["CornerWall_RebarType"] = "Rebar Type:",
        ["CornerWall_Partition"] = "Partition:",
        ["CornerWall_Cover"] = "Cover (mm):",
        ["CornerWall_Spacing"] = "Spacing (mm):",
        ["CornerWall_LegLength"] = "Leg Length (mm):",
        ["CornerWall_Auto40D"] = "Auto (40D)",
        ["CornerWall_BtnCreate"] = "Create",
        ["CornerWall_Need2Walls"] = "Please select exactly 2 walls that form a corner.",

        ["Sel_CornerWalls"] = "Select 2 Walls that form a corner",
        ["Tx_CornerWallRebar"] = "RalnoVan: Generate Corner Wall Rebar",

        // Crank Lap Dialog
        ["CrankLap_Title"] = "Crank Lap Configuration",
        ["CrankLap_LapLength"] = "Lap Length (× diameter):",
        ["CrankLap_CrankSlope"] = "Crank Slope (1:N):",
        ["CrankLap_BtnCreate"] = "Create",
        ["CrankLap_BtnCancel"] = "Cancel",

        ["CrankLap_SelBars"] = "Select rebars for crank lap, then click Finish",
        ["CrankLap_SelBottom"] = "Select the BOTTOM rebar",
        ["CrankLap_SelTop"] = "Select the TOP rebar",
        ["CrankLap_InvalidSelection"] = "Invalid rebar selection. Please select valid rebars.",
        ["Tx_CrankLap"] = "RalnoVan: Crank Lap",

        // Pin Rebar Dialog
        ["PinRebar_Title"] = "Create Pin Rebar",
        ["PinRebar_BarDiameter"] = "Bar Diameter:",
        ["PinRebar_RebarShape"] = "Rebar Shape:",
        ["PinRebar_Spacing"] = "Spacing (mm):",
        ["PinRebar_BtnCreate"] = "Create",
        ["PinRebar_BtnCancel"] = "Cancel",
        // Spacing patterns: the count that fills the rest of the length, as in R@0.20
        ["Axis_Unlimited"] = "R",

        ["PinRebar_SelFirst"] = "Pick the FIRST rebar",
        ["PinRebar_SelSecond"] = "Pick the SECOND rebar",
        ["Tx_PinRebar"] = "RalnoVan: Pin Rebar",

        // Split Rebar
        ["SplitRebar_SelRebar"] = "Select the rebar set to split",
        ["SplitRebar_PickPoint"] = "Pick the split point",
        ["SplitRebar_NeedMultiple"] = "The rebar must have more than 2 bars to split.",
        ["SplitRebar_Failed"] = "Could not split the rebar.",
        ["Tx_SplitRebar"] = "RalnoVan: Split Rebar",

        // Rebar Color Dialog
        ["RebarColor_Title"] = "Rebar Color By Diameter",
        ["RebarColor_Partition"] = "Select Partition:",
        ["RebarColor_ColDiameter"] = "Rebar Diameter Name",
        ["RebarColor_ColColor"] = "Color",
        ["RebarColor_Hint"] = "* Double-click a row to set custom color.",
        ["RebarColor_BtnRandom"] = "Random Color",
        ["RebarColor_BtnReset"] = "Reset",
        ["RebarColor_BtnApply"] = "Apply",
        ["RebarColor_BtnClose"] = "Close",
        ["Tx_RebarColor"] = "RalnoVan: Rebar Color",

        // Show/Hide
        ["Tx_ShowHide3D"] = "RalnoVan: Show/Hide 3D Rebar",
        ["Tx_ShowHideRebar"] = "RalnoVan: Show/Hide Rebar",

        // Cut Rebar
        ["CutRebar_SelectPrompt"] = "Select rebar elements, then click Finish",
        ["CutRebar_NoRebar"] = "No rebar found in the selection.",
        ["CutRebar_Title"] = "Economical Rebar Cutting (12m Stock + Auto Overlap)",
        ["CutRebar_Header"] = "Rebar Optimization & Splitting Report",
        ["CutRebar_BtnCopy"] = "Copy to Clipboard",
        ["CutRebar_BtnClose"] = "Close",
        ["CutRebar_CopiedMsg"] = "Report copied to clipboard.",
        ["CutRebar_TabPatterns"] = "Cutting Patterns",
        ["CutRebar_TabStock"] = "Total Stock Needed",
        ["CutRebar_TabWaste"] = "Waste Analysis",
        ["CutRebar_TabInput"] = "Input Data",
        ["CutRebar_ColRebarType"] = "Rebar Type",
        ["CutRebar_ColPatternId"] = "Pattern ID",
        ["CutRebar_ColQtyBars"] = "Qty (Bars)",
        ["CutRebar_ColCuttingPattern"] = "Cutting Pattern (m)",
        ["CutRebar_ColUsed"] = "Used (m)",
        ["CutRebar_ColWaste"] = "Waste (m)",
        ["CutRebar_ColEfficiency"] = "Efficiency",
        ["CutRebar_ColDiameter"] = "Diameter (mm)",
        ["CutRebar_ColTotalBars"] = "Total 12m Bars Needed",
        ["CutRebar_ColTotalWaste"] = "Total Waste (m)",
        ["CutRebar_ColWastePct"] = "Waste %",
        ["CutRebar_ColType"] = "Type",
        ["CutRebar_ColOrigLen"] = "Original Length (m)",
        ["CutRebar_ColQty"] = "Qty",
        ["Tx_CutRebar"] = "RalnoVan: Cut Rebar",

        // Rebar Ratio
        ["RatioRebar_SelectPrompt"] = "Select structural elements and rebar, then click Finish",
        ["RatioRebar_NoData"] = "No structural or rebar data found.",
        ["RatioRebar_Title"] = "Rebar Ratio Calculator",
        ["RatioRebar_Header"] = "Structure Rebar Ratio Report",
        ["RatioRebar_LblVolume"] = "Total Concrete Volume:",
        ["RatioRebar_LblMass"] = "Total Rebar Mass:",
        ["RatioRebar_LblRatio"] = "REBAR RATIO:",
        ["RatioRebar_LblDetail"] = "Detailed Element List",
        ["RatioRebar_BtnClose"] = "Close",
        ["RatioRebar_ColCategory"] = "Category",
        ["RatioRebar_ColTypeName"] = "Type / Name",
        ["RatioRebar_ColValue"] = "Value",
        ["RatioRebar_ColUnit"] = "Unit",
        ["RatioRebar_CatRebar"] = "Rebar",
        ["Tx_RatioRebar"] = "RalnoVan: Rebar Ratio",

        // Rebar Weight
        ["RebarWeight_SelectPrompt"] = "Select rebar elements, then click Finish",
        ["RebarWeight_Title"] = "Rebar Weight Calculator",
        ["RebarWeight_Header"] = "Total Rebar Weight",
        ["RebarWeight_LblWeightKg"] = "Total Weight (kg)",
        ["RebarWeight_BtnAdd"] = "+ Add Selection",
        ["RebarWeight_BtnReSelect"] = "Re Select Again",
        ["RebarWeight_BtnCopy"] = "Copy Result to Clipboard",
        ["RebarWeight_BtnClose"] = "Close",
        ["RebarWeight_CopiedMsg"] = "Result copied to clipboard.",
        ["Tx_RebarWeight"] = "RalnoVan: Rebar Weight",

        // Quick Rebar
        ["QuickRebar_SelHost"] = "Select the host structural element",
        ["QuickRebar_PickStart"] = "Pick the start point",
        ["QuickRebar_PickEnd"] = "Pick the end point",
        ["Tx_QuickRebar"] = "RalnoVan: Quick Rebar",

        // Point Lap
        ["PointLap_Title"] = "Point Lap",
        ["PointLap_BarType"] = "Bar Type:",
        ["PointLap_LapMultiplier"] = "Lap Length (× Dia):",
        ["PointLap_Offset"] = "Offset (mm):",
        ["PointLap_BtnCreate"] = "Create",
        ["PointLap_BtnCancel"] = "Cancel",
        ["PointLap_SelRebar"] = "Select the rebar to lap",
        ["PointLap_PickPoint"] = "Pick the lap point on or near the rebar",
        ["Tx_PointLap"] = "RalnoVan: Point Lap",

        // Rec Pin
        ["RecPin_Title"] = "Rectangular Pin Rebar",
        ["RecPin_BarType"] = "Bar Type:",
        ["RecPin_Shape"] = "Shape:",
        ["RecPin_Spacing"] = "Spacing (mm):",
        ["RecPin_BtnCreate"] = "Create",
        ["RecPin_BtnCancel"] = "Cancel",
        ["RecPin_SelBars"] = "Select rebars for rectangular tie, then click Finish",
        ["Tx_RecPinRebar"] = "RalnoVan: Rectangular Pin Rebar",

        // BBS
        ["BBS_Title"] = "Bar Bending Schedule",
        ["BBS_Header"] = "Bar Bending Schedule",
        ["BBS_SelectPrompt"] = "Select rebar for BBS, then click Finish (or Esc for all in view)",
        ["BBS_NoRebar"] = "No rebar found.",
        ["BBS_LblTotalWeight"] = "Total Weight: ",
        ["BBS_LblTotalBars"] = "    Total Bars: ",
        ["BBS_BtnCopy"] = "Copy to Clipboard",
        ["BBS_BtnClose"] = "Close",
        ["BBS_CopiedMsg"] = "Report copied to clipboard.",

        // Rebar Selection
        ["RebarSel_Title"] = "Rebar Selection Filter",
        ["RebarSel_Header"] = "Filter Rebar in Active View",
        ["RebarSel_BarTypes"] = "Bar Types:",
        ["RebarSel_Diameters"] = "Diameters:",
        ["RebarSel_Partitions"] = "Partitions:",
        ["RebarSel_HostCats"] = "Host Categories:",
        ["RebarSel_BtnSelect"] = "Select",
        ["RebarSel_BtnCancel"] = "Cancel",
        ["RebarSel_NoRebar"] = "No rebar found in the active view.",
        ["RebarSel_NoMatch"] = "No rebar matches the filter criteria.",
        ["RebarSel_Selected"] = "{0} rebar elements selected.",

        // Load Rebar
        ["LoadRebar_Title"] = "Load Rebar from File",
        ["LoadRebar_Header"] = "Load Rebar Positions from CSV/JSON",
        ["LoadRebar_Browse"] = "Browse...",
        ["LoadRebar_FileTitle"] = "Select Rebar Data File",
        ["LoadRebar_BtnLoad"] = "Load && Place",
        ["LoadRebar_BtnCancel"] = "Cancel",
        ["LoadRebar_PickHost"] = "Select host element for the rebar",
        ["LoadRebar_Result"] = "{0} of {1} rebar placed successfully.",
        ["Tx_LoadRebar"] = "RalnoVan: Load Rebar",

        // Section Views
        ["View_FootingTitle"] = "Footing View Generator",
        ["View_FootingHeader"] = "Generate Footing Section Views",
        ["View_BeamTitle"] = "Beam View Generator",
        ["View_BeamHeader"] = "Generate Beam Section Views",
        ["View_ColumnTitle"] = "Column View Generator",
        ["View_ColumnHeader"] = "Generate Column Section Views",
        ["View_LongSection"] = "Longitudinal Section",
        ["View_CrossSection"] = "Cross Section",
        ["View_PlanSection"] = "Plan Section",
        ["View_Offset"] = "Offset (mm):",
        ["View_SelFootings"] = "Select footings, then click Finish",
        ["View_SelBeams"] = "Select beams, then click Finish",
        ["View_SelColumns"] = "Select columns, then click Finish",
        ["View_Created"] = "{0} section views created.",
        ["Tx_FootingView"] = "RalnoVan: Footing View",
        ["Tx_BeamView"] = "RalnoVan: Beam View",
        ["Tx_ColumnView"] = "RalnoVan: Column View",

        // Typical Details
        ["Typical_BeamTitle"] = "Beam Typical Detail",
        ["Typical_BeamHeader"] = "Beam Typical Cross Section",
        ["Typical_ColumnTitle"] = "Column Typical Detail",
        ["Typical_ColumnHeader"] = "Column Typical Cross Section",
        ["Typical_RColumnTitle"] = "Round Column Typical Detail",
        ["Typical_RColumnHeader"] = "Round Column Typical Section",
        ["Typical_Width"] = "Width (mm):",
        ["Typical_Height"] = "Height (mm):",
        ["Typical_Depth"] = "Depth (mm):",
        ["Typical_Diameter"] = "Diameter (mm):",
        ["Typical_TopBars"] = "Top Bars:",
        ["Typical_BotBars"] = "Bottom Bars:",
        ["Typical_TotalBars"] = "Total Bars:",
        ["Typical_StirrupSpacing"] = "Stirrup Spacing (mm):",
        ["Typical_Cover"] = "Cover (mm):",
        ["Tx_BeamTypical"] = "RalnoVan: Beam Typical",
        ["Tx_ColumnTypical"] = "RalnoVan: Column Typical",
        ["Tx_RColumnTypical"] = "RalnoVan: Round Column Typical",

        // Bore Pile Dialog
        ["BorePile_Title"] = "Bore Pile Rebar Generator",
        ["BorePile_Partition"] = "Partition:",
        ["BorePile_Cover"] = "Cover (mm):",
        ["BorePile_TabMainBars"] = "Main Bars",
        ["BorePile_BarType"] = "Bar Type:",
        ["BorePile_Shape"] = "Shape:",
        ["BorePile_NumBars"] = "No. of Bars:",
        ["BorePile_TabSpiral"] = "Spiral/Hoops",
        ["BorePile_Spacing"] = "Spacing (mm):",

        ["Sel_BorePiles"] = "Select bore piles, then click Finish",
        ["Tx_BorePileRebar"] = "RalnoVan: Generate Bore Pile Rebar",

        // Round Column Dialog
        ["RndCol_Title"] = "Round Column Rebar Generator",
        ["RndCol_TabHoops"] = "Circular Hoops",

        ["Sel_RoundColumns"] = "Select round columns, then click Finish",
        ["Tx_RoundColumnRebar"] = "RalnoVan: Generate Round Column Rebar",

        // Curve Beam Dialog
        ["CurveBeam_Title"] = "Curve Beam Rebar Generator",

        ["Sel_CurveBeams"] = "Select curve beams, then click Finish",
        ["Tx_CurveBeamRebar"] = "RalnoVan: Generate Curve Beam Rebar",

        // About Dialog
        ["About_Title"] = "About RalnoVan",
        ["About_Version"] = "Version:",
        ["About_Description"] = "Professional Revit rebar automation plugin.",
        ["About_Company"] = "Company:",
        ["About_Platform"] = "Platform:",
        ["About_Framework"] = "Framework:",
        ["About_Copyright"] = "© 2025 Evvilin. All rights reserved.",
        ["About_Close"] = "Close",

        // License Dialog
        ["License_Title"] = "Validate License",
        ["License_Header"] = "License Validation",
        ["License_Key"] = "License Key:",
        ["License_KeyLabel"] = "License Key:",
        ["License_Validate"] = "Validate",
        ["License_BtnValidate"] = "Validate",
        ["License_Close"] = "Close",
        ["License_StatusLabel"] = "Status:",
        ["License_NotValidated"] = "Not validated",
        ["License_StatusValid"] = "License is VALID.",
        ["License_StatusInvalid"] = "Invalid license key.",
        ["License_StatusEmpty"] = "Please enter a license key.",

        ["License_EmptyKey"] = "Please enter a license key.",
        ["License_Valid"] = "License activated successfully!",
        ["License_InvalidFormat"] = "Invalid format. Expected: XXXXX-XXXXX-XXXXX-XXXXX-XXXXX",
        ["License_Expired"] = "License has expired.",
        ["License_MachineChanged"] = "License was activated on a different machine.",

        // Validation
        ["Validation_Title"] = "Configuration Error",
        ["Validation_ErrorPrefix"] = "Please fix the following issues:",
    };
}
