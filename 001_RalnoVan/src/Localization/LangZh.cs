using System.Collections.Generic;

namespace RalnoVan.Localization;

/// <summary>
/// Simplified Chinese (zh-CN) translations.
/// </summary>
public static class LangZh
{
    /// <summary>
    /// Keys are shared with the other language tables and looked up by name, so renaming a key here
    /// without renaming it everywhere else loses that text. "\n" inside a button label splits it
    /// over two lines on the ribbon. "{0}" and "{1}" are format placeholders filled by the caller,
    /// so their number and order must stay as they are. The stirrup example uses the count@spacing
    /// format given in the hint, with spacing in metres and R marking the repeating spacing.
    /// Transaction names start with "RalnoVan: ".
    /// </summary>
    public static Dictionary<string, string> Strings { get; } = new()
    {
        // ── Ribbon Tab & Panels ───────────────────────────────────────────────
        ["Tab_Name"]                    = "RalnoVan",
        ["Panel_GenerateRebar"]         = "生成钢筋",
        ["Panel_ModifyRebar"]           = "修改钢筋",
        ["Panel_RebarVisibility"]       = "钢筋可见性",
        ["Panel_RebarAnalysis"]         = "钢筋分析",
        ["Panel_AboutLicense"]          = "关于/许可证",

        // ── Ribbon Buttons ────────────────────────────────────────────────────
        ["Btn_FootingRebar"]            = "基础\n配筋",
        ["Btn_ComplexFooting"]          = "复合基础\n配筋",
        ["Btn_ColumnRebar"]             = "柱\n配筋",
        ["Btn_BeamRebar"]               = "梁\n配筋",
        ["Btn_SlabRebar"]               = "板\n配筋",
        ["Btn_WallRebar"]               = "墙\n配筋",
        ["Btn_EndWallRebar"]            = "墙端\n配筋",
        ["Btn_CornerWallRebar"]         = "墙角\n配筋",
        ["Btn_CrankLap"]                = "弯折\n搭接",
        ["Btn_PointLap"]                = "点\n搭接",
        ["Btn_PinRebar"]                = "销\n钢筋",
        ["Btn_SplitRebar"]              = "钢筋\n分割",
        ["Btn_RebarColor"]              = "钢筋\n颜色",
        ["Btn_ShowHide3D"]              = "3D 钢筋\n显示/隐藏",
        ["Btn_ShowHide"]                = "钢筋\n显示/隐藏",
        ["Btn_CutRebar"]                = "钢筋\n下料",
        ["Btn_RatioRebar"]              = "钢筋\n配筋率",
        ["Btn_RebarWeight"]             = "钢筋\n重量",
        ["Btn_About"]                   = "关于\nRalnoVan",
        ["Btn_Validate"]                = "许可证\n验证",

        // ── New Ribbon Buttons ───────────────────────────────────────────────
        ["Btn_BorePileRebar"]           = "灌注桩\n配筋",
        ["Btn_RoundColumnRebar"]        = "圆柱\n配筋",
        ["Btn_CurveBeamRebar"]          = "弧梁\n配筋",
        ["Btn_QuickRebar"]              = "快速\n配筋",
        ["Btn_RecPinRebar"]             = "矩形\n箍筋",
        ["Btn_FootingView"]             = "基础\n视图",
        ["Btn_BeamView"]                = "梁\n视图",
        ["Btn_ColumnView"]              = "柱\n视图",
        ["Btn_BeamTypical"]             = "梁\n标准图",
        ["Btn_ColumnTypical"]           = "柱\n标准图",
        ["Btn_RColumnTypical"]          = "圆柱\n标准图",
        ["Btn_RebarSelection"]          = "钢筋\n选择",
        ["Btn_BBS"]                     = "BBS",
        ["Btn_LoadRebar"]               = "钢筋\n导入",

        // ── Ribbon Panels ────────────────────────────────────────────────────
        ["Panel_ViewGenerator"]         = "视图生成器",
        ["Panel_TypicalGenerator"]      = "标准图生成器",

        // ── Footing Rebar Dialog ──────────────────────────────────────────────
        ["Footing_Title"]               = "基础配筋生成器",
        ["Footing_GeneralSettings"]     = "常规设置",
        ["Footing_TopMm"]               = "顶部 (mm)",
        ["Footing_SideMm"]              = "侧面 (mm)",
        ["Footing_BottomMm"]            = "底部 (mm)",
        ["Footing_Partition"]           = "分区:",
        ["Footing_TabTopLayer"]         = "顶层",
        ["Footing_TabBottomLayer"]      = "底层",
        ["Footing_TabSideRebar"]        = "侧面钢筋",
        ["Footing_TabColumnRebar"]      = "柱钢筋",
        ["Footing_EnableTopLayer"]      = "启用顶层",
        ["Footing_EnableBottomLayer"]   = "启用底层",
        ["Footing_EnableSideRebar"]     = "启用侧面钢筋",
        ["Footing_EnableColumnRebar"]   = "启用柱钢筋",
        ["Footing_BarDiameter"]         = "钢筋直径:",
        ["Footing_Shape"]               = "形状:",
        ["Footing_SpacingMm"]           = "间距 (mm):",
        ["Footing_CustomLeg"]           = "自定义弯钩 (mm):",
        ["Footing_NumberOfBars"]        = "钢筋数量:",
        ["Footing_CoverMm"]             = "保护层 (mm):",
        ["Footing_MainBarDia"]          = "主筋直径:",
        ["Footing_TotalBars"]           = "总数量:",
        ["Footing_StirrupDia"]          = "箍筋直径:",
        ["Footing_StirrupSpc"]          = "箍筋间距 (mm):",
        ["Btn_Generate"]                = "生成",
        ["Btn_Cancel"]                  = "取消",
        ["Stirrup_Spacing"]             = "间距:",
        ["Stirrup_BothSides"]           = "两侧",
        ["Stirrup_Hint"]                = "格式: 数量@间距(m), R@间距(m)",
        ["Stirrup_Example"]             = "例: 4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20",

        // ── Footing Command Messages ──────────────────────────────────────────
        ["Sel_Footings"]                = "选择基础后点击完成",
        ["Tx_FootingRebar"]             = "RalnoVan: 基础配筋",

        // ── Complex Footing Rebar Dialog ─────────────────────────────────────
        ["CxFooting_Title"]             = "复合基础配筋生成器",
        ["Sel_CxFootings"]              = "选择复合基础后点击完成",
        ["Tx_CxFootingRebar"]           = "RalnoVan: 复合基础配筋",

        // ── Column Rebar Dialog ───────────────────────────────────────────────
        ["ColRebar_Title"]              = "柱配筋生成器",
        ["ColRebar_Partition"]          = "分区:",
        ["ColRebar_Cover"]              = "保护层 (mm):",
        ["ColRebar_TabMainBars"]        = "主筋",
        ["ColRebar_BarType"]            = "钢筋类型:",
        ["ColRebar_Shape"]              = "形状:",
        ["ColRebar_NumBars"]            = "钢筋数:",
        ["ColRebar_TabStirrups"]        = "箍筋",
        ["ColRebar_SupportSpacing"]     = "支座间距 (mm):",
        ["ColRebar_MidSpacing"]         = "跨中间距 (mm):",
        ["ColRebar_TabEnding"]          = "端部处理",
        ["ColRebar_IsTopColumn"]        = "顶层/屋面柱",
        ["ColRebar_Description"]        = "说明:",
        ["ColRebar_DescSplice"]         = "钢筋延伸用于搭接 (40×直径)。",
        ["ColRebar_DescTop"]            = "在混凝土内部生成90°弯钩。",

        // ── Column Command Messages ───────────────────────────────────────────
        ["Sel_Columns"]                 = "选择柱后点击完成",
        ["Tx_ColumnRebar"]              = "RalnoVan: 柱配筋",

        // ── Beam Rebar Dialog ─────────────────────────────────────────────────
        ["Beam_Title"]                  = "梁配筋生成器",
        ["Beam_GeneralSettings"]        = "常规设置",
        ["Beam_Partition"]              = "分区:",
        ["Beam_Cover"]                  = "保护层 (mm):",
        ["Beam_TabTopBars"]             = "上部纵筋",
        ["Beam_TabBotBars"]             = "下部纵筋",
        ["Beam_TabStirrups"]            = "箍筋",
        ["Beam_TopMain"]                = "上部通长筋 (U形)",
        ["Beam_TopAdd"]                 = "上部附加筋 (支座)",
        ["Beam_BotMain"]                = "下部通长筋 (U形)",
        ["Beam_BotAdd"]                 = "下部附加筋 (跨中)",
        ["Beam_StirrupConfig"]          = "箍筋配置",
        ["Beam_Diameter"]               = "直径:",
        ["Beam_Shape"]                  = "形状:",
        ["Beam_Count"]                  = "数量:",
        ["Beam_SupSpacing"]             = "支座间距 (mm):",
        ["Beam_MidSpacing"]             = "跨中间距 (mm):",
        ["Beam_ZonesInfo"]              = "区段: 支座 (L/4) - 跨中 (L/2) - 支座 (L/4)",

        // ── Beam Command Messages ─────────────────────────────────────────────
        ["Sel_Beams"]                   = "选择梁后点击完成",
        ["Tx_BeamRebar"]                = "RalnoVan: 梁配筋",

        // ── Slab Rebar Dialog ─────────────────────────────────────────────────
        ["Slab_Title"]                  = "板配筋生成器",
        ["Slab_CoverSection"]           = "A. 混凝土保护层 (mm)",
        ["Slab_CoverValue"]             = "保护层值:",
        ["Slab_TabTopLayer"]            = "顶层 (面筋)",
        ["Slab_TabBotLayer"]            = "底层 (底筋)",
        ["Slab_EnableTop"]              = "启用顶层",
        ["Slab_EnableBot"]              = "启用底层",
        ["Slab_Diameter"]               = "直径:",
        ["Slab_Shape"]                  = "形状:",
        ["Slab_Spacing"]                = "间距 (mm):",
        ["Slab_Note"]                   = "* 包含 X 和 Y 两个方向。",

        // ── Slab Command Messages ─────────────────────────────────────────────
        ["Sel_Slabs"]                   = "选择楼板后点击完成",
        ["Tx_SlabRebar"]                = "RalnoVan: 板配筋",

        // ── Wall Rebar Dialog ─────────────────────────────────────────────────
        ["Wall_Title"]                  = "墙配筋生成器",
        ["Wall_GeneralSettings"]        = "第1节 – 常规设置",
        ["Wall_Partition"]              = "分区:",
        ["Wall_Cover"]                  = "保护层 (mm):",
        ["Wall_Layers"]                 = "配筋层",
        ["Wall_1Layer"]                 = "单层 (居中)",
        ["Wall_2Layers"]                = "双层 (两侧)",
        ["Wall_RebarDetails"]           = "第2节 – 钢筋详图",
        ["Wall_Diameter"]               = "直径:",
        ["Wall_Shape"]                  = "形状:",
        ["Wall_Spacing"]                = "间距 (mm):",

        // ── Wall Command Messages ─────────────────────────────────────────────
        ["Sel_Walls"]                   = "选择墙后点击完成",
        ["Tx_WallRebar"]                = "RalnoVan: 墙配筋",

        // ── EndWall Rebar Dialog ────────────────────────────────────────────
        ["EndWall_Title"]              = "墙端配筋设置",
        ["EndWall_RebarType"]          = "钢筋类型:",
        ["EndWall_RebarShape"]         = "钢筋形状:",
        ["EndWall_Partition"]          = "分区:",
        ["EndWall_Cover"]              = "保护层 (mm):",
        ["EndWall_Spacing"]            = "间距 (mm):",
        ["EndWall_BendLength"]         = "弯折长度 (mm):",
        ["EndWall_Auto40D"]            = "自动 (40D)",
        ["EndWall_CreationMode"]       = "创建模式:",
        ["EndWall_BothSides"]          = "两侧",
        ["EndWall_OneSide"]            = "单侧 (选择)",
        ["EndWall_BtnCreate"]          = "创建",
        ["Sel_EndWalls"]               = "选择用于端部配筋的墙后点击完成",
        ["Tx_EndWallRebar"]            = "RalnoVan: 墙端配筋",

        // ── CornerWall Rebar Dialog ────────────────────────────────────────
        ["CornerWall_Title"]           = "墙角配筋设置",
        ["CornerWall_RebarType"]       = "钢筋类型:",
        ["CornerWall_Partition"]       = "分区:",
        ["CornerWall_Cover"]           = "保护层 (mm):",
        ["CornerWall_Spacing"]         = "间距 (mm):",
        ["CornerWall_LegLength"]       = "弯钩长度 (mm):",
        ["CornerWall_Auto40D"]         = "自动 (40D)",
        ["CornerWall_BtnCreate"]       = "创建",
        ["CornerWall_Need2Walls"]      = "请精确选择形成角点的两面墙。",
        ["Sel_CornerWalls"]            = "选择形成角点的两面墙",
        ["Tx_CornerWallRebar"]         = "RalnoVan: 墙角配筋",

        // ── CrankLap Command ───────────────────────────────────────────────
        ["CrankLap_Title"]             = "弯折搭接设置",
        ["CrankLap_LapLength"]         = "搭接长度 (×直径):",
        ["CrankLap_CrankSlope"]        = "弯折坡度 (1:N):",
        ["CrankLap_BtnCreate"]         = "创建",
        ["CrankLap_BtnCancel"]         = "取消",
        ["CrankLap_SelBars"]           = "选择搭接用钢筋后点击完成",
        ["CrankLap_SelBottom"]         = "选择底部钢筋",
        ["CrankLap_SelTop"]            = "选择顶部钢筋",
        ["CrankLap_InvalidSelection"]  = "钢筋选择无效，请选择有效的钢筋。",
        ["Tx_CrankLap"]               = "RalnoVan: 弯折搭接",

        // ── PinRebar Command ───────────────────────────────────────────────
        ["PinRebar_Title"]             = "拉钩筋生成",
        ["PinRebar_BarDiameter"]       = "钢筋直径:",
        ["PinRebar_RebarShape"]        = "钢筋形状:",
        ["PinRebar_Spacing"]           = "间距 (mm):",
        ["PinRebar_BtnCreate"]         = "创建",
        ["PinRebar_BtnCancel"]         = "取消",
        ["PinRebar_SelFirst"]          = "选择第一根钢筋",
        ["PinRebar_SelSecond"]         = "选择第二根钢筋",
        ["Tx_PinRebar"]                = "RalnoVan: 拉钩筋",

        // ── SplitRebar Command ─────────────────────────────────────────────
        ["SplitRebar_SelRebar"]        = "选择要分割的钢筋集",
        ["SplitRebar_PickPoint"]       = "选择分割点",
        ["SplitRebar_NeedMultiple"]    = "至少需要3根钢筋才能分割。",
        ["SplitRebar_Failed"]          = "无法分割钢筋。",
        ["Tx_SplitRebar"]              = "RalnoVan: 钢筋分割",

        // ── RebarColor Dialog ──────────────────────────────────────────────
        ["RebarColor_Title"]           = "按直径设置钢筋颜色",
        ["RebarColor_Partition"]       = "选择分区:",
        ["RebarColor_ColDiameter"]     = "钢筋直径名称",
        ["RebarColor_ColColor"]        = "颜色",
        ["RebarColor_Hint"]            = "* 双击行以设置自定义颜色。",
        ["RebarColor_BtnRandom"]       = "随机颜色",
        ["RebarColor_BtnReset"]        = "重置",
        ["RebarColor_BtnApply"]        = "应用",
        ["RebarColor_BtnClose"]        = "关闭",
        ["Tx_RebarColor"]              = "RalnoVan: 钢筋颜色",

        // ── 3D ShowHide Rebar Dialog ──────────────────────────────────────────
        ["Tx_ShowHide3D"]              = "RalnoVan: 3D 钢筋显示/隐藏",

        // ── ShowHideRebar Dialog ─────────────────────────────────────────────
        ["Tx_ShowHideRebar"]           = "RalnoVan: 钢筋显示/隐藏",

        // ── CutRebar Dialog ──────────────────────────────────────────────────
        ["CutRebar_SelectPrompt"]      = "选择钢筋元素后点击完成",
        ["CutRebar_NoRebar"]           = "选择中未找到钢筋。",
        ["CutRebar_Title"]             = "经济下料 (12m 定尺 + 自动搭接)",
        ["CutRebar_Header"]            = "钢筋优化下料报告",
        ["CutRebar_BtnCopy"]           = "复制到剪贴板",
        ["CutRebar_BtnClose"]          = "关闭",
        ["CutRebar_CopiedMsg"]         = "报告已复制到剪贴板。",
        ["CutRebar_TabPatterns"]       = "下料方案",
        ["CutRebar_TabStock"]          = "所需总材料",
        ["CutRebar_TabWaste"]          = "损耗分析",
        ["CutRebar_TabInput"]          = "输入数据",
        ["CutRebar_ColRebarType"]      = "钢筋类型",
        ["CutRebar_ColPatternId"]      = "方案编号",
        ["CutRebar_ColQtyBars"]        = "数量 (根)",
        ["CutRebar_ColCuttingPattern"] = "下料方案 (m)",
        ["CutRebar_ColUsed"]           = "使用量 (m)",
        ["CutRebar_ColWaste"]          = "损耗 (m)",
        ["CutRebar_ColEfficiency"]     = "效率",
        ["CutRebar_ColDiameter"]       = "直径 (mm)",
        ["CutRebar_ColTotalBars"]      = "所需12m钢筋总数",
        ["CutRebar_ColTotalWaste"]     = "总损耗 (m)",
        ["CutRebar_ColWastePct"]       = "损耗率 %",
        ["CutRebar_ColType"]           = "类型",
        ["CutRebar_ColOrigLen"]        = "原始长度 (m)",
        ["CutRebar_ColQty"]            = "数量",
        ["Tx_CutRebar"]                = "RalnoVan: 钢筋下料",

        // ── RatioRebar Dialog ────────────────────────────────────────────────
        ["RatioRebar_SelectPrompt"]    = "选择结构元素和钢筋后点击完成",
        ["RatioRebar_NoData"]          = "未找到结构或钢筋数据。",
        ["RatioRebar_Title"]           = "配筋率计算器",
        ["RatioRebar_Header"]          = "结构配筋率报告",
        ["RatioRebar_LblVolume"]       = "混凝土总体积:",
        ["RatioRebar_LblMass"]         = "钢筋总质量:",
        ["RatioRebar_LblRatio"]        = "配筋率:",
        ["RatioRebar_LblDetail"]       = "按元素详细列表",
        ["RatioRebar_BtnClose"]        = "关闭",
        ["RatioRebar_ColCategory"]     = "类别",
        ["RatioRebar_ColTypeName"]     = "类型/名称",
        ["RatioRebar_ColValue"]        = "值",
        ["RatioRebar_ColUnit"]         = "单位",
        ["RatioRebar_CatRebar"]        = "钢筋",
        ["Tx_RatioRebar"]              = "RalnoVan: 配筋率",

        // ── RebarWeight Dialog ──────────────────────────────────────────────
        ["RebarWeight_SelectPrompt"]   = "选择钢筋元素后点击完成",
        ["RebarWeight_Title"]          = "钢筋重量计算器",
        ["RebarWeight_Header"]         = "钢筋总重量",
        ["RebarWeight_LblWeightKg"]    = "总重量 (kg)",
        ["RebarWeight_BtnAdd"]         = "+ 添加选择",
        ["RebarWeight_BtnReSelect"]    = "重新选择",
        ["RebarWeight_BtnCopy"]        = "复制结果到剪贴板",
        ["RebarWeight_BtnClose"]       = "关闭",
        ["RebarWeight_CopiedMsg"]      = "结果已复制到剪贴板。",
        ["Tx_RebarWeight"]             = "RalnoVan: 钢筋重量",

        // ── QuickRebar Command ──────────────────────────────────────────────
        ["QuickRebar_SelHost"]         = "选择宿主结构元素",
        ["QuickRebar_PickStart"]       = "选择起点",
        ["QuickRebar_PickEnd"]         = "选择终点",
        ["Tx_QuickRebar"]              = "RalnoVan: 快速配筋",

        // ── PointLap Command ────────────────────────────────────────────────
        ["PointLap_Title"]             = "点搭接",
        ["PointLap_BarType"]           = "钢筋类型:",
        ["PointLap_LapMultiplier"]     = "搭接长度 (×直径):",
        ["PointLap_Offset"]            = "偏移 (mm):",
        ["PointLap_BtnCreate"]         = "创建",
        ["PointLap_BtnCancel"]         = "取消",
        ["PointLap_SelRebar"]          = "选择要搭接的钢筋",
        ["PointLap_PickPoint"]         = "选择钢筋上的搭接点",
        ["Tx_PointLap"]                = "RalnoVan: 点搭接",

        // ── RecPinRebar Command ─────────────────────────────────────────────
        ["RecPin_Title"]               = "矩形箍筋",
        ["RecPin_BarType"]             = "钢筋类型:",
        ["RecPin_Shape"]               = "形状:",
        ["RecPin_Spacing"]             = "间距 (mm):",
        ["RecPin_BtnCreate"]           = "创建",
        ["RecPin_BtnCancel"]           = "取消",
        ["RecPin_SelBars"]             = "选择矩形箍筋用钢筋后点击完成",
        ["Tx_RecPinRebar"]             = "RalnoVan: 矩形箍筋",

        // ── BBS Command ─────────────────────────────────────────────────────
        ["BBS_Title"]                  = "钢筋加工表",
        ["BBS_Header"]                 = "钢筋加工表",
        ["BBS_SelectPrompt"]           = "选择BBS用钢筋后完成 (或按Esc选择整个视图)",
        ["BBS_NoRebar"]                = "未找到钢筋。",
        ["BBS_LblTotalWeight"]         = "总重量: ",
        ["BBS_LblTotalBars"]           = "    总根数: ",
        ["BBS_BtnCopy"]                = "复制到剪贴板",
        ["BBS_BtnClose"]               = "关闭",
        ["BBS_CopiedMsg"]              = "报告已复制到剪贴板。",

        // ── RebarSelection Command ──────────────────────────────────────────
        ["RebarSel_Title"]             = "钢筋选择过滤器",
        ["RebarSel_Header"]            = "在活动视图中过滤钢筋",
        ["RebarSel_BarTypes"]          = "钢筋类型:",
        ["RebarSel_Diameters"]         = "直径:",
        ["RebarSel_Partitions"]        = "分区:",
        ["RebarSel_HostCats"]          = "宿主类别:",
        ["RebarSel_BtnSelect"]         = "选择",
        ["RebarSel_BtnCancel"]         = "取消",
        ["RebarSel_NoRebar"]           = "活动视图中未找到钢筋。",
        ["RebarSel_NoMatch"]           = "没有钢筋匹配过滤条件。",
        ["RebarSel_Selected"]          = "已选择 {0} 个钢筋元素。",

        // ── LoadRebar Command ───────────────────────────────────────────────
        ["LoadRebar_Title"]            = "从文件导入钢筋",
        ["LoadRebar_Header"]           = "从 CSV/JSON 导入钢筋位置",
        ["LoadRebar_Browse"]           = "浏览...",
        ["LoadRebar_FileTitle"]        = "选择钢筋数据文件",
        ["LoadRebar_BtnLoad"]          = "导入并放置",
        ["LoadRebar_BtnCancel"]        = "取消",
        ["LoadRebar_PickHost"]         = "选择钢筋的宿主元素",
        ["LoadRebar_Result"]           = "成功放置 {0}/{1} 根钢筋。",
        ["Tx_LoadRebar"]               = "RalnoVan: 钢筋导入",

        // ── View Generator (Footing / Beam / Column) ────────────────────────
        ["View_FootingTitle"]          = "基础视图生成器",
        ["View_FootingHeader"]         = "创建基础剖面视图",
        ["View_BeamTitle"]             = "梁视图生成器",
        ["View_BeamHeader"]            = "创建梁剖面视图",
        ["View_ColumnTitle"]           = "柱视图生成器",
        ["View_ColumnHeader"]          = "创建柱剖面视图",
        ["View_LongSection"]           = "纵剖面",
        ["View_CrossSection"]          = "横剖面",
        ["View_PlanSection"]           = "平面剖面",
        ["View_Offset"]                = "偏移量 (mm):",
        ["View_SelFootings"]           = "选择基础后点击完成",
        ["View_SelBeams"]              = "选择梁后点击完成",
        ["View_SelColumns"]            = "选择柱后点击完成",
        ["View_Created"]               = "已创建 {0} 个剖面视图。",
        ["Tx_FootingView"]             = "RalnoVan: 基础视图",
        ["Tx_BeamView"]                = "RalnoVan: 梁视图",
        ["Tx_ColumnView"]              = "RalnoVan: 柱视图",

        // ── Typical Generator (BeamTypical / ColumnTypical / RColumnTypical)
        ["Typical_BeamTitle"]          = "梁标准详图",
        ["Typical_BeamHeader"]         = "梁标准横截面",
        ["Typical_ColumnTitle"]        = "柱标准详图",
        ["Typical_ColumnHeader"]       = "柱标准横截面",
        ["Typical_RColumnTitle"]       = "圆柱标准详图",
        ["Typical_RColumnHeader"]      = "圆柱标准截面",
        ["Typical_Width"]              = "宽度 (mm):",
        ["Typical_Height"]             = "高度 (mm):",
        ["Typical_Depth"]              = "深度 (mm):",
        ["Typical_Diameter"]           = "直径 (mm):",
        ["Typical_TopBars"]            = "上部纵筋:",
        ["Typical_BotBars"]            = "下部纵筋:",
        ["Typical_TotalBars"]          = "总数量:",
        ["Typical_StirrupSpacing"]     = "箍筋间距 (mm):",
        ["Typical_Cover"]              = "保护层 (mm):",
        ["Tx_BeamTypical"]             = "RalnoVan: 梁标准图",
        ["Tx_ColumnTypical"]           = "RalnoVan: 柱标准图",
        ["Tx_RColumnTypical"]          = "RalnoVan: 圆柱标准图",

        // ── About Dialog ──────────────────────────────────────────────────────
        ["About_Title"]                 = "关于 RalnoVan",
        ["About_Version"]               = "版本:",
        ["About_Description"]           = "Revit 专业钢筋自动化插件。",
        ["About_Company"]               = "公司:",
        ["About_Platform"]              = "平台:",
        ["About_Framework"]             = "框架:",
        ["About_Copyright"]             = "© 2025 Evvilin. All rights reserved.",
        ["About_Close"]                 = "关闭",

        // ── License Dialog ────────────────────────────────────────────────────
        ["License_Title"]               = "许可证验证",
        ["License_Key"]                 = "许可证密钥:",
        ["License_Validate"]            = "验证",
        ["License_Close"]               = "关闭",
        ["License_StatusValid"]         = "许可证有效。",
        ["License_StatusInvalid"]       = "无效的许可证密钥。",
        ["License_StatusEmpty"]         = "请输入许可证密钥。",
    };
}
