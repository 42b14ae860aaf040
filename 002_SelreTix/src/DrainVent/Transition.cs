/*
 * Holds one proposed join between an existing run (Referencia) and the new run, which is the only
 * one allowed to move. It records where the new run would end up, the translation needed, the
 * angle, gap, slopes and class, plus the list of neighbouring runs. Derived properties turn these
 * stored values into verdicts: slope change, large gap, overlap, applicability and conflict count.
 * BuildFrame sets up a local plane on the reference that Frame.ToLocal uses to express points as
 * along-axis and across-axis distances.
 */
using System.Collections.Generic;
using System.Linq;

namespace DrainVent;

/// <summary>
/// La propuesta de unir dos tubos: la referencia, la nueva, dónde queda la nueva y su traslado.
/// </summary>
public sealed class Transition
{

    /// <summary>La existente.</summary>
    public Segment2 Referencia { get; set; }

    /// <summary>La nueva, y la única que cabe mover.</summary>
    public Segment2 Movil { get; set; }

    /// <summary>Dónde queda la nueva integrada.</summary>
    public Segment2 MovilFinal { get; set; }

    /// <summary>Lo que se mueve la nueva hasta engancharse. Nulo de longitud si nada se mueve.</summary>
    public Point3 Traslado { get; set; }

    /// <summary>El traslado de la nueva, en metros.</summary>
    public double TrasladoM => Traslado.Largo;

    /// <summary>En cuántos grados se salen de la paralela.</summary>
    public double AnguloGrados { get; set; }

    public double ResiduoM { get; set; }

    /// <summary>La pendiente de la referencia, en porcentaje. NaN si no se conoce.</summary>
    public double PendienteReferenciaPct { get; set; } = double.NaN;

    /// <summary>La pendiente de la nueva, en porcentaje. NaN si no se conoce.</summary>
    public double PendienteMovilPct { get; set; } = double.NaN;

    /// <summary>Hasta qué cambio de pendiente entre las dos no se avisa. 0,1 % por defecto.</summary>
    public double CambioPendienteAvisoPct { get; set; } = 0.1;

    /// <summary>Lo que cambia la pendiente al unirse, en % y en valor absoluto. NaN si no se puede cifrar.</summary>
    public double CambioPendientePct => !double.IsNaN(PendienteReferenciaPct) && !double.IsNaN(PendienteMovilPct)
        ? System.Math.Abs(PendienteReferenciaPct - PendienteMovilPct)
        : double.NaN;

    /// <summary>Si el cambio de pendiente supera lo tolerado.</summary>
    public bool CambiaPendiente => !double.IsNaN(CambioPendientePct) && CambioPendientePct > CambioPendienteAvisoPct;

    /// <summary>La holgura entre los dos antes de integrar, en metros. Negativa, solapan; cero, se tocan del todo.</summary>
    public double GapM { get; set; }

    /// <summary>La holgura a partir de la cual el hueco se tiene por grande, en metros.</summary>
    public double GapAvisoM { get; set; }

    /// <summary>Desde dónde cubre la nueva, en el eje de la referencia.</summary>
    public double DesdeM { get; set; }

    /// <summary>Hasta dónde acaba la nueva, en el eje de la referencia.</summary>
    public double HastaM { get; set; }

    /// <summary>La razón de la clase.</summary>
    public FailReason Motivo { get; set; } = FailReason.SinGeometria;

    /// <summary>Si el hueco es grande.</summary>
    public bool HuecoGrande => GapM > GapAvisoM;

    /// <summary>El hueco, o cero si solapan.</summary>
    public double EstiradoM => System.Math.Max(0.0, GapM);

    /// <summary>La clase de la unión. NoResoluble por defecto.</summary>
    public JoinClass Clase { get; set; } = JoinClass.NoResoluble;

    /// <summary>
    /// Los tubos ajenos vistos desde donde va a estar la nueva, con su lado.
    /// </summary>
    public List<Neighbor> Vecinas { get; set; } = new List<Neighbor>();

    /// <summary>Si la unión tiene solución.</summary>
    public bool Aplicable => Clase != JoinClass.NoResoluble;

    /// <summary>
    /// Mirrors GapM's sign convention: only a strictly negative gap is an overlap, and zero means
    /// the runs just touch.
    /// </summary>
    public bool HayTraslape => GapM < 0.0;

    /// <summary>
    /// Las vecinas afectadas.
    /// </summary>
    public IEnumerable<Neighbor> Afectadas => Vecinas.Where(v => v.Afectada);

    /// <summary>Cuántas están afectadas y no son salvables.</summary>
    public int Conflictos => Vecinas.Count(v => v.Afectada && !v.Salvable);

    /// <summary>El plano de trabajo sobre la referencia: su eje y un alto perpendicular a él.</summary>
    public Frame BuildFrame()
    {
        Segment2 referencia = Referencia;
        // Without a reference there is no axis, so an empty Frame with default points is returned.
        if (referencia == null) return new Frame();

        Point3 highEje = referencia.Eje;
        // The translation direction is used as the across axis when there is one, so the local
        // second coordinate measures along the move.
        Point3 alto = Traslado.Largo > 1e-9
            ? Traslado.Normalized()
            : DefaultUp(highEje);

        // Removing the part along the axis makes Alto perpendicular to Eje. If the translation ran
        // along the axis, nothing is left and the default is used instead.
        alto = (alto - highEje * alto.Dot(highEje)).Normalized();
        if (alto.Largo < 1e-9) alto = DefaultUp(highEje);

        return new Frame
        {
            Origen = referencia.A,
            Eje = highEje,
            Alto = alto
        };
    }

    // Sin traslado no hay dirección elegida: se toma la vertical del mundo sin su parte a lo largo del eje, y si el
    // eje es vertical, la perpendicular a él y a +X.
    private static Point3 DefaultUp(Point3 highEje)
    {
        Point3 vertical = new Point3(0, 0, 1);
        Point3 eje = vertical - highEje * vertical.Dot(highEje);
        // For a horizontal axis such as (1,0,0), the world vertical is already perpendicular and
        // comes back as (0,0,1). Only a vertical axis leaves too little and falls through.
        if (eje.Largo > 1e-6) return eje.Normalized();

        return highEje.Cross(new Point3(1, 0, 0)).Normalized();
    }
}
