using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Da, a cualquier pieza, <b>toda</b> la armadura que la atraviesa, dependa de
    /// ella o no.
    ///
    /// <list type="bullet">
    /// <item><description>Las armaduras (rebar, de área y de camino) cuyo anfitrión
    ///   es la propia pieza; un rebar sólo cuenta si alguna de sus posiciones cae
    ///   adentro.</description></item>
    /// <item><description>Los rebar que cruzan la caja de la pieza colgados de otro
    ///   anfitrión compatible: un estribo debe caer adentro casi entero, una
    ///   longitudinal debe ir a lo largo de la pieza y tener adentro un largo
    ///   mínimo.</description></item>
    /// </list>
    /// </summary>
    public static class RefuerzoDePieza
    {
        /// <summary>Fracción mínima del largo del estribo que debe caer adentro.</summary>
        const double FraccionEstribo = 0.6;

        /// <summary>
        /// Paralelismo mínimo, en coseno, entre la barra y el eje de la pieza, para
        /// aceptar una longitudinal.
        /// </summary>
        const double ParaleloMinimo = 0.8;

        // 0.15 m, en pies internos.
        const double LargoMinimoFt = 0.15 / 0.3048;

        // 1 cm de holgura, en pies internos: absorbe lo que cruza por error numérico
        // sobre la cara de la pieza, sin dejar entrar a una vecina.
        const double TolDentroFt = 0.01 / 0.3048;

        /// <summary>
        /// Memoria de lo hallado por pieza mientras dura una detección: pedir la
        /// armadura de la misma pieza varias veces repite un trabajo que siempre da
        /// lo mismo sobre el mismo modelo.
        /// </summary>
        static Dictionary<ElementId, List<Element>> _memoria;

        /// <summary>Abre la memoria a lo largo de una detección. Al cerrarse olvida.</summary>
        public static IDisposable Recordar()
        {
            // Any memory already open is discarded. Disposing any returned Olvido sets the memory
            // back to null, including an Olvido from an earlier call.
            _memoria = new Dictionary<ElementId, List<Element>>();
            return new Olvido();
        }

        sealed class Olvido : IDisposable
        {
            public void Dispose() => _memoria = null;
        }

        /// <summary>
        /// Toda la armadura de la pieza, sin importar de quién dependa. Se entrega
        /// siempre una copia de la lista, para que quien la use no altere la memoria.
        /// </summary>
        public static List<Element> Todo(Document doc, Element pieza)
        {
            // Se mira ANTES de nada: si ya se buscó, no se vuelve a buscar.
            if (_memoria != null && _memoria.TryGetValue(pieza.Id, out var recordada)) return recordada.ToList();

            // On a miss the search runs once, and the memory keeps its own copy, so changes to the
            // returned list never reach later callers.
            var barras = Buscar(doc, pieza);
            if (_memoria != null) _memoria[pieza.Id] = barras.ToList();
            return barras;
        }

        /// <summary>
        /// Lo que depende de la pieza y, si hay marco, lo que cruza su caja desde
        /// otro anfitrión, sin repetir ninguna.
        /// </summary>
        static List<Element> Buscar(Document doc, Element pieza)
        {
            // Hosted reinforcement of all three classes is considered, but only Rebar is later
            // tested against the geometry.
            var categorias = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Rebar, BuiltInCategory.OST_AreaRein, BuiltInCategory.OST_PathRein
            };
            // May be null when no frame can be built. Hosted elements are then returned as they
            // are, and no foreign bars are searched.
            var marco = MarcoPieza.De(pieza);

            // Hosted rebar must have at least one position with positive length inside the box,
            // which drops bars hosted by the piece but placed outside it. Elements that are not
            // Rebar pass without this test.
            var barras = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(categorias))
                .WhereElementIsNotElementType()
                .Where(e => AnfitrionDe(e) == pieza.Id)
                .Where(e => marco == null || !(e is Rebar r) || TieneTramoDentro(r, marco))
                .ToList();
            if (marco == null) return barras;

            // HashSet.Add returns false for an id already present, so each foreign bar is appended
            // at most once.
            var ids = new HashSet<ElementId>(barras.Select(e => e.Id));
            barras.AddRange(Contenidas(doc, pieza, marco).Where(r => ids.Add(r.Id)));
            return barras;
        }

        /// <summary>
        /// Los rebar de otro anfitrión compatible que cruzan la caja de la pieza y
        /// le pertenecen: estribos que caen adentro o longitudinales a lo largo.
        /// </summary>
        static IEnumerable<Rebar> Contenidas(Document doc, Element pieza, MarcoPieza marco)
        {
            // The world-aligned bounding box only prefilters candidates cheaply; the exact test
            // happens later in the piece's local frame.
            var caja = pieza.get_BoundingBox(null);
            if (caja == null) yield break;

            // The box is grown by the same tolerance used in the clipping, so bars lying right on
            // a face are not discarded before being measured.
            var holgura = new XYZ(TolDentroFt, TolDentroFt, TolDentroFt);
            var candidatas = new FilteredElementCollector(doc)
                .OfClass(typeof(Rebar))
                .WherePasses(new BoundingBoxIntersectsFilter(new Outline(caja.Min - holgura, caja.Max + holgura)))
                .Cast<Rebar>();

            double mayor = Math.Max(Math.Max(marco.LargoX, marco.LargoY), marco.Alto);
            // Ten percent of the largest dimension, but never less than 0.15 m. For example, a 3 m
            // column gives about 0.98 ft (0.3 m), while a 1 m beam would give 0.33 ft and so uses
            // the 0.49 ft floor.
            double largoMinimo = Math.Max(LargoMinimoFt, 0.1 * mayor);
            // Null for pieces that are neither column nor beam; LongitudinalDentro then falls back
            // to a fraction test.
            var eje = EjeDePieza(pieza, marco);

            foreach (var barra in candidatas)
            {
                var host = barra.GetHostId();
                // Bars hosted by the piece were already handled in Buscar, and bars on
                // incompatible hosts are never claimed.
                if (host == pieza.Id || !AnfitrionCompatible(doc, pieza, host)) continue;

                // Stirrup-style shapes must lie mostly inside; any other style is judged as a
                // longitudinal.
                bool dentro = EsEstribo(doc, barra)
                    ? EstriboDentro(barra, marco)
                    : LongitudinalDentro(barra, marco, eje, largoMinimo, mayor);
                if (dentro) yield return barra;
            }
        }

        /// <summary>Los rebar de toda la armadura de la pieza (<see cref="Todo(Document, Element)"/>).</summary>
        public static List<Rebar> Barras(Document doc, Element pieza)
        {
            return Todo(doc, pieza).OfType<Rebar>().ToList();
        }

        /// <summary>
        /// ¿La posición existe de verdad? Si Revit no sabe responder, se da por
        /// existente.
        /// </summary>
        public static bool Existe(Rebar barra, int posicion)
        {
            // Errors answer true, so a position whose existence cannot be checked is still counted
            // and measured.
            try { return barra.DoesBarExistAtPosition(posicion); }
            catch (Exception ex) { Log.Debug("RefuerzoDePieza.Existe: " + ex.GetType().Name + ": " + ex.Message); return true; }
        }

        /// <summary>
        /// Cuántas posiciones <b>de verdad existen</b> en este grupo, no cuántas fija
        /// su layout. Nunca menos de una.
        /// </summary>
        public static int Cantidad(Rebar barra)
        {
            try
            {
                // Positions are checked one by one because some may not exist. For example, a
                // layout of 10 with the first and last positions absent gives 8. With zero
                // positions, index 0 is still tried.
                int posibles = Math.Max(barra.NumberOfBarPositions, 1);
                int veces = 0;
                for (int i = 0; i < posibles; i++) if (Existe(barra, i)) veces++;
                return Math.Max(veces, 1);
            }
            catch (Exception ex)
            {
                Log.Debug("RefuerzoDePieza.Cantidad: " + ex.GetType().Name + ": " + ex.Message);
                // If the loop itself throws, the count comes from the quantity parameter when it
                // is an integer, and is 1 otherwise. Either way the result is at least 1.
                var p = barra.get_Parameter(BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS);
                return Math.Max(p != null && p.StorageType == StorageType.Integer ? p.AsInteger() : 1, 1);
            }
        }

        /// <summary>¿La forma es de estilo estribo?</summary>
        public static bool EsEstribo(Document doc, Rebar barra)
        {
            try
            {
                // A missing shape or any error counts as not a stirrup, so such a bar is judged by
                // the longitudinal test.
                var forma = doc.GetElement(barra.GetShapeId()) as RebarShape;
                return forma != null && forma.RebarStyle == RebarStyle.StirrupTie;
            }
            catch (Exception ex) { Log.Debug("RefuerzoDePieza.EsEstribo: " + ex.Message); return false; }
        }

        /// <summary>
        /// Largo del tramo de la barra que cae dentro de la caja de la pieza, en pies
        /// internos. Sirve para decidir por cuál cara pertenece una barra de esquina
        /// o borde: comparando lo que tiene adentro cada una.
        /// </summary>
        public static double LargoDentro(Rebar barra, int posicion, MarcoPieza marco)
        {
            try
            {
                // El eje de la barra, sin ganchos.
                double dentro = 0;
                // Hooks are left out, so only the bar's main run counts. Each curve is tessellated
                // into straight segments before clipping, and any error gives 0, meaning nothing
                // inside.
                foreach (Curve c in CurvasEnPosicion(barra, posicion, suprimirGanchos: true))
                    dentro += LargoDentro(c.Tessellate(), marco);
                return dentro;
            }
            catch (Exception ex) { Log.Debug("RefuerzoDePieza.LargoDentro: " + ex.GetType().Name + ": " + ex.Message); return 0; }
        }

        /// <summary>
        /// Largo del polígono que cae dentro de la caja de la pieza, en pies internos.
        /// </summary>
        public static double LargoDentro(IList<XYZ> puntos, MarcoPieza marco)
        {
            double dentro = 0;
            // Sums segment by segment, so a list with fewer than two points yields 0.
            for (int i = 1; i < puntos.Count; i++) dentro += LargoDentro(puntos[i - 1], puntos[i], marco);
            return dentro;
        }

        /// <summary>
        /// Eje longitudinal esperado de la pieza: lo lleva una longitudinal, un estribo
        /// no. En una columna, la vertical; en una viga, <c>EjeX</c>.
        /// </summary>
        static XYZ EjeDePieza(Element pieza, MarcoPieza marco)
        {
            // Columns are taken as vertical whatever their frame says; beams use the frame's EjeX.
            if (MarcoPieza.EsColumna(pieza)) return XYZ.BasisZ;
            if (MarcoPieza.EsViga(pieza)) return marco.EjeX;
            return null;
        }

        /// <summary>
        /// ¿El anfitrión es de la misma categoría que la pieza?
        /// <para>A una columna se le acepta además un anfitrión de cimentación
        /// estructural (OST_StructuralFoundation).</para>
        /// </summary>
        static bool AnfitrionCompatible(Document doc, Element pieza, ElementId host)
        {
            // A null or invalid host never matches.
            if (host == null || host == ElementId.InvalidElementId) return false;
            var anfitrion = doc.GetElement(host);
            var catPieza = pieza.Category?.Id.Value;
            var catHost = anfitrion?.Category?.Id.Value;
            if (catPieza == null || catHost == null) return false;
            // A matching category accepts, for example, a bar hosted by an adjoining piece of the
            // same category.
            if (catPieza == catHost) return true;
            // The foundation exception applies only to columns, so a beam never accepts a
            // foundation host.
            return MarcoPieza.EsColumna(pieza) && catHost == (int)BuiltInCategory.OST_StructuralFoundation;
        }

        /// <summary>¿La barra cae, en alguna de sus posiciones, adentro de la pieza?</summary>
        static bool TieneTramoDentro(Rebar barra, MarcoPieza marco)
        {
            // Returns at the first position with any inside length. LargoDentro already turns
            // errors into 0, so a failing position simply does not count.
            int posibles = Math.Max(barra.NumberOfBarPositions, 1);
            for (int p = 0; p < posibles; p++) if (LargoDentro(barra, p, marco) > 0) return true;
            return false;
        }

        /// <summary>
        /// ¿Un estribo cae adentro casi todo él?
        /// <para>Se evalúa <b>posición por posición</b>: basta que una de las
        /// posiciones del grupo caiga adentro en la fracción pedida.</para>
        /// </summary>
        static bool EstriboDentro(Rebar barra, MarcoPieza marco)
        {
            int posibles = Math.Max(barra.NumberOfBarPositions, 1);
            for (int p = 0; p < posibles; p++)
            {
                // A failure on one position is logged and the next one is tried.
                try
                {
                    // Both lengths are summed over all curves of this one position. For example, a
                    // 4 ft tie with 2.6 ft inside passes (2.6 ≥ 0.6 × 4 = 2.4), but with 2.2 ft
                    // inside it does not.
                    double largo = 0, dentro = 0;
                    foreach (Curve c in CurvasEnPosicion(barra, p, suprimirGanchos: true))
                    {
                        var puntos = c.Tessellate();
                        for (int i = 1; i < puntos.Count; i++) largo += puntos[i - 1].DistanceTo(puntos[i]);
                        dentro += LargoDentro(puntos, marco);
                    }
                    // The 1e-6 guard rejects degenerate positions with no measurable length.
                    if (largo > 1e-6 && dentro >= FraccionEstribo * largo) return true;
                }
                catch (Exception ex) { Log.Debug("RefuerzoDePieza.EstriboDentro: " + ex.GetType().Name + ": " + ex.Message); }
            }
            return false;
        }

        /// <summary>
        /// ¿La barra va a lo largo de la pieza y cae adentro de ella?
        ///
        /// <para>Sirve para longitudinales sobre un anfitrión que no es la propia
        /// pieza: el tramo más largo debe ir paralelo al eje de la pieza y el largo
        /// adentro debe alcanzar <paramref name="largoMinimo"/>.</para>
        /// </summary>
        static bool LongitudinalDentro(Rebar barra, MarcoPieza marco, XYZ eje, double largoMinimo, double mayor)
        {
            int posibles = Math.Max(barra.NumberOfBarPositions, 1);
            for (int p = 0; p < posibles; p++)
            {
                try
                {
                    // Inside length, total length and the direction of the single longest
                    // tessellated segment of this position; that segment stands for the bar's main
                    // run.
                    double dentro = 0, largo = 0, mayorTramo = 0;
                    XYZ direccion = null;
                    foreach (var c in CurvasEnPosicion(barra, p, suprimirGanchos: true))
                    {
                        var puntos = c.Tessellate();
                        dentro += LargoDentro(puntos, marco);
                        for (int i = 1; i < puntos.Count; i++)
                        {
                            var t = puntos[i] - puntos[i - 1];
                            largo += t.GetLength();
                            if (t.GetLength() > mayorTramo) { mayorTramo = t.GetLength(); direccion = t; }
                        }
                    }
                    // A position with no segment at all, such as an empty curve list, is skipped.
                    if (direccion == null) continue;

                    // In the fallback the total length is capped at the piece's largest dimension,
                    // so a bar much longer than the piece can still pass. For example, a 20 ft bar
                    // through a 10 ft piece needs 6 ft inside.
                    if (eje == null)
                    {
                        // Pieza sin eje estimado: no hay por dónde verificar, se
                        // cae al criterio de fracción.
                        if (dentro >= FraccionEstribo * Math.Min(largo, mayor)) return true;
                        continue;
                    }

                    // Both conditions are required. With ParaleloMinimo at 0.8, the run may tilt
                    // up to about 37 degrees from the axis, and Abs accepts either direction along
                    // it. For example, a vertical bar with 1.2 ft inside a column whose threshold
                    // is 0.98 ft passes.
                    if (dentro >= largoMinimo && Math.Abs(direccion.Normalize().DotProduct(eje)) >= ParaleloMinimo) return true;
                }
                catch (Exception ex) { Log.Debug("RefuerzoDePieza.LongitudinalDentro: " + ex.GetType().Name + ": " + ex.Message); }
            }
            return false;
        }

        /// <summary>
        /// Las curvas de la huella de una barra, ya llevadas a su lugar.
        ///
        /// <para>En una barra dirigida por forma, <c>GetCenterlineCurves</c> da la
        /// huella de la primera posición; la de cada posición se obtiene aplicándole
        /// su transformación.</para>
        /// </summary>
        /// <param name="planos">Qué curvas de una forma multiplanar se incluyen.</param>
        public static IList<Curve> CurvasEnPosicion(Rebar barra, int posicion, bool suprimirGanchos,
            MultiplanarOption planos = MultiplanarOption.IncludeAllMultiplanarCurves)
        {
            // The first argument leaves self-intersection adjustment off, and suprimirGanchos
            // drops the hooks at both ends together.
            var curvasForma = barra.GetCenterlineCurves(false, suprimirGanchos, suprimirGanchos, planos, posicion);
            // Bars not driven by a shape return their curves as given, with no transform.
            if (!barra.IsRebarShapeDriven()) return curvasForma;

            var mover = barra.GetShapeDrivenAccessor().GetBarPositionTransform(posicion);
            return curvasForma.Select(c => c.CreateTransformed(mover)).ToList();
        }

        /// <summary>
        /// Largo del segmento que cae dentro de la caja de la pieza, ampliada por la
        /// holgura, recortándolo eje por eje en el sistema de la pieza.
        /// </summary>
        static double LargoDentro(XYZ a, XYZ b, MarcoPieza marco)
        {
            // Both ends go into the piece's local frame, where the box is axis-aligned with bounds
            // ±LargoX/2, ±LargoY/2 and ZMin to ZMax, each grown by the tolerance.
            var la = Local(a, marco);
            var lb = Local(b, marco);

            var min = new[] { -marco.LargoX / 2 - TolDentroFt, -marco.LargoY / 2 - TolDentroFt, marco.ZMin - TolDentroFt };
            var max = new[] { marco.LargoX / 2 + TolDentroFt, marco.LargoY / 2 + TolDentroFt, marco.ZMax + TolDentroFt };

            // Slab clipping: t runs from 0 at a to 1 at b, and each axis narrows the range that is
            // still inside.
            double t0 = 0, t1 = 1;
            for (int i = 0; i < 3; i++)
            {
                double p0 = la[i], d = lb[i] - la[i];
                // A segment parallel to this axis lies either wholly within its slab or wholly
                // outside it, so it is kept unchanged or rejected at once.
                if (Math.Abs(d) < 1e-12) { if (p0 < min[i] || p0 > max[i]) return 0; continue; }

                double ta = (min[i] - p0) / d, tb = (max[i] - p0) / d;
                // Swapped when the segment runs toward the lower bound, so ta is always the entry
                // and tb the exit.
                if (ta > tb) { double swap = tb; tb = ta; ta = swap; }

                t0 = Math.Max(t0, ta);
                t1 = Math.Min(t1, tb);
                // An empty range means the segment misses the box. For one axis, a segment from -2
                // to 2 with bounds ±1 gives ta 0.25 and tb 0.75, so half of its length is inside.
                if (t0 > t1) return 0;
            }

            // El rango paramétrico que queda adentro, por el largo del segmento.
            return (t1 - t0) * a.DistanceTo(b);
        }

        /// <summary>Pasa un punto del sistema del mundo al de la pieza: largo, ancho y altura.</summary>
        static double[] Local(XYZ p, MarcoPieza marco)
        {
            var d = p - marco.Centro;
            // Plan coordinates are measured from Centro, but height is the world Z, so ZMin and
            // ZMax are compared as elevations.
            return new[] { d.DotProduct(marco.EjeX), d.DotProduct(marco.EjeY), p.Z };
        }

        /// <summary>El anfitrión de una armadura, o null si no es de ninguna de las clases conocidas.</summary>
        static ElementId AnfitrionDe(Element e)
        {
            // Any other element class yields null.
            return e switch
            {
                Rebar r => r.GetHostId(),
                RebarInSystem ri => ri.GetHostId(),
                AreaReinforcement ar => ar.GetHostId(),
                PathReinforcement pr => pr.GetHostId(),
                _ => null,
            };
        }
    }
}
