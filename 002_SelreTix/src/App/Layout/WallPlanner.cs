/*
 * Plans outlet positions for one room without touching Revit: ClassifyRoom turns the room name
 * into a kind, and the private placement routines fill a Layout2's Tomas list from its panels
 * (Panos) and their obstacles (Estorbos). Positions are run distances in metres along a panel,
 * turned into points with PointAt. HuecosPara finds the free gaps, PanelCenters spaces outlets
 * evenly in them, and Clampear keeps them clear of corners. The bath, headboard and TV routines
 * each add targeted outlets, based on bed and washbasin obstacles found by name. The public
 * editing methods change one outlet by index, mark it manual and set Editado, and
 * RefreshFixtureStates then recomputes positions and blocked states.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Text;
using Electrical.Catalog;

namespace App.Layout
{
    /// <summary>
    /// Motor PURO del planificador de tomas: clasifica el ambiente por su nombre, busca los
    /// huecos libres de cada paño y propone las tomas. Sin API de Revit.
    /// </summary>
    public static partial class WallPlanner
    {
        private const string MODULO = "SelreTix";
        /// <summary>
        /// Tolerance for every length comparison here, so that rounding noise does not split
        /// obstacles that touch or leave a sliver of gap at a panel end.
        /// </summary>
        private const double EPS = 1e-6;
        /// <summary>
        /// Offset from each bed end to a headboard outlet: a bed spanning 1.0 to 2.6 gives
        /// candidates at 0.8 and 2.8.
        /// </summary>
        public const double RETIRO_CABECERA_M = 0.20;   // toma a 20 cm a cada lado de la cama

        /// <summary>Clasifica una habitación por su NOMBRE: baño, cocina o dormitorio; resto genérico.</summary>
        public static RoomKind ClassifyRoom(string nombreHabitacion)
        {
            var tokens = ExtractWords(nombreHabitacion);
            // A null, empty or all-separator name gives no tokens and falls to the generic kind.
            if (tokens.Count == 0) return RoomKind.Generico;
            // The order of this array decides ties: a name holding both a bath word and a kitchen
            // word is classified as bath, whatever the order of the Palabras entries.
            foreach (var tipo in new[] { RoomKind.Bano, RoomKind.Cocina, RoomKind.Dormitorio })
                if (Palabras[tipo].Any(tokens.Contains)) return tipo;
            return RoomKind.Generico;
        }

        /// <summary>¿El nombre del estorbo es el de un lavatorio?</summary>
        private static bool EsLavatorio(string nombre) => PalabrasLavatorio.Any(ExtractWords(nombre).Contains);

        /// <summary>¿El nombre del estorbo es el de una cama?</summary>
        private static bool EsCama(string nombre) => PalabrasCama.Any(ExtractWords(nombre).Contains);

        /// <summary>Nombre → tokens: quita la marca diacrítica (NFD), pasa a minúsculas y
        /// convierte todo lo que no es letra o dígito en separador.</summary>
        public static HashSet<string> ExtractWords(string nombre)
        {
            var tokens = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(nombre)) return tokens;
            // FormD splits an accented letter into its base letter plus a combining mark, so
            // dropping NonSpacingMark characters keeps the base letter; for example "Sala-Común 2"
            // yields the tokens sala, comun and 2.
            var nfd = nombre.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(nfd.Length);
            foreach (var c in nfd)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue; // diacríticos
                sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
            }
            // Runs of separators leave empty pieces, which are skipped, and the set drops repeated
            // words.
            foreach (var t in sb.ToString().Split(' '))
                if (t.Length > 0) tokens.Add(t);
            return tokens;
        }

        /// <summary>Huecos de recorrido libres en un paño de largo <paramref name="largo"/>,
        /// dados los estorbos en recorrido.</summary>
        public static List<(double Desde, double Hasta)> HuecosPara(double largo, IEnumerable<Zone> estorbos)
        {
            var huecos = new List<(double, double)>();
            // A panel of zero or negative length has no gaps.
            if (largo <= EPS) return huecos;
            // Obstacles are clipped to [0, largo] and dropped if nothing is left, then sorted by
            // start; a null sequence counts as no obstacles.
            var ocupados = (estorbos ?? Enumerable.Empty<Zone>())
                .Select(e => (Math.Max(0.0, e.Desde), Math.Min(largo, e.Hasta)))
                .Where(o => o.Item2 - o.Item1 > EPS)
                .OrderBy(o => o.Item1)
                .ToList();
            // cursor marks the end of the covered stretch so far, and taking the max merges
            // overlapping or nested obstacles. Example: largo 4 with obstacles 1–2 and 1.5–3 gives
            // the gaps 0–1 and 3–4.
            double cursor = 0;
            foreach (var (inicio, fin) in ocupados)
            {
                if (inicio > cursor + EPS) huecos.Add((cursor, inicio));
                cursor = Math.Max(cursor, fin);
            }
            // The stretch after the last obstacle is also a gap; with no obstacles the whole
            // panel, 0 to largo, is one gap.
            if (cursor < largo - EPS) huecos.Add((cursor, largo));
            return huecos;
        }

        /// <summary>Tramos de recorrido en un paño ocupados por una CLASE de estorbo concreta.</summary>
        public static List<(double Desde, double Hasta)> SpansForKind(Wall2 pano, ObstacleKind clase)
        {
            if (pano == null) return new List<(double, double)>();
            // Spans are clipped to the panel but not merged, so overlapping obstacles of the same
            // kind stay separate and each gets its own outlets in ColocarTomasEn.
            return pano.Estorbos
                    .Where(e => e.Clase == clase && e.Largo > EPS)
                    .Select(e => (Math.Max(0.0, e.Desde), Math.Min(pano.Largo, e.Hasta)))
                .OrderBy(o => o.Item1)
                .ToList();
        }

        /// <summary>Centros de las tomas repartidas en el hueco [desde, hasta] con una separación
        /// máxima dada; vacío si el hueco es más corto que el mínimo.</summary>
        public static List<double> PanelCenters(double desde, double hasta, double separacionMax, double largoMinimo)
        {
            var centros = new List<double>();
            double largo = hasta - desde;
            // A gap shorter than largoMinimo gets no outlet, and a non-positive spacing also
            // yields none instead of dividing by it.
            if (largo < largoMinimo - EPS) return centros;
            if (separacionMax <= EPS) return centros;
            // n is the fewest outlets that keep the spacing within separacionMax, and the 1e-9
            // stops an exact multiple from rounding up to an extra outlet. Each centre sits in the
            // middle of one of n equal slices: a gap of 0–5 with spacing 3 gives n = 2 and centres
            // at 1.25 and 3.75, which are 2.5 apart and 1.25 from each end.
            int n = Math.Max(1, (int)Math.Ceiling(largo / separacionMax - 1e-9));
            for (int k = 0; k < n; k++)
                centros.Add(desde + largo * (2.0 * k + 1.0) / (2.0 * n));
            return centros;
        }

        /// <summary>
        /// Adds the wall outlets of panel i through each of its free gaps and, in a kitchen, the
        /// counter outlets along each counter span.
        /// </summary>
        private static void ColocarTomasEn(Layout2 amb, int i, PlacementRules reglas)
        {
            var pano = amb.Panos[i];
            if (pano.Largo <= EPS) return;
            bool cocina = amb.Tipo == RoomKind.Cocina;
            // In a kitchen, counters do not block wall outlets, so the conventional-height run
            // continues behind them and the counter spans also get their own outlets at counter
            // height.
            var estorbos = cocina
                ? pano.Estorbos.Where(e => e.Clase != ObstacleKind.Meson).ToList()
                : pano.Estorbos;
            foreach (var hueco in HuecosPara(pano.Largo, estorbos))
                foreach (var x in PanelCenters(hueco.Desde, hueco.Hasta, reglas.SeparacionMaxM, reglas.PanoMinimoM))
                    PonerToma(amb, i, Clampear(x, hueco.Desde, hueco.Hasta, reglas.RetiroEsquinaM),
                        reglas.AlturaConvencionalM, FixtureKind.Muro);
            if (!cocina) return;
            // Cocina: sobre el mesón se toma con su propia separación y a la altura del mesón.
            foreach (var hueco in SpansForKind(pano, ObstacleKind.Meson))
                foreach (var x in PanelCenters(hueco.Desde, hueco.Hasta, reglas.SeparacionMesonMaxM, reglas.MesonMinimoM))
                    PonerToma(amb, i, Clampear(x, hueco.Desde, hueco.Hasta, reglas.RetiroEsquinaM),
                        reglas.AlturaMesonM, FixtureKind.Meson);
        }

        /// <summary>
        /// Keeps x at least retiro from both ends of [desde, hasta]: for 1 to 3 with retiro 0.3, x
        /// = 1.1 becomes 1.3. When the gap is too short for both setbacks, the midpoint is returned
        /// whatever x is.
        /// </summary>
        private static double Clampear(double x, double desde, double hasta, double retiro)
        {
            double lo = desde + retiro, hi = hasta - retiro;
            if (hi <= lo) return (desde + hasta) / 2; // hueco justo: al centro
            return Math.Max(lo, Math.Min(hi, x));
        }

        // Baño: una toma lo más cerca posible del lavatorio; sin lavatorio, en el hueco más ancho.
        private static void ColocarTomaBano(Layout2 amb, PlacementRules reglas)
        {
            // Takes the first obstacle, in panel order, whose name passes EsLavatorio and keeps
            // its panel index; Estorbo is null when none does.
            var lavatorio = amb.Panos
                .SelectMany((p, i) => p.Estorbos.Select(e => (Pano: i, Estorbo: e)))
                .FirstOrDefault(x => EsLavatorio(x.Estorbo.Nombre));
            int mejorPano = -1;
            double mejorX = 0;
            double mejorCosto = double.MaxValue;
            for (int h = 0; h < amb.Panos.Count; h++)
            {
                double anchoMax = 0;
                double xAncho = 0;
                foreach (var (desde, hasta) in HuecosPara(amb.Panos[h].Largo, amb.Panos[h].Estorbos))
                {
                    if (hasta - desde < reglas.PanoMinimoM - EPS) continue;
                    // lo and hi bound the usable part of the gap after the corner setbacks, and
                    // they collapse to its midpoint when the gap is narrower than both setbacks.
                    double lo = Clampear(desde, desde, hasta, reglas.RetiroEsquinaM);
                    double hi = Clampear(hasta, desde, hasta, reglas.RetiroEsquinaM);
                    double x = lavatorio.Estorbo == null
                        ? (lo + hi) / 2
                        : Math.Max(lo, Math.Min(hi, RecorridoLavatorio(amb, h, lavatorio)));
                    // The lowest cost wins. With no washbasin the cost is the negated usable
                    // width, so the widest span wins with its middle; with one, the cost is the
                    // distance to the washbasin centre projected onto this panel.
                    double costo = lavatorio.Estorbo == null
                        ? -(hi - lo)
                        : Math.Abs(x - RecorridoLavatorio(amb, h, lavatorio));
                    // The 1000 penalty makes any usable gap on the washbasin's own panel beat the
                    // gaps on other panels, which are used only when that panel has none.
                    if (lavatorio.Estorbo != null && lavatorio.Pano != h) costo += 1000;
                    if (hi - lo > anchoMax)
                    {
                        anchoMax = hi - lo;
                        xAncho = x;
                    }
                    // The strict comparison keeps the earliest gap when costs tie.
                    if (costo >= mejorCosto) continue;
                    mejorCosto = costo;
                    mejorPano = h;
                    mejorX = x;
                }
                // If nothing has been chosen after scanning panel h, the widest span of that panel
                // is taken.
                if (mejorPano < 0 && anchoMax > 0)
                {
                    mejorPano = h;
                    mejorX = xAncho;
                }
            }
            // Reached only when no gap on any panel is at least PanoMinimoM long, so the bath gets
            // no outlet.
            if (mejorPano < 0) return;
            PonerToma(amb, mejorPano, mejorX, reglas.AlturaBanoM,
                lavatorio.Estorbo == null ? FixtureKind.Muro : FixtureKind.Lavatorio);
        }

        // Recorrido, sobre el paño i, de la proyección del centro del lavatorio (sin lavatorio: el medio del paño).
        private static double RecorridoLavatorio(Layout2 amb, int i, (int Pano, Zone Estorbo) lavatorio)
        {
            if (lavatorio.Estorbo == null) return amb.Panos[i].Largo / 2;
            // The centre is taken on the washbasin's own panel and then projected, so the same
            // call serves that panel and every other one.
            var centro = amb.Panos[lavatorio.Pano].PointAt((lavatorio.Estorbo.Desde + lavatorio.Estorbo.Hasta) / 2);
            return amb.Panos[i].Project(centro);
        }

        // Cabecera: una toma a cada lado de la cama, fuera del retiro de esquina y de otros estorbos.
        private static void ColocarTomasCabecera(Layout2 amb, PlacementRules reglas)
        {
            // Only the longest bed is served, and other beds get no headboard outlets.
            var cama = MayorCama(amb);
            if (cama.Pano < 0) return;
            var pano = amb.Panos[cama.Pano];
            foreach (var x in new[] { cama.Estorbo.Desde - RETIRO_CABECERA_M, cama.Estorbo.Hasta + RETIRO_CABECERA_M })
            {
                // Each side is checked on its own, so a bed near a corner or beside another
                // obstacle can get one outlet or none.
                if (x < reglas.RetiroEsquinaM || x > pano.Largo - reglas.RetiroEsquinaM) continue;
                // The bed itself is excluded from the check, while any other obstacle covering x,
                // edges included within EPS, blocks that side.
                if (Ocupado(pano, x, cama.Estorbo)) continue;
                PonerToma(amb, cama.Pano, x, reglas.AlturaConvencionalM, FixtureKind.Cabecera);
            }
        }

        private static bool Ocupado(Wall2 pano, double x, Zone excepto)
        {
            foreach (var e in pano.Estorbos)
            {
                if (ReferenceEquals(e, excepto)) continue;
                if (x >= e.Desde - EPS && x <= e.Hasta + EPS) return true;
            }
            return false;
        }

        // La cama más larga del ambiente (por nombre del estorbo) y el paño que la lleva.
        private static (int Pano, Zone Estorbo) MayorCama(Layout2 amb)
        {
            // largo starts at 0 and the comparison is strict, so zero-length beds are ignored and
            // the first of equally long beds is kept; with no bed the result is (-1, null).
            int pano = -1;
            Zone cama = null;
            double largo = 0;
            for (int i = 0; i < amb.Panos.Count; i++)
            {
                foreach (var e in amb.Panos[i].Estorbos)
                {
                    if (!EsCama(e.Nombre)) continue;
                    if (e.Largo <= largo) continue;
                    largo = e.Largo;
                    pano = i;
                    cama = e;
                }
            }
            return (pano, cama);
        }

        // TV: en el medio del paño opuesto a la cama.
        private static void ColocarTomaTv(Layout2 amb, PlacementRules reglas)
        {
            int i = FindOpposingPanel(amb);
            if (i < 0) return;
            // The outlet goes at mid-length with no obstacle check, and RefreshFixtureStates later
            // reports it as blocked if it falls on an obstacle.
            PonerToma(amb, i, amb.Panos[i].Largo / 2, reglas.AlturaTvM, FixtureKind.Tv);
        }

        /// <summary>Paño más alejado del centro de la cama; sin cama, el paño más largo. -1 si no hay.</summary>
        public static int FindOpposingPanel(Layout2 amb)
        {
            if (amb == null || amb.Panos.Count == 0) return -1;
            var cama = MayorCama(amb);
            if (cama.Pano < 0 || cama.Estorbo == null)
                return amb.Panos.IndexOf(amb.Panos.OrderByDescending(p => p.Largo).First());
            var centro = amb.Panos[cama.Pano].PointAt((cama.Estorbo.Desde + cama.Estorbo.Hasta) / 2);
            int opuesto = -1;
            double mayor = -1;
            for (int i = 0; i < amb.Panos.Count; i++)
            {
                var pano = amb.Panos[i];
                // The bed's own panel and zero-length panels are never chosen, so the result stays
                // -1 when no other panel qualifies.
                if (i == cama.Pano || pano.Largo <= EPS) continue;
                double distancia = pano.DistanceFromPoint(centro);
                if (distancia <= mayor) continue;
                mayor = distancia;
                opuesto = i;
            }
            return opuesto;
        }

        /// <summary>
        /// La propuesta de tomas de un ambiente: tomas en los huecos de cada paño (y sobre el
        /// mesón en la cocina); en un baño, solo la del lavatorio; en un dormitorio, además las de
        /// cabecera y la de TV. Luego se marca el estado de cada toma.
        /// </summary>
        public static Layout2 Calcular(Footprint contorno, List<Wall2> panos, RoomKind tipo, PlacementRules reglas, bool hayMobiliario, List<Solid2> solidos)
        {
            var amb = new Layout2 { Contorno = contorno, Panos = panos ?? new List<Wall2>(), Solidos = solidos ?? new List<Solid2>(), Tipo = tipo, HuboMobiliario = hayMobiliario };
            if (tipo == RoomKind.Bano)
            {
                ColocarTomaBano(amb, reglas);
            }
            else
            {
                for (int i = 0; i < amb.Panos.Count; i++) ColocarTomasEn(amb, i, reglas);
                if (tipo == RoomKind.Dormitorio)
                {
                    ColocarTomasCabecera(amb, reglas);
                    ColocarTomaTv(amb, reglas);
                }
            }
            RefreshFixtureStates(amb);
            return amb;
        }

        private static void PonerToma(Layout2 amb, int i, double x, double alturaM, FixtureKind motivo)
        {
            // Position is computed from the run only here, so a later change to the panel geometry
            // needs RefreshFixtureStates to move the outlet.
            amb.Tomas.Add(new Outlet
            {
                Pano = i, Recorrido = x, Position = amb.Panos[i].PointAt(x),
                AlturaM = alturaM, Motivo = motivo,
            });
        }

        /// <summary>Mueve la toma al paño más cercano al punto dado y la marca como manual.</summary>
        public static bool MoveFixture(Layout2 amb, int indice, Point2D punto)
        {
            if (amb == null || indice < 0 || indice >= amb.Tomas.Count) return false;
            if (amb.Panos.Count == 0) return false;
            // The outlet snaps to the nearest non-zero panel at the projection of the point, so
            // its Position can differ from the point given; obstacles are not checked here.
            int i = NearestPanelIndex(amb, punto);
            if (i < 0) return false;
            var toma = amb.Tomas[indice];
            toma.Pano = i;
            toma.Recorrido = amb.Panos[i].Project(punto);
            toma.Position = amb.Panos[i].PointAt(toma.Recorrido);
            toma.Manual = true;
            amb.Editado = true;
            return true;
        }

        /// <summary>Índice del paño (de largo no nulo) más cercano al punto; -1 si no hay.</summary>
        public static int NearestPanelIndex(Layout2 amb, Point2D punto)
        {
            if (amb == null) return -1;
            int mejor = -1;
            double distanciaMin = double.MaxValue;
            for (int i = 0; i < amb.Panos.Count; i++)
            {
                // Zero-length panels are skipped, and the strict comparison below keeps the first
                // of equally close panels.
                if (amb.Panos[i].Largo <= EPS) continue;
                double distancia = amb.Panos[i].DistanceFromPoint(punto);
                if (distancia >= distanciaMin) continue;
                distanciaMin = distancia;
                mejor = i;
            }
            return mejor;
        }

        /// <summary>Cambia la altura de la toma (0 a 3 m) y la marca como manual.</summary>
        public static bool SetFixtureHeight(Layout2 amb, int indice, double alturaM)
        {
            if (amb == null || indice < 0 || indice >= amb.Tomas.Count) return false;
            // Heights outside 0 to 3 m (both bounds allowed) are rejected and leave the outlet
            // unchanged.
            if (alturaM < 0 || alturaM > 3) return false;
            amb.Tomas[indice].AlturaM = alturaM;
            amb.Tomas[indice].Manual = true;
            amb.Editado = true;
            return true;
        }

        /// <summary>Cambia el tipo de la toma y la marca como manual.</summary>
        public static bool SetFixtureType(Layout2 amb, int indice, long tipoId)
        {
            if (amb == null || indice < 0 || indice >= amb.Tomas.Count) return false;
            // tipoId is stored without being checked against the catalogue.
            amb.Tomas[indice].TipoId = tipoId;
            amb.Tomas[indice].Manual = true;
            amb.Editado = true;
            return true;
        }

        /// <summary>Quita la toma del plan.</summary>
        public static bool RemoveFixture(Layout2 amb, int indice)
        {
            if (amb == null || indice < 0 || indice >= amb.Tomas.Count) return false;
            // Later outlets shift down one index, so any index a caller holds for them no longer
            // points to the same outlet.
            amb.Tomas.RemoveAt(indice);
            amb.Editado = true;
            return true;
        }

        /// <summary>Recalcula la posición de cada toma y la marca bloqueada si su paño no existe
        /// o cae sobre un estorbo (en cocina el mesón no bloquea).</summary>
        public static void RefreshFixtureStates(Layout2 amb)
        {
            if (amb == null) return;
            foreach (var toma in amb.Tomas)
            {
                // Every outlet is reset to in-position on each call, so no state set by an earlier
                // call persists.
                toma.Estado = ItemState.Enposicion;
                // An outlet whose panel index is out of range is blocked and keeps its old
                // Position.
                if (toma.Pano < 0 || toma.Pano >= amb.Panos.Count)
                {
                    toma.Estado = ItemState.Bloqueada;
                    continue;
                }
                toma.Position = amb.Panos[toma.Pano].PointAt(toma.Recorrido);
                bool cocina = amb.Tipo == RoomKind.Cocina;
                foreach (var e in amb.Panos[toma.Pano].Estorbos)
                {
                    // In a kitchen counters never block, matching how ColocarTomasEn ignores them
                    // for wall outlets.
                    if (cocina && e.Clase == ObstacleKind.Meson) continue;
                    // Obstacle edges count as covered within EPS, so an outlet exactly at an
                    // obstacle end is blocked.
                    if (toma.Recorrido < e.Desde - EPS || toma.Recorrido > e.Hasta + EPS) continue;
                    toma.Estado = ItemState.Bloqueada;
                    break;
                }
            }
        }

        /// <summary>
        /// Holds the keywords for each room kind used by ClassifyRoom. Tokens are lowercase with
        /// diacritics and separators removed, so an entry with uppercase letters, accents or spaces
        /// can never match.
        /// </summary>
        private static readonly Dictionary<RoomKind, string[]> Palabras = new Dictionary<RoomKind, string[]>
        {
            [RoomKind.Cocina] = new[] { StringTable.CachedString786(), StringTable.KitchenWord2(),
                StringTable.CachedString787(), StringTable.KitchenWord4() },
            [RoomKind.Dormitorio] = new[] { StringTable.BedroomWord1(), StringTable.BedroomWord2(),
                StringTable.BedroomWord3(), StringTable.BedroomWord4(), StringTable.BedroomWord5() },
            [RoomKind.Bano] = new[] { StringTable.CachedString774(), StringTable.BathWord2(),
                StringTable.CachedString779(), StringTable.BathWord4(), StringTable.BathWord5(),
                StringTable.BathWord6(), StringTable.BathWord7(), StringTable.BathWord8(),
                StringTable.CachedString777(), StringTable.BathWord10() },
        };
        private static readonly string[] PalabrasCama = new[] { StringTable.BedWord1(), StringTable.BedWord2(),
            StringTable.BedWord3(), StringTable.BedWord4(), StringTable.BedWord5(),
            StringTable.BedWord6(), StringTable.BedWord7(), StringTable.BedWord8() };
        /// <summary>
        /// Shares the BathWord5 entry with the bath room keywords.
        /// </summary>
        private static readonly string[] PalabrasLavatorio = new[] { StringTable.LavatoryWord1(),
            StringTable.LavatoryWord2(), StringTable.BathWord5(), StringTable.LavatoryWord4(),
            StringTable.LavatoryWord5(), StringTable.LavatoryWord6(), StringTable.LavatoryWord7(),
            StringTable.LavatoryWord8() };
    }
}
