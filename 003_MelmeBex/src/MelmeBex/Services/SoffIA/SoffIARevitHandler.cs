using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelmeBex.Services.SoffIA;

/// <summary>
/// Handler del ExternalEvent: ejecuta comandos sobre el documento Revit en el hilo correcto.
/// </summary>
public sealed class SoffIARevitHandler : IExternalEventHandler
{
    public enum OpKind { GetInfo, ListLevels, ListViews, ActivateView, CreateWall, SaveDocument, ZoomFit,
        ListSchedules, GetSchedule, ListSheets, ListRooms, GetElement, GetSelection, SelectElement, ViewImage, Custom }

    public sealed class RevitInfo
    {
        public int    LevelCount   { get; set; }
        public int    ViewCount    { get; set; }
        public string RevitVersion { get; set; } = "";
        public string Username     { get; set; } = "";
        public string ProjectTitle { get; set; } = "";
        public string ProjectPath  { get; set; } = "";
        public string ActiveView   { get; set; } = "";
    }

    public RevitInfo LastInfo { get; private set; } = new RevitInfo();
    public string GetName() => "SoffIA.Revit.Handler";

    private readonly ExternalEvent       _event;
    private readonly object              _gate = new();
    private TaskCompletionSource<object> _tcs;
    private OpKind                       _pendingKind;
    private Dictionary<string, object>   _pendingArgs;

    public SoffIARevitHandler(UIApplication uiApp)
    {
        _event = ExternalEvent.Create(this);
    }

    /// <summary>
    /// Encola un comando y espera el resultado (con timeout). Solo uno a la vez.
    /// </summary>
    public Task<object> RequestAsync(OpKind kind, Dictionary<string, object> args, int timeoutMs = 15000)
    {
        TaskCompletionSource<object> tcs;
        lock (_gate)
        {
            if (_tcs != null && !_tcs.Task.IsCompleted)
                return Task.FromResult<object>(OK("ok", false, "error", "busy"));
            _tcs = tcs   = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingKind = kind;
            _pendingArgs = args;
        }

        _event.Raise();
        _ = Task.Delay(timeoutMs).ContinueWith(_ =>
        {
            if (!tcs.Task.IsCompleted) tcs.TrySetResult(OK("ok", false, "error", "timeout"));
        });
        return tcs.Task;
    }

    public static OpKind MapKind(string command) => command?.ToLowerInvariant() switch
    {
        "info" or "getinfo"                => OpKind.GetInfo,
        "levels" or "list_levels"          => OpKind.ListLevels,
        "views" or "list_views"            => OpKind.ListViews,
        "activate_view" or "openview" or "open_view" => OpKind.ActivateView,
        "create_wall" or "createwall"      => OpKind.CreateWall,
        "save"                             => OpKind.SaveDocument,
        "zoom_fit" or "zoomfit"            => OpKind.ZoomFit,
        "schedules" or "list_schedules"    => OpKind.ListSchedules,
        "schedule" or "get_schedule"       => OpKind.GetSchedule,
        "sheets" or "list_sheets"          => OpKind.ListSheets,
        "rooms" or "list_rooms"            => OpKind.ListRooms,
        "element" or "get_element"         => OpKind.GetElement,
        "selection" or "get_selection"     => OpKind.GetSelection,
        "select" or "select_element"       => OpKind.SelectElement,
        "view_image" or "viewimage"        => OpKind.ViewImage,
        _                                  => OpKind.Custom,
    };

    // ---------------- Ejecución en el hilo de Revit ----------------

    public void Execute(UIApplication app)
    {
        if (_tcs == null) return;
        try
        {
            object result = _pendingKind switch
            {
                OpKind.GetInfo      => DoGetInfo(app),
                OpKind.ListLevels   => DoListLevels(app),
                OpKind.ListViews    => DoListViews(app),
                OpKind.ActivateView => DoActivateView(app, _pendingArgs),
                OpKind.CreateWall   => DoCreateWall(app, _pendingArgs),
                OpKind.SaveDocument => DoSave(app),
                OpKind.ZoomFit      => DoZoomFit(app),
                OpKind.ListSchedules=> DoListSchedules(app),
                OpKind.GetSchedule  => DoGetSchedule(app, _pendingArgs),
                OpKind.ListSheets   => DoListSheets(app),
                OpKind.ListRooms    => DoListRooms(app),
                OpKind.GetElement   => DoGetElement(app, _pendingArgs),
                OpKind.GetSelection => DoGetSelection(app),
                OpKind.SelectElement=> DoSelectElement(app, _pendingArgs),
                OpKind.ViewImage    => DoViewImage(app, _pendingArgs),
                _ => OK("ok", false, "error", "unknown_command"),
            };
            _tcs.TrySetResult(result);
        }
        catch (Exception ex) { _tcs.TrySetResult(OK("ok", false, "error", ex.Message)); }
    }

