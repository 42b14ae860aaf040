/*
 * Groups the curve records of CurveInfoBuilder into the lines-per-view summary: one row per view,
 * line style and kind with its count, the lines that belong to no view (model lines), the number of
 * views holding lines and the count per kind. Records of view templates are left out unless asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.BrickEdges
{
    /// <summary>Kind of a curve element, as CurveInfoBuilder reads it.</summary>
    public enum CurveKind
    {
        Modelo,
        Detalle,
        Simbolica,
        Referencia,
        SeparacionAmbiente,
        SeparacionArea,
        SeparacionEspacio,
        Boceto,
        Otra
    }

    /// <summary>One curve element: its kind, line style and, when it belongs to a view, that view.</summary>
    public sealed class ViewRecord
    {
        public CurveKind Clase { get; set; } = CurveKind.Otra;
        public string Estilo { get; set; } = string.Empty;
        /// <summary>0 when the curve belongs to no view.</summary>
        public long VistaId { get; set; }
        public string Vista { get; set; } = string.Empty;
        public string TipoVista { get; set; } = string.Empty;
        public bool EsPlantilla { get; set; }
    }

    /// <summary>Lines of one style and kind in one view.</summary>
    public sealed class ViewSummaryRow
    {
        public long VistaId { get; set; }
        public string Vista { get; set; } = string.Empty;
        public string TipoVista { get; set; } = string.Empty;
        public string Estilo { get; set; } = string.Empty;
        public CurveKind Clase { get; set; }
        public int Cantidad { get; set; }
    }

    public sealed class ViewSummary
    {
        public List<ViewSummaryRow> Filas { get; } = new List<ViewSummaryRow>();
        /// <summary>Curves that belong to no view.</summary>
        public int TotalEnModelo { get; set; }
        public int VistasAfectadas { get; set; }
        /// <summary>Lines per kind over the rows.</summary>
        public Dictionary<CurveKind, int> PorClase { get; } = new Dictionary<CurveKind, int>();
    }

    public static class ViewSummaryBuilder
    {
        /// <summary>Detail and model lines are the ones drawn by hand.</summary>
        public static bool IsHandDrawn(CurveKind clase) => clase == CurveKind.Detalle || clase == CurveKind.Modelo;

        /// <summary>
        /// Rows are ordered by view name, then by count from most to fewest lines.
        /// </summary>
        public static ViewSummary BuildSummary(IEnumerable<ViewRecord> registros, bool incluirPlantillas)
        {
            var resumen = new ViewSummary();
            var enVistas = new List<ViewRecord>();
            foreach (var r in registros ?? Enumerable.Empty<ViewRecord>())
            {
                if (r == null) continue;
                if (r.VistaId <= 0) { resumen.TotalEnModelo++; continue; }
                if (r.EsPlantilla && !incluirPlantillas) continue;
                enVistas.Add(r);
            }

            resumen.Filas.AddRange(enVistas
                .GroupBy(r => (r.VistaId, r.Estilo, r.Clase))
                .Select(g => new ViewSummaryRow
                {
                    VistaId = g.Key.VistaId,
                    Vista = g.First().Vista,
                    TipoVista = g.First().TipoVista,
                    Estilo = g.Key.Estilo,
                    Clase = g.Key.Clase,
                    Cantidad = g.Count()
                })
                .OrderBy(f => f.Vista, StringComparer.CurrentCultureIgnoreCase)
                .ThenByDescending(f => f.Cantidad));

            resumen.VistasAfectadas = resumen.Filas.Select(f => f.VistaId).Distinct().Count();
            foreach (var f in resumen.Filas)
                resumen.PorClase[f.Clase] = (resumen.PorClase.TryGetValue(f.Clase, out int n) ? n : 0) + f.Cantidad;
            return resumen;
        }
    }
}
