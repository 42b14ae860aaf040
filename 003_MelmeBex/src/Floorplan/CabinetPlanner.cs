/*
 * Generates ranked furniture layouts for a room. The first requirement, the anchor, is placed in
 * several ways for each of its model options. Each of those starts then grows requirement by
 * requirement in a beam of at most three partial layouts, and the best one is scored on
 * completeness, piece quality and free floor reachable from the entrances. Every placement goes
 * through CanPlaceAll, which checks the outline, islands, obstacles, the model's door rectangles,
 * windows, wall support, neighbours' clearance boxes and access from the entrances. The RoomModel
 * is shared by all these calls, and its Escala scales every clearance box. GenerateLayouts lowers
 * Escala to EscalaMinima for a second pass, so Escala must be set before Resolver runs.
 */
using System; using System.Collections.Generic; using System.Linq; using App.Resources; using MelmeBex.Syneno.Motor;
namespace Floorplan
{
/// <summary>Motor de resolución: genera distribuciones de muebles por reglas con búsqueda en haz.</summary>
public static partial class CabinetPlanner
{
    /// <summary>
    /// Paso is the 5 cm step used when walking positions along a wall, and it also serves as a
    /// tolerance for widths, angles and heights. SeparacionMuro is the 1 cm gap kept from wall
    /// ends, and it doubles as the tolerance in Iguales.
    /// </summary>
    const double Paso = 0.050, SeparacionMuro = 0.010;
    const int Haz = 3;       // layouts que se devuelven por defecto
    public const double EscalaMinima = 0.80;     // se añade si nada cabe a escala completa
    /// <summary>Genera layouts candidatos para todo el pedido, ordenados de mejor a peor; como máximo 'n'.</summary>
    public static List<LayoutCandidate> GenerateLayouts(Room2 planta, EnvironmentSpec pedido, int n = Haz)
    {
        // A room outline needs at least three points to enclose an area, so a request with no
        // requirements or a degenerate outline yields an empty list rather than an error.
        if (pedido.Requisitos.Count == 0 || planta.Contorno.Count < 3) return new List<LayoutCandidate>();
        // A requested count of zero or less is raised to one, so the caller always gets at least
        // one layout.
        n = Math.Max(1, n);
        var mapa = new RoomModel(planta);
        var layouts = Resolver(mapa, pedido, n);
        // Only the first layout returned by the first pass is checked. A second pass is made if
        // there are no layouts at all, or if that first one lacks any piece, including the
        // anchor-missing placeholder built in Resolver.
        if (layouts.Count == 0 || layouts[0].Faltantes.Count > 0)
        {
            // Escala stays at EscalaMinima on the shared map after this point, so every clearance
            // and access box in the second pass is scaled down to 80 %.
            mapa.Escala = EscalaMinima;
            foreach (var l in Resolver(mapa, pedido, n))
            {
                l.HolgurasMinimas = true;
                // Reduced-clearance layouts lose 5 points, so at equal quality a full-clearance
                // layout ranks first. For example, 90 at full scale beats 93 at reduced scale,
                // which becomes 88.
                l.Puntaje = Math.Max(0, l.Puntaje - 5);
                layouts.Add(l);
            }
        }
        var top = new List<LayoutCandidate>();
        foreach (var l in layouts.OrderByDescending(x => x.Puntaje))
            if (top.Count < n && !top.Any(k => EsIgual(k, l))) top.Add(l);
        // Names get the 1-based rank, and the flag decides which suffix string is appended.
        for (int i = 0; i < top.Count; i++) top[i].Nombre = string.Format(StringTable.GetString1594(), i + 1, top[i].Nombre) + (top[i].HolgurasMinimas ? StringTable.GetString6942() : StringTable.DecodedString195());
        return top;
    }
    static List<LayoutCandidate> Resolver(RoomModel mapa, EnvironmentSpec pedido, int n)
    {
        // The first requirement in the request is always treated as the anchor that every layout
        // is built around.
        var ancla = pedido.Requisitos[0];
        var cfgs = Resolver(mapa, pedido, ancla, n);
        // si el ancla no cabe, se prueban también los modelos más pequeños de la misma forma
        if (cfgs.Count == 0)
        {
            // The smallest footprint, width times depth, among the anchor's own options is the
            // threshold for catalogue models.
            var menor = ancla.Opciones.Min(o => o.Ancho * o.Fondo);
            // Candidates must share shape and layer with the anchor's first option and be strictly
            // smaller than its smallest footprint, by more than 1e-6. They are listed from largest
            // to smallest, so each is tried only after the anchor's own options.
            var grande = FurnitureCatalog.Todos.Where(o => o.Forma == ancla.Opciones[0].Forma
                    && o.Ancho * o.Fondo < menor - 1e-6 && o.Capa == ancla.Opciones[0].Capa)
                .OrderByDescending(o => o.Ancho * o.Fondo).ToList();
            if (grande.Count > 0)
            {
                // A copy of the request is built so that the caller's EnvironmentSpec and the
                // anchor's option list are left unchanged. Only the anchor clone gets the extended
                // options, and the other requirements are reused as they are.
                var upPedido = new EnvironmentSpec { Tipo = pedido.Tipo };
                upPedido.Requisitos.Add(ancla with { });
                upPedido.Requisitos[0].Opciones = ancla.Opciones.Concat(grande).ToList();
                upPedido.Requisitos.AddRange(pedido.Requisitos.Skip(1));
                pedido = upPedido;
                ancla = pedido.Requisitos[0];
                cfgs = Resolver(mapa, pedido, ancla, n);
            }
        }
        var layouts = new List<LayoutCandidate>();
        if (cfgs.Count == 0)
        {
            // When no option fits, a single placeholder layout is returned with no pieces and the
            // anchor listed as missing. Puntuar never scores it, and it triggers the second pass
            // in GenerateLayouts.
            var l = new LayoutCandidate { Nombre = StringTable.GetString6943() + ancla.Opciones[0].Nombre.ToLowerInvariant() };
            l.Faltantes.Add(ancla.Opciones[0].Nombre);
            layouts.Add(l);
            return layouts;
        }
        // Each anchor placement becomes one finished layout, and it carries the index of the
        // option it used, which Puntuar turns into a penalty.
        foreach (var (p0, despazo) in cfgs)
            layouts.Add(Resolver(mapa, pedido, p0, despazo));
        return layouts;
    }
    static List<(PieceGroup, int)> Resolver(RoomModel mapa, EnvironmentSpec pedido, Requirement ancla, int n)
    {
        var res = new List<(PieceGroup, int)>();
        var l0 = new LayoutCandidate();
        int despazo = 0;
        // Each anchor option is tried on its own through fijarOpcion, so later, usually less
        // preferred options still produce starts even when earlier ones fit.
        while (despazo < ancla.Opciones.Count)
        {
            // At least six distinct placements are asked for per option, or n + 1 if that is
            // larger. Placements are treated as the same when their main pieces lie within 0.6 m
            // with the same shape, turn and width.
            foreach (var o in ResolverSillon(mapa, l0, ancla, null, pedido.Requisitos, despazo, Math.Max(n + 1, 6), 0.6))
                res.Add((o, despazo));
            despazo++;
        }
        return res;
    }
    static LayoutCandidate Resolver(RoomModel mapa, EnvironmentSpec pedido, PieceGroup grupo, int despazo)
    {
        var ancla = pedido.Requisitos[0];
        var l = new LayoutCandidate { Nombre = grupo.Descripcion };
        // The anchor counts as both requested and placed, because every group reaching this method
        // has already passed CanPlaceAll.
        l.PesoPedido += PesoReq(ancla);
        l.PesoColocado += PesoReq(ancla);
        l.Piezas.AddRange(grupo.Piezas);
        // For a kitchen-line anchor, wall cabinets are stacked over its low cabinets before any
        // other requirement is placed, so later pieces must respect them.
        if (ancla.Regla == Regla.LineaCocina) ArmarSubgrupos(mapa, l.Piezas, ancla);
        var haz = new List<LayoutCandidate> { l };
        foreach (var r in pedido.Requisitos.Skip(1))
        {
            var ampliado = new List<LayoutCandidate>();
            foreach (var l0 in haz)
            {
                // The parent is looked up in each branch separately, because different branches
                // may have placed different pieces or none.
                var padre0 = r.Padre == null ? null : l0.Piezas.FirstOrDefault(p => p.Requisito == r.Padre);
                // Single mandatory pieces with their own placement rule branch the beam, one copy
                // per distinct placement. They are skipped when their parent requirement exists
                // but was not placed, or when a refrigerator is already in the layout. In the last
                // case PlanificarAcciones returns at once and the requirement adds no weight.
                if (EsSillon(r) && (r.Padre == null || padre0 != null) && !RefrigeradorColocado(r, l0))
                {
                    // Up to three alternatives are asked for, merged when their main pieces lie
                    // within 0.5 m.
                    var sillas = ResolverSillon(mapa, l0, r, padre0, pedido.Requisitos, null, 3, 0.5);
                    if (sillas.Count == 0)
                    {
                        // With no placement the branch is kept rather than dropped. Only the
                        // requested weight grows, which lowers its completeness.
                        l0.PesoPedido += PesoReq(r);
                        l0.Faltantes.Add(r.Opciones[0].Nombre);
                        ampliado.Add(l0);
                    }
                    else foreach (var s in sillas)
                    {
                        // Each alternative needs its own clone, because the branch objects are
                        // extended in place further on.
                        var l1 = l0.Clone();
                        l1.PesoPedido += PesoReq(r); l1.PesoColocado += PesoReq(r);
                        l1.Piezas.AddRange(s.Piezas);
                        ampliado.Add(l1);
                    }
                    continue;
                }
                // All other requirements change the branch in place instead of branching. It is
                // still added once, so the beam never shrinks to zero and the First call below
                // always finds a layout.
                PlanificarAcciones(mapa, l0, r, pedido.Requisitos, true);
                ampliado.Add(l0);
            }
            // se conservan las 3 mejores ramas
            haz = ampliado.OrderByDescending(Puntaje).Take(3).ToList();
        }
        // The full Puntuar runs on the surviving branches only, because Libre walks the whole
        // grid.
        foreach (var x in haz)
            Puntuar(mapa, x, despazo);
        return haz.OrderByDescending(x => x.Puntaje).First();
    }
    /// <summary>Requisito de una sola pieza obligatoria con regla de colocación propia (muro, esquina, libre...).</summary>
    private static bool EsSillon(Requirement r)
    {
        // The rule lists below cover placements that depend on walls or free floor, where trying
        // several alternatives changes what fits afterwards.
        bool solo = !r.Opcional && r.Cantidad == 1;
        return solo && (r.Regla == Regla.Muro || r.Regla == Regla.MuroInverso || r.Regla == Regla.Esquina
                        || r.Regla == Regla.Libre || r.Regla == Regla.Frente || r.Regla == Regla.Opuesto);
    }
    /// <summary>
    /// Optional requirements weigh half. For example, an optional piece of weight 2 adds 1 to both
    /// the requested and the placed totals.
    /// </summary>
    static double PesoReq(Requirement r) => (r.Opcional ? 0.5 : 1) * r.Peso;
    static double Puntaje(LayoutCandidate l) => (l.PesoPedido > 0 ? l.PesoColocado / l.PesoPedido : 0)
        + 0.15 * (l.Piezas.Count > 0 ? l.Piezas.Average(p => p.Calidad) : 0);
    static void Puntuar(RoomModel mapa, LayoutCandidate l, int despazo)
    {
        double completitud = l.PesoPedido > 0 ? l.PesoColocado / l.PesoPedido : 0;
        double calidad = l.Piezas.Count > 0 ? l.Piezas.Average(p => p.Calidad) : 0;
        double espacio = Libre(mapa, l.Piezas);                // espacio libre alcanzable desde las entradas
        // For example, completeness 1, quality 0.8 and free space 0.9 give 100 × (0.70 + 0.16 +
        // 0.09) = 95. With anchor option index 2 the result is 95 − 8 = 87, and it is clamped at
        // 0.
        l.Puntaje = Math.Max(0, Math.Round(100 * (0.70 * completitud + 0.20 * calidad + 0.10 * espacio) - 4 * despazo));
    }
    static bool RefrigeradorColocado(Requirement r, LayoutCandidate l)
        => r.Opciones.Any(o => o.Forma == Forma.Refrigerador) && l.Piezas.Any(p => p.Modelo.Forma == Forma.Refrigerador);

