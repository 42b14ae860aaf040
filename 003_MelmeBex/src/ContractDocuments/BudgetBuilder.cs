/*
 * Assembles a budget tree of titles and items from a fixed catalog plus two regulatory chapters,
 * then fills item quantities from the elements passed in. BuildBudget reads the default
 * percentages and creates the header. BuildTitulos builds the tree, and AsignarCantidades sends
 * each QuantityExtractor line to an existing item, to a concrete-strength variant of it, or to a
 * lazily created extra title. Unit prices are then averaged from the element prices.
 * UpdateElementCosts runs later over a finished budget and prices each element against the items
 * it feeds. CopyBudgetHeader keeps identity and item Ids when a rebuilt budget replaces an earlier
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using MelmeBex.Models.Costos;
using MelmeBex.Models.Cuantificacion;
using Budgeting;

namespace ContractDocuments
{
    // Aporte 2 (Opción B): cuantificación automática recurso-mapeada.
    // Crea el presupuesto con la plantilla base y asigna cantidades geométricas
    // a partidas estándar según el mapeo en QuantityExtractor. El resto de partidas queda
    // para completar por el usuario en la tabla (editable).
    public class BudgetBuilder
    {
        // Precios base de respaldo para partidas estándar.
        private static readonly (string Codigo, string Desc, string Unidad, decimal Precio)[] Catalogo =
        {
            (StringTable.CachedText3247(), StringTable.GetString1337(), StringTable.DecodedString195(), 0m),
            (StringTable.CachedText3248(), StringTable.GetString1407(), StringTable.DecodedString195(), 0m),
            (StringTable.GetCachedString1061(), StringTable.CachedText3249(), StringTable.CachedText3250(), 380m),
            (StringTable.GetCachedString1060(), StringTable.CachedText3251(), StringTable.CachedText3250(), 365m),
            (StringTable.GetCachedString1063(), StringTable.CachedText3252(), StringTable.CachedText3250(), 360m),
            (StringTable.GetCachedString1062(), StringTable.CachedText3253(), StringTable.CachedText3250(), 375m),
            (StringTable.GetCachedString1059(), StringTable.CachedText3254(), StringTable.CachedText3250(), 340m),
            (StringTable.GetCachedString1064(), StringTable.CachedText3255(), StringTable.CachedText3250(), 420m),
            (StringTable.CachedText3256(), StringTable.GetString1409(), StringTable.DecodedString195(), 0m),
            (StringTable.GetCachedString1067(), StringTable.CachedText3257(), StringTable.GetCachedString844(), 4.50m),
            (StringTable.CachedText3258(), StringTable.CachedText3259(), StringTable.GetCachedString844(), 4.50m),
            (StringTable.CachedText3260(), StringTable.CachedText3261(), StringTable.GetCachedString844(), 4.50m),
            (StringTable.CachedText3262(), StringTable.CachedText3263(), StringTable.GetCachedString844(), 4.50m),
            (StringTable.GetString2575(), StringTable.CachedText3264(), StringTable.GetCachedString844(), 4.50m),
            (StringTable.CachedText3265(), StringTable.GetString1411(), StringTable.DecodedString195(), 0m),
            (StringTable.CachedText3266(), StringTable.CachedText3267(), StringTable.GetStringSlot2786(), 45m),
            (StringTable.CachedText3268(), StringTable.CachedText3269(), StringTable.GetStringSlot2786(), 55m),
            (StringTable.CachedText3270(), StringTable.CachedText3271(), StringTable.GetStringSlot2786(), 38m),
            (StringTable.CachedText3272(), StringTable.CachedText3273(), StringTable.GetStringSlot2786(), 48m),
            (StringTable.GetString2576(), StringTable.CachedText3274(), StringTable.GetStringSlot2786(), 42m),
            (StringTable.CachedText3275(), StringTable.CachedText3276(), StringTable.DecodedString195(), 0m),
            (StringTable.GetString2578(), StringTable.CachedText3277(), StringTable.DecodedString195(), 0m),
            (StringTable.GetCachedString1065(), StringTable.CachedText3278(), StringTable.GetStringSlot2786(), 85m),
            (StringTable.GetCachedString1168(), StringTable.CachedText3279(), StringTable.GetStringSlot2786(), 78m),
            (StringTable.CachedText3280(), StringTable.CachedText3281(), StringTable.DecodedString195(), 0m),
            (StringTable.GetStringSlot2773(), StringTable.CachedText3282(), StringTable.GetStringSlot2786(), 28m),
            (StringTable.GetStringSlot2774(), StringTable.CachedText3283(), StringTable.GetStringSlot2786(), 32m),
            (StringTable.GetString2763(), StringTable.CachedText3284(), StringTable.GetStringSlot2786(), 35m),
            (StringTable.CachedText3285(), StringTable.CachedText3286(), StringTable.DecodedString195(), 0m),
            (StringTable.GetStringSlot2781(), StringTable.CachedText3287(), StringTable.GetStringSlot2786(), 45m),
            (StringTable.GetStringSlot2780(), StringTable.CachedText3288(), StringTable.GetStringSlot2786(), 65m),
            (StringTable.GetStringSlot2779(), StringTable.CachedText3289(), StringTable.GetStringSlot2786(), 95m),
            (StringTable.GetStringSlot2817(), StringTable.GetString1349(), StringTable.DecodedString195(), 0m),
            (StringTable.CachedText3290(), StringTable.CachedText3291(), StringTable.DecodedString195(), 0m),
            (StringTable.GetString2596(), StringTable.CachedText3292(), StringTable.GetCachedString1102(), 350m),
            (StringTable.GetString2634(), StringTable.CachedText3293(), StringTable.GetCachedString1102(), 650m),
            (StringTable.CachedText3294(), StringTable.CachedText3295(), StringTable.DecodedString195(), 0m),
            (StringTable.GetString2597(), StringTable.CachedText3296(), StringTable.GetStringSlot2786(), 280m),
            (StringTable.GetStringSlot3011(), StringTable.CachedText3297(), StringTable.GetCachedString1102(), 450m),
            (StringTable.GetString1375(), StringTable.GetString1419(), StringTable.DecodedString195(), 0m),
            (StringTable.GetString1378(), StringTable.CachedText3298(), StringTable.DecodedString195(), 0m),
            (StringTable.GetString2620(), StringTable.CachedText3299(), StringTable.GetStringSlot2786(), 12m),
            (StringTable.GetStringSlot2776(), StringTable.CachedText3300(), StringTable.GetStringSlot2786(), 15m),
            (StringTable.GetStringSlot2777(), StringTable.CachedText3301(), StringTable.GetStringSlot2786(), 14m),
            (StringTable.GetString1336(), StringTable.CachedText3302(), StringTable.DecodedString195(), 0m),
            (StringTable.GetString1406(), StringTable.CachedText3303(), StringTable.DecodedString195(), 0m),
            (StringTable.GetCachedString1066(), StringTable.CachedText3304(), StringTable.GetStringSlot2786(), 120m),
        };

        public Presupuesto BuildBudget(List<ElementoRevit> elementos,
            string nombreProyecto, string rutaProyectoRevit)
        {
            // Configuration read failures never stop the build, because LeerConfiguracionesBasicas
            // falls back to a default AppConfig.
            var cfg = LeerConfiguracionesBasicas();
            // The code is "P" followed by the current time down to the second.
            Presupuesto presupuesto = new Presupuesto
            {
                Codigo = string.Format("P{0:yyyyMMddHHmmss}", DateTime.Now),
                Nombre = nombreProyecto,
                RevitProjectName = nombreProyecto,
                RevitProjectPath = rutaProyectoRevit,
                FechaCreacion = DateTime.Now,
                FechaModificacion = DateTime.Now,
                ProcedenciaPrecios = PriceSource.ProcedenciaPrecios,
                GastosGenerales = cfg.GastosGeneralesDefecto,
                Utilidad = cfg.UtilidadDefecto,
                IGV = cfg.IGVDefecto,
                Jornada = cfg.JornadaHorasDefecto
            };

            // Titles must be complete before quantities are assigned, because AsignarCantidades
            // indexes the items of this tree and inserts variants and extra items into it.
            var titulos = BuildTitulos();
            AsignarCantidades(elementos, titulos);
            presupuesto.Titulos = titulos;
            return presupuesto;
        }

        /// <summary>
        /// Copies the identity and header fields from the earlier budget onto the rebuilt one. It
        /// then gives each current item the Id of the earlier item with the same code, so saved
        /// records stay linked to their items. A null earlier budget leaves the current one
        /// untouched.
        /// </summary>
        public static void CopyBudgetHeader(Presupuesto actual, Presupuesto anterior)
        {
            if (anterior == null) return;
            actual.Id = anterior.Id; actual.Codigo = anterior.Codigo;
            actual.Nombre = anterior.Nombre; actual.Cliente = anterior.Cliente;
            actual.Ubicacion = anterior.Ubicacion; actual.FechaCreacion = anterior.FechaCreacion;
            actual.FechaInicioObra = anterior.FechaInicioObra;
            actual.PlazoMeses = anterior.PlazoMeses; actual.AdelantoDirectoPct = anterior.AdelantoDirectoPct;
            actual.DiasCobroValorizacion = anterior.DiasCobroValorizacion;
            // Codes are matched ignoring case, and when an earlier code appears more than once,
            // the Id of its first occurrence is used. Current items with no matching code keep
            // their own Id.
            var indicesAnterior = EnumeratePartidas(anterior.Titulos).GroupBy(p => p.Codigo, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            foreach (var partida in EnumeratePartidas(actual.Titulos))
                if (indicesAnterior.TryGetValue(partida.Codigo, out var id)) partida.Id = id;
        }

        private static AppConfig LeerConfiguracionesBasicas()
        {
            // Any exception, not only a missing file, yields default settings.
            try { return new ConfigManager().ReadConfig(); } catch { return new AppConfig(); }
        }

        /// <summary>
        /// Items under these prefixes are priced by hand, so both the catalog and the regulatory
        /// chapters leave their price at zero.
        /// </summary>
        private static bool EsPartidaManual(string codigo)
            => codigo.StartsWith("01.9", StringComparison.Ordinal) || codigo.StartsWith("30.", StringComparison.Ordinal);

        /// <summary>
        /// The number of dots in a code sets its level: zero dots makes a top title, one dot a
        /// subtitle, and two or more an item. A parent is found through the index by the code
        /// before its last dot, so the catalog must list every parent before its children. A row
        /// whose parent is not indexed is dropped without notice.
        /// </summary>
        public static List<Titulo> BuildTitulos()
        {
            List<Titulo> titulos = new List<Titulo>();
            Dictionary<string, Titulo> indice = new Dictionary<string, Titulo>(StringComparer.Ordinal);
            int orden = 0;
            foreach (var f in Catalogo)
            {
                int niv  = f.Codigo.Count(c => c == '.');
                // Order counts every row, titles included, and goes on rising through the
                // regulatory chapters through the ref parameter.
                orden++;
                if (niv < 2)
                {
                    Titulo t = new Titulo { Codigo = f.Codigo, Descripcion = f.Desc, Orden = orden };
                    indice[f.Codigo] = t;
                    if (niv == 0) titulos.Add(t);
                    else if (indice.TryGetValue(ObtenerCodigoPadre(f.Codigo), out Titulo pT)) pT.SubTitulos.Add(t);
                }
                else
                {
                    decimal pu;
                    string fuente;
                    if (EsPartidaManual(f.Codigo))
                    {
                        pu = 0m;
                        fuente = StringTable.GetCachedString1053();
                    }
                    else
                    {
                        // Every item that is not manual gets the price and source returned by
                        // PriceSource.ResolvePrice, which is given the catalog price for that
                        // code.
                        var (Precio, Fuente) = PriceSource.ResolvePrice(f.Codigo, f.Precio);
                        pu = Precio; fuente = Fuente;
                    }

                    Partida p = new Partida { Codigo = f.Codigo, Descripcion = f.Desc, Unidad = f.Unidad,
                                             PrecioUnitario = pu, FuentePrecio = fuente, Orden = orden, Metrado = 0m };
                    if (indice.TryGetValue(ObtenerCodigoPadre(f.Codigo), out Titulo padre)) padre.Partidas.Add(p);
                }
            }
            // Chapter "01", group "9" is appended before group "5"; this order fixes their Orden
            // values and the order in which their titles are added.
            AgregarCapituloNormativo(titulos, indice, "01", "9", ref orden);
            AgregarCapituloNormativo(titulos, indice, "01", "5", ref orden);
            return titulos;
        }

        /// <summary>
        /// Adds the rows of one regulatory chapter group to the tree. Title rows join the index and
        /// attach under their parent, or at the top level when no parent is indexed. Item rows go
        /// under their parent title with a zero price and the manual-price source label; an item
        /// with no indexed parent is dropped.
        /// </summary>
        private static void AgregarCapituloNormativo(List<Titulo> titulos, Dictionary<string, Titulo> indice,
            string numero, string grupo, ref int orden)
        {
            foreach (PartidaNormativa p in CatalogoNormativo.Capitulo(numero, grupo))
            {
                orden++;
                string codigo = p.CodigoCompleto;
                if (p.EsTitulo)
                {
                    Titulo t = new Titulo { Codigo = codigo, Descripcion = p.Descripcion, Orden = orden };
                    indice[codigo] = t;
                    if (indice.TryGetValue(ObtenerCodigoPadre(codigo), out Titulo padre))
                        padre.SubTitulos.Add(t);
                    else
                        titulos.Add(t);
                    continue;
                }

                Partida partida = new Partida { Codigo = codigo, Descripcion = p.Descripcion,
                                                Unidad = p.Unidad, PrecioUnitario = 0m,
                                                FuentePrecio = StringTable.GetCachedString1053(), Orden = orden, Metrado = 0m };
                if (indice.TryGetValue(ObtenerCodigoPadre(codigo), out Titulo titulo)) titulo.Partidas.Add(partida);
            }
        }

        /// <summary>
        /// Returns the text before the last dot. When a code has no dot, or its only dot is its
        /// first character, a fixed string-table value is returned instead, and that value is then
        /// used as the lookup key.
        /// </summary>
        private static string ObtenerCodigoPadre(string c)
        {
            int i = c.LastIndexOf('.');
            return i > 0 ? c.Substring(0, i) : StringTable.DecodedString195();
        }

        // Aporte 2: asigna cantidades (metrados geométricos) a las partidas estándar
        // de la plantilla base, según el agregado detectado por cada especialidad.
        private void AsignarCantidades(List<ElementoRevit> elementos, List<Titulo> titulos)
        {
            // The index is keyed by exact code, so an item created later by ObtenerPartidaOtras is
            // found here on later passes.
            var indices = IndexPartidas(titulos);
            // Caches strength variants for this run under the base code plus the f'c digits,
            // ignoring case, so every element with the same strength reaches the same sub-item.
            var variantes = new Dictionary<string, Partida>(StringComparer.OrdinalIgnoreCase);
            // For each item, holds the running sum of quantity times element price, the summed
            // quantity, a flag set when a contributing element had no price, and the price source
            // of the last priced element.
            var precios = new Dictionary<Partida, (decimal Area, decimal Metrado, bool Conflicto, string Fuente)>();
            Titulo otras = null;
            foreach (var elemento in elementos)
            {
                foreach (var asignacion in QuantityExtractor.Extract(elemento))
                {
                    Partida partida;
                    // Routing: a known code goes to the existing item unless its detail names a
                    // different f'c, in which case it goes to a variant. An unknown code that has
                    // a description goes to the extra title. Anything else is skipped.
                    if (indices.TryGetValue(asignacion.Codigo, out var existente))
                    {
                        if (asignacion.Detalle.Length > 0 && !PrefijoNivelCoincide(existente.Descripcion, asignacion.Detalle))
                        {
                            partida = buscarSub(titulos, existente, asignacion.Detalle, variantes);
                        }
                        else
                        {
                            partida = existente;
                        }
                    }
                    else if (asignacion.Descripcion.Length > 0)
                    {
                        partida = ObtenerPartidaOtras(titulos, indices, asignacion, ref otras);
                    }
                    else
                    {
                        continue;
                    }
                    partida.Metrado += asignacion.Cantidad;
                    // An element is linked to an item only once, however many lines it sends
                    // there.
                    if (!partida.RevitElementIds.Contains(elemento.ElementId))
                        partida.RevitElementIds.Add(elemento.ElementId);
                    // Once the source equals this particular string-table value, it stays fixed;
                    // any other source is replaced by the source of the latest line.
                    if (partida.FuenteMetrado != StringTable.GetStringSlot3027())
                        partida.FuenteMetrado = asignacion.Fuente;
                    // The element counts as assigned only when a line's code matches its own item
                    // code exactly, even if that line was sent to a variant.
                    if (asignacion.Codigo == elemento.PartidaCodigo)
                        elemento.AsignadoAPartida = true;
                    // Only principal lines affect pricing. A missing tuple starts at zero with no
                    // conflict.
                    if (asignacion.EsPrincipal)
                    {
                        precios.TryGetValue(partida, out var acumulado);
                        precios[partida] = elemento.PrecioUnitario > 0m
                            ? (acumulado.Area + asignacion.Cantidad * elemento.PrecioUnitario, acumulado.Metrado + asignacion.Cantidad, acumulado.Conflicto, elemento.FuentePrecio)
                            : (acumulado.Area, acumulado.Metrado, true, acumulado.Fuente);
                    }
                }
            }

            // Items marked with a conflict keep their catalog or resolved price. Otherwise the
            // price is the quantity-weighted average, for example 10 at 40 plus 5 at 52 gives (400
            // + 260) / 15 = 44.00.
            foreach (var resultado in precios.Where(r => !r.Value.Conflicto && r.Value.Metrado > 0m))
            {
                resultado.Key.PrecioUnitario = Math.Round(resultado.Value.Area / resultado.Value.Metrado, 2);
                resultado.Key.FuentePrecio = resultado.Value.Fuente;
            }
        }

        /// <summary>
        /// Captures the digits after "F'c" or "fc", in any case, with optional spaces and an
        /// optional "=". For example, "f'c = 210" captures 210.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Fc
            = new System.Text.RegularExpressions.Regex(@"(?:F'c|fc)\s*=?\s*(\d+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Only a conflict counts as a mismatch: if either text has no f'c value, the result is
        /// true. "fc=210" against "f'c 280" gives false.
        /// </summary>
        private static bool PrefijoNivelCoincide(string existente, string detalle)
        {
            System.Text.RegularExpressions.Match a = Fc.Match(existente), b = Fc.Match(detalle);
            return !(a.Success && b.Success) || a.Groups[1].Value == b.Groups[1].Value;
        }

        /// <summary>
        /// Returns the cached variant for this base item and strength, or creates one. The variant
        /// copies the base item's unit, price and Orden, marks its price source with " §", and
        /// swaps the f'c text in the base description for the adjusted detail.
        /// </summary>
        private static Partida buscarSub(List<Titulo> titulos, Partida baseP, string detalle,
            Dictionary<string, Partida> variantes)
        {
            string codBuscado = baseP.Codigo + "." + Fc.Match(detalle).Groups[1].Value;
            if (variantes.TryGetValue(codBuscado, out Partida sub)) return sub;

            Titulo padre = ObtenerTituloPorContenido(titulos, baseP);
            // Counts the variants of this base item that already exist, so the first new one is
            // numbered 1, the second 2, and so on.
            int siguiente = variantes.Keys.Count(k => k.StartsWith(baseP.Codigo + ".", StringComparison.Ordinal)) + 1;
            string codigoNuevo = string.Format(StringTable.CachedText3244(), baseP.Codigo, siguiente);
            var subPartida = new Partida
            {
                Codigo = codigoNuevo,
                Descripcion = Fc.Replace(baseP.Descripcion, detalle.Replace(StringTable.DecodedString199(), StringTable.DecodedString195())),
                Unidad = baseP.Unidad,
                PrecioUnitario = baseP.PrecioUnitario,
                FuentePrecio = baseP.FuentePrecio + " §",
                Orden = baseP.Orden
            };

            if (padre != null)
            {
                int posicion = padre.Partidas.IndexOf(baseP);
                // Places the variant right after the base item and any earlier variants, clamped
                // to the end of the list.
                padre.Partidas.Insert(Math.Min(posicion + siguiente, padre.Partidas.Count), subPartida);
            }

            variantes[codBuscado] = subPartida;
            return subPartida;
        }

        /// <summary>
        /// Returns the item for a code missing from the catalog, creating the extra title the first
        /// time it is needed and giving the new item a resolved price. Adding the item to the index
        /// makes later lines with this code take the normal existing-item path.
        /// </summary>
        private static Partida ObtenerPartidaOtras(List<Titulo> titulos, Dictionary<string, Partida> indices,
            CostLine asignacion, ref Titulo otras)
        {
            if (indices.TryGetValue(asignacion.Codigo, out Partida existente)) return existente;
            if (otras == null)
            {
                otras = new Titulo
                {
                    Codigo = StringTable.GetString1341(),
                    Descripcion = StringTable.CachedText3246(),
                    Orden = titulos.Count == 0 ? 1 : titulos.Max(t => t.Orden) + 1
                };
                titulos.Add(otras);
            }

            var (Precio, Fuente) = PriceSource.ResolvePrice(asignacion.Codigo, 0m);
            Partida partida = new Partida
            {
                Codigo = asignacion.Codigo,
                Descripcion = asignacion.Descripcion,
                Unidad = asignacion.Unidad,
                PrecioUnitario = Precio,
                FuentePrecio = Precio > 0m ? Fuente : StringTable.GetCachedString1053(),
                Orden = otras.Partidas.Count + 1
            };
            otras.Partidas.Add(partida);
            indices[asignacion.Codigo] = partida;
            return partida;
        }

        /// <summary>
        /// Depth-first search for the title whose own items contain the given item; returns null
        /// when no title holds it.
        /// </summary>
        private static Titulo ObtenerTituloPorContenido(IEnumerable<Titulo> titulos, Partida partida)
        {
            foreach (var titulo in titulos)
            {
                if (titulo.Partidas.Contains(partida)) return titulo;
                var encontrado = ObtenerTituloPorContenido(titulo.SubTitulos, partida);
                if (encontrado != null) return encontrado;
            }
            return null;
        }

        // Recalcula el costo total de cada elemento a partir de los precios
        // de las partidas a las que aporta cantidades.
        public static void UpdateElementCosts(IEnumerable<ElementoRevit> elementos, Presupuesto presupuesto)
        {
            // A null budget gives no items, so every element's cost becomes zero.
            List<Partida> partidas = presupuesto == null ? new List<Partida>() : EnumeratePartidas(presupuesto.Titulos).ToList();
            var indices = partidas.GroupBy(p => p.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var elemento in elementos)
            {
                decimal costo = 0m;
                foreach (var asig in QuantityExtractor.Extract(elemento))
                {
                    // A variant code (the line's code plus the string-table separator) that lists
                    // this element comes first. Otherwise the item with the exact code is used,
                    // matched ignoring case, with the first occurrence winning.
                    Partida partida = partidas.FirstOrDefault(p =>
                        p.Codigo.StartsWith(asig.Codigo + StringTable.GetCachedString1038(), StringComparison.OrdinalIgnoreCase)
                        && p.RevitElementIds.Contains(elemento.ElementId))
                        ?? (indices.TryGetValue(asig.Codigo, out var indexada) ? indexada : null);
                    if (partida == null) continue;
                    // Lines with no matching item add nothing, and the element total is
                    // overwritten rather than added to.
                    costo += asig.Cantidad * partida.PrecioUnitarioEfectivo;
                }
                elemento.CostoTotal = costo;
            }
        }

        /// <summary>
        /// Indexes every item in the tree by exact code; when codes repeat, the last item visited
        /// wins.
        /// </summary>
        public static Dictionary<string, Partida> IndexPartidas(IEnumerable<Titulo> titulos)
        {
            PartidaIndex indice;
            indice.indice = new Dictionary<string, Partida>(StringComparer.Ordinal);
            Recorrer(titulos, ref indice);
            return indice.indice;
        }
        /// <summary>
        /// Wraps the dictionary so that Recorrer can fill it through a ref parameter during
        /// recursion.
        /// </summary>
        private struct PartidaIndex { public Dictionary<string, Partida> indice; }
        private static void Recorrer(IEnumerable<Titulo> titulos, ref PartidaIndex a)
        {
            foreach (var t in titulos)
            {
                foreach (var p in t.Partidas) a.indice[p.Codigo] = p;
                Recorrer(t.SubTitulos, ref a);
            }
        }

        // Aplana todas las partidas de un presupuesto (uso: alimentar la tabla de detalle).
        public static IEnumerable<Partida> EnumeratePartidas(IEnumerable<Titulo> titulos)
        {
            // Lazy depth-first walk: a title's own items come before the items of its subtitles.
            foreach (var t in titulos)
            {
                foreach (var p in t.Partidas) yield return p;
                foreach (var p in EnumeratePartidas(t.SubTitulos)) yield return p;
            }
        }
    }
}
