/*
 * All state is static and shared by every caller: the incidence counters, the rejection reasons
 * and the list of bars awaiting repositioning. Each run calls Reiniciar, then Crear or Intentar
 * for each bar, then Recolocar once after the last bar is placed, and finally Resumen or
 * Incidencias to report. Recolocar empties the pending list, but the counters and reasons survive
 * until the next Reiniciar. Both creation paths reject a shape with a straight leg shorter than
 * twice the bar diameter before asking Revit for an exact-shape bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// The app's single way of creating bars, used by every generator in
    /// the suite.
    ///
    /// Each bar is first tried with its exact shape from the given curves;
    /// if that fails it is made as a free-form bar following the same
    /// curves, and if that also fails it is discarded. Both incidences are
    /// counted for the summary. Every bar created is noted so that, once
    /// all are in the model, those Revit shifted sideways are moved back.
    /// </summary>
    internal static class ArmaduraSegura
    {
        /// <summary>
        /// Multiplier on the bar diameter that sets the shortest straight leg FormaViable accepts.
        /// </summary>
        private const double VecesDiametro = 2d;

        /// <summary>Barras que no se pudieron hacer con su forma y salieron
        /// como forma libre. Reset entre corridas.</summary>
        public static int Libres { get; private set; }

        /// <summary>Barras que no se pudieron hacer de ningún modo.</summary>
        public static int Descartadas { get; private set; }

        /// <summary>
        /// True when any bar of the current run fell back to free form or was discarded; the counts
        /// accumulate until Reiniciar.
        /// </summary>
        public static bool HuboIncidencias => Libres > 0 || Descartadas > 0;

        /// <summary>Once per run.</summary>
        public static void Reiniciar()
        {
            Libres = 0;
            Descartadas = 0;
            Motivos.Clear();
            // Clearing the pending list here also drops any bars left over from a run that never
            // reached Recolocar.
            Pedidas.Clear();
        }

        /// <summary>
        /// Por qué cayó alguna forma libre, tal como lo informa Revit.
        /// </summary>
        public static List<string> Motivos { get; } = new List<string>();

        /// <summary>
        /// Cada barra creada con el punto medio y la dirección de su tramo
        /// recto más largo, tal como se pidieron.
        /// </summary>
        private static readonly List<(Rebar Barra, XYZ Pedida, XYZ Recta)> Pedidas
            = new List<(Rebar, XYZ, XYZ)>();

        /// <summary>Una barra recién hecha: dónde se le pidió y hacia dónde
        /// iba su tramo recto más largo.</summary>
        private static void Anotar(Rebar? barra, IList<Curve> curvas)
        {
            if (barra == null) return;
            // Only straight segments are considered; the longest one becomes the reference that
            // Recolocar later matches by direction.
            var tramo = curvas.OfType<Line>()
                              .OrderByDescending(l => l.Length)
                              .FirstOrDefault();
            // A bar without a usable straight leg is not recorded, so it is never repositioned.
            if (tramo == null || tramo.Length < 0.001) return;
            // Stores the leg's midpoint (normalized parameter 0.5) and unit direction as they were
            // requested at creation time.
            Pedidas.Add((barra, tramo.Evaluate(0.5, true), tramo.Direction));
        }

        /// <summary>
        /// Las barras que Revit corrió DE LADO, cada una a su sitio
        /// (ElementTransformUtils.MoveElement).
        /// </summary>
        public static int Recolocar()
        {
            // Only the first still-valid bar supplies the document. If every recorded bar has been
            // deleted, the list is dropped and nothing moves.
            var prueba = Pedidas.Select(p => p.Barra).FirstOrDefault(b => b.IsValidObject);
            if (prueba == null) { Pedidas.Clear(); return 0; }
            return Recolocar(prueba.Document);
        }

        public static int Recolocar(Document doc)
        {
            // Returns 0 without regenerating when nothing was recorded.
            if (Pedidas.Count == 0) return 0;

            // Con todas en el modelo se regenera UNA VEZ.
            try { doc.Regenerate(); }
            catch (Exception ex) { Log.Debug("ArmaduraSegura.Recolocar regenerar: " + ex.Message); }

            int movidas = 0;
            // Only sideways shifts between 0.5 mm and 60 mm are corrected, with both limits
            // written in Revit's internal feet (304.8 mm each). Smaller and larger shifts are left
            // as they are.
            const double minimo = 0.5 / 304.8;
            const double maximo = 60.0 / 304.8;

            foreach (var (barra, pedida, dir) in Pedidas)
            {
                try
                {
                    if (!barra.IsValidObject) continue;

                    // Reads the bar's current geometry at position 0, as it stands after the
                    // regeneration above.
                    var curvas = RefuerzoDePieza.CurvasEnPosicion(barra, 0, true,
                                                                  MultiplanarOption.IncludeOnlyPlanarCurves);
                    // The recorded direction is the only link back to the requested leg. The
                    // current leg must be parallel within |cos| > 0.9999 (about 0.8°), and because
                    // the absolute value is taken, either orientation counts.
                    var recta = curvas.OfType<Line>()
                                      .Where(l => Math.Abs(l.Direction.DotProduct(dir)) > 0.9999)
                                      .OrderByDescending(l => l.Length)
                                      .FirstOrDefault();
                    // A bar whose matching leg has rotated or vanished is left alone.
                    if (recta == null) continue;

                    // Sólo el desplazamiento perpendicular a su eje mueve la
                    // barra; el corrimiento a lo largo del eje se ignora.
                    XYZ d = pedida - recta.GetEndPoint(0);
                    // Removing the along-axis part means it does not matter that the requested
                    // midpoint is compared with the current start point. For example, dir (1,0,0),
                    // requested (5, 2, 0) and start (0, 2.1, 0) give d = (5, −0.1, 0) and mover =
                    // (0, −0.1, 0). That is 0.1 ft ≈ 30 mm, so the bar is moved.
                    XYZ mover = d - dir * d.DotProduct(dir);
                    double m = mover.GetLength();
                    if (m < minimo || m > maximo) continue;

                    // Needs an open transaction on doc, as the regeneration above does. A failure
                    // here is logged, and the loop goes on with the next bar.
                    ElementTransformUtils.MoveElement(doc, barra.Id, mover);
                    movidas++;
                }
                catch (Exception ex)
                {
                    Log.Debug("ArmaduraSegura.Recolocar: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            // The list is cleared even when some moves failed, so a second call returns 0.
            Pedidas.Clear();
            if (movidas > 0)
                Log.Info($"Recolocar: {movidas} barra(s) que Revit corrió de lado vuelven a su sitio");
            return movidas;
        }

        /// <summary>Barras que no se pudieron hacer y se quitaron.</summary>
        public static void Descartar(int cuantas)
        {
            // Zero or negative counts are ignored.
            if (cuantas > 0) Descartadas += cuantas;
        }

        /// <summary>Resumen de la corrida: creadas, no creadas, en forma
        /// libre y descartadas.</summary>
        public static string Resumen(int creadas, int fallidas)
        {
            // Gen_Summary takes creadas and fallidas as its two format arguments; each incidence
            // part is appended only when its count is non-zero.
            string txt = string.Format(Localization.Lang.Get("Gen_Summary"), creadas, fallidas);
            if (Libres > 0)     txt += " · " + string.Format(Localization.Lang.Get("Gen_FreeForm"), Libres);
            if (Descartadas > 0) txt += " · " + string.Format(Localization.Lang.Get("Gen_Discarded"), Descartadas);
            return txt;
        }

        /// <summary>Cola con las incidencias (forma libre, descartadas) para
        /// las líneas que llevan un resultado.</summary>
        public static string Incidencias()
        {
            string t = string.Empty;
            // Each part starts with its own separator, so the result can be appended straight onto
            // a result line. The string is empty when there were no incidences.
            if (Libres > 0)      t += "  -  " + string.Format(Localization.Lang.Get("Gen_FreeForm"), Libres);
            if (Descartadas > 0) t += "  -  " + string.Format(Localization.Lang.Get("Gen_Discarded"), Descartadas);
            return t;
        }

        /// <summary>
        /// Intenta la barra con su forma exacta, sin caer a la forma libre.
        /// </summary>
        /// <returns>null si no hizo barra a forma.</returns>
        public static Rebar? Intentar(Document doc, RebarStyle estilo, RebarBarType tipo,
            RebarHookType? ganchoInicio, RebarHookType? ganchoFin, Element anfitrion,
            XYZ normal, IList<Curve> curvas,
            RebarHookOrientation orientacionInicio,
            RebarHookOrientation orientacionFin,
            bool usarFormaExistente,
            bool crearForma)
        {
            // Unlike Crear, this path never falls back and never touches the counters. It returns
            // null for a missing input, a non-viable shape or any exception.
            if (doc == null || tipo == null || anfitrion == null || curvas == null || curvas.Count == 0)
                return null;
            if (!FormaViable(tipo, curvas)) return null;

            try
            {
                Rebar? r = AutodeskRebarSafetyHelpers.CreateFromCurves(
                    doc, estilo, tipo, ganchoInicio, ganchoFin, anfitrion, normal,
                    curvas, orientacionInicio, orientacionFin,
                    usarFormaExistente, crearForma);
                // Anotar ignores a null result, so only bars that were actually made are queued
                // for Recolocar.
                Anotar(r, curvas);
                return r;
            }
            catch (Exception ex)
            {
                Log.Debug("ArmaduraSegura.Intentar: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Crea la barra con su forma exacta; si no se puede, sale igual como
        /// forma libre siguiendo las mismas curvas (y se cuenta en
        /// <see cref="Libres"/>); si tampoco, se cuenta en
        /// <see cref="Descartadas"/> y devuelve null.
        /// </summary>
        public static Rebar? Crear(Document doc, RebarStyle estilo, RebarBarType tipo,
            RebarHookType? ganchoInicio, RebarHookType? ganchoFin, Element anfitrion,
            XYZ normal, IList<Curve> curvas,
            RebarHookOrientation orientacionInicio,
            RebarHookOrientation orientacionFin,
            bool usarFormaExistente,
            bool crearForma)
        {
            if (doc == null || tipo == null || anfitrion == null || curvas == null || curvas.Count == 0)
                return null;

            // A shape with a leg that is too short skips the exact attempt and goes straight to
            // free form.
            if (FormaViable(tipo, curvas))
            {
                try
                {
                    Rebar? r = AutodeskRebarSafetyHelpers.CreateFromCurves(
                        doc, estilo, tipo, ganchoInicio, ganchoFin, anfitrion, normal,
                        curvas, orientacionInicio, orientacionFin, usarFormaExistente, crearForma);
                    // A null result without an exception also falls through to the free-form
                    // attempt.
                    if (r != null) { Anotar(r, curvas); return r; }
                }
                catch (Exception ex)
                {
                    Log.Debug("ArmaduraSegura.Crear: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            Rebar? libre = Libre(doc, tipo, anfitrion, curvas);
            if (libre != null)
            {
                Libres++;
                Anotar(libre, curvas);
                return libre;
            }
            // Missing input returns null above without being counted; only a bar that failed both
            // attempts is counted here.
            Descartadas++;
            return null;
        }

        /// <summary>La barra como forma libre; null si Revit la rechaza. El
        /// motivo del rechazo queda en <see cref="Motivos"/>.</summary>
        private static Rebar? Libre(Document doc, RebarBarType tipo, Element anfitrion,
                                    IList<Curve> curvas)
        {
            Rebar? r;
            try
            {
                r = AutodeskRebarSafetyHelpers.CreateFreeFormRebarSafely(
                    doc, tipo, anfitrion, new List<IList<Curve>> { curvas }, texto =>
                    {
                        string m = "forma libre rechazada: " + texto;
                        // Reasons are deduplicated, so a rejection that repeats the same text is
                        // listed once.
                        if (!Motivos.Contains(m)) Motivos.Add(m);
                    });
            }
            catch (Exception ex)
            {
                Log.Debug("ArmaduraSegura.Libre: " + ex.GetType().Name + ": " + ex.Message);
                r = null;
            }
            return r;
        }

        /// <summary>Viable sólo si ningún tramo recto es más corto que este
        /// mínimo: dos veces el diámetro del tipo. 0 si no se pudo medir.</summary>
        private static double Minimo(RebarBarType tipo)
        {
            // Any failure to read the diameter yields 0, which FormaViable treats as unmeasured
            // and accepts.
            try { return AutodeskRebarSafetyHelpers.BarDiameter(tipo) * VecesDiametro; }
            catch (Exception) { return 0.0; }
        }

        /// <summary>Ningún tramo recto puede ser más corto que el mínimo; los
        /// arcos no se cuentan.</summary>
        private static bool FormaViable(RebarBarType tipo, IList<Curve> curvas)
        {
            double lim = Minimo(tipo);
            if (lim <= 0) return true;      // no se supo medir
            foreach (var c in curvas)
            {
                if (!(c is Line)) continue;

                // Una línea degenerada puede lanzar al leer su longitud: una
                // medición que no se puede hacer no aprueba.
                double len;
                try { len = c.Length; }
                catch (Exception) { return false; }
                // For example, a 16 mm bar sets the limit at 32 mm, so a 25 mm leg makes the shape
                // non-viable.
                if (len < lim) return false;
            }
            return true;
        }
    }
}
