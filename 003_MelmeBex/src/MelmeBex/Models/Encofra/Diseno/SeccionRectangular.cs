/*
 * Holds a validated rectangular timber section in metres and derives the area, section modulus and
 * moments of inertia that the spacing calculations read. DesdePulgadas converts commercial inch
 * sizes at 0.0254 m per inch.
 */
using System;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// Sección rectangular de una pieza de madera para encofrado.
    /// La madera se especifica en pulgadas en la práctica (2×4, 2×3, 3×4).
    /// </summary>
    public readonly struct SeccionRectangular
    {
        /// <summary>Ancho de la sección, m (dimensión horizontal).</summary>
        public double AnchoM { get; }

        /// <summary>Peralte/alto de la sección, m (dimensión vertical).</summary>
        public double PeraltM { get; }

        /// <param name="anchoM">Ancho, m. Debe ser &gt; 0.</param>
        /// <param name="peraltM">Peralte, m. Debe ser &gt; 0.</param>
        public SeccionRectangular(double anchoM, double peraltM)
        {
            // Either dimension at or below zero throws, and the exception always names anchoM,
            // even when the depth is the bad one.
            if (anchoM <= 0 || peraltM <= 0) throw new ArgumentOutOfRangeException(nameof(anchoM), "Las dimensiones de sección deben ser positivas.");
            // Example: DesdePulgadas(2, 4) stores 0.0508 × 0.1016 m, giving W ≈ 8.74e-5 m³, I ≈
            // 4.44e-6 m⁴ and a minor-axis inertia ≈ 1.11e-6 m⁴.
            AnchoM = anchoM;
            PeraltM = peraltM;
        }

        /// <summary>Sección desde dimensiones comerciales en pulgadas (2×4, 3×12, etc.).</summary>
        public static SeccionRectangular DesdePulgadas(double anchoIn, double peraltIn)
            => new SeccionRectangular(anchoIn * 0.0254, peraltIn * 0.0254);

        /// <summary>Área de sección, m². A = b·h</summary>
        public double AreaM2 => AnchoM * PeraltM;

        /// <summary>Módulo de sección, m³. W = b·h² / 6</summary>
        public double ModuloSeccionM3 => AnchoM * PeraltM * PeraltM / 6.0;

        /// <summary>Momento de inercia, m⁴. I = b·h³ / 12</summary>
        public double InerciaM4 => AnchoM * PeraltM * PeraltM * PeraltM / 12.0;

        /// <summary>
        /// Momento de inercia del eje menor, m⁴: el menor entre b·h³ / 12 y h·b³ / 12.
        /// </summary>
        public double InerciaMinM4 => Math.Min(AnchoM * PeraltM * PeraltM * PeraltM, PeraltM * AnchoM * AnchoM * AnchoM) / 12.0;
    }
}
