/*
 * Models pipe and duct runs as plain line segments in metres and works out the geometry of joining
 * a new run to an existing one. Segment2 holds the two ends and the cross-section, and derives
 * length, axis, plan run, drop and slope from them. SegmentMath compares two segments by angle,
 * perpendicular offset, size and overlap along an axis, and grades neighbouring runs against a
 * Tolerances object. RevitBridge converts Revit coordinates from internal feet to metres and
 * passes both segments and their neighbours to SegmentMath.Propose. The Transition it returns is
 * read back by helpers such as ClosestEnds, and Outcome records what applying the join produced.
 */
using System;
using System.Collections.Generic;

namespace DrainVent;

/// <summary>
/// Un tubo, independiente de Revit: todo en metros, coordenadas del mundo.
/// </summary>
public sealed class Segment2
{
    public long Id { get; set; }
    public string Nombre { get; set; } = App.Text.StringTable.GetString56();

    /// <summary>Extremo A.</summary>
    public Point3 A { get; set; }

    /// <summary>Extremo B.</summary>
    public Point3 B { get; set; }

    /// <summary>El diámetro del tubo redondo, o 0 si no lo es.</summary>
    public double DiametroM { get; set; }

    /// <summary>El ancho del tubo rectangular, o 0 si no lo es.</summary>
    public double AnchoM { get; set; }

    /// <summary>El alto del tubo rectangular, o 0 si no lo es.</summary>
    public double AltoM { get; set; }

    public double LargoM => A.DistanceTo(B);
    public Point3 Eje => (B - A).Normalized();
    public Point3 Centro => (A + B) * 0.5;

    /// <summary>La proyección sobre el plano horizontal: la planta.</summary>
    public double CorridaHorizontalM
    {
        get
        {
            // Only X and Y count here, so a sloped run measures its plan length: from A(0,0,0) to
            // B(3,4,1) this gives 5, DesnivelM gives 1 and PendientePct gives 20.
            double ax = B.X - A.X;
            double ay = B.Y - A.Y;
            return System.Math.Sqrt(ax * ax + ay * ay);
        }
    }

    /// <summary>La diferencia de cota entre los extremos, en valor absoluto.</summary>
    public double DesnivelM => System.Math.Abs(B.Z - A.Z);

    /// <summary>Vertical por su corrida horizontal casi nula, no por su cota.</summary>
    public bool EsVertical => CorridaHorizontalM < 1e-9;
    /// <summary>
    /// Uses the same 1e-9 threshold as EsVertical. A zero-length segment is both vertical and
    /// horizontal, and its PendientePct is NaN.
    /// </summary>
    public bool EsHorizontal => DesnivelM < 1e-9;

    /// <summary>La pendiente en porcentaje, sin signo. NaN si es vertical.</summary>
    public double PendientePct => EsVertical
        ? double.NaN
        : (DesnivelM / CorridaHorizontalM) * 100.0;

    /// <summary>Redondo si tiene diámetro; si no, rectangular por su ancho y su alto.</summary>
    public bool EsRedondo => DiametroM > 1e-6;

    /// <summary>El grueso mayor del tubo: el diámetro si es redondo, el mayor de ancho y alto si no.</summary>
    public double Grueso => EsRedondo ? DiametroM : System.Math.Max(AnchoM, AltoM);

    /// <summary>
    /// Returns a new Segment2 and leaves this one unchanged. Both ends move by d, while Id, name
    /// and all three size fields are carried over.
    /// </summary>
    public Segment2 Translate(Point3 d)
    {
        return new Segment2
        {
            Id = Id,
            Nombre = Nombre,
            A = A + d,
            B = B + d,
            DiametroM = DiametroM,
            AnchoM = AnchoM,
            AltoM = AltoM
        };
    }
}

/// <summary>
/// Un tubo ajeno visto desde donde va a estar la nueva, con su lado.
/// </summary>
public sealed class Neighbor
{
    public long IdVecino { get; set; }
    public string Nombre { get; set; } = App.Text.StringTable.GetString56();
    /// <summary>
    /// Every new Neighbor starts on the Movil side. RevitBridge.Resolve asks FindNeighbors for each
    /// side and passes JoinSide.Movil or JoinSide.Referencia explicitly.
    /// </summary>
    public JoinSide Lado { get; set; } = JoinSide.Movil;

    /// <summary>El punto de esta vecina más cerca de la nueva.</summary>
    public Point3 Punto { get; set; }

