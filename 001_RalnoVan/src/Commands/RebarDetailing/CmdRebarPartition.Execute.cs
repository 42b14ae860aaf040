/*
 * The run of the partition command, which no part held: the rebars selected (or picked) get their
 * pour partition written to the target parameter. The partition name is the template with
 * {NIVEL} (the host's level, else the bar's) and {SECTOR} filled in; the sector comes from the
 * source the settings name (the bar's or its host's sector parameter, the host's parameter, or the
 * workset); by level, the name is the level alone. Bars with no sector are skipped, or take the
 * fallback sector; bars that already hold a partition are kept unless overwriting is asked. The
 * host's pour date can be copied to the bar as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.UI.Views;
using RebarPlacement;

namespace RalnoVan.Commands.RebarDetailing;

public sealed partial class CmdRebarPartition
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        => SelectionToolBase.Run(data, ref message, "CmdRebarPartition", (uidoc, svc) =>
        {
            Document doc = uidoc.Document;
            var barras = SelectionToolBase.RebarSelectionOrPick(uidoc, Lang.Get("SelR_PickRebar"))
                .Select(doc.GetElement).OfType<Rebar>().ToList();
            if (barras.Count == 0) return Result.Cancelled;

            // Nombres de parámetros de los anfitriones, para el desplegable del sector.
            var parametros = barras.Select(b => doc.GetElement(b.GetHostId())).Where(h => h != null)
                .SelectMany(h => h!.Parameters.Cast<Parameter>()).Select(p => p.Definition?.Name ?? "")
                .Where(n => n.Length > 0).Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

            var cfg = EvvilinSettings.Load<RebarPartitionConfig>();
            if (DialogExtensions.ShowDialogSafe(new RebarPartitionWindow(cfg, parametros)) != true) return Result.Cancelled;
            EvvilinSettings.Save(cfg);

            int escritas;
            using (var t = new Transaction(doc, Lang.Get("Part_Title")))
            {
                t.Start();
                escritas = Aplicar(doc, barras, cfg);
                t.Commit();
            }
            Log.Info($"CmdRebarPartition: {escritas} de {barras.Count} barras");
            return Result.Succeeded;
        });

    /// <summary>Escribe la partición (y la fecha de vaciado si se pide) en cada barra; devuelve
    /// cuántas barras recibieron partición.</summary>
    public static int Aplicar(Document doc, IEnumerable<Rebar> barras, RebarPartitionConfig cfg)
    {
        int n = 0;
        foreach (var r in barras)
        {
            Parameter? destino = cfg.TargetParameter == "Partition"
                ? r.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM) ?? r.LookupParameter(cfg.TargetParameter)
                : r.LookupParameter(cfg.TargetParameter);
            if (destino == null || destino.IsReadOnly) continue;
            if (!cfg.Overwrite && !string.IsNullOrEmpty(Valor(destino))) continue;
            string? nombre = Particion(doc, r, cfg);
            if (nombre == null || !destino.Set(nombre)) continue;
            n++;
            if (cfg.WritePourDate && cfg.PourDateParameter.Length > 0)
            {
                Element? host = doc.GetElement(r.GetHostId());
                string fecha = Valor(r.LookupParameter(cfg.PourDateParameter)) ?? Valor(host?.LookupParameter(cfg.PourDateParameter)) ?? "";
                if (fecha.Length > 0) Escribir(r, cfg.PourDateTarget, fecha);
            }
        }
        return n;
    }

    /// <summary>Nombre de la partición de la barra, o null si no tiene sector y se omiten.</summary>
    public static string? Particion(Document doc, Rebar r, RebarPartitionConfig cfg)
    {
        Element? host = doc.GetElement(r.GetHostId());
        ElementId nivelId = host != null && host.LevelId != ElementId.InvalidElementId ? host.LevelId : r.LevelId;
        string nivel = doc.GetElement(nivelId)?.Name ?? "";
        if (cfg.Source == PartitionSource.ByLevel)
            return cfg.NameTemplate.Replace("{NIVEL}", nivel).Replace("{SECTOR}", "").Trim('-', '_', ' ');

        string? sector = cfg.Source switch
        {
            PartitionSource.BySectorParameter => Valor(r.LookupParameter(cfg.SectorParameter)) ?? Valor(host?.LookupParameter(cfg.SectorParameter)),
            PartitionSource.ByHostParameter => Valor(host?.LookupParameter(cfg.SectorParameter)),
            _ => doc.GetWorksetTable().GetWorkset((host ?? r).WorksetId)?.Name,
        };
        if (string.IsNullOrWhiteSpace(sector))
        {
            if (cfg.SkipWhenNoSector) return null;
            sector = cfg.FallbackSector;
        }
        return cfg.NameTemplate.Replace("{NIVEL}", nivel).Replace("{SECTOR}", sector!.Trim());
    }

    private static string? Valor(Parameter? p)
    {
        if (p == null || !p.HasValue) return null;
        string? s = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    private static void Escribir(Element e, string parametro, string valor)
    {
        Parameter? p = parametro == "Comments"
            ? e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) ?? e.LookupParameter(parametro)
            : e.LookupParameter(parametro);
        if (p != null && !p.IsReadOnly) p.Set(valor);
    }
}
