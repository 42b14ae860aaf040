/*
 * Plain settable data for a brick course pattern. A HiladaPatron holds the course's module, offset
 * and height plus the PiezaHilada pieces placed along it, each with its start, sizes and
 * Colocacion. Nothing here computes anything, and the piece list starts empty rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelmeBex.Models.SmartBrick;

/// <summary>
/// Pieza de una hilada: posición, medidas y <see cref="Colocacion"/>.
/// </summary>
public sealed class PiezaHilada
{
    /// <summary>Dónde empieza a lo largo de la hilada.</summary>
    public double Desde { get; set; }

    public double Largo { get; set; }

    public double Perp { get; set; }

    public double Espesor { get; set; }

    public double Alto { get; set; }

    public Colocacion Colocacion { get; set; }
}

/// <summary>
/// Aparejo que ordena los ladrillos de un muro: una hilada y el módulo que se
/// repite.
/// </summary>
public sealed class HiladaPatron
{
    /// <summary>
    /// Lo que mide la hilada con sus juntas.
    /// </summary>
    public double Modulo { get; set; }

    /// <summary>Desplazamiento de la hilada respecto a su módulo.</summary>
    public double Arranque { get; set; }

    public double Alto { get; set; }

    public List<PiezaHilada> Piezas { get; set; } = [];
}
