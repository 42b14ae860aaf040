/*
 * Builds two reports from a TakeoffReport: BuildRows totals quantities for elements that have an
 * S10 partida, and BuildSummary counts elements that have a quantity but no partida. In BuildRows,
 * each element family is filtered by type and passed to the local AgregarGrupos. That function
 * groups by partida, a family-specific key and the normalised level, sums a family-specific
 * quantity, and appends rows to a list shared across all calls. Sorting happens once, after every
 * family has been added. Both methods use TieneCantidad and split elements by TienePartida, so an
 * element is either totalled by partida or counted as pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using App.Resources;
using MelmeBex.Models.Metrados;

namespace Excavation
{
    /// <summary>
    /// Stateless; every result is built from the TakeoffReport passed in, so the methods can be
    /// called in any order.
    /// </summary>
    public static class MetradoReports
    {
        /// <summary>
        /// Public chapter labels, each written as a two-digit number followed by the chapter name.
        /// </summary>
        public const string Estructuras = "05 ESTRUCTURAS";
        public const string Albanileria = "06 ALBAÑILERÍA";
        public const string Acabados = "07 REVOQUES, ENLUCIDOS Y ACABADOS";
        public const string Carpinteria = "08 CARPINTERÍA";
        public const string Sanitarias = "09 INSTALACIONES SANITARIAS";
        public const string Electricas = "10 INSTALACIONES ELÉCTRICAS";

        /// <summary>
        /// An element whose FuenteCantidad equals this StringTable marker is left out of both
        /// BuildRows and BuildSummary.
        /// </summary>
        private static bool TieneCantidad(ElementoBase e)
            => e.FuenteCantidad != StringTable.GetString1402();

        /// <summary>
        /// Whitespace-only text counts as no partida, so such an element is counted by BuildSummary
        /// instead of being totalled by BuildRows.
        /// </summary>
        private static bool TienePartida(ElementoBase e)
            => !string.IsNullOrWhiteSpace(e.PartidaS10);

        /// <summary>
        /// Used both in the grouping key and in the row's Nivel, so null, empty and blank levels
        /// all land in one group under the same fixed label.
        /// </summary>
        private static string NormalizarNivel(string n)
            => string.IsNullOrWhiteSpace(n) ? StringTable.GetString1458() : n;

        /// <summary>
        /// A null value becomes the StringTable default before trimming, and upper-casing is
        /// culture-invariant, so " viga " yields "VIGA" on any machine.
        /// </summary>
        private static string Normalizar(string s) => (s ?? StringTable.DecodedString195()).Trim().ToUpperInvariant();

        /// <summary>
        /// Filas del resumen de metrados: los elementos con cantidad y partida S10
        /// se agrupan por partida, detalle y nivel, y se suman sus cantidades.
        ///
        /// Orden: capítulo → código → descripción → nivel.
        /// </summary>
        public static List<TakeoffItem> BuildRows(TakeoffReport a)
        {
            // Captured by the local AgregarGrupos; each call below appends to it, and the list is
            // only sorted in the return statement.
            List<TakeoffItem> filas = new List<TakeoffItem>();

            // ── ESTRUCTURAS ───────────────────────────────────────

            AgregarGrupos<ElementoConcreto>(StringTable.GetString1459(),
                a.Concreto,
                e => new System.ValueTuple<string, string>(e.TipoEstructura, e.ResistenciaConcreto),
                g => StringTable.LazyText8254() + ResistenciaDe(g.First()) + StringTable.GetString1370()
                     + Normalizar(g.First().TipoEstructura),
                StringTable.GetCachedString836(), e => e.VolumenConDesperdicio);

            // Steel is split across four calls by TipoAcero: three fixed types, then the
            // complement of those three. Each steel element therefore reaches exactly one call,
            // and all four total PesoTotal.
            AgregarGrupos<ElementoAcero>(StringTable.GetString1459(),
                a.Acero?.Where(z =>
                    z.TipoAcero == StringTable.GetString1365()),
                e => new System.ValueTuple<string, string, string>(e.Diametro, e.Grado,
                    Normalizar(e.ElementoHost ?? StringTable.GetCachedString4211())),
                g => StringTable.LazyText8260() + Normalizar(g.First().Grado) + StringTable.PooledString5576() + g.First().Diametro
                     + StringTable.GetString1370() + Normalizar(g.First().ElementoHost ?? StringTable.GetCachedString4211()),
                StringTable.GetCachedString844(), e => e.PesoTotal);

            // Keyed by diameter alone, so bars of this type with different grades or hosts share a
            // row when they also share partida and level.
            AgregarGrupos<ElementoAcero>(StringTable.GetString1459(),
                a.Acero?.Where(z =>
                    z.TipoAcero == StringTable.GetString1366()),
                e => e.Diametro, g => StringTable.LazyText8259() + Normalizar(g.First().Diametro),
                StringTable.GetCachedString844(), e => e.PesoTotal);

            // Same diameter-only key as the previous call, with a fixed suffix added to the
            // description.
            AgregarGrupos<ElementoAcero>(StringTable.GetString1459(),
                a.Acero?.Where(z =>
                    z.TipoAcero == StringTable.CachedText8040()),
                e => e.Diametro, g => StringTable.LazyText8257() + Normalizar(g.First().Diametro)
                + StringTable.LazyText8258(), StringTable.GetCachedString844(), e => e.PesoTotal);

            // The key includes TipoAcero, so every other steel type gets its own rows instead of
            // being merged.
            AgregarGrupos<ElementoAcero>(StringTable.GetString1459(),
                a.Acero?.Where(z =>
                    z.TipoAcero != StringTable.GetString1365()
                    && z.TipoAcero != StringTable.GetString1366()
                    && z.TipoAcero != StringTable.CachedText8040()),
                e => new System.ValueTuple<string, string>(e.TipoAcero, e.Diametro),
                g => StringTable.LazyText8256() + Normalizar(g.First().TipoAcero) + StringTable.DecodedString199() + Normalizar(g.First().Diametro),
                StringTable.GetCachedString844(), e => e.PesoTotal);

            // Encofrado
            AgregarGrupos<ElementoEncofrado>(StringTable.GetString1459(),
                a.Encofrado, e => e.TipoEstructura,
                g => StringTable.GetString9020() + Normalizar(g.First().TipoEstructura),
                StringTable.GetCachedString834(), e => e.AreaEncofrado);

            // ── ALBAÑILERÍA ───────────────────────────────────────

            AgregarGrupos<ElementoAlbanileria>(StringTable.GetString1460(),
                a.Albanileria,
                e => new System.ValueTuple<string, string>(e.TipoLadrillo,
                                                             e.Aparejo),
                g => StringTable.LazyText8262() + Normalizar(g.First().TipoLadrillo)
                     + StringTable.LazyText8263()
                     + Normalizar(g.First().Aparejo),
                StringTable.GetCachedString834(), e => e.Area);

            // ── REVOQUES ──────────────────────────────────────────

            AgregarGrupos<ElementoTarrajeo>(StringTable.GetString1461(),
                a.Tarrajeo,
                e => new System.ValueTuple<string, string, double>(
                        e.TipoTarrajeo, e.Superficie,
                        System.Math.Round(e.EspesorCm, 1)),
                g =>
                {
                    // The key rounds EspesorCm to one decimal, so 1.24 and 1.2 share a group while
                    // 1.26 falls into the 1.3 group. The description prints the first element's
                    // unrounded thickness.
                    ElementoTarrajeo p = g.First();
                    // A positive thickness is formatted with FormattableString.Invariant, so the
                    // decimal separator does not depend on the current culture. A zero or negative
                    // thickness uses the shorter text without any thickness.
                    return p.EspesorCm > 0
                        ? System.FormattableString.Invariant(FormattableStringFactory.Create(StringTable.LazyText8266(),
                            Normalizar(p.TipoTarrajeo), Normalizar(p.Superficie), p.EspesorCm))
                        : Normalizar(p.TipoTarrajeo) + StringTable.LazyText8255() + Normalizar(p.Superficie);
                },
                StringTable.GetCachedString834(), e => e.Area);

            AgregarGrupos<ElementoPintura>(StringTable.GetString1461(),
                a.Pintura,
                e => new System.ValueTuple<string, string, string, int>(
                        e.TipoPintura, e.Superficie, e.Color, e.NumeroManos),
                g =>
                {
                    // The description depends only on the first element's fields. All of its key
                    // fields are shared by the whole group, so any member gives the same text.
                    ElementoPintura p = g.First();
                    // One TipoPintura value gets a description built from the surface alone. Every
                    // other type is formatted from type, colour, surface and number of coats, then
                    // has one StringTable substring replaced by another.
                    return p.TipoPintura == StringTable.GetString1265()
                        ? StringTable.LazyText8268() + Normalizar(p.Superficie)
                        : string.Format(StringTable.GetString9021(),
                            Normalizar(p.TipoPintura), Normalizar(p.Color), Normalizar(p.Superficie), p.NumeroManos)
                            .Replace(StringTable.GetStringSlot2785(), StringTable.DecodedString199());
                },
                StringTable.GetCachedString834(), e => e.Area);

            // Grouped on all four floor attributes and totalled by AreaConDesperdicio. The
            // finished text gets the same substring replacement used for paint.
            AgregarGrupos<ElementoPiso>(StringTable.GetString1461(),
                a.Pisos,
                e => new System.ValueTuple<string, string, string, string>(
                        e.TipoPiso, e.Superficie,
                        e.Formato, e.Material),
                g => (Normalizar(g.First().TipoPiso) + StringTable.DecodedString199()
                     + Normalizar(g.First().Formato) + StringTable.LazyText8255()
                     + Normalizar(g.First().Superficie) + StringTable.GetString1370()
                     + Normalizar(g.First().Material))
                     .Replace(StringTable.GetStringSlot2785(), StringTable.DecodedString199()),
                StringTable.GetCachedString834(), e => e.AreaConDesperdicio);

            // ── CARPINTERÍA ───────────────────────────────────────

            AgregarGrupos<ElementoCarpinteria>(StringTable.GetString1462(),
                a.Puertas,
                e => new System.ValueTuple<string, double, double>(
                        e.Material,
                        System.Math.Round(e.Ancho, 2),
                        System.Math.Round(e.Alto, 2)),
                g => g.First().Ancho > 0 && g.First().Alto > 0
                    ? string.Format(StringTable.LazyText8270(),
                        Normalizar(g.First().Material),
                        g.First().Ancho, g.First().Alto)
                    : StringTable.LazyText8269() + Normalizar(g.First().Material),
                StringTable.GetCachedString1102(), e => e.Cantidad);

            // Ventanas con Área > 0 — por material
            AgregarGrupos<ElementoCarpinteria>(StringTable.GetString1462(),
                a.Ventanas?.Where(e => e.Area > 0),
                e => e.Material, g => StringTable.LazyText8271() + Normalizar(g.First().Material),
                StringTable.GetCachedString834(), e => e.Area);

            // Ventanas sin Área — por unidad
            AgregarGrupos<ElementoCarpinteria>(StringTable.GetString1462(),
                a.Ventanas?.Where(e => e.Area <= 0),
                e => e.Material,
                g => StringTable.LazyText8271() + Normalizar(g.First().Material) + StringTable.GetString9022(),
                StringTable.GetCachedString1102(), e => e.Cantidad);

            // Furniture is grouped by type and material and totalled by Cantidad, using the same
            // unit as doors and windows without area.
            AgregarGrupos<ElementoCarpinteria>(StringTable.GetString1462(),
                a.Muebles,
                e => new System.ValueTuple<string, string>(
                        e.TipoCarpinteria, e.Material),
                g => Normalizar(g.First().TipoCarpinteria) + StringTable.LazyText8263()
                     + Normalizar(g.First().Material),
                StringTable.GetCachedString1102(), e => e.Cantidad);

            // ── SANITARIAS ────────────────────────────────────────

            AgregarGrupos<ElementoSanitario>(StringTable.GetString1463(),
                a.Sanitarios?.Where(e =>
                    e.TipoElemento == StringTable.GetString1367()),
                e => new System.ValueTuple<string, string, string>(
                        e.Material, e.Diametro, e.Sistema),
                g => StringTable.LazyText8273() + Normalizar(g.First().Material) + StringTable.PooledString5576()
                     + g.First().Diametro + StringTable.GetString1370()
                     + Normalizar(g.First().Sistema),
                StringTable.GetCachedString868(), e => e.Longitud);

            // Sanitary points are selected by ResumenDashboard.EsPuntoSanitario and keyed by
            // NombreBase. Names that share the part before the first separator therefore fall into
            // one row.
            AgregarGrupos<ElementoSanitario>(StringTable.GetString1463(),
                a.Sanitarios?.Where(ResumenDashboard.EsPuntoSanitario),
                e => NombreBase(e.Nombre),
                g => Normalizar(NombreBase(g.First().Nombre)) ?? StringTable.DecodedString195(),
                StringTable.GetCachedString1102(), e => e.Cantidad);

            // Keyed by base name plus Diametro; the final Trim applies to the whole combined text.
            AgregarGrupos<ElementoSanitario>(StringTable.GetString1463(),
                a.Sanitarios?.Where(e =>
                    e.TipoElemento == StringTable.LazyText8276()),
                e => new System.ValueTuple<string, string>(
                        NombreBase(e.Nombre), e.Diametro),
                g => (Normalizar(NombreBase(g.First().Nombre)) + StringTable.DecodedString199() + g.First().Diametro).Trim(),
                StringTable.GetCachedString1102(), e => e.Cantidad);

            // ── ELÉCTRICAS ────────────────────────────────────────

            AgregarGrupos<ElementoElectrico>(StringTable.GetString1464(),
                a.Electricos?.Where(e => e.TipoElemento == StringTable.GetString1367()),
                e => new System.ValueTuple<string, string>(e.Material, e.Diametro),
                g => StringTable.LazyText8273() + Normalizar(g.First().Material) + StringTable.PooledString5576() + g.First().Diametro,
                StringTable.GetCachedString868(), e => e.Longitud);

            // Cables are keyed by Calibre and Material and totalled by Longitud.
            AgregarGrupos<ElementoElectrico>(StringTable.GetString1464(),
                a.Electricos?.Where(e => e.TipoElemento == StringTable.GetString1368()),
                e => new System.ValueTuple<string, string>(e.Calibre, e.Material),
                g => (StringTable.LazyText8274() + Normalizar(g.First().Calibre) + StringTable.DecodedString199() + Normalizar(g.First().Material)).Trim(),
                StringTable.GetCachedString868(), e => e.Longitud);

            // The only call whose unit comes from GetString1465; its key and description use
            // TipoElemento.
            AgregarGrupos<ElementoElectrico>(StringTable.GetString1464(),
                a.Electricos?.Where(ResumenDashboard.EsPuntoElectrico),
                e => e.TipoElemento,
                g => StringTable.LazyText8275() + Normalizar(g.First().TipoElemento),
                StringTable.GetString1465(), e => e.Cantidad);

            // Keyed and described by NombreBase of the element name, like the sanitary points
            // above.
            AgregarGrupos<ElementoElectrico>(StringTable.GetString1464(),
                a.Electricos?.Where(e => e.TipoElemento == StringTable.LazyText8272()),
                e => NombreBase(e.Nombre),
                g => Normalizar(NombreBase(g.First().Nombre)),
                StringTable.GetCachedString1102(), e => e.Cantidad);

            // Array position gives each chapter's sort rank. A chapter missing from this array
            // would get IndexOf -1 and sort before all others.
            string[] orden = new string[]
            {
                StringTable.GetString1459(),
                StringTable.GetString1460(),
                StringTable.GetString1461(),
                StringTable.GetString1462(),
                StringTable.GetString1463(),
                StringTable.GetString1464()
            };

            // Levels found in NivelesEnOrden sort by their position there. Unknown levels get
            // int.MaxValue from IndiceNivel, go last, and are then ordered among themselves by
            // name with ComparadorNatural. OrderBy is stable, so fully equal rows keep their
            // insertion order.
            return filas
                .OrderBy(f => Array.IndexOf(orden, f.Capitulo))
                .ThenBy(f => f.Codigo, ComparadorNatural.Instancia)
                .ThenBy(f => f.Descripcion, ComparadorNatural.Instancia)
                .ThenBy(f => IndiceNivel(a.NivelesEnOrden, f.Nivel))
                .ThenBy(f => f.Nivel, ComparadorNatural.Instancia)
                .ToList();

            // The shared engine for BuildRows. clave picks the family's grouping fields,
            // descripcion builds the row text from a group, and cantidad picks the value to total.
            // Elements without a quantity or partida never reach the grouping.
            void AgregarGrupos<T0>(string capitulo, IEnumerable<T0> origen, Func<T0, object>
                clave, Func<System.Linq.IGrouping<object, T0>, string> descripcion, string unidad, Func<T0, double> cantidad) where T0 : ElementoBase
            {
                // The composite key is a boxed ValueTuple, and ValueTuple equality is by value,
                // including nested tuples returned by clave. Two elements therefore group together
                // only when partida, key fields and normalised level all match exactly. Partida
                // comparison is case-sensitive.
                IEnumerable<System.Linq.IGrouping<object, T0>> grupos
                    = (origen ?? Enumerable.Empty<T0>())
                      .Where(z => TieneCantidad(z) && TienePartida(z))
                      .GroupBy(z => (object)new System.ValueTuple<string, object, string>(z.PartidaS10, clave(z), NormalizarNivel(z.Nivel)));

                foreach (var g in grupos)
                {
                    // A group whose total is zero or negative produces no row. For example, two
                    // elements measuring 2.5 and -2.5 sum to 0 and are skipped.
                    double m = g.Sum(cantidad);
                    if (m <= 0) continue;

                    // Codigo and Nivel come from the first element. Every member shares the same
                    // partida and normalised level through the key, so any element gives the same
                    // values. Elementos records how many elements were merged into the row.
                    filas.Add(new TakeoffItem
                    {
                        Capitulo = capitulo,
                        Codigo = g.First().PartidaS10,
                        Descripcion = descripcion(g),
                        Unidad = unidad,
                        Metrado = m,
                        Nivel = NormalizarNivel(g.First().Nivel),
                        Elementos = g.Count()
                    });
                }
            }
        }

        /// <summary>
        /// Returns the level's position in the given order, or int.MaxValue when the list is null
        /// or lacks the level. With niveles [A, B], "C" gets int.MaxValue and sorts after both.
        /// </summary>
        private static int IndiceNivel(List<string> niveles, string nivel)
        {
            int i = niveles?.IndexOf(nivel) ?? -1;
            // int.MaxValue rather than -1 sends unlisted levels to the end instead of the start.
            return i >= 0 ? i : int.MaxValue;
        }

        // ══════════════════════════════════════════════════════════
        //  Agrupadores
        // ══════════════════════════════════════════════════════════

        /// <summary>
        /// Cuenta, por capítulo y tipo, los elementos con cantidad que aún
        /// no tienen partida S10 asignada.
        /// </summary>
        public static List<ChapterSummary> BuildSummary(TakeoffReport a)
        {
            // Captured by the local Contar; entries appear in call order and, within each call, in
            // the order in which each type first occurs.
            List<ChapterSummary> lista = new List<ChapterSummary>();

            Contar(StringTable.GetString1459(), a.Concreto, e => e.TipoEstructura);
            Contar(StringTable.GetString1459(), a.Acero, e => e.TipoAcero);
            Contar(StringTable.GetString1459(), a.Encofrado, e => e.TipoEstructura);
            Contar(StringTable.GetString1460(), a.Albanileria, e => e.TipoMuro);
            Contar(StringTable.GetString1461(), a.Tarrajeo, e => e.TipoTarrajeo);
            Contar(StringTable.GetString1461(), a.Pintura, e => e.TipoPintura);
            Contar(StringTable.GetString1461(), a.Pisos, e => e.TipoPiso);
            // Doors, windows and furniture are merged into one sequence, so each TipoCarpinteria
            // gets one count across all three lists. Any null list is treated as empty.
            Contar(StringTable.GetString1462(),
                (a.Puertas ?? new List<ElementoCarpinteria>())
                    .Concat(a.Ventanas ?? new List<ElementoCarpinteria>())
                    .Concat(a.Muebles ?? new List<ElementoCarpinteria>()),
                e => e.TipoCarpinteria);
            Contar(StringTable.GetString1463(), a.Sanitarios, e => e.TipoElemento);
            Contar(StringTable.GetString1464(), a.Electricos, e => e.TipoElemento);
            return lista;

            void Contar<T0>(string capitulo, IEnumerable<T0> origen, Func<T0, string> tipo)
                where T0 : ElementoBase
            {
                // This is the complement of the BuildRows filter: it keeps elements with a
                // quantity and no partida. GroupBy accepts a null type, which then becomes a
                // summary entry with a null Tipo.
                foreach (var g in (origen ?? Enumerable.Empty<T0>()).Where(z => TieneCantidad(z) && !TienePartida(z)).GroupBy(tipo))
                    lista.Add(new ChapterSummary { Capitulo = capitulo, Tipo = g.Key, Elementos = g.Count() });
            }
        }

        // ══════════════════════════════════════════════════════════
        //  Helpers
        // ══════════════════════════════════════════════════════════

        private static string ResistenciaDe(ElementoConcreto e) =>
            e.FuenteResistencia == StringTable.GetString1402() || string.IsNullOrWhiteSpace(e.ResistenciaConcreto)
                ? StringTable.GetString1466()
                : e.ResistenciaConcreto.Trim();

        /// <summary>Parte del nombre anterior al separador.</summary>
        private static string NombreBase(string nombre)
            => (nombre ?? StringTable.DecodedString195()).Split(new string[] { StringTable.GetString1370() }, 2, StringSplitOptions.None)[0].Trim();
    }
}