    /// <summary>A qué distancia quedaría su eje de la nueva.</summary>
    public double DesvioM { get; set; }

    /// <summary>Si el desvío supera EpsConexionM.</summary>
    public bool Afectada { get; set; }

    /// <summary>Si no está afectada o su desvío no pasa de DesvioVecinoMaxM.</summary>
    public bool Salvable { get; set; }
}

/// <summary>
/// El plano de trabajo, en el mundo: un origen y dos ejes.
/// </summary>
public sealed class Frame
{

    /// <summary>El origen del plano.</summary>
    public Point3 Origen { get; set; }

    /// <summary>El eje a lo largo del tubo.</summary>
    public Point3 Eje { get; set; }

    /// <summary>
    /// This is the second local axis, normally built by Transition.BuildFrame as a unit vector
    /// perpendicular to Eje.
    /// </summary>
    public Point3 Alto { get; set; }

    /// <summary>Las coordenadas de un punto en este plano.</summary>
    public Electrical.Catalog.Point2D ToLocal(Point3 d)
    {
        // The point is measured from Origen and then projected onto both axes. With the unit,
        // perpendicular axes that BuildFrame supplies, the two results are distances in metres
        // along the run and across it.
        Point3 delta = d - Origen;
        return new Electrical.Catalog.Point2D(delta.Dot(Eje), delta.Dot(Alto));
    }
}

/// <summary>
/// Las cuentas sobre tubos, sin Revit.
/// </summary>
public static class SegmentMath
{
    private const string MODULO = "SelreTix";
    /// <summary>
    /// Threshold below which a length counts as zero; AngleDeg uses it to reject degenerate
    /// segments.
    /// </summary>
    private const double EPS = 1e-9;

    /// <summary>La holgura por defecto bajo la que dos tubos se funden.</summary>
    public const double GAP_FUSIONABLE_M = 0.05;

    /// <summary>A cuánto puede desviarse un vecino para salvarse.</summary>
    public const double DESVIO_VECINO_M = 0.02;

    /// <summary>El ángulo tolerado entre los ejes, en grados.</summary>
    public const double ANGULO_TOLERANCIA_GRADOS = 2.0;

    /// <summary>De este cambio de pendiente en adelante se avisa.</summary>
    public const double CAMBIO_PENDIENTE_AVISO_PCT = 0.1;

    /// <summary>El ángulo entre dos ejes, en grados, sin signo: el mismo tubo marcha de A a B o de B a A.</summary>
    public static double AngleDeg(Segment2 referencia, Segment2 otro)
    {
        // A missing or zero-length segment has no direction, so it is reported as perpendicular,
        // well outside any small angle tolerance.
        if (referencia == null || otro == null) return 90.0;
        if (referencia.LargoM < EPS || otro.LargoM < EPS) return 90.0;
        // Taking the absolute value makes opposite directions count as parallel, e.g. axes (1,0,0)
        // and (-1,0,0) give 0 degrees. Clamping at 1 keeps rounding from pushing Acos out of its
        // domain and returning NaN.
        double coseno = System.Math.Abs(referencia.Eje.Dot(otro.Eje));
        if (coseno > 1.0) coseno = 1.0;
        return System.Math.Acos(coseno) * 180.0 / System.Math.PI;
    }

    /// <summary>
    /// Lo que falta mover el centro del otro hasta el eje de la referencia.
    /// </summary>
    public static Point3 PerpendicularOffset(Segment2 referencia, Segment2 otro)
    {
        Point3 eje = referencia.Eje;
        Point3 margen = otro.Centro - referencia.A;
        // Subtracting the part along the axis leaves only the sideways offset. With the reference
        // from (0,0,0) to (10,0,0) and the other centre at (5,0.03,0), the offset is (0,0.03,0)
        // and the method returns (0,-0.03,0).
        Point3 perpendicular = margen - eje * margen.Dot(eje);
        return perpendicular * -1.0;
    }

    /// <summary>Mismo tamaño, con una holgura.</summary>
    public static bool SameSize(Segment2 uno, Segment2 otro, double margen)
    {
        // All three sizes must agree within margen. A round run (width and height 0) and a
        // rectangular one (diameter 0) therefore only match if their sizes are all within the
        // margin of zero.
        return System.Math.Abs(uno.DiametroM - otro.DiametroM) <= margen
            && System.Math.Abs(uno.AnchoM - otro.AnchoM) <= margen
            && System.Math.Abs(uno.AltoM - otro.AltoM) <= margen;
    }

