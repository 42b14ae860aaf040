/*
 * AppTheme holds Light (0) and Dark (1), so an unset value reads as Light.
 */
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Models;
using RalnoVan.Services;
using RalnoVan.Localization;

#nullable enable
namespace RalnoVan.Helpers
{
    public enum AppTheme { Light, Dark }
}
