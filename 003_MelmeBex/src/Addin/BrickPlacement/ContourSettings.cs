/*
 * Tuning values for sampling around platforms, read by ContourGenerator, which uses defaults when
 * none are passed. Several values are clamped where they are used: PasoBorde to at least 0.05,
 * PasoAbanicoGrados to at least 1 degree, and Arista to at least 0.0001 as the ray step.
 */
namespace Addin.BrickPlacement
{
    /// <summary>
    /// Parámetros de la generación de bordes alrededor de las plataformas.
    /// </summary>
    public sealed class ContourSettings
    {
        /// <summary>Separación máxima entre muestras a lo largo de un tramo del contorno.</summary>
        public double PasoBorde { get; set; } = 0.5;

        public double PasoBordeZanjas { get; set; } = 1.5;

        /// <summary>Desplazamiento mínimo de muestreo desde el contorno; se suma dos veces al alcance de cada plataforma.</summary>
        public double Arista { get; set; } = 0.02;

        /// <summary>Distancia mínima en planta al borde del terreno para aceptar una muestra.</summary>
        public double MargenContorno { get; set; } = 0.1;

        /// <summary>Paso angular máximo del abanico, en grados sexagesimales.</summary>
        public double PasoAbanicoGrados { get; set; } = 15;

        /// <summary>Separación mínima en planta entre vértices.</summary>
        public double SeparacionMinima { get; set; } = 0.01;

        /// <summary>Anillos de muestreo candidatos, en metros, de menor a mayor.</summary>
        public double[] Anillos { get; set; } = { 0.15, 0.3, 0.5, 0.75, 1.0, 1.5, 2.0, 2.5, 3.0, 4.0, 5.0, 6.0, 8.0, 10.0, 12.0, 15.0, 20.0, 25.0, 30.0, 40.0, 50.0, 65.0, 80.0, 100.0 };
    }
}
