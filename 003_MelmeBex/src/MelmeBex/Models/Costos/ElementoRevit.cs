/*
 * Carries one model element through quantity take-off and pricing: identity and classification
 * text, measured quantities in SI units, the suggested budget item, the price sources, and the
 * resulting unit price and cost. Procedencia shows the steel source when one is set; otherwise it
 * marks the row as modelled or estimated. ResumenElementos and ResumenNivel group elements by
 * category and by level, with totals. None of these classes computes a quantity or a cost, and
 * their string fields start empty rather than null.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Costos
{
    /// <summary>
    /// Elemento extraído del modelo Revit con sus propiedades y cantidades
    /// </summary>
    public class ElementoRevit
    {
        public int ElementId { get; set; }
        public string UniqueId { get; set; } = "";
        public string Categoria { get; set; } = "";
        public string CategoriaSimple { get; set; } = "";
        public string Familia { get; set; } = "";
        public string TipoFamilia { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string Nivel { get; set; } = "";
        public string Material { get; set; } = "";
        /// <summary>
        /// Starts at 1, so an element counts once unless a caller sets another value.
        /// </summary>
        public int Cantidad { get; set; } = 1;
        
        // Cantidades calculadas
        public decimal Volumen { get; set; }              // m³
        public decimal Area { get; set; }                 // m²
        public decimal Longitud { get; set; }             // ml
        public decimal Perimetro { get; set; }            // ml
        public decimal PesoAcero { get; set; }            // kg
        public decimal AreaEncofrado { get; set; }        // m² (encofrado/molde a pedido)
        public decimal AreaAcabado { get; set; }          // m² — área neta de la estancia asignada
        public bool EsExterior { get; set; }              // el muro/piso/cubierta da al exterior
        public bool AcabadoEstimado { get; set; }         // superficies sin estancia asignada (respaldo)
        
        // Propiedades específicas por categoría
        public string ResistenciaConcreto { get; set; } = "";
        
        // Asociación con partida sugerida
        public string PartidaSugerida { get; set; } = "";
        public string PartidaCodigo { get; set; } = "";
        public string PartidaDescripcion { get; set; } = "";
        public string PartidaUnidad { get; set; } = "";
        public string PartidaSellada { get; set; } = "";
        public bool AsignadoAPartida { get; set; } = false;
        public bool SinEquivalencia { get; set; } = false;
        public string FuentePrecio { get; set; } = "";
        public string FuenteAcero { get; set; } = "";
        public string FuenteEncofrado { get; set; } = "";

        public decimal PrecioUnitario { get; set; }
        /// <summary>
        /// A stored value, not derived. CostoTotal is not recomputed here from PrecioUnitario and a
        /// quantity, so whoever changes one must update the other.
        /// </summary>
        public decimal CostoTotal { get; set; }

        /// <summary>Procedencia para el visor: aclara el acabado estimado frente al modelado.</summary>
        public string Procedencia => !string.IsNullOrEmpty(FuenteAcero) ? FuenteAcero
            : (AcabadoEstimado ? "Modelo (estimado)" : "Modelo");
    }

    /// <summary>
    /// Resumen de elementos por categoría
    /// </summary>
    public class ResumenElementos
    {
        public string Categoria { get; set; } = "";
        public int CantidadElementos { get; set; }
        public decimal MetradoTotal { get; set; }
        public string Unidad { get; set; } = "";
        public decimal CostoEstimado { get; set; }
        public List<ElementoRevit> Elementos { get; set; } = new List<ElementoRevit>();
    }

    /// <summary>
    /// Resumen por nivel/planta
    /// </summary>
    public class ResumenNivel
    {
        public string Nivel { get; set; } = "";
        public int CantidadElementos { get; set; }
        public decimal Concreto { get; set; }
        public decimal Acero { get; set; }
        public decimal Encofrado { get; set; }
        public decimal Albanileria { get; set; }
        public decimal Pisos { get; set; }
        /// <summary>
        /// Doors and windows are whole counts, unlike the decimal quantities beside them.
        /// </summary>
        public int Puertas { get; set; }
        public int Ventanas { get; set; }
        /// <summary>
        /// A stored per-level figure, separate from the CostoTotal of each element; nothing here
        /// sums the elements into it.
        /// </summary>
        public decimal CostoTotal { get; set; }
    }
}