    // ------------------------------ Comandos ------------------------------

    private object DoGetInfo(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        var info = new RevitInfo
        {
            RevitVersion = app.Application?.VersionNumber ?? "?",
            Username     = app.Application?.Username ?? "",
            ProjectTitle = doc?.Title ?? "",
            ProjectPath  = doc?.PathName ?? "",
            ActiveView   = doc?.ActiveView?.Name ?? "",
            LevelCount   = doc == null ? 0 : new FilteredElementCollector(doc).OfClass(typeof(Level)).GetElementCount(),
            ViewCount    = doc == null ? 0 : new FilteredElementCollector(doc).OfClass(typeof(View)).GetElementCount(),
        };
        LastInfo = info;
        return OK("ok", true, "info", InfoToDict(info));
    }

    private static Dictionary<string, object> InfoToDict(RevitInfo i) => new()
    {
        ["revitVersion"] = i.RevitVersion, ["username"] = i.Username,
        ["projectTitle"] = i.ProjectTitle, ["projectPath"] = i.ProjectPath,
        ["activeView"] = i.ActiveView, ["levelCount"] = i.LevelCount, ["viewCount"] = i.ViewCount,
    };

    private object DoListLevels(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc == null) return OK("ok", false, "error", "no_document");
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation)
            .Select(l => (object)OK("id", ElementIdValue(l.Id), "name", l.Name, "elevation", l.Elevation))
            .ToList();
        return OK("ok", true, "levels", levels);
    }

    private object DoListViews(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc == null) return OK("ok", false, "error", "no_document");
        var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate)
            .Select(v => (object)OK("id", ElementIdValue(v.Id), "name", v.Name, "type", v.ViewType.ToString()))
            .ToList();
        return OK("ok", true, "views", views);
    }

    private object DoActivateView(UIApplication app,
        Dictionary<string, object> args)
    {
        var ui = app.ActiveUIDocument;
        var doc = ui?.Document;
        if (ui == null || doc == null) return OK("ok", false, "error", "no_document");

        int viewId = args != null && args.TryGetValue("id", out var idv) && idv != null
            ? Convert.ToInt32(idv.ToString()) : -1;
        if (viewId < 0) return OK("ok", false, "error", "missing_id");

        var view = doc.GetElement(ElementIdConverter.ToElementId(viewId)) as View;
        if (view == null || view.IsTemplate) return OK("ok", false, "error", "view_not_found");
        ui.ActiveView = view;
        return OK("ok", true, "activated", view.Name);
    }

    private object DoCreateWall(UIApplication app,
        Dictionary<string, object> args)
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc == null) return OK("ok", false, "error", "no_document");

        double x1 = ToD(args, "x1", 0), y1 = ToD(args, "y1", 0);
        double x2 = ToD(args, "x2", 10), y2 = ToD(args, "y2", 0);
        double height = ToD(args, "height", 9.84);
        var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation).FirstOrDefault();
        if (level == null) return OK("ok", false, "error", "no_level");
        var wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault();
        if (wallType == null) return OK("ok", false, "error", "no_walltype");

        using var tx = new Transaction(doc, "SoffIA Create Wall");
        tx.Start();
        var line = Line.CreateBound(new XYZ(x1, y1, 0), new XYZ(x2, y2, 0));
        var wall = Wall.Create(doc, line, wallType.Id, level.Id, height, 0, false, false);
        tx.Commit();
        return OK("ok", true, "wallId", ElementIdValue(wall.Id));
    }

    private object DoSave(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc == null) return OK("ok", false, "error", "no_document");
        doc.Save();
        return OK("ok", true, "saved", doc.Title);
    }

    private object DoZoomFit(UIApplication app)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc == null) return OK("ok", false, "error", "no_document");
        var uiView = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id);
        uiView?.ZoomToFit();
        return OK("ok", true);
    }

    private object DoListSchedules(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc == null) return OK("ok", false, "error", "no_document");
        var lista = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
            .Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule)
            .OrderBy(v => v.Name)
            .Select(v => (object)OK("id", ElementIdValue(v.Id), "name", v.Name, "category", CategoriaDe(v)))
            .ToList();
        return OK("ok", true, "schedules", lista);
    }

    private static string CategoriaDe(ViewSchedule v)
    {
        try
        {
            var catId = v.Definition?.CategoryId;
            if (catId == null || catId == ElementId.InvalidElementId) return "";
            return Category.GetCategory(v.Document, catId)?.Name ?? "";
        }
        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("SoffIA", nameof(CategoriaDe), ex); return ""; }
    }

    private object DoGetSchedule(UIApplication app, Dictionary<string, object> args)
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc == null) return OK("ok", false, "error", "no_document");
        long id = ToL(args, "id", -1);
        if (id < 0) return OK("ok", false, "error", "missing_id");
        if (doc.GetElement(ElementIdConverter.ToElementId((int)id)) is not ViewSchedule tabla)
            return OK("ok", false, "error", "schedule_not_found");

        int max = (int)ToL(args, "max", 300);
        max = Math.Max(1, Math.Min(max, 2000));

        var cuerpo = tabla.GetTableData().GetSectionData(SectionType.Body);
        int filas    = cuerpo.NumberOfRows;
        int columnas = cuerpo.NumberOfColumns;

        int inicio = tabla.Definition.ShowHeaders ? 1 : 0;
        var encabezados = new List<object>();
        for (int c = 0; c < columnas; c++) encabezados.Add(Texto(tabla, SectionType.Body, 0, c, columnas, cuerpo, c));

        var filasDatos = new List<object>();
        for (int r = inicio; r < filas && filasDatos.Count < max; r++)
        {
            var fila = new List<object>();
            bool algo = false;
            for (int c = 0; c < columnas; c++)
            {
                string v = Celda(tabla, SectionType.Body, r, c);
                if (!string.IsNullOrWhiteSpace(v)) algo = true;
                fila.Add(v);
            }
            if (algo) filasDatos.Add(fila);
        }
        return OK("ok", true, "name", tabla.Name, "columns", encabezados, "rows", filasDatos,
                  "total", filas - inicio, "shown", filasDatos.Count);
    }

    /// <summary>El texto de una celda; si viene vacío, cae al nombre del campo.</summary>
    private static string Texto(ViewSchedule tabla, SectionType seccion, int fila, int columna,
                                int columnas, TableSectionData cuerpo, int indice)
    {
        string v = tabla.Definition.ShowHeaders ? Celda(tabla, seccion, fila, columna) : "";
        if (!string.IsNullOrWhiteSpace(v)) return v;
        try
        {
            var f = tabla.Definition.GetFieldOrder().Select(i => tabla.Definition.GetField(i))
                         .Where(x => !x.IsHidden).ElementAtOrDefault(indice);
            if (f != null) return f.GetName();
        }
        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("SoffIA", nameof(Texto), ex); }
        return "";
    }

    private static string Celda(ViewSchedule tabla, SectionType seccion, int fila, int columna)
    {
        try { return tabla.GetCellText(seccion, fila, columna) ?? ""; }
        catch (Exception) { return ""; }
    }

    private object DoListSheets(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc == null) return OK("ok", false, "error", "no_document");
        var hojas = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(h => !h.IsTemplate)
            .OrderBy(h => h.SheetNumber)
            .Select(h => (object)OK(
                "id", ElementIdValue(h.Id), "number", h.SheetNumber, "name", h.Name,
                "views", h.GetAllPlacedViews().Count))
            .ToList();
        return OK("ok", true, "sheets", hojas);
    }

    private object DoListRooms(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc == null) return OK("ok", false, "error", "no_document");
        var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType().Cast<Element>()
            .Select(e => (object)OK(
                "id", ElementIdValue(e.Id), "name", e.Name,
                "number", Parametro(e, BuiltInParameter.ROOM_NUMBER),
                "level",  Parametro(e, BuiltInParameter.ROOM_LEVEL_ID),
                "area",   Parametro(e, BuiltInParameter.ROOM_AREA)))
            .ToList();
        return OK("ok", true, "rooms", rooms);
    }

    private static string Parametro(Element e, BuiltInParameter bip)
    {
        try
        {
            var p = e.get_Parameter(bip);
            return p == null ? "" : p.AsValueString() ?? p.AsString() ?? "";
        }
        catch (Exception) { return ""; }
    }

    private object DoGetElement(UIApplication app, Dictionary<string, object> args)
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc == null) return OK("ok", false, "error", "no_document");
        long id = ToL(args, "id", -1);
        if (id < 0) return OK("ok", false, "error", "missing_id");
        var el = doc.GetElement(ElementIdConverter.ToElementId((int)id));
        if (el == null) return OK("ok", false, "error", "element_not_found");

        // Cada parámetro en su forma legible: AsValueString ya lo da en las unidades
        // del proyecto (áreas, longitudes, texto).
        var parametros = new List<object>();
        foreach (Parameter p in el.Parameters)
        {
            try
            {
                string valor = p.AsValueString() ?? p.AsString() ?? "";
                if (string.IsNullOrWhiteSpace(valor)) continue;
                parametros.Add(OK("name", p.Definition?.Name ?? "", "value", valor));
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("SoffIA", nameof(DoGetElement), ex); }
        }

        return OK(
            "ok",         true,
            "id",         ElementIdValue(el.Id),
            "name",       el.Name ?? "",
            "category",   el.Category?.Name ?? "",
            "type",       doc.GetElement(el.GetTypeId())?.Name ?? "",
            "parameters", parametros.OrderBy(x => ((Dictionary<string, object>)x)["name"]?.ToString()).ToList());
    }

    private object DoGetSelection(UIApplication app)
    {
        var uidoc = app.ActiveUIDocument;
        var doc   = uidoc?.Document;
        if (uidoc == null || doc == null) return OK("ok", false, "error", "no_document");
        var lista = uidoc.Selection.GetElementIds().Select(i => doc.GetElement(i))
            .Where(e => e != null)
            .Select(e => (object)OK("id", ElementIdValue(e.Id), "name", e.Name ?? "",
                                    "category", e.Category?.Name ?? ""))
            .ToList();
        return OK("ok", true, "selection", lista);
    }

    private object DoSelectElement(UIApplication app, Dictionary<string, object> args)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc == null) return OK("ok", false, "error", "no_document");
        long id = ToL(args, "id", -1);
        if (id < 0) return OK("ok", false, "error", "missing_id");
        var ids = new List<ElementId> { ElementIdConverter.ToElementId((int)id) };
        uidoc.Selection.SetElementIds(ids);
        uidoc.ShowElements(ids);
        return OK("ok", true, "selected", id);
    }

    /// <summary>La vista activa (o la indicada) renderizada a PNG en base64.</summary>
    private object DoViewImage(UIApplication app, Dictionary<string, object> args)
    {
        var uidoc = app.ActiveUIDocument;
        var doc   = uidoc?.Document;
        if (uidoc == null || doc == null) return OK("ok", false, "error", "no_document");

        long id = ToL(args, "id", -1);
        View target = id >= 0 ? doc.GetElement(ElementIdConverter.ToElementId((int)id)) as View : doc.ActiveView;
        if (target == null || target.IsTemplate) return OK("ok", false, "error", "view_not_found");

        int ancho = (int)ToL(args, "width", 1400);
        ancho = Math.Max(400, Math.Min(ancho, 3000));

        // Revit exporta a fichero: se hace a la carpeta temporal y se lee de vuelta.
        string carpeta = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SoffIA");
        System.IO.Directory.CreateDirectory(carpeta);
        string basePath = System.IO.Path.Combine(carpeta, "vista_" + Guid.NewGuid().ToString("N"));

        var opts = new ImageExportOptions
        {
            ZoomType           = ZoomFitType.FitToPage,
            PixelSize          = ancho,
            FilePath           = basePath,
            FitDirection       = FitDirectionType.Horizontal,
            HLRandWFViewsFileType = ImageFileType.PNG,
            ShadowViewsFileType   = ImageFileType.PNG,
            ImageResolution    = ImageResolution.DPI_150,
            ExportRange        = ExportRange.SetOfViews,
        };
        opts.SetViewsAndSheets(new List<ElementId> { target.Id });
        doc.ExportImage(opts);

        // Revit añade un sufijo al nombre del fichero exportado.
        string generado = System.IO.Directory.GetFiles(carpeta, System.IO.Path.GetFileName(basePath) + "*")
                                              .FirstOrDefault();
        if (generado == null) return OK("ok", false, "error", "export_failed");

        byte[] png = System.IO.File.ReadAllBytes(generado);
        try { System.IO.File.Delete(generado); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("SoffIA", nameof(DoViewImage), ex); }

        return OK(
            "ok",    true,
            "name",  target.Name,
            "mime",  "image/png",
            "image", Convert.ToBase64String(png));
    }

    // ------------------------------ Utilidades ------------------------------

    private static long ToL(Dictionary<string, object> args, string key, long def = 0)
    {
        if (args == null || !args.TryGetValue(key, out var v) || v == null) return def;
        return long.TryParse(v.ToString(), out var x) ? x : def;
    }
    private static Dictionary<string, object> OK(params object[] kv)
    {
        var d = new Dictionary<string, object>(kv.Length / 2);
        for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }
    private static double ToD(Dictionary<string, object> args, string key, double def = 0.0)
    {
        if (args == null || !args.TryGetValue(key, out var v) || v == null) return def;
        return Convert.ToDouble(v.ToString(), global::System.Globalization.CultureInfo.InvariantCulture);
    }
    private static long ElementIdValue(ElementId id) {
#if REVIT2024_OR_GREATER
        return id.Value;
#else
        return id.IntegerValue;
#endif
    }
}
