/*
 * Splits a strip-shaped face into consecutive boards using plain arithmetic on lengths. It returns
 * start and end offsets along the face, with boards widened evenly when more than MAX_TABLAS would
 * be needed.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Despiece de las caras de banda en tablas.
    ///
    /// Independiente de Revit a propósito: es aritmética pura.
    /// </summary>
    public static class EncofradoTablas
    {
        /// <summary>
        /// Absorbs floating-point error in the board count and drops slivers thinner than this.
        /// </summary>
        private const double TOL = 1e-9;

        /// <summary>
        /// Tope de tablas por cara de banda. Por encima, las tablas se ensanchan para repartir el
        /// largo entre este número.
        /// </summary>
        public const int MAX_TABLAS = 400;

        /// <summary>
        /// Parte una cara de banda en tablas consecutivas del ancho dado; la última puede quedar más
        /// corta. Si harían falta más de <see cref="MAX_TABLAS"/>, se reparte el largo a partes iguales
        /// entre ese número.
        /// </summary>
        /// <returns>
        /// Bandas (desde, hasta) a lo largo de la cara. <b>Vacía</b> si el largo o el ancho no son positivos.
        /// </returns>
        public static List<(double desde, double hasta)> BandasContinuas(double largoTotal, double anchoTabla)
        {
            var bandas = new List<(double desde, double hasta)>();
            if (largoTotal <= TOL || anchoTabla <= TOL) return bandas;

            // Subtracting TOL keeps exact multiples from gaining a board: 2.0 / 0.2 may come out
            // just above 10, and this still gives 10. For example, 2.5 / 0.2 = 12.5 rounds up to
            // 13 boards.
            int n = (int)Math.Ceiling(largoTotal / anchoTabla - TOL);
            if (n < 1) n = 1;

            double paso = anchoTabla;
            if (n > MAX_TABLAS)
            {
                n = MAX_TABLAS;
                // Example: 100 / 0.2 needs 500 boards, so the count drops to 400 and each step
                // becomes 0.25.
                paso = largoTotal / n;
            }

            for (int i = 0; i < n; i++)
            {
                double desde = i * paso;
                double hasta = Math.Min(desde + paso, largoTotal);
                // With the 2.5 / 0.2 case, the last board runs from 2.4 to 2.5. Min clips it to
                // the length, and any band no wider than TOL is left out.
                if (hasta - desde > TOL) bandas.Add((desde, hasta));
            }
            return bandas;
        }
    }
}
