/*
 * BeamViewMode selects Elevation, Section or Iso, valued 0 to 2, so Elevation is the default.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Services;

#nullable enable
namespace RalnoVan.Models
{
    public enum BeamViewMode
    {

        Elevation,

        Section,

        Iso
    }
}
