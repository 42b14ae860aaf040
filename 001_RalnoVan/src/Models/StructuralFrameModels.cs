/*
 * PartitionSource names four ways to split elements: by level, sector parameter, host parameter or
 * workset. OrigenNivel has Ninguno as its zero value, so an unset field reads as Ninguno.
 */
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.Services;

#nullable enable
namespace RalnoVan.Models
{
        public enum PartitionSource {

        ByLevel,

        BySectorParameter,

        ByHostParameter,

        ByWorkset
        }

    public enum OrigenNivel
    {
        Ninguno,
        Parametro,
        Anfitrion,
        Elevacion
    }
}
