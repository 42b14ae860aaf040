/*
 * Two option sets. BbsScope picks the active view, the whole model or the selection, and
 * BbsGroupBy picks mark, host, partition or diameter as the key.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Models;

#nullable enable
namespace RalnoVan.Models
{
    public enum BbsScope
    {
        ActiveView,

        WholeModel,

        Selection
    }

    public enum BbsGroupBy
    {

        Mark,

        Host,

        Partition,

        Diameter,
    }
}
