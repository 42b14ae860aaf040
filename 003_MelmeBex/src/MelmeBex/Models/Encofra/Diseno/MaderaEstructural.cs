namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// Propiedades mecánicas de trabajo de una pieza estructural de madera,
    /// como tensiones admisibles de formaletería.
    /// </summary>
    public sealed class MaderaEstructural
    {
        /// <summary>Madera del Grupo C (tornillo): postes 2×4, barrotes 2×3, etc.</summary>
        public static readonly MaderaEstructural GrupoC = new MaderaEstructural
        {
            Nombre = "Tornillo (Grupo C)",
            FlexionPa = 10_000_000,   // 10 MPa
            CortePa = 800_000,        // 0.8 MPa
            CompresionPa = 8_000_000, // 8 MPa paralelo a la fibra
            ElasticidadPa = 9_000_000_000  // 9 GPa
        };

        /// <summary>Triplay fenólico: forro del encofrado.</summary>
        public static readonly MaderaEstructural TriplayFenolico = new MaderaEstructural
        {
            Nombre = "Triplay fenólico",
            FlexionPa = 13_000_000,   // 13 MPa
            CortePa = 1_000_000,      // 1.0 MPa
            CompresionPa = 8_000_000,
            ElasticidadPa = 8_000_000_000  // 8 GPa
        };

        /// <summary>Esfuerzo admisible de flexión (trabajo), Pa.</summary>
        public double FlexionPa { get; set; }

        /// <summary>Esfuerzo admisible de corte (trabajo), Pa.</summary>
        public double CortePa { get; set; }

        /// <summary>Módulo de elasticidad longitudinal, Pa.</summary>
        public double ElasticidadPa { get; set; }

        /// <summary>Esfuerzo admisible de compresión paralela a la fibra, Pa.</summary>
        public double CompresionPa { get; set; } = 8_000_000.0;

        /// <summary>Nombre descriptivo para memoria de cálculo.</summary>
        public string Nombre { get; set; } = "";
    }
}
