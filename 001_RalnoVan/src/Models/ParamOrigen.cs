/*
 * ParamOrigen has three members, Proyecto, Familia and Global, valued 0 to 2.
 */
using Autodesk.Revit.DB;
using RalnoVan.Helpers;

#nullable enable
namespace RalnoVan.Models
{
    public enum ParamOrigen
    {
        Proyecto,
        Familia,
        Global
    }
}
