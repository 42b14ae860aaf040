/*
 * Describes one piece of a face outline. A piece is either a straight run of vertices or an
 * elliptical arc given by centre, two semi-axes and start and end angles. The setters are
 * internal, so the fields are filled in within the same assembly. Inicio and Fin choose where the
 * endpoints come from based on Tipo.
 */
using System;
using System.Collections.Generic;
using MelmeBex.Models.PatronMuro;

namespace MelmeBex.Models.MuroCara;

/// <summary>
/// Un tramo del contorno de una cara: o bien un puñado de vértices tal cual (una recta), o bien una elipse real
/// descrita por su curva. Conservar la curva verdadera permite aproximarla de manera continua.
/// </summary>
public sealed class TramoSuave
{
    public TipoTramo Tipo { get; internal set; }
    /// <summary>Centro de la elipse, en coordenadas de la cara</summary>
    public PuntoUV Centro { get; internal set; }
    /// <summary>Semieje de la elipse en la dirección de t = 0</summary>
    public PuntoUV EjeP { get; internal set; }
    /// <summary>Semieje de la elipse en la dirección de t = 90 grados</summary>
    public PuntoUV EjeQ { get; internal set; }
    /// <summary>Ángulo de inicio del arco, en radianes</summary>
    public double Desde { get; internal set; }
    /// <summary>Ángulo de fin del arco, en radianes</summary>
    public double Hasta { get; internal set; }
    /// <summary>Tangente al inicio del tramo, si se conoce</summary>
    public PuntoUV? TangenteInicio { get; internal set; }
    /// <summary>Tangente al final del tramo, si se conoce</summary>
    public PuntoUV? TangenteFin { get; internal set; }
    /// <summary>Vértices, para un tramo recto</summary>
    public IReadOnlyList<PuntoUV> Puntos { get; internal set; } = Array.Empty<PuntoUV>();

    /// <summary>
    /// For a straight piece this needs at least one vertex; the default empty Puntos makes Inicio
    /// and Fin throw.
    /// </summary>
    public PuntoUV Inicio => Tipo == TipoTramo.Elipse ? EnElipse(Desde) : Puntos[0];
    public PuntoUV Fin => Tipo == TipoTramo.Elipse ? EnElipse(Hasta) : Puntos[Puntos.Count - 1];

    /// <summary>
    /// Centro + EjeP cos t + EjeQ sin t: t = 0 gives Centro + EjeP and t = π/2 gives Centro + EjeQ.
    /// The axes need not be perpendicular. The returned points have Suave set to false.
    /// </summary>
    public PuntoUV EnElipse(double t)
    {
        double cos = Math.Cos(t), sen = Math.Sin(t);
        return new PuntoUV(
            Centro.U + EjeP.U * cos + EjeQ.U * sen,
            Centro.V + EjeP.V * cos + EjeQ.V * sen);
    }
}
