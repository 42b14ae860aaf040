/*
 * Pure arithmetic for slab shoring, all in feet: it picks the prop height, splits the height under
 * the slab among sill board, wedges and prop, and locates the bracing level. Throughout, values at
 * or below TOL count as absent, so zero or slightly negative inputs switch a part off instead of
 * being subtracted from the prop. RepartirPie returns a RepartoPie whose Hay flags use the same
 * TOL.
 */
using Autodesk.Revit.DB;

namespace MelmeBex.Helpers.Encofra
{
    // ──────────────────────────────────────────────────────────────────────
    //  Helpers de apuntalamiento y arriostrado de losa (Encofrador BIM v1.2)
    //  Funciones PURAS sobre valores en unidades internas (pies): sin Revit
    //  document ni UI, así que son unit-testeables por el runner aislado.
    // ──────────────────────────────────────────────────────────────────────
    public static class EncofradoApuntalamiento
    {
        private const double TOL = 0.0001;
        private const double FRACCION_MIN_PUNTAL = 0.5;

        /// <summary>
        /// [F1] Auto-calcula la altura del puntal por cota respecto a la base.
        /// Si el usuario deja la altura a 0, se usa la asistida calculada.
        /// </summary>
        public static double AlturaEfectiva(double alturaParametro, double alturaAutomatica)
        {
            // A user value of zero, or anything up to TOL including negatives, falls back to the
            // automatic height; any larger user value wins, even above the automatic one.
            return alturaParametro > TOL ? alturaParametro : alturaAutomatica;
        }

        /// <summary>
        /// [F1 + mejora acodado baja] Repartición vertical de las 3 líneas del pie
        /// (desde abajo hacia arriba): durmiente (tabla) → cuña/calzo → puntal.
        /// Cada elemento solo aporta si existe; si el puntal restante resultaba
        /// demasiado bajo (&lt;50% de la base total) se ignoran los extras. En
        /// cualquier caso, todo el alto restante queda para el puntal.
        /// </summary>
        public static RepartoPie RepartirPie(double alturaTotal, double espesorDurmiente, double alturaCunas)
        {
            // A total at or below TOL gives all three parts as zero, so no negative prop height
            // can come out.
            if (alturaTotal <= TOL) return new RepartoPie(0, 0, 0);

            double dur = espesorDurmiente > TOL ? espesorDurmiente : 0.0;
            double cun = alturaCunas > TOL ? alturaCunas : 0.0;
            double minPuntal = alturaTotal * 0.5;

            // Wedges are dropped first, and the sill only if the prop is still too short. For
            // example, with a total of 1.0, sill 0.2 and wedges 0.4, the prop would be 0.4, below
            // 0.5, so the wedges go; the prop is then 0.8, which passes, so the result is 0.2 / 0
            // / 0.8.
            if (alturaTotal - dur - cun < minPuntal) cun = 0.0;
            if (alturaTotal - dur - cun < minPuntal) dur = 0.0;

            // The prop takes the remainder, so for any positive total the three parts add up
            // exactly to alturaTotal.
            return new RepartoPie(dur, cun, alturaTotal - dur - cun);
        }

        /// <summary>
        /// Cota (pies) del arriostre: desde el fondo de losa se bajan tablas, soleras y
        /// puntal hasta el pie, y desde ahí se sube la altura del refuerzo más el
        /// desplazamiento opcional de la capa.
        /// </summary>
        public static double CotaArriostre(double zFondo, double espesorTablas, double espesorSoleras,
            double alturaPuntal, double alturaRefuerzo, double desplazamientoCapa = 0.0)
        {
            // Walks down from the slab soffit through boards, sills and prop to the foot, then
            // back up. For example, soffit 10, boards 0.1, sills 0.2 and prop 8 put the foot at
            // 1.7, and a brace height of 3.0 places the brace at 4.7.
            double zPie = zFondo - espesorTablas - espesorSoleras - alturaPuntal;
            return zPie + alturaRefuerzo + desplazamientoCapa;
        }

        /// <summary>
        /// Resultado del reparto vertical del pie del apuntalamiento.
        /// </summary>
        public readonly struct RepartoPie
        {
            public double EspesorDurmiente { get; }
            public double AlturaCunas { get; }
            public double AlturaPuntal { get; }
            public RepartoPie(double espesorDurmiente, double alturaCunas, double alturaPuntal)
            {
                EspesorDurmiente = espesorDurmiente;
                AlturaCunas = alturaCunas;
                AlturaPuntal = alturaPuntal;
            }
            public bool HayDurmiente { get { return EspesorDurmiente > TOL; } }
            public bool HayCunas { get { return AlturaCunas > TOL; } }
        }
    }
}
