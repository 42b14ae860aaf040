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
    /// <summary>Tipos de tubería del modelo, ordenados por nombre.</summary>
    public static List<TypeOption> ListarTiposTuberia(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(PipeType))
            .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(t => new TypeOption { Id = t.Id, Nombre = t.Name })
            .ToList();

    /// <summary>Diámetro (mm) del conector sanitario del aparato; 0 si no tiene.</summary>
    public static double DiametroDesagueMm(Document doc, ElementId id)
    {
        Element? aparato = doc.GetElement(id);
        Connector? conector = aparato == null ? null : GetFirstPipeConnector(aparato);
        return conector == null ? 0 : ToMillimeters(GetConnectorRadius(conector) * 2);
    }

    /// <summary>Recorrido en planta (m) de una ruta: solo cuenta lo horizontal de cada tramo.</summary>
    public static double Longitud(IList<RouteSegment>? tramos)
        => tramos == null ? 0 : tramos.Sum(t => ToMeters(Math.Sqrt(Math.Pow(t.B.X - t.A.X, 2) + Math.Pow(t.B.Y - t.A.Y, 2))));

    /// <summary>
    /// Del conector sanitario del aparato al eje del montante, a la cota del conector (dentro del
    /// largo del montante); null sin conector o si el montante no es un tubo recto.
    /// </summary>
    public static RouteAnalysis? ConstruirRed(Document doc, ElementId aparatoId, ElementId stackId)
    {
        RouteAnalysis? red = RedDesde(doc, aparatoId);
        if (red == null || !(doc.GetElement(stackId) is Pipe tubo) || !((tubo.Location as LocationCurve)?.Curve is Line eje)) return null;
        XYZ a = eje.GetEndPoint(0), b = eje.GetEndPoint(1);
        double z = Math.Max(Math.Min(a.Z, b.Z), Math.Min(Math.Max(a.Z, b.Z), red.PuntoA.Z));
        red.PuntoB = new XYZ(a.X, a.Y, z);
        red.DireccionB = new XYZ(red.PuntoA.X - a.X, red.PuntoA.Y - a.Y, 0).Normalize();
        red.IdB = tubo.Id;
        red.NombreB = tubo.Name;
        return red;
    }

    /// <summary>Del conector sanitario del aparato, en vertical, hasta la cota (m) del venteo; null sin conector.</summary>
    public static RouteAnalysis? ConstruirRed(Document doc, ElementId aparatoId, double alturaM)
    {
        RouteAnalysis? red = RedDesde(doc, aparatoId);
        if (red == null) return null;
        red.DireccionA = XYZ.Zero;
        red.DireccionB = XYZ.Zero;
        red.PuntoB = new XYZ(red.PuntoA.X, red.PuntoA.Y, FromMeters(alturaM));
        return red;
    }

    private static RouteAnalysis? RedDesde(Document doc, ElementId aparatoId)
    {
        Element? aparato = doc.GetElement(aparatoId);
        Connector? conector = aparato == null ? null : GetFirstPipeConnector(aparato);
        if (aparato == null || conector == null) return null;
        return new RouteAnalysis
        {
            Valida = true,
            Dominio = RouteDomain.Piping,
            IdA = aparato.Id,
            NombreA = aparato.Name,
            PuntoA = conector.Origin,
            DireccionA = conector.CoordinateSystem?.BasisZ ?? XYZ.BasisZ,
            RadioPies = GetConnectorRadius(conector),
            SistemaId = conector.MEPSystem?.GetTypeId() ?? ElementId.InvalidElementId,
            NivelId = aparato.LevelId
        };
    }

    /// <summary>
    /// Los aparatos sanitarios del modelo para el cálculo de venteo: desagüe, si ya tienen un
    /// conector de ventilación unido, la cubierta más baja sobre ellos (un suelo cuenta como
    /// terraza transitable) y las aberturas a menos de RADIO_ABERTURA_M en planta. Guarda en el
    /// índice el ElementId de cada uno.
    /// </summary>
    public static List<Fixture> LeerAparatos(Document doc, IDictionary<long, ElementId> indice)
    {
        List<Element> cubiertas = CategoriasCubierta.SelectMany(c => Elementos(doc, c)).ToList();
        var aberturas = CategoriasAbertura.SelectMany(a => Elementos(doc, a.cat).Select(e => (Elemento: e, a.tipo))).ToList();
        List<Fixture> salida = new List<Fixture>();
        foreach (Element e in Elementos(doc, BuiltInCategory.OST_PlumbingFixtures))
        {
            XYZ? p = (e.Location as LocationPoint)?.Point;
            if (p == null) continue;
            Element? cubierta = cubiertas
                .Where(c => c.get_BoundingBox(null) is BoundingBoxXYZ caja && caja.Min.Z > p.Z && GetPlanClearance(caja, p) <= 0)
                .OrderBy(c => c.get_BoundingBox(null).Max.Z)
                .FirstOrDefault();
            Fixture aparato = new Fixture
            {
                Id = e.Id.Value,
                Nombre = e.Name,
                Tipo = doc.GetElement(e.GetTypeId())?.Name ?? string.Empty,
                Punto = ToPoint(p),
                DiametroDesagueMm = DiametroDesagueMm(doc, e.Id),
                TieneVenteo = EnumerateConnectors(e).Any(c => IsOfPipeSystem(c, PipeSystemType.Vent) && c.IsConnected),
                HayCubierta = cubierta != null,
                CotaCubiertaM = cubierta == null ? 0 : ToMeters(cubierta.get_BoundingBox(null).Max.Z),
                CubiertaTransitable = cubierta?.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_Floors
            };
            foreach (var (abertura, tipo) in aberturas)
            {
                BoundingBoxXYZ? caja = abertura.get_BoundingBox(null);
                if (caja != null && GetPlanClearance(caja, p) <= FromMeters(VentSizing.RADIO_ABERTURA_M))
                    aparato.AberturasCercanas.Add(new Opening { CotaM = ToMeters(caja.Max.Z), Origen = tipo });
            }
            indice[aparato.Id] = e.Id;
            salida.Add(aparato);
        }
        return salida;
    }

    /// <summary>Los montantes: cada tubo vertical con conector sanitario, por su extremo bajo.</summary>
    public static List<Stack> LeerStacks(Document doc)
    {
        List<Stack> salida = new List<Stack>();
        foreach (Pipe tubo in new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>())
        {
            if (!((tubo.Location as LocationCurve)?.Curve is Line eje) || Math.Abs(eje.Direction.Z) < 0.9) continue;
            if (GetFirstPipeConnector(tubo) == null) continue;
            XYZ bajo = eje.GetEndPoint(0).Z <= eje.GetEndPoint(1).Z ? eje.GetEndPoint(0) : eje.GetEndPoint(1);
            salida.Add(new Stack { Id = tubo.Id.Value, Nombre = tubo.MEPSystem?.Name ?? tubo.Name, Punto = ToPoint(bajo), DiametroMm = ToMillimeters(GetPipeDiameter(tubo)) });
        }
        return salida;
    }

    /// <summary>
    /// Pone a los tubos creados el diámetro del venteo y devuelve los que quedaron con otro
    /// (Revit ajusta al tamaño que tenga el tipo).
    /// </summary>
    public static List<Pipe> FijarDiametro(Document doc, IEnumerable<ElementId> ids, double diametroMm)
    {
        List<Pipe> distintos = new List<Pipe>();
        foreach (Pipe tubo in ids.Select(doc.GetElement).OfType<Pipe>())
        {
            tubo.Diameter = FromMeters(diametroMm / 1000.0);
            if (Math.Abs(ToMillimeters(GetPipeDiameter(tubo)) - diametroMm) > TOLERANCIA_DIAMETRO_MM) distintos.Add(tubo);
        }
        return distintos;
    }

    private static IEnumerable<Element> Elementos(Document doc, BuiltInCategory categoria)
        => new FilteredElementCollector(doc).OfCategory(categoria).WhereElementIsNotElementType().ToElements();
}
