/*
 * TipoEmpalme defaults to Acodado, its zero value. NaveNodeKind and NaveConnectionType, each
 * declared on one line, also number from 0 in the order written.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Services;
using RalnoVan.Localization;

#nullable enable
namespace RalnoVan.Models
{
    public enum TipoEmpalme
    {
        Acodado,

        Recto,
        Acoplador
    }

    public enum NaveNodeKind { Esquina, PerimetralIntermedia, Interior }
    public enum NaveConnectionType { Soldada, Apernada }
}
