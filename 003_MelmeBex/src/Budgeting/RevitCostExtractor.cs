/*
 * Builds the cost-budget element list for one Revit document by running the quantity extractors
 * (concrete, steel, formwork, masonry, finishes, doors, windows, furniture) and direct category
 * scans (floors, roofs, ceilings, electrical, plumbing), then converting every result to
 * ElementoRevit. ExtractElements is the single entry point and fixes the order: the structural
 * dictionary and the finish list are built first because later passes use them to skip elements
 * already counted. Every record is built through BuildElementoBase or BuildElementoRevit, which
 * read type, level, material and the stamped item from the model and map the code through the
 * shared CodeMapper. Unit prices are attached only at the end, once all records exist. The
 * AppConfig flags and steel ratios are cached per instance and reread only when the config
 * timestamp moves forward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using App.BrickEdges;
using App.Quantities;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Localization;
using MelmeBex.Models.Costos;
using MelmeBex.Models.Costos.Regional;
using MelmeBex.Models.Cuantificacion;
using MelmeBex.Models.Metrados;
using MelmeBex.Services.Cuantificacion;
using Diagnostics2;

namespace Budgeting
{
    /// <summary>
    /// Motor del pipeline de costos. Recorre los extractores de metrados y los
    /// convierte al modelo unico ElementoRevit, calculando el acero por ratio
    /// kg/m3 configurable.
    /// </summary>
    public class RevitCostExtractor
    {
        /// <summary>
        /// Document every element, type, level and material lookup goes through; it is never null
        /// after construction.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Cached configuration holding the extraction flags and the steel ratios; it can be
        /// replaced by RecargarConfigSiCambio before each run.
        /// </summary>
        private AppConfig _config;
        /// <summary>
        /// Timestamp of the config that was read; it is compared with
        /// ConfigManager.UltimaModificacion to decide whether to reread.
        /// </summary>
        private DateTime _configLeidaEn;
        /// <summary>
        /// One mapper for the whole run, so every code resolution in BuildElementoRevit goes
        /// through the same instance.
        /// </summary>
        private readonly CodeMapper _mapeo = new CodeMapper();

        /// <param name="documento">Documento Revit del cual extraer.</param>
        public RevitCostExtractor(Document documento)
        {
            _doc = documento ?? throw new ArgumentNullException(nameof(documento));
            _config = new ConfigManager().ReadConfig();
            // The timestamp is captured after the read, so a later run rereads only if the config
            // changes after this point.
            _configLeidaEn = ConfigManager.UltimaModificacion;
        }

        /// <summary>Extrae, agrega y mapea todos los elementos del modelo.</summary>
        public List<ElementoRevit> ExtractElements()
        {
            // Runs first so that every flag and ratio used below comes from the same, current
            // config.
            RecargarConfigSiCambio();
            var servicio = new RevitDocumentService(_doc);
            // Preloads the shared scope once; all extractors use it, and its discarded-option and
            // demolished counters are logged at the end.
            servicio.Scope.ResetCounters();
            var resultados = new List<ElementoRevit>();

            // Keyed by element id so the floor pass can skip slabs that already have a structural
            // record; orphan steel uses negative keys in the same dictionary.
            Dictionary<long, ElementoRevit> concreto = ExtraemibeTix(servicio);
            resultados.AddRange(concreto.Values);

            if (_config.ExtraerMuros) resultados.AddRange(ExtraerAlbanileria(servicio));

            List<ElementoRevit> acabados = ExtraerAcabados(servicio);
            resultados.AddRange(acabados);
            // When the finishes pass gives nothing, finish areas are estimated from geometry. At
            // this point the list holds only the structural and masonry records, because the
            // floors, carpentry, roofs and MEP records are added afterwards.
            if (acabados.Count == 0) ReclasificarAcabados(resultados);

            // Gets both the concrete dictionary and the finish list, so floors already measured as
            // slabs or floor finishes are not counted twice.
            if (_config.ExtraerPisos) resultados.AddRange(ExtraerLosasSinAcabado(servicio, concreto, acabados));
            resultados.AddRange(ExtraerCarpinterias(servicio));
            if (_config.ExtraerTechos)
            {
                // Roofs are measured by both computed area and computed volume; a roof is kept if
                // either value is positive.
                resultados.AddRange(ExtraerPorCategoria(servicio, BuiltInCategory.OST_Roofs,
                    StringTable.GetString2761(), StringTable.GetCachedString1066(),
                    el => (AreaDe(el), VolumenDe(el))));
                // Ceilings are measured by area only and skip any element id already recorded as a
                // finish.
                resultados.AddRange(ExtraerPorCategoria(servicio, BuiltInCategory.OST_Ceilings,
                    StringTable.GetString2762(), StringTable.GetString2763(),
                    el => (AreaDe(el), decimal.Zero),
                    acabados.Select(a => a.ElementId)));
            }
            if (_config.ExtraerElectricas)
            {
                // Every instance in the electrical categories becomes one unit; conduit, cable
                // tray and wire also get a length.
                resultados.AddRange(EquiposPorLongitud(servicio, CategoriasElectricas, ElectricasPorLongitud,
                    NombreElectrico, PartidaElectrica));
            }
            if (_config.ExtraerSanitarias)
            {
                resultados.AddRange(EquiposPorLongitud(servicio, CategoriasSanitarias, SanitariasPorLongitud,
                    NombreSanitario, PartidaSanitaria));
            }

            // Pricing runs after collection so every record is priced the same way; records whose
            // id does not resolve to a model element keep no price.
            foreach (var e in resultados) PoblarCosto(e);

            // Summary log with the record count and the scope's counters for discarded design
            // options and demolished elements.
            ErrorLogger.LogException(
                StringTable.DecodedString267(),
                string.Format(StringTable.GetString2764(), resultados.Count, servicio.Scope.OpcionesDescartadas)
                + string.Format(StringTable.GetString2765(), servicio.Scope.DemolidosDescartados));
            return resultados;
        }

        /// <summary>
        /// Rereads only when the stored timestamp is strictly newer; an equal or older timestamp
        /// keeps the cached config.
        /// </summary>
        private void RecargarConfigSiCambio()
        {
            DateTime ultima = ConfigManager.UltimaModificacion;
            if (ultima <= _configLeidaEn) return;
            _config = new ConfigManager().ReadConfig();
            _configLeidaEn = ultima;
        }

        // ------------------------------------------------------------------
        // Extractores por proveedor
        // ------------------------------------------------------------------
        private Dictionary<long, ElementoRevit> ExtraemibeTix(RevitDocumentService servicio)
        {
            var concreto = new Dictionary<long, ElementoRevit>();
            foreach (ElementoConcreto c in new ConcreteQuantityExtractor(servicio, null).ExtraerElementos(null))
            {
                string categoria = CategoriaEstructural(c.TipoEstructura);
                // Skips types that map to no known category, categories turned off in config, and
                // repeated ids, so the first record for an element wins.
                if (categoria.Length == 0 || !CategoriaHabilitada(categoria) || concreto.ContainsKey(c.ElementId)) continue;

                var er = BuildElementoBase(c, categoria, CodigoConcreto(categoria), StringTable.DecodedString195());
                er.Volumen = (decimal)c.Volumen;
                er.TipoFamilia = string.IsNullOrWhiteSpace(er.TipoFamilia) ? c.TipoFamilia : er.TipoFamilia;
                // Strength is copied only when its source differs from one particular string-table
                // value and the text is not blank; otherwise the strength read from the model
                // stays.
                if (c.FuenteResistencia != StringTable.GetString1402() && !string.IsNullOrWhiteSpace(c.ResistenciaConcreto))
                    er.ResistenciaConcreto = NormalizarResistencia(c.ResistenciaConcreto);
                concreto[c.ElementId] = er;
            }

            var acero = new Dictionary<long, (decimal Peso, bool Medido)>();
            foreach (ElementoAcero a in new SteelTakeoffService(servicio, null).ExtraerElementos(null))
            {
                // Bars with zero or negative weight are ignored, so they neither create records
                // nor change a host total.
                if (a.PesoTotal <= 0d) continue;
                // A missing host id becomes 0, and 0 is never a key here, so such bars take the
                // standalone branch.
                long hostId = a.HostElementId.GetValueOrDefault();
                if (hostId != 0L && concreto.ContainsKey(hostId))
                {
                    // On the first bar of a host, TryGetValue leaves the default tuple (0, false).
                    // Weights then add up and the measured flag is ORed, so one measured bar marks
                    // the whole host as measured. Example: 12.5 kg estimated plus 8 kg measured
                    // gives (20.5, true).
                    acero.TryGetValue(hostId, out var previo);
                    acero[hostId] = (previo.Peso + (decimal)a.PesoTotal, previo.Medido || a.EsMedido);
                }
                else
                {
                    // Orphan bars are classified from the host description text through the same
                    // category table; categories that are unknown or turned off are dropped.
                    string categoria = CategoriaEstructural(a.ElementoHost ?? StringTable.DecodedString195());
                    if (categoria.Length == 0 || !CategoriaHabilitada(categoria)) continue;

                    var er = BuildElementoBase(a, categoria, StringTable.DecodedString195(), StringTable.DecodedString195());
                    er.Categoria = LangGet(StringTable.GetString2766());
                    er.Nombre = a.Nombre;
                    er.PesoAcero = (decimal)a.PesoTotal;
                    er.FuenteAcero = a.EsMedido ? StringTable.GetString2768() : StringTable.GetString2767();
                    // Key -(Count+1) is negative and grows more negative as entries are added.
                    // Example: with 10 entries the key is -11, and the next orphan gets -12. Keys
                    // never clash with real ids, and the merge loop below skips these records.
                    concreto[-concreto.Count - 1L] = er;
                }
            }

            var encofrado = new Dictionary<long, (decimal Area, bool Medido)>();
            foreach (ElementoEncofrado f in new FormworkTakeoffService(servicio, null).ExtraerElementos(null))
            {
                // Formwork is attached to its concrete element when that id is set, otherwise to
                // its own id, and it counts only if that id has a concrete record.
                long id = f.ElementoConcretoId != 0L ? f.ElementoConcretoId : f.ElementId;
                if (f.AreaEncofrado <= 0d || !concreto.ContainsKey(id)) continue;
                encofrado.TryGetValue(id, out var previo);
                encofrado[id] = (previo.Area + (decimal)f.AreaEncofrado, previo.Medido || f.EsMedido);
            }

            // Only real element keys (> 0) get merged totals; orphan steel records already carry
            // their own weight.
            foreach (KeyValuePair<long, ElementoRevit> par in concreto.Where(kv => kv.Key > 0L))
            {
                ElementoRevit er = par.Value;
                // Summed steel always takes priority over the ratio estimate, even when a ratio is
                // configured.
                if (acero.TryGetValue(par.Key, out var peso))
                {
                    er.PesoAcero = peso.Peso;
                    er.FuenteAcero = peso.Medido ? StringTable.GetString2768() : StringTable.GetString2767();
                }
                else if (er.Volumen > decimal.Zero)
                {
                    // Estimated steel is volume times the kg/m3 ratio for the category. Example:
                    // 2.4 m3 of beam at 100 kg/m3 gives 240 kg. A ratio of 0 gives 0 kg, and the
                    // source is then set to the fallback value instead of the estimate label.
                    er.PesoAcero = er.Volumen * RatioAcero(er.CategoriaSimple);
                    er.FuenteAcero = er.PesoAcero > decimal.Zero ? StringTable.GetString2769() : StringTable.DecodedString195();
                }
                if (encofrado.TryGetValue(par.Key, out var area))
                {
                    er.AreaEncofrado = area.Area;
                    // Formwork gets a measured label or the same estimated label used for steel;
                    // elements with no formwork entry keep their fields untouched.
                    er.FuenteEncofrado = area.Medido ? StringTable.GetString2382() : StringTable.GetString2767();
                }
            }
            return concreto;
        }

        /// <summary>
        /// Matches the trimmed text exactly and case-sensitively against the known category values.
        /// Two alternative spellings for slabs and two for footings collapse into one canonical
        /// value. Null is treated as the fallback value, and anything unmatched returns that same
        /// fallback value.
        /// </summary>
        private static string CategoriaEstructural(string tipo)
        {
            string t = (tipo ?? StringTable.DecodedString195()).Trim();
            if (t == StringTable.GetString1249()) return StringTable.GetString1249();
            if (t == StringTable.GetString1250()) return StringTable.GetString1250();
            if (t == StringTable.DecodedString260() || t == StringTable.GetStringSlot2770()) return StringTable.DecodedString260();
            if (t == StringTable.GetString1387()) return StringTable.GetString1387();
            if (t == StringTable.GetCachedString847() || t == StringTable.GetCachedString835()) return StringTable.GetCachedString847();
            if (t == StringTable.GetString1388()) return StringTable.GetString1388();
            return StringTable.DecodedString195();
        }

        /// <summary>
        /// Gives one concrete item code per canonical category from CategoriaEstructural; any other
        /// input returns the fallback value.
        /// </summary>
        private static string CodigoConcreto(string categoria)
        {
            if (categoria == StringTable.GetString1249()) return StringTable.GetCachedString1061();
            if (categoria == StringTable.GetString1250()) return StringTable.GetCachedString1060();
            if (categoria == StringTable.DecodedString260()) return StringTable.GetCachedString1063();
            if (categoria == StringTable.GetString1387()) return StringTable.GetCachedString1062();
            if (categoria == StringTable.GetCachedString847()) return StringTable.GetCachedString1059();
            if (categoria == StringTable.GetString1388()) return StringTable.GetCachedString1064();
            return StringTable.DecodedString195();
        }

        /// <summary>
        /// Footings are enabled by either the footing flag or the foundation flag. Any category not
        /// listed here always passes.
        /// </summary>
        private bool CategoriaHabilitada(string categoria)
        {
            if (categoria == StringTable.GetString1249()) return _config.ExtraerColumnas;
            if (categoria == StringTable.GetString1250()) return _config.ExtraerVigas;
            if (categoria == StringTable.DecodedString260()) return _config.ExtraerLosas;
            if (categoria == StringTable.GetString1387()) return _config.ExtraerMuros;
            if (categoria == StringTable.GetCachedString847()) return _config.ExtraerZapatas || _config.ExtraerCimientos;
            if (categoria == StringTable.GetString1388()) return _config.ExtraerEscaleras;
            return true;
        }

        /// <summary>
        /// Stairs share the slab ratio. Categories without a ratio get 0, so the merge loop assigns
        /// them no estimated steel.
        /// </summary>
        private decimal RatioAcero(string categoria)
        {
            double ratio;
            if (categoria == StringTable.GetString1249()) ratio = _config.RatioAceroColumnas;
            else if (categoria == StringTable.GetString1250()) ratio = _config.RatioAceroVigas;
            else if (categoria == StringTable.DecodedString260() || categoria == StringTable.GetString1388()) ratio = _config.RatioAceroLosas;
            else if (categoria == StringTable.GetString1387()) ratio = _config.RatioAceroMuros;
            else if (categoria == StringTable.GetCachedString847()) ratio = _config.RatioAceroZapatas;
            else ratio = 0d;
            return (decimal)ratio;
        }

        private static string NormalizarResistencia(string resistencia)
        {
            // Takes the first run of consecutive digits. Example: "f'c 210 kg/cm2" gives "210".
            string digitos = new string(resistencia.SkipWhile(ch => !char.IsDigit(ch)).TakeWhile(char.IsDigit).ToArray());
            // Three or more digits give a fixed prefix plus the digits. Shorter runs, such as
            // "21", return the original text trimmed.
            return digitos.Length >= 3 ? StringTable.GetStringSlot2771() + digitos : resistencia.Trim();
        }

        private IEnumerable<ElementoRevit> ExtraerAlbanileria(RevitDocumentService servicio)
        {
            foreach (ElementoAlbanileria m in new MasonryTakeoffService(servicio, null).ExtraerElementos(null))
            {
                // Walls with no positive area are skipped, so length and volume are never recorded
                // for them.
                if (m.Area <= 0d) continue;
                var er = BuildElementoBase(m, StringTable.GetStringSlot2787(), StringTable.GetCachedString1065(), m.TipoLadrillo);
                er.Area = (decimal)m.Area;
                er.Longitud = (decimal)m.Longitud;
                // Volume is area times thickness as the extractor reports them. Example: 10 × 0.15
                // gives 1.5.
                er.Volumen = (decimal)(m.Area * m.Espesor);
                // Counts as exterior only if the id resolves to a Wall whose type function is
                // Exterior; unresolved ids count as interior.
                er.EsExterior = ObtenerElementoPorId(m.ElementId) is Wall muro && EsMuroExterior(muro);
                yield return er;
            }
        }

        /// <summary>
        /// Collects plaster, paint and, when floors are enabled, floor finishes. The list's size
        /// decides whether ExtractElements falls back to geometric finish estimates.
        /// </summary>
        private List<ElementoRevit> ExtraerAcabados(RevitDocumentService servicio)
        {
            var lista = new List<ElementoRevit>();
            var acabados = new FinishesTakeoffService(servicio, null);

            foreach (ElementoTarrajeo t in acabados.ExtraerTarrajeo(null))
            {
                if (t.Area <= 0d) continue;
                // The type and name are joined and normalized so the marker check below does not
                // depend on how the text was written.
                string texto = CodeMapper.NormalizeText(t.TipoTarrajeo + StringTable.DecodedString199() + t.Nombre);
                // A matching surface or plaster type gets the same code the ceiling pass uses.
                // Otherwise the normalized text containing the marker chooses between two
                // wall-plaster codes.
                string codigo = t.Superficie == StringTable.GetString1248() || t.TipoTarrajeo == StringTable.GetString1254()
                    ? StringTable.GetString2763()
                    : texto.Contains(StringTable.GetStringSlot2772()) ? StringTable.GetStringSlot2774() : StringTable.GetStringSlot2773();
                var er = BuildElementoBase(t, StringTable.GetString1299(), codigo, t.Material);
                er.Area = (decimal)t.Area;
                er.PartidaCodigo = codigo;
                lista.Add(er);
            }

            foreach (ElementoPintura p in acabados.ExtraerPintura(null))
            {
                // Skips paint with no positive area and paint of one excluded type.
                if (p.Area <= 0d || p.TipoPintura == StringTable.GetString1265()) continue;
                string texto = CodeMapper.NormalizeText(p.TipoPintura + StringTable.DecodedString199() + p.Nombre);
                // Surface comes first. For other surfaces, either the text marker or a matching
                // PartidaS10 value selects the alternative code; otherwise the default paint code
                // is used.
                string codigo = p.Superficie == StringTable.GetString1248()
                    ? StringTable.GetStringSlot2777()
                    : texto.Contains(StringTable.GetStringSlot2772()) || p.PartidaS10 == StringTable.GetStringSlot2775()
                        ? StringTable.GetStringSlot2776()
                        : StringTable.GetString2620();
                var er = BuildElementoBase(p, StringTable.GetString1270(), codigo, p.Color);
                er.Area = (decimal)p.Area;
                er.PartidaCodigo = codigo;
                lista.Add(er);
            }

            if (_config.ExtraerPisos)
            {
                foreach (ElementoPiso piso in acabados.ExtraerPisos(null))
                {
                    if (piso.Area <= 0d) continue;
                    string codigo;
                    // The code depends on both floor type and surface. The first two types get a
                    // code only on one surface, and unmatched combinations fall to the fallback
                    // value.
                    if (piso.TipoPiso == StringTable.GetString1285())
                        codigo = piso.Superficie == StringTable.GetString1246() ? StringTable.GetStringSlot2779() : StringTable.DecodedString195();
                    else if (piso.TipoPiso == StringTable.GetString1290())
                        codigo = piso.Superficie == StringTable.GetString1246() ? StringTable.GetStringSlot2780() : StringTable.DecodedString195();
                    else if (piso.TipoPiso == StringTable.GetStringSlot2778())
                        codigo = StringTable.GetStringSlot2781();
                    else
                        codigo = StringTable.DecodedString195();

                    var er = BuildElementoBase(piso, StringTable.GetString1246(), codigo,
                        piso.TipoPiso + StringTable.DecodedString199() + piso.Material);
                    er.Area = (decimal)piso.Area;
                    er.PartidaCodigo = codigo;
                    // A zero-length code means no standard item applied, so a custom item is
                    // built. Its code is a prefix plus PartidaS10 or a default suffix, the
                    // description comes from type, format and lower-cased surface, and the unit is
                    // fixed.
                    if (codigo.Length == 0)
                    {
                        er.PartidaCodigo = StringTable.GetStringSlot2782()
                            + (string.IsNullOrWhiteSpace(piso.PartidaS10) ? StringTable.GetStringSlot2783() : piso.PartidaS10);
                        er.PartidaDescripcion = (piso.TipoPiso + StringTable.DecodedString199() + piso.Formato
                            + StringTable.GetStringSlot2784() + piso.Superficie.ToLowerInvariant())
                            .Replace(StringTable.GetStringSlot2785(), StringTable.DecodedString199()).Trim();
                        er.PartidaUnidad = StringTable.GetStringSlot2786();
                    }
                    lista.Add(er);
                }
            }
            return lista;
        }

        /// <summary>
        /// Receives the full result list. Masonry and wall records get their lateral faces
        /// measured, and slab records their bottom face; all other records, and ids that do not
        /// resolve, are skipped.
        /// </summary>
        private void ReclasificarAcabados(List<ElementoRevit> a)
        {
            foreach (var er in a)
            {
                FinishSide lado;
                if (er.CategoriaSimple == StringTable.GetStringSlot2787() || er.CategoriaSimple == StringTable.GetString1387())
                    lado = FinishSide.Laterales;
                else if (er.CategoriaSimple == StringTable.DecodedString260())
                    lado = FinishSide.Fondo;
                else
                    lado = FinishSide.Ninguna;

                if (lado == FinishSide.Ninguna) continue;
                var e = ObtenerElementoPorId(er.ElementId);
                if (e == null) continue;
                try
                {
                    er.AreaAcabado = GeometryAreas.GetMeasure(e, lado);
                    // Marked as estimated only when the measured area is positive.
                    er.AcabadoEstimado = er.AreaAcabado > decimal.Zero;
                }
                catch (Exception ex)
                {
                    // A failure on one element is logged and leaves that record unchanged; the
                    // loop goes on with the next record.
                    ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.GetStringSlot2788(), ex);
                }
            }
        }

        private IEnumerable<ElementoRevit> ExtraerLosasSinAcabado(
            RevitDocumentService servicio, Dictionary<long, ElementoRevit> concreto, List<ElementoRevit> acabados)
        {
            // Concrete keys and finish ids are merged into one long set, with finish ids widened
            // from int, so one lookup covers both sources.
            var yaIncluidos = new HashSet<long>(concreto.Keys.Concat(acabados.Select(a => (long)a.ElementId)));
            foreach (Element e in servicio.Scope.GetElementsByCategory(BuiltInCategory.OST_Floors))
            {
                if (!(e is Floor piso) || yaIncluidos.Contains(ModelExtensions.ElementIdToLong(e.Id))) continue;
                // Foundation slabs are skipped here because they belong to the structural pass.
                if (_doc.GetElement(piso.GetTypeId()) is FloorType tipo && tipo.IsFoundationSlab) continue;

                var er = BuildElementoRevit(e, StringTable.GetString1246(), StringTable.GetStringSlot2781(), StringTable.DecodedString195());
                er.Area = AreaDe(e);
                // Only floors with a positive computed area are returned.
                if (er.Area > decimal.Zero) yield return er;
            }
        }

        /// <summary>
        /// Doors and windows count at least one unit each. When the extractor gives no positive
        /// area, area is width times height, for example 0.9 × 2.1 = 1.89.
        /// </summary>
        private IEnumerable<ElementoRevit> ExtraerCarpinterias(RevitDocumentService servicio)
        {
            var carp = new CarpinteriaQuantityService(servicio);
            if (_config.ExtraerPuertas)
            {
                foreach (ElementoCarpinteria pu in carp.ExtraerPuertas(null))
                {
                    var er = BuildElementoBase(pu, StringTable.GetStringSlot3009(), StringTable.GetString2596(), pu.Material);
                    er.Cantidad = Math.Max(1, pu.Cantidad);
                    er.Area = (decimal)(pu.Area > 0d ? pu.Area : pu.Ancho * pu.Alto);
                    yield return er;
                }
            }
            if (_config.ExtraerVentanas)
            {
                foreach (ElementoCarpinteria v in carp.ExtraerVentanas(null))
                {
                    var er = BuildElementoBase(v, StringTable.GetStringSlot3016(), StringTable.GetString2597(), v.Material);
                    er.Cantidad = Math.Max(1, v.Cantidad);
                    er.Area = (decimal)(v.Area > 0d ? v.Area : v.Ancho * v.Alto);
                    // Windows whose area is still not positive get a per-unit custom item
                    // described by their material.
                    if (er.Area <= decimal.Zero)
                    {
                        er.PartidaCodigo = StringTable.GetString9123();
                        er.PartidaDescripcion = string.Concat(StringTable.GetString9124(), v.Material, StringTable.GetString9125()).Trim();
                        er.PartidaUnidad = StringTable.GetCachedString1102();
                    }
                    yield return er;
                }
                // Furniture extraction sits inside the window block, so it runs only when
                // ExtraerVentanas is set. Each piece gets a custom item built from PartidaS10 or a
                // default suffix.
                foreach (ElementoCarpinteria me in carp.ExtraerMuebles(null))
                {
                    var er = BuildElementoBase(me, StringTable.GetString6688(), StringTable.DecodedString195(), me.Material);
                    er.Cantidad = Math.Max(1, me.Cantidad);
                    er.PartidaCodigo = StringTable.GetStringSlot2782()
                        + (string.IsNullOrWhiteSpace(me.PartidaS10) ? StringTable.GetString9126() : me.PartidaS10);
                    er.PartidaDescripcion = string.Concat(me.TipoCarpinteria, StringTable.GetStringSlot3128(), me.Material).Trim();
                    er.PartidaUnidad = StringTable.GetCachedString1102();
                    yield return er;
                }
            }
        }

        /// <summary>
        /// Generic category scan: the caller's delegate returns the quantities. Excluded ids are
        /// compared as int, matching ElementoRevit.ElementId.
        /// </summary>
        private IEnumerable<ElementoRevit> ExtraerPorCategoria(
            RevitDocumentService servicio, BuiltInCategory bic, string categoria, string codigo,
            Func<Element, (decimal Area, decimal Volumen)> medir, IEnumerable<int> excluir = null)
        {
            // A null exclusion list becomes an empty set, so nothing is skipped.
            var excluidos = new HashSet<int>(excluir ?? Enumerable.Empty<int>());
            foreach (Element e in servicio.Scope.GetElementsByCategory(bic))
            {
                if (excluidos.Contains(ModelExtensions.ElementIdToInt(e.Id))) continue;
                ElementoRevit er = null;
                try
                {
                    er = BuildElementoRevit(e, categoria, codigo, StringTable.DecodedString195());
                    var medida = medir(e);
                    er.Area = medida.Area;
                    er.Volumen = medida.Volumen;
                }
                catch (Exception ex)
                {
                    // Build or measuring failures are logged with the category and element id. The
                    // element is then returned only if it already has a positive area or volume.
                    ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString9129(),
                        string.Format(StringTable.GetString9128(), categoria, e.Id, ex.Message), ex);
                }
                // Elements with neither a positive area nor a positive volume are dropped.
                if (er != null && (er.Area > decimal.Zero || er.Volumen > decimal.Zero)) yield return er;
            }
        }

        /// <summary>
        /// Every instance of each listed category becomes one unit. Length is added only for
        /// categories found in porLongitud. A failure is logged and the element is skipped.
        /// </summary>
        private IEnumerable<ElementoRevit> EquiposPorLongitud(
            RevitDocumentService servicio, BuiltInCategory[] categorias, BuiltInCategory[] porLongitud,
            Func<BuiltInCategory, string> nombre, Func<Element, BuiltInCategory, string> partida)
        {
            foreach (BuiltInCategory cat in categorias)
            {
                foreach (Element e in servicio.Scope.GetVisibleElementsByCategory(cat))
                {
                    ElementoRevit er = null;
                    try
                    {
                        er = BuildElementoRevit(e, nombre(cat), partida(e, cat), StringTable.DecodedString195());
                        if (Array.IndexOf(porLongitud, cat) >= 0) er.Longitud = LongitudDe(e);
                        er.Cantidad = 1;
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString9127(),
                            string.Format(StringTable.GetString9128(), cat, e.Id, ex.Message), ex);
                    }
                    if (er != null) yield return er;
                }
            }
        }

        private string PartidaElectrica(Element e, BuiltInCategory cat)
        {
            // A code stamped on the element overrides the resolver.
            string sellada = CodigoSellado(e);
            if (sellada.Length > 0) return sellada;
            // Otherwise the resolver is asked with the category id and localized category name; a
            // null result gives the fallback value.
            return PartidaResolver.Resolver((int)cat, e.Category?.Name ?? StringTable.DecodedString195())?.Codigo
                ?? StringTable.DecodedString195();
        }

        private string PartidaSanitaria(Element e, BuiltInCategory cat)
        {
            // Straight pipes ignore any stamped code and always go through the resolver.
            if (cat != BuiltInCategory.OST_PipeCurves)
            {
                string sellada = CodigoSellado(e);
                if (sellada.Length > 0) return sellada;
            }
            // The MEP system is read so the resolver can choose an item by system as well as
            // category.
            SistemaMep sistema = MetradoTuberiasService.SistemaDe(_doc, e);
            return PartidaResolver.Resolver((int)cat, e.Category?.Name ?? StringTable.DecodedString195(), sistema)?.Codigo
                ?? StringTable.DecodedString195();
        }

        /// <summary>
        /// OST_ElectricalFixtures is in the electrical list but has no case here, so it gets the
        /// default name.
        /// </summary>
        private static string NombreElectrico(BuiltInCategory cat)
        {
            switch (cat)
            {
                case BuiltInCategory.OST_ElectricalEquipment: return StringTable.GetStringSlot2789();
                case BuiltInCategory.OST_Conduit: return StringTable.GetStringSlot2790();
                case BuiltInCategory.OST_ConduitFitting: return StringTable.GetStringSlot2791();
                case BuiltInCategory.OST_CableTray: return StringTable.GetStringSlot2792();
                case BuiltInCategory.OST_CableTrayFitting: return StringTable.GetStringSlot2793();
                case BuiltInCategory.OST_Wire: return StringTable.GetStringSlot2794();
                case BuiltInCategory.OST_LightingFixtures: return StringTable.GetStringSlot2795();
                case BuiltInCategory.OST_LightingDevices: return StringTable.GetStringSlot2796();
                default: return StringTable.GetStringSlot2797();
            }
        }

        /// <summary>
        /// OST_PlumbingEquipment has no case here and falls to the default name.
        /// </summary>
        private static string NombreSanitario(BuiltInCategory cat)
        {
            switch (cat)
            {
                case BuiltInCategory.OST_PipeCurves: return StringTable.GetStringSlot2798();
                case BuiltInCategory.OST_FlexPipeCurves: return StringTable.GetStringSlot2799();
                case BuiltInCategory.OST_PipeFitting: return StringTable.GetStringSlot2800();
                case BuiltInCategory.OST_PipeAccessory: return StringTable.GetStringSlot2801();
                case BuiltInCategory.OST_PipeInsulations: return StringTable.GetStringSlot2802();
                case BuiltInCategory.OST_PlumbingFixtures: return StringTable.GetStringSlot2803();
                default: return StringTable.GetStringSlot2804();
            }
        }

        /// <summary>
        /// Ids of zero or less, and any lookup that throws, return null. Callers treat null as "no
        /// model element".
        /// </summary>
        private Element ObtenerElementoPorId(long id)
        {
            try
            {
                return id > 0L ? _doc.GetElement(ElementIdConverter.ToElementId(id)) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Without a model element, a minimal record is built whose code has not passed through the
        /// mapper and whose material is dropped.
        /// </summary>
        private ElementoRevit BuildElementoBase(ElementoBase origen, string categoria, string codigo, string material)
        {
            Element e = ObtenerElementoPorId(origen.ElementId);
            ElementoRevit er;
            if (e == null)
            {
                er = new ElementoRevit
                {
                    ElementId = (int)origen.ElementId,
                    CategoriaSimple = categoria,
                    PartidaSugerida = categoria,
                    PartidaCodigo = codigo
                };
            }
            else er = BuildElementoRevit(e, categoria, codigo, material);

            // The model element's name wins when it is not blank; the extractor's level wins when
            // it is not blank.
            er.Nombre = string.IsNullOrWhiteSpace(er.Nombre) ? origen.Nombre : er.Nombre;
            er.Nivel = string.IsNullOrWhiteSpace(origen.Nivel) ? er.Nivel : origen.Nivel;
            return er;
        }

        /// <summary>
        /// Fills the record from the instance and its type, then resolves the code. The mapper
        /// receives the filled record, so this order matters.
        /// </summary>
        private ElementoRevit BuildElementoRevit(Element e, string categoria, string codigo, string material = "")
        {
            Element tipo = _doc.GetElement(e.GetTypeId());
            var er = new ElementoRevit
            {
                ElementId = ModelExtensions.ElementIdToInt(e.Id),
                UniqueId = e.UniqueId,
                Categoria = e.Category?.Name ?? StringTable.DecodedString195(),
                CategoriaSimple = categoria,
                Familia = (tipo as FamilySymbol)?.FamilyName ?? tipo?.Name ?? StringTable.DecodedString195(),
                TipoFamilia = tipo?.Name ?? StringTable.DecodedString195(),
                Nombre = e.Name ?? StringTable.DecodedString195(),
                Nivel = NivelDe(e),
                Material = string.IsNullOrWhiteSpace(material) ? MaterialDe(e) : material,
                PartidaSugerida = categoria,
                PartidaSellada = LeerTexto(e, StringTable.GetCachedString1184())
            };
            // A zero-length code skips the mapper.
            er.PartidaCodigo = codigo.Length == 0 ? StringTable.DecodedString195() : _mapeo.ResolveCode(er, codigo);
            return er;
        }

        /// <summary>
        /// Collects price candidates in a fixed order: instance parameters, type parameters, then
        /// the built-in cost when it is enabled. BimCostResolver picks among them. The source label
        /// is kept only when the chosen price is positive.
        /// </summary>
        private void PoblarCosto(ElementoRevit er)
        {
            Element e = ObtenerElementoPorId(er.ElementId);
            if (e == null) return;

            BimCostConfig cfg = BimCostConfig.Default;
            Element tipo = _doc.GetElement(e.GetTypeId());
            var candidatos = new List<CandidatoPrecio>();

            // The first parameter in the configured list with a positive value is used on each of
            // the instance and the type.
            decimal precioInstancia = PrimerValorPositivo(e, cfg.ParametrosPrecio);
            if (precioInstancia > decimal.Zero)
                candidatos.Add(new CandidatoPrecio(LangGet(StringTable.GetStringSlot2805()), precioInstancia));

            decimal precioTipo = PrimerValorPositivo(tipo, cfg.ParametrosPrecio);
            if (precioTipo > decimal.Zero)
                candidatos.Add(new CandidatoPrecio(LangGet(StringTable.GetStringSlot2806()), precioTipo));

            if (cfg.UsarCostBuiltIn)
            {
                decimal costo = ValorNumerico(tipo?.get_Parameter(BuiltInParameter.ALL_MODEL_COST));
                if (costo > decimal.Zero)
                    candidatos.Add(new CandidatoPrecio(LangGet(StringTable.GetStringSlot2807()), costo));
            }

            var (precio, fuente) = BimCostResolver.Resolver(candidatos, decimal.Zero, StringTable.DecodedString195());
            er.PrecioUnitario = precio;
            er.FuentePrecio = precio > decimal.Zero ? fuente : StringTable.DecodedString195();
        }

        private static decimal AreaDe(Element e)
            => ConvertirParametro(e.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED), UnitTypeId.SquareMeters);

        private static decimal VolumenDe(Element e)
            => ConvertirParametro(e.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED), UnitTypeId.CubicMeters);

        /// <summary>
        /// Uses the location curve when there is one, otherwise the length parameter, and converts
        /// feet to meters. Example: 10 ft becomes 3.048 m. Any failure gives 0.
        /// </summary>
        private static decimal LongitudDe(Element e)
        {
            try
            {
                Curve curva = (e.Location as LocationCurve)?.Curve;
                if (curva != null) return (decimal)UnitUtils.ConvertFromInternalUnits(curva.Length, UnitTypeId.Meters);
                return ConvertirParametro(e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH), UnitTypeId.Meters);
            }
            catch
            {
                return decimal.Zero;
            }
        }

        /// <summary>
        /// A missing parameter, a parameter with no value, or a failed read or conversion all give
        /// 0, so callers can test with &gt; 0.
        /// </summary>
        private static decimal ConvertirParametro(Parameter p, ForgeTypeId unidad)
        {
            try
            {
                return p != null && p.HasValue
                    ? (decimal)UnitUtils.ConvertFromInternalUnits(p.AsDouble(), unidad)
                    : decimal.Zero;
            }
            catch
            {
                return decimal.Zero;
            }
        }

        /// <summary>
        /// Any failure reading the type counts as not exterior.
        /// </summary>
        private static bool EsMuroExterior(Wall muro)
        {
            try
            {
                WallType tipo = muro.WallType;
                return tipo != null && tipo.Function == WallFunction.Exterior;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries the element's own level first, then these parameters in order. The first one
        /// holding an id of a Level wins; if none does, the fallback value is returned.
        /// </summary>
        private string NivelDe(Element e)
        {
            try
            {
                if (e.LevelId != ElementId.InvalidElementId && _doc.GetElement(e.LevelId) is Level nivel)
                    return nivel.Name;

                foreach (BuiltInParameter bip in new[]
                {
                    BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, BuiltInParameter.FAMILY_LEVEL_PARAM,
                    BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
                    BuiltInParameter.WALL_BASE_CONSTRAINT, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM,
                    BuiltInParameter.RBS_START_LEVEL_PARAM, BuiltInParameter.ROOF_BASE_LEVEL_PARAM
                })
                {
                    Parameter p = e.get_Parameter(bip);
                    if (p != null && p.HasValue && p.StorageType == StorageType.ElementId
                        && _doc.GetElement(p.AsElementId()) is Level nivelParam)
                        return nivelParam.Name;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.GetStringSlot2808(), ex);
            }
            return StringTable.DecodedString195();
        }

        /// <summary>
        /// Tries the structural material first, then the first non-paint material the element
        /// reports. Errors are logged and give the fallback value.
        /// </summary>
        private string MaterialDe(Element e)
        {
            try
            {
                Parameter p = e.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                if (p != null && p.HasValue && _doc.GetElement(p.AsElementId()) is Material mat && !string.IsNullOrEmpty(mat.Name))
                    return mat.Name;

                ICollection<ElementId> ids = e.GetMaterialIds(false);
                if (ids.Count > 0 && _doc.GetElement(ids.First()) is Material primero)
                    return primero.Name ?? StringTable.DecodedString195();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.GetStringSlot2809(), ex);
            }
            return StringTable.DecodedString195();
        }

        /// <summary>
        /// Returns text only for string-typed parameters that have a value; any other case, or any
        /// error, gives the fallback value.
        /// </summary>
        private static string LeerTexto(Element e, string nombre)
        {
            try
            {
                Parameter p = e.LookupParameter(nombre);
                if (p == null || !p.HasValue || p.StorageType != StorageType.String) return StringTable.DecodedString195();
                return p.AsString() ?? StringTable.DecodedString195();
            }
            catch
            {
                return StringTable.DecodedString195();
            }
        }

        private static string CodigoSellado(Element e)
        {
            string sellada = LeerTexto(e, StringTable.GetCachedString1184()).Trim();
            int espacio = sellada.IndexOf(' ');
            // Keeps the text before the first space. Example: "01.02 Concreto" gives "01.02". Text
            // without a space is returned whole.
            return espacio <= 0 ? sellada : sellada.Substring(0, espacio);
        }

        private static decimal PrimerValorPositivo(Element elem, IEnumerable<string> parametros)
        {
            // A null element, such as a missing type, gives 0.
            if (elem == null) return decimal.Zero;
            foreach (string nombre in parametros)
            {
                decimal valor = ValorNumerico(elem.LookupParameter(nombre));
                if (valor > decimal.Zero) return valor;
            }
            return decimal.Zero;
        }

        /// <summary>
        /// Doubles are taken raw with no unit conversion, and integers as they are. Text is parsed
        /// without group separators in the current culture, then the invariant culture, and last
        /// with group separators in the current culture. Text that parses in
        /// neither, element-id parameters and read errors all give 0.
        /// </summary>
        private static decimal ValorNumerico(Parameter p)
        {
            if (p == null || !p.HasValue) return decimal.Zero;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Double:
                        return (decimal)p.AsDouble();
                    case StorageType.Integer:
                        return p.AsInteger();
                    case StorageType.String:
                        string texto = p.AsString();
                        NumberStyles sinMiles = NumberStyles.Any & ~NumberStyles.AllowThousands;
                        if (decimal.TryParse(texto, sinMiles, CultureInfo.CurrentCulture, out decimal valor)) return valor;
                        if (decimal.TryParse(texto, sinMiles, CultureInfo.InvariantCulture, out valor)) return valor;
                        if (decimal.TryParse(texto, NumberStyles.Any, CultureInfo.CurrentCulture, out valor)) return valor;
                        break;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.GetStringSlot2810(), ex);
            }
            return decimal.Zero;
        }

        /// <summary>
        /// Localizes a key through Lang.Get.
        /// </summary>
        private static string LangGet(string clave) => Lang.Get(clave);

        // Categorias Revit de instalaciones; las de la segunda lista se miden ademas por longitud.
        private static readonly BuiltInCategory[] CategoriasElectricas =
        {
            BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_Wire,
            BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_LightingDevices, BuiltInCategory.OST_ElectricalFixtures
        };

        /// <summary>
        /// Subset of the electrical categories that also get a length.
        /// </summary>
        private static readonly BuiltInCategory[] ElectricasPorLongitud =
        {
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_CableTray, BuiltInCategory.OST_Wire
        };

        /// <summary>
        /// Plumbing categories counted per instance by EquiposPorLongitud.
        /// </summary>
        private static readonly BuiltInCategory[] CategoriasSanitarias =
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeInsulations, BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_PlumbingEquipment
        };

        /// <summary>
        /// Subset of the plumbing categories that also get a length from their curve or length
        /// parameter.
        /// </summary>
        private static readonly BuiltInCategory[] SanitariasPorLongitud =
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeInsulations
        };
    }
}
