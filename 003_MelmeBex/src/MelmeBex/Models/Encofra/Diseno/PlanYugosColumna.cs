/*
 * Lays out column formwork in passes over the sides: boards against the concrete for every side
 * first, then battens behind them unless SoloForro is set, then props on request through
 * UbicarPuntales. Each pass walks the sides by Capa and then by index. Pieces already placed on
 * earlier sides are projected onto the current side as blocked intervals, together with the
 * concrete outline and the fixed pieces, so the walking order decides who gets contested space.
 * Results live in per-side lists that share _lados' indexes, and counters record trimmed battens,
 * sides without battens, moved props and props with no place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// Planificador de los yugos de una columna ya despiezada.
    /// En cada lado se coloca primero una capa de tablones contra el concreto y,
    /// detrás de ella, los barrotes; los puntales se ubican después en los huecos
    /// libres sobre los barrotes. La lógica es geométrica pura: trabaja sobre el
    /// contorno del concreto, los lados de la columna y las piezas fijas.
    /// </summary>
    public sealed class PlanYugosColumna
    {
        /// <summary>
        /// Holds only the non-null sides passed to Calcular; every per-side list and every side
        /// index used by the public methods refers to this filtered list.
        /// </summary>
        private readonly List<LadoColumna> _lados;
        private readonly ParametrosYugo _p;
        private readonly IReadOnlyList<IReadOnlyList<Punto2>> _concreto;
        /// <summary>
        /// One list of spans per side, in that side's length coordinate from Inicio; a span can
        /// start below zero or end past Longitud where it overhangs a corner.
        /// </summary>
        private readonly List<List<Tramo>> _tablones = new List<List<Tramo>>();
        private readonly List<List<Tramo>> _barrotes = new List<List<Tramo>>();
        /// <summary>
        /// Outlines reserved by props already placed on each side; they block props on the other
        /// sides in later UbicarPuntales calls.
        /// </summary>
        private readonly List<List<Punto2[]>> _huellasPuntal = new List<List<Punto2[]>>();
        /// <summary>
        /// Only pieces whose polygon has at least three points reach this list.
        /// </summary>
        private readonly List<PiezaFija> _fijas;

        private PlanYugosColumna(IReadOnlyList<IReadOnlyList<Punto2>> concreto,
            List<LadoColumna> lados, ParametrosYugo p, List<PiezaFija> fijas)
        {
            _concreto = concreto; _lados = lados; _p = p; _fijas = fijas;
            // Adds one empty list per side so that _tablones, _barrotes and _huellasPuntal line up
            // index by index with _lados.
            foreach (var _ in lados) { _tablones.Add(new List<Tramo>()); _barrotes.Add(new List<Tramo>()); _huellasPuntal.Add(new List<Punto2[]>()); }
        }

        public IReadOnlyList<LadoColumna> Lados => _lados;
        /// <summary>
        /// These counters only grow: the barrotes pass sets the first two, and every UbicarPuntales
        /// call adds to the last two.
        /// </summary>
        public int BarrotesRecortados { get; private set; }
        public int LadosSinBarrote { get; private set; }
        public int PuntalesReubicados { get; private set; }
        public int PuntalesSinSitio { get; private set; }

        /// <summary>
        /// The index is into the filtered side list, and an index outside it throws from the list
        /// indexer.
        /// </summary>
        public IReadOnlyList<Tramo> Tablones(int lado) => _tablones[lado];
        public IReadOnlyList<Tramo> Barrotes(int lado) => _barrotes[lado];

        /// <summary>Planifica los yugos de una columna. Los elementos fijos entran como
        /// huella: reservan su sitio para aquello que se planifica y nunca se dibujan aquí.</summary>
        public static PlanYugosColumna Calcular(IReadOnlyList<IReadOnlyList<Punto2>> concreto,
            IReadOnlyList<LadoColumna> lados, ParametrosYugo p, IEnumerable<PiezaFija> fijas = null)
        {
            if (lados == null) throw new ArgumentNullException(nameof(lados));
            if (p == null) throw new ArgumentNullException(nameof(p));
            // A null outline becomes empty and null sides are dropped, so a caller whose list held
            // nulls must not reuse its own indexes.
            var plan = new PlanYugosColumna(concreto ?? Array.Empty<IReadOnlyList<Punto2>>(),
                                            lados.Where(l => l != null).ToList(), p,
                                            fijas?.Where(f => f?.Poligono != null && f.Poligono.Length >= 3).ToList()
                                            ?? new List<PiezaFija>());
            // Boards must come first: the batten pass reads the other sides' boards as obstacles.
            plan.PlanearTablones();
            // Without battens, UbicarPuntales finds no span to stand on and counts every requested
            // prop as having no place.
            if (!p.SoloForro) plan.PlanearBarrotes();
            return plan;
        }

        // ------------------------------------------------------------------
        // Reconocimiento de lados y esquinas.
        // ------------------------------------------------------------------

        /// <summary>Une las caras sueltas en anillos, una por columna: los extremos que
        /// caen a menos de <paramref name="tolerancia"/> comparten nodo. Devuelve null
        /// si falta algo: una columna abierta, con extremos sin emparejar, no es una
        /// columna y el llamador debe saberlo, no recibir un anillo recortado.</summary>
        public static List<IReadOnlyList<Punto2>> Encadenar(
            IReadOnlyList<LadoColumna> lados, double tolerancia)
        {
            // Fewer than three sides can never close a ring.
            if (lados == null || lados.Count < 3) return null;
            var nodos = new List<Punto2>();
            // Reuses the first node within tolerancia of the point, so which node an endpoint
            // joins depends on the order in which the sides are visited.
            int Nodo(Punto2 p)
            {
                for (int j = 0; j < nodos.Count; j++)
                    if (nodos[j].Distancia(p) <= tolerancia) return j;
                nodos.Add(p);
                return nodos.Count - 1;
            }
            var ext = lados.Select(l => (a: Nodo(l.Inicio), b: Nodo(l.Fin))).ToList();
            var porNodo = new List<int>[nodos.Count];
            for (int i = 0; i < nodos.Count; i++) porNodo[i] = new List<int>();
            for (int i = 0; i < ext.Count; i++)
            {
                // Both ends fell on one node, so the side has no real length.
                if (ext[i].a == ext[i].b) return null;  // un lado de largo nulo
                porNodo[ext[i].a].Add(i);
                porNodo[ext[i].b].Add(i);
            }
            // Every node must be shared by exactly two sides; a branch of three or a loose end of
            // one rejects the whole input.
            if (porNodo.Any(l => l.Count != 2)) return null;  // extremos sin pareja

            var anillos = new List<IReadOnlyList<Punto2>>();
            var visto = new bool[lados.Count];
            // Walks each unvisited side around its loop, adding the node it leaves from and
            // stepping to the side's other end, so a ring of n sides yields n points.
            for (int inicio = 0; inicio < lados.Count; inicio++)
            {
                if (visto[inicio]) continue;
                var ring = new List<Punto2>();
                int ladoActual = inicio;
                int nodo = ext[inicio].a;
                while (!visto[ladoActual])
                {
                    visto[ladoActual] = true;
                    ring.Add(nodos[nodo]);
                    nodo = ext[ladoActual].a == nodo ? ext[ladoActual].b : ext[ladoActual].a;
                    // Each node has exactly two sides, so the next side is whichever of the two is
                    // not the current one.
                    ladoActual = porNodo[nodo][0] == ladoActual ? porNodo[nodo][1] : porNodo[nodo][0];
                }
                // Two sides that join the same two nodes close a loop of only two points, which is
                // rejected.
                if (ring.Count < 3) return null;
                anillos.Add(ring);
            }
            return anillos;
        }

        /// <summary>Comprueba que cada lado mira hacia fuera de la sección: un punto a
        /// <paramref name="sonda"/> del centro del lado, por el lado de su normal, cae
        /// fuera del concreto y, por el opuesto, dentro. Devuelve false sin sección o
        /// sin lados.</summary>
        public static bool Coherente(
            IReadOnlyList<IReadOnlyList<Punto2>> seccion, IReadOnlyList<LadoColumna> lados, double sonda)
        {
            if (seccion == null || seccion.Count == 0 || lados == null || lados.Count == 0) return false;
            foreach (var l in lados)
            {
                // The probe starts at half the side's length, on the face itself.
                var m = l.En(l.Longitud * 0.5, 0);
                if (Plano2D.Dentro(seccion, m + l.Normal * sonda)) return false;
                if (!Plano2D.Dentro(seccion, m - l.Normal * sonda)) return false;
            }
            return true;
        }

        /// <summary>Clasifica el extremo de un lado mirando si llega contra otro normal a él:
        /// convexa por fuera dentro, entrante por dentro fuera.</summary>
        public TipoEsquina Esquina(int lado, bool alFinal)
        {
            var a = _lados[lado];
            var p = alFinal ? a.Fin : a.Inicio;
            var sale = alFinal ? a.Direccion : a.Direccion * -1;
            for (int k = 0; k < _lados.Count; k++)
            {
                if (k == lado) continue;
                var o = _lados[k];
                // Skips sides that are not roughly perpendicular; a parallel side gives a dot
                // product of 1 and is ignored.
                if (Math.Abs(o.Normal.Escalar(a.Normal)) > 0.3) continue;
                // Counts as touching only when one end of the other side lies within
                // ToleranciaEsquina of this end.
                bool toca = o.Inicio.Distancia(p) <= _p.ToleranciaEsquina || o.Fin.Distancia(p) <= _p.ToleranciaEsquina;
                if (!toca) continue;
                // Compares the direction leaving this end with the other side's outward normal.
                // For a square side running along +x whose end meets the right face (normal +x),
                // the value is 1, which makes the corner convex.
                double orden = sale.Escalar(o.Normal);
                if (orden > 0.5) return TipoEsquina.Convexa;
                if (orden < -0.5) return TipoEsquina.Entrante;
            }
            // Also reached when a touching side has a dot product within ±0.5.
            return TipoEsquina.Libre;
        }

        /// <summary>Holgura libre en torno a un punto de un lado: los márgenes hasta los
        /// bordes del barrote que lo cubre, o null si no hay ninguno.</summary>
        public (double antes, double despues)? Holgura(int lado, double s)
        {
            // Returns the margins of the first batten containing s.
            foreach (var t in _barrotes[lado])
                if (t.Contiene(s)) return (s - t.Desde, t.Hasta - s);
            return null;
        }

        /// <summary>Se queda con los cruces que anclan en un hueco de verdad.</summary>
        public List<CruceYugo> CrucesValidos(IEnumerable<CruceYugo> cruces, double margen)
        {
            var v = new List<CruceYugo>();
            if (cruces == null) return v;
            foreach (var c in cruces)
            {
                // Crossings naming a side outside the list are dropped silently.
                if (c.LadoA < 0 || c.LadoA >= _lados.Count || c.LadoB < 0 || c.LadoB >= _lados.Count) continue;
                var a = Holgura(c.LadoA, _lados[c.LadoA].ProyeccionLongitudinal(c.Punto));
                var b = Holgura(c.LadoB, _lados[c.LadoB].ProyeccionLongitudinal(c.Punto));
                if (a == null || b == null) continue;
                // Both sides need the margin before and after the point. With a margin of 0.05 and
                // a batten from 0 to 0.4, a point at 0.03 leaves 0.03 before it and is rejected.
                if (Math.Min(a.Value.antes, a.Value.despues) < margen) continue;
                if (Math.Min(b.Value.antes, b.Value.despues) < margen) continue;
                v.Add(c);
            }
            return v;
        }

        /// <summary>
        /// Needs the battens from Calcular. Every placed prop leaves a footprint that blocks props
        /// on other sides in later calls, so the order of calls over the sides matters. Calling
        /// again for the same side adds more footprints.
        /// </summary>
        public IReadOnlyList<double> UbicarPuntales(int lado, IReadOnlyList<double> deseadas,
            double ancho, double alcance)
        {
            var puestos = new List<double>();
            var a = _lados[lado];
            double h = _p.Holgura;
            // The prop band starts behind the battens and is at least 2h deep. With board 0.025,
            // batten 0.05, h 0.005 and reach 0.1, it runs from 0.08 to 0.175.
            double y0 = _p.EspesorTablon + _p.EspesorBarrote + h;
            double y1 = _p.EspesorTablon + _p.EspesorBarrote + Math.Max(alcance, h * 2);
            double mitad = ancho / 2;

            // Tramos del lado donde el puntal cabe entero sobre un barrote.
            var telito = _barrotes[lado].Select(b => (d: Math.Max(b.Desde, 0) + mitad,
                                                      h: Math.Min(b.Hasta, a.Longitud) - mitad))
                                        .Where(r => r.h >= r.d).ToList();
            // An empty request returns nothing and counts nothing.
            if (deseadas == null || deseadas.Count == 0) return puestos;
            if (telito.Count == 0) { PuntalesSinSitio += deseadas.Count; return puestos; }

            var bloqueos = new List<(double d, double h)>();
            Plano2D.Bloqueos(a.Inicio, a.Direccion, a.Normal, y0, y1, _concreto, bloqueos);
            for (int k = 0; k < _lados.Count; k++)
            {
                if (k == lado) continue;
                // Only other sides' boards and battens are projected; this side's own layers lie
                // under the band, not across it.
                AgregarRectangulos(a, y0, y1, k, _tablones[k], 0, _p.EspesorTablon, bloqueos);
                AgregarRectangulos(a, y0, y1, k, _barrotes[k], _p.EspesorTablon, _p.EspesorTablon + _p.EspesorBarrote, bloqueos);
                foreach (var huella in _huellasPuntal[k])
                    Plano2D.Bloqueos(a.Inicio, a.Direccion, a.Normal, y0, y1, new[] { huella }, bloqueos);
            }
            // Los soportes ocupan su huella entera, no solo las capas de madera: un
            // puntal que pasara por encima de uno se pondría a través de él.
            foreach (var f in _fijas)
                Plano2D.Bloqueos(a.Inicio, a.Direccion, a.Normal, y0, y1, new[] { f.Poligono }, bloqueos);
            // Cada bloqueo se ensancha medio puntal por cada lado.
            var ocupados = new List<(double d, double h)>(
                Significativos(bloqueos).Select(b => (b.d - mitad, b.h + mitad)));

            // Cada puntal al hueco libre más cercano de su posición deseada.
            foreach (var d in deseadas)
            {
                // Props already placed in this call forbid centres within ancho + h of theirs,
                // leaving a gap of h. With width 0.1, h 0.01 and a prop at 1.0, centres from 0.89
                // to 1.11 are barred.
                var vecinos = ocupados.Concat(puestos.Select(c => (d: c - ancho - h, h: c + ancho + h))).ToList();
                // A one-point span survives only if that point is not strictly inside an occupied
                // interval; longer spans are cut into free parts with no extra gap.
                var validos = telito
                    .SelectMany(r => r.h <= r.d
                        ? (vecinos.Any(o => r.d > o.d && r.d < o.h)
                            ? new List<(double, double)>()
                            : new List<(double, double)> { (r.d, r.h) })
                        : TramosLibres.Todos(r.d, r.h, vecinos, 0)).ToList();
                if (validos.Count == 0) { PuntalesSinSitio++; continue; }
                double s = Plano2D.MasCercano(validos, d);
                if (double.IsNaN(s)) { PuntalesSinSitio++; continue; }
                // A prop moved further than h from its wish is still placed, but counted as moved.
                if (Math.Abs(s - d) > h) PuntalesReubicados++;
                puestos.Add(s);
                // La huella que reserva el sitio del puntal frente a los de los demás lados.
                _huellasPuntal[lado].Add(Plano2D.Rectangulo(a.Inicio, a.Direccion, a.Normal,
                    s - mitad, s + mitad, y0 - h, y1));
            }
            return puestos;
        }

        // ------------------------------------------------------------------
        // Tablones: la primera capa, contra el concreto.
        // ------------------------------------------------------------------

        private void PlanearTablones()
        {
            double esp = _p.EspesorTablon;
            double h = _p.Holgura;
            // The board band runs from h to esp - h, so a board no thicker than 2h leaves no band.
            if (esp <= h * 2) return;   // no cabe ni para el tope, no hay tablón
            foreach (int i in OrdenPorCapa())
            {
                var a = _lados[i];
                double desde = 0, hasta = a.Longitud;
                // Las extensiones propias del lado mandan; si no las hay, en la capa
                // interior el tablón cubre el espesor del vecino en las esquinas convexas.
                if (!double.IsNaN(a.ExtTablonIni) || !double.IsNaN(a.ExtTablonFin))
                {
                    // NaN marks a missing extension. When only one end has a value, the other end
                    // gets none and the corner rule below does not apply.
                    desde = -(double.IsNaN(a.ExtTablonIni) ? 0 : a.ExtTablonIni);
                    hasta = a.Longitud + (double.IsNaN(a.ExtTablonFin) ? 0 : a.ExtTablonFin);
                }
                else if (a.Capa == 0)
                {
                    // On the inner layer a convex corner stretches the board by one board
                    // thickness to cover the neighbour's board end: a 0.4 side with 0.025 boards
                    // then spans -0.025 to 0.425.
                    if (Esquina(i, false) == TipoEsquina.Convexa) desde = -esp;
                    if (Esquina(i, true) == TipoEsquina.Convexa) hasta = a.Longitud + esp;
                }
                var bloqueos = new List<(double d, double h)>();
                Plano2D.Bloqueos(a.Inicio, a.Direccion, a.Normal, h, esp - h, _concreto, bloqueos);
                for (int k = 0; k < _lados.Count; k++)
                    if (k != i) AgregarRectangulos(a, h, esp - h, k, _tablones[k], 0, esp, bloqueos);
                // Los soportes ocupan el plano: ningún tablón los atraviesa.
                foreach (var f in _fijas)
                    if (f.BloqueaTablones)
                        Plano2D.Bloqueos(a.Inicio, a.Direccion, a.Normal, h, esp - h,
                            new[] { f.Poligono }, bloqueos);
                // Solo los tramos que cubren de verdad una parte del lado.
                foreach ((double d, double h) t in TramosLibres.Todos(desde, hasta, Significativos(bloqueos), h))
                    if (Math.Min(t.h, a.Longitud) - Math.Max(t.d, 0) > h)
                        _tablones[i].Add(new Tramo(t.d, t.h));
            }
        }

        // ------------------------------------------------------------------
        // Barrotes: la segunda capa, entre tablones y puntales.
        // ------------------------------------------------------------------

        private void PlanearBarrotes()
        {
            double esp = _p.EspesorTablon;
            double eb = _p.EspesorBarrote;
            double h = _p.Holgura;
            // A negative default overhang counts as zero.
            double vuelo = Math.Max(0, _p.Vuelo);
            // The minimum batten length is never below 4h.
            double largoMin = Math.Max(_p.LargoMinimoBarrote, h * 4);
            if (eb <= h * 2) return;   // no cabe ni para el tope, no hay arriostre
            foreach (int i in OrdenPorCapa())
            {
                var a = _lados[i];
                double y0 = esp + h;
                double y1 = esp + eb - h;
                var bloqueos = new List<(double d, double h)>();
                Plano2D.Bloqueos(a.Inicio, a.Direccion, a.Normal, y0, y1, _concreto, bloqueos);
                for (int k = 0; k < _lados.Count; k++)
                {
                    if (k != i) AgregarRectangulos(a, y0, y1, k, _tablones[k], 0, esp, bloqueos);
                    // Solo los de la misma capa: los de la cara opuesta ocupan otro plano.
                    if (k != i && _lados[k].Capa == a.Capa)
                        AgregarRectangulos(a, y0, y1, k, _barrotes[k], esp, esp + eb, bloqueos);
                }
                // Los soportes ocupan su plano: ningún barrote los atraviesa.
                foreach (var f in _fijas)
                    if (f.BloqueaBarrote(a.Capa))
                        Plano2D.Bloqueos(a.Inicio, a.Direccion, a.Normal, y0, y1,
                            new[] { f.Poligono }, bloqueos);

                // A side's own overhang overrides the default, and NaN means the side has none of
                // its own.
                double dIni = double.IsNaN(a.VueloIni) ? vuelo : Math.Max(0, a.VueloIni);
                double dFin = double.IsNaN(a.VueloFin) ? vuelo : Math.Max(0, a.VueloFin);
                bool recortado = false;
                foreach ((double d, double h) t in TramosLibres.Todos(-dIni, a.Longitud + dFin, Significativos(bloqueos), h))
                {
                    if (Math.Min(t.h, a.Longitud) - Math.Max(t.d, 0) <= h) continue;
                    // A span that covers the side but is shorter than largoMin is dropped, and the
                    // side is marked as trimmed.
                    if (t.h - t.d < largoMin) { recortado = true; continue; }
                    // The batten counts as trimmed when it falls more than h short of either
                    // intended end.
                    if (t.d > -dIni + h || t.h < a.Longitud + dFin - h) recortado = true;
                    _barrotes[i].Add(new Tramo(t.d, t.h));
                }
                // Each side adds to at most one of the two counters.
                if (_barrotes[i].Count == 0) LadosSinBarrote++;
                else if (recortado) BarrotesRecortados++;
            }
        }

        /// <summary>
        /// Lower Capa values claim space first, and the index only breaks ties.
        /// </summary>
        private IEnumerable<int> OrdenPorCapa() =>
            Enumerable.Range(0, _lados.Count).OrderBy(i => _lados[i].Capa).ThenBy(i => i);

        /// <summary>Proyecta sobre este lado, entre <paramref name="y0"/> e <paramref name="y1"/>,
        /// los rectángulos de las piezas ya decididas de otro lado.</summary>
        private void AgregarRectangulos(LadoColumna a, double y0, double y1, int j,
            IEnumerable<Tramo> tramos, double yIni, double yFin, List<(double d, double h)> destino)
        {
            var b = _lados[j];
            foreach (var t in tramos)
            {
                var r = Plano2D.Rectangulo(b.Inicio, b.Direccion, b.Normal, t.Desde, t.Hasta, yIni, yFin);
                Plano2D.Bloqueos(a.Inicio, a.Direccion, a.Normal, y0, y1, new[] { r }, destino);
            }
        }

        /// <summary>Los bloqueos reales: descarta los que miden menos de media holgura.</summary>
        private IEnumerable<(double d, double h)> Significativos(
            IEnumerable<(double d, double h)> bloqueos) =>
            bloqueos.Where(b => b.h - b.d > _p.Holgura * 0.5);
    }
}
