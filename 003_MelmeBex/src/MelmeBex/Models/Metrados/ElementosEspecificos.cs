/*
 * Declares the element types for concrete, rebar, formwork, masonry and plaster, each extending
 * ElementoBase with its own dimensions and quantities. They only hold values: nothing here
 * computes a volume, weight, area or count from the other fields, so whoever fills them must keep
 * related fields consistent.
 */
namespace MelmeBex.Models.Metrados
{
    // ==========================================
    // ELEMENTOS ESPECÍFICOS
    // ==========================================

    //
    // CONCRETO
    //
    public class ElementoConcreto : ElementoBase
    {
        // Dimensiones individuales
        public double Largo { get; set; }
        public double Ancho { get; set; }
        public double Alto { get; set; }
        public double Espesor { get; set; }

        // Volúmenes
        public double Volumen { get; set; }              // m³
        /// <summary>
        /// Stored independently of Volumen; PorcentajeDesperdicio is not applied here, so this
        /// stays 0 until set.
        /// </summary>
        public double VolumenConDesperdicio { get; set; } // m³
        public double Perimetro { get; set; }
        public double AreaSuperficial { get; set; }

        // Caracterización
        public string TipoEstructura { get; set; } = string.Empty; // Cimentación, Muro, etc.
        public string TipoFamilia { get; set; } = string.Empty;
        public string ResistenciaConcreto { get; set; } = string.Empty; // fc del Revit
        /// <summary>
        /// Source tag for the strength only, defaulting to "Sin dato" and independent of the base
        /// FuenteCantidad that covers the quantities.
        /// </summary>
        public string FuenteResistencia { get; set; } = "Sin dato"; // del Revit / Supuesto
        public double PorcentajeDesperdicio { get; set; } = 5.0;
    }

    //
    // ACERO DE REFUERZO
    //
    public class ElementoAcero : ElementoBase
    {
        public string TipoAcero { get; set; } = string.Empty; // Barra, Rebar
        public double DiametroMm { get; set; }
        /// <summary>
        /// DiametroMm and Diametro are two forms of the bar size that are not synchronised here;
        /// setting one leaves the other unchanged.
        /// </summary>
        public string Diametro { get; set; } = string.Empty; // "1/2\"", "5/8\""
        public double Longitud { get; set; }
        public double LongitudPorBarra { get; set; }
        public string Grado { get; set; } = "G-60";
        public double PesoUnitario { get; set; } // kg/m
        public double PesoTotal { get; set; } // kg
        /// <summary>
        /// Defaults to 1, so an element with no explicit count stands for one bar.
        /// </summary>
        public int Cantidad { get; set; } = 1;
        public double Area { get; set; }
        public string ElementoHost { get; set; } // Nombre del elemento donde está
        /// <summary>
        /// Null when no host id is recorded; ElementoHost holds only the host's name.
        /// </summary>
        public long? HostElementId { get; set; }
    }

    //
    // ENCOFRADO
    //
    public class ElementoEncofrado : ElementoBase
    {
        public double AreaEncofrado { get; set; } // m²
        public double Perimetro { get; set; }
        public double Altura { get; set; }
        public double Longitud { get; set; }
        public string TipoEstructura { get; set; } = string.Empty; // Cimentación, Columna, Losa
        public string TipoEncofrado { get; set; } = "Típico";
        /// <summary>
        /// Non-nullable, so an unlinked formwork item holds 0 rather than null; when set, it
        /// matches an ElementoConcreto's ElementId.
        /// </summary>
        public long ElementoConcretoId { get; set; } // Link al elemento de concreto
        public string FuenteArea { get; set; } = string.Empty;
        public int NumeroUsos { get; set; } = 1;
    }

    //
    // ALBAÑILERÍA
    //
    public class ElementoAlbanileria : ElementoBase
    {
        public string TipoMuro { get; set; } = string.Empty; // "Ladrillo KK 18 huecos", etc.
        public string TipoLadrillo { get; set; } = string.Empty;
        public string Aparejo { get; set; } = "Soga"; // Soga, Cabeza, etc.
        public double Longitud { get; set; } // ml
        public double Altura { get; set; } // m
        public double Espesor { get; set; } // m
        public double Area { get; set; } // m²
        /// <summary>
        /// A whole count independent of Area and RendimientoLadrilloM2; for example, 10 m² at 39
        /// units/m² would give 390, but nothing here multiplies them.
        /// </summary>
        public int CantidadLadrillos { get; set; } // Unidades netas
        public double VolumenMortero { get; set; } // m³
        public double RendimientoLadrilloM2 { get; set; } // Und/m² según aparejo
    }

    //
    // TARRAJEO
    //
    public class ElementoTarrajeo : ElementoBase
    {
        public string Ambiente { get; set; }
        public string TipoTarrajeo { get; set; } = string.Empty; // Tarrajeo, Revoque
        public string Origen { get; set; }
        public double Largo { get; set; }
        public double Alto { get; set; }
        public double Perimetro { get; set; }
        public double Volumen { get; set; }
        public double Area { get; set; }
        /// <summary>
        /// Thickness in centimetres, unlike ElementoAlbanileria.Espesor, which is in metres.
        /// </summary>
        public double EspesorCm { get; set; }
        public double VolumenMortero { get; set; }
        /// <summary>
        /// Optional id of a related element, null when absent and distinct from this item's own
        /// ElementId.
        /// </summary>
        public long? ElementoBaseId { get; set; }
        public string Superficie { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public string TipoRevit { get; set; } = string.Empty;
    }
}
