/*
 * Plans rebar numbering: bars that count as the same piece (same shape, diameter, length within
 * the tolerance and host, each only when the configuration asks for it) form one group, and the
 * groups are ordered by the chosen sort so that consecutive marks go to them. Bars that already
 * carry a mark are left out unless existing marks are to be renumbered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RalnoVan.Services
{
    public sealed class RebarNumberingService
    {
        /// <summary>Barras que llevarán la misma marca.</summary>
        public sealed class NumberingGroup
        {
            public List<Rebar> Rebars { get; } = new List<Rebar>();
            public string Mark { get; set; } = "";
            public int BarCount => Rebars.Sum(r => Math.Max(1, r.Quantity));
            public double DiameterMm { get; set; }
            public double LengthMm { get; set; }
            public long HostId { get; set; }
            public string ShapeName { get; set; } = "";
        }

        public List<NumberingGroup> Plan(List<Rebar> rebars, RebarNumberingConfig cfg)
        {
            var piezas = rebars
                .Where(r => cfg.RenumberExisting || string.IsNullOrEmpty(Marca(r, cfg.TargetParameter)))
                .Select(r => (Rebar: r, Diametro: DiametroMm(r), Largo: LargoMm(r), Host: r.GetHostId().Value, Forma: Forma(r)))
                .ToList();

            var grupos = new List<NumberingGroup>();
            var porClave = piezas.GroupBy(p => (
                Forma: cfg.GroupByShape ? p.Forma : "",
                Diametro: cfg.GroupByDiameter ? p.Diametro : 0,
                Host: cfg.GroupByHost ? p.Host : 0));
            foreach (var clave in porClave)
            {
                NumberingGroup? actual = null;
                double inicio = 0;
                // Por largo: una nueva marca cuando el largo se aleja más que la holgura del primero del grupo.
                foreach (var p in clave.OrderBy(p => p.Largo))
                {
                    if (actual == null || (cfg.GroupByLength && p.Largo - inicio > cfg.LengthToleranceMm))
                    {
                        actual = new NumberingGroup { DiameterMm = p.Diametro, LengthMm = p.Largo, HostId = p.Host, ShapeName = p.Forma };
                        inicio = p.Largo;
                        grupos.Add(actual);
                    }
                    actual.Rebars.Add(p.Rebar);
                }
            }

            switch (cfg.Sort)
            {
                case NumberingSort.ByLength:
                    return grupos.OrderBy(g => g.LengthMm).ThenBy(g => g.DiameterMm).ToList();
                case NumberingSort.ByHost:
                    return grupos.OrderBy(g => g.HostId).ThenBy(g => g.DiameterMm).ThenBy(g => g.LengthMm).ToList();
                case NumberingSort.ByShape:
                    return grupos.OrderBy(g => g.ShapeName, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.DiameterMm).ThenBy(g => g.LengthMm).ToList();
                default:
                    return grupos.OrderBy(g => g.DiameterMm).ThenBy(g => g.LengthMm).ToList();
            }
        }

        private static string Marca(Rebar r, string parametro) =>
            (parametro == "Mark" ? r.get_Parameter(BuiltInParameter.ALL_MODEL_MARK) : null)?.AsString()
            ?? r.LookupParameter(parametro)?.AsString() ?? "";

        private static double DiametroMm(Rebar r) =>
            Math.Round(((r.Document?.GetElement(r.GetTypeId()) as RebarBarType)?.BarNominalDiameter ?? 0) * 304.8, 1);

        private static double LargoMm(Rebar r) =>
            (r.get_Parameter(BuiltInParameter.REBAR_SHAPE_LENGTH)?.AsDouble() ?? 0) * 304.8;

        private static string Forma(Rebar r) => r.Document?.GetElement(r.GetShapeId())?.Name ?? "";
    }
}
