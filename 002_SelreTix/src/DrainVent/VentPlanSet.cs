/*
 * Groups the plans by status through filtered views over Planes, and counts the ones that create
 * something.
 */
namespace DrainVent;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Resumen de la resolución, para informar sin recorrer a mano todos los
/// planes.
/// </summary>
public sealed class VentPlanSet
{
    public List<VentPlan> Planes { get; set; } = new List<VentPlan>();

    /// <summary>
    /// Each view filters Planes again on every enumeration, so plans added afterwards appear in it.
    /// </summary>
    public IEnumerable<VentPlan> YaVentilados =>
        Planes.Where(a => a.Estado == VentStatus.YaVentilado);

    public IEnumerable<VentPlan> AStack =>
        Planes.Where(a => a.Estado == VentStatus.ConectaAStack);

    public IEnumerable<VentPlan> Propios =>
        Planes.Where(a => a.Estado == VentStatus.VenteoPropio);

    public IEnumerable<VentPlan> Indirectos =>
        Planes.Where(a => a.Estado == VentStatus.DescargaIndirecta);

    public IEnumerable<VentPlan> Fallidos =>
        Planes.Where(a => a.Estado == VentStatus.NoResoluble);

    /// <summary>Planes que acaban creando algo.</summary>
    public int PorCrear => Planes.Count(a => a.Crea);

    /// <summary>
    /// True only when at least one plan is ConectaAStack or VenteoPropio; a set of only already
    /// vented, indirect or failed plans is not valid.
    /// </summary>
    public bool Valido => PorCrear > 0;
}
