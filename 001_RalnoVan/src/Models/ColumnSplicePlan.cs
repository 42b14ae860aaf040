/*
 * Holds one column's splice plan as plain settable properties: flags for whether a splice is
 * needed, active, by coupler or showing user edits, lengths in feet, the bar count and two lists.
 * Both lists start empty rather than null, so callers can add proposed splices and (z, ft) node
 * pairs in floor order without a null check.
 */
using System.Collections.Generic;

namespace RalnoVan.Models
{
    /// <summary>
    /// Plan de empalmes de una columna: el encaje que EMPALME propone,
    /// editable por el usuario sobre el modelo ANTES de armar.
    /// </summary>
    public sealed class ColumnSplicePlan
    {
        /// <summary>¿La columna pide empalme? (largo enderezado &gt; stock).</summary>
        public bool Necesita { get; set; }
        public bool Activo { get; set; }
        /// <summary>Empalme por acoplador mecánico roscado (sin traslapo).</summary>
        public bool Acoplador { get; set; }
        /// <summary>Con armadura colocada: el plan muestra las ediciones del usuario.</summary>
        public bool Editados { get; set; }
        /// <summary>
        /// A plain double with no range check, like the other Ft values here; nothing in the class
        /// keeps it positive or ties it to LapAutoFt, DesfaseAutoFt or PiezaMaxFt.
        /// </summary>
        public double StockFt { get; set; }
        public double ZRef { get; set; }
        /// <summary>Traslapo del encaje automático.</summary>
        public double LapAutoFt { get; set; }
        /// <summary>Desfase entre empalmes del encaje automático.</summary>
        public double DesfaseAutoFt { get; set; }
        public double PiezaMaxFt { get; set; }
        /// <summary>Cantidad de barras de la columna.</summary>
        public int Barras { get; set; }
        /// <summary>Empalmes propuestos para la columna.</summary>
        public List<BeamSplicePreview> Empalmes { get; set; } = new List<BeamSplicePreview>();
        /// <summary>Nudos (traslape_z, red_ft) en orden de piso.</summary>
        public List<(double, double)> Nudos { get; set; } = new List<(double, double)>();
    }
}
