/*
 * Plans the reinforcing bars of one joist of a ribbed slab from its axis stations, its supports
 * and a set of detailing rules, all in metres. Planificar runs two steps in order. Armar merges
 * the supports, picks the end and interior ones, derives the clear spans, classifies each end, and
 * lays the bottom bar plus the top bars. RecortarAlConcreto then trims every bar to the joist's
 * limits and hooks the trimmed top ends. The supports are the copies made by Fusionar, shared by
 * reference between bars and Armar's identity checks. The public static helpers compute
 * development length, lap, hook leg, temperature spacing and positions, and split long bars into
 * lapped pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Ladrillo
{
    // ====================================================================
    //  PLANIFICACIÓN DEL ACERO DE UNA VIGUETA DE ALIGERADO
    // ====================================================================

    /// <summary>
    /// Un apoyo de una vigueta sobre la losa maciza, medido sobre el eje: entre
    /// <see cref="Ini"/> y <see cref="Fin"/> hay concreto de la losa, y la barra de esa
    /// vigueta debe tocarlo (empalme en cruces de luz, anclaje al final).
    /// </summary>
    public sealed class ApoyoEnVigueta
    {
        /// <summary>Inicio del tramo de apoyo, en metros.</summary>
        public double Ini { get; set; }

        /// <summary>Fin del tramo de apoyo, en metros.</summary>
        public double Fin { get; set; }

        /// <summary>
        /// Profundidad del concreto del apoyo, en metros; limita la pata del gancho de
        /// una barra superior que se ancle en él.
        /// </summary>
        public double Profundidad { get; set; }

        /// <summary>
        /// Seno del ángulo entre la vigueta y este apoyo: 1 cuando llegan
        /// perpendiculares; menor cuando entran en diagonal. El recubrimiento medido
        /// sobre el eje de la vigueta se divide por él.
        /// </summary>
        public double Seno { get; set; } = 1.0;

        /// <summary>Centro del tramo de apoyo.</summary>
        public double Centro => (Ini + Fin) / 2.0;

        /// <summary>Ancho del tramo de apoyo.</summary>
        public double Ancho => Fin - Ini;
    }

    /// <summary>
    /// Lo que la planificacion de una vigueta necesita saber de ella: su eje, los
    /// apoyos medidos sobre él, y lo que se sabe de sus vecinas.
    /// </summary>
    public sealed class ViguetaEnLosa
    {
        /// <summary>Estación del eje donde empieza la vigueta, en metros.</summary>
        public double Ini { get; set; }

        /// <summary>Estación del eje donde termina la vigueta, en metros.</summary>
        public double Fin { get; set; }

        /// <summary>Si la vigueta sigue en otra vigueta antes de su inicio.</summary>
        public bool ContinuaAntes { get; set; }

        /// <summary>Si la vigueta sigue en otra vigueta después de su fin.</summary>
        public bool ContinuaDespues { get; set; }

        /// <summary>Luz de la vigueta vecina antes del inicio, en metros.</summary>
        public double LuzVecinaAntes { get; set; }

        /// <summary>Luz de la vigueta vecina después del fin, en metros.</summary>
        public double LuzVecinaDespues { get; set; }

        /// <summary>
        /// Seno del ángulo entre la vigueta y el borde de cada extremo; 1 = perpendicular.
        /// </summary>
        public double SenoIni { get; set; } = 1.0;
        /// <summary>
        /// Applies to the end station Fin. SenoIni and SenoFin divide the cover that sets pL and pR
        /// in Armar, the outermost points a top bar may reach when it is clipped there.
        /// </summary>
        public double SenoFin { get; set; } = 1.0;

        /// <summary>
        /// Seno de la vigueta contra la cara en <see cref="LimiteAntes"/> y
        /// <see cref="LimiteDespues"/>; con él, el recubrimiento se mide sobre el eje.
        /// </summary>
        public double SenoAlLimiteAntes { get; set; } = 1.0;
        /// <summary>
        /// Read only by RecortarAlConcreto, where the cover divided by these sines moves lim0 and
        /// lim1 inward from LimiteAntes and LimiteDespues.
        /// </summary>
        public double SenoAlLimiteDespues { get; set; } = 1.0;

        /// <summary>
        /// Estación donde la barra tiene que detenerse en su extremo inicial; null si no
        /// hay límite.
        /// </summary>
        public double? LimiteAntes { get; set; }

        /// <summary>Estación donde la barra tiene que detenerse en su extremo final.</summary>
        public double? LimiteDespues { get; set; }

        /// <summary>
        /// Profundidad disponible en cada límite para la pata del gancho de una barra
        /// superior recortada allí.
        /// </summary>
        public double FondoAlLimiteAntes { get; set; }
        /// <summary>
        /// Read only when RecortarAlConcreto trims a top bar at that limit; a depth below 8·db
        /// gives the trimmed end no hook at all.
        /// </summary>
        public double FondoAlLimiteDespues { get; set; }

        /// <summary>
        /// Apoyos en el eje, en cualquier orden. Los solapados o adosados se fusionan al
        /// planificar.
        /// </summary>
        public List<ApoyoEnVigueta> Apoyos { get; set; } = new List<ApoyoEnVigueta>();
    }

    /// <summary>
    /// Reglas de detallado con que se planifica el acero. Medidas en metros.
    /// </summary>
    public sealed class CriterioAceroAligerado
    {
        /// <summary>Division de la luz libre para los bastones extremos.</summary>
        public double DivisorExtremo { get; set; } = 4.0;

        /// <summary>División de la luz mayor adyacente para balancines y voladizos.</summary>
        public double DivisorInterior { get; set; } = 3.0;

        /// <summary>Recubrimiento libre del concreto, en metros.</summary>
        public double Recubrimiento { get; set; } = 0.020;

        /// <summary>Diámetro del acero positivo, en metros.</summary>
        public double DbPositivo { get; set; } = 0.0095;

        /// <summary>Bastones.</summary>
        public double DbBaston { get; set; } = 0.0095;

        /// <summary>Balancines y voladizos.</summary>
        public double DbBalancin { get; set; } = 0.0095;

        /// <summary>
        /// Tolerancia con que un apoyo se considera en contacto con el extremo de la
        /// vigueta o con otro apoyo.
        /// </summary>
        public double ToleranciaContacto { get; set; } = 0.03;

        /// <summary>
        /// Largo máximo que el acero positivo entra en un apoyo extremo.
        /// </summary>
        public double AnclajeMaximo { get; set; } = 0.6;

        /// <summary>
        /// Luz libre minima; por debajo de eso no se planifica acero.
        /// </summary>
        public double LuzMinima { get; set; } = 0.10;

        /// <summary>
        /// Si es <see langword="true"/>, en los extremos con continuidad va un balancín
        /// compartido con la vigueta vecina; si es <see langword="false"/>, un bastón.
        /// </summary>
        public bool NegativoContinuo { get; set; } = true;
    }

    /// <summary>
    /// Una barra ya planificada, antes de darle partición y crearla.
    /// </summary>
    public sealed class BarraAligerado
    {
        /// <summary>Tipo de barra.</summary>
        public TipoBarraAligerado Tipo { get; set; }

        /// <summary>
        /// Arranque y final de la barra, en metros de estación a lo largo de la vigueta.
        /// </summary>
        public double Ini { get; set; }
        public double Fin { get; set; }
        /// <summary>
        /// Turns zero or negative when trimming pushes Ini past Fin; RecortarAlConcreto then
        /// removes the bar, since it drops every bar of 0.05 m or less.
        /// </summary>
        public double Largo => Fin - Ini;

        /// <summary>
        /// Pata del gancho en cada punta, en metros; 0 sin gancho.
        /// </summary>
        public double GanchoIni { get; set; }
        /// <summary>
        /// Set where a bastón or cantilever anchors in a support, and overwritten by
        /// RecortarAlConcreto when it trims or re-anchors that end.
        /// </summary>
        public double GanchoFin { get; set; }

        /// <summary>Diametro de la barra, en metros; lo fijan las reglas del criterio.</summary>
        public double Diametro { get; set; }

        /// <summary>
        /// Apoyo que la barra comparte con la vigueta vecina; null si no comparte ninguno.
        /// </summary>
        public ApoyoEnVigueta ApoyoCompartido { get; set; }

        /// <summary>
        /// Every type except Positivo counts as a top bar; only top bars get a hook leg when
        /// RecortarAlConcreto trims them to a limit.
        /// </summary>
        public bool Superior => Tipo != TipoBarraAligerado.Positivo;
        /// <summary>
        /// Only the positive bar gets entries, the centres of the interior supports; the list fits
        /// the zonas argument of Empalmar.
        /// </summary>
        public List<double> ZonasDeEmpalme { get; set; } = new List<double>();
    }

    /// <summary>
    /// El acero completo de una vigueta, ya planificado.
    /// </summary>
    public sealed class PlanVigueta
    {
        /// <summary>
        /// Deferred filter over Barras: it is evaluated when enumerated, so it sees the list as it
        /// stands then, after any trimming or removal.
        /// </summary>
        public IEnumerable<BarraAligerado> De(TipoBarraAligerado tipo) => Barras.Where(b => b.Tipo == tipo);

        /// <summary>
        /// Bars in the order Armar added them; RecortarAlConcreto edits them in place and removes
        /// the short ones.
        /// </summary>
        public List<BarraAligerado> Barras { get; } = new List<BarraAligerado>();

        /// <summary>
        /// Luces libres entre apoyos: pares (Ini, Fin) en metros de eje.
        /// </summary>
        public List<(double Ini, double Fin)> Luces { get; } = new List<(double Ini, double Fin)>();

        /// <summary>
        /// Left at the enum's default when Armar returns before classifying the ends: joist too
        /// short, one support covering both ends, or no clear span.
        /// </summary>
        public ExtremoVigueta ExtremoIni { get; set; }

        public ExtremoVigueta ExtremoFin { get; set; }

        /// <summary>
        /// Vigueta sin ningun apoyo sobre la losa.
        /// </summary>
        public bool SinApoyos { get; set; }
    }

    /// <summary>
    /// Planificador del acero del aligerado: longitudes de desarrollo, traslapes,
    /// ganchos, acero de temperatura y el corte de las barras de cada vigueta.
    /// </summary>
    public static class AceroAligerado
    {
        /// <summary>
        /// Valores por defecto cuando no se dan la resistencia del concreto o la
        /// fluencia del acero (kgf/cm²).
        /// </summary>
        public const double FcPorDefecto = 210;
        public const double FyPorDefecto = 4200;

        /// <summary>Cuantía mínima del acero de temperatura.</summary>
        public const double CuantiaTemperatura = 0.0018;

        /// <summary>Separación máxima de las barras de temperatura, en metros.</summary>
        public const double SeparacionMaximaTemperatura = 0.40;

        /// <summary>
        /// Límites del divisor de la luz para el corte de bastones, balancines y voladizos.
        /// </summary>
        public const double DivisorMinimo = 2.0; 
        /// <summary>
        /// AcotarDivisor clamps into these bounds, so for a 4 m clear span a cut is never longer
        /// than 2 m nor shorter than 0.4 m.
        /// </summary>
        public const double DivisorMaximo = 10.0;

        /// <summary>
        /// Largo mínimo que un balancín o voladizo debe pasar más allá de su apoyo
        /// compartido; si pasa menos, se ancla en ese apoyo con gancho.
        /// </summary>
        public const double EntradaMinimaEnVecina = 0.15;

        /// <summary>
        /// Longitud de desarrollo: Ld = fy·ψt·db / (k·√f'c), con k = 6.6 para barras de
        /// hasta 19.5 mm y 5.3 para las mayores; mínimo 30 cm. ψt = 1.3 si quedan más de
        /// 30 cm de concreto fresco debajo de la barra.
        /// </summary>
        public static double LongitudDesarrollo(double db, double fc = FcPorDefecto,
            double fy = FyPorDefecto, double concretoDebajo = 0) {
            // A zero or negative diameter returns 0 rather than the 0.30 m floor.
            if (db <= 0) return 0;
            // Non-positive strengths fall back to the defaults, so the square root and the
            // division always get positive values.
            if (fc <= 0) fc = FcPorDefecto;
            if (fy <= 0) fy = FyPorDefecto;
            double denom = db <= 0.0195 ? 6.6 : 5.3;
            double psiT = concretoDebajo > 0.30 ? 1.3 : 1.0;
            // Example with the defaults and db = 0.0095: 4200·1.0·0.0095 / (6.6·√210 ≈ 95.64) ≈
            // 0.417 m, above the 0.30 m floor; with more than 0.30 m of concrete below, ψt raises
            // it to about 0.542 m.
            return Math.Max(fy * psiT * db / (denom * Math.Sqrt(fc)), 0.30);
        }

        /// <summary>
        /// Traslape mínimo: 1.3·Ld, no menos de 30 cm, redondeado hacia arriba a 5 cm.
        /// </summary>
        public static double Traslape(double db, double fc = FcPorDefecto,
            double fy = FyPorDefecto, double concretoDebajo = 0) {
            if (db <= 0) return 0;
            // Example: db = 0.0095 with the defaults gives 1.3·0.417 ≈ 0.542 m, which rounds up to
            // 0.55 m.
            double t = 1.3 * LongitudDesarrollo(db, fc, fy, concretoDebajo);
            return RedondearArriba(Math.Max(t, 0.30), 0.05);
        }

        /// <summary>
        /// Gancho estandar a 90°: pata de 16·db, redondeada hacia arriba a 1 cm, en metros.
        /// </summary>
        public static double PataGancho90(double db) => db <= 0 ? 0 : RedondearArriba(16 * db, 0.01);

        /// <summary>
        /// Pata del gancho que cabe en la profundidad disponible: ninguna si la
        /// profundidad es menor que 8·db; si no, la estándar acotada a la profundidad.
        /// </summary>
        public static double PataQueCabe(double db, double profundidad) {
            // For db = 0.0095 the standard leg is 16·0.0095 = 0.152, rounded up to 0.16 m.
            double pata = PataGancho90(db);
            // Here 8·db is 0.076 m: a depth of 0.05 m gives no hook, 0.12 m gives a leg cut down
            // to 0.12 m, and 0.20 m keeps the full 0.16 m.
            if (pata <= 0 || profundidad < 8 * db) return 0;
            return Math.Min(pata, profundidad);
        }

        /// <summary>
        /// Separación de las barras de temperatura: la menor entre la que da la cuantía
        /// con una barra, 5·e y el límite general; redondeada hacia abajo a 2.5 cm y no
        /// menor de 5 cm.
        /// </summary>
        public static double SeparacionTemperatura(double db, double espesorTorta,
            double cuantia = CuantiaTemperatura) {
            // Any non-positive input returns 0, and PosicionesTemperatura returns no positions for
            // a spacing of 0.
            if (db <= 0 || espesorTorta <= 0 || cuantia <= 0) return 0;
            double areaBarra = Math.PI * db * db / 4;
            // One bar per spacing must supply cuantía·e of steel area per metre of width, so the
            // spacing is the bar area over cuantía·e.
            double separacion = areaBarra / (cuantia * espesorTorta);
            // Example: db = 0.0095 and e = 0.05 give 7.09e-5 / 9e-5 ≈ 0.788 m, capped by 5·e =
            // 0.25 m (below 0.40 m) and kept at 0.25 m by the 2.5 cm rounding.
            separacion = Math.Min(separacion, Math.Min(5.0 * espesorTorta, SeparacionMaximaTemperatura));
            separacion = RedondearAbajo(separacion, 0.025);
            // The 0.05 m floor is applied last, so it wins over the ratio and both caps.
            return Math.Max(separacion, 0.05);
        }

        /// <summary>Largo de corte de un bastón: la luz libre entre el divisor acotado.</summary>
        public static double CorteDeBaston(double luzLibre, double divisor) {
            // Example: a 4.0 m clear span with divisor 4 gives a 1.0 m cut; a non-positive span
            // gives 0.
            if (luzLibre <= 0) return 0;
            return luzLibre / AcotarDivisor(divisor);
        }

        /// <summary>
        /// Divisor dentro de sus límites; 4 si no es un número positivo.
        /// </summary>
        public static double AcotarDivisor(double divisor) {
            // NaN and non-positive values map to 4; finite values are clamped, so 1.5 becomes 2
            // and 12 becomes 10.
            if (double.IsNaN(divisor) || divisor <= 0) return 4.0;
            return Math.Max(DivisorMinimo, Math.Min(DivisorMaximo, divisor));
        }

        // --------------------------------------------------------------------
        //  PARTIDA DE BARRAS LARGAS EN TRAMOS
        // --------------------------------------------------------------------

        /// <summary>
        /// Parte un tramo más largo que <paramref name="largoMaximo"/> en piezas
        /// traslapadas. Cada junta se centra en la zona de empalme más lejana que deja la
        /// pieza dentro del largo máximo; si no hay ninguna, la pieza se corta al largo
        /// máximo y la siguiente arranca un traslape antes. Si los datos no permiten
        /// partir, se devuelve el tramo entero.
        /// </summary>
        /// <param name="zonas">Estaciones de las zonas de empalme, sobre el mismo eje que
        /// <paramref name="ini"/> y <paramref name="fin"/>.</param>
        /// <returns>Tramos (Ini, Fin) en orden.</returns>
        public static List<(double Ini, double Fin)> Empalmar(double ini, double fin,
            double largoMaximo, double traslape, IEnumerable<double> zonas = null) {

            List<(double Ini, double Fin)> tramos = new List<(double Ini, double Fin)>();
            // Reversed input is swapped, so the rest of the method works with ini ≤ fin.
            if (fin < ini) { double tmp = fin; fin = ini; ini = tmp; }

            // The run comes back whole when there is no length or lap, when the maximum is no
            // longer than two laps, or when it already fits within the maximum plus 1e-9.
            if (largoMaximo <= 0 || traslape <= 0 || largoMaximo <= 2 * traslape
                || fin - ini <= largoMaximo + 1e-9) {
                tramos.Add((ini, fin));
                return tramos;
            }

            // Duplicate zones do no harm, since only the farthest acceptable one is kept.
            var zs = (zonas ?? Enumerable.Empty<double>()).OrderBy(z => z).ToList();
            // Mitad del empalme.
            double s = traslape / 2.0;
            // desde is the start of the piece being built; each turn closes one piece and moves
            // desde back one lap from that piece's end.
            double desde = ini;
            int guard = 0;
            // guard caps the loop at 1000 turns. Each turn advances desde by at least one lap when
            // a zone is used, and by largoMaximo − traslape without one.
            while (fin - desde > largoMaximo + 1e-9 && guard++ < 1000) {
                double hasta = desde + largoMaximo;
                double? postrera = null;
                foreach (double z in zs) {
                    if (z + s > hasta + 1e-9) continue;     // el empalme no debe pasarse del cupo
                    if (z - s < desde + traslape) continue; // ni dejar este tramo más corto que un traslape
                    if (z + s >= fin) continue; // el último tramo ya basta
                    // Among acceptable zones the farthest wins, making the piece as long as the
                    // cap allows.
                    if (postrera == null || z > postrera) postrera = z;
                }
                double cierra, siguiDesde;
                // With a zone the lap is centred on it: the piece ends s after it and the next one
                // starts s before, overlapping by exactly one lap.
                if (postrera != null) { cierra = postrera.Value + s; siguiDesde = postrera.Value - s; }
                else { cierra = hasta; siguiDesde = hasta - traslape; }
                // Example: 0 to 20 with maximum 9, lap 0.6 and zones {4, 8.7, 12}. The first turn
                // takes 8.7 and yields (0, 9.0), so the next start is 8.4. The second rejects 4
                // and 8.7, which would leave less than a lap after 8.4, takes 12 and yields (8.4,
                // 12.3). The rest, (11.7, 20), fits.
                tramos.Add((desde, cierra));
                desde = siguiDesde;
            }
            // The last piece is whatever remains, at most largoMaximo long. Without zones the same
            // run gives (0, 9), (8.4, 17.4), (16.8, 20).
            tramos.Add((desde, fin));
            return tramos;
        }

        /// <summary>
        /// Spreads bars over [ini, fin] at a fixed spacing, splitting the leftover equally between
        /// both ends; a non-positive spacing or an empty range gives an empty list.
        /// </summary>
        public static List<double> PosicionesTemperatura(double ini, double fin, double separacion) {
            var pos = new List<double>();
            if (separacion <= 0 || fin <= ini) return pos;
            double luz = fin - ini;
            // The 1e-9 keeps an exact multiple, such as 1.0 / 0.25, from dropping to 3 through
            // rounding error.
            int n = (int)Math.Floor(luz / separacion + 1e-9);
            // A range shorter than one spacing still gets one bar at its middle: 0 to 0.2 with
            // spacing 0.25 gives 0.1.
            if (n < 1) { pos.Add(ini + luz / 2.0); return pos; }
            // Example: 0 to 1.0 at 0.25 gives n = 4 and leftover 1.0 − 0.75 = 0.25, so the bars
            // sit at 0.125, 0.375, 0.625 and 0.875.
            double colg = luz - (n - 1) * separacion; 
            double prim = ini + colg / 2.0;
            for (int i = 0; i < n; i++) pos.Add(prim + i * separacion);
            return pos;
        }

        // ----------------------------------------------------------------
        //  PLANIFICACIÓN POR TRAMOS
        // ----------------------------------------------------------------

        /// <summary>
        /// Planifica el acero de la vigueta y lo recorta al concreto que realmente hay en
        /// sus extremos.
        /// </summary>
        public static PlanVigueta Planificar(ViguetaEnLosa v, CriterioAceroAligerado c) {
            PlanVigueta plan = Armar(v, c);
            // Trimming needs the limits of v and the cover of c, so it runs only when both are
            // given; Armar returns an empty plan for either null.
            if (v != null && c != null) RecortarAlConcreto(plan, v, c);
            return plan;
        }

        /// <summary>
        /// Arma el plan por reglas: positivo de apoyo a apoyo, bastón extremo a la luz
        /// libre entre el divisor extremo, balancín interior y voladizo a la luz mayor
        /// adyacente entre el divisor interior.
        /// </summary>
        private static PlanVigueta Armar(ViguetaEnLosa v, CriterioAceroAligerado c) {
            if (v == null || c == null) return new PlanVigueta();

            // The station pair is normalised, so Ini and Fin may come in either order.
            double s0 = Math.Min(v.Ini, v.Fin), s1 = Math.Max(v.Ini, v.Fin);
            double tol = c.ToleranciaContacto;

            PlanVigueta plan = new PlanVigueta();
            // Joists no longer than LuzMinima get no steel.
            if (s1 - s0 <= c.LuzMinima) return plan;

            double d = c.Recubrimiento,
                divExt = AcotarDivisor(c.DivisorExtremo),
                divInt = AcotarDivisor(c.DivisorInterior);

            // Fusionar returns fresh merged copies, so the identity tests below and the shared
            // supports stored on bars refer to those copies.
            List<ApoyoEnVigueta> t = Fusionar(v.Apoyos ?? new List<ApoyoEnVigueta>(), s0, s1, tol);
            // Supports come sorted by Ini. inicio is the first that reaches within tol of s0, and
            // fin the last that reaches within tol of s1.
            ApoyoEnVigueta inicio = t.FirstOrDefault(a => a.Ini <= s0 + tol),
                fin = t.LastOrDefault(a => a.Fin >= s1 - tol);

            // A single merged support touching both ends leaves no clear span, so nothing is
            // planned.
            if (inicio != null && fin != null && ReferenceEquals(inicio, fin))
                return plan; 
          
            // L and R bound the clear length: the inner faces of the end supports, or the joist
            // ends where there is no end support.
            double L = inicio != null ? Math.Max(s0, inicio.Fin) : s0;
            double R = fin != null ? Math.Min(s1, fin.Ini) : s1;
            if (R - L <= c.LuzMinima) return plan;

            // Luces libres entre los apoyos interiores.
            List<ApoyoEnVigueta> interiores = t
                .Where(a => !ReferenceEquals(a, inicio) && !ReferenceEquals(a, fin)
                            && a.Ini > L + tol && a.Fin < R - tol)
                .OrderBy(a => a.Ini).ToList();
            // ventanas alternates span start and end: L, each interior support's Ini and Fin, then
            // R, so the pairs at indices (0,1), (2,3)… are the clear spans.
            var ventanas = new List<double> { L };
            foreach (var it in interiores) { ventanas.Add(it.Ini); ventanas.Add(it.Fin); }
            ventanas.Add(R);
            // Example: a joist from 0 to 8 with supports [−0.1, 0.25], [3.9, 4.1] and [7.75, 8.1]
            // gives L = 0.25, R = 7.75, one interior support, and spans (0.25, 3.9) and (4.1,
            // 7.75).
            for (int i = 0; i + 1 < ventanas.Count; i += 2)
                if (ventanas[i + 1] - ventanas[i] > 1e-6)
                    plan.Luces.Add((ventanas[i], ventanas[i + 1]));
            // With no span left, the plan stays empty and its ends stay unclassified.
            if (plan.Luces.Count == 0) return plan;

            // An end with a support is Continuo or Exterior depending on continuity. An end without
            // one is Junta when another joist follows and Libre otherwise.
            plan.ExtremoIni = inicio != null ? (v.ContinuaAntes ? ExtremoVigueta.Continuo : ExtremoVigueta.Exterior)
                              : v.ContinuaAntes ? ExtremoVigueta.Junta : ExtremoVigueta.Libre;
            plan.ExtremoFin = fin != null ? (v.ContinuaDespues ? ExtremoVigueta.Continuo : ExtremoVigueta.Exterior)
                              : v.ContinuaDespues ? ExtremoVigueta.Junta : ExtremoVigueta.Libre;

            // Las puntas de las barras: hasta el recubrimiento de cada extremo.
            double pL = s0 + RecubrimientoA(v.SenoIni, d);
            double pR = s1 - RecubrimientoA(v.SenoFin, d);
            // The positive bar enters each end support up to its far face less the cover, but no
            // more than AnclajeMaximo past the clear span. In the example the start is max(−0.1 +
            // 0.02, 0.25 − 0.6) = −0.08 and the end is min(8.1 − 0.02, 7.75 + 0.6) = 8.08.
            double ancIni = inicio != null ? Math.Max(inicio.Ini + RecubrimientoA(inicio.Seno, d), L - c.AnclajeMaximo) : pL;
            double ancFin = fin != null ? Math.Min(fin.Fin - RecubrimientoA(fin.Seno, d), R + c.AnclajeMaximo) : pR;
            // The bar is added only when longer than LuzMinima; it is not clipped to pL or pR
            // here, only later to the limits.
            if (ancFin - ancIni > c.LuzMinima) {
                plan.Barras.Add(new BarraAligerado {
                    Tipo = TipoBarraAligerado.Positivo, Ini = ancIni, Fin = ancFin,
                    Diametro = c.DbPositivo,
                    ZonasDeEmpalme = interiores.Select(a => a.Centro).ToList()
                });
            }

            // With no support at all, each Libre end gets a bastón of the clear length over
            // divExt, and each Junta end gets the bar AgregarJunta chooses.
            if (inicio == null && fin == null && interiores.Count == 0) {
                plan.SinApoyos = true;
                // sin apoyos: vigueta aislada.
                double breV = CorteDeBaston(R - L, divExt);
                // Example: a joist from 0 to 4 with divExt 4 and cover 0.02 gives a start bastón
                // from 0.02 to 1.0.
                if (plan.ExtremoIni == ExtremoVigueta.Libre) AgregarSuperior(plan, TipoBarraAligerado.Baston, pL, L + breV, c.DbBaston, pL, pR);
                if (plan.ExtremoFin == ExtremoVigueta.Libre) AgregarSuperior(plan, TipoBarraAligerado.Baston, R - breV, pR, c.DbBaston, pL, pR);
                if (plan.ExtremoIni == ExtremoVigueta.Junta) AgregarJunta(plan, false, R - L, v, c, divExt, divInt, s0, s1, pL, pR);
                if (plan.ExtremoFin == ExtremoVigueta.Junta) AgregarJunta(plan, true, R - L, v, c, divExt, divInt, s0, s1, pL, pR);
                return plan;
            }

            int n = plan.Luces.Count;
            // atendidos collects supports already crossed by a cantilever, so AgregarExtremo and
            // AgregarBalancines add no second top bar over them.
            HashSet<ApoyoEnVigueta> atendidos = new HashSet<ApoyoEnVigueta>();
            bool volIni = plan.ExtremoIni == ExtremoVigueta.Libre,
                      volFin = plan.ExtremoFin == ExtremoVigueta.Libre;
            // Free at both ends with exactly one interior support: a single cantilever bar runs
            // from pL to pR over it.
            if (volIni && volFin && interiores.Count == 1) {
                AgregarSuperior(plan, TipoBarraAligerado.Volado, pL, pR, c.DbBalancin, pL, pR);
                return plan;
            }
            // A free start with interiors: the cantilever passes the first interior support by the
            // larger of the cantilever span and the next span over divInt. For example, lv = 1.2,
            // l2 = 4.5 and divInt 3 give max(1.2, 1.5) = 1.5 m past its far face.
            if (volIni) {
                double lv = Largo(plan.Luces[0]);
                if (interiores.Count > 0) {
                    ApoyoEnVigueta pr = interiores[0];
                    double l2 = Largo(plan.Luces[1]);
                    AgregarSuperior(plan, TipoBarraAligerado.Volado, pL,
                        pr.Fin + Math.Max(lv, l2 / divInt), c.DbBalancin, pL, pR);
                    atendidos.Add(pr);
                } else if (fin != null) {
                    AgregarVoladoSobreExtremo(plan, fin, true, lv, v, c, divInt, pL, pR);
                    atendidos.Add(fin);
                }
            }
            // Mirror of the start: the last span is the cantilever, and the bar is measured back
            // from the last interior support's near face.
            if (volFin) {
                double lv = Largo(plan.Luces[n - 1]);
                if (interiores.Count > 0) {
                    ApoyoEnVigueta up = interiores[interiores.Count - 1];
                    double l2 = Largo(plan.Luces[n - 2]);
                    AgregarSuperior(plan, TipoBarraAligerado.Volado, up.Ini - Math.Max(lv, l2 / divInt),
                        pR, c.DbBalancin, pL, pR);
                    atendidos.Add(up);
                } else if (inicio != null) {
                    AgregarVoladoSobreExtremo(plan, inicio, false, lv, v, c, divInt, pL, pR);
                    atendidos.Add(inicio);
                }
            }

            // End supports not already crossed by a cantilever get a balancín or a bastón from
            // AgregarExtremo, sized by the adjacent span.
            if (inicio != null && !atendidos.Contains(inicio))
                AgregarExtremo(plan, inicio, false, Largo(plan.Luces[0]), v, c, divExt, divInt, pL, pR);
            if (fin != null && !atendidos.Contains(fin))
                AgregarExtremo(plan, fin, true, Largo(plan.Luces[n - 1]), v, c, divExt, divInt, pL, pR);
            // A Junta end has no end support, so these bars never stack on AgregarExtremo's bar at
            // the same end.
            if (plan.ExtremoIni == ExtremoVigueta.Junta)
                AgregarJunta(plan, false, Largo(plan.Luces[0]), v, c, divExt, divInt, s0, s1, pL, pR);
            if (plan.ExtremoFin == ExtremoVigueta.Junta)
                AgregarJunta(plan, true, Largo(plan.Luces[n - 1]), v, c, divExt, divInt, s0, s1, pL, pR);
            // Interior supports not taken by a cantilever get their balancines last.
            AgregarBalancines(plan, interiores, atendidos, divInt, c, pL, pR);
            return plan; 
        }

        /// <summary>
        /// Recorta las barras a los límites de la vigueta; la punta recortada de una barra
        /// superior recibe la pata que quepa. Un balancín o voladizo que pasa menos de
        /// <see cref="EntradaMinimaEnVecina"/> más allá de su apoyo compartido se ancla en
        /// él con gancho, y el balancín pasa a bastón. Se descartan las barras de 5 cm o menos.
        /// </summary>
        private static void RecortarAlConcreto(PlanVigueta plan, ViguetaEnLosa v, CriterioAceroAligerado c) {
            double recub = c.Recubrimiento;
            // lim0 and lim1 are the outermost stations a bar may reach, inset from each limit by
            // the cover along the axis; a missing limit is infinite and trims nothing.
            double lim0 = v.LimiteAntes.HasValue
                ? v.LimiteAntes.Value + RecubrimientoA(v.SenoAlLimiteAntes, recub)
                : double.NegativeInfinity;
            double lim1 = v.LimiteDespues.HasValue
                ? v.LimiteDespues.Value - RecubrimientoA(v.SenoAlLimiteDespues, recub)
                : double.PositiveInfinity;
            // mid places a shared support at one end or the other, by comparing the support's
            // centre with the joist midpoint.
            double mid = (v.Ini + v.Fin) / 2.0;
            foreach (BarraAligerado b in plan.Barras) {
                // The 1e-9 margin leaves bars that already end exactly at the limit untouched,
                // hook included.
                if (b.Ini < lim0 - 1e-9) {
                    b.Ini = lim0;
                    // Only top bars get a hook here; the positive bar is just cut. The leg comes
                    // from FondoAlLimiteAntes through PataQueCabe and may be 0.
                    b.GanchoIni = b.Superior ? PataQueCabe(b.Diametro, v.FondoAlLimiteAntes) : 0;
                }
                if (b.Fin > lim1 + 1e-9) {
                    b.Fin = lim1;
                    b.GanchoFin = b.Superior ? PataQueCabe(b.Diametro, v.FondoAlLimiteDespues) : 0;
                }
                // Only balancines and cantilevers can fall back to an anchorage in their shared
                // support.
                if (b.Tipo != TipoBarraAligerado.Balancin
                    && b.Tipo != TipoBarraAligerado.Volado) continue;
                ApoyoEnVigueta a = b.ApoyoCompartido;
                if (a == null) continue;
                bool alFinal = a.Centro >= mid;
                // saliente is how far the bar reaches past the support's outer face after the
                // trimming above, so a limit cut shortens it.
                double saliente = alFinal ? b.Fin - a.Fin : a.Ini - b.Ini;
                // Example: over a support from 7.75 to 8.1, a balancín trimmed to end at 8.2
                // reaches only 0.10 m past it. That is less than 0.15, so its end becomes min(8.2,
                // 8.1 − 0.02) = 8.08, hooked into the support.
                if (saliente >= EntradaMinimaEnVecina) continue; 
                // A balancín that no longer reaches the neighbour becomes a bastón with the bastón
                // diameter; a cantilever keeps its type and diameter.
                if (b.Tipo == TipoBarraAligerado.Balancin) { b.Tipo = TipoBarraAligerado.Baston; b.Diametro = c.DbBaston; }
                // Zero-width supports from AgregarJunta have Profundidad 0, which is always below
                // 8·db, so anchoring there gives no leg.
                double pata = PataQueCabe(b.Diametro, a.Profundidad);
                double recHorz = RecubrimientoA(a.Seno, recub);
                if (alFinal) {
                    // Min and Max keep an end already inside the anchorage point, and this hook
                    // replaces any leg set by the limit trimming.
                    b.Fin = Math.Min(b.Fin, a.Fin - recHorz); b.GanchoFin = pata;
                } else {
                    b.Ini = Math.Max(b.Ini, a.Ini + recHorz); b.GanchoIni = pata;
                }
            }
            // Bars of 0.05 m or less, including ones whose ends crossed during trimming, are
            // removed after the loop.
            plan.Barras.RemoveAll(b => b.Largo <= 0.05);
        }

        /// <summary>
        /// Recubrimiento medido sobre el eje de la vigueta: el recubrimiento entre el seno
        /// del ángulo, acotado entre 0.5 y 1 (un seno NaN cuenta como 1).
        /// </summary>
        public static double RecubrimientoA(double seno, double recubrimiento)
            => recubrimiento / Math.Max(0.5, Math.Min(1.0, double.IsNaN(seno) ? 1.0 : seno));

        // ----------------------------------------------------------------
        //  METODOS AUXILIARES
        // ----------------------------------------------------------------
        private static void AgregarExtremo(PlanVigueta plan, ApoyoEnVigueta apoyo, bool alFinal, double luz,
            ViguetaEnLosa v, CriterioAceroAligerado c, double divExt, double divInt, double lo, double hi) {
            // Top bar over an end support: a balancín shared with the neighbour when the joist
            // continues and NegativoContinuo is set, otherwise a bastón hooked in the support. lo
            // and hi are pL and pR.
            double recHorz = RecubrimientoA(apoyo.Seno, c.Recubrimiento);
            bool continua = alFinal ? v.ContinuaDespues : v.ContinuaAntes;
            bool balancin = continua && c.NegativoContinuo;
            if (balancin) {
                // The cut uses the larger of this span and the neighbour's and is taken from both
                // faces. Example: span 3.65, neighbour 4.2 and divInt 3 give 1.4, so over a
                // support from 7.75 to 8.1 the bar runs from 6.35 to 9.5.
                double lVecina = alFinal ? v.LuzVecinaDespues : v.LuzVecinaAntes,
                    corte = Math.Max(luz, lVecina) / divInt,
                    ini = apoyo.Ini - corte, fin = apoyo.Fin + corte;
                // Only the side inside this joist is clipped to lo or hi; the part over the
                // neighbour is left to RecortarAlConcreto's limits and minimum-entry check.
                if (alFinal) ini = Math.Max(ini, lo); else fin = Math.Min(fin, hi);
                plan.Barras.Add(new BarraAligerado { Tipo = TipoBarraAligerado.Balancin,
                    Ini = ini, Fin = fin,
                    Diametro = c.DbBalancin, ApoyoCompartido = apoyo });
            } else {
                // A bastón ends at the support's far face less the cover and hooks there; its cut
                // is this span over divExt.
                double corte = CorteDeBaston(luz, divExt), pata = PataQueCabe(c.DbBaston, apoyo.Profundidad);
                // The support is recorded as shared whenever the joist continues, though
                // RecortarAlConcreto re-anchors only balancines and cantilevers.
                ApoyoEnVigueta comp = continua ? apoyo : null;
                if (alFinal) {
                    double ini = Math.Max(apoyo.Ini - corte, lo);
                    plan.Barras.Add(new BarraAligerado { Tipo = TipoBarraAligerado.Baston,
                        Ini = ini, Fin = apoyo.Fin - recHorz, GanchoFin = pata, Diametro = c.DbBaston, ApoyoCompartido = comp});
                } else {
                    double fin = Math.Min(apoyo.Fin + corte, hi);
                    plan.Barras.Add(new BarraAligerado { Tipo = TipoBarraAligerado.Baston,
                        Ini = apoyo.Ini + recHorz, Fin = fin,
                        GanchoIni = pata, Diametro = c.DbBaston, ApoyoCompartido = comp });
                }
            }
        }

        private static void AgregarJunta(PlanVigueta plan, bool alFinal, double luz,
            ViguetaEnLosa v, CriterioAceroAligerado c, double divExt, double divInt,
            double s0, double s1, double lo, double hi) {
            // A Junta end has no support, so the bar is placed about the joist end station itself,
            // s0 or s1.
            double at = alFinal ? s1 : s0;
            double lVecina = alFinal ? v.LuzVecinaDespues : v.LuzVecinaAntes,
                corte = Math.Max(luz, lVecina) / divInt;
            // Without NegativoContinuo, a bastón runs from the end point into the span by the span
            // over divExt, clipped to lo and hi. Otherwise a balancín spans the end ± the larger
            // span over divInt, clipped only on this joist's side. Both carry a zero-width support
            // at the end.
            if (!c.NegativoContinuo) {
                double lArg = CorteDeBaston(luz, divExt);
                plan.Barras.Add(new BarraAligerado { Tipo = TipoBarraAligerado.Baston,
                    Ini = alFinal ? Math.Max(at - lArg, lo) : lo, Fin = alFinal ? hi : Math.Min(at + lArg, hi),
                    Diametro = c.DbBaston, ApoyoCompartido = new ApoyoEnVigueta { Ini = at, Fin = at } });
            } else plan.Barras.Add(new BarraAligerado { Tipo = TipoBarraAligerado.Balancin,
                Ini = alFinal ? Math.Max(at - corte, lo) : at - corte, Fin = alFinal ? at + corte : Math.Min(at + corte, hi),
                Diametro = c.DbBalancin, ApoyoCompartido = new ApoyoEnVigueta { Ini = at, Fin = at } });
        }

        /// <summary>
        /// Voladizo que llega a un apoyo extremo: si hay continuidad, pasa el apoyo a la luz
        /// mayor entre el divisor interior y lo comparte con la vigueta vecina; si no, se
        /// ancla en el apoyo con gancho.
        /// </summary>
        private static void AgregarVoladoSobreExtremo(PlanVigueta plan, ApoyoEnVigueta apoyo, bool alFinal, double lv, ViguetaEnLosa v,
            CriterioAceroAligerado c, double divInt, double lo, double hi) {
            // Cantilever from the free end, lo or hi, to the end support on the other side;
            // alFinal true means the support is at the joist's end.
            double recHorz = RecubrimientoA(apoyo.Seno, c.Recubrimiento);
            // Continuity counts only with NegativoContinuo; otherwise the bar anchors even when
            // another joist follows.
            bool continua = c.NegativoContinuo && (alFinal ? v.ContinuaDespues : v.ContinuaAntes);
            if (alFinal) {
                BarraAligerado b = new BarraAligerado { Tipo = TipoBarraAligerado.Volado, Ini = lo, Diametro = c.DbBalancin };
                if (continua) {
                    double lDer = v.LuzVecinaDespues;
                    // Example: lv = 1.2, a neighbour span of 4.5 and divInt 3 extend the bar
                    // max(1.2, 1.5) = 1.5 m past the support's far face, not clipped here.
                    b.Fin = apoyo.Fin + Math.Max(lv, lDer / divInt); b.ApoyoCompartido = apoyo;
                } else { b.Fin = apoyo.Fin - recHorz; b.GanchoFin = PataQueCabe(c.DbBalancin, apoyo.Profundidad); }
                // Bars no longer than LuzMinima are not added.
                if (b.Largo > c.LuzMinima) plan.Barras.Add(b);
            } else {
                BarraAligerado b = new BarraAligerado { Tipo = TipoBarraAligerado.Volado, Fin = hi, Diametro = c.DbBalancin };
                if (continua) {
                    double lDer = v.LuzVecinaAntes;
                    b.Ini = apoyo.Ini - Math.Max(lv, lDer / divInt); b.ApoyoCompartido = apoyo;
                } else { b.Ini = apoyo.Ini + recHorz; b.GanchoIni = PataQueCabe(c.DbBalancin, apoyo.Profundidad); }
                if (b.Largo > c.LuzMinima) plan.Barras.Add(b);
            }
        }
        /// <summary>
        /// Interior support i sits between Luces[i] and Luces[i + 1]; with no right span, the left
        /// span is used for both sides.
        /// </summary>
        private static void AgregarBalancines(PlanVigueta plan, List<ApoyoEnVigueta> interiores, HashSet<ApoyoEnVigueta> atendidos,
            double divInt, CriterioAceroAligerado c, double lo, double hi) {
            for (int i = 0; i < interiores.Count; i++) { 
                ApoyoEnVigueta a = interiores[i];
                if (atendidos.Contains(a)) continue;
                // Example: spans of 3.65 on both sides with divInt 3 give about 1.217 m, so a
                // support from 3.9 to 4.1 gets a balancín from about 2.683 to 5.317.
                double luzIzq = Largo(plan.Luces[i]), luzDer = i + 1 < plan.Luces.Count ? Largo(plan.Luces[i + 1]) : luzIzq,
                    corte = Math.Max(luzIzq, luzDer) / divInt;
                AgregarSuperior(plan, TipoBarraAligerado.Balancin, a.Ini - corte, a.Fin + corte, c.DbBalancin, lo, hi);
            }
        }
        /// <summary>
        /// Shared path for top bars without hooks or shared support: each bar is clipped to [lo,
        /// hi] and skipped at 0.05 m or less, the same floor RecortarAlConcreto applies.
        /// </summary>
        private static void AgregarSuperior(PlanVigueta plan, TipoBarraAligerado tipo, double ini, double fin, double db, double lo, double hi) {
            ini = Math.Max(ini, lo); fin = Math.Min(fin, hi);
            if (fin - ini <= 0.05) return;
            plan.Barras.Add(new BarraAligerado { Tipo = tipo, Ini = ini, Fin = fin, Diametro = db });
        }

        private static List<ApoyoEnVigueta> Fusionar(IEnumerable<ApoyoEnVigueta> apoyos, double s0, double s1, double tol) {
            // Keeps non-null supports of positive width that reach within tol of [s0, s1], sorted
            // by Ini. Each is merged into the previous one when it starts within tol of that one's
            // end.
            List<ApoyoEnVigueta> bien = apoyos.Where(a => a != null && a.Fin > a.Ini && a.Fin >= s0 - tol && 
                a.Ini <= s1 + tol).OrderBy(a => a.Ini).ToList(), 
                salida = new List<ApoyoEnVigueta>();
            foreach (ApoyoEnVigueta v in bien) {
                ApoyoEnVigueta ult = salida.Count > 0 ? salida[salida.Count - 1] : null;
                if (ult != null && v.Ini <= ult.Fin + tol) {
                    ult.Fin = Math.Max(ult.Fin, v.Fin);
                    ult.Profundidad = Math.Max(ult.Profundidad, v.Profundidad);
                    // A merged support takes the farther end, the greater depth and the smaller
                    // sine. Example with tol 0.03: [0, 0.2] and [0.22, 0.5] merge into [0, 0.5].
                    ult.Seno = Math.Min(ult.Seno, v.Seno); 
                } else {
                    // New objects are added, so later merges change only the copies and never the
                    // caller's supports.
                    salida.Add(new ApoyoEnVigueta { Ini = v.Ini, Fin = v.Fin, Profundidad = v.Profundidad, Seno = v.Seno });
                }
            }
            return salida;
        }
        private static double Largo((double Ini, double Fin) tramo) => tramo.Fin - tramo.Ini;

        /// <summary>Valores con el sesgo hacia arriba de la resolución interna (1e-9): que un
        /// número no caiga a la casilla de abajo por error de redondeo de coma flotante.</summary>
        private static double RedondearArriba(double valor, double paso) => Math.Ceiling(valor / paso - 1e-9) * paso;
        /// <summary>
        /// The +1e-9 bias mirrors RedondearArriba: a quotient a hair under 10 from rounding, as
        /// 0.25 / 0.025 can give, still floors to 10.
        /// </summary>
        private static double RedondearAbajo(double valor, double paso) => Math.Floor(valor / paso + 1e-9) * paso;
    }
}
