/*
 * The picked element's data the sloped-slab window's suggestions read: its name, its depth in
 * millimetres (a thickness typed in the window overrides it), the concrete and steel strengths in
 * kgf/cm² with safe defaults when the model gives none, and the bar types the project holds. As a
 * ContextoElemento it also carries the selection's sections the preset bar warns about.
 */
using System.Collections.Generic;
using RalnoVan;

namespace Evvilin.Structural
{
    /// <summary>Datos del elemento elegido para las sugerencias de armado.</summary>
    public sealed class ElementoEstructural : ContextoElemento
    {
        public string Nombre { get; set; } = "";
        public TipoElemento Tipo { get; set; } = TipoElemento.Losa;
        /// <summary>Peralte o espesor (mm).</summary>
        public double AltoMm { get; set; }
        /// <summary>Menor dimensión de la sección (mm).</summary>
        public double AnchoMm { get; set; }
        /// <summary>Área bruta de la sección (mm²).</summary>
        public double AreaBrutaMm2 { get; set; }
        /// <summary>Menor número de barras longitudinales que admite la forma de la sección.</summary>
        public int BarrasMinimas { get; set; } = 4;
        /// <summary>f'c (kgf/cm²); 210 si el modelo no la da.</summary>
        public double FcSegura { get; set; } = 210;
        /// <summary>fy (kgf/cm²); 4200 si el modelo no la da.</summary>
        public double FySegura { get; set; } = 4200;
        /// <summary>Barras disponibles en el proyecto, de menor a mayor diámetro.</summary>
        public List<BarraRebar> Barras { get; set; } = new List<BarraRebar>();
    }
}
