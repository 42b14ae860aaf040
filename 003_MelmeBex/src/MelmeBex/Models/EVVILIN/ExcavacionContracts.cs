/*
 * Unit constants and contracts for the excavation tool: the open Revit document, topography
 * lookup, log levels and terrain surface kinds.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Finishes;

namespace MelmeBex.Models.EVVILIN
{
    /// <summary>
    /// Revit stores lengths in feet; 0.3048 is exact and MetrosAPies is its reciprocal, so 10 ft
    /// becomes 3.048 m and back.
    /// </summary>
    public static class ExcavacionConstants
    {
        public const double PiesAMetros = 0.3048;
        public const double MetrosAPies = 3.280839895013123;
    }

    public interface IRevitDocumentService
    {
        Document Document { get; }
        UIDocument UIDocument { get; }
        UIApplication UIApplication { get; }
    }

    public interface ITopographyService
    {
        global::Core.Result2<List<TopografiaInfo>> BuscarTopografias();
        global::Core.Result2<TopografiaInfo> SeleccionarTopografiaInteractiva();
    }

    public enum NivelLog
    {
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
    }

    public enum TipoSuperficieTopografica
    {
        TopographySurface = 0,
        Toposolid = 1,
        Suelo = 2,
    }
}
