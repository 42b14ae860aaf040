/*
 * Runs as the Revit external application. On startup it sets up logging, blocks until an
 * asynchronous licence check finishes and caches the result in static state, and initialises
 * localisation from Revit's UI language. It then builds one ribbon tab with seven panels, whose
 * buttons name command classes by full type name in this assembly. Commands read the cached
 * licence state through IsActivated or IsServiceActive, and ShowServicePortal can overwrite that
 * state later from the portal dialog's result. Btn makes each button and loads two icon sizes
 * through LoadIcon; AddLarge places one button alone, and AddStackedItems groups two or three.
 */
using System;
using System.Reflection;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;
using RalnoVan.Localization;
using RebarPlacement;
using StringTable = App.Text.StringTable;

namespace RalnoVan
{
    /// <summary>
    /// 插件入口：启动时校验许可证并创建功能区。
    /// </summary>
    public sealed class App : IExternalApplication
    {
        /// <summary>
        /// Used only in the shutdown log message.
        /// </summary>
        private const string AppName = "RalnoVan";

        /// <summary>
        /// 共享 SystemCore 实例，用于许可证检查和服务门户。
        /// </summary>
        private static SystemCore _core;

        /// <summary>
        /// 许可证校验是否通过。
        /// </summary>
        private static bool Activated { get; set; } = false;

        /// <summary>Whether the licence check passed; the commands call this before they run.</summary>
        public static bool IsActivated() => Activated;

        /// <summary>
        /// The commands ask for the licence state under this name too; it is the same state.
        /// </summary>
        public static bool IsServiceActive => Activated;

        /// <summary>
        /// 最近一次许可证检查结果。
        /// </summary>
        public static CheckResult GetLastCheckResult { get; private set; } = null;

