/*
 * Computes the finished ground height at a plan point from a base terrain function and a set of
 * platforms. Each Platform holds plan outlines and a top plane, which is either level or tilted.
 * SlopeCalculator prepares them once: it drops invalid outlines, fixes the bounds and works out
 * how far each platform's slopes can reach. It then answers height queries. A point covered by a
 * platform takes that platform's top; any other point has its base terrain clamped between the cut
 * ceiling and the fill floor set by the slopes of platforms within reach.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Plataforma de trabajo: contorno en planta + cota (altura) de la cubierta. Parámetros de una misma operación.
    /// </summary>
    public sealed class Platform
    {
        public string Nombre
        {
            get;
            set;
        } = string.Empty;

        public long Origen
        {
            get;
            set;
        }

        /// <summary>
        /// Several outlines act as one platform: the edge distance uses the nearest outline and the
        /// bounds span all of them. SlopeCalculator removes the outlines whose Valido is false.
        /// </summary>
        public List<Polygon2D> Contornos
        {
            get;
        } = new List<Polygon2D>();

        // Altura objetivo de la cubierta (cota Z) z = GradientX*x + GradientY*y + Elevation. GradientX=GradientY=0 → plano horizontal a cota Elevation.
        public double GradientX
        {
            get;
            set;
        }

        public double GradientY
        {
            get;
            set;
        }

        public double Elevation
        {
            get;
            set;
        }

        // Talud en el borde: n horizontal por 1 vertical hacia fuera del contorno (0 = sin talud).
        public double TaludCorte
        {
            get;
            set;
        } = 1.0;

        /// <summary>
        /// Reach of the fill slope, read the same way as TaludCorte. It is used only while Rellena
        /// is true and the value is above zero.
        /// </summary>
        public double TaludRelleno
        {
            get;
            set;
        } = 1.5;

        /// <summary>
        /// When true the platform may lower terrain. A platform that only cuts never raises the
        /// ground under it, and when this is false its slopes set no ceiling at all.
        /// </summary>
        public bool Corta
        {
            get;
            set;
        } = true;

        /// <summary>
        /// When true the platform may raise terrain. A platform that only fills never lowers the
        /// ground under it, and when this is false its slopes set no floor.
        /// </summary>
        public bool Rellena
        {
            get;
            set;
        } = true;

        /// <summary>
        /// Margin around the outlines. It widens the bounds, and ProjectToEdge subtracts it from
        /// distances. A point 2 away from an outline with Holgura 0.5 is reported at 1.5, and any
        /// point within 0.5 counts as covered.
        /// </summary>
        public double Holgura
        {
            get;
            set;
        }

        /// <summary>
        /// Height of the top plane. For example, GradientX 0.02, GradientY 0 and Elevation 100 give
        /// 101 at x = 50.
        /// </summary>
        public double EvaluateAt(double x, double y) => GradientX * x + GradientY * y + Elevation;

        /// <summary>
        /// Creates a level platform (both gradients are zero) with the default slopes and flags.
        /// </summary>
        public static Platform Create(string nombre, double cota, params Polygon2D[] contornos)
        {
            var plataforma = new Platform { Nombre = nombre, Elevation = cota };

            plataforma.Contornos.AddRange(contornos);
            return plataforma;
        }

        /// <summary>
        /// Bounds stay at zero until UpdateBounds runs. SlopeCalculator calls it before any query.
        /// </summary>
        internal double MinX
        {
            get;
            private set;
        }

        internal double MinY
        {
            get;
            private set;
        }

        internal double MaxX
        {
            get;
            private set;
        }

        internal double MaxY
        {
            get;
            private set;
        }

        /// <summary>
        /// Enumerable.Min and Max throw on an empty list, so at least one outline is required. The
        /// SlopeCalculator constructor makes sure of this.
        /// </summary>
        internal void UpdateBounds()
        {
            MinX = Contornos.Min(c => c.MinX) - Holgura;
            MinY = Contornos.Min(c => c.MinY) - Holgura;
            MaxX = Contornos.Max(c => c.MaxX) + Holgura;
            MaxY = Contornos.Max(c => c.MaxY) + Holgura;
        }

        /// <summary>
        /// Returns the smallest signed boundary distance over all outlines, less Holgura and
        /// floored at zero, and puts the nearest boundary point in cx and cy. ResolveHeight treats
        /// a result of zero as covered. With no outlines the result is infinity and cx, cy stay
        /// equal to x, y.
        /// </summary>
        internal double ProjectToEdge(double x, double y, out double cx, out double cy)
        {
            double minimo = double.PositiveInfinity;

            cx = x;
            cy = y;
            foreach (var contorno in Contornos)
            {
                double distancia = contorno.SignedDistanceToBoundary(x, y, out double px, out double py);

                if (distancia < minimo)
                {
                    minimo = distancia;
                    cx = px;
                    cy = py;
                }
            }

            return Math.Max(0.0, minimo - Holgura);
        }

        /// <summary>
        /// The top is a plane, so over a polygon it reaches its extremes at vertices, and checking
        /// the vertices is enough. The result is +infinity when there are no vertices.
        /// </summary>
        internal double MinElevation()
        {
            double minimo = double.PositiveInfinity;

            foreach (var contorno in Contornos)
            {
                for (int i = 0; i < contorno.Cantidad; i++)
                {
                    minimo = Math.Min(minimo, EvaluateAt(contorno.GetVertexX(i), contorno.GetVertexY(i)));
                }
            }

            return minimo;
        }

        internal double MaxElevation()
        {
            double maximo = double.NegativeInfinity;

            foreach (var contorno in Contornos)
            {
                for (int i = 0; i < contorno.Cantidad; i++)
                {
                    maximo = Math.Max(maximo, EvaluateAt(contorno.GetVertexX(i), contorno.GetVertexY(i)));
                }
            }

            return maximo;
        }
    }

    /// <summary>
    /// Una cubierta por conjunto de plataformas, calculada una sola vez. Cada punto responde por la
    /// plataforma que cubre y, cerca de sus contornos, se recorta por el radio máximo de talud de
    /// todas: así nunca quedan salientes ni esquinas detrás.
    /// </summary>
    public sealed class SlopeCalculator
    {
        /// <summary>
        /// Base terrain height. It may return NaN, which GetHeight passes straight through.
        /// </summary>
        private readonly Func<double, double, double> _base;
        private readonly List<Platform> _plataformas;
        /// <summary>
        /// Slope reach radius for each platform, at the same index as in _plataformas.
        /// </summary>
        private readonly double[] _radio;

        /// <summary>
        /// cotaMinima and cotaMaxima bound the terrain heights and limit how far a slope can run
        /// before meeting the ground. Take an edge low point of 100, cotaMaxima 120 and TaludCorte
        /// 1: the cut reach is 20. An edge high point of 100, cotaMinima 90 and TaludRelleno 1.5
        /// give a fill reach of 15. The radius is the larger value plus 0.001. The constructor
        /// changes the Platform objects it is given.
        /// </summary>
        public SlopeCalculator(Func<double, double, double> baseTerreno, double cotaMinima, double cotaMaxima, IEnumerable<Platform> plataformas)
        {
            _base = baseTerreno;
            _plataformas = plataformas.Where(p => p.Contornos.Any(c => c.Valido)).ToList();
            foreach (var plataforma in _plataformas)
            {
                plataforma.Contornos.RemoveAll(c => !c.Valido);
                plataforma.UpdateBounds();
            }

            _radio = new double[_plataformas.Count];
            for (int i = 0; i < _plataformas.Count; i++)
            {
                var plataforma = _plataformas[i];
                double radio = 0.0;

                if (plataforma.Corta && plataforma.TaludCorte > 0)
                {
                    radio = Math.Max(radio, (cotaMaxima - plataforma.MinElevation()) * plataforma.TaludCorte);
                }

                if (plataforma.Rellena && plataforma.TaludRelleno > 0)
                {
                    radio = Math.Max(radio, (plataforma.MaxElevation() - cotaMinima) * plataforma.TaludRelleno);
                }

                // The 0.001 keeps the radius above zero and lets a point exactly at the computed
                // reach pass the horizontal > radio test.
                _radio[i] = Math.Max(0.0, radio) + 0.001;
            }
        }

        public System.Collections.Generic.IReadOnlyList<Platform> Plataformas => _plataformas;

        public double GetRadius(int indice) => _radio[indice];

        public double GetHeight(double x, double y)
        {
            double baseLocal = _base(x, y);

            // A NaN base stays NaN, so points outside the terrain get no design height.
            return double.IsNaN(baseLocal) ? double.NaN : ResolveHeight(x, y, baseLocal);
        }

        /// <summary>
        /// The caller supplies baseLocal, so an already known terrain height can be reused without
        /// calling _base again.
        /// </summary>
        public double ResolveHeight(double x, double y, double baseLocal)
        {
            // Dentro de una plataforma, el terreno final es su cubierta (sin talud).
            double mejorDentro = double.PositiveInfinity;
            Platform dentro = null;

            for (int i = 0; i < _plataformas.Count; i++)
            {
                var plataforma = _plataformas[i];

                if (x < plataforma.MinX || x > plataforma.MaxX || y < plataforma.MinY || y > plataforma.MaxY)
                {
                    continue;
                }

                if (plataforma.ProjectToEdge(x, y, out _, out _) > 0.0)
                {
                    continue;
                }

                // Where covered platforms overlap, the lowest top at this point wins.
                double cota = plataforma.EvaluateAt(x, y);

                if (cota < mejorDentro)
                {
                    mejorDentro = cota;
                    dentro = plataforma;
                }
            }

            if (dentro != null)
            {
                // With both flags set the top replaces the terrain. For example, base 103 and top
                // 100 give 100. With only Corta the result is min(103, 100) = 100, but a base of
                // 97 stays at 97. With only Rellena it takes the maximum, and with neither flag
                // the base stays.
                return dentro.Corta && dentro.Rellena ? mejorDentro
                    : dentro.Corta ? Math.Min(baseLocal, mejorDentro)  // corta → excava
                    : dentro.Rellena ? Math.Max(baseLocal, mejorDentro) // rellena → levanta
                    : baseLocal;
            }

            // These sentinels mean that when no platform is within reach, the final clamp returns
            // baseLocal unchanged.
            double cotaMaxima = double.PositiveInfinity, cotaMinima = double.NegativeInfinity;
            double distanciaMinima = double.PositiveInfinity;
            double cotaEnCorte = double.PositiveInfinity, cotaEnRelleno = double.NegativeInfinity;

            for (int i = 0; i < _plataformas.Count; i++)
            {
                var plataforma = _plataformas[i];
                double radio = _radio[i];

                if (x < plataforma.MinX - radio || x > plataforma.MaxX + radio || y < plataforma.MinY - radio || y > plataforma.MaxY + radio)
                {
                    continue;
                }

                double horizontal = plataforma.ProjectToEdge(x, y, out double px, out double py);

                // Past the radius the slope cannot meet terrain that lies within the given height
                // range, so the platform adds no limit.
                if (horizontal > radio)
                {
                    continue;
                }

                double abarque = plataforma.EvaluateAt(px, py);
                // The slope starts at the top height of the nearest edge point and rises 1 for
                // every TaludCorte of horizontal distance. For fill it falls by the same rule.
                // With an edge at 100, horizontal distance 3, TaludCorte 1 and TaludRelleno 1.5,
                // the ceiling is 103 and the floor is 98.
                double corteMaxima = plataforma.Corta && plataforma.TaludCorte > 0.0 ? abarque + horizontal / plataforma.TaludCorte : double.PositiveInfinity;
                double rellenoMinima = plataforma.Rellena && plataforma.TaludRelleno > 0.0 ? abarque - horizontal / plataforma.TaludRelleno : double.NegativeInfinity;

                // Every platform in reach limits the ground, so the code keeps the lowest ceiling
                // and the highest floor.
                cotaMaxima = Math.Min(cotaMaxima, corteMaxima);
                cotaMinima = Math.Max(cotaMinima, rellenoMinima);

                // The limits of the nearest platform are kept apart, for the conflict case that
                // follows.
                if (horizontal < distanciaMinima)
                {
                    distanciaMinima = horizontal;
                    cotaEnCorte = corteMaxima;
                    cotaEnRelleno = rellenoMinima;
                }
            }

            // En una esquina el corte y el relleno de plataformas distintas pueden cruzarse: manda el más próximo al contorno.
            if (cotaMinima > cotaMaxima)
            {
                cotaMaxima = cotaEnCorte;
                cotaMinima = cotaEnRelleno;
            }

            // This clamps the base into the allowed band. With floor 98 and ceiling 103, a base of
            // 105 becomes 103 (cut), 95 becomes 98 (fill) and 100 stays 100.
            return Math.Min(Math.Max(baseLocal, cotaMinima), cotaMaxima);
        }
    }
}
