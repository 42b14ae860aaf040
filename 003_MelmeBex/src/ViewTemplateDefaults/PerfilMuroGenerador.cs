/*
 * Lays out wall fins in metres with no Revit types involved. BuildPreview turns the centimetre
 * config into metres and asks CalcularCentros for the fin centres along the step axis. For each
 * centre it evaluates the profile curves at a normalised position t, then cuts the ideal fin span
 * around openings with SubtractHoles and trims it to an irregular outline through ClipToContour
 * and Aislas. Each surviving piece becomes one AletaPerfil in the returned PerfilMuroPreview.
 * ArcHeight, FinAngleAt and SampleSteps help read a fin's angle along its length, and all members
 * are static with no shared state.
 */
using System;
using System.Collections.Generic;
using MelmeBex.Models.MuroCara;
using MelmeBex.Models.PerfilMuro;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Generador PURO del perfil (aletas del muro). Cero dependencias de Revit: se
    /// alimenta con el tamaño bruto del muro y entrega geometría UV/2D.
    /// </summary>
    public static class WallFinLayout
    {
        /// <summary>Número máximo de aletas por muro.</summary>
        public const int LimiteAletas = 1200;
        /// <summary>Altura mínima de una aleta · 5 cm.</summary>
        const double AlturaMinimaM = 0.05;
        /// <summary>Largo mínimo de una banda entre huecos · 8 cm para no generar aletas microscópicas.</summary>
        const double TramoMinimoM = 0.08;

        /// <summary>Atajo compatible: preview generado sin huecos ni contorno.</summary>
        public static PerfilMuroPreview BuildPreview(PerfilMuroConfig config, double anchoM, double altoM)
            => BuildPreview(config, anchoM, altoM, new List<HuecoPlano>());

        /// <summary>
        /// Atajo compatible: preview generado solo con huecos, sin contorno no rectangular.
        /// </summary>
        public static PerfilMuroPreview BuildPreview(PerfilMuroConfig config, double anchoM, double altoM, IList<HuecoPlano> huecos)
            => BuildPreview(config, anchoM, altoM, huecos, null);

        /// <summary>
        /// Calcula aletas respetando huecos y, si el <paramref name="contorno"/> es no
        /// rectangular, recortándolas a la cara real.
        /// </summary>
        public static PerfilMuroPreview BuildPreview(PerfilMuroConfig config, double anchoM, double altoM,
            IList<HuecoPlano> huecos, ContornoCara contorno)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            // Un contorno rectangular exacto no aporta nada y desactiva toda clasificación.
            if (contorno != null && contorno.EsRectangulo(anchoM, altoM, 0.005)) contorno = null;
            // A null openings list is treated as empty so the Count checks below never see null.
            if (huecos == null) huecos = new List<HuecoPlano>();
            var horizontal = config.Horizontal;
            // En Horizontal la aleta corre a lo ancho y el paso avanza en altura.
            double tamUV = horizontal ? anchoM : altoM;   // a lo largo de la aleta
            double mar = horizontal ? altoM : anchoM;     // tamaño del muro a lo largo del paso
            // Centimetres become metres; width and depth have a 5 mm floor while separation and
            // margin only have a floor of zero, so AnchoCm 4 gives 0.04 m.
            var ancho = Math.Max(0.005, config.AnchoCm / 100.0);
            var separacion = Math.Max(0.0, config.SeparacionCm / 100.0);
            var fondo = Math.Max(0.005, config.FondoCm / 100.0);
            var margen = Math.Max(0.0, config.MargenCm / 100.0);
            // The maximum height is kept between 5 cm and the wall's size along the fin, so a
            // vertical layout with AlturaMaxCm 500 on a 3 m tall wall gets 3.0.
            var altoMax = Math.Min(Math.Max(AlturaMinimaM, config.AlturaMaxCm / 100.0), tamUV);

            var r = new PerfilMuroPreview
            {
                AnchoM = anchoM,
                AltoM = altoM,
                MargenM = margen,
                PasoM = ancho + separacion,
                AlturaMaximaM = altoMax,
                Horizontal = horizontal,
                Contorno = contorno,
            };

            // Openings are copied to the preview and used for cutting only when SaltarHuecos is
            // set and the list is non-empty; null entries are skipped.
            bool clipHuecos = config.SaltarHuecos && huecos.Count > 0;
            if (clipHuecos)
                foreach (var hu in huecos)
                    if (hu != null) r.Huecos.Add(hu);   // coordenadas UV + altura, para el preview

            double trav = mar - 2 * margen;   // a lo largo del paso, descontando márgenes
            // When the usable span can't hold even one fin width, the preview is returned with no
            // fins; the PasoM check stops a near-zero step from reaching CalcularCentros.
            if (trav < ancho || r.PasoM <= 1e-6) return r;   // preview sin aletas

            bool truncado;
            // The centres are absolute positions along the step axis, margin included, and
            // truncado reports the 1200-fin cap.
            var centros = CalcularCentros(config, margen, trav, ancho, separacion, out truncado);
            r.Truncado = truncado;
            if (centros.Count == 0) return r;

            // Perfilado por canales independientes: cada curva se evalúa con la posición
            // normalizada `t` de la aleta a lo largo del muro; una curva inactiva deja el
            // valor base.
            var cAltura = config.Curva(CanalPerfil.Altura);
            var cRotacion = config.Curva(CanalPerfil.Rotacion);    // grados
            var cTorsion = config.Curva(CanalPerfil.Torsion);      // grados/aleta
            var cEscala = config.Curva(CanalPerfil.Escala);

            double tPrimero = centros[0];
            double tUltimo = centros[centros.Count - 1];

            foreach (var centro in centros)
            {
                // `t` · parámetro 0-1 para la curva, anclado al muro aunque cada aleta se acote a su propio hueco.
                double t = centros.Count == 1 || tUltimo - tPrimero < 1e-9 ? 0.5 : (centro - tPrimero) / (tUltimo - tPrimero);
                if (config.Invertir) t = 1.0 - t;

                // The height curve's value is compared directly with metres and clamped to the
                // range 5 cm to altoMax.
                var altoIdeal = cAltura.Activa ? cAltura.Evaluar(t) : altoMax;
                if (altoIdeal > altoMax) altoIdeal = altoMax;
                if (altoIdeal < AlturaMinimaM) altoIdeal = AlturaMinimaM;
                // The scale factor reuses the 0.05 constant as its floor and multiplies both the
                // fin width and its depth below.
                var escala = cEscala.Activa ? cEscala.Evaluar(t) : 1.0;
                if (escala < AlturaMinimaM) escala = AlturaMinimaM;
                var anchoVariado = ancho * escala;
                var rotacion = cRotacion.Activa ? cRotacion.Evaluar(t) : 0.0;
                var torsion = cTorsion.Activa ? cTorsion.Evaluar(t) : 0.0;
                double inicioIdeal;
                // The anchor sets where the ideal span starts along the fin, so with tamUV 3 and
                // height 1, Fin starts at 2, Centro at 1 and any other value at 0.
                switch (config.Anclaje)
                {
                    case AnclajePerfil.Fin: inicioIdeal = tamUV - altoIdeal; break;
                    case AnclajePerfil.Centro: inicioIdeal = (tamUV - altoIdeal) / 2.0; break;
                    default: inicioIdeal = 0.0; break;
                }

                // Every branch yields a list of [start, end] pairs along the fin; an empty list
                // means the fin disappears entirely.
                var tramos = clipHuecos ? SubtractHoles(centro, anchoVariado, inicioIdeal, inicioIdeal + altoIdeal, huecos, horizontal)
                                        : TramosLibres(inicioIdeal, inicioIdeal + altoIdeal);
                if (contorno != null) tramos = ClipToContour(tramos, contorno, centro, anchoVariado, horizontal);

                // A fin counts as cut once, however many pieces it yields, when it was split,
                // removed, or shortened by more than 1e-6 at either end.
                if (tramos.Count != 1 || tramos[0][0] > inicioIdeal + 1e-6 || tramos[0][1] < inicioIdeal + altoIdeal - 1e-6) r.AletasCortadas++;

                foreach (var tr in tramos)
                {
                    // All pieces of one fin share PosM, Thickness (t) and the ideal InicioTotalM/LargoTotalM,
                    // so FinAngleAt follows the same arc on a cut fin as on a whole one.
                    r.Aletas.Add(new AletaPerfil
                    {
                        Horizontal = horizontal,
                        PosM = centro,
                        InicioM = tr[0],
                        LargoM = tr[1] - tr[0],
                        InicioTotalM = inicioIdeal,
                        LargoTotalM = altoIdeal,
                        AnchoM = anchoVariado,
                        FondoM = fondo * escala,
                        RotacionGrados = rotacion,
                        TorsionGrados = torsion,
                        Escala = escala,
                        Thickness = t,
                    });
                }
            }
            return r;
        }

        /// <summary>
        /// Centros (en el eje del muro) de las aletas. Plano: paso uniforme centrado.
        /// Perfilado por separación: la curva añade separación extra entre aletas y el
        /// conjunto se centra en el vano útil. Se limita a <see cref="LimiteAletas"/> piezas
        /// y se informa con <paramref name="truncado"/>.
        /// </summary>
        static List<double> CalcularCentros(PerfilMuroConfig c, double margen, double trav, double ancho, double separacion, out bool truncado)
        {
            truncado = false;
            var r = new List<double>();
            var cSep = c.Curva(CanalPerfil.Separacion);

            if (!cSep.Activa)
            {
                double paso = ancho + separacion;
                // Counts how many widths fit with full steps between them, so trav 1.0, width 0.1
                // and separation 0.2 (step 0.3) gives floor(0.9/0.3)+1 = 4; the 1e-9 keeps a fin
                // that a rounding error would put just under 3.
                int n = (int)Math.Floor((trav - ancho) / paso + 1e-9) + 1;
                if (n < 1) n = 1;
                if (n > LimiteAletas) { n = LimiteAletas; truncado = true; }
                double ultimo = (n - 1) * paso + ancho;
                // The occupied span (n-1)·step+width is centred in the usable span, so in the
                // example above, with a 0.2 margin, it fills 1.0 exactly and the first centre is
                // 0.2+0+0.05 = 0.25.
                double tPrimero = margen + (trav - ultimo) / 2.0 + ancho / 2.0;
                for (int i = 0; i < n; i++) r.Add(tPrimero + i * paso);
                return r;
            }

            // Separación por tramo: las aletas se distribuyen centradas en el vano útil.
            double desde = margen + ancho / 2.0;
            // The first and last admissible centres keep a full fin width inside the margins.
            double hasta = margen + trav - ancho / 2.0;
            double t = desde;
            while (t <= hasta + 1e-9)
            {
                if (r.Count >= LimiteAletas) { truncado = true; break; }
                r.Add(t);
                // u is the centre's position across the usable span, with 0.5 when that span is
                // degenerate, and it is mirrored with Invertir as in BuildPreview.
                double u = trav > 1e-9 ? (t - margen) / trav : 0.5;
                if (c.Invertir) u = 1.0 - u;
                // The curve gives extra spacing in centimetres; negative values are clamped, so
                // the step is never smaller than one fin width.
                var extraM = Math.Max(0.0, cSep.Evaluar(u)) / 100.0;
                t += ancho + extraM;
            }
            if (r.Count > 0)
            {
                // All centres shift by half of the gap left after the last one, so with hasta 1.0
                // and a last centre at 0.9 every fin moves by 0.05 and the group is centred.
                double rem = hasta - r[r.Count - 1];
                for (int i = 0; i < r.Count; i++) r[i] += rem / 2.0;
            }
            return r;
        }

        /// <summary>
        /// Intervalos de la banda <paramref name="desde"/>..<paramref name="hasta"/> no
        /// tapados por ningún hueco que cruce la franja de ancho <paramref name="mView"/>
        /// alrededor de <paramref name="centro"/>; solo se conservan tramos de al menos 8 cm.
        /// Sin huecos, un único intervalo completo.
        /// </summary>
        public static List<double[]> SubtractHoles(double centro, double mView, double desde, double hasta, IList<HuecoPlano> huecos, bool horizontal)
        {
            // The strip is the fin's own width across the step axis; openings outside it don't
            // affect this fin.
            double centroIni = centro - mView / 2.0;
            double centroFin = centro + mView / 2.0;
            var raw = new List<double[]>();
            foreach (var h in huecos)
            {
                if (h == null) continue;
                // El hueco cruza la franja de la aleta si se solapan en el eje del paso.
                double hIni = horizontal ? h.Z0M : h.U0M;
                double hFin = horizontal ? h.Z1M : h.U1M;
                // Openings that only touch the strip edge are ignored.
                if (hFin <= centroIni || hIni >= centroFin) continue;
                // Vano que debe evitar, recortado a la banda.
                double evitarIni = Math.Max(desde, horizontal ? h.U0M : h.Z0M);
                double evitarFin = Math.Min(hasta, horizontal ? h.U1M : h.Z1M);
                if (evitarFin <= evitarIni) continue;
                raw.Add(new[] { evitarIni, evitarFin });
            }
            if (raw.Count == 0) return TramosLibres(desde, hasta);
            // Fusionar vanos que se solapen.
            raw.Sort((a, b) => a[0].CompareTo(b[0]));
            var merged = new List<double[]>();
            foreach (var v in raw)
            {
                // Spans that overlap or touch within 1e-9 are joined, so [1,2] and [1.5,3] become
                // [1,3].
                if (merged.Count > 0 && v[0] <= merged[merged.Count - 1][1] + 1e-9)
                {
                    if (v[1] > merged[merged.Count - 1][1]) merged[merged.Count - 1][1] = v[1];
                }
                else merged.Add(new[] { v[0], v[1] });
            }
            // Intervalos libres, conservando solo los no minúsculos.
            var libres = new List<double[]>();
            double cursor = desde;
            foreach (var m in merged)
            {
                // Gaps under 8 cm are dropped, and the Max stops the cursor from moving back; a
                // band 0..3 with an opening at [1,2] leaves [0,1] and [2,3].
                if (m[0] - cursor >= TramoMinimoM) libres.Add(new[] { cursor, m[0] });
                cursor = Math.Max(cursor, m[1]);
            }
            // A band fully covered by openings returns an empty list, so that fin adds no pieces.
            if (hasta - cursor >= TramoMinimoM) libres.Add(new[] { cursor, hasta });
            return libres;
        }

        /// <summary>
        /// A single full interval is used when no opening applies.
        /// </summary>
        static List<double[]> TramosLibres(double desde, double hasta)
        {
            var r = new List<double[]>();
            r.Add(new[] { desde, hasta });
            return r;
        }

        /// <summary>
        /// Recorta los tramos al contorno de la cara: se intersectan los tramos del contorno
        /// en el centro <paramref name="cruce"/> y en ambos bordes de la aleta
        /// (cruce ± <paramref name="mView"/>/2), y se descartan los tramos menores de 8 cm.
        /// </summary>
        public static List<double[]> ClipToContour(List<double[]> tramos, ContornoCara contorno, double cruce, double mView, bool horizontal)
        {
            // The outline's intervals are read at the fin centre and at both edges, each edge
            // moved 1e-6 inward; intersecting the three keeps only what lies inside the outline on
            // all three lines.
            bool eje = !horizontal;
            var planos = contorno.Tramos(eje, cruce);
            foreach (double s in new[] { cruce - mView / 2.0 + 1e-6, cruce + mView / 2.0 - 1e-6 })
                planos = Aislas(planos, contorno.Tramos(eje, s));
            return Aislas(tramos, planos).FindAll(t => t[1] - t[0] >= TramoMinimoM);
        }

        /// <summary>Por cada tramo, subtramos de la partición <paramref name="planos"/>.</summary>
        static List<double[]> Aislas(List<double[]> tramos, List<double[]> planos)
        {
            var r = new List<double[]>();
            foreach (var t in tramos)
                foreach (var p in planos)
                {
                    // Every piece is intersected with every interval, and results thinner than
                    // 1e-9 are dropped before sorting by start.
                    var a = Math.Max(t[0], p[0]);
                    var b = Math.Min(t[1], p[1]);
                    if (b - a > 1e-9) r.Add(new[] { a, b });
                }
            r.Sort((x, y) => x[0].CompareTo(y[0]));
            return r;
        }

        /// <summary>
        /// Ley de perfilado seno de media onda: 0 en ambos extremos y
        /// <paramref name="amplitudM"/> en el centro.
        /// </summary>
        public static double ArcHeight(double amplitudM, double posM, double anchoM)
        {
            // A zero or negative length returns 0, so there is no division by zero.
            if (anchoM <= 1e-9) return 0;
            // The position is clamped to 0..1, so the value is 0 at and beyond both ends;
            // amplitude 2 at position 0.25 of 1 gives 2·sin(π/4) ≈ 1.414.
            double t = posM / anchoM;
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            return amplitudM * Math.Sin(Math.PI * t);
        }

        /// <summary>
        /// Rotación en sección de una aleta en la posición <paramref name="posM"/>: base
        /// constante más seno de media onda sobre la extensión propia de la aleta, de modo
        /// que arranca y termina en la base.
        /// </summary>
        public static double FinAngleAt(AletaPerfil a, double posM)
            => a.RotacionGrados + ArcHeight(a.TorsionGrados, posM - a.InicioTotalM, a.LargoTotalM);

        /// <summary>
        /// Secuencia uniforme t=i/n con i=0..n: n=1 si |<paramref name="valor"/>| &lt; 0.5,
        /// si no, al menos 2 tramos.
        /// </summary>
        public static List<double> SampleSteps(double valor, int muestras)
        {
            var r = new List<double>();
            // A value below 0.5 in magnitude needs only its two ends, so 0.3 gives [0, 1], while
            // 10 with muestras 1 still gives [0, 0.5, 1].
            int n = Math.Abs(valor) < 0.5 ? 1 : Math.Max(2, muestras);
            for (int i = 0; i <= n; i++) r.Add((double)i / n);
            return r;
        }
    }

    /// <summary>
    /// A plain data holder whose text members default to empty rather than null.
    /// </summary>
    public sealed class ExtrusionResult
    {
        public bool Ok { get; set; }
        public int Celdas { get; set; }
        public int Extrusiones { get; set; }
        public int Omitidas { get; set; }
        public bool Reintentado { get; set; }
        public bool Reintentable { get; set; }
        public string Mensaje { get; set; } = string.Empty;
        public string Detalle { get; set; } = string.Empty;
    }
}
