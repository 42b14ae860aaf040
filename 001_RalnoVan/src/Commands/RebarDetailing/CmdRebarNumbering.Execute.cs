/*
 * The run of the numbering command, which no part held: the settings stored last time open in
 * RebarNumberingWindow, whose collector gives the rebars of the chosen scope (active view, whole
 * model or current selection); on Apply the planned groups' marks are written to the target
 * parameter (and to Comments when asked) in one transaction, and the settings are kept for the
 * next run. When the sequence restarts per pour partition, each partition (the value the partition
 * command wrote) numbers its groups again from the start number, in the same group order.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.Services;
using RalnoVan.UI.Views;
using RebarPlacement;

namespace RalnoVan.Commands.RebarDetailing;

public sealed partial class CmdRebarNumbering
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        => SelectionToolBase.Run(data, ref message, "CmdRebarNumbering", (uidoc, svc) =>
        {
            Document doc = uidoc.Document;
            var cfg = EvvilinSettings.Load<RebarNumberingConfig>();
            var win = new RebarNumberingWindow(cfg, new RebarNumberingService(), scope => Barras(uidoc, scope));
            if (DialogExtensions.ShowDialogSafe(win) != true) return Result.Cancelled;
            EvvilinSettings.Save(cfg);

            int escritas;
            using (var t = new Transaction(doc, Lang.Get("Num_Title")))
            {
                t.Start();
                escritas = Aplicar(win.Groups, cfg, EvvilinSettings.Load<RebarPartitionConfig>().TargetParameter);
                t.Commit();
            }
            Log.Info($"CmdRebarNumbering: {win.Groups.Count} marcas en {escritas} barras");
            return Result.Succeeded;
        });

    /// <summary>Barras del ámbito: las de la vista activa, las del modelo o las seleccionadas.</summary>
    public static List<Rebar> Barras(UIDocument uidoc, NumberingScope scope)
    {
        Document doc = uidoc.Document;
        if (scope == NumberingScope.Selection)
            return uidoc.Selection.GetElementIds().Select(doc.GetElement).OfType<Rebar>().ToList();
        var col = scope == NumberingScope.ActiveView && uidoc.ActiveView != null
            ? new FilteredElementCollector(doc, uidoc.ActiveView.Id)
            : new FilteredElementCollector(doc);
        return col.OfClass(typeof(Rebar)).Cast<Rebar>().ToList();
    }

    /// <summary>Escribe la marca de cada grupo en sus barras; devuelve cuántas barras la recibieron.
    /// Una barra sin el parámetro destino, o con él de sólo lectura, se salta. Con reinicio por
    /// partición, la marca se rehace por partición (<paramref name="parametroParticion"/>).</summary>
    public static int Aplicar(IEnumerable<RebarNumberingService.NumberingGroup> grupos, RebarNumberingConfig cfg,
        string parametroParticion = "Partition")
    {
        var siguiente = new Dictionary<string, int>();
        var asignada = new Dictionary<(string, RebarNumberingService.NumberingGroup), string>();
        int n = 0;
        foreach (var g in grupos)
            foreach (var r in g.Rebars)
            {
                string marca = g.Mark;
                if (cfg.RestartPerPartition)
                {
                    string particion = r.LookupParameter(parametroParticion)?.AsString() ?? "";
                    if (!asignada.TryGetValue((particion, g), out marca))
                    {
                        int num = siguiente.TryGetValue(particion, out int s) ? s : cfg.StartNumber;
                        siguiente[particion] = num + 1;
                        string texto = cfg.PadWidth > 0 ? num.ToString(new string('0', cfg.PadWidth)) : num.ToString();
                        marca = asignada[(particion, g)] = cfg.Prefix + texto;
                    }
                }
                Parameter? p = cfg.TargetParameter == "Mark"
                    ? r.get_Parameter(BuiltInParameter.ALL_MODEL_MARK) ?? r.LookupParameter("Mark")
                    : r.LookupParameter(cfg.TargetParameter);
                if (p == null || p.IsReadOnly || !p.Set(marca)) continue;
                n++;
                if (cfg.AlsoWriteComments)
                    (r.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) ?? r.LookupParameter("Comments"))?.Set(marca);
            }
        return n;
    }
}