    /// <summary>
    /// El intervalo que el otro ocupa a lo largo del eje de la referencia, en su coordenada de eje.
    /// </summary>
    public static (double, double) ProjectionRange(Segment2 referencia, Segment2 otro)
    {
        Point3 eje = referencia.Eje;
        // Both ends are measured from referencia.A along its unit axis. Min and Max then make the
        // result independent of which way the other segment runs: ends at 15 and 12 give (12, 15).
        double inicio = (otro.A - referencia.A).Dot(eje);
        double fin = (otro.B - referencia.A).Dot(eje);
        return (System.Math.Min(inicio, fin), System.Math.Max(inicio, fin));
    }

    /// <summary>
    /// La holgura entre los dos a lo largo del eje del primero. Negativa, traslapan.
    /// </summary>
    public static double OverlapGap(Segment2 a, Segment2 b)
    {
        // Projecting a onto itself gives roughly (0, LargoM). With a spanning 0..10, b spanning
        // 12..15 gives max(2, -15) = 2, and b spanning 8..15 gives -2, meaning an overlap. Any
        // sideways distance between the runs does not enter this value.
        var (inicioA, finA) = ProjectionRange(a, a);
        var (inicioB, finB) = ProjectionRange(a, b);
        return System.Math.Max(inicioB - finA, inicioA - finB);
    }

    /// <summary>
    /// La clase según el tamaño de los dos.
    /// </summary>
    /// <summary>
    /// La propuesta de integrar la nueva en la referencia: el ángulo entre ambas; el traslado
    /// perpendicular que lleva la nueva al eje de la referencia; el hueco (o traslape) entre las dos
    /// a lo largo del eje y el tramo que la unión ocupa; cuánto se desvía cada unión vecina con el
    /// traslado o con el estirado de la referencia; y la clase de unión que resulta.
    /// </summary>
    public static Transition Propose(Segment2 referencia, Segment2 nueva, IList<Neighbor> vecinasMovil, bool yaConectadas,
        Tolerances opciones, IList<Neighbor> vecinasReferencia)
    {
        opciones ??= new Tolerances();
        var propuesta = new Transition
        {
            Referencia = referencia,
            Movil = nueva,
            MovilFinal = nueva,
            GapAvisoM = opciones.GapFusionableM,
            CambioPendienteAvisoPct = opciones.CambioPendienteAvisoPct
        };
        if (referencia == null || nueva == null || referencia.LargoM < EPS || nueva.LargoM < EPS)
            return propuesta;

        propuesta.AnguloGrados = AngleDeg(referencia, nueva);
        propuesta.PendienteReferenciaPct = referencia.PendientePct;
        propuesta.PendienteMovilPct = nueva.PendientePct;
        if (propuesta.AnguloGrados > opciones.AnguloToleranciaGrados)
        {
            propuesta.Motivo = FailReason.NoParalelo;
            return propuesta;
        }

        propuesta.Traslado = PerpendicularOffset(referencia, nueva);
        propuesta.MovilFinal = nueva.Translate(propuesta.Traslado);
        propuesta.ResiduoM = MaxOffset(referencia, propuesta.MovilFinal);
        propuesta.GapM = OverlapGap(referencia, propuesta.MovilFinal);
        var (inicio, fin) = ProjectionRange(referencia, propuesta.MovilFinal);
        propuesta.DesdeM = System.Math.Min(0.0, inicio);
        propuesta.HastaM = System.Math.Max(referencia.LargoM, fin);

        foreach (Neighbor vecina in vecinasMovil ?? new List<Neighbor>())
        {
            EvaluateNeighbor(vecina, propuesta.TrasladoM, opciones);
            propuesta.Vecinas.Add(vecina);
        }
        foreach (Neighbor vecina in vecinasReferencia ?? new List<Neighbor>())
        {
            EvaluateNeighbor(vecina, ReachDistance(referencia, vecina, propuesta), opciones);
            propuesta.Vecinas.Add(vecina);
        }

        if (yaConectadas && propuesta.TrasladoM <= opciones.EpsConexionM)
        {
            propuesta.Clase = JoinClass.YaUnidos;
            propuesta.Motivo = FailReason.Ninguno;
            return propuesta;
        }
        if (propuesta.Conflictos > 0)
        {
            propuesta.Clase = JoinClass.NoResoluble;
            propuesta.Motivo = FailReason.VecinoLejos;
            return propuesta;
        }
        var (clase, motivo) = Classify(referencia, propuesta, opciones);
        propuesta.Clase = clase;
        propuesta.Motivo = motivo;
        return propuesta;
    }

