/*
 * Models a parametric facade of fins on a wall. Each fin property along the wall is a CurvaPerfil
 * over t from 0 to 1, one per channel (Altura, Rotacion, Torsion, Escala, Separacion), held in a
 * PerfilMuroConfig with the fin sizes in centimetres. CurvaPerfil clamps its control points to its
 * range and evaluates them with a cubic Hermite spline. Evaluar assumes the points are sorted by
 * position, which Definir produces and Fijar restores. DisenoPerfil builds a preset by running an
 * adjust action on a fresh configuration and then scaling the Altura curve to the wall's reach;
 * PerfilMuroDisenos lists those presets. HuecoPlano and AletaPerfil describe openings and single
 * fins in the unrolled wall plane, in metres.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.PerfilMuro
{
    // ─────────────────────────── Punto de control ───────────────────────

    public sealed class PuntoCurva
    {
        /// <summary>
        /// Position is the parameter t and Value the channel value there; neither is clamped on
        /// construction.
        /// </summary>
        public PuntoCurva(double t, double v) { Position = t; Value = v; }
        public double Position { get; set; }
        public double Value { get; set; }
    }

    // ─────────────────────────── Curva paramétrica ──────────────────────

    /// <summary>
    /// Curva continua definida por puntos de control e interpolada con
    /// interpolación Hermite suave (Catmull-Rom) sobre <c>t ∈ [0,1]</c>.
    /// </summary>
    public sealed class CurvaPerfil
    {
        public CurvaPerfil(double minimo, double maximo, double inicio, double fin)
        {
            Minimo = minimo; Maximo = maximo;
            // Every curve starts with points at t = 0 and t = 1, so Evaluar has a segment to
            // interpolate; inicio and fin are not clamped to the range here.
            Puntos.Add(new PuntoCurva(0, inicio));
            Puntos.Add(new PuntoCurva(1, fin));
        }

        public double Minimo { get; set; }
        public double Maximo { get; set; }
        public bool Activa { get; set; } = true;
        public List<PuntoCurva> Puntos { get; } = new List<PuntoCurva>();

        /// <summary>
        /// List.Sort is not stable, so two points at the same Position may swap order.
        /// </summary>
        public void Ordenar() => Puntos.Sort((a, b) => a.Position.CompareTo(b.Position));

        /// <summary>
        /// Clamps values in place and leaves positions as they are; if Minimo exceeds Maximo, every
        /// value ends at Maximo.
        /// </summary>
        public void Recortar()
        {
            foreach (var p in Puntos)
            {
                if (p.Value < Minimo) p.Value = Minimo;
                if (p.Value > Maximo) p.Value = Maximo;
            }
        }

        /// <summary>
        /// Define la curva con <paramref name="valores"/> distribuidos de
        /// manera uniforme sobre <c>t ∈ [0,1]</c> y recortados a
        /// [<see cref="Minimo"/>, <see cref="Maximo"/>].
        /// </summary>
        public void Definir(params double[] valores)
        {
            // Null or empty input leaves the existing points untouched instead of clearing the
            // curve.
            if (valores == null || valores.Length == 0) return;
            Puntos.Clear();
            // A single value becomes a flat line with that value at both ends, keeping the
            // two-point minimum.
            if (valores.Length == 1)
            {
                Puntos.Add(new PuntoCurva(0.0, valores[0]));
                Puntos.Add(new PuntoCurva(1.0, valores[0]));
            }
            else
            {
                // Positions are evenly spaced: five values land at 0, 0.25, 0.5, 0.75 and 1.
                for (int k = 0; k < valores.Length; k++)
                    Puntos.Add(new PuntoCurva((double)k / (valores.Length - 1), valores[k]));
            }
            Recortar();
        }

        /// <summary>
        /// Imanta el punto más próximo o crea uno nuevo si el más cercano
        /// se encuentra a una distancia mayor a <c>tolerancia</c>. Cerca de
        /// los extremos (<c>T=0</c> y <c>T=1</c>) modifica el punto extremo.
        /// </summary>
        public bool Fijar(double t, double v, double tolerancia = 0.05, int maximo = 12)
        {
            if (Puntos.Count == 0) return false;
            Ordenar();
            // Position and value are clamped first, so input outside the unit range or the curve
            // range never stores an out-of-range point.
            t = t < 0 ? 0 : (t > 1 ? 1 : t);
            v = v < Minimo ? Minimo : (v > Maximo ? Maximo : v);

            // Positions within 0.03 of either end edit the first or last point regardless of
            // tolerancia, so no point is inserted beside the ends; t = 0.02 moves Puntos[0].
            if (t <= 0.03) { Puntos[0].Value = v; return true; }
            if (t >= 0.97) { Puntos[Puntos.Count - 1].Value = v; return true; }

            int mejor = -1;
            // Starting at the tolerance means only a point strictly closer than tolerancia is
            // snapped: with the default 0.05, t = 0.42 snaps a point at 0.45 but not one at 0.48.
            double mejorDist = tolerancia;
            for (int k = 0; k < Puntos.Count; k++)
            {
                double d = Math.Abs(Puntos[k].Position - t);
                if (d < mejorDist) { mejorDist = d; mejor = k; }
            }
            if (mejor >= 0) { Puntos[mejor].Value = v; return true; }

            // At the limit nothing is added; the nearest point at any distance takes the value, so
            // this method never grows the curve past maximo points.
            if (Puntos.Count >= maximo)
            {
                int cercano = 0;
                double dMejor = double.MaxValue;
                for (int k = 0; k < Puntos.Count; k++)
                {
                    double d = Math.Abs(Puntos[k].Position - t);
                    if (d < dMejor) { dMejor = d; cercano = k; }
                }
                Puntos[cercano].Value = v;
                return true;
            }

            Puntos.Add(new PuntoCurva(t, v));
            // Sorting after the add keeps Puntos ordered by position, which Evaluar depends on.
            Ordenar();
            return true;
        }

        /// <summary>
        /// Evaluación Hermite (Catmull-Rom). Para <c>t ≤ Puntos[0].Position</c>
        /// devuelve el primer punto de control; para
        /// <c>t ≥ Puntos[end].Position</c> el último. El resultado se
        /// recorta a <c>[Minimo, Maximo]</c>.
        /// </summary>
        public double Evaluar(double t)
        {
            int n = Puntos.Count;
            if (n == 0) return Minimo;
            if (n == 1) return Puntos[0].Value;
            // Outside the span of the points the curve is flat at the first or last value; these
            // early returns skip the final clamp.
            if (t <= Puntos[0].Position) return Puntos[0].Value;
            if (t >= Puntos[n - 1].Position) return Puntos[n - 1].Value;

            // Finds the segment B to C that contains t; i stops at n - 2 so that C always exists.
            // With points at 0, 0.5 and 1 and t = 0.7, i becomes 1 and the segment runs from 0.5
            // to 1.
            int i = 0;
            while (i < n - 2 && t > Puntos[i + 1].Position) i++;

            // At either end the missing neighbour is the segment point itself, so the end tangent
            // becomes a one-sided difference.
            PuntoCurva A = Puntos[Math.Max(0, i - 1)];
            PuntoCurva B = Puntos[i];
            PuntoCurva C = Puntos[i + 1];
            PuntoCurva D = Puntos[Math.Min(n - 1, i + 2)];

            double dt = C.Position - B.Position;
            // Two points at the same position give a zero-length segment; returning B.Value avoids
            // dividing by zero.
            if (dt <= 1e-9) return B.Value;
            double u = (t - B.Position) / dt;
            // Catmull-Rom tangents: mA, the tangent at B, comes from A and C, and mB, the tangent
            // at C, comes from B and D.
            double mA = Pendiente(A, C);
            double mB = Pendiente(B, D);

            // Cubic Hermite basis on u in [0,1]. Tangents are multiplied by dt because they are
            // slopes per unit t, not per unit u. The result equals B.Value at u = 0 and C.Value at
            // u = 1.
            double u2 = u * u, u3 = u2 * u;
            double h = (2 * u3 - 3 * u2 + 1) * B.Value
                     + (u3 - 2 * u2 + u) * dt * mA
                     + (-2 * u3 + 3 * u2) * C.Value
                     + (u3 - u2) * dt * mB;
            // Overshoot between points is clamped, so the curve can flatten against Minimo or
            // Maximo instead of passing them.
            return h < Minimo ? Minimo : (h > Maximo ? Maximo : h);
        }

        private static double Pendiente(PuntoCurva antes, PuntoCurva despues)
        {
            double h = despues.Position - antes.Position;
            // A zero-width span yields a flat tangent instead of a division by zero.
            return h <= 1e-9 ? 0.0 : (despues.Value - antes.Value) / h;
        }

        public CurvaPerfil Clonar()
        {
            // Built with placeholder end values, then cleared and refilled with new point objects,
            // so edits to the clone's points never touch this curve.
            var copia = new CurvaPerfil(Minimo, Maximo, 0, 0) { Activa = Activa };
            copia.Puntos.Clear();
            foreach (var p in Puntos) copia.Puntos.Add(new PuntoCurva(p.Position, p.Value));
            return copia;
        }
    }

    // ─────────────────────────── Configuración ──────────────────────────

    /// <summary>
    /// Conjunto completo de parámetros que define un perfil paramétrico.
    /// </summary>
    public sealed class PerfilMuroConfig
    {
        public PerfilMuroConfig()
        {
            // Each channel gets its own range and end values. Only Altura is active, rising from
            // 4.0 to 4.8 across the wall; the others start flat and inactive.
            Curvas[CanalPerfil.Altura] = new CurvaPerfil(0.0, 8.0, 4.0, 4.8);
            Curvas[CanalPerfil.Rotacion] = new CurvaPerfil(-90.0, 90.0, 0.0, 0.0) { Activa = false };
            Curvas[CanalPerfil.Torsion] = new CurvaPerfil(-90.0, 90.0, 0.0, 0.0) { Activa = false };
            Curvas[CanalPerfil.Escala] = new CurvaPerfil(0.2, 3.0, 1.0, 1.0) { Activa = false };
            Curvas[CanalPerfil.Separacion] = new CurvaPerfil(0.0, 100.0, 5.0, 5.0) { Activa = false };
        }

        /// <summary>
        /// Only Clonar replaces the dictionary. Curva throws KeyNotFoundException for any channel
        /// the constructor did not fill.
        /// </summary>
        public Dictionary<CanalPerfil, CurvaPerfil> Curvas { get; private set; }
            = new Dictionary<CanalPerfil, CurvaPerfil>();

        public OrientacionPerfil Orientacion { get; set; } = OrientacionPerfil.Vertical;
        public AnclajePerfil Anclaje { get; set; } = AnclajePerfil.Inicio;

        /// <summary>
        /// Fin sizes are in centimetres, while HuecoPlano, AletaPerfil and the Altura bounds set by
        /// DisenoPerfil are in metres.
        /// </summary>
        public double AnchoCm { get; set; } = 5.0;
        public double SeparacionCm { get; set; } = 5.0;
        public double FondoCm { get; set; } = 30.0;
        public double MargenCm { get; set; } = 5.0;
        public double AlturaMaxCm { get; set; } = 800.0;

        public SeccionPerfil Seccion { get; set; } = new SeccionPerfil();

        /// <summary>
        /// Saltar paneles en mitad de un hueco o una cavidad.
        /// </summary>
        public bool SaltarHuecos { get; set; } = true;
        public bool Invertir { get; set; }
        public bool Horizontal => Orientacion == OrientacionPerfil.Horizontal;

        public CurvaPerfil Curva(CanalPerfil canal) => Curvas[canal];

        public PerfilMuroConfig Clonar()
        {
            // MemberwiseClone would share Curvas and Seccion with the source, so both are replaced
            // by copies from their own Clonar methods and edits to the clone do not reach the
            // source.
            var copia = (PerfilMuroConfig)MemberwiseClone();
            copia.Curvas = new Dictionary<CanalPerfil, CurvaPerfil>();
            foreach (var kv in Curvas) copia.Curvas[kv.Key] = kv.Value.Clonar();
            copia.Seccion = Seccion.Clonar();
            return copia;
        }
    }

    // ─────────────────────────── Huecos ─────────────────────────────────

    /// <summary>Hueco recortado en el plano desarrollado del muro.</summary>
    public sealed class HuecoPlano
    {
        /// <summary>
        /// Bounds along U and Z in metres; AnchoM and AltoM are negative if an end value is below
        /// its start.
        /// </summary>
        public double U0M { get; set; }
        public double U1M { get; set; }
        public double Z0M { get; set; }
        public double Z1M { get; set; }
        public double AnchoM => U1M - U0M;
        public double AltoM => Z1M - Z0M;
    }

    // ─────────────────────────── Especificación del panel ───────────────

    /// <summary>
    /// Aleta rectangular de un panel.
    /// </summary>
    public sealed class AletaPerfil
    {
        public double PosM { get; set; }
        public double InicioM { get; set; }
        public double LargoM { get; set; }
        public double InicioTotalM { get; set; }
        public double LargoTotalM { get; set; }
        public double AnchoM { get; set; }
        public double FondoM { get; set; }

        public double RotacionGrados { get; set; }
        public double TorsionGrados { get; set; }
        public double Escala { get; set; } = 1.0;
        public double Thickness { get; set; }
        public bool Horizontal { get; set; }

        public double FinM => InicioM + LargoM;
        public double FinTotalM => InicioTotalM + LargoTotalM;
        /// <summary>
        /// Horizontal fins run along U from InicioM and sit at PosM in Z with width AnchoM;
        /// vertical fins sit at U = PosM and run in Z from InicioM to FinM. With PosM 2, AnchoM
        /// 0.06, InicioM 1 and LargoM 3, a horizontal fin gives UM 2.5, Z0M 1.97 and Z1M 2.03.
        /// </summary>
        public double UM => Horizontal ? InicioM + LargoM / 2.0 : PosM;
        public double Z0M => Horizontal ? PosM - AnchoM / 2.0 : InicioM;
        public double Z1M => Horizontal ? PosM + AnchoM / 2.0 : FinM;
    }

    // ─────────────────────────── Diseños predefinidos ───────────────────

    /// <summary>
    /// Diseño predefinido: ajusta una configuración y define la curva de
    /// altura como fracciones del alcance disponible del muro.
    /// </summary>
    public sealed class DisenoPerfil
    {
        private readonly Action<PerfilMuroConfig> _ajustar;
        /// <summary>
        /// Altura values as fractions of the wall's reach; an empty array leaves the Altura channel
        /// inactive.
        /// </summary>
        private readonly double[] _largos;

        public DisenoPerfil(string clave, Action<PerfilMuroConfig> ajustar, params double[] largos)
        {
            Clave = clave;
            _ajustar = ajustar;
            // Null becomes an empty array, so Crear can read Length without a check.
            _largos = largos ?? Array.Empty<double>();
        }

        public string Clave { get; }

        public PerfilMuroConfig Crear(double anchoM, double altoM)
        {
            var config = new PerfilMuroConfig();
            // The adjust action runs first because it may switch to horizontal orientation, which
            // decides whether the reach is the wall's width or its height.
            _ajustar(config);
            // The reach is floored at 0.05 so that a zero-size wall still gets a usable Altura
            // range.
            double alcance = Math.Max(0.05, config.Horizontal ? anchoM : altoM);
            // Mirrors the reach in whole centimetres: 3.456 gives 346.
            config.AlturaMaxCm = Math.Round(alcance * 100.0);
            var altura = config.Curva(CanalPerfil.Altura);
            // Maximo is set to the reach before Definir, since Definir clamps every value to it;
            // the default maximum of 8 would otherwise cut off longer reaches.
            altura.Maximo = alcance;
            // With no fractions, the channel is marked inactive but is still set flat at the full
            // reach.
            altura.Activa = _largos.Length != 0;
            if (_largos.Length != 0)
            {
                var valores = new double[_largos.Length];
                // Fractions become lengths: PF_D_Cascade's 0.9, 0.3 and 0.9 on a 4 m high wall
                // give 3.6, 1.2 and 3.6 at t = 0, 0.5 and 1.
                for (int k = 0; k < valores.Length; k++) valores[k] = _largos[k] * alcance;
                altura.Definir(valores);
            }
            else
            {
                altura.Definir(alcance);
            }
            return config;
        }
    }

    /// <summary>Catálogo de diseños predefinidos.</summary>
    public static class PerfilMuroDisenos
    {
        /// <summary>
        /// Sets the fin dimensions in centimetres, in the order width, spacing and depth.
        /// </summary>
        private static void Medidas(PerfilMuroConfig c, double ancho, double separacion, double fondo)
        {
            c.AnchoCm = ancho;
            c.SeparacionCm = separacion;
            c.FondoCm = fondo;
        }

        /// <summary>
        /// Activates the channel and replaces its points with evenly spaced values, clamped to that
        /// channel's range.
        /// </summary>
        private static void Canal(PerfilMuroConfig c, CanalPerfil canal, params double[] valores)
        {
            var curva = c.Curva(canal);
            curva.Activa = true;
            curva.Definir(valores);
        }

        /// <summary>
        /// Entries with trailing height fractions vary fin length along the wall; entries without
        /// them keep every fin at full reach. A single value passed to Canal, such as
        /// PF_D_BriseSoleil's rotation of 30, makes that channel constant. Each Crear call builds a
        /// new configuration, so the presets here are shared but not edited.
        /// </summary>
        public static IReadOnlyList<DisenoPerfil> Todos { get; } = new List<DisenoPerfil>
        {
            new DisenoPerfil("PF_D_Wave", c => Medidas(c, 5, 7, 30), 0.45, 0.85, 0.55, 0.95, 0.5),
            new DisenoPerfil("PF_D_Helix", c =>
            {
                Medidas(c, 8, 20, 35);
                c.Seccion.Aplicar(PlantillaSeccion.Aerodinamico);
                Canal(c, CanalPerfil.Torsion, 20, 90, 20);
            }),
            new DisenoPerfil("PF_D_Fan", c =>
            {
                Medidas(c, 4, 10, 40);
                Canal(c, CanalPerfil.Rotacion, -60, 60);
            }),
            new DisenoPerfil("PF_D_BriseSoleil", c =>
            {
                c.Orientacion = OrientacionPerfil.Horizontal;
                Medidas(c, 6, 22, 35);
                c.Seccion.Aplicar(PlantillaSeccion.Aerodinamico);
                Canal(c, CanalPerfil.Rotacion, 30);
            }),
            new DisenoPerfil("PF_D_Dune", c =>
            {
                c.Orientacion = OrientacionPerfil.Horizontal;
                c.Anclaje = AnclajePerfil.Centro;
                Medidas(c, 6, 10, 25);
                c.Seccion.Aplicar(PlantillaSeccion.Capsula);
            }, 0.35, 0.95, 0.6, 1.0, 0.4),
            new DisenoPerfil("PF_D_Cascade", c =>
            {
                c.Anclaje = AnclajePerfil.Fin;
                Medidas(c, 5, 6, 25);
            }, 0.9, 0.3, 0.9),
            new DisenoPerfil("PF_D_Rhythm", c =>
            {
                Medidas(c, 6, 10, 30);
                c.Seccion.Aplicar(PlantillaSeccion.PerfilT);
                Canal(c, CanalPerfil.Separacion, 4, 40, 4);
            }),
            new DisenoPerfil("PF_D_FineScreen", c => Medidas(c, 3, 6, 15)),
            new DisenoPerfil("PF_D_Shutters", c =>
            {
                c.Orientacion = OrientacionPerfil.Horizontal;
                Medidas(c, 10, 8, 12);
                Canal(c, CanalPerfil.Rotacion, 0, 60);
            }),
            new DisenoPerfil("PF_D_Colonnade", c =>
            {
                Medidas(c, 20, 40, 20);
                c.Seccion.Aplicar(PlantillaSeccion.Redondeado);
            }),
            new DisenoPerfil("PF_D_Tower", c =>
            {
                Medidas(c, 10, 30, 30);
                c.Seccion.Aplicar(PlantillaSeccion.PerfilI);
                Canal(c, CanalPerfil.Escala, 0.7, 1.4, 0.7);
            }),
            new DisenoPerfil("PF_D_Scales", c =>
            {
                c.Orientacion = OrientacionPerfil.Horizontal;
                Medidas(c, 12, 4, 18);
                c.Seccion.Aplicar(PlantillaSeccion.LamaCurva);
                Canal(c, CanalPerfil.Rotacion, -20, 20, -20);
            }),
            new DisenoPerfil("PF_D_Twist", c =>
            {
                Medidas(c, 8, 12, 30);
                c.Seccion.Aplicar(PlantillaSeccion.Lente);
                Canal(c, CanalPerfil.Rotacion, 0, 90, 0, 90, 0);
            }),
        };
    }
}