        /// <summary>
        /// 当前插件版本号，从程序集版本动态读取。
        /// </summary>
        public static string GetVersionText { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.1";

        /// <summary>
        /// 以模态方式显示服务门户窗口。
        /// </summary>
        public static void ShowServicePortal()
        {
            // The cached licence state changes only if the dialog returns normally with a non-null
            // Result; any exception here is swallowed and the previous state is kept.
            try
            {
                // Depends on OnStartup having already assigned _core.
                var portal = new ServicePortal(_core, StringTable.GetStringResource5());
                // ShowDialog blocks until the window closes, so the Result read below is final.
                portal.ShowDialog();

                // 窗口关闭后若授权状态改变则更新缓存
                if (portal.Result != null)
                {
                    // Activated follows the new result's Valid flag, so a portal check can turn
                    // the commands on or off without restarting.
                    GetLastCheckResult = portal.Result;
                    Activated = GetLastCheckResult.Valid;
                }
            }
            catch (Exception)
            {
                // 静默失败，不影响主流程
            }
        }

        // ─── 生命周期 ─────────────────────────────────────────────

        public Result OnStartup(UIControlledApplication app)
        {
            // Any startup exception is logged, shown in a dialog with its full text, and turned
            // into Result.Failed.
            try
            {
                // Initialised first so every later step, including the catch block below, can
                // write to the log.
                RebarLogger.Initialize();
                RebarLogger.LogInfo($"Revit 版本: {app.ControlledApplication.VersionNumber}, Revit 语言: {app.ControlledApplication.Language}");

                // 创建 SystemCore
                _core = new SystemCore(StringTable.GetStringResource5());

                // 启动时阻塞等待许可证检查并缓存结果
                System.Threading.Tasks.Task.Run(async () =>
                {
                    // Task.Run puts the await on a thread-pool thread, and Wait blocks startup
                    // until it completes, so Activated is set before any button exists. An
                    // exception from CheckAsync comes out of Wait as an AggregateException and
                    // reaches the outer catch.
                    GetLastCheckResult = await _core.CheckAsync();
                    Activated = GetLastCheckResult.Valid;
                }).Wait();

                // Written after the blocking wait, so it reports the state the commands will see.
                RebarLogger.LogInfo($"许可证检查结果: {(Activated ? "授权可用" : "授权不可用")}");

                // 按 Revit 界面语言初始化多语言
                RalnoVan.Localization.Lang.Init(app.ControlledApplication.Language);

                // 创建选项卡（已存在时 Revit 会抛 ArgumentException，忽略即可）
                string tabName = RalnoVan.Localization.Lang.Get("UI_RibbonTab_Main");
                // Only Revit's ArgumentException is caught here; any other exception reaches the
                // outer handler and fails startup.
                try
                {
                    // The tab name comes from Lang.Get, so Lang.Init must run before this line;
                    // every panel below is created under this same localised name.
                    app.CreateRibbonTab(tabName);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    // 选项卡已存在，正常现象
                }

                // Each button loads its command class from this DLL path by full type name, so
                // every class string must match a type in this assembly, including its namespace.
                string asmPath = Assembly.GetExecutingAssembly().Location;

                // 本地化文本的简写
                Func<string, string> T = RalnoVan.Localization.Lang.Get;

                // ── 1. 图集生成 ──────────────────────────────────
                var panelAtlas = app.CreateRibbonPanel(tabName, T("UI_RibbonPanel_Atlas"));
                // The last argument is the icon base name; Btn appends _32.png and _16.png to it.
                AddLarge(panelAtlas, "AtlasGenerate",   T("UI_RibbonBtn_GenerateRebar"),    "RalnoVan.Commands.GenerateRebar.CmdArmadoAutomatico", asmPath, StringTable.GetStringResource16());
                AddLarge(panelAtlas, "SectionNaming",   T("UI_RibbonBtn_SectionNaming"),    "RebarAtlasHost.Commands.SectionNamingCmd",        asmPath, StringTable.GetStringResource20());
                AddLarge(panelAtlas, "SectionFix",      T("UI_RibbonBtn_SectionFix"),       "RebarAtlasHost.Commands.SectionArrowFlipCmd",     asmPath, StringTable.GetStringResource24());

                // Separates the large buttons from the stacked groups that follow.
                panelAtlas.AddSeparator();
                // AddStackedItems takes two or three buttons and shows them in one column of small
                // buttons.
                panelAtlas.AddStackedItems(
                    Btn("SectionSplit",     T("UI_RibbonBtn_SectionSplit"),     "RebarAtlasHost.Commands.SectionSplitCmd", asmPath, StringTable.GetStringResource28()),
                    Btn("RedrawPart",       T("UI_RibbonBtn_RedrawPart"),       "RebarAtlasHost.Commands.RedrawPartCmd",   asmPath, StringTable.GetStringResource32()),
                    Btn("AtlasFileManage",  T("UI_RibbonBtn_AtlasFileManage"),  "RebarAtlasHost.Commands.AtlasHostCmd",    asmPath, StringTable.GetStringResource36()));
                // In this group the name, label key, class name and icon base all come from the
                // string table; the label still goes through T, so that entry is used as a
                // localisation key.
                panelAtlas.AddStackedItems(
                    Btn(StringTable.GetStringResource37(), T(StringTable.GetStringResource38()), StringTable.GetStringResource39(), asmPath, StringTable.GetStringResource40()),
                    Btn(StringTable.GetStringResource41(), T(StringTable.GetStringResource42()), StringTable.GetStringResource43(), asmPath, StringTable.GetStringResource44()),
                    Btn(StringTable.GetStringResource45(), T(StringTable.GetStringResource46()), StringTable.GetStringResource47(), asmPath, StringTable.GetStringResource48()));
                // Holds only two buttons, so it forms a two-high stack.
                panelAtlas.AddStackedItems(
                    Btn("SectionArrowFlip", T("UI_RibbonBtn_SectionArrowFlip"), "RebarAtlasHost.Commands.SectionArrowFlipCmd", asmPath, StringTable.GetStringResource52()),
                    Btn("NodeTemplateMgr",  T("UI_RibbonBtn_NodeTemplateMgr"),  "RebarAtlasHost.Commands.NodeTemplateCmd",    asmPath, StringTable.GetStringResource56()));

                // ── 2. 配筋表 ──────────────────────────────────────
                var panelSchedule = app.CreateRibbonPanel(tabName, T("UI_RibbonPanel_Schedule"));
                // The schedule panel uses the same layout: one large button, a separator, then the
                // stacks.
                AddLarge(panelSchedule, "ScheduleGenerate",    T("UI_RibbonBtn_ScheduleGenerate"),    "RalnoVan.Commands.RebarDetailing.CmdBbs",          asmPath, StringTable.GetStringResource61());
                panelSchedule.AddSeparator();
                panelSchedule.AddStackedItems(
                    Btn("ScheduleReorder", T("UI_RibbonBtn_ScheduleReorder"), "RebarAtlasHost.Commands.ScheduleReorderCmd", asmPath, StringTable.GetStringResource65()),
                    Btn("ScheduleEdit",    T("UI_RibbonBtn_ScheduleEdit"),    "RebarAtlasHost.Commands.ScheduleEditCmd",    asmPath, StringTable.GetStringResource69()),
                    Btn("ScheduleDelete",  T("UI_RibbonBtn_ScheduleDelete"),  "RebarAtlasHost.Commands.ScheduleDeleteCmd",  asmPath, StringTable.GetStringResource73()));
                // A two-item stack that closes the schedule panel.
                panelSchedule.AddStackedItems(
                    Btn("ScheduleTable",   T("UI_RibbonBtn_ScheduleTable"),   "RalnoVan.Commands.RebarAnalysis.CmdBBS",      asmPath, StringTable.GetStringResource77()),
                    Btn("ScheduleLevel",   T("UI_RibbonBtn_ScheduleLevel"),   "RebarAtlasHost.Commands.ScheduleLevelCmd",   asmPath, StringTable.GetStringResource81()));

                // ── 3. 生成工具 ──────────────────────────────────
                var panelGenTools = app.CreateRibbonPanel(tabName, T("UI_RibbonPanel_GenTools"));
                // This panel has no large button, only one three-item stack.
                panelGenTools.AddStackedItems(
                    Btn("GenPreset", T("UI_RibbonBtn_GenPreset"), "RebarAtlasHost.Commands.GenPresetCmd", asmPath, StringTable.GetStringResource86()),
                    Btn("GenElem",   T("UI_RibbonBtn_GenElem"),   "RebarAtlasHost.Commands.GenElemCmd",   asmPath, StringTable.GetStringResource90()),
                    Btn("ElemSetup", T("UI_RibbonBtn_ElemSetup"), "RebarAtlasHost.Commands.ElemSetupCmd", asmPath, StringTable.GetStringResource94()));

                // ── 4. 审阅 ────────────────────────────────────
                var panelAudit = app.CreateRibbonPanel(tabName, T("UI_RibbonPanel_Audit"));
                // Again a single three-item stack with no large button.
                panelAudit.AddStackedItems(
                    Btn("MarkChange", T("UI_RibbonBtn_MarkChange"), "RalnoVan.GenManager.Audit.MarkChangeCmd", asmPath, StringTable.GetStringResource99()),
                    Btn("ExportAudit", T("UI_RibbonBtn_ExportAudit"), "RalnoVan.Commands.RebarAnalysis.CmdRevisionArmadura", asmPath, StringTable.GetStringResource103()),
                    Btn("AToB",        T("UI_RibbonBtn_AToB"),        "RalnoVan.Commands.ModifyRebar.CmdReplicarArmado", asmPath, StringTable.GetStringResource107()));

                // ── 5. 视图工具 ──────────────────────────────────
                var panelView = app.CreateRibbonPanel(tabName, T("UI_RibbonPanel_View"));
                // One large button followed by a two-item stack.
                AddLarge(panelView, "RenView",         T("UI_RibbonBtn_RenView"),         "RalnoVan.GenManager.Commands.RenView",         asmPath, StringTable.GetStringResource112());
                panelView.AddStackedItems(
                    Btn("ExcelExport",     T("UI_RibbonBtn_ExcelExport"),     "RalnoVan.GenManager.Commands.ExcelExport",     asmPath, StringTable.GetStringResource116()),
                    Btn("UnifiedImport",   T("UI_RibbonBtn_UnifiedImport"),   "RalnoVan.GenManager.Commands.UnifiedImport",   asmPath, StringTable.GetStringResource120()));

                // ── 6. 构件编辑 ──────────────────────────────────
                var panelElement = app.CreateRibbonPanel(tabName, T("UI_RibbonPanel_Element"));
                // Large entry button for the element panel; the stacks after the separator hold
                // three buttons and then two.
                AddLarge(panelElement, "ElementEditing", T("UI_RibbonBtn_ElementEditing"), "RebarAtlasHost.Commands.ElementEditingCmd", asmPath, StringTable.GetStringResource125());
                panelElement.AddSeparator();
                panelElement.AddStackedItems(
                    Btn("AddRebar",      T("UI_RibbonBtn_AddRebar"),      "RalnoVan.Commands.ModifyRebar.CmdQuickRebar",   asmPath, StringTable.GetStringResource129()),
                    Btn("ExplodeRebar",  T("UI_RibbonBtn_ExplodeRebar"),  "RalnoVan.Commands.RebarDetailing.CmdExplodeRebarSet",asmPath, StringTable.GetStringResource133()),
                    Btn("CopyElement",   T("UI_RibbonBtn_CopyElement"),   "RebarAtlasHost.Commands.CopyElementCmd",   asmPath, StringTable.GetStringResource137()));
                panelElement.AddStackedItems(
                    Btn("DeleteElement", T("UI_RibbonBtn_DeleteElement"), "RebarAtlasHost.Commands.DeleteElementCmd", asmPath, StringTable.GetStringResource141()),
                    Btn("ResetRebarPos", T("UI_RibbonBtn_ResetRebarPos"), "RebarAtlasHost.Commands.ResetRebarPosCmd", asmPath, StringTable.GetStringResource145()));

                // ── 7. 服务管理 ──────────────────────────────────
                var panelService = app.CreateRibbonPanel(tabName, T("UI_RibbonPanel_Service"));
                // The service panel holds two stacked buttons and no large button.
                panelService.AddStackedItems(
                    Btn("ServicePortal", T("UI_RibbonBtn_ServicePortal"), "RalnoVan.Commands.ServicePortalCmd", asmPath, StringTable.GetStringResource150()),
                    Btn("ErrLibrary",    T("UI_RibbonBtn_ErrLibrary"),    "RalnoVan.Commands.ErrLibraryCmd",    asmPath, StringTable.GetStringResource154()));

                // Reached only if every panel and button was created without an exception.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                RebarLogger.LogExceptionWithContext("[Startup] ❌ OnStartup 异常", ex);
                // The dialog title is a literal and is not passed through Lang.
                TaskDialog.Show("Error_Startup", ex.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// Only writes a log line; nothing created at startup is torn down here.
        /// </summary>
        public Result OnShutdown(UIControlledApplication app)
        {
            RebarLogger.LogInfo($"[Shutdown] {AppName} 已退出");
            return Result.Succeeded;
        }

        // ─── 内部工具 ─────────────────────────────────────────────

        /// <summary>
        /// 添加大号按钮（面板顶部主功能入口）。
        /// </summary>
        private static void AddLarge(RibbonPanel panel, string name, string text, string className, string asm, string iconBase)
        {
            // AddItem shows the single button at full size, using its 32×32 LargeImage.
            panel.AddItem(Btn(name, text, className, asm, iconBase));
        }


        /// <summary>
        /// 构建 PushButtonData，并加载 32×32 与 16×16 PNG 图标。
        /// </summary>
        private static PushButtonData Btn(
            string name, string text, string className, string asm, string iconBase)
        {
            // Revit creates the command object from the class name and assembly path only when the
            // button is clicked.
            var btn = new PushButtonData(name, text, asm, className);

            // For iconBase "X" this loads "X_32.png" as the large image and "X_16.png" as the
            // small one; a null from LoadIcon still leaves a usable button with no image.
            btn.LargeImage = LoadIcon(iconBase + "_32.png");
            btn.Image      = LoadIcon(iconBase + "_16.png");

            // Underscores in the label become spaces, so "A_B" shows as "A B".
            btn.ToolTip = text.Replace("_", " ");
            return btn;
        }

        /// <summary>
        /// 按固定 URI 前缀加载 PNG 图标，加载失败时返回 null。
        /// 文件名格式：{图标名}_16.png / {图标名}_32.png
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage LoadIcon(string name)
        {
            // Any failure, such as a bad URI or a missing image, returns null instead of stopping
            // button creation.
            try
            {
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                // The single-argument Uri constructor needs an absolute URI, so the prefix must
                // supply the scheme and location; otherwise it throws and the icon is null.
                img.UriSource = new Uri(StringTable.GetStringResource162() + name);
                // OnLoad reads the whole image during EndInit, so load errors are raised inside
                // this try, and no source stream stays open afterwards.
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                img.EndInit();
                // Freezing makes the bitmap read-only so it can be shared across threads.
                img.Freeze();
                return img;
            }
            catch { return null; }
        }
    }
}
