/*
 * SlabLayer has six members in X and Y pairs for the top, bottom and Baston layers. SlabMeshOrient
 * defaults to ProjectAxes and SlabOuterDir to Auto, their zero values.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Services;

#nullable enable
namespace RalnoVan.Models
{
    public enum SlabLayer
    {

        TopAlongX,

        TopAlongY,

        BotAlongX,

        BotAlongY,

        BastonAlongX,

        BastonAlongY,
    }

    public enum SlabMeshOrient
    {
        ProjectAxes,

        SlabEdge,

        Custom,
    }

    public enum SlabOuterDir
    {
        Auto,

        AlongX,

        AlongY,
    }
}