    private static (JoinClass, FailReason) Classify(Segment2 nueva, Transition propuesta, Tolerances opciones)
    {
        // The checks run in order. Equal sizes win first; any rectangular section with a differing
        // size cannot be classed; only two round runs of different diameter become a reduction.
        if (SameSize(nueva, propuesta.MovilFinal, opciones.ToleranciaCalibreM)) return (JoinClass.Fusionar, FailReason.Ninguno);
        if (!nueva.EsRedondo || !propuesta.MovilFinal.EsRedondo) return (JoinClass.NoResoluble, FailReason.CalibreNoComparable);
        return (JoinClass.Reduccion, FailReason.Ninguno);
    }

    /// <summary>Cuánto le falta a la nueva, por el extremo más cercano a la vecina, para llegar hasta donde cubre la propuesta.</summary>
    public static double ReachDistance(Segment2 nueva, Neighbor vecino, Transition propuesta)
    {
        // Positions are taken on nueva's own axis, from 0 at A to its length at B. The neighbour
        // point picks the nearer end, and ties go to the B end. For a 3 m run with the neighbour
        // at 2.8 and HastaM of 3.5, the result is 0.5. Negative shortfalls become 0.
        var (inicio, fin) = ProjectionRange(nueva, nueva);
        double entrada = (vecino.Punto - nueva.A).Dot(nueva.Eje);
        return System.Math.Abs(entrada - fin) <= System.Math.Abs(entrada - inicio)
            ? System.Math.Max(0.0, propuesta.HastaM - fin)
            : System.Math.Max(0.0, inicio - propuesta.DesdeM);
    }

    /// <summary>
    /// Fija el desvío de una vecina y si queda afectada y salvable.
    /// </summary>
    private static void EvaluateNeighbor(Neighbor dentro, double distancia, Tolerances opciones)
    {
        dentro.DesvioM = distancia;
        // With the defaults, a neighbour shifted 0.01 m is affected but salvable, while one
        // shifted 0.03 m is affected and not salvable, which counts in Transition.Conflictos. A
        // shift exactly equal to EpsConexionM is not affected.
        dentro.Afectada = distancia > opciones.EpsConexionM;
        dentro.Salvable = !dentro.Afectada || distancia <= opciones.DesvioVecinoMaxM;
    }

    /// <summary>
    /// La mayor distancia de los extremos de la nueva al eje de la referencia.
    /// </summary>
    private static double MaxOffset(Segment2 referencia, Segment2 nueva)
    {
        // Each end is measured against the reference's infinite axis line, not its finite segment.
        // For a reference along X and new ends at (0,0.01,0) and (5,0.02,0), the result is 0.02.
        Point3 eje = referencia.Eje;
        double frente;
        {
            Point3 desde = nueva.A - referencia.A;
            Point3 margen = desde - eje * desde.Dot(eje);
            frente = margen.Largo;
        }
        double fondo;
        {
            Point3 desde = nueva.B - referencia.A;
            Point3 margen = desde - eje * desde.Dot(eje);
            fondo = margen.Largo;
        }
        return System.Math.Max(frente, fondo);
    }
}

/// <summary>
/// Lo que salió de aplicar una unión en Revit.
/// </summary>
public sealed class Outcome
{
    /// <summary>
    /// Hecho is true only when Error is null or empty.
    /// </summary>
    public bool Fusionado { get; set; }
    public bool Reducido { get; set; }
    public int Accesorios { get; set; }
    public int Reconectados { get; set; }
    public string Error { get; set; } = App.Text.StringTable.GetString56();
    public List<Autodesk.Revit.DB.ElementId> Nuevos { get; set; } = new();
    public List<Autodesk.Revit.DB.ElementId> Tocados { get; set; } = new();

    /// <summary>Si no hubo error.</summary>
    public bool Hecho => string.IsNullOrEmpty(Error);
}

/// <summary>
/// El paso entre Revit y el motor: las conversiones a metros y la propuesta de unión.
/// </summary>
public static partial class RevitBridge
{
    private const string MODULO = "SelreTix";
    private const double MINIMO_M = 0.001;

