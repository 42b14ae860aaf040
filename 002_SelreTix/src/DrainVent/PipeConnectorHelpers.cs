/*
 * Reads sanitary pipe connectors from Revit elements and converts between Revit internal lengths
 * and metres. EnumerateConnectors gathers connectors from either a family instance or an MEP
 * curve, and IsOfPipeSystem filters them. The radius and diameter readers turn any API exception
 * into 0. The remaining members measure plan distances: the clearance from a point to a box, and
 * the summed length of a run of segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using App.Layout;

namespace DrainVent;

/// <summary>
/// Utilidades comunes de conectores MEP y geometria en coordenadas de proyecto.
/// </summary>
public static partial class PipeConnectorHelpers
{
    private const string MODULO = "SelreTix";
    private const double SOBRE_REBOSE_M = 0.15;
    private const double TOLERANCIA_DIAMETRO_MM = 0.5;

    /// <summary>Enumera los conectores de un elemento MEP.</summary>
    private static IEnumerable<Connector> EnumerateConnectors(Element? e)
    {
        // A family instance exposes its connectors through its MEP model, while a pipe or other
        // MEP curve exposes them directly; a null element, or one of neither kind, leaves cm null.
        ConnectorManager? cm = (e as FamilyInstance)?.MEPModel?.ConnectorManager
            ?? (e as MEPCurve)?.ConnectorManager;
        // Elements without a connector set yield an empty sequence instead of throwing.
        if (cm?.Connectors == null) yield break;
        foreach (Connector c in cm.Connectors) yield return c;
    }

    private static bool IsOfPipeSystem(Connector connector, PipeSystemType systemType)
    {
        // Any exception while reading the domain or system type counts as no match, so
        // GetFirstPipeConnector skips that connector.
        try { return connector.Domain == Domain.DomainPiping && connector.PipeSystemType == systemType; }
        catch (Exception) { return false; }
    }

    /// <summary>Busca el primer conector de tuberia sanitaria de un elemento.</summary>
    public static Connector? GetFirstPipeConnector(Element element)
        => EnumerateConnectors(element).FirstOrDefault(c => IsOfPipeSystem(c, PipeSystemType.Sanitary));

    /// <summary>Holgura en planta (unidades internas) entre un punto y una caja: 0 si esta dentro.</summary>
    private static double GetPlanClearance(BoundingBoxXYZ box, XYZ point)
    {
        // Distance outside the box along X, or 0 when the point lies within that span: with the
        // box from 0 to 10 and the point at 13, dx = max(-13, max(0, 3)) = 3. Z is ignored.
        double dx = Math.Max(box.Min.X - point.X, Math.Max(0, point.X - box.Max.X));
        double dy = Math.Max(box.Min.Y - point.Y, Math.Max(0, point.Y - box.Max.Y));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Longitud total en planta (m) de una seccion de polilinea.</summary>
    public static double GetTotalRunLength(IList<RouteSegment>? tramos)
        => tramos == null ? 0 : tramos.Sum(segment => segment.LongitudM);

    /// <summary>Radio de un conector MEP en unidades internas de Revit (pies).</summary>
    private static double GetConnectorRadius(Connector connector)
    {
        // A 0 here can also mean the radius could not be read.
        try { return connector.Radius; }
        catch (Exception) { return 0; }
    }

    /// <summary>Diametro de una tuberia en unidades internas de Revit.</summary>
    private static double GetPipeDiameter(Pipe pipe)
    {
        // As with the radius, 0 is returned when reading the diameter throws.
        try { return pipe.Diameter; }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Converts each coordinate from Revit feet to metres, so X = 10 ft becomes 3.048 m.
    /// </summary>
    private static Point3 ToPoint(XYZ point) => new Point3(ToMeters(point.X), ToMeters(point.Y), ToMeters(point.Z));

    /// <summary>Distancia de unidades internas de Revit a metros.</summary>
    private static double ToMeters(double value)
        => UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Meters);

    /// <summary>Distancia de unidades internas de Revit a milimetros.</summary>
    private static double ToMillimeters(double value) => ToMeters(value) * 1000.0;

    /// <summary>Distancia en metros a unidades internas de Revit.</summary>
    private static double FromMeters(double meters)
        => UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);
}
