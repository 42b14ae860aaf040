/*
 * Models one budget line (Partida) and the unit-price analysis (APU) that can be attached to it.
 * Partida.Total multiplies the measured quantity by an effective price. That price comes from the
 * linked APU when the APU's resources add up to more than zero, and from the declared
 * PrecioUnitario otherwise. The APU keeps a single Recursos list. The per-type lists and totals
 * are computed from that list on every read, so editing Recursos immediately changes every total.
 * Each RecursoAPU contributes Cantidad × PrecioUnitario.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Costos
{
    /// <summary>
    /// Modelo de datos para una partida de obra.
    /// </summary>
    public class Partida
    {
        /// <summary>
        /// Every new instance gets its own GUID string, so ids stay distinct unless one is assigned
        /// later, for example by deserialization.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Codigo { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public string Unidad { get; set; } = "";
        public decimal Metrado { get; set; }
        public decimal PrecioUnitario { get; set; }
        public int Orden { get; set; }

        // Extensión para enlace BIM / Revit
        public List<int> RevitElementIds { get; set; } = new List<int>();
        public string TipoElementoRevit { get; set; } = "";
        public string FuentePrecio { get; set; } = "";
        /// <summary>
        /// MetradoEstimado compares this text to "estimado" ignoring case; the empty default reads
        /// as not estimated.
        /// </summary>
        public string FuenteMetrado { get; set; } = "";

        // Análisis de Precio Unitario vinculado
        private AnalisisPrecioUnitario? apu;
        public AnalisisPrecioUnitario? APU { get => apu; set => apu = value; }

        // Precio efectivo: si hay APU recalculado con insumos, se usa el precio del APU; si no, el declarado
        public decimal PrecioUnitarioEfectivo =>
            APU != null && APU.PrecioUnitarioTotal > 0 ? APU.PrecioUnitarioTotal : PrecioUnitario;

        /// <summary>
        /// With Metrado 12.5, PrecioUnitario 80 and no APU (or an APU totalling 0), Total is 12.5 ×
        /// 80 = 1000. If the APU totals 95, Total becomes 12.5 × 95 = 1187.5 and the declared price
        /// is ignored.
        /// </summary>
        public decimal Total => Metrado * PrecioUnitarioEfectivo;
        public bool MetradoEstimado => string.Equals(FuenteMetrado, "estimado", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Modelo de Análisis de Precio Unitario (APU) con clasificación estricta
    /// de insumos: Mano de Obra, Materiales, Equipos y Subcontratos.
    /// </summary>
    public class AnalisisPrecioUnitario
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Codigo { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public string Unidad { get; set; } = "m3";
        public string PartidaId { get; set; } = "";
        /// <summary>
        /// Rendimiento and JornadaHoras are stored but do not enter PrecioUnitarioTotal; the price
        /// comes only from each resource's Cantidad × PrecioUnitario.
        /// </summary>
        public decimal Rendimiento { get; set; } = 1.0m;
        public decimal JornadaHoras { get; set; } = 8.0m;
        public string UnidadRendimiento { get; set; } = "día";

        /// <summary>
        /// Todos los recursos individuales. Fuente canónica de la clasificación.
        /// </summary>
        public List<RecursoAPU> Recursos { get; set; } = new List<RecursoAPU>();

        // ── Clasificación por tipo (computed views sobre Recursos) ──────────

        /// <summary>Recursos de Mano de Obra (cuadrilleros, peones, capataces).</summary>
        public List<RecursoAPU> ManoObra =>
            Recursos.Where(r => r.Tipo == TipoInsumo.ManoObra).ToList();

        /// <summary>Insumos y materiales constructivos.</summary>
        public List<RecursoAPU> Materiales =>
            Recursos.Where(r => r.Tipo == TipoInsumo.Material).ToList();

        /// <summary>Maquinaria, herramientas y equipos.</summary>
        public List<RecursoAPU> Equipos =>
            Recursos.Where(r => r.Tipo == TipoInsumo.Equipo).ToList();

        /// <summary>Partidas subcontratadas.</summary>
        public List<RecursoAPU> Subcontratos =>
            Recursos.Where(r => r.Tipo == TipoInsumo.Subcontrato).ToList();

        // ── Totales por clasificación ───────────────────────────────────────

        public decimal TotalManoObra => ManoObra.Sum(r => r.Parcial);
        /// <summary>
        /// Each total re-filters Recursos and builds a new list on every access, so reading
        /// PrecioUnitarioTotal scans the resources four times.
        /// </summary>
        public decimal TotalMateriales => Materiales.Sum(r => r.Parcial);
        public decimal TotalEquipos => Equipos.Sum(r => r.Parcial);
        public decimal TotalSubcontratos => Subcontratos.Sum(r => r.Parcial);

        /// <summary>Precio unitario total = suma de todos los insumos.</summary>
        public decimal PrecioUnitarioTotal => TotalManoObra + TotalMateriales + TotalEquipos + TotalSubcontratos;
    }

    /// <summary>
    /// Un recurso individual dentro de un APU.
    /// Parcial = Cantidad × PrecioUnitario.
    /// </summary>
    public class RecursoAPU
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>Clasificación determinante: MO | M | E | S</summary>
        public TipoInsumo Tipo { get; set; }

        public string InsumoId { get; set; } = "";
        public string Codigo { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public string Unidad { get; set; } = "";
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        /// <summary>
        /// Cuadrilla defaults to 1 and is not used in Parcial.
        /// </summary>
        public decimal Cuadrilla { get; set; } = 1.0m;
        /// <summary>
        /// For example, Cantidad 0.25 and PrecioUnitario 40 give a Parcial of 10. Negative inputs
        /// are not rejected and would lower the APU total.
        /// </summary>
        public decimal Parcial => Cantidad * PrecioUnitario;
    }
}
