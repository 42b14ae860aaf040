/*
 * Holds project inputs with defaults and turns them into design values: fresh concrete pressure,
 * tie and yoke levels over a face height, prop spacing under a slab load, and a prop size from a
 * fixed list. PresionKPa delegates to PresionConcreto and falls back to the full hydrostatic head
 * if that throws. The pressure it returns is what NivelesAmarre and NivelesYugo take as input.
 * CargaLosaKPa feeds RedLosa, while SeparacionPuntal takes a line load that the caller computes.
 * No method keeps state; each reads only its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.Encofra.Diseno;

namespace MelmeBex.Models.EncofraMetal
{
    /// <summary>
    /// Inputs de proyecto que afectan al cálculo y al despiece.
    /// </summary>
    public sealed class CondicionesMetal
    {
        /// <summary>Velocidad de vaciado del hormigón en m/h.</summary>
        public double VelocidadMH { get; set; } = 2.0;

        /// <summary>Temperatura del hormigón durante el vaciado.</summary>
        public double TemperaturaC { get; set; } = 20.0;

        /// <summary>Densidad del hormigón fresco.</summary>
        public double DensidadKgM3 { get; set; } = 2400.0;

        /// <summary>Capacidad admisible del amarre, en kN.</summary>
        public double CapacidadAmarreKN { get; set; } = 90.0;

        /// <summary>Capacidad admisible del puntal, en kN.</summary>
        public double CapacidadPuntalKN { get; set; } = 20.0;

        /// <summary>Sobrecarga de uso sobre la losa en kPa.</summary>
        public double SobrecargaKPa { get; set; } = 2.5;

        /// <summary>Peso propio del encofrado en kPa.</summary>
        public double PesoEncofradoKPa { get; set; } = 0.5;

        /// <summary>Separación máxima entre amarres horizontal y vertical.</summary>
        public double SeparacionMaxAmarreM { get; set; } = 1.2;

        /// <summary>Separación máxima entre puntales.</summary>
        public double SeparacionMaxPuntalM { get; set; } = 1.5;

        /// <summary>Separación máxima entre yugos verticales.</summary>
        public double SeparacionMaxYugoM { get; set; } = 0.9;
    }

    /// <summary>
    /// Hipótesis de cálculo: presión del hormigón fresco y separación que exige cada elemento
    /// (amarres, yugos y puntales) para cumplir su capacidad admisible.
    /// </summary>
    public static class ReglasMetal
    {
        /// <summary>
        /// Used only for slab self-weight; the yoke rule derives its own unit weight from
        /// DensidadKgM3.
        /// </summary>
        public const double GAMMA_KN_M3 = 24.0; // hormigón armado

        /// <summary>
        /// Presión del hormigón fresco para la altura de vaciado dada.
        /// </summary>
        public static double PresionKPa(double altoM, bool columna, CondicionesMetal c)
        {
            // Heights of 1 cm or less give no pressure.
            if (altoM <= 0.01) return 0.0;
            try
            {
                // Pour speed is floored at 0.1 m/h, and a density of 500 kg/m³ or less is replaced
                // by 2400.
                var cond = new CondicionesVaciado
                {
                    VelocidadVaciadoMH = Math.Max(0.1, c.VelocidadMH),
                    TemperaturaC = c.TemperaturaC,
                    AlturaVaciadoM = altoM,
                    DensidadKgM3 = c.DensidadKgM3 > 500 ? c.DensidadKgM3 : 2400.0,
                    Forma = columna ? TipoFormaVaciado.Columna : TipoFormaVaciado.Muro
                };
                return PresionConcreto.Calcular(cond).PresionKPa;
            }
            catch (Exception)
            {
                // Full hydrostatic head. For example, 2400 kg/m³ and 3 m give 2400·9.80665/1000·3
                // ≈ 70.6 kPa.
                return c.DensidadKgM3 * 9.80665 / 1000.0 * altoM;
            }
        }

        /// <summary>
        /// Distancias a las que van los amarres en la altura del paño. La separación máxima se limita
        /// por la capacidad del amarre frente a la presión y la separación horizontal.
        /// </summary>
        public static List<double> NivelesAmarre(double altoM, double separacionHorizontalM, double presionKPa, CondicionesMetal c)
        {
            double sMax = c.SeparacionMaxAmarreM;
            if (presionKPa > 0.001 && separacionHorizontalM > 0.001)
            {
                // A tie carries the pressure over its vertical spacing times the horizontal
                // spacing, so vertical spacing ≤ capacity/(pressure·horizontal). With 90 kN, 100
                // kPa and 1.2 m this gives 0.75 m, below the 1.2 m default.
                sMax = Math.Min(sMax, c.CapacidadAmarreKN / (presionKPa * separacionHorizontalM));
            }
            // Never below 0.3 m, even if the capacity would demand less.
            sMax = Math.Max(0.3, sMax);

            // Faces lower than 0.6 m get a single tie at mid-height.
            if (altoM < 0.6) return new List<double> { altoM / 2.0 };

            // The third argument is 0.25 m for faces 1 m or taller, and altoM/4 below that.
            return RepartoModular.Separados(0.0, altoM, Math.Min(0.25, altoM / 4.0), sMax);
        }

        /// <summary>
        /// Distancias a las que van los yugos verticales, referidas a coronación. La separación se
        /// reduce allí donde la presión supera la mitad de la admisible de la familia.
        /// </summary>
        public static List<double> NivelesYugo(double altoM, double presionKPa, CondicionesMetal c, FamiliaCatalogo f)
        {
            var niveles = new List<double>();
            if (altoM <= 0.05) return niveles;

            // Unit weight in kN/m³ from the density, with the same 2400 fallback as PresionKPa.
            double gamma = (c.DensidadKgM3 > 500 ? c.DensidadKgM3 : 2400) * 9.80665 / 1000.0;
            double tope = 0.5 * f.PresionAdmKPa;
            double s = Math.Max(0.3, c.SeparacionMaxYugoM);
            // The first level is at 0.2 m, or at a third of the height on faces under 0.6 m.
            double v = Math.Min(0.2, altoM / 3.0);
            while (v < altoM - 0.1)
            {
                niveles.Add(v);
                double p = Math.Min(presionKPa, gamma * (altoM - v));
                // Spacing shrinks by √(tope/p), clamped between 0.55 and 1, and each step is at
                // least 0.3 m. With altoM=3, presionKPa=60, PresionAdmKPa=60 (tope 30) and s=0.9:
                // at v=0.2, p=60, factor 0.707 and the next v≈0.84; there p=min(60,
                // 23.54·2.16≈50.9), factor 0.77 and the next v≈1.53.
                double factor = p > 0.001 ? Math.Max(0.55, Math.Min(1.0, Math.Sqrt(tope / p))) : 1.0;
                v += Math.Max(0.3, s * factor);
            }

            // Adds a last level 0.2 m below altoM, but not below 0.05 m, when there are no levels
            // or the last one is more than 0.35 m from altoM.
            if (niveles.Count == 0 || (altoM - niveles[niveles.Count - 1]) > 0.35)
                niveles.Add(Math.Max(0.05, altoM - 0.20));
            return niveles;
        }

        /// <summary>Separación entre puntales con la carga lineal dada en kN/m.</summary>
        public static double SeparacionPuntal(double cargaKNm, CondicionesMetal c)
        {
            // A zero or negative load returns the maximum spacing.
            if (cargaKNm <= 1e-6) return c.SeparacionMaxPuntalM;
            // Capacity over load, clamped to [0.6, SeparacionMaxPuntalM]. For example, 20 kN at 25
            // kN/m gives 0.8 m.
            return Math.Max(0.6, Math.Min(c.SeparacionMaxPuntalM, c.CapacidadPuntalKN / cargaKNm));
        }

        /// <summary>Carga distribuida sobre la losa en kPa: peso propio del hormigón, encofrado y sobrecarga.</summary>
        public static double CargaLosaKPa(double espesorM, CondicionesMetal c)
        {
            // For a 0.2 m slab with the defaults: 0.2·24 + 2.5 + 0.5 = 7.8 kPa.
            return espesorM * GAMMA_KN_M3 + c.SobrecargaKPa + c.PesoEncofradoKPa;
        }

        /// <summary>
        /// Red de puntales de la losa: vano de sopanda (hasta 2 m) y separación entre puntales según
        /// la capacidad del puntal frente a la carga de la losa.
        /// </summary>
        public static (double sopanda, double separacion) RedLosa(double espesorM, CondicionesMetal c,
            double vanoSopandaM)
        {
            double carga = CargaLosaKPa(espesorM, c);
            double vano = Math.Min(vanoSopandaM, 2.0);
            // Each prop carries carga·vano·separacion. With 7.8 kPa, a 1.5 m vano and 20 kN this
            // gives 20/11.7 ≈ 1.71 m, inside the bounds of 0.8 m and 1.2·1.5 = 1.8 m. A zero vano
            // with positive capacity divides to infinity and yields the upper bound.
            double separacion = Math.Max(0.8, Math.Min(c.SeparacionMaxPuntalM * 1.2, c.CapacidadPuntalKN / (carga * vano)));
            return (vano, separacion);
        }

        /// <summary>
        /// Elige del catálogo de puntales extensibles (6 medidas) el primero cuya extensión máxima
        /// cubre la altura; si ninguno llega, el mayor.
        /// </summary>
        public static (double minimo, double maximo, string familia) Puntal(double alturaM)
        {
            var medidas = new[]
            {
                (1.0, 1.8, "PT-180"),
                (1.6, 2.9, "PT-290"),
                (1.8, 3.1, "PT-310"),
                (2.2, 4.0, "PT-400"),
                (3.0, 5.0, "PT-500"),
                (3.5, 5.5, "PT-550")
            };
            // Sizes are ordered by maximum extension, so the first match is the smallest that
            // reaches. For example, 3.0 m passes PT-290 (2.9 m) and returns PT-310. The minimum is
            // not compared, so a height below it still returns that size.
            foreach (var (minimo, maximo, nombre) in medidas)
            {
                if (alturaM <= maximo + 1e-6)
                    return (minimo, maximo, nombre);
            }
            // Heights above 5.5 m return PT-550 even though it cannot reach them.
            var ultimo = medidas[medidas.Length - 1];
            return (ultimo.Item1, ultimo.Item2, ultimo.Item3);
        }
    }
}