    /// <summary>Propone cómo integrar la nueva en la referencia.</summary>
    public static Transition Resolve(Autodesk.Revit.DB.Document documento, Autodesk.Revit.DB.ElementId referencia, Autodesk.Revit.DB.ElementId nueva, Tolerances opciones)
    {
        // Argument order matters here. The new run is passed with its neighbours tagged Movil, and
        // the reference's neighbours, tagged Referencia, come last after the options.
        Segment2 principal = ReadSegment(documento, referencia);
        Segment2 propuesta = ReadSegment(documento, nueva);

        return SegmentMath.Propose(
            principal, propuesta,
            FindNeighbors(documento, nueva, referencia, JoinSide.Movil),
            FindConnection(documento, referencia, nueva),
            opciones,
            FindNeighbors(documento, referencia, nueva, JoinSide.Referencia));
    }

    /// <summary>
    /// Aplica la propuesta: traslada la nueva al eje de la referencia; si se fusionan, estira la
    /// referencia hasta cubrir las dos, pasa a ella las uniones de la nueva y la borra; si va una
    /// reducción, la pone entre los extremos más cercanos. Lo que falla queda en Error.
    /// </summary>
    public static Outcome Apply(Autodesk.Revit.DB.Document documento, Transition propuesta)
    {
        var resultado = new Outcome { Error = string.Empty };
        Reset(resultado);
        if (propuesta == null || !propuesta.Aplicable || propuesta.Clase == JoinClass.YaUnidos) return resultado;
        var referencia = ElementIdDe(propuesta.Referencia);
        var nueva = ElementIdDe(propuesta.Movil);
        try
        {
            if (propuesta.TrasladoM > MINIMO_M)
            {
                Autodesk.Revit.DB.ElementTransformUtils.MoveElement(documento, nueva, ToXyz(propuesta.Traslado));
                resultado.Tocados.Add(nueva);
            }
            if (propuesta.Clase == JoinClass.Fusionar)
            {
                var tramo = (Autodesk.Revit.DB.MEPCurve)documento.GetElement(referencia);
                Segment2 r = propuesta.Referencia;
                ((Autodesk.Revit.DB.LocationCurve)tramo.Location).Curve = Autodesk.Revit.DB.Line.CreateBound(
                    ToXyz(r.A + r.Eje * propuesta.DesdeM), ToXyz(r.A + r.Eje * propuesta.HastaM));
                foreach (Autodesk.Revit.DB.Connector c in Conectores(documento, nueva))
                    foreach (Autodesk.Revit.DB.Connector otro in new List<Autodesk.Revit.DB.Connector>(c.AllRefs))
                    {
                        if (otro.Owner == null || otro.Owner.Id == referencia) continue;
                        Autodesk.Revit.DB.Connector propio = global::App.Layout.RouteBuilder.Conector(tramo, otro.Origin);
                        if (propio == null) continue;
                        propio.ConnectTo(otro);
                        resultado.Reconectados++;
                    }
                documento.Delete(nueva);
                resultado.Tocados.Add(referencia);
                resultado.Fusionado = true;
            }
            else
            {
                var (principal, movil) = ClosestEnds(propuesta);
                var ca = global::App.Layout.RouteBuilder.Conector((Autodesk.Revit.DB.MEPCurve)documento.GetElement(referencia), ToXyz(principal));
                var cb = global::App.Layout.RouteBuilder.Conector((Autodesk.Revit.DB.MEPCurve)documento.GetElement(nueva), ToXyz(movil));
                Autodesk.Revit.DB.FamilyInstance reduccion = documento.Create.NewTransitionFitting(ca, cb);
                resultado.Nuevos.Add(reduccion.Id);
                resultado.Accesorios++;
                resultado.Reducido = true;
            }
        }
        catch (Exception ex)
        {
            resultado.Error = ex.Message;
        }
        return resultado;
    }

    private static Autodesk.Revit.DB.ElementId ElementIdDe(Segment2 tramo) => new Autodesk.Revit.DB.ElementId(tramo.Id);

    /// <summary>Un tramo recto del modelo en metros; null si el elemento no es un tramo con curva.</summary>
    private static Segment2? ReadSegment(Autodesk.Revit.DB.Document documento, Autodesk.Revit.DB.ElementId id)
    {
        var tramo = documento.GetElement(id) as Autodesk.Revit.DB.MEPCurve;
        var curva = (tramo?.Location as Autodesk.Revit.DB.LocationCurve)?.Curve;
        if (tramo == null || curva == null) return null;
        return new Segment2
        {
            Id = id.Value,
            Nombre = tramo.Name,
            A = ToPoint(curva.GetEndPoint(0)),
            B = ToPoint(curva.GetEndPoint(1)),
            DiametroM = ToMeters(tramo.Diameter),
            AnchoM = ToMeters(tramo.Width),
            AltoM = ToMeters(tramo.Height)
        };
    }

