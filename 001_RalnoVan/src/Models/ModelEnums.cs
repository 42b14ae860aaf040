/*
 * Declares IColumnLapConfig, whose members an implementing class exposes as read-write properties,
 * plus three enums whose zero values are Traditional, TopMain and Catalogo.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;

#nullable enable
namespace RalnoVan.Models
{
    public interface IColumnLapConfig
    {

        bool LapEnabled { get; set; }

        bool LapManual { get; set; }

        LapMode LapType { get; set; }

        double StockLengthM { get; set; }

        bool SplicesEdited { get; set; }

        /// <summary>
        /// The list has a setter, so callers may replace it whole as well as edit it in place.
        /// </summary>
        List<BeamSpliceSpot> SpliceSpots { get; set; }
    }

    public enum LapMode
    {
        Traditional,

        Coupler
    }

    public enum BeamRunKind
    {
        TopMain,

        TopAddLeft,

        TopAddRight,

        BotMain,

        BotAdd,

        Side
    }

    public enum PartidaOrigen
    {
        Catalogo,

        Excel
    }
}
