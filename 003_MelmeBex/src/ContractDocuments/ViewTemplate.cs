using System.Collections.Generic;

namespace ContractDocuments
{
    /// <summary>
    /// Plantilla de vista: estilo gráfico, rellenos en sección, capas y familia asociada.
    /// </summary>
    public sealed class ViewTemplate
    {
        /// <summary>Propósito de la planta al que se aplica la plantilla.</summary>
        public PlanPurpose Clave { get; set; }
        /// <summary>Identificador legible de la plantilla.</summary>
        public string Nombre { get; set; } = string.Empty;
        /// <summary>Familia de elementos a la que se aplica.</summary>
        public FamilyKind Familia { get; set; }
        /// <summary>Especialidad asociada.</summary>
        public Discipline2 Especialidad { get; set; }
        /// <summary>Escala de impresión de referencia.</summary>
        public int Escala { get; set; } = 50;
        /// <summary>Nivel de detalle.</summary>
        public DetailLevelKind Detalle { get; set; } = DetailLevelKind.Alto;
        /// <summary>Estilo gráfico a aplicar.</summary>
        public DisplayStyleKind Estilo { get; set; } = DisplayStyleKind.LineasOcultas;
        /// <summary>Subdisciplina asociada.</summary>
        public string Subdisciplina { get; set; } = string.Empty;

        /// <summary>Tipos de trazo que se muestran visibles.</summary>
        public HashSet<string> Visibles { get; set; } = new(System.StringComparer.Ordinal);
        /// <summary>Tipos de trazo que se muestran en medio tono.</summary>
        public HashSet<string> MedioTono { get; set; } = new(System.StringComparer.Ordinal);

        /// <summary>Estilos de sección de la plantilla.</summary>
        public List<SectionStyle> Graficos { get; set; } = new();

        /// <summary>Capas asociadas a la plantilla.</summary>
        public List<LayerItem> Filtros { get; set; } = new();

        /// <summary>Indica si la familia corresponde a una vista de planta.</summary>
        public bool EsPlanta => Familia == FamilyKind.Muro || Familia == FamilyKind.PlantaEstructural || Familia == FamilyKind.CieloRaso;
    }
}
