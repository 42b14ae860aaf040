/*
 * Models a whole construction budget: the link to the source model, the pricing settings and the
 * chapter tree in Titulos. Costs are recomputed on each read: chapter subtotals sum into
 * CostoDirecto, overhead and profit are percentages of it, and Subtotal adds all three. The static
 * Impuesto then taxes either that whole base or only the profit. Example: a direct cost of 100000
 * at 10% and 8% gives 10000 and 8000, for a subtotal of 118000. A tax of 18% on the full base adds
 * 21240 for 139240, while 7% on profit alone adds 560 for 118560. Tax defaults come from the
 * region active at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.Metrados.Regional;

namespace MelmeBex.Models.Costos
{
    /// <summary>
    /// Representa un presupuesto completo de construcción
    /// </summary>
    public class Presupuesto
    {
        /// <summary>
        /// ID único del presupuesto
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Código del presupuesto
        /// </summary>
        public string Codigo { get; set; } = "";

        /// <summary>
        /// Nombre del proyecto
        /// </summary>
        public string Nombre { get; set; } = "";

        /// <summary>
        /// Cliente o propietario
        /// </summary>
        public string Cliente { get; set; } = "";

        /// <summary>
        /// Ubicación del proyecto
        /// </summary>
        public string Ubicacion { get; set; } = "";

        /// <summary>
        /// Fecha de creación
        /// </summary>
        public DateTime FechaCreacion { get; set; } = DateTime.Now;

        /// <summary>
        /// Fecha de última modificación
        /// </summary>
        public DateTime FechaModificacion { get; set; } = DateTime.Now;

        // ── Vínculo con el modelo Revit ─────────────────────────────────────────
        // Proyecto del que se tomaron los metrados. Si el modelo abierto es otro,
        // el módulo lo avisa antes de calcular: los códigos UniqueId no coinciden y
        // el métrico saldría en cero sin que se vea nada mal.
        public string RevitProjectPath { get; set; } = "";
        /// <summary>
        /// Kept beside RevitProjectPath as plain text. Both start empty, so a budget not yet linked
        /// to a model holds empty strings rather than null.
        /// </summary>
        public string RevitProjectName { get; set; } = "";

        /// <summary>
        /// Origen de los precios del presupuesto (en lenguaje de presupuesto, no técnico):
        /// - "Insumos del proyecto": el usuario ingresó sus propios precios.
        /// - "Insumos predefinidos (Evvilin)": la biblioteca de precios por defecto.
        /// - "Insumos lote INEI: &lt;fecha&gt;": precios traídos del lote de costos actual de INEI
        ///   (plataforma siscosto.evaluaciones.inei.gob.pe) vía "Traer precios de INEI".
        /// - "Carga manual (INEI)": código contopol.net pegado a mano (procedimiento de respaldo).
        /// - "Desde Criterios mockup NTEs de infraestructura": equivalencias de la capa NTE.
        /// </summary>
        public string ProcedenciaPrecios { get; set; } = "";

        /// <summary>
        /// Jornada laboral diaria en horas, hasta la que alcanza la cuadrilla
        /// tipo de cada partida antes de sobredimensionarse. Afecta la mano de
        /// obra calculada y, por ende, el costo total y el plazo de ejecución.
        /// </summary>
        public decimal Jornada { get; set; } = 8.0m;

        /// <summary>
        /// Gastos generales que el cliente reconoce como indirectos del constructor
        /// (NO de la empresa), en % sobre el costo directo.
        /// </summary>
        public decimal GastosGenerales { get; set; } = 10.0m;

        /// <summary>
        /// Utilidad del constructor en % sobre el costo directo.
        /// </summary>
        public decimal Utilidad { get; set; } = 8.0m;

        /// <summary>
        /// Tasa del impuesto indirecto sobre la venta (% sobre subtotal) — IGV 18% en Perú,
        /// ITBMS 7% en Panamá, según el país activo. Editable en la barra de totales.
        /// </summary>
        public decimal IGV { get; set; } = (decimal)RegionProfileContext.Current.Tax.DefaultRatePct;

        /// <summary>
        /// La base del impuesto es solo la utilidad (caso Panamá/habitual) en vez de
        /// (costo directo + GG + utilidad) — caso Perú.
        /// </summary>
        public bool ImpuestoSoloSobreUtilidad { get; set; } = RegionProfileContext.Current.Tax.SoloSobreUtilidad;

        /// <summary>
        /// Base imponible del impuesto indirecto: Costo Directo + Monto de Gastos Generales +
        /// Monto de Utilidad (o solo la utilidad si <see cref="ImpuestoSoloSobreUtilidad"/>),
        /// multiplicada por la tasa (<see cref="IGV"/>). Con una tasa de 0 el impuesto queda en cero.
        /// </summary>
        public static decimal Impuesto(decimal costoDirecto, decimal gastosGenerales, decimal utilidad,
            decimal tasaPct, bool soloSobreUtilidad)
            => (soloSobreUtilidad ? utilidad : costoDirecto + gastosGenerales + utilidad) * (tasaPct / 100m);

        /// <summary>
        /// Títulos del presupuesto
        /// </summary>
        public List<Titulo> Titulos { get; set; } = new List<Titulo>();

        /// <summary>
        /// Costo Directo = Σ (total de cada partida hoja).
        /// </summary>
        public decimal CostoDirecto => Titulos.Sum(t => t.Subtotal);

        /// <summary>
        /// Monto de Gastos generales = Costo Directo × GG%.
        /// </summary>
        public decimal MontoGastosGenerales => CostoDirecto * (GastosGenerales / 100m);

        /// <summary>
        /// Monto de la utilidad = Costo Directo × Utilidad%.
        /// </summary>
        public decimal MontoUtilidad => CostoDirecto * (Utilidad / 100m);

        /// <summary>
        /// Subtotal del presupuesto total = Costo Directo + Monto de Gastos Generales + Monto de la utilidad.
        /// </summary>
        public decimal Subtotal => CostoDirecto + MontoGastosGenerales + MontoUtilidad;

        /// <summary>
        /// Monto del impuesto indirecto sobre el subtotal del presupuesto (IGV/ITBMS según el país, a la tasa de la barra de totales).
        /// </summary>
        public decimal MontoIGV => Impuesto(CostoDirecto, MontoGastosGenerales, MontoUtilidad, IGV, ImpuestoSoloSobreUtilidad);

        /// <summary>
        /// Total del presupuesto = Subtotal del presupuesto + IGV/ITBMS .
        /// </summary>
        public decimal Total => Subtotal + MontoIGV;

        // ── Cronograma e Inversión (Presupuesto + IGV = Total de Inversión) ─────

        /// <summary>Fecha prevista de inicio de la obra (referencia del cronograma).</summary>
        public DateTime FechaInicioObra { get; set; } = DateTime.Today;

        /// <summary>Plazo de ejecución referencial en meses (obras de menor envergadura).</summary>
        public int PlazoMeses { get; set; } = 6;

        /// <summary>Adelanto directo al contratista, en % del Total de Inversión (p.ej. 10-30%).</summary>
        public decimal AdelantoDirectoPct { get; set; } = 10;

        /// <summary>Días hábiles que el cliente tarda en hacer efectivo cada valorización mensual.</summary>
        public int DiasCobroValorizacion { get; set; } = 30;
    }
}
