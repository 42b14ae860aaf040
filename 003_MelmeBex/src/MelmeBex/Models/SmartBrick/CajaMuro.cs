/*
 * Defines the axis-aligned box of a wall in course coordinates s, t and z, and a mortar joint that
 * wraps such a box. The joint also records whether it reaches each wall face.
 */
using System;

namespace MelmeBex.Models.SmartBrick;

/// <summary>Caja axis-aligned de un muro en coordenadas de aparejo [s, t, z] (metros).</summary>
public readonly struct CajaMuro
{
    public double MinS { get; }
    public double MaxS { get; }
    public double MinT { get; }
    public double MaxT { get; }
    public double MinZ { get; }
    public double MaxZ { get; }

    public CajaMuro(double s0, double s1, double t0, double t1, double z0, double z1)
    {
        // The constructor sorts each pair of bounds, so corners can be given in either order. For
        // example, s0 = 2 and s1 = 1 gives MinS 1 and MaxS 2, and Volumen is never negative.
        MinS = Math.Min(s0, s1);
        MaxS = Math.Max(s0, s1);
        MinT = Math.Min(t0, t1);
        MaxT = Math.Max(t1, t0);
        MinZ = Math.Min(z0, z1);
        MaxZ = Math.Max(z0, z1);
    }

    public double Volumen => (MaxS - MinS) * (MaxT - MinT) * (MaxZ - MinZ);
}

/// <summary>
/// Hueco de mortero entre unidades, con las caras del muro (t0/t1) a las que llega.
/// </summary>
public readonly struct JuntaMortero
{
    public JuntaMortero(CajaMuro caja, TipoJunta tipo, bool caraT0, bool caraT1)
    {
        Caja = caja;
        Tipo = tipo;
        CaraT0 = caraT0;
        CaraT1 = caraT1;
    }

    public CajaMuro Caja { get; }
    public TipoJunta Tipo { get; }
    public bool CaraT0 { get; }
    public bool CaraT1 { get; }

    /// <summary>Ancho de la junta: en junta horizontal el ancho va en z; en vertical, en s.</summary>
    public double Ancho => Tipo == TipoJunta.Asiento ? Caja.MaxZ - Caja.MinZ : Caja.MaxS - Caja.MinS;
    /// <summary>
    /// The extent along the joint's run: s for horizontal joints, z for vertical ones. The t
    /// thickness enters neither Ancho nor Largo.
    /// </summary>
    public double Largo => Tipo == TipoJunta.Asiento ? Caja.MaxS - Caja.MinS : Caja.MaxZ - Caja.MinZ;
    /// <summary>
    /// Gives 0, 1 or 2, the number of wall faces the joint reaches.
    /// </summary>
    public int Caras => (CaraT0 ? 1 : 0) + (CaraT1 ? 1 : 0);
}