    // ---------------- planificador de un requisito ----------------
    static void PlanificarAcciones(RoomModel mapa, LayoutCandidate l, Requirement req, IReadOnlyList<Requirement> resto, bool conHijos)
    {
        // A refrigerator requirement that is already satisfied is dropped without adding requested
        // weight, so it neither helps nor hurts completeness.
        if (RefrigeradorColocado(req, l)) return;
        List<PlacedPiece> padres;
        // Without a parent requirement the list holds a single null, so the general branch runs
        // once with no parent piece.
        if (req.Padre != null) padres = l.Piezas.Where(p => p.Requisito == req.Padre).ToList();
        else padres = new List<PlacedPiece> { null };
        if (padres.Count == 0)
        {
            // A child whose parent was not placed counts as missing only when mandatory. Its
            // weight is multiplied by its quantity, with a minimum of one.
            if (!req.Opcional)
            {
                l.PesoPedido += PesoReq(req) * Math.Max(1, req.Cantidad);
                l.Faltantes.Add(req.Opciones[0].Nombre);
            }
            return;
        }
        // Pieces placed on top get one piece per parent. Each parent adds one requested weight,
        // and only options no wider than the parent plus 5 cm are tried.
        if (req.Regla == Regla.Encima)
        {
            foreach (var padre in padres)
            {
                l.PesoPedido += PesoReq(req);
                var mejor = req.Opciones.Where(o => o.Ancho <= padre.Modelo.Ancho + Paso)
                    .SelectMany(o => Candidatos(mapa, l.Piezas, req, o, padre))
                    .OrderByDescending(g => g.Puntaje)
                    .FirstOrDefault(g => CanPlaceAll(mapa, l.Piezas, g.Piezas));
                if (mejor != null)
                {
                    l.Piezas.AddRange(mejor.Piezas);
                    l.PesoColocado += PesoReq(req);
                }
            }
            return;
        }
        // Beyond this point only the first parent piece is used, even when several were placed.
        var padre0 = padres[0];
        bool alrededor = req.Regla == Regla.Costados || req.Regla == Regla.Atras || req.Regla == Regla.Alrededor || req.Regla == Regla.LateralMesa;
        // A quantity of zero means one piece per seat of the parent model. For example, a table
        // with 6 seats asks for 6 chairs, and with no parent or no seats it asks for one.
        int cuantas = req.Cantidad > 0 ? req.Cantidad : Math.Max(1, padre0?.Modelo.Asientos ?? 1);
        l.PesoPedido += PesoReq(req) * cuantas;
        int puestas = 0;
        // Rules around a parent take the candidates of one option until the count is reached.
        // Later options are tried only if the current one places nothing, so one option is never
        // mixed with another.
        if (alrededor)
        {
            foreach (var o in req.Opciones)
            {
                foreach (var g in Candidatos(mapa, l.Piezas, req, o, padre0).OrderByDescending(x => x.Puntaje))
                {
                    if (puestas >= cuantas) break;
                    if (!CanPlaceAll(mapa, l.Piezas, g.Piezas)) continue;
                    l.Piezas.AddRange(g.Piezas);
                    puestas++;
                }
                if (puestas > 0) break;
            }
        }
        else
        {
            // When later requirements hang from this one with weight of at least 1, the placement
            // is chosen by how much of those children still fits. The flag is false inside
            // Desahogo, which keeps that look-ahead from recursing.
            bool conSillon = conHijos && resto.Any(r => r.Padre == req.Id && r.Peso >= 1);
            for (int i = 0; i < cuantas; i++)
            {
                // l.Piezas is the same list that receives the pieces, so each repeat is tested
                // against the copies already placed and cannot land on them.
                var g = conSillon ? ResolverSillon(mapa, l, req, padre0, resto, null, 1, 0).FirstOrDefault() : MejorCandidato(mapa, l.Piezas, req, padre0);
                if (g == null) break;
                l.Piezas.AddRange(g.Piezas);
                puestas++;
            }
        }
        l.PesoColocado += PesoReq(req) * puestas;
        // A shortfall is reported only for mandatory requirements. When more than one piece was
        // asked for, the missing and total counts are appended through a format string.
        if (puestas < cuantas && !req.Opcional)
            l.Faltantes.Add(req.Opciones[0].Nombre + (cuantas > 1 ? string.Format(StringTable.GetString6944(), cuantas - puestas, cuantas) : StringTable.DecodedString195()));
    }
    static PieceGroup MejorCandidato(RoomModel mapa, List<PlacedPiece> piezas, Requirement req, PlacedPiece padre)
    {
        // Options are tried in their listed order, and the first option with any piece that fits
        // wins, even if a later option would score higher.
        foreach (var o in req.Opciones)
        {
            var g = Candidatos(mapa, piezas, req, o, padre).OrderByDescending(x => x.Puntaje).FirstOrDefault(x => CanPlaceAll(mapa, piezas, x.Piezas));
            if (g != null) return g;
        }
        return null;
    }
    static List<PieceGroup> ResolverSillon(RoomModel mapa, LayoutCandidate l0, Requirement req, PlacedPiece padre,
                                       IReadOnlyList<Requirement> resto, int? fijarOpcion, int alcance, double umbral)
    {
        var similares = resto.Where(r => r.Padre == req.Id && r.Peso >= 1).ToList();
        // The number of fitting candidates kept per option is 40 for a fixed option, 16 when there
        // are children to test, and otherwise three times the requested count.
        int amp = fijarOpcion != null ? 40 : (similares.Count > 0 ? 16 : alcance * 3);
        var cfgs = new List<(PieceGroup cfg, double score)>();
        // A fixed option limits the search to that one index. Otherwise every option is a
        // candidate, in listed order.
        var idxs = fijarOpcion != null ? new[] { fijarOpcion.Value } : Enumerable.Range(0, req.Opciones.Count).ToArray();
        foreach (int idx in idxs)
        {
            var cons = new List<PieceGroup>();
            foreach (var c in Candidatos(mapa, l0.Piezas, req, req.Opciones[idx], padre).OrderByDescending(x => x.Puntaje))
            {
                if (cons.Count >= amp) break;
                // Candidates whose main pieces lie within 25 cm of one already kept, with the same
                // shape, turn and width, are skipped before the more costly fit test.
                if (cons.Any(k => Iguales(k, c, 0.25))) continue; // 25 cm
                if (!CanPlaceAll(mapa, l0.Piezas, c.Piezas)) continue;
                cons.Add(c);
            }
            foreach (var c in cons)
                cfgs.Add((c, c.Puntaje - 0.08 * idx + (similares.Count > 0 ? Desahogo(mapa, l0, c, similares, resto) : 0)));
            // Without a fixed option or children, the search stops at the first option that yields
            // anything, so later options are only a fallback.
            if (fijarOpcion == null && similares.Count == 0 && cons.Count > 0) break;
        }
        var res = new List<PieceGroup>();
        foreach (var (cand, _) in cfgs.OrderByDescending(e => e.score))
        {
            if (res.Count >= alcance) break;
            // With a threshold of 0 the position test never matches, since a distance is never
            // below 0, so groups that have pieces are never merged here.
            if (res.Any(k => Iguales(k, cand, umbral))) continue;
            res.Add(cand);
        }
        return res;
    }
    /// <summary>Desahogo: fracción del peso de los requisitos hijos que aún se coloca tras añadir 'c' al layout.</summary>
    static double Desahogo(RoomModel mapa, LayoutCandidate l, PieceGroup c, List<Requirement> similares, IReadOnlyList<Requirement> resto)
    {
        // The work is done on a clone, so the layout under evaluation is not changed by this
        // trial.
        var tmp = l.Clone();
        tmp.Piezas.AddRange(c.Piezas);
        double pedidoAntes = tmp.PesoPedido, colocadoAntes = tmp.PesoColocado;
        // Children are planned without their own look-ahead, because the flag is false.
        foreach (var r in similares) PlanificarAcciones(mapa, tmp, r, resto, false);
        double pedidoUtil = tmp.PesoPedido - pedidoAntes;
        // For example, children of weight 1 and 2 that are both requested, of which only the
        // second is placed, give 2/3. When nothing new is requested the result is 1, so the
        // candidate is not penalised.
        return pedidoUtil > 0 ? (tmp.PesoColocado - colocadoAntes) / pedidoUtil : 1;
    }
    /// <summary>El modelo tal cual y, si admite más anchura, una variante ajustada al largo del muro.</summary>
    static IEnumerable<FurnitureItem> AnchosVariantes(FurnitureItem m, double largoMuro)
    {
        yield return m;
        // The wall length minus 2 cm is rounded down to whole centimetres. For example, a 2.374 m
        // wall gives 2.35 m.
        double ancho = Math.Floor((largoMuro - 0.02) * 100) / 100;
        // The variant exists only when the model can stretch, when the new width exceeds the base
        // width by more than one step, and when it stays within the maximum width. For example, a
        // base of 2.00 m and a maximum of 2.40 m on a 2.374 m wall yield 2.35 m.
        if (m.AnchoMaximo > m.Ancho && ancho > m.Ancho + Paso && ancho <= m.AnchoMaximo)
        {
            // The variant gets its own key, built from the base key and the width in centimetres,
            // so it can be told apart from the base model.
            var v = m with { Ancho = ancho, Clave = string.Format(StringTable.GetString9220(), m.Clave, ancho * 100) };
            yield return v;
        }
    }
    /// <summary>Mezcla la calidad con la cercanía a la pieza padre más próxima.</summary>
    static double CercaniaPadre(List<PlacedPiece> piezas, Requirement req, OrientedRect caja, double calidad)
    {
        if (req.Padre == null) return calidad;
        var padres = piezas.Where(p => p.Requisito == req.Padre).ToList();
        if (padres.Count == 0) return calidad;
        double d = padres.Min(p => Vector2D.Distance(p.Caja.Centro, caja.Centro));
        // Half of the result is quality and half decays with the distance to the nearest parent
        // piece. At 1.5 m the second half is 0.5 × e⁻¹ ≈ 0.18, and with no parent requirement or
        // no placed parent the quality is returned unchanged.
        return 0.5 * calidad + 0.5 * Math.Exp(-d / 1.5);
    }
    /// <summary>Posiciones a lo largo de un muro de largo 'largo' para una pieza de ancho 'ancho'.</summary>
    static IEnumerable<double> Posiciones(double largo, double ancho)
    {
        // The centre range keeps the whole piece plus 1 cm clear of each end of the wall.
        double min = ancho * 0.5 + SeparacionMuro, max = largo - ancho * 0.5 - SeparacionMuro;
        if (max < min)
        {
            // A piece too wide for the wall gets only the midpoint. The fit tests decide later
            // whether it is accepted.
            yield return largo * 0.5;
            yield break;
        }
        yield return min;
        // For example, a 1.0 m wall and a 0.6 m piece give the range 0.31 to 0.69. The values
        // yielded are 0.31, 0.36 and so on up to 0.66, and then the end value 0.69 is added so
        // both ends are always tried.
        for (double t = min + Paso; t < max - 1e-6; t += Paso) yield return t;
        if (max > min + 1e-6) yield return max;
    }
    /// <summary>Posiciones libres en la malla, de la más holgada a la menos, en dos orientaciones.</summary>
    static IEnumerable<PieceGroup> PosicionesLibres(RoomModel mapa, List<PlacedPiece> piezas, Requirement req, FurnitureItem m, Func<Vector2D, double, double, PlacedPiece> pieza)
    {
        var ocupado = mapa.OccupancyFor(piezas);
        var distancias = mapa.Malla.DistanceField(ocupado);
        double alcance = Math.Max(m.Ancho, m.Fondo) * 0.5 + (m.Asientos > 0 ? 0.95 : Math.Max(m.ZonaFrente, 0.6));
        var celdas = new List<(int, double)>();
        for (int i = 0; i < distancias.Length; i++)
            if (ocupado[i] == 0 && distancias[i] < double.MaxValue) celdas.Add((i, distancias[i] + 0.28));
        var usados = new List<Vector2D>();
        foreach (var (indice, holgura) in celdas.OrderByDescending(c => c.Item2))
        {
            // The flat cell index is split by Columns into two grid coordinates, which are passed to
            // CellCenter to get the centre.
            var centro = mapa.Malla.CellCenter(indice % mapa.Malla.Columns, indice / mapa.Malla.Columns);
            // Centres closer than 25 cm to one already used are skipped, which spreads the
            // candidates over the room.
            if (usados.Any(u => Vector2D.Distance(u, centro) < 0.25)) continue;
            usados.Add(centro);
            // No more than 40 centres are used, so at most 80 groups are produced, two turns per
            // centre.
            if (usados.Count > 40) yield break;
            // The reference reach is half the larger side of the piece plus 0.95 for seats, or
            // plus its front zone with a minimum of 0.6. Quality is the clearance divided by that
            // reach, capped at 1.
            double calidad = Math.Min(1, holgura / alcance);
            if ((req.Pref & Pref.CercaVentana) != 0 && mapa.Planta.Ventanas.Count > 0)
                calidad = 0.7 * calidad + 0.3 * (1 - mapa.Planta.Ventanas.Min(v => Vector2D.Distance(v.Centro, centro)) / mapa.Diagonal);
            var g = new PieceGroup { Puntaje = calidad, Descripcion = m.Nombre + StringTable.GetString9221() };
            g.Piezas.Add(pieza(centro, mapa.Malla.Angulo, calidad));
            yield return g;
            // The quarter-turn copy scores 0.02 lower, so on ties the grid-aligned turn is tried
            // first.
            var g2 = new PieceGroup { Puntaje = calidad - 0.02, Descripcion = m.Nombre + StringTable.GetString9222() };
            g2.Piezas.Add(pieza(centro, mapa.Malla.Angulo + Math.PI / 2, calidad - 0.02));
            yield return g2;
        }
    }
    /// <summary>Emplazamientos de sillas de modelo 'silla' alrededor de la pieza padre (mesa o barra).</summary>
    static IEnumerable<PlacedPiece> Variantes(PlacedPiece mesa, FurnitureItem silla, Func<Vector2D, double, double, PlacedPiece> pieza)
    {
        var caja = mesa.Caja;
        // sillas repartidas a lo largo de los dos lados largos, mirando a la mesa
        int cols = Math.Max(1, (int)Math.Floor((caja.Ancho + Paso) / 0.62));
        var sillas = new List<PlacedPiece>();
        for (int ci = 0; ci < cols; ci++)
        {
            // Chairs are centred in equal slots along the width. For two columns on a 1.2 m table
            // they sit at −0.3 and +0.3.
            double t = -caja.Ancho * 0.5 + caja.Ancho * (ci + 0.5) / cols;
            foreach (int s in new[] { 1, -1 })
            {
                // Each chair centre sits 10 cm closer than touching, so the chair overlaps the
                // table. CanPlaceAll allows a seat to overlap only its own parent.
                var cen = caja.Centro + caja.EjeX * t + caja.EjeY * (s * (caja.Fondo * 0.5 + silla.Fondo * 0.5 - 0.10));
                // The heading points back along the table's Y axis, so each chair faces the table.
                sillas.Add(pieza(cen, OrientedRect.Heading(caja.EjeY * -s), 1));
            }
        }
        foreach (var silla2 in sillas) yield return silla2;
        // Stools, and tables shallower than 0.70 m, get no chairs at the ends.
        if (silla.Forma == Forma.Taburete || caja.Fondo < 0.70) yield break;
        // una silla en cada cabecera
        foreach (int s in new[] { 1, -1 })
        {
            var cen = caja.Centro + caja.EjeX * (s * (caja.Ancho * 0.5 + silla.Fondo * 0.5 - 0.10));
            // Chairs at the ends have quality 0.9 instead of 1, so they rank after the side
            // chairs.
            yield return pieza(cen, OrientedRect.Heading(caja.EjeX * -s), 0.9);
        }
    }
    /// <summary>Nota de 0 a 1 de una posición en el muro según las preferencias del requisito.</summary>
    static double Preferencia(RoomModel mapa, Requirement req, FurnitureItem m, OrientedRect caja, WallSegment muro, double t)
    {
        var planta = mapa.Planta;
        var notas = new List<double>();
        var pref = req.Pref;
        if ((pref & Pref.Esquina) != 0)
        {
            // The gap is measured to the nearer end of the wall. A gap of 0.4 m gives e⁻¹ ≈ 0.37,
            // and a piece flush in the corner gives 1.
            double hueco = Math.Max(0, Math.Min(t - m.Ancho * 0.5, muro.Largo - t - m.Ancho * 0.5));
            notas.Add(Math.Exp(-hueco / 0.4));
        }
        // The mark falls linearly from 1 at the wall's midpoint to 0 at its ends. The half length
        // has a minimum of 0.1 m, so very short walls do not cause a division by zero.
        if ((pref & Pref.Centrado) != 0) notas.Add(1 - Math.Min(1, Math.Abs(t - muro.Largo * 0.5) / Math.Max(0.1, muro.Largo * 0.5)));
        if ((pref & Pref.MuroLargo) != 0) notas.Add(muro.Largo / mapa.LadoMayor);
        // With no doors, half the diagonal is used as the distance, which gives 0.5 for both door
        // preferences.
        double puerta = planta.Puertas.Count == 0 ? mapa.Diagonal * 0.5 : planta.Puertas.Min(p => Vector2D.Distance(p.Centro, caja.Centro));
        if ((pref & Pref.LejosPuerta) != 0) notas.Add(Math.Min(1, puerta / mapa.Diagonal));
        if ((pref & Pref.CercaPuerta) != 0) notas.Add(1 - Math.Min(1, puerta / mapa.Diagonal));
        if ((pref & Pref.VerPuerta) != 0 && planta.Puertas.Count > 0)
        {
            var p0 = planta.Puertas.OrderBy(p => Vector2D.Distance(p.Centro, caja.Centro)).First();
            var dir = p0.Centro - caja.Centro;
            dir = dir.Normalized();
            // The dot product between the direction to the nearest door and the piece's front,
            // from −1 to 1, is mapped to 0 to 1. Facing the door gives 1 and turning away from it
            // gives 0.
            notas.Add((dir.Dot(caja.Frente) + 1) * 0.5);
        }
        bool bajoVentana = planta.EnumerateOpeningsNearWall(muro, t - m.Ancho * 0.5, t + m.Ancho * 0.5, 0.35).Any();
        if ((pref & Pref.CercaVentana) != 0)
        {
            double ventana = planta.Ventanas.Count == 0 ? mapa.Diagonal : planta.Ventanas.Min(v => Vector2D.Distance(v.Centro, caja.Centro));
            // A piece below 0.95 m sitting under a window opening gets a full mark. Any other
            // piece is marked by its distance to the nearest window.
            notas.Add(bajoVentana && m.Alto < 0.95 ? 1 : 1 - Math.Min(1, ventana / mapa.Diagonal));
        }
        if ((pref & Pref.EvitaVentana) != 0) notas.Add(bajoVentana ? 0.1 : 1);
        // With no preference set the mark is a neutral 0.5. Otherwise it is the plain average of
        // the marks collected.
        double nota = notas.Count == 0 ? 0.5 : notas.Average();
        double holgura = Math.Min(t - m.Ancho * 0.5, muro.Largo - t - m.Ancho * 0.5);
        // A leftover gap of 3 to 45 cm at the nearer end of the wall cuts the mark by 15 %. Being
        // flush, or leaving more room, is not penalised.
        if (holgura > 0.03 && holgura < 0.45) nota *= 0.85;
        return Math.Max(0, Math.Min(1, nota));
    }
    /// <summary>Zonas de holgura de la pieza; las marcadas como alternativas basta con que una quede libre.</summary>
    public static IEnumerable<(OrientedRect, bool)> PieceClearanceBoxes(PlacedPiece p, double escala = 1)
    {
        var m = p.Modelo;
        var caja = p.Caja;
        // In the piece's local frame the front faces negative Y and the back positive Y. Zone
        // depths are multiplied by the scale, while the widths stay unscaled.
        double ancho = m.Ancho * 0.5, fondo = m.Fondo * 0.5;
        double atras = m.ZonaAtras * escala, lados = m.ZonaLados * escala;
        bool parcial = FrenteParcial(m);
        // A partial front yields three candidate strips flagged as alternatives, so only one of
        // them has to stay clear. A full-width front is mandatory.
        foreach (var zona in ZonasFrente(p, escala)) yield return (zona, parcial);
        if (atras > 0) yield return (caja.FromExtents(-ancho, ancho, fondo, fondo + atras), false);
        if (lados > 0)
        {
            // The two side zones are mandatory unless the model marks them as alternatives. In
            // that case one free side is enough.
            yield return (caja.FromExtents(-ancho - lados, -ancho, -fondo, fondo), m.LadosAlternativos);
            yield return (caja.FromExtents(ancho, ancho + lados, -fondo, fondo), m.LadosAlternativos);
        }
    }
    /// <summary>
    /// A front zone counts as partial only when its width is set and narrower than the piece by
    /// more than one step.
    /// </summary>
    static bool FrenteParcial(FurnitureItem m) => m.ZonaFrenteAncho > 0 && m.ZonaFrenteAncho < m.Ancho - Paso;
    static IEnumerable<OrientedRect> ZonasFrente(PlacedPiece p, double escala)
    {
        var m = p.Modelo;
        double frente = m.ZonaFrente * escala;
        if (frente <= 0) yield break;
        var caja = p.Caja;
        double ancho = m.Ancho * 0.5, fondo = m.Fondo * 0.5;
        if (!FrenteParcial(m))
        {
            yield return caja.FromExtents(-ancho, ancho, -fondo - frente, -fondo);
            yield break;
        }
        double zona = m.ZonaFrenteAncho;
        // The strips are aligned left, centred and aligned right. For example, a 1.2 m piece with
        // a 0.6 m zone gives x ranges −0.6 to 0, −0.3 to 0.3 and 0 to 0.6.
        foreach (double x in new[] { -ancho, -zona * 0.5, ancho - zona })
            yield return caja.FromExtents(x, x + zona, -fondo - frente, -fondo);
    }
    /// <summary>Zonas de acceso de la pieza: las de mayor holgura, si superan 33 cm.</summary>
    static IEnumerable<OrientedRect> ZonasAcceso(PlacedPiece p, double escala)
    {
        var m = p.Modelo;
        // Low cabinets never need an access zone, so they are never rejected for being
        // unreachable.
        if (m.Forma == Forma.MuebleBajo) yield break;
        double frente = m.ZonaFrente * escala, atras = m.ZonaAtras * escala, lados = m.ZonaLados * escala;
        double mayor = Math.Max(frente, Math.Max(atras, lados));
        if (mayor <= 0.33) yield break;
        var caja = p.Caja;
        double ancho = m.Ancho * 0.5, fondo = m.Fondo * 0.5;
        // Every zone whose depth equals the largest one, within 1e-9, is returned, so ties give
        // several access options.
        if (frente >= mayor - 1e-9)
            foreach (var z in ZonasFrente(p, escala)) yield return z;
        if (atras >= mayor - 1e-9) yield return caja.FromExtents(-ancho, ancho, fondo, fondo + atras);
        if (lados >= mayor - 1e-9)
        {
            yield return caja.FromExtents(-ancho - lados, -ancho, -fondo, fondo);
            yield return caja.FromExtents(ancho, ancho + lados, -fondo, fondo);
        }
    }
    static bool ZonaLibre(RoomModel mapa, OrientedRect zona, string grupo, IEnumerable<PlacedPiece> piezas)
    {
        var planta = mapa.Planta;
        // Unlike the checks on pieces, this test ignores door rectangles. Pieces in the same
        // group, or on other layers, do not block the zone.
        if (!Geometry2D.ContainsRect(planta.Contorno, zona, SeparacionMuro)) return false;
        foreach (var isla in planta.Islas) if (Geometry2D.OverlapsRect(isla, zona, 0.005)) return false;
        foreach (var ob in planta.Obstaculos) if (OrientedRect.Overlaps(ob.Huella, zona, 0.005)) return false;
        foreach (var o in piezas) if (o.Capa == Capa.Normal && o.Grupo != grupo && OrientedRect.Overlaps(o.Caja, zona, 0.005)) return false;
        return true;
    }
    /// <summary>Comprueba que las piezas 'nuevas' caben junto a las 'existentes' sin tapar holguras ni accesos.</summary>
    public static bool CanPlaceAll(RoomModel mapa, List<PlacedPiece> existentes, List<PlacedPiece> nuevas)
    {
        var planta = mapa.Planta;
        // New pieces are appended as each one passes, so later pieces in the same call are tested
        // against the earlier ones.
        var todas = new List<PlacedPiece>(existentes);
        foreach (var p in nuevas)
        {
            var c = p.Caja;
            switch (p.Capa)
            {
                case Capa.Encima:
                    // A piece placed on top must have its centre inside its parent's box, inflated
                    // by 2 cm.
                    if (p.Padre == null || !p.Padre.Caja.Inflated(0.02).Contains(c.Centro, 0)) return false;
                    break;
                case Capa.Pared:
                    if (!ApoyaEnMuro(planta, p)) return false;
                    if (p.Modelo.AlturaBase + p.Modelo.Alto > planta.AlturaLibre - Paso) return false;
                    foreach (var s in todas) if (s.Capa == Capa.Pared && OrientedRect.Overlaps(s.Caja, c, 0.005)) return false;
                    // A wall piece may hang over its own parent. Any other normal piece taller
                    // than the wall piece's base height blocks it.
                    foreach (var v in todas) if (v.Capa == Capa.Normal && v.Modelo.Alto > p.Modelo.AlturaBase && !ReferenceEquals(v, p.Padre) && OrientedRect.Overlaps(v.Caja, c, 0.005)) return false;
                    break;
                case Capa.Suelo:
                    if (!Geometry2D.ContainsRect(planta.Contorno, c, -0.05)) return false;
                    foreach (var isla in planta.Islas) if (Geometry2D.OverlapsRect(isla, c, 0.005)) return false;
                    foreach (var ob in planta.Obstaculos) if (OrientedRect.Overlaps(ob.Huella, c, 0.005)) return false;
                    foreach (var puerta in mapa.Puertas) if (OrientedRect.Overlaps(puerta, c, 0.005)) return false;
                    foreach (var s in todas) if (s.Capa == Capa.Suelo && OrientedRect.Overlaps(s.Caja, c, 0.005)) return false;
                    break;
                default:
                    if (!Geometry2D.ContainsRect(planta.Contorno, c, 0.005)) return false;
                    foreach (var isla in planta.Islas) if (Geometry2D.OverlapsRect(isla, c, 0.005)) return false;
                    foreach (var ob in planta.Obstaculos) if (OrientedRect.Overlaps(ob.Huella, c, 0.005)) return false;
                    foreach (var puerta in mapa.Puertas) if (OrientedRect.Overlaps(puerta, c, 0.005)) return false;
                    if (TapaVentana(planta, p)) return false;
                    foreach (var q in todas)
                    {
                        if (q.Capa != Capa.Normal) continue;
                        // A seat may overlap its own parent, which the chair layout in Variantes
                        // relies on. Every other overlap with a normal piece fails.
                        if (!(ReferenceEquals(q, p.Padre) && EsAsiento(p.Modelo)) && OrientedRect.Overlaps(q.Caja, c, 0.005)) return false;
                        // Pieces of the same group skip each other's clearance zones, such as a
                        // kitchen line and its wall cabinets.
                        if (q.Grupo == p.Grupo) continue;
                        var zonas = PieceClearanceBoxes(q, mapa.Escala).ToList();
                        foreach (var (zona, alternativa) in zonas)
                            if (!alternativa && OrientedRect.Overlaps(zona, c, 0.005)) return false;
                        var alternativas = zonas.Where(z => z.Item2).Select(z => z.Item1).ToList();
                        // The neighbour's alternative zones fail only if every one of them is
                        // covered by the new piece or is already blocked.
                        if (alternativas.Count > 0 && alternativas.All(z => OrientedRect.Overlaps(z, c, 0.005) || !ZonaLibre(mapa, z, q.Grupo, todas))) return false;
                    }
                    var propias = PieceClearanceBoxes(p, mapa.Escala).ToList();
                    foreach (var (zona, alternativa) in propias)
                        if (!alternativa && !ZonaLibre(mapa, zona, p.Grupo, todas)) return false;
                    var opciones = propias.Where(z => z.Item2).Select(z => z.Item1).ToList();
                    if (opciones.Count > 0 && !opciones.Any(z => ZonaLibre(mapa, z, p.Grupo, todas))) return false;
                    break;
            }
            todas.Add(p);
        }
        // Reachability is checked only when at least one normal piece is new, and it is then
        // rechecked for every normal piece, old and new.
        return nuevas.All(x => x.Capa != Capa.Normal) || Alcanzables(mapa, existentes, nuevas, todas);
    }
    /// <summary>Cada pieza normal debe conservar alguna zona de acceso alcanzable desde las entradas.</summary>
    static bool Alcanzables(RoomModel mapa, List<PlacedPiece> existentes, List<PlacedPiece> nuevas, List<PlacedPiece> todas)
    {
        // The array returned by OccupancyFor is cloned, so marking the new pieces does not change
        // that original.
        var ocupado = (byte[])mapa.OccupancyFor(existentes).Clone();
        foreach (var p in nuevas.Where(x => x.Capa == Capa.Normal)) mapa.Malla.MarkBand(ocupado, p.Caja, 0.28);
        var alcanzable = mapa.Malla.ReachableCells(ocupado, mapa.Entradas);
        foreach (var p in todas.Where(x => x.Capa == Capa.Normal))
        {
            var zonas = ZonasAcceso(p, mapa.Escala).ToList();
            // A piece with no access zones passes. Any other piece needs at least one zone for
            // which the HitsMarkedCell test on the reachable grid holds.
            if (zonas.Count > 0 && !zonas.Any(z => mapa.Malla.HitsMarkedCell(alcanzable, z))) return false;
        }
        return true;
    }
    static double Libre(RoomModel mapa, List<PlacedPiece> piezas)
    {
        var malla = mapa.Malla.CopyGrid();
        // total counts the zero cells of the grid returned by CopyGrid. An empty count gives 0 free
        // space, which avoids a division by zero.
        int total = malla.Count(b => b == 0);
        if (total == 0) return 0;
        foreach (var p in piezas.Where(x => x.Capa == Capa.Normal)) mapa.Malla.MarkBand(malla, p.Caja, 0.28);
        int libres = mapa.Malla.CountMarked(mapa.Malla.ReachableCells(malla, mapa.Entradas));
        double f = (double)libres / total;
        // The free fraction is mapped to a score. Below 0.35 it scales up, so 0.20 gives 0.57;
        // from 0.35 to 0.65 it gives 1; above 0.65 it falls with a floor of 0.5, so 0.80 gives
        // 0.85.
        return f < 0.35 ? f / 0.35 : f > 0.65 ? Math.Max(0.5, 1 - (f - 0.65)) : 1;
    }
    static bool TapaVentana(Room2 planta, PlacedPiece p)
    {
        // Only pieces at least 1.3 m tall are tested, and a window is skipped when the piece does
        // not rise above its sill.
        if (p.Modelo.Alto < 1.3) return false;
        var c = p.Caja;
        foreach (var v in planta.Ventanas)
        {
            if (p.Modelo.Alto <= v.Antepecho) continue;
            // The blocked strip is 0.4 m deep, centred 0.2 m along the window normal, and one step
            // narrower than the window, with a minimum width of 0.1 m.
            var franja = new OrientedRect(v.Centro + v.Normal * 0.2, Math.Max(0.1, v.Ancho - Paso), 0.4, Math.Atan2(v.Eje.Y, v.Eje.X));
            if (OrientedRect.Overlaps(franja, c, 0.005)) return true;
        }
        return false;
    }
    static bool ApoyaEnMuro(Room2 planta, PlacedPiece p)
    {
        var c = p.Caja;
        // The back midpoint lies half the depth along the box's Y axis, the side opposite the
        // front zones.
        var espalda = c.Centro + c.EjeY * (c.Fondo * 0.5);
        foreach (var muro in planta.Lados.Where(l => l.EsMuro))
        {
            // The back must lie within 8 cm of the wall line, and the Y axis must point against
            // the wall normal within one step.
            if (Math.Abs((espalda - muro.Start).Dot(muro.Normal)) > 0.08) continue;
            if (Math.Abs(c.EjeY.Dot(muro.Normal) + 1) > Paso) continue;
            double t = (espalda - muro.Start).Dot(muro.Dir);
            // The piece must span the wall within 2 cm at each end.
            if (t - p.Modelo.Ancho * 0.5 < -0.02 || t + p.Modelo.Ancho * 0.5 > muro.Largo + 0.02) continue;
            double base0 = p.Modelo.AlturaBase, techo = base0 + p.Modelo.Alto;
            foreach (var v in planta.EnumerateOpeningsNearWall(muro, t - p.Modelo.Ancho * 0.5, t + p.Modelo.Ancho * 0.5, 0.35))
            {
                // An opening with no height is treated as 1.2 m tall. Any vertical overlap between
                // the piece and an opening rejects the piece.
                double alto = v.Alto > 0 ? v.Alto : 1.2;
                if (techo > v.Antepecho && base0 < v.Antepecho + alto) return false;
            }
            // The first wall that matches position and span decides the result, and other walls
            // are not tried.
            return true;
        }
        return false;
    }
    /// <summary>Añade un mueble alto de pared sobre cada mueble bajo de la línea de cocina, si cabe.</summary>
    static void ArmarSubgrupos(RoomModel mapa, List<PlacedPiece> piezas, Requirement req)
    {
        // The list is copied first, because the pieces are added to the same list inside the loop.
        foreach (var bajo in piezas.Where(x => x.Modelo.Forma == Forma.MuebleBajo).ToList())
        {
            var alto = FurnitureCatalog.GetWallCabinet(bajo.Modelo.Ancho);
            var c = bajo.Caja;
            // The wall cabinet shares the low cabinet's group and has it as its parent, so the two
            // do not block each other's clearances or overlap tests.
            var mueble = new PlacedPiece { Requisito = req.Id + StringTable.GetString6945(), Grupo = bajo.Grupo, Modelo = alto, Padre = bajo, Calidad = 1,
                                          Caja = new OrientedRect(c.Centro + c.EjeY * (c.Fondo * 0.5 - alto.Fondo * 0.5), alto.Ancho, alto.Fondo, c.Angulo) };
            if (CanPlaceAll(mapa, piezas, new List<PlacedPiece> { mueble })) piezas.Add(mueble);
        }
    }
    static bool EsAsiento(FurnitureItem m) => m.Forma == Forma.SillaOficina || m.Forma == Forma.Silla || m.Forma == Forma.Taburete;
    static bool Iguales(PieceGroup a, PieceGroup b, double tol) => Iguales(a.Piezas, b.Piezas, tol);
    static bool EsIgual(LayoutCandidate a, LayoutCandidate b)
    {
        // Two empty layouts count as equal, while an empty layout never equals a filled one.
        if (a.Piezas.Count == 0 || b.Piezas.Count == 0) return a.Piezas.Count == b.Piezas.Count;
        // Only the pieces of the first piece's requirement, the anchor, are compared, with a 0.5 m
        // tolerance.
        var req = a.Piezas[0].Requisito;
        return Iguales(a.Piezas.Where(p => p.Requisito == req).ToList(),
                       b.Piezas.Where(p => p.Requisito == req).ToList(), 0.5);
    }
    /// <summary>Dos listas de piezas son equivalentes si sus piezas principales coinciden en forma, posición, giro y anchura.</summary>
    static bool Iguales(List<PlacedPiece> a, List<PlacedPiece> b, double tol)
    {
        var ra = PreferredPieces(a); var rb = PreferredPieces(b);
        if (ra.Count != rb.Count) return false;
        for (int i = 0; i < ra.Count; i++)
        {
            // Pieces are paired by their position in the list, so equal sets in a different order
            // count as different.
            var (cx, cy) = (ra[i].Caja, rb[i].Caja);
            if (ra[i].Modelo.Forma != rb[i].Modelo.Forma || Vector2D.Distance(cx.Centro, cy.Centro) >= tol
                || Math.Abs(Math.Cos(cx.Angulo - cy.Angulo) - 1) >= SeparacionMuro) return false;
            if (Math.Abs(cx.Ancho - cy.Ancho) >= SeparacionMuro) return false;
        }
        return true;
    }
    /// <summary>Grupo de una sola pieza.</summary>
    internal static PieceGroup CandidateFromPiece(PlacedPiece pieza, string desc = "")
    {
        var l = new PieceGroup { Puntaje = pieza.Calidad, Descripcion = desc }; l.Piezas.Add(pieza); return l;
    }
    internal static List<PlacedPiece> PreferredPieces(List<PlacedPiece> piezas)
    {
        // Low cabinets and pantry units are left out as main pieces. When only those remain, the
        // first piece stands in, and an empty list stays empty.
        var raices = piezas.Where(p => p.Modelo.Forma != Forma.MuebleBajo && p.Modelo.Forma != Forma.Alacena).ToList();
        return raices.Count > 0 ? raices : piezas.Take(1).ToList();
    }
}
}
