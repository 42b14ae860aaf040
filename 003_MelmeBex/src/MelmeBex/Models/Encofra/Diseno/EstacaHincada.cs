/*
 * Builds a driven timber stake from requested lengths in metres. EstacaHincada.Calcular cleans
 * every input, turning NaN, infinities and negatives into 0, then limits the tip. It returns an
 * immutable Estaca whose length, body height and levels are derived from its three stored values.
 * Levels are measured from ground at 0, negative below it.
 */
using System;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// Estaca de madera hincada en el terreno para amarrar un sistema encofrador.
    /// </summary>
    /// <remarks>
    /// El largo total y las cotas se derivan de la profundidad enterrada, la punta
    /// y la parte libre sobre el suelo.
    /// </remarks>
    public readonly struct Estaca
    {
        /// <summary>
        /// Stores values unchecked; Calcular supplies cleaned ones. Example: buried 0.6, tip 0.1
        /// and above-ground 0.4 give total length 1.0, body height 0.9, tip level -0.6, body base
        /// level -0.5 and head level 0.4.
        /// </summary>
        public Estaca(double enterrado, double punta, double sobreSuelo)
        {
            Enterrado = enterrado;
            Punta = punta;
            SobreSuelo = sobreSuelo;
        }

        /// <summary>Profundidad de hundimiento, m.</summary>
        public double Enterrado { get; }

        /// <summary>Punta de la estaca, m.</summary>
        public double Punta { get; }

        /// <summary>Parte libre sobre el suelo, m.</summary>
        public double SobreSuelo { get; }

        /// <summary>Indica si la estaca tiene parte enterrada.</summary>
        public bool Hincada => Enterrado > 0;

        /// <summary>Largo total de la estaca: parte enterrada más parte libre.</summary>
        public double LargoTotal => Enterrado + SobreSuelo;

        /// <summary>
        /// Altura del cuerpo: el sobresaliente arriba más lo enterrado, menos la punta.
        /// </summary>
        public double AlturaCuerpo => SobreSuelo + Enterrado - Punta;

        /// <summary>Cota de la base del cuerpo, m. Cota de origen en 0.</summary>
        public double CotaBaseCuerpo => Punta - Enterrado;

        /// <summary>Cota de la punta de la estaca, m.</summary>
        public double CotaPunta => -Enterrado;

        /// <summary>Cota de la cabeza de la estaca, m.</summary>
        public double CotaCabeza => SobreSuelo;
    }

    /// <summary>
    /// Calcula la estaca a partir de los valores pedidos, en metros.
    /// </summary>
    public static class EstacaHincada
    {
        /// <summary>
        /// Buried depths at or below this count as no driving, so the stake gets zero depth and
        /// zero tip.
        /// </summary>
        private const double Tolerancia = 1e-9;

        /// <param name="enterrado">Profundidad enterrada pedida, m.</param>
        /// <param name="puntaPedida">Punta propuesta, m. Nunca menor que el ancho de la estaca.</param>
        /// <param name="anchoEstaca">Ancho de la estaca, m.</param>
        /// <param name="sobreSueloPedido">Parte libre sobre el suelo, m.</param>
        /// <param name="sobreSueloMinimo">Parte libre mínima sobre el suelo, m.</param>
        public static Estaca Calcular(double enterrado, double puntaPedida,
                                      double anchoEstaca,
                                      double sobreSueloPedido, double sobreSueloMinimo = 0)
        {
            double e = Valido(enterrado) ? Math.Max(0, enterrado) : 0;
            double taco = Valido(anchoEstaca) ? Math.Max(0, anchoEstaca) : 0;
            // The free part is the larger of the requested and minimum heights, so a request of
            // 0.2 with a minimum of 0.3 yields 0.3.
            double sobreSuelo = Math.Max(Valido(sobreSueloPedido) ? Math.Max(0, sobreSueloPedido) : 0,
                                         Valido(sobreSueloMinimo) ? Math.Max(0, sobreSueloMinimo) : 0);

            // Estaca sin hinca: el sistema descansa sobre el suelo.
            if (e <= Tolerancia)
                return new Estaca(0, 0, sobreSuelo);

            // The tip is at least the stake width; a NaN or infinite request falls back to 0 and
            // therefore to the width.
            double p = Math.Max(Valido(puntaPedida) ? puntaPedida : 0, taco);

            // La punta no supera la mitad de lo enterrado.
            p = Math.Min(p, e * 0.5);
            // After the half-depth cap the tip can end up smaller than the width: buried 0.1 with
            // width 0.075 gives min(0.075, 0.05) = 0.05.
            if (p < 0) p = 0;

            return new Estaca(e, p, sobreSuelo);
        }

        /// <summary>
        /// Rejects NaN and both infinities; finite negatives pass here and are clamped to 0 by
        /// Calcular.
        /// </summary>
        private static bool Valido(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    }
}
