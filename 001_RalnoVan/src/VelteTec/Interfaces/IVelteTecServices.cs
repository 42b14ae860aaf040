/*
 * Contracts for the VelteTec services that create elevations, adjust crops, add details, dimension
 * views and check names. Every method takes the Revit Document as an argument.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.Interfaces
{
    public interface IElevationService
    {
        IList<string> GetAvailableScales(Document doc);
        IList<Element> GetAvailableViewTemplates(Document doc);
        IList<Element> GetElevationTypes(Document doc);
        ViewSection CrearAlzado(Document doc, AlcanceAlzado alcance, ElevationData elevationData);
        string ValidateElevationData(ElevationData elevationData);
    }

    public interface ICropService
    {
        /// <summary>
        /// The margin is optional and is null when omitted.
        /// </summary>
        RecorteInfo Ajustar(Document doc, View view, double? margenMetros = null);
    }

    public interface IDetailService
    {
        bool VistaAdmite(View view);
        DetalleInfo Crear(Document doc, View parentView, XYZ point1, XYZ point2);
    }

    public interface IDimensionService
    {
        AcotadoInfo Acotar(Document doc, View view);
    }

    public interface INamingCheckerService
    {
        IList<SmartReportItem> CheckNaming(Document doc);
        /// <summary>
        /// Returns an int and also reports fallidos through an out parameter, so one call yields
        /// two counts.
        /// </summary>
        int Corregir(Document doc, IEnumerable<SmartReportItem> items, out int fallidos);
    }
}