    private static IEnumerable<Autodesk.Revit.DB.Connector> Conectores(Autodesk.Revit.DB.Document documento, Autodesk.Revit.DB.ElementId id)
    {
        Autodesk.Revit.DB.Element e = documento.GetElement(id);
        var gestor = (e as Autodesk.Revit.DB.MEPCurve)?.ConnectorManager ?? (e as Autodesk.Revit.DB.FamilyInstance)?.MEPModel?.ConnectorManager;
        if (gestor == null) yield break;
        foreach (Autodesk.Revit.DB.Connector c in gestor.Connectors) yield return c;
    }

    /// <summary>Las uniones del tramo con otros elementos que no son el otro tramo de la propuesta.</summary>
    private static List<Neighbor> FindNeighbors(Autodesk.Revit.DB.Document documento, Autodesk.Revit.DB.ElementId id, Autodesk.Revit.DB.ElementId otro, JoinSide lado)
    {
        var vecinas = new List<Neighbor>();
        foreach (Autodesk.Revit.DB.Connector c in Conectores(documento, id))
            foreach (Autodesk.Revit.DB.Connector r in c.AllRefs)
            {
                Autodesk.Revit.DB.Element dueno = r.Owner;
                if (dueno == null || dueno.Id == id || dueno.Id == otro) continue;
                vecinas.Add(new Neighbor { IdVecino = dueno.Id.Value, Nombre = dueno.Name, Lado = lado, Punto = ToPoint(c.Origin) });
            }
        return vecinas;
    }

    /// <summary>¿Están ya unidos los dos tramos por algún conector?</summary>
    private static bool FindConnection(Autodesk.Revit.DB.Document documento, Autodesk.Revit.DB.ElementId a, Autodesk.Revit.DB.ElementId b)
    {
        foreach (Autodesk.Revit.DB.Connector c in Conectores(documento, a))
            foreach (Autodesk.Revit.DB.Connector r in c.AllRefs)
                if (r.Owner != null && r.Owner.Id == b) return true;
        return false;
    }

    /// <summary>
    /// El par de extremos, uno de la referencia y otro de la nueva integrada, más cercanos entre sí.
    /// </summary>
    private static (Point3 Principal, Point3 Propuesta) ClosestEnds(Transition propuesta)
    {
        Segment2 principal = propuesta.Referencia;
        Segment2 nueva = propuesta.MovilFinal;
        (Point3, Point3)[] candidatos =
        {
            (principal.A, nueva.A),
            (principal.A, nueva.B),
            (principal.B, nueva.A),
            (principal.B, nueva.B)
        };
        // Because the comparison is strict, ties keep the earlier pair in the listed order, so
        // (principal.A, nueva.A) wins any full tie.
        var mejor = candidatos[0];
        double mejorDistancia = double.MaxValue;
        foreach (var (p, q) in candidatos)
        {
            double d = p.DistanceTo(q);
            if (d >= mejorDistancia) continue;
            mejorDistancia = d;
            mejor = (p, q);
        }
        return mejor;
    }

    /// <summary>
    /// Clears the flags, counts and both id lists so the same Outcome can be filled again; Error is
    /// not touched here.
    /// </summary>
    private static void Reset(Outcome resultado)
    {
        resultado.Fusionado = false;
        resultado.Reducido = false;
        resultado.Accesorios = 0;
        resultado.Reconectados = 0;
        resultado.Nuevos.Clear();
        resultado.Tocados.Clear();
    }

    private static Point3 ToPoint(Autodesk.Revit.DB.XYZ p) => new Point3(ToMeters(p.X), ToMeters(p.Y), ToMeters(p.Z));
    private static Autodesk.Revit.DB.XYZ ToXyz(Point3 p) => new Autodesk.Revit.DB.XYZ(ToInternal(p.X), ToInternal(p.Y), ToInternal(p.Z));
    /// <summary>
    /// Revit stores lengths in internal feet, so every coordinate read or written goes through
    /// these two UnitUtils conversions to metres and back.
    /// </summary>
    private static double ToMeters(double pies) => Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(pies, Autodesk.Revit.DB.UnitTypeId.Meters);
    private static double ToInternal(double metros) => Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(metros, Autodesk.Revit.DB.UnitTypeId.Meters);
}
