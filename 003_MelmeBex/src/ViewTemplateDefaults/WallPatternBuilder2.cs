/*
 * Builds decorative cell patterns on a wall face, working entirely in metres and without Revit
 * calls. CreatePreview either tessellates Voronoi cells directly or asks GenerarSitios for site
 * positions and turns each site into an outline with BuildShape, scaling size and depth by
 * FadeFactor. It then drops cells that leave the wall, the face outline or an opening, and for
 * non-Voronoi patterns shrinks or removes cells that touch. The resulting PatronMuroPreview, with
 * its cells and discard counters, is what BuildExtrusionGroups later buckets by depth range. The
 * remaining static helpers are shared polygon utilities: area, centroid, half-plane clipping,
 * overlap and simplicity tests.
 */
#nullable disable
using System;
using System.Collections.Generic;
using MelmeBex.Models.MuroCara;
using MelmeBex.Models.PatronMuro;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Motor de patrones de muro: reparte celdas sobre la cara del muro (rejilla, tresbolillo, radial,
    /// Poisson, ondas o Voronoi), aplica el desvanecido y agrupa las huellas para extruirlas.
    /// Trabaja en metros y sin Revit.
    /// </summary>
    public static class WallPatternBuilder2
    {
        /// <summary>Módulo de referencia para Escala = 1: 20 cm.</summary>
        public const double ModuloBaseM = 0.20;
        /// <summary>Techo de celdas generadas.</summary>
        public const int LimiteCeldas = 4000;
        /// <summary>Relleno máximo relativo de cada celda dentro de su paso.</summary>
        public const double RellenoMaximo = 0.95;
        /// <summary>Mínima claridad de nervio: 1 cm.</summary>
        public const double NervioMinimoM = 0.01;
        /// <summary>Factor mínimo para no generar módulos casi invisibles.</summary>
        private const double FactorMinimo = 0.12;
        /// <summary>Profundidad mínima de extrusión (figura de familia no degenerada).</summary>
        private const double ProfundidadMinimaM = 0.005;
        /// <summary>Radio mínimo utilizable tras escala.</summary>
        private const double RadioMinimoM = 0.006;
        /// <summary>Lado mínimo de arista aceptado tras saneado.</summary>
        private const double LadoMinimoM = 0.0015;
        /// <summary>Área mínima aceptada del perfil final.</summary>
        private const double AreaMinimaM2 = 4e-05;
        /// <summary>Intentos de reducción para separar dos celdas en contacto.</summary>
        private const int IntentosSeparacion = 8;
        /// <summary>Holgura de corte respecto al borde del muro y los vanos, en metros.</summary>
        public const double HolguraCorteM = 0.01;
        /// <summary>Empotramiento del relieve en la cara del muro.</summary>
        private const double EmpotreRelieveM = 0.002;

        /// <summary>Versión sin vanos.</summary>
        public static PatronMuroPreview CreatePreview(PatronMuroConfig config,
            double anchoMuroM, double altoMuroM)
        {
            // Delegates with a null openings list, so every opening check in FiltrarCeldas is
            // skipped.
            return CreatePreview(config, anchoMuroM, altoMuroM, null);
        }

        /// <summary>Versión con vanos, sin contorno (rectángulo).</summary>
        public static PatronMuroPreview CreatePreview(PatronMuroConfig config,
            double anchoMuroM, double altoMuroM, IList<VanoPatron> vanos)
        {
            // Passes a null outline, which the full overload treats the same as a plain
            // rectangular face.
            return CreatePreview(config, anchoMuroM, altoMuroM, vanos, null);
        }

        /// <summary>
        /// Genera la malla del muro. Cada celda recibe su <b>profundidad propia</b> (variación
        /// de espesor) y un <b>factor de escala</b> interno. Las celdas no válidas se descartan.
        /// </summary>
        public static PatronMuroPreview CreatePreview(PatronMuroConfig config,
            double anchoMuroM, double altoMuroM, IList<VanoPatron> vanos, ContornoCara contorno)
        {
            // Only the config is checked; wall sizes are not. A zero or negative width or height
            // simply fails the usable-size test below and returns a preview with no cells.
            if (config == null) throw new ArgumentNullException(nameof(config));

            // PasoM clamps EscalaBase to at least 0.02, so the smallest step is 0.004 m;
            // EscalaBase 1.5 gives 0.30 m. A negative margin becomes 0. A non-null outline is kept
            // only when EsRectangulo says it is not the full face rectangle.
            var salida = new PatronMuroPreview
            {
                AnchoM = anchoMuroM,
                AltoM = altoMuroM,
                MargenM = Math.Max(0, config.MargenCm) / 100.0,
                PasoM = Math.Max(0.02, config.EscalaBase) * ModuloBaseM,
                // Un contorno rectangular equivale a no tener contorno.
                Contorno = contorno != null && !contorno.EsRectangulo(anchoMuroM, altoMuroM, ProfundidadMinimaM)
                    ? contorno : null
            };

            // Null entries are skipped. Openings are copied even when config.RespetarVanos is off,
            // because FiltrarCeldas makes that decision later.
            if (vanos != null)
            {
                foreach (var vano in vanos)
                {
                    if (vano != null) salida.Vanos.Add(vano);
                }
            }

            // Usable area is the wall minus the margin on both sides: a 3.0 × 2.5 m wall with a 5
            // cm margin leaves 2.9 × 2.4 m.
            double margen = salida.MargenM;
            double anchoUtil = anchoMuroM - 2 * margen;
            double altoUtil = altoMuroM - 2 * margen;
            // When either usable side is 2 cm or less, the preview is returned with no cells and
            // zero discard counts.
            if (anchoUtil <= 0.02 || altoUtil <= 0.02) return salida;

            var celdas = new List<CeldaPatron>();
            // Voronoi produces finished, already-shrunk cells itself; every other type goes
            // through site generation and per-site shapes in TeselarRegular.
            if (config.Tipo == TipoPatron.Voronoi)
                TeselarVoronoi(config, salida, celdas, margen, anchoUtil, altoUtil);
            else
                TeselarRegular(config, salida, celdas, margen, anchoUtil, altoUtil);

            // Filtering runs first so separation only spends work on cells that survived. Voronoi
            // cells skip separation: each is a convex region scaled toward its own centroid by at
            // most 0.95, so it stays inside its own region and cannot overlap a neighbour.
            FiltrarCeldas(config, salida, celdas);
            if (config.Tipo != TipoPatron.Voronoi)
                celdas = SepararPorInterferencia(celdas, salida);

            // Surviving cells keep their generation order.
            salida.Celdas.AddRange(celdas);
            return salida;
        }

        /// <summary>
        /// Distribución efectiva de la rejilla. Un valor explícito distinto de Rejilla manda sobre el
        /// tipo; con Rejilla, algunas figuras se colocan al tresbolillo o en diagonal.
        /// </summary>
        public static DistribucionPatron ResolveDistribution(TipoPatron tipo, DistribucionPatron elegida)
        {
            // Any explicit choice other than Rejilla, including Radial, Aleatoria or Ondas, is
            // returned unchanged whatever the shape type.
            if (elegida != DistribucionPatron.Rejilla) return elegida;
            // Only the default Rejilla is remapped: round and pointed figures go to Tresbolillo,
            // rhombus and lens go to Diagonal, and all others stay on the square grid.
            switch (tipo)
            {
                case TipoPatron.Hexagono:
                case TipoPatron.Circulo:
                case TipoPatron.Triangulo:
                case TipoPatron.Octogono:
                case TipoPatron.Escama:
                case TipoPatron.Flor:
                    return DistribucionPatron.Tresbolillo;
                case TipoPatron.Rombo:
                case TipoPatron.Lente:
                    return DistribucionPatron.Diagonal;
                default:
                    return DistribucionPatron.Rejilla;
            }
        }

        /// <summary>Rejilla regular: el módulo nominal determina la densidad.</summary>
        private static void TeselarRegular(PatronMuroConfig config, PatronMuroPreview salida,
            List<CeldaPatron> celdas, double margen, double anchoUtil, double altoUtil)
        {
            // Every size in this method derives from PasoM, which CreatePreview has already
            // computed from EscalaBase.
            double pasoBase = salida.PasoM;
            // Proporcion stretches each cell and the row pitch in V relative to U; clamping to
            // 0.25–4 keeps cells from collapsing into slivers.
            double proporcion = Limitar(config.Proporcion, 0.25, 4.0);
            DistribucionPatron distribucion = ResolveDistribution(config.Tipo, config.Distribucion);

            // En diagonal el vecino más cercano queda a paso/√2.
            double pasoReferencia = distribucion == DistribucionPatron.Diagonal ? pasoBase * 0.70710678118 : pasoBase;

            // Fill is clamped to 0.05–0.95 of the reference step, which leaves a rib between
            // neighbours at full size.
            double rellenoMaximo = Limitar(config.Relleno, 0.05, RellenoMaximo);
            // Half-size of a full cell in U: step 0.20, fill 0.8 on a square grid gives 0.08 m;
            // with Proporcion 1.5 the V half-size is 0.12 m, and that larger value becomes the
            // inset.
            double semiPasoMenor = (pasoReferencia * rellenoMaximo) / 2.0;
            double semiU = semiPasoMenor * proporcion;
            double inset = Math.Max(semiPasoMenor, semiU);      // margen visible

            // The site zone is shrunk by the inset on every side so a full-size cell centred on an
            // edge site still stays inside the margin; the width and height never drop below zero.
            var zona = new PatternZone(margen + inset, margen + inset, Math.Max(0, anchoUtil - 2 * inset), Math.Max(0, altoUtil - 2 * inset));

            // Each site carries its own extra rotation, set by the radial and wave generators.
            var posiciones = GenerarSitios(config, distribucion, pasoBase, proporcion, zona);

            // Seeding with Semilla makes the same configuration always produce the same jitter and
            // depth variation.
            var rng = new Random(config.Semilla);
            double espesorMax = Math.Max(ProfundidadMinimaM, config.EspesorMaxCm / 100.0);
            double giroBase = config.RotacionGrados * Math.PI / 180.0;
            double giroCampo = config.GiroCampoGrados * Math.PI / 180.0;

            foreach (var nodo in posiciones)
            {
                // All three random draws are taken for every site, even when the randomising
                // options are off, so each cell's depth variance stays the same whether or not
                // position jitter is enabled.
                double aleatorioU = rng.NextDouble() * 2.0 - 1.0;
                double aleatorioV = rng.NextDouble() * 2.0 - 1.0;
                double varianza = rng.NextDouble();

                double u = nodo.U;
                double v = nodo.V;
                // Jitter reaches at most half the reference step: step 0.20 at intensity 0.5 moves
                // a site up to ±0.05 m in U, and in V that amount times Proporcion.
                if (config.AleatorizarPosiciones)
                {
                    double amplitud = pasoReferencia * 0.5 * Limitar(config.IntensidadPosiciones, 0, 1.0);
                    u += aleatorioU * amplitud;
                    v += aleatorioV * amplitud * proporcion;
                }

                // The fade is evaluated at the jittered position, so a jittered cell is sized by
                // where it actually lands.
                double factor = FadeFactor(config, u, v, margen, anchoUtil, altoUtil);
                // Sites whose factor falls below 0.12 are dropped and counted, so near-invisible
                // cells are never built.
                if (factor < FactorMinimo)
                {
                    salida.Descartadas++;
                    continue;
                }

                // Size scales linearly with the fade factor: 0.08 m × 0.5 gives a 0.04 m half-size
                // in U.
                double semiUCelda = semiPasoMenor * factor;
                double semiVCelda = semiUCelda * proporcion;
                // A cell whose smaller half-size is under 6 mm is discarded before any shape is
                // built.
                if (Math.Min(semiUCelda, semiVCelda) < RadioMinimoM)
                {
                    salida.Descartadas++;
                    continue;
                }

                // Depth also follows the factor, then may be cut by up to IntensidadEspesor: 0.03
                // m × 0.8 = 0.024, and with intensity 0.5 and variance 0.6 it becomes 0.024 × 0.7
                // = 0.0168 m; the 5 mm floor applies afterwards.
                double profundidad = espesorMax * factor;
                if (config.AleatorizarEspesor)
                {
                    profundidad *= 1.0 - Limitar(config.IntensidadEspesor, 0, 1.0) * varianza;
                }
                if (profundidad < ProfundidadMinimaM) profundidad = ProfundidadMinimaM;

                // Total rotation is base angle plus site angle plus a field twist that grows as
                // the cell fades; at factor 1 the field twist contributes nothing.
                double giro = giroBase + nodo.Giro + giroCampo * (1.0 - factor);
                var puntos = BuildShape(config.Tipo, semiUCelda, semiVCelda, giro, u, v);
                // El saneado preserva la forma pero garantiza lados y área aprovechables.
                puntos = RemoveDuplicateVertices(puntos);
                // After close vertices are merged, outlines with fewer than three points or under
                // 0.4 cm² of area are discarded and counted.
                if (puntos.Count < 3 || PolygonArea(puntos) < AreaMinimaM2)
                {
                    salida.Descartadas++;
                    continue;
                }

                // Each cell keeps its outline, its fade factor and its own depth for the later
                // extrusion grouping.
                celdas.Add(new CeldaPatron(puntos, factor, profundidad));

                // When the 4000-cell cap is reached, the loop stops; remaining sites are neither
                // built nor counted as discarded, and Truncado records that the result is
                // incomplete.
                if (celdas.Count >= LimiteCeldas)
                {
                    salida.Truncado = true;
                    break;
                }
            }
        }
        /// <summary>Genera los SITIOS del patrón según la distribución.</summary>
        private static List<PatternSite> GenerarSitios(PatronMuroConfig config, DistribucionPatron distribucion,
            double paso, double proporcion, PatternZone zona)
        {
            // Site generators each stop near 8000 sites, twice the cell cap, so fades and discards
            // still leave enough candidates.
            var salida = new List<PatternSite>();
            switch (distribucion)
            {
                case DistribucionPatron.Tresbolillo:
                    // Staggered rows sit 0.866 of the step apart, times Proporcion, with every odd
                    // row shifted half a step.
                    TeselarTresbolillo(salida, paso, paso * 0.86602540378 * proporcion, zona);
                    break;
                case DistribucionPatron.Diagonal:
                    // Diagonal reuses the staggered generator with rows half a step apart; the
                    // half-step shift then places nearest neighbours diagonally at step/√2, which
                    // matches pasoReferencia.
                    TeselarTresbolillo(salida, paso, paso * 0.5 * proporcion, zona);
                    break;
                case DistribucionPatron.Radial:
                    TeselarRadial(salida, paso, zona);
                    break;
                case DistribucionPatron.Aleatoria:
                    // For the random layout the step becomes the minimum distance between sites.
                    TeselarAleatoria(salida, paso, zona, config.Semilla);
                    break;
                case DistribucionPatron.Ondas:
                    TeselarOndas(salida, paso, paso * proporcion, zona);
                    break;
                default:
                    TeselarFilas(salida, paso, paso * proporcion, zona);
                    break;
            }
            return salida;
        }

        private static int Extension(double total, double paso)
        {
            // Counts the sites that fit when both ends of the span are included: 1.0 m at 0.2 m
            // gives 6. The 1e-9 keeps an exact multiple from losing a site to rounding, and there
            // is always at least one.
            return Math.Max(1, (int)Math.Floor(total / paso + 1e-9) + 1);
        }

        private static void TeselarFilas(List<PatternSite> salida, double pasoHorizontal,
            double pasoVertical, PatternZone zona)
        {
            int columnas = Extension(zona.Ancho, pasoHorizontal);
            int filas = Extension(zona.Alto, pasoVertical);
            // Leftover space is split evenly on both sides: width 0.9 at step 0.2 gives 5 columns
            // spanning 0.8 and a 0.05 m offset.
            double u0 = zona.U0 + (zona.Ancho - (columnas - 1) * pasoHorizontal) / 2.0;
            double v0 = zona.V0 + (zona.Alto - (filas - 1) * pasoVertical) / 2.0;
            // The 8000 cap is checked once per row, so the last row may finish slightly past it.
            for (int fila = 0; fila < filas && salida.Count < 8000; fila++)
                for (int columna = 0; columna < columnas; columna++)
                    salida.Add(new PatternSite(u0 + columna * pasoHorizontal, v0 + fila * pasoVertical, 0));
        }

        private static void TeselarTresbolillo(List<PatternSite> salida, double pasoHorizontal,
            double pasoVertical, PatternZone zona)
        {
            int filas = Extension(zona.Alto, pasoVertical);
            // The half-step shift applies only when there is more than one row, because a single
            // row has nothing to be staggered against.
            double desplazamiento = filas > 1 ? pasoHorizontal / 2.0 : 0;
            // Columns are fitted in the width minus the shift so that shifted rows still fit; the
            // group is then centred as a whole.
            int columnas = Extension(Math.Max(0, zona.Ancho - desplazamiento), pasoHorizontal);
            double u0 = zona.U0 + (zona.Ancho - desplazamiento - (columnas - 1) * pasoHorizontal) / 2.0;
            double v0 = zona.V0 + (zona.Alto - (filas - 1) * pasoVertical) / 2.0;
            for (int fila = 0; fila < filas && salida.Count < 8000; fila++)
            {
                double desfase = fila % 2 == 1 ? pasoHorizontal / 2.0 : 0;
                for (int columna = 0; columna < columnas; columna++)
                {
                    double u = u0 + columna * pasoHorizontal + desfase;
                    double v = v0 + fila * pasoVertical;
                    // Sites that overflow the zone are dropped, for example when the zone is
                    // narrower than the shift and Extension still returns one column.
                    if (!zona.Contains(u, v)) continue;
                    salida.Add(new PatternSite(u, v, 0));
                }
            }
        }

        private static void TeselarRadial(List<PatternSite> salida, double paso, PatternZone zona)
        {
            double uc = zona.U0 + zona.Ancho / 2.0;
            double vc = zona.V0 + zona.Alto / 2.0;
            // Rings reach half the zone diagonal so the corners are covered; sites that land
            // outside the rectangle are skipped.
            double radioMaximo = Math.Sqrt(zona.Ancho * zona.Ancho + zona.Alto * zona.Alto) / 2.0;
            salida.Add(new PatternSite(uc, vc, 0));
            for (int anillo = 1; anillo * paso <= radioMaximo + 1e-9 && salida.Count < 8000; anillo++)
            {
                double radio = anillo * paso;
                // About 2π × ring sites per ring keeps the arc spacing close to one step: ring 3
                // gets 19 sites, and ring 1 is raised to the minimum of 6.
                int simientes = Math.Max(6, (int)Math.Round(2.0 * Math.PI * anillo));
                // Odd rings are rotated by half a slot so their sites do not line up radially with
                // those of even rings.
                double desfase = anillo % 2 == 1 ? Math.PI / simientes : 0;
                for (int posicion = 0; posicion < simientes; posicion++)
                {
                    double angulo = desfase + 2.0 * Math.PI * posicion / simientes;
                    double u = uc + radio * Math.Cos(angulo);
                    double v = vc + radio * Math.Sin(angulo);
                    if (!zona.Contains(u, v)) continue;
                    // Subtracting π/2 turns the shape's local U axis along the ring tangent and
                    // its V axis outward from the centre.
                    salida.Add(new PatternSite(u, v, angulo - Math.PI / 2.0));
                }
            }
        }

        // ---------- muestreo Poisson (Bridson) ----------

        private static void TeselarAleatoria(List<PatternSite> salida, double distancia,
            PatternZone zona, int semilla)
        {
            // Mixing the seed with a constant gives this sampler a different random stream from
            // the per-site draws in TeselarRegular, even though both use Semilla.
            var rng = new Random(semilla ^ 0x5F3759);
            // The 1e-6 floor keeps the background grid at least one cell in each direction when
            // the zone is empty.
            double anchoEfectivo = Math.Max(1e-6, zona.Ancho);
            double altoEfectivo = Math.Max(1e-6, zona.Alto);
            // Background cells are distance/√2 wide, so their diagonal equals the minimum distance
            // and each cell can hold at most one accepted point.
            double celda = distancia / Math.Sqrt(2.0);
            int gx = Math.Max(1, (int)Math.Ceiling(anchoEfectivo / celda));
            int gy = Math.Max(1, (int)Math.Ceiling(altoEfectivo / celda));
            var rejilla = new int[gx * gy];
            // -1 marks an empty background cell; any other value is an index into puntos.
            for (int i = 0; i < rejilla.Length; i++) rejilla[i] = -1;
            var puntos = new List<PuntoUV>();
            var activos = new List<int>();

            // The first point is placed uniformly in the zone and becomes the first active point.
            Agregar(new PuntoUV(zona.U0 + rng.NextDouble() * zona.Ancho,
                zona.V0 + rng.NextDouble() * zona.Alto));

            // Sampling ends when no active points remain or 8000 points exist.
            while (activos.Count > 0 && puntos.Count < 8000)
            {
                int indice = rng.Next(activos.Count);
                var baseActivo = puntos[activos[indice]];
                bool encontrado = false;
                // Up to 24 candidates are tried in the ring from one to two distances around the
                // chosen active point.
                for (int intento = 0; intento < 24; intento++)
                {
                    double angulo = rng.NextDouble() * 2.0 * Math.PI;
                    double radio = distancia * (1.0 + rng.NextDouble());
                    var candidato = new PuntoUV(baseActivo.U + radio * Math.Cos(angulo),
                        baseActivo.V + radio * Math.Sin(angulo));
                    if (!zona.Contains(candidato.U, candidato.V) || !Libre(candidato))
                        continue;
                    Agregar(candidato);
                    encontrado = true;
                    break;
                }
                // An active point whose candidates all fail is retired, which is what eventually
                // ends the loop.
                if (!encontrado) activos.RemoveAt(indice);
            }

            foreach (var punto in puntos)
                salida.Add(new PatternSite(punto.U, punto.V, 0));

            int IndiceCelda(double valor, double origen, int total)
            {
                // Indices are clamped so points on the far edge, which Contains accepts with a
                // 1e-9 tolerance, fall into the last grid cell.
                return Math.Max(0, Math.Min(total - 1, (int)((valor - origen) / celda)));
            }

            void Agregar(PuntoUV punto)
            {
                puntos.Add(punto);
                activos.Add(puntos.Count - 1);
                // The point is recorded in puntos, in the active list and in its background cell,
                // in that order, because the grid stores the new index.
                rejilla[IndiceCelda(punto.V, zona.V0, gy) * gx + IndiceCelda(punto.U, zona.U0, gx)] = puntos.Count - 1;
            }

            bool Libre(PuntoUV punto)
            {
                int cu = IndiceCelda(punto.U, zona.U0, gx);
                int cv = IndiceCelda(punto.V, zona.V0, gy);
                // Any point closer than the minimum distance lies at most two background cells
                // away, so the 5 × 5 block around the candidate covers every possible conflict.
                for (int fila = Math.Max(0, cv - 2); fila <= Math.Min(gy - 1, cv + 2); fila++)
                {
                    for (int columna = Math.Max(0, cu - 2); columna <= Math.Min(gx - 1, cu + 2); columna++)
                    {
                        int ocupante = rejilla[fila * gx + columna];
                        if (ocupante < 0) continue;
                        double du = puntos[ocupante].U - punto.U;
                        double dv = puntos[ocupante].V - punto.V;
                        if (du * du + dv * dv < distancia * distancia) return false;
                    }
                }
                return true;
            }
        }

        private static void TeselarOndas(List<PatternSite> salida, double pasoHorizontal,
            double pasoVertical, PatternZone zona)
        {
            // Wave amplitude is at most 0.45 of the row pitch and half the zone height; the zone
            // is then narrowed by that amount top and bottom so crests and troughs stay inside.
            double amplitud = Math.Min(pasoVertical * 0.45, zona.Alto / 2.0);
            var zonaOndulada = new PatternZone(zona.U0, zona.V0 + amplitud,
                zona.Ancho, Math.Max(0, zona.Alto - 2 * amplitud));
            int columnas = Extension(zonaOndulada.Ancho, pasoHorizontal);
            int filas = Extension(zonaOndulada.Alto, pasoVertical);
            double u0 = zonaOndulada.U0 + (zonaOndulada.Ancho - (columnas - 1) * pasoHorizontal) / 2.0;
            double v0 = zonaOndulada.V0 + (zonaOndulada.Alto - (filas - 1) * pasoVertical) / 2.0;
            // Wavelength is at least four steps or half the zone width, whichever is greater:
            // width 2.0 m and step 0.2 m give max(0.8, 1.0) = 1.0 m.
            double longitudOnda = Math.Max(4.0 * pasoHorizontal, zona.Ancho / 2.0);
            // Despite its name this holds the angular wavenumber, 2π divided by the wavelength, in
            // radians per metre.
            double fase = 2.0 * Math.PI / longitudOnda;

            for (int fila = 0; fila < filas && salida.Count < 8000; fila++)
                for (int columna = 0; columna < columnas; columna++)
                {
                    double u = u0 + columna * pasoHorizontal;
                    double angulo = fase * (u - zona.U0);
                    double v = v0 + fila * pasoVertical + amplitud * Math.Sin(angulo);
                    // Rotation is the arctangent of the curve's slope dv/du, so every cell follows
                    // the direction of its wave.
                    double giro = Math.Atan(amplitud * fase * Math.Cos(angulo));
                    salida.Add(new PatternSite(u, v, giro));
                }
        }


        // ---------- VORONOI: teselado aleatorio SIN solapes ----------

        private static void TeselarVoronoi(PatronMuroConfig config, PatronMuroPreview salida,
            List<CeldaPatron> celdas, double margen, double anchoUtil, double altoUtil)
        {
            // The seed count is clamped to 2–400 and truncated toward zero.
            int numPuntos = (int)Limitar(config.CeldasVoronoi, 2, 400);
            var rng = new Random(config.Semilla);
            // Seeds and the base rectangle are kept at least 1 cm from the wall edge, or the
            // margin if that is larger; the fade below still uses the margin and usable size
            // passed in.
            double hueco = Math.Max(margen, NervioMinimoM);

            double anchoInt = salida.AnchoM - 2 * hueco;
            double altoInt = salida.AltoM - 2 * hueco;
            // With no usable interior the method returns without cells or discard counts.
            if (anchoInt <= 0.02 || altoInt <= 0.02) return;

            var puntos = new List<PuntoUV>(numPuntos);
            // All seeds are drawn before any depth randomisation, so enabling random depth never
            // moves the seeds.
            for (int i = 0; i < numPuntos; i++)
            {
                puntos.Add(new PuntoUV(hueco + rng.NextDouble() * anchoInt,
                    hueco + rng.NextDouble() * altoInt));
            }

            // Celda base: rectángulo interior de la cara
            var caraPoly = new List<PuntoUV>
            {
                new PuntoUV(hueco, hueco),
                new PuntoUV(hueco + anchoInt, hueco),
                new PuntoUV(hueco + anchoInt, hueco + altoInt),
                new PuntoUV(hueco, hueco + altoInt)
            };

            double espesorMax = Math.Max(ProfundidadMinimaM, config.EspesorMaxCm / 100.0);
            double grosor = Limitar(config.Relleno, 0.1, RellenoMaximo);

            // Each cell is the interior rectangle clipped by the bisector half-plane of every
            // other seed, which is n(n−1) clips: about 160,000 at 400 seeds.
            for (int i = 0; i < numPuntos; i++)
            {
                // A fresh copy is clipped for each seed so the shared base rectangle is never
                // changed.
                var poly = new List<PuntoUV>(caraPoly);

                // Recortar con cada bisectriz perpendicular al segmento P_i → P_j
                for (int j = 0; j < numPuntos && poly.Count > 2; j++)
                {
                    if (i == j) continue;
                    poly = ClipByLine(poly, puntos[i], puntos[j]);
                }

                if (poly.Count < 3)
                {
                    salida.Descartadas++;
                    continue;
                }

                // The centroid of the unshrunk region drives both the fade lookup and the shrink
                // centre.
                PuntoUV centroTmp = Centroid(poly);

                double factor = FadeFactor(config, centroTmp.U, centroTmp.V, margen, anchoUtil, altoUtil);
                if (factor < FactorMinimo)
                {
                    salida.Descartadas++;
                    continue;
                }

                // Linear shrink is fill times fade: fill 0.8 at factor 0.5 scales every vertex by
                // 0.4 toward the centroid, leaving 16 % of the area.
                double sv = grosor * factor;
                var reducido = new List<PuntoUV>(poly.Count);
                for (int k = 0; k < poly.Count; k++)
                {
                    reducido.Add(new PuntoUV(
                        centroTmp.U + (poly[k].U - centroTmp.U) * sv,
                        centroTmp.V + (poly[k].V - centroTmp.V) * sv));
                }

                // Shrinking can bring vertices within 1.5 mm of each other; those merge here, and
                // slivers that result fail the count or area test.
                reducido = RemoveDuplicateVertices(reducido); // un resto demasiado estrecho no se crea
                if (reducido.Count < 3 || PolygonArea(reducido) < AreaMinimaM2)
                {
                    salida.Descartadas++;
                    continue;
                }

                double profundidad = espesorMax * factor;
                if (config.AleatorizarEspesor)
                {
                    // This draw happens only for cells that reach this point, so discarded cells
                    // do not consume random numbers.
                    profundidad *= (1.0 - Limitar(config.IntensidadEspesor, 0, 1.0) * rng.NextDouble());
                }
                if (profundidad < ProfundidadMinimaM) profundidad = ProfundidadMinimaM;

                celdas.Add(new CeldaPatron(reducido, factor, profundidad));
            }
        }

        // ---------- filtrado y separación ----------

        /// <summary>Descarta las celdas que salen del muro o del contorno, o que tocan un vano.</summary>
        private static void FiltrarCeldas(PatronMuroConfig config, PatronMuroPreview salida,
            List<CeldaPatron> celdas)
        {
            // Cells must keep 1 cm clear of every wall edge; the margin itself is not applied
            // here.
            double holgura = HolguraCorteM;
            double u0 = holgura;
            double u1 = salida.AnchoM - holgura;
            double v0 = holgura;
            double v1 = salida.AltoM - holgura;
            // Opening checks run only when RespetarVanos is set and at least one opening exists.
            bool vanos = config.RespetarVanos && salida.Vanos.Count > 0;

            // The predicate both decides removal and updates counters: Descartadas for edges and
            // outline, EnVanos for openings.
            celdas.RemoveAll(celda =>
            {
                GetBounds(celda.Puntos, out double uMin, out double uMax, out double vMin, out double vMax);
                // Only the bounding box is tested, which is exact for the axis-aligned wall
                // rectangle.
                if (uMin < u0 || uMax > u1 || vMin < v0 || vMax > v1)
                {
                    salida.Descartadas++;
                    return true;
                }
                if (salida.Contorno != null
                    && !salida.Contorno.ContienePoligono(celda.Puntos, Math.Max(holgura, salida.MargenM - 0.0001)))
                {
                    salida.Descartadas++;
                    return true;
                }
                if (!vanos) return false;
                foreach (var vano in salida.Vanos)
                {
                    // Each opening is grown by 1 cm and compared with the cell's bounding box, so
                    // a cell is removed whenever its box reaches the grown opening, even if its
                    // outline does not.
                    if (uMax < vano.U0 - holgura || uMin > vano.U1 + holgura) continue;
                    if (vMax < vano.V0 - holgura || vMin > vano.V1 + holgura) continue;
                    salida.EnVanos++;
                    return true;
                }
                return false;
            });
        }

        /// <summary>
        /// Reduce los pares de celdas que se tocan; si siguen en contacto tras reducirlas,
        /// descarta la de menor área.
        /// </summary>
        private static List<CeldaPatron> SepararPorInterferencia(List<CeldaPatron> celdas,
            PatronMuroPreview salida)
        {
            // With fewer than two cells there are no pairs, and the list is returned untouched.
            if (celdas.Count < 2) return celdas;

            var entradas = new List<CellBounds>(celdas.Count);
            double tamanoMaximo = 0;
            foreach (var celda in celdas) entradas.Add(new CellBounds(celda));
            foreach (var entrada in entradas)
                tamanoMaximo = Math.Max(tamanoMaximo,
                    Math.Max(entrada.U1 - entrada.U0, entrada.V1 - entrada.V0));
            // Bucket size is the largest cell extent across all cells plus the cut clearance.
            tamanoMaximo += HolguraCorteM; // casilla mayor que cualquier celda: basta mirar las casillas vecinas

            // Each key packs a bucket column and row; every list holds the indices of cells whose
            // centroid lies in that bucket.
            var rejilla = new Dictionary<long, List<int>>();
            for (int i = 0; i < entradas.Count; i++)
            {
                long clave = ClaveCelda(entradas[i].Centro, tamanoMaximo);
                if (!rejilla.TryGetValue(clave, out var lista)) rejilla[clave] = lista = new List<int>();
                lista.Add(i);
            }

            // Removal is recorded by flag so indices in the buckets stay valid throughout the
            // scan.
            var eliminado = new bool[entradas.Count];
            for (int i = 0; i < entradas.Count; i++)
            {
                if (eliminado[i]) continue;
                // Bucket coordinates use the same floor division as ClaveCelda(PuntoUV, double),
                // so the neighbour keys match stored keys.
                int celdaU = (int)Math.Floor(entradas[i].Centro.U / tamanoMaximo);
                int celdaV = (int)Math.Floor(entradas[i].Centro.V / tamanoMaximo);
                for (int dv = -1; dv <= 1 && !eliminado[i]; dv++)
                    for (int du = -1; du <= 1 && !eliminado[i]; du++)
                    {
                        if (!rejilla.TryGetValue(ClaveCelda(celdaU + du, celdaV + dv), out var vecinos)) continue;
                        foreach (int j in vecinos)
                        {
                            // j > i visits each pair once; cells already removed are ignored.
                            if (j <= i || eliminado[j]) continue;
                            // Shrinking happens in place on both entries and persists, so
                            // surviving cells may end up smaller than they were generated.
                            if (VersionPreservandoTangencia(entradas[i], entradas[j])) continue;
                            // When shrinking cannot separate the pair, the smaller area loses; on
                            // equal areas cell j is removed.
                            int perdedor = PolygonArea(entradas[i].Celda.Puntos) < PolygonArea(entradas[j].Celda.Puntos) ? i : j;
                            eliminado[perdedor] = true;
                            salida.Descartadas++;
                            // Once cell i is removed, its remaining neighbours are not checked;
                            // the loop guards stop the outer bucket loops as well.
                            if (perdedor == i) break;
                        }
                    }
            }

            var resultado = new List<CeldaPatron>(entradas.Count);
            // The output is built from the entries, so it carries the shrunk outlines, not the
            // original ones.
            for (int i = 0; i < entradas.Count; i++) if (!eliminado[i]) resultado.Add(entradas[i].Celda);
            return resultado;
        }

        private static bool VersionPreservandoTangencia(CellBounds a, CellBounds b)
        {
            const int iteraciones = IntentosSeparacion;
            // Up to 8 shrinks of 0.92 each, about 0.51 of the original size after all of them, are
            // tried before giving up.
            for (int intento = 0; intento <= iteraciones; intento++)
            {
                // Returns true as soon as the pair no longer touches, which may be before any
                // shrink has been made.
                if (!TocanConHolgura(a, b)) return true;
                if (intento == iteraciones) break;
                a.Celda = EscalarCelda(a.Celda, 0.92);
                b.Celda = EscalarCelda(b.Celda, 0.92);
                a.Refresh();
                b.Refresh();
                // Shrinking happens before this check, so a pair rejected for a radius under 6 mm
                // is still left shrunk.
                if (a.Radio < RadioMinimoM || b.Radio < RadioMinimoM) return false;
            }
            return false;
        }

        /// <summary>
        /// Contacto entre dos piezas infladas por mitad de la holgura (HolguraCorteM); un chequeo de cajas
        /// previo descarta rápido sin cambiar el resultado.
        /// </summary>
        private static bool TocanConHolgura(CellBounds a, CellBounds b)
        {
            const double margen = HolguraCorteM;
            // Boxes more than 1 cm apart on either axis cannot touch after inflation, which avoids
            // the polygon test for most pairs.
            if (a.U1 + margen < b.U0 || b.U1 + margen < a.U0 || a.V1 + margen < b.V0 || b.V1 + margen < a.V0)
                return false;
            // Each outline grows by about half a centimetre, so a gap under roughly 1 cm counts as
            // contact.
            var pa = InflarPuntos(a.Celda.Puntos, a.Centro, a.Radio, margen / 2.0);
            var pb = InflarPuntos(b.Celda.Puntos, b.Centro, b.Radio, margen / 2.0);
            return PolygonsOverlap(pa, pb);
        }

        /// <summary>Escala cada vértice desde el centroide de la celda para crecer <paramref name="margen"/>.</summary>
        private static List<PuntoUV> InflarPuntos(IReadOnlyList<PuntoUV> puntos, PuntoUV centroide,
            double radio, double margen)
        {
            // A uniform scale about the centroid grows a point at distance Radio by exactly
            // margen; farther vertices grow more. With Radio 0.04 and margen 0.005 the factor is
            // 1.125. Radio is never below 1e-6, so there is no division by zero.
            double factor = 1.0 + margen / radio;
            var inflado = new List<PuntoUV>(puntos.Count);
            foreach (var punto in puntos)
                inflado.Add(new PuntoUV(
                    centroide.U + (punto.U - centroide.U) * factor,
                    centroide.V + (punto.V - centroide.V) * factor));
            return inflado;
        }

        private static CeldaPatron EscalarCelda(CeldaPatron celda, double factor)
        {
            // Only the outline changes; the fade factor and depth carry over unchanged.
            return new CeldaPatron(ScalePolygon(celda.Puntos, factor), celda.Factor, celda.ProfundidadM);
        }

        /// <summary>Escala un polígono alrededor de su centroide.</summary>
        public static List<PuntoUV> ScalePolygon(IReadOnlyList<PuntoUV> puntos, double factor)
        {
            // The points are copied into a List because Centroid takes one; the input list is not
            // modified.
            PuntoUV centroide = Centroid(new List<PuntoUV>(puntos));
            var escalado = new List<PuntoUV>(puntos.Count);
            foreach (var p in puntos)
                escalado.Add(new PuntoUV(centroide.U + (p.U - centroide.U) * factor,
                    centroide.V + (p.V - centroide.V) * factor, p.Suave));
            // The Suave flag of each vertex is kept, but close vertices merge after scaling, so
            // the result can have fewer points than the input.
            return RemoveDuplicateVertices(escalado);
        }

        /// <summary>
        /// Agrupa las huellas del patrón por tramo de extrusión (desde/hasta dentro del espesor del muro) para
        /// extruir cada grupo de una vez. <paramref name="ladoRevit"/> = true usa una holgura mayor, profundidades
        /// más gruesas y encoge cada huella un 4 %.
        /// </summary>
        public static List<GrupoExtrusion> BuildExtrusionGroups(PatronMuroConfig config,
            PatronMuroPreview malla, double espesorM, bool ladoRevit)
        {
            double medioEspesor = espesorM / 2.0;
            // The Revit side uses a 2 cm clearance and 8 depth levels; the other side uses 1 cm
            // and 16 levels.
            double holgura = ladoRevit ? 0.02 : 0.01;
            int niveles = ladoRevit ? 8 : 16;
            double espesorMax = Math.Max(ProfundidadMinimaM, config.EspesorMaxCm / 100.0);
            // Depth step: 3 cm maximum over 8 levels is 3.75 mm; over 16 levels it would be 1.875
            // mm, raised to the 2 mm embed.
            double pasoProfundidad = Math.Max(EmpotreRelieveM, espesorMax / niveles);
            bool vacios = config.Modo == ModoPatron.Vacios;

            var mapa = new Dictionary<long, GrupoExtrusion>();
            var orden = new List<long>();
            foreach (var celda in malla.Celdas)
            {
                // Depth snaps to the nearest step and is never below one step: 16.8 mm at a 3.75
                // mm step gives round(4.48) = 4, so 15 mm.
                double profundidad = Math.Max(pasoProfundidad,
                    Math.Round(celda.ProfundidadM / pasoProfundidad) * pasoProfundidad);
                double desde, hasta;
                // Ranges are measured from the wall centreline: −medioEspesor is the interior face
                // and +medioEspesor the exterior face.
                if (vacios)
                {
                    // A void becomes through-wall when the face is Pasante or the depth reaches
                    // the thickness minus the clearance: a 0.20 m wall with 2 cm clearance goes
                    // through at 0.18 m. Through cuts overshoot both faces by the clearance.
                    bool pasante = config.Cara == CaraPatron.Pasante || profundidad >= espesorM - holgura;
                    switch (config.Cara)
                    {
                        case CaraPatron.Interior:
                            desde = -medioEspesor - holgura;
                            hasta = pasante ? medioEspesor + holgura : -medioEspesor + profundidad;
                            break;
                        case CaraPatron.Pasante:
                            desde = -medioEspesor - holgura;
                            hasta = medioEspesor + holgura;
                            break;
                        default: // Exterior
                            desde = pasante ? -medioEspesor - holgura : medioEspesor - profundidad;
                            hasta = medioEspesor + holgura;
                            break;
                    }
                }
                else
                {
                    // Solid relief starts 2 mm inside the face so it fuses with the wall and
                    // extends outward by the depth; Pasante relief projects on both faces.
                    switch (config.Cara)
                    {
                        case CaraPatron.Interior:
                            desde = -medioEspesor - profundidad;
                            hasta = -medioEspesor + EmpotreRelieveM;
                            break;
                        case CaraPatron.Pasante:
                            desde = -medioEspesor - profundidad;
                            hasta = medioEspesor + profundidad;
                            break;
                        default: // Exterior
                            desde = medioEspesor - EmpotreRelieveM;
                            hasta = medioEspesor + profundidad;
                            break;
                    }
                }
                // Both ends are rounded to 0.1 mm and combined into one key, so cells with the
                // same range share one group.
                long clave = ((long)Math.Round(desde * 10000) * 1000003L) + (long)Math.Round(hasta * 10000);
                if (!mapa.TryGetValue(clave, out var grupo))
                {
                    mapa[clave] = grupo = new GrupoExtrusion(desde, hasta);
                    // The order list keeps groups in first-seen order, since Dictionary
                    // enumeration order is not guaranteed.
                    orden.Add(clave);
                }
                // On the Revit side each outline shrinks to 96 % about its centroid; otherwise the
                // cell's own point list is added as is.
                IReadOnlyList<PuntoUV> lazo = ladoRevit ? ScalePolygon(celda.Puntos, 0.96) : celda.Puntos;
                grupo.Lazos.Add(lazo);
            }

            var salida = new List<GrupoExtrusion>(orden.Count);
            foreach (var clave in orden) salida.Add(mapa[clave]);
            return salida;
        }

        // ---------- utilidades geométricas ----------

        /// <summary>
        /// Dos polígonos se solapan si alguna de sus aristas se corta o uno contiene al otro.
        /// </summary>
        public static bool PolygonsOverlap(IReadOnlyList<PuntoUV> a, IReadOnlyList<PuntoUV> b)
        {
            // Every edge of a is tested against every edge of b; collinear touching counts as
            // intersecting, so tangent cells register as overlapping.
            for (int i = 0; i < a.Count; i++)
            {
                PuntoUV a0 = a[i];
                PuntoUV a1 = a[(i + 1) % a.Count];
                for (int j = 0; j < b.Count; j++)
                {
                    if (SegmentosSeCortan(a0, a1, b[j], b[(j + 1) % b.Count])) return true;
                }
            }
            // Envolvente: una celda dentro de otra sin cortar
            return PointInPolygon(a, b[0]) || PointInPolygon(b, a[0]);
        }

        public static bool PointInPolygon(IReadOnlyList<PuntoUV> poly, PuntoUV p)
        {
            // Even-odd ray cast toward +U: each crossing edge toggles the result. The half-open V
            // test counts a vertex at the ray's height once, and horizontal edges never pass it,
            // so the division is never by zero.
            bool dentro = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                PuntoUV pi = poly[i], pj = poly[j];
                if (((pi.V > p.V) != (pj.V > p.V))
                    && (p.U < (pj.U - pi.U) * (p.V - pi.V) / (pj.V - pi.V) + pi.U))
                {
                    dentro = !dentro;
                }
            }
            return dentro;
        }

        private static bool SegmentosSeCortan(PuntoUV a, PuntoUV b, PuntoUV c, PuntoUV d)
        {
            // Each value is the side on which one endpoint lies relative to the other segment's
            // line.
            double d1 = Cruce(c, d, a);
            double d2 = Cruce(c, d, b);
            double d3 = Cruce(a, b, c);
            double d4 = Cruce(a, b, d);

            // Proper crossing: each segment's endpoints lie strictly on opposite sides of the
            // other's line.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0))
                && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;

            // A near-zero cross product means an endpoint is collinear; it counts when it lies
            // within the other segment's bounds, so shared vertices and T-contacts are
            // intersections.
            if (Math.Abs(d1) < 1e-14 && EnSegmento(c, d, a)) return true;
            if (Math.Abs(d2) < 1e-14 && EnSegmento(c, d, b)) return true;
            if (Math.Abs(d3) < 1e-14 && EnSegmento(a, b, c)) return true;
            if (Math.Abs(d4) < 1e-14 && EnSegmento(a, b, d)) return true;

            return false;
        }

        private static double Cruce(PuntoUV a, PuntoUV b, PuntoUV c)
        {
            // Twice the signed area of triangle abc: positive when c lies to the left of a→b,
            // negative to the right, zero when collinear.
            return (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U);
        }

        private static bool EnSegmento(PuntoUV a, PuntoUV b, PuntoUV c)
        {
            // Only a bounding-box test, which is enough because it is called only for points
            // already found collinear.
            return c.U >= Math.Min(a.U, b.U) - 1e-12 && c.U <= Math.Max(a.U, b.U) + 1e-12
                && c.V >= Math.Min(a.V, b.V) - 1e-12 && c.V <= Math.Max(a.V, b.V) + 1e-12;
        }

        private static long ClaveCelda(PuntoUV p, double paso)
        {
            // Floors by the bucket size, so negative coordinates map to negative bucket indices.
            return ClaveCelda((int)Math.Floor(p.U / paso), (int)Math.Floor(p.V / paso));
        }

        private static long ClaveCelda(int columna, int fila)
        {
            // Column goes in the high 32 bits and the row, cast to uint, in the low 32 bits, so a
            // negative row does not sign-extend over the column.
            return ((long)columna << 32) ^ (uint)fila;
        }

        /// <summary>Caja envolvente de un polígono (U mínima, U máxima, V mínima, V máxima).</summary>
        public static void GetBounds(IReadOnlyList<PuntoUV> puntos, out double uMin, out double uMax, out double vMin, out double vMax)
        {
            // An empty list leaves the sentinels: minima at MaxValue and maxima at MinValue.
            uMin = vMin = double.MaxValue;
            uMax = vMax = double.MinValue;
            foreach (var p in puntos)
            {
                if (p.U < uMin) uMin = p.U;
                if (p.U > uMax) uMax = p.U;
                if (p.V < vMin) vMin = p.V;
                if (p.V > vMax) vMax = p.V;
            }
        }

        // ---------- desvanecido ----------

        /// <summary>
        /// Factor de escala: la envolvente atenúa hacia el origen elegido y el patrón de
        /// ondas/ruido/imagen modula la textura. Sin desvanecido, 1.
        /// </summary>
        public static double FadeFactor(PatronMuroConfig config, double u, double v,
            double margen, double anchoUtil, double altoUtil)
        {
            // With fading off every cell keeps full size and full depth.
            if (!config.Desvanecer) return 1.0;

            // Positions are normalised to 0–1 over the usable area and clamped, so jittered sites
            // outside it behave like edge sites.
            double uNorm = Limitar((u - margen) / anchoUtil, 0, 1);
            double vNorm = Limitar((v - margen) / altoUtil, 0, 1);
            // vInv is 0 at the highest V, so the upper-edge origins measure from the top of the
            // wall.
            double vInv = 1.0 - vNorm;
            double radianes = config.AnguloGrados * Math.PI / 180.0;

            double envolvente;
            switch (config.Origen)
            {
                case OrigenDesvanecido.SupIzquierda:
                    // Corner distance is divided by √2, the farthest any point of the unit square
                    // lies from a corner, keeping the envelope within 0–1.
                    envolvente = Distancia(uNorm, vInv, 0, 0) / 1.41421356;
                    break;
                case OrigenDesvanecido.SupDerecha:
                    envolvente = Distancia(uNorm, vInv, 1, 0) / 1.41421356;
                    break;
                case OrigenDesvanecido.CentroSuperior:
                    // Top-centre distance is divided by the farthest point from (0.5, 0), the
                    // bottom corners at about 1.118.
                    envolvente = Distancia(uNorm, vInv, 0.5, 0) / 1.11803399;
                    break;
                case OrigenDesvanecido.CentroDerecha:
                    envolvente = Distancia(uNorm, vInv, 1, 0.5) / 1.11803399;
                    break;
                case OrigenDesvanecido.Linea:
                    // Linear ramp along the direction of AnguloGrados, centred on 0.5; at 0° it
                    // equals uNorm, so cells shrink from left to right.
                    envolvente = 0.5 + (uNorm - 0.5) * Math.Cos(radianes) + (vInv - 0.5) * Math.Sin(radianes);
                    break;
                case OrigenDesvanecido.Centro:
                    // Distance from the centre divided by the half-diagonal, so the corners reach
                    // 1.
                    envolvente = Distancia(uNorm, vNorm, 0.5, 0.5) / 0.70710678;
                    break;
                case OrigenDesvanecido.Inferior:
                    // Cells are full size at the lowest V and shrink upward.
                    envolvente = vNorm;
                    break;
                case OrigenDesvanecido.Ruido:
                    // About four noise cells across the width; V is scaled by the height-to-width
                    // ratio so noise cells stay square on the wall, and the angle shifts the
                    // sampling point.
                    double desplaza = config.AnguloGrados / 36.0;
                    double aspecto = anchoUtil > 1e-9 ? (altoUtil / anchoUtil) : 1.0;
                    envolvente = SmoothNoise(uNorm * 4.0 + desplaza, vNorm * 4.0 * aspecto + desplaza * 0.37, config.Semilla);
                    break;
                case OrigenDesvanecido.Bandas:
                    double proyectado = uNorm * Math.Cos(radianes) + vNorm * Math.Sin(radianes);
                    // Cosine bands along the direction of AnguloGrados; the envelope swings
                    // between 0 and 1.
                    envolvente = 0.5 + 0.5 * Math.Cos(18.84955592153876 * proyectado);
                    break;
                case OrigenDesvanecido.Imagen:
                    // Without an image the envelope is 0, so every cell keeps factor 1.
                    envolvente = config.Imagen == null ? 0.0 : config.Imagen.Muestrear(uNorm, vNorm);
                    break;
                default:
                    // Distance from a sine curve that runs along the width at mid-height with
                    // amplitude 0.32, its phase set by the angle; the result is clamped below.
                    double curva = 0.5 + 0.32 * Math.Sin(2.0 * Math.PI * uNorm + radianes);
                    envolvente = Math.Abs(vInv - curva) / 0.62;
                    break;
            }

            // The envelope is clamped, optionally inverted, then scaled by intensity: intensity
            // 0.7 at envelope 0.5 gives factor 0.65. Full intensity at envelope 1 gives factor 0,
            // which the callers discard.
            envolvente = Limitar(envolvente, 0, 1);
            if (config.Invertir) envolvente = 1.0 - envolvente;
            double factor = Limitar(1.0 - Limitar(config.Intensidad, 0, 1.0) * envolvente, 0, 1);
            return factor;
        }

        /// <summary>Ruido de valor con interpolación suavizada.</summary>
        public static double SmoothNoise(double u, double v, int semilla)
        {
            // Value noise: the four lattice corners around the point get hashed values in 0–1,
            // blended with the smoothstep 3t² − 2t³ so the result is continuous across cell
            // borders.
            int celdaU = (int)Math.Floor(u);
            int celdaV = (int)Math.Floor(v);
            double tU = u - celdaU;
            double tV = v - celdaV;
            double suavU = tU * tU * (3.0 - 2.0 * tU);
            double suavV = tV * tV * (3.0 - 2.0 * tV);

            double n00 = HashNodo(celdaU, celdaV, semilla);
            double n10 = HashNodo(celdaU + 1, celdaV, semilla);
            double n01 = HashNodo(celdaU, celdaV + 1, semilla);
            double n11 = HashNodo(celdaU + 1, celdaV + 1, semilla);

            double inferior = n00 + (n10 - n00) * suavU;
            double superior = n01 + (n11 - n01) * suavU;
            return inferior + (superior - inferior) * suavV;
        }

        private static double HashNodo(int x, int y, int semilla)
        {
            // Coordinates and seed are mixed with multiplies and xor-shifts; the low 24 bits are
            // divided by their maximum, giving a value in 0–1 that is always the same for the same
            // node and seed.
            uint h = (uint)(x * 374761393 + y * 668265263 + semilla * 1274126177);
            h = (h ^ (h >> 13)) * 1274126177u;
            h = h ^ (h >> 16);
            return (h & 0xFFFFFF) / 16777215.0;
        }

        // ---------- perfiles ----------

        /// <summary>
        /// Figura del módulo centrada en (ownerU, ownerV) con tamaño (semiU,semiV) y giro <paramref name="theta"/>.
        /// </summary>
        public static List<PuntoUV> BuildShape(TipoPatron tipo, double semiU, double semiV,
            double theta, double ownerU, double ownerV)
        {
            var puntos = new List<PuntoUV>();
            // Circle vertices come about one per 1.2 cm of circumference, clamped to 12–36: a 0.08
            // m radius gives 41.9, so 36, and a 0.02 m radius gives 10, raised to 12.
            int numCirculo = Math.Max(12, Math.Min(36, (int)Math.Round(2 * Math.PI * Math.Max(semiU, semiV) / 0.012)));
            // Flower and quatrefoil sample counts are multiples of 12 from 48 to 144, about one
            // per 8 mm: a 0.08 m radius gives ceil(5.24) = 6, so 72 points.
            int pasoRecorteCurvo = 12 * Math.Max(4, Math.Min(12, (int)Math.Ceiling((2 * Math.PI * Math.Max(semiU, semiV)) / 0.008 / 12.0)));

            // Shapes are drawn in unit space, roughly −1 to 1 on each axis, and scaled to the
            // cell's half-sizes afterwards.
            switch (tipo)
            {
                case TipoPatron.Rectangulo:
                    puntos.Add(new PuntoUV(-1, -1));
                    puntos.Add(new PuntoUV(1, -1));
                    puntos.Add(new PuntoUV(1, 1));
                    puntos.Add(new PuntoUV(-1, 1));
                    break;
                case TipoPatron.Hexagono:
                    AnadirPolígonoRegular(puntos, 6, 1.0, Math.PI / 2.0);
                    break;
                case TipoPatron.Circulo:
                    AnadirPolígonoRegular(puntos, numCirculo, 1.0, 0.0);
                    break;
                case TipoPatron.Triangulo:
                    AnadirPolígonoRegular(puntos, 3, 1.0, Math.PI / 2.0);
                    break;
                case TipoPatron.Paralelogramo:
                    // The parallelogram reaches ±1.45 in U, so it extends past the nominal
                    // half-size.
                    puntos.Add(new PuntoUV(-1.45, -1));
                    puntos.Add(new PuntoUV(0.55, -1));
                    puntos.Add(new PuntoUV(1.45, 1));
                    puntos.Add(new PuntoUV(-0.55, 1));
                    break;
                case TipoPatron.RectanguloRedondeado:
                    AnadirRectanguloRedondeado(puntos, 1.0, 0.38);
                    break;
                case TipoPatron.RomboRedondeado:
                    AnadirSuperelipse(puntos, 1.0, 1.45);
                    break;
                case TipoPatron.Estrella:
                    AnadirEstrella(puntos, 12, 1.0, 0.46);
                    break;
                case TipoPatron.Rombo:
                    puntos.Add(new PuntoUV(0, -1));
                    puntos.Add(new PuntoUV(1, 0));
                    puntos.Add(new PuntoUV(0, 1));
                    puntos.Add(new PuntoUV(-1, 0));
                    break;
                case TipoPatron.Octogono:
                    AnadirPolígonoRegular(puntos, 8, 1.0, Math.PI / 8.0);
                    break;
                case TipoPatron.Cruz:
                    double anchoBrazo = 0.36;
                    foreach (var (px, py) in new[] {
                        (-anchoBrazo, -1.0), (anchoBrazo, -1.0), (anchoBrazo, -anchoBrazo), (1.0, -anchoBrazo),
                        (1.0, anchoBrazo), (anchoBrazo, anchoBrazo), (anchoBrazo, 1.0), (-anchoBrazo, 1.0),
                        (-anchoBrazo, anchoBrazo), (-1.0, anchoBrazo), (-1.0, -anchoBrazo), (-anchoBrazo, -anchoBrazo) })
                    {
                        puntos.Add(new PuntoUV(px, py));
                    }
                    break;
                case TipoPatron.Capsula:
                    // Laterales rectos y cabezas semicirculares.
                    AnadirArco3(puntos, 0, -0.5, 0.5, Math.PI, 2 * Math.PI, 8);
                    AnadirArco3(puntos, 0, 0.5, 0.5, 0, Math.PI, 8);
                    break;
                case TipoPatron.Lente:
                    double semiLente = 1.1164516129032258;
                    // The right arc runs from V = −1 to 1 in 13 points, shifted so its widest
                    // point sits at U = 0.62; the left side mirrors the inner 11 points, so the
                    // tips are not duplicated.
                    for (int i = 0; i <= 12; i++)
                    {
                        double y = -1.0 + 2.0 * i / 12.0;
                        double radio = Math.Sqrt(Math.Max(0, semiLente * semiLente - y * y));
                        puntos.Add(new PuntoUV(radio - (semiLente - 0.62), y));
                    }
                    for (int i = 11; i >= 1; i--)
                    {
                        double y = -1.0 + 2.0 * i / 12.0;
                        double radio = Math.Sqrt(Math.Max(0, semiLente * semiLente - y * y));
                        puntos.Add(new PuntoUV(-(radio - (semiLente - 0.62)), y));
                    }
                    break;
                case TipoPatron.Gota:
                    // 28 samples of a parametric curve; the first sample, at (0, 1), is the
                    // pointed tip.
                    for (int i = 0; i < 28; i++)
                    {
                        double epsilon = 2.0 * Math.PI * i / 28.0;
                        puntos.Add(new PuntoUV(
                            1.3 * Math.Sin(epsilon) * Math.Sin(epsilon / 2.0),
                            Math.Cos(epsilon)));
                    }
                    break;
                case TipoPatron.Escama:
                    // Flat top at V = 0.75, then a half-ellipse below it that reaches V = −0.75.
                    puntos.Add(new PuntoUV(1, 0.75));
                    puntos.Add(new PuntoUV(-1, 0.75));
                    // Semielipse inferior
                    for (int i = 1; i < 14; i++)
                    {
                        double angulo = Math.PI + Math.PI * i / 14.0;
                        puntos.Add(new PuntoUV(Math.Cos(angulo), 0.75 + 1.5 * Math.Sin(angulo)));
                    }
                    break;
                case TipoPatron.Chevron:
                    double bajadaChevron = 0.55;
                    // The six-point V is shifted down by 0.225, so it is centred vertically in the
                    // unit box.
                    double desplazamientoChevron = (1.0 - bajadaChevron) / 2.0;
                    foreach (var (px, py) in new[] {
                        (-1.0, 1.0 - bajadaChevron), (0.0, -bajadaChevron), (1.0, 1.0 - bajadaChevron),
                        (1.0, 1.0), (0.0, 0.0), (-1.0, 1.0) })
                    {
                        puntos.Add(new PuntoUV(px, py - desplazamientoChevron));
                    }
                    break;
                case TipoPatron.Flor:
                    for (int i = 0; i < pasoRecorteCurvo; i++)
                    {
                        double epsilon = 2.0 * Math.PI * i / pasoRecorteCurvo;
                        double radio = 0.62 + 0.38 * Math.Cos(6.0 * epsilon);
                        puntos.Add(new PuntoUV(radio * Math.Cos(epsilon), radio * Math.Sin(epsilon)));
                    }
                    break;
                case TipoPatron.EstrellaOcho:
                    AnadirEstrella(puntos, 8, 1.0, 0.765);
                    break;
                case TipoPatron.Arco:
                    // Arco: semicírculo + lados rectos
                    puntos.Add(new PuntoUV(-1, -1));
                    puntos.Add(new PuntoUV(1, -1));
                    AnadirArco3(puntos, 0, 0, 1, 0, Math.PI, 12);
                    break;
                case TipoPatron.Cuadrifolio:
                    for (int i = 0; i < pasoRecorteCurvo; i++)
                    {
                        double epsilon = 2.0 * Math.PI * i / pasoRecorteCurvo;
                        double radio = 0.7 + 0.3 * Math.Cos(4.0 * epsilon);
                        puntos.Add(new PuntoUV(radio * Math.Cos(epsilon), radio * Math.Sin(epsilon)));
                    }
                    break;
                case TipoPatron.Trapecio:
                    puntos.Add(new PuntoUV(-1, -1));
                    puntos.Add(new PuntoUV(1, -1));
                    puntos.Add(new PuntoUV(0.55, 1));
                    puntos.Add(new PuntoUV(-0.55, 1));
                    break;
                case TipoPatron.MediaLuna:
                    // Arco exterior de radio 1 y arco interior de radio 0,85 desplazado 0,45
                    double dExt = 0.5333333333333335;
                    double pyExt = Math.Sqrt(Math.Max(0, 1.0 - dExt * dExt));
                    double angExt = Math.Atan2(pyExt, dExt);
                    double angInt = Math.Atan2(pyExt, dExt - 0.45);

                    // Arco exterior
                    for (int i = 0; i <= 16; i++)
                    {
                        double ang = angExt + (2 * Math.PI - 2 * angExt) * i / 16.0;
                        puntos.Add(new PuntoUV(Math.Cos(ang) + 0.23, Math.Sin(ang)));
                    }
                    // Arco interior, en sentido contrario
                    for (int i = 1; i < 12; i++)
                    {
                        double ang = 2 * Math.PI - angInt - (2 * Math.PI - 2 * angInt) * i / 12.0;
                        puntos.Add(new PuntoUV(0.45 + 0.85 * Math.Cos(ang) + 0.23, 0.85 * Math.Sin(ang)));
                    }
                    break;
                case TipoPatron.Ola:
                    // A band 0.6 thick following one sine period: 15 points along the lower edge,
                    // then 15 back along the upper edge.
                    for (int i = 0; i <= 14; i++)
                    {
                        double x = -1.0 + 2.0 * i / 14.0;
                        puntos.Add(new PuntoUV(x, 0.45 * Math.Sin(Math.PI * x) - 0.3));
                    }
                    for (int i = 14; i >= 0; i--)
                    {
                        double x = -1.0 + 2.0 * i / 14.0;
                        puntos.Add(new PuntoUV(x, 0.45 * Math.Sin(Math.PI * x) + 0.3));
                    }
                    break;
                default:
                    AnadirPolígonoRegular(puntos, 6, 1.0, Math.PI / 2.0);
                    break;
            }

            // Escala, giro y traslado del módulo
            bool[] suavesOriginales = SegmentosRedondeados(tipo, puntos.Count);
            double c = Math.Cos(theta), s = Math.Sin(theta);
            var transformados = new List<PuntoUV>(puntos.Count);
            for (int i = 0; i < puntos.Count; i++)
            {
                // Half-sizes are applied before rotation, so Proporcion stretches the shape in its
                // own frame; then the point is rotated by theta and moved to the site.
                double lu = puntos[i].U * semiU;
                double lv = puntos[i].V * semiV;
                transformados.Add(new PuntoUV(ownerU + lu * c - lv * s,
                                   ownerV + lu * s + lv * c,
                                   suavesOriginales != null && suavesOriginales[i]));
            }

            return transformados;
        }

        private static bool[] SegmentosRedondeados(TipoPatron tipo, int totalPuntos)
        {
            int[] indices;
            switch (tipo)
            {
                case TipoPatron.Circulo:
                case TipoPatron.RomboRedondeado:
                case TipoPatron.Flor:
                case TipoPatron.Cuadrifolio:
                    // An empty index list marks every vertex as curved.
                    indices = Array.Empty<int>();
                    break;
                case TipoPatron.Capsula:
                    // Indices 0, 8, 9 and 17 are the arc ends of the capsule, where the straight
                    // sides join.
                    indices = new[] { 0, 8, 9, 17 };
                    break;
                case TipoPatron.Lente:
                    // The two lens tips, at V = −1 and V = 1.
                    indices = new[] { 0, 12 };
                    break;
                case TipoPatron.Gota:
                    indices = new[] { 0 };
                    break;
                case TipoPatron.Escama:
                    indices = new[] { 0, 1 };
                    break;
                case TipoPatron.Arco:
                    // Both bottom corners and both ends of the semicircle stay sharp.
                    indices = new[] { 0, 1, 2, totalPuntos - 1 };
                    break;
                case TipoPatron.RectanguloRedondeado:
                    // Each rounded corner has 5 points, so indices 0, 4, 5, 9, … are the ends of
                    // each quarter arc.
                    indices = new[] { 0, 4, 5, 9, 10, 14, 15, 19 };
                    break;
                case TipoPatron.MediaLuna:
                    indices = new[] { 0, 16 };
                    break;
                case TipoPatron.Ola:
                    // The ends of both edges of the wave band.
                    indices = new[] { 0, totalPuntos / 2 - 1, totalPuntos / 2, totalPuntos - 1 };
                    break;
                default:
                    return null;
            }

            var redondeados = new bool[totalPuntos];
            // Every vertex not listed counts as curved; the linear search is cheap for these short
            // index arrays.
            for (int i = 0; i < totalPuntos; i++) redondeados[i] = Array.IndexOf(indices, i) < 0;
            return redondeados;
        }

        /// <summary>Descarta vértices casi coincidentes y aristas demasiado cortas tras escalar.</summary>
        public static List<PuntoUV> RemoveDuplicateVertices(List<PuntoUV> puntos)
        {
            var depurados = new List<PuntoUV>(puntos.Count);
            foreach (var punto in puntos)
            {
                // A vertex within 1.5 mm of the last kept one is skipped; the input list is left
                // unchanged.
                if (depurados.Count > 0
                    && Distancia(depurados[depurados.Count - 1].U, depurados[depurados.Count - 1].V,
                        punto.U, punto.V) < LadoMinimoM) continue;
                depurados.Add(punto);
            }
            // Because the polygon closes, trailing points within 1.5 mm of the first are trimmed
            // too; at least two points always remain.
            while (depurados.Count > 2
                && Distancia(depurados[0].U, depurados[0].V,
                    depurados[depurados.Count - 1].U, depurados[depurados.Count - 1].V) < LadoMinimoM)
                depurados.RemoveAt(depurados.Count - 1);
            return depurados;
        }

        private static void AnadirPolígonoRegular(List<PuntoUV> puntos, int segmentos,
            double radio, double inicio)
        {
            for (int i = 0; i < segmentos; i++)
            {
                // Vertices go counter-clockwise from the start angle: π/2 gives a hexagon with a
                // vertex at the top, and π/8 gives an octagon with flat sides along the axes.
                double angulo = inicio + 2 * Math.PI * i / segmentos;
                puntos.Add(new PuntoUV(radio * Math.Cos(angulo), radio * Math.Sin(angulo)));
            }
        }

        private static void AnadirArco3(List<PuntoUV> puntos, double cU, double cV,
            double radio, double desde, double hasta, int pasos)
        {
            // pasos + 1 points, so both ends of the arc are included.
            for (int i = 0; i <= pasos; i++)
            {
                double t = desde + (hasta - desde) * i / pasos;
                puntos.Add(new PuntoUV(cU + radio * Math.Cos(t), cV + radio * Math.Sin(t)));
            }
        }

        private static void AnadirEstrella(List<PuntoUV> puntos, int puntas,
            double radioExt, double radioInt)
        {
            // 2 × puntas points alternating outer and inner radius, starting from an outer point
            // at the top.
            for (int i = 0; i < puntas * 2; i++)
            {
                double radio = i % 2 == 0 ? radioExt : radioInt;
                double angulo = Math.PI / 2.0 + Math.PI * i / puntas;
                puntos.Add(new PuntoUV(radio * Math.Cos(angulo), radio * Math.Sin(angulo)));
            }
        }

        private static void AnadirSuperelipse(List<PuntoUV> puntos, double referencia, double grado)
        {
            // Fórmula paramétrica: sign(t)·|t|^(2/g) · referencia
            for (int i = 0; i < 32; i++)
            {
                double angulo = 2.0 * Math.PI * i / 32.0;
                double c = Math.Cos(angulo);
                double s = Math.Sin(angulo);
                // With grado 1.45 the exponent is about 1.38, which pulls mid-quadrant points
                // inward (0.62 instead of 0.707 at 45°), giving a rounded rhombus; Sign(0) keeps
                // axis points on the axes.
                double x = Math.Sign(c) * Math.Pow(Math.Abs(c), 2.0 / grado) * referencia;
                double y = Math.Sign(s) * Math.Pow(Math.Abs(s), 2.0 / grado) * referencia;
                puntos.Add(new PuntoUV(x, y));
            }
        }

        private static void AnadirRectanguloRedondeado(List<PuntoUV> puntos,
            double referencia, double radioEsquina)
        {
            // The corner radius is capped at 0.9 of the half-size, so a straight stretch always
            // remains.
            if (radioEsquina > referencia * 0.9) radioEsquina = referencia * 0.9;
            double t = referencia - radioEsquina;
            var c = new[] {
                new PuntoUV(t, t), new PuntoUV(-t, t), new PuntoUV(-t, -t), new PuntoUV(t, -t)
            };
            // Four corners of 5 points each, 20 in total, each arc a quarter turn centred at ±t,
            // going counter-clockwise.
            for (int i = 0; i < 4; i++)
            {
                double seccionInicio = i * Math.PI / 2.0;
                for (int j = 0; j <= 4; j++)
                {
                    double angulo = seccionInicio + (Math.PI / 2.0) * j / 4.0;
                    puntos.Add(new PuntoUV(c[i].U + radioEsquina * Math.Cos(angulo),
                                       c[i].V + radioEsquina * Math.Sin(angulo)));
                }
            }
        }

        /// <summary>Semiplano: recorta el polígono por la bisectriz perpendicular PiPj.</summary>
        internal static List<PuntoUV> ClipByLine(List<PuntoUV> poly, PuntoUV pi, PuntoUV pj)
        {
            // Keeps the half-plane on the side of pi, one Sutherland–Hodgman pass: with pi = (0,0)
            // and pj = (2,0) the normal is (2,0), the threshold is 2, and U ≤ 1 survives.
            double nx = pj.U - pi.U;
            double ny = pj.V - pi.V;
            // Bisectriz: X·N = (|P_j|² − |P_i|²)/2
            double umbral = (pj.U * pj.U + pj.V * pj.V - (pi.U * pi.U + pi.V * pi.V)) / 2.0;

            var resultado = new List<PuntoUV>(poly.Count + 2);
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var actual = poly[i];
                var siguiente = poly[(i + 1) % n];

                double dActual = actual.U * nx + actual.V * ny - umbral;
                double dSiguiente = siguiente.U * nx + siguiente.V * ny - umbral;

                // Points exactly on the bisector count as inside.
                bool actualDentro = dActual <= 0.0;
                bool siguienteDentro = dSiguiente <= 0.0;

                if (actualDentro)
                    resultado.Add(actual);

                if (actualDentro != siguienteDentro)
                {
                    double denominador = dActual - dSiguiente;
                    // When the two distances are nearly equal, no crossing point is added.
                    if (Math.Abs(denominador) > 1e-12)
                    {
                        double t = dActual / denominador;
                        resultado.Add(new PuntoUV(
                            actual.U + (siguiente.U - actual.U) * t,
                            actual.V + (siguiente.V - actual.V) * t));
                    }
                }
            }
            return resultado;
        }

        /// <summary>Centroide de área (fórmula de shoelace).</summary>
        internal static PuntoUV Centroid(List<PuntoUV> poly)
        {
            // Signed shoelace sums; dividing by the signed area makes the result independent of
            // winding direction.
            double area = 0, cu = 0, cv = 0;
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var actual = poly[i];
                var siguiente = poly[(i + 1) % n];
                double cross = actual.U * siguiente.V - siguiente.U * actual.V;
                area += cross;
                cu += (actual.U + siguiente.U) * cross;
                cv += (actual.V + siguiente.V) * cross;
            }
            // For a zero-area polygon the plain vertex average is used instead.
            if (Math.Abs(area) < 1e-12)
            {
                double U = 0, V = 0;
                for (int i = 0; i < n; i++) { U += poly[i].U; V += poly[i].V; }
                return new PuntoUV(U / n, V / n);
            }
            area *= 0.5;
            return new PuntoUV(cu / (6.0 * area), cv / (6.0 * area));
        }

        /// <summary>Área del polígono (shoelace).</summary>
        public static double PolygonArea(IReadOnlyList<PuntoUV> poly)
        {
            double area = 0;
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % n];
                area += a.U * b.V - b.U * a.V;
            }
            // The absolute value makes the area independent of winding; a self-crossing outline
            // yields the net area of its lobes.
            return Math.Abs(area) * 0.5;
        }

        /// <summary>Comprueba que no se corten aristas no adyacentes.</summary>
        public static bool IsSimple(IReadOnlyList<PuntoUV> poly)
        {
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    // Adjacent edges share a vertex, which the touching test would report as a
                    // crossing, so they are skipped, including the wrap-around pair.
                    if (j == i + 1 || (i == 0 && j == n - 1)) continue;
                    if (SegmentosSeCortan(poly[i], poly[(i + 1) % n], poly[j], poly[(j + 1) % n]))
                        return false;
                }
            }
            return true;
        }

        private static double Distancia(double u1, double v1, double u2, double v2)
        {
            double du = u1 - u2;
            double dv = v1 - v2;
            return Math.Sqrt(du * du + dv * dv);
        }

        private static double Limitar(double valor, double min, double max)
        {
            // NaN fails both comparisons and passes through unchanged.
            return valor < min ? min : (valor > max ? max : valor);
        }

        // ---------- tipos auxiliares ----------

        private readonly struct PatternSite
        {
            /// <summary>
            /// A site position in wall coordinates plus an extra rotation in radians added to the
            /// cell's base angle.
            /// </summary>
            public PatternSite(double u, double v, double giro)
            {
                U = u;
                V = v;
                Giro = giro;
            }

            public double U { get; }
            public double V { get; }
            public double Giro { get; }
        }

        private readonly struct PatternZone
        {
            public PatternZone(double u0, double v0, double ancho, double alto)
            {
                U0 = u0;
                V0 = v0;
                Ancho = ancho;
                Alto = alto;
            }

            public double U0 { get; }
            public double V0 { get; }
            public double Ancho { get; }
            public double Alto { get; }

            public bool Contains(double u, double v)
            {
                // A 1e-9 tolerance keeps sites computed exactly on the zone edge.
                return u >= U0 - 1e-9 && u <= U0 + Ancho + 1e-9 && v >= V0 - 1e-9 && v <= V0 + Alto + 1e-9;
            }
        }

        /// <summary>
        /// Mutable cache for a cell during separation; after Celda is replaced, Refresh must be
        /// called so the box, centroid and Radio match it.
        /// </summary>
        private sealed class CellBounds
        {
            public CeldaPatron Celda;
            public double U0;
            public double U1;
            public double V0;
            public double V1;
            public double Radio;
            public PuntoUV Centro;

            public CellBounds(CeldaPatron celda)
            {
                Celda = celda;
                Refresh();
            }

            public void Refresh()
            {
                GetBounds(Celda.Puntos, out U0, out U1, out V0, out V1);
                Centro = Centroid(new List<PuntoUV>(Celda.Puntos));
                // Radio is half the smaller box side, never below 1e-6, and serves both for
                // inflation and for the minimum-size test.
                Radio = Math.Max(1e-6, Math.Min(U1 - U0, V1 - V0) / 2.0);
            }
        }
    }
}
