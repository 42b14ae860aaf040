/*
 * Plain data for a column reinforcement preview: the vertical extent ZBottom to ZTop, bar and
 * stirrup diameters, the section profile and an optional axis, plus stirrup loops, open paths, bar
 * points, per-bar type names and hook directions, all as ColumnPlacer.Pt2 points.
 */
using System.Collections.Generic;
using RalnoVan.Helpers;
using Pt2 = RalnoVan.Helpers.ColumnPlacer.Pt2;

namespace RalnoVan.Models
{
    public sealed class ColumnPreviewData
    {
        public double ZBottom { get; set; }
        public double ZTop { get; set; }

        public double MainDiameterFt { get; set; }
        public double StirrupDiameterFt { get; set; }

        public List<Pt2> Profile { get; set; } = new List<Pt2>();
        /// <summary>
        /// AxisFrom and AxisTo are nullable, so the axis ends may be absent; Axis is a separate
        /// list.
        /// </summary>
        public Pt2? AxisFrom { get; set; }
        public Pt2? AxisTo { get; set; }

        public int CoreBarCount { get; set; }
        public bool CoverTooLarge { get; set; }
        public List<Pt2> StirrupPath { get; set; } = new List<Pt2>();
        /// <summary>
        /// StirrupPath is a single list of points, while StirrupLoops, OpenLoops, PlanOnlyLoops and
        /// PlanVoidLoops each hold several lists of points.
        /// </summary>
        public List<List<Pt2>> StirrupLoops { get; set; } = new List<List<Pt2>>();

        /// <summary>
        /// Caminos abiertos, aparte de los estribos cerrados.
        /// </summary>
        public List<List<Pt2>> OpenPaths { get; set; } = new List<List<Pt2>>();
        public List<List<Pt2>> OpenLoops { get; set; } = new List<List<Pt2>>();

        public List<List<Pt2>> PlanOnlyLoops { get; set; } = new List<List<Pt2>>();

        public List<List<Pt2>> PlanVoidLoops { get; set; } = new List<List<Pt2>>();

        /// <summary>
        /// Indica si se dibujan las barras verticales.
        /// </summary>
        public bool DrawVerticalBars { get; set; } = true;

        public List<Pt2> BarBounds { get; set; } = new List<Pt2>();
        public List<Pt2> Bars { get; set; } = new List<Pt2>();
        public List<Pt2> Axis { get; set; } = new List<Pt2>();

        /// <summary>
        /// Nombre de tipo de rebar por barra.
        /// </summary>
        public List<string> BarTypeNames { get; set; } = new List<string>();

        /// <summary>
        /// Longitud del gancho en pies; un valor negativo indica que no se fijó.
        /// </summary>
        public double HookLengthFt { get; set; } = -1.0;

        /// <summary>
        /// Dirección del gancho de cada barra.
        /// </summary>
        public List<Pt2> HookDirs { get; set; } = new List<Pt2>();

        /// <summary>
        /// Nombre del elemento destino.
        /// </summary>
        public string HostName { get; set; } = "";
    }
}
