/*
 * Tolerance tests, in feet, for spotting two supports that sit at the same point. MismaCota
 * compares heights only. CoincideApoyo applies the same height tolerance and then checks that the
 * plan distance falls inside a radius.
 */
using System;

namespace MelmeBex.Helpers.Encofra
{
    // ──────────────────────────────────────────────────────────────────────
    //  Deduplicación de la losa y geometría de los apoyos de soleras
    //  (Encofrador BIM v1.4.3). Funciones PURAS sobre valores en unidades
    //  internas (pies): sin Revit document ni UI, unit-testeables por el
    //  runner aislado.
    //
    //  Generador de soleras: consume EncofradoApuntalamiento (RepartirPie,
    //  AlturaEfectiva, CotaArriostre) ya existente para la altura del husillo
    //  y el cálculo de cota de arriostre φ48; y añade aquí solo lo que
    //  CIERRA la plataforma: detección de coincidencia casquillo↔puntal.
    // ──────────────────────────────────────────────────────────────────────
    public static class EncofradoDedup
    {
        /// <summary>Tolerancia geométrica de "misma cota" = CotaMismoPlanoMm en pies: 20 mm → 0.0656168 ft.</summary>
        public const double TOL_Z_MISMO_PLANO = 0.06561679790026247;

        /// <summary>
        /// Dos puntales están en el mismo plano si su Z de apoyo coincide (una
        /// tolerancia amplia salvo que el usuario haya partido la varilla por
        /// parámetro y dejado ambos cabezales del mismo nivel real).
        /// </summary>
        public static bool MismaCota(double za, double zb)
        {
            // The bound is inclusive: a height difference of exactly the tolerance still counts as
            // the same plane.
            return Math.Abs(za - zb) <= TOL_Z_MISMO_PLANO;
        }

        /// <summary>
        /// Un casquillo ocupa el mismo plano (X-Y) que el puntal de la varilla
        /// derecha? Los casquillos se generan a 0/90/180/270 centrados en la
        /// varilla, con un radio en planta de Dia/2. Si el puntal está dentro de
        /// ese radio y a la misma cota del apoyo del casquillo, hay duplicado.
        /// </summary>
        public static bool CoincideApoyo(double dx, double dy, double dz, double radioXY)
        {
            // Height is checked first, so the plan test only runs for supports at the same level.
            if (Math.Abs(dz) > TOL_Z_MISMO_PLANO) return false;
            // Comparing squared distances avoids a square root. The test is strict, so a prop
            // exactly on the radius is not a duplicate, and a zero radius never matches. For
            // example, dx 0.03 and dy 0.04 give 0.0025, which is inside a 0.06 radius (0.0036).
            return (dx * dx + dy * dy) < (radioXY * radioXY);
        }
    }
}
