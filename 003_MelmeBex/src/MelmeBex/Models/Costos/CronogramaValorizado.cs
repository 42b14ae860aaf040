/*
 * Describes a valued schedule for one budget: an overall date range split into phases, and rows
 * that give each phase a percentage of a budget item's quantity. The types hold only data plus two
 * derived durations; AvanceMensual is the row shape for the monthly progress curve. Links are
 * plain string ids (PresupuestoId, PartidaId, FaseId), and every Id defaults to a fresh GUID per
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Costos
{
    /// <summary>
    /// Cronograma valorizado del presupuesto: un rango de fechas dividido en FASES de
    /// ejecución (cimentacion, estructuras, acabados...). Cada partida aporta porcentajes
    /// de su metrado a una o varias fases (AsignacionPartidaFase); la curva-S del avance
    /// físico (PlazoService.Calcular) suma esos aportes por día y reparte el costo de cada
    /// partida según su peso. El cronograma es por presupuesto y no toca las partidas.
    /// </summary>
    public class CronogramaValorizado
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string PresupuestoId { get; set; } = "";
        public DateTime FechaInicio { get; set; } = DateTime.Today;
        /// <summary>
        /// A new schedule runs from today to six months ahead, in local time.
        /// </summary>
        public DateTime FechaFin { get; set; } = DateTime.Today.AddMonths(6);
        public List<FaseEjecucion> Fases { get; set; } = new List<FaseEjecucion>();
        public List<AsignacionPartidaFase> Asignaciones { get; set; } = new List<AsignacionPartidaFase>();
        public DateTime FechaCreacion { get; set; } = DateTime.Now;
        public DateTime FechaModificacion { get; set; } = DateTime.Now;

        /// <summary>Duración del rango en meses calendario (mínimo 1).</summary>
        public int DuracionMeses
        {
            // Counts the calendar months touched and ignores days. From 15 Jan to 2 Mar of the
            // same year it gives 0 × 12 + 3 − 1 + 1 = 3. An end date before the start would give a
            // negative count and is clamped to 1.
            get => Math.Max(1, (FechaFin.Year - FechaInicio.Year) * 12 + FechaFin.Month - FechaInicio.Month + 1);
        }
    }

    /// <summary>Fase de ejecución (marcado a mano; sin detección automática de fases).</summary>
    public class FaseEjecucion
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Nombre { get; set; } = "";
        public int Orden { get; set; }
        public DateTime FechaInicio { get; set; } = DateTime.Today;
        public DateTime FechaFin { get; set; } = DateTime.Today.AddMonths(1);
        /// <summary>Color de la barra en la carta Gantt y la curva-S ("#RRGGBB").</summary>
        public string Color { get; set; } = "#0A84FF";
        /// <summary>Días de la fase (inclusive; mínimo 1).</summary>
        public int DuracionDias => Math.Max(1, (FechaFin - FechaInicio).Days + 1);
    }

    /// <summary>
    /// Aporte de una partida a una fase: el <see cref="Porcentaje"/> de su metrado total que
    /// se ejecuta en ella. Una partida puede repartirse entre varias fases (por sus hasta 3
    /// rangos de fechas). Porcentajes que no cierran en 100% son válidos (parciales) y se
    /// advierten en la UI; la curva-S los respeta tal cual.
    /// </summary>
    public class AsignacionPartidaFase
    {
        /// <summary>
        /// Nothing here ties PartidaId or FaseId to existing items. Several rows may share a
        /// PartidaId to split one item across phases.
        /// </summary>
        public string PartidaId { get; set; } = "";
        public string FaseId { get; set; } = "";
        /// <summary>Porcentaje del metrado de la partida que se ejecuta en la fase (0..100).</summary>
        public decimal Porcentaje { get; set; } = 100;
    }

    /// <summary>
    /// Fila de la curva-S del avance físico (PlazoService.Calcular). El mes se cuenta desde la
    /// fecha de inicio del cronograma (mes 1..n); el acumulado llega al costo directo y al 100%.
    /// </summary>
    public class AvanceMensual
    {
        public int Mes { get; set; }
        public string Etiqueta { get; set; } = "";
        public DateTime Periodo { get; set; }
        public decimal CostoMensual { get; set; }
        public decimal CostoAcumulado { get; set; }
        public decimal PorcentajeMensual { get; set; }
        public decimal PorcentajeAcumulado { get; set; }
    }
}
