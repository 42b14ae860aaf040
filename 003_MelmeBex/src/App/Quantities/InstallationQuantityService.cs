/*
 * Turns MEP elements of the Revit model into ElementoSanitario and ElementoElectrico records, then
 * rolls those records up into summary DTOs. Elements come from the host model and, for some
 * categories, from linked models. ExtraerSanitarios and ExtraerElectricos pass each category to
 * the generic walker ExtraerElementos together with a builder for that category. Each builder
 * reads Revit parameters and connectors, then sets type, system, material, size and PartidaS10 by
 * checking keyword and pattern rules in a fixed order. ObtenerResumen either takes records already
 * extracted or extracts them itself, drops records marked by the Suponer value, and builds the
 * plumbing and electrical summaries. The only instance state is the document service, its scope
 * collector and the regional profile that supplies waste factors; every classifier is static and
 * keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Addin.BrickPlacement;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using Diagnostics2;
using Excavation;

namespace App.Quantities
{
    /// <summary>
    /// Servicio de instalaciones sanitarias, mecánicas y eléctricas: extracción de elementos del modelo y KPIs de resumen.
    ///
    ///   - CLASIFICACIÓN: material, sistema, tipo de pieza y partida S10 se infieren del nombre de familia/tipo,
    ///     de los parámetros del elemento y de los conectores.
    ///   - DESPERDICIO: las longitudes son teóricas; el factor de desperdicio vive en el perfil regional, nunca en los cálculos.
    ///   - UNIDADES: SIEMPRE UnitTypeId.
    /// </summary>
    public class InstallationQuantityService : IInstalacionesService
    {
        /// <summary>
        /// Public texts that other code can compare records against. The pipe builder writes the
        /// same text as SinMaterial into NotaCalidad when a pipe with a length has a material that
        /// could not be classified.
        /// </summary>
        public const string SinMaterial = "Material sin dato";
        public const string SinSistema = "Sistema sin dato";

        /// <summary>
        /// Used here only for GetLevelName, which fills Nivel on every record. Nivel is also what
        /// CoincideConFiltro and AparatosPorNivel work on.
        /// </summary>
        private readonly RevitDocumentService _revitService;
        /// <summary>
        /// Taken once from revitService.Scope, so every extraction by this instance queries the
        /// same collector. ExtraerElementos picks between its plain query and its visible-element
        /// query.
        /// </summary>
        private readonly ScopeCollector _scope;
        /// <summary>
        /// Read only by the two summary builders, which take waste fractions from it through
        /// Waste.For.
        /// </summary>
        private readonly IRegionProfile _profile;

        /// <summary>
        /// When no profile is passed, RegionProfileContext.Current is read once here. A later
        /// change to the current profile therefore does not reach an instance that is already
        /// built.
        /// </summary>
        public InstallationQuantityService(RevitDocumentService revitService, IRegionProfile profile = null)
        {
            // A null service throws at once, because every builder needs it for the level name and
            // the collector is taken from it.
            _revitService = revitService ?? throw new ArgumentNullException(nameof(revitService));
            _scope = revitService.Scope;
            // perfil regional: desperdicios por disciplina viven aquí, nunca inline
            _profile = profile ?? RegionProfileContext.Current;
        }

        /// <summary>
        /// Extracts pipes, fittings, accessories, fixtures, sprinklers, ducts, duct pieces and
        /// mechanical equipment, all as ElementoSanitario. The calls below run in this order, which
        /// is also the order of the returned list. When filtro is given, only records whose Nivel
        /// is in its Niveles list are kept. Failures inside one element or one category are logged
        /// by ExtraerElementos and skipped. The outer catch only guards the rest and still returns
        /// whatever was added before the error.
        /// </summary>
        public IEnumerable<ElementoSanitario> ExtraerSanitarios(FiltroMetradoDto filtro = null)
        {
            // The returned list is never null, even when every category fails.
            var elementos = new List<ElementoSanitario>();
            try
            {
                AppLogger.LogInfo("Extrayendo instalaciones sanitarias");

                // Tuberías, conexiones y accesorios
                ExtraerElementos(elementos, BuiltInCategory.OST_PipeCurves, CrearSanitarioTuberia, filtro);
                // Flex pipes go straight to CrearElementoTuberia without the Pipe cast, so they
                // get the same reading of diameter, length, system and material as rigid pipes.
                ExtraerElementos(elementos, BuiltInCategory.OST_FlexPipeCurves, CrearElementoTuberia, filtro);
                // Fittings and accessories share CrearPiezaSanitaria. Its flag decides whether the
                // family part type is tried before the name keywords.
                ExtraerElementos(elementos, BuiltInCategory.OST_PipeFitting, CrearSanitarioConexion, filtro);
                ExtraerElementos(elementos, BuiltInCategory.OST_PipeAccessory, CrearSanitarioAccesorio, filtro);

                // Aparatos sanitarios y rociadores
                ExtraerElementos(elementos, BuiltInCategory.OST_PlumbingFixtures, CrearAparatoSanitario, filtro, allowLinks: true);
                // Fixtures, sprinklers, air terminals and mechanical equipment pass allowLinks, so
                // they come from the visible-element query. Pipes, fittings and ducts use the
                // plain category query.
                ExtraerElementos(elementos, BuiltInCategory.OST_Sprinklers, CrearRociador, filtro, allowLinks: true);

                // Ductos, piezas de ducto y equipos mecánicos
                ExtraerElementos(elementos, BuiltInCategory.OST_DuctCurves, CrearDucto, filtro);
                // Flex ducts reuse CrearDucto, which reads width, height or diameter and length
                // from the same built-in parameters as rigid ducts.
                ExtraerElementos(elementos, BuiltInCategory.OST_FlexDuctCurves, CrearDucto, filtro);
                ExtraerElementos(elementos, BuiltInCategory.OST_DuctFitting, CrearConexionDucto, filtro);
                ExtraerElementos(elementos, BuiltInCategory.OST_DuctTerminal, CrearTerminalDucto, filtro, allowLinks: true);
                ExtraerElementos(elementos, BuiltInCategory.OST_MechanicalEquipment, CrearEquipoMecanico, filtro, allowLinks: true);

                // The count is the total across all categories, after level filtering.
                AppLogger.LogInfo($"Instalaciones sanitarias extraídas: {elementos.Count}");
            }
            catch (Exception ex)
            {
                // Reached only when something outside the per-category guards throws; records
                // added so far are kept.
                AppLogger.LogException(ex, "Error extrayendo instalaciones sanitarias");
                // Retorna lo que haya podido extraer.
            }
            return elementos;
        }

        /// <summary>
        /// Extracts conduits, conduit fittings, wires, electrical equipment, luminaires and the
        /// device categories in CategoriasDispositivos, all as ElementoElectrico. Error handling
        /// and the level filter are the same as in ExtraerSanitarios. Only wires and conduits carry
        /// a length; every other record counts as one unit.
        /// </summary>
        public IEnumerable<ElementoElectrico> ExtraerElectricos(FiltroMetradoDto filtro = null)
        {
            var elementos = new List<ElementoElectrico>();
            try
            {
                AppLogger.LogInfo("Extrayendo instalaciones eléctricas");

                ExtraerElementos(elementos, BuiltInCategory.OST_Conduit, CrearElectricoConduit, filtro);
                ExtraerElementos(elementos, BuiltInCategory.OST_ConduitFitting, CrearElectricoConexion, filtro);
                ExtraerElementos(elementos, BuiltInCategory.OST_Wire, CrearElectricoWire, filtro);
                ExtraerElementos(elementos, BuiltInCategory.OST_ElectricalEquipment, CrearElectricoEquipment, filtro, allowLinks: true);
                ExtraerElementos(elementos, BuiltInCategory.OST_LightingFixtures, CrearElectricoLuminaria, filtro, allowLinks: true);

                // Dispositivos eléctricos por categoría, con tipo y sistema por defecto
                foreach (var (cat, tipo, sistema) in CategoriasDispositivos)
                {
                    // Each CategoriasDispositivos entry gives a category plus the type and system
                    // that CrearElectricoDispositivo falls back to when no name rule matches. The
                    // lambda returns null for elements that are not FamilyInstance, and
                    // ExtraerElementos skips those.
                    ExtraerElementos(elementos, cat, e => e is FamilyInstance fi ? CrearElectricoDispositivo(fi, tipo, sistema) : null, filtro, allowLinks: true);
                }

                AppLogger.LogInfo($"Instalaciones eléctricas extraídas: {elementos.Count}");
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "Error extrayendo instalaciones eléctricas");
            }
            return elementos;
        }

        #region Helpers de Extracción Generalizados

        /// <summary>
        /// Runs one builder over every element of one category and appends the accepted records to
        /// elementos. When allowLinks is true the query is _scope.GetVisibleElementsByCategory,
        /// otherwise GetElementsByCategory. A builder that returns null is skipped without a log,
        /// and a builder that throws is logged as a warning with the element id and skipped. A
        /// failure of the query itself is logged and ends only this category. Each kept record gets
        /// its Vinculo and passes the level filter before it is added.
        /// </summary>
        private void ExtraerElementos<T>(
            List<T> elementos,
            BuiltInCategory categoria,
            Func<Element, T> crear,
            FiltroMetradoDto filtro,
            bool allowLinks = false) where T : ElementoBase
        {
            try
            {
                // The collector is enumerated inside the try, so an error during iteration also
                // stops only this category.
                var collector = allowLinks
                    ? _scope.GetVisibleElementsByCategory(categoria)
                    : _scope.GetElementsByCategory(categoria);

                foreach (Element elemento in collector)
                {
                    T elementoMetrado;
                    try
                    {
                        elementoMetrado = crear(elemento);
                    }
                    catch (Exception ex)
                    {
                        // Logged as a warning and skipped, so one bad element does not stop the
                        // rest of its category.
                        AppLogger.LogWarning($"Error procesando elemento {categoria}: {elemento.Id} - {ex.Message}");
                        continue;
                    }

                    // Null is the normal result for elements of the wrong class, so nothing is
                    // logged.
                    if (elementoMetrado == null)
                    {
                        continue;
                    }

                    // A builder may already have set Vinculo, and only an unset value is filled in
                    // here.
                    if (elementoMetrado.Vinculo == null)
                    {
                        // Elements read from a linked document take that document's title; host
                        // elements get null.
                        elementoMetrado.Vinculo = elemento.Document.IsLinked
                            ? elemento.Document.Title
                            : null;
                    }

                    // Filtering happens after the record is built, because the level name is only
                    // known from the built record.
                    if (CoincideConFiltro(elementoMetrado, filtro))
                    {
                        elementos.Add(elementoMetrado);
                    }
                }
            }
            catch (Exception ex)
            {
                // Elements already added from this category stay in the list.
                AppLogger.LogException(ex, $"Error extrayendo categoría {categoria}");
            }
        }

        // ===== TUBERÍAS =====

        private ElementoSanitario CrearSanitarioTuberia(Element element)
        {
            // Elements in the pipe category that are not Pipe return null and are skipped by
            // ExtraerElementos.
            if (!(element is Pipe pipe))
            {
                return null;
            }
            return CrearElementoTuberia(pipe);
        }

        /// <summary>
        /// Builds a pipe record from the diameter, length, system and material parameters. After
        /// conversion from Revit internal units, length is in meters and diameter in millimeters; a
        /// missing or non-double parameter reads as 0. Material is tried in three steps: the
        /// material parameter classified by keywords, then the type name classified the same way,
        /// then the raw parameter text trimmed. When that text is blank, material is
        /// CachedText8161. PartidaS10 follows from the classified material and, for one material,
        /// from the system.
        /// </summary>
        private ElementoSanitario CrearElementoTuberia(Element pipe)
        {
            double diametroMm = ObtenerDiametroMm(pipe, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            double longitudM = ObtenerLongitudM(pipe, BuiltInParameter.CURVE_ELEM_LENGTH);
            string sistema = DetectarSistema(pipe);
            string tipoMaterial = null;
            var pTipo = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_MATERIAL_PARAM);
            // The material parameter may hold the ElementId of a material, which MaterialVolumes
            // resolves to its name, or a value read as display text.
            if (pTipo != null && pTipo.HasValue)
                tipoMaterial = pTipo.StorageType == StorageType.ElementId ? MaterialVolumes.MaterialNameById(pipe.Document, pTipo.AsElementId()) : pTipo.AsValueString();

            // A missing type gives the StringTable fallback text, which then goes through the same
            // material classifier as the parameter value.
            var typeName = pipe.Document.GetElement(pipe.GetTypeId())?.Name ?? StringTable.DecodedString195();
            string material = ClasificarMaterialTuberia(tipoMaterial) ?? ClasificarMaterialTuberia(typeName) ?? (string.IsNullOrWhiteSpace(tipoMaterial) ? StringTable.CachedText8161() : tipoMaterial.Trim());
            // A positive diameter is snapped to the nearest nominal PVC size label by
            // NormalizarDNPVC. A diameter of 0 keeps the fallback text.
            var diametro = diametroMm > 0 ? NormalizarDNPVC(diametroMm) : StringTable.DecodedString195();

            string partida;
            // Only for the CachedText8134 material does the item depend on the system. One of
            // three system labels selects GetString2607 and any other system gives GetString2605.
            // Materials without a rule get the fallback text.
            if (material == StringTable.CachedText8134())
                partida = sistema == StringTable.GetString4574() || sistema == StringTable.SystemLabel4() || sistema == StringTable.SystemLabel5() ? StringTable.GetString2607() : StringTable.GetString2605();
            else if (material == StringTable.PipeMaterialLabel1()) partida = StringTable.GetStringSlot3100();
            else if (material == StringTable.PipeMaterialLabel2()) partida = StringTable.GetStringSlot3102();
            else if (material == StringTable.PipeMaterialLabel3()) partida = StringTable.PipePartidaLabel1();
            else if (material == StringTable.PipeMaterialLabel4()) partida = StringTable.PipePartidaLabel2();
            else partida = StringTable.DecodedString195();

            // Nombre adds the diameter only when the diameter text is not empty. FuenteCantidad is
            // set here, before the Suponer call below.
            var to = new ElementoSanitario
            {
                ElementId = ModelExtensions.ElementIdToLong(pipe.Id),
                Nombre = diametro.Length > 0 ? string.Concat(StringTable.CurvePrefixText(), material, StringTable.PooledString5576(), diametro) : string.Concat(StringTable.CurvePrefixText(), material),
                TipoElemento = StringTable.GetString1367(),
                Sistema = sistema,
                Material = material,
                Diametro = diametro,
                Longitud = longitudM,
                Cantidad = 1,
                Nivel = _revitService.GetLevelName(pipe),
                PartidaS10 = partida,
                FuenteCantidad = StringTable.CachedText8043(),
            };
            // Zero or negative length goes through Suponer instead of a quality note. The two are
            // exclusive, so a pipe with no length and no material gets only the Suponer call.
            if (longitudM <= 0) to.Suponer(StringTable.GetString1402(), StringTable.CurveLengthAssumption());
            else if (material == StringTable.CachedText8161()) to.NotaCalidad = "Material sin dato";
            return to;
        }

        // ===== CONEXIONES Y ACCESORIOS DE TUBERÍA =====

        private ElementoSanitario CrearSanitarioConexion(Element element)
        {
            var fi = element as FamilyInstance;
            if (fi == null) return null;
            // true marks a fitting, so the family part type is tried before the name keywords.
            return CrearPiezaSanitaria(fi, true);
        }

        private ElementoSanitario CrearSanitarioAccesorio(Element element)
        {
            var fi = element as FamilyInstance;
            if (fi == null) return null;
            return CrearPiezaSanitaria(fi, false);
        }

        /// <summary>
        /// Builds a pipe fitting or accessory record with no length and a count of one. The class
        /// comes from the family part type (fittings only), then from keywords in the family and
        /// type name. It defaults to PieceLabel6 for fittings and LazyText8276 for accessories.
        /// Material is classified from the first model material found by MaterialVolumes, then from
        /// the names, and is otherwise CachedText8161. Only two classes map to a PartidaS10; all
        /// others get the fallback text.
        /// </summary>
        private ElementoSanitario CrearPiezaSanitaria(FamilyInstance fi, bool esConexion)
        {
            // An instance without a symbol uses the fallback text for both family and type name.
            string fam = fi.Symbol?.FamilyName ?? StringTable.DecodedString195();
            string tipo = fi.Symbol?.Name ?? StringTable.DecodedString195();
            string clase = esConexion ? ClasificarTipoPieza(fi) : null;
            if (clase == null)
            {
                clase = ClasificarPieza(fam + StringTable.DecodedString199() + tipo) ?? (esConexion ? StringTable.PieceLabel6() : StringTable.LazyText8276());
            }
            var materialModelo = MaterialVolumes.FirstMaterialOfClass(fi, null);
            string material = ClasificarMaterialTuberia(materialModelo?.Item1) ?? ClasificarMaterialTuberia(fam + StringTable.DecodedString199() + tipo) ?? StringTable.CachedText8161();

            // Fittings and accessories both take LazyText8276 as TipoElemento, which is the value
            // the plumbing summary counts as accesorios. Diameter comes from the calculated size
            // text or from the largest round connector.
            var to = new ElementoSanitario
            {
                ElementId = ModelExtensions.ElementIdToLong(fi.Id),
                Nombre = clase + StringTable.GetString1370() + tipo,
                TipoElemento = StringTable.LazyText8276(),
                Sistema = DetectarSistemaGeneral(fi),
                Material = material,
                Diametro = ObtenerDiametroConectorMm(fi),
                Longitud = 0.0,
                Cantidad = 1,
                Nivel = _revitService.GetLevelName(fi),
            };
            if (clase == StringTable.PieceLabel10()) to.PartidaS10 = StringTable.FittingPartidaLabel1();
            else if (clase == StringTable.PieceLabel14()) to.PartidaS10 = StringTable.FittingPartidaLabel2();
            else to.PartidaS10 = StringTable.DecodedString195();
            to.FuenteCantidad = StringTable.CachedText8043(); return to;
        }

        // ===== APARATOS SANITARIOS =====

        private ElementoSanitario CrearAparatoSanitario(Element element)
        {
            // The fixture class comes from ClasificarAparato on the family and type name, which
            // never returns null. The system is the joined, ordered list of piping systems found
            // on the fixture's connectors, or SystemFallbackText when there are none. Manufacturer
            // and model come from parameters on the instance or its type, with brand keywords and
            // the type name as fallbacks.
            var fi = element as FamilyInstance;
            if (fi == null) return null;
            string fam = fi.Symbol?.FamilyName ?? StringTable.DecodedString195();
            string tipo = fi.Symbol?.Name ?? StringTable.DecodedString195();
            string clase = ClasificarAparato(fam + StringTable.DecodedString199() + tipo);
            // Example: connectors on two piping systems that classify as SystemLabel2 and
            // SystemLabel1 are returned in SistemasEnOrden order, SystemLabel1 first, joined by
            // CachedText3187.
            string sistemas = string.Join(StringTable.CachedText3187(), ExtraerSistemasConectores(fi));
            var to = new ElementoSanitario
            {
                ElementId = ModelExtensions.ElementIdToLong(fi.Id),
                Nombre = clase + StringTable.GetString1370() + tipo,
                TipoElemento = StringTable.FixtureTypeText(),
                Sistema = sistemas.Length > 0 ? sistemas : StringTable.SystemFallbackText(),
                Material = MaterialVolumes.FirstMaterialOfClass(fi, null)?.Item1 ?? StringTable.DecodedString195(),
                Diametro = StringTable.DecodedString195(),
                Longitud = 0.0,
                Cantidad = 1,
                Marca = ObtenerParametroTexto(fi, BuiltInParameter.ALL_MODEL_MANUFACTURER) ?? ClasificarMarca(fam + StringTable.DecodedString199() + tipo),
                Modelo = ObtenerParametroTexto(fi, BuiltInParameter.ALL_MODEL_MODEL) ?? tipo,
                Nivel = _revitService.GetLevelName(fi),
            };
            // The class-to-item chain ends in FixturePartidaLabel9. That is also where the
            // ClasificarAparato default, GetStringSlot2803, lands.
            if (clase == StringTable.GetString6783()) to.PartidaS10 = StringTable.GetString2609();
            else if (clase == StringTable.GetString6784()) to.PartidaS10 = StringTable.GetString2662();
            else if (clase == StringTable.GetString6794()) to.PartidaS10 = StringTable.GetString2611();
            else if (clase == StringTable.GetString6798()) to.PartidaS10 = StringTable.FixturePartidaLabel4();
            else if (clase == StringTable.FixtureLabel5()) to.PartidaS10 = StringTable.FixturePartidaLabel5();
            else if (clase == StringTable.FixtureLabel6()) to.PartidaS10 = StringTable.FixturePartidaLabel6();
            else if (clase == StringTable.FixtureLabel7()) to.PartidaS10 = StringTable.FixturePartidaLabel7();
            else if (clase == StringTable.FixtureLabel8()) to.PartidaS10 = StringTable.FixturePartidaLabel8();
            else to.PartidaS10 = StringTable.FixturePartidaLabel9();
            to.FuenteCantidad = StringTable.CachedText8043();
            return to;
        }

        // ===== ROCIADORES =====

        private ElementoSanitario CrearRociador(Element element)
        {
            // Sprinklers always take SystemLabel6 as system and get no PartidaS10 of their own.
            // The name falls back to the instance name when the type is missing.
            var fi = element as FamilyInstance;
            if (fi == null) return null;
            var to = new ElementoSanitario
            {
                ElementId = ModelExtensions.ElementIdToLong(fi.Id),
                Nombre = StringTable.SprinklerPrefixText() + (fi.Symbol?.Name ?? fi.Name),
                TipoElemento = StringTable.SprinklerTypeText(),
                Sistema = StringTable.SystemLabel6(),
                Material = MaterialVolumes.FirstMaterialOfClass(fi, null)?.Item1 ?? StringTable.DecodedString195(),
                Diametro = ObtenerDiametroConectorMm(fi),
                Longitud = 0.0,
                Cantidad = 1,
                Marca = ObtenerParametroTexto(fi, BuiltInParameter.ALL_MODEL_MANUFACTURER),
                Modelo = ObtenerParametroTexto(fi, BuiltInParameter.ALL_MODEL_MODEL),
                Nivel = _revitService.GetLevelName(fi),
                PartidaS10 = StringTable.DecodedString195(),
                FuenteCantidad = StringTable.CachedText8043(),
            };
            return to;
        }

        // ===== DUCTOS Y EQUIPOS MECÁNICOS =====

        private ElementoSanitario CrearDucto(Element element)
        {
            // Ducts need no type cast, because only built-in parameters are read. The section text
            // is stored in Diametro, and the name adds it only when it is not empty.
            string seccion = ObtenerSeccionDucto(element);
            double longitudM = ObtenerLongitudM(element, BuiltInParameter.CURVE_ELEM_LENGTH);
            var to = new ElementoSanitario
            {
                ElementId = ModelExtensions.ElementIdToLong(element.Id),
                Nombre = seccion.Length > 0 ? StringTable.DuctPrefixText() + seccion : StringTable.GetString1369(),
                TipoElemento = StringTable.GetString1369(),
                Sistema = ClasificarSistemaDucto(element),
                Material = MaterialVolumes.FirstMaterialOfClass(element, null)?.Item1 ?? StringTable.DecodedString195(),
                Diametro = seccion,
                Longitud = longitudM,
                Cantidad = 1,
                Nivel = _revitService.GetLevelName(element),
                PartidaS10 = StringTable.DecodedString195(),
                FuenteCantidad = StringTable.CachedText8043(),
            };
            // As for pipes, zero length goes through Suponer, here with the duct assumption text.
            if (longitudM <= 0) to.Suponer(StringTable.GetString1402(), StringTable.DuctLengthAssumption());
            return to;
        }

        /// <summary>
        /// Duct fittings, air terminals and mechanical equipment share CrearPiezaDucto and differ
        /// only in the TipoElemento text passed in.
        /// </summary>
        private ElementoSanitario CrearConexionDucto(Element element)
        {
            var fi = element as FamilyInstance;
            if (fi == null) return null;
            return CrearPiezaDucto(fi, StringTable.GetString9018());
        }

        private ElementoSanitario CrearTerminalDucto(Element element)
        {
            var fi = element as FamilyInstance;
            if (fi == null) return null;
            return CrearPiezaDucto(fi, StringTable.GetString9019());
        }

        private ElementoSanitario CrearEquipoMecanico(Element element)
        {
            var fi = element as FamilyInstance;
            if (fi == null) return null;
            return CrearPiezaDucto(fi, StringTable.MechanicalEquipmentTypeText());
        }

        /// <summary>
        /// Builds a one-unit record for duct fittings, terminals and equipment. The name joins the
        /// element-type text, the family name and the type name; a missing symbol concatenates as
        /// empty text, and Trim removes surrounding whitespace. Mechanical equipment is the only
        /// kind that takes the fallback diameter; the others read the calculated size or the
        /// largest round connector. None of these records gets a PartidaS10 of its own.
        /// </summary>
        private ElementoSanitario CrearPiezaDucto(FamilyInstance fi, string tipoElemento)
        {
            var to = new ElementoSanitario
            {
                ElementId = ModelExtensions.ElementIdToLong(fi.Id),
                Nombre = (tipoElemento + StringTable.GetString1370() + fi.Symbol?.FamilyName + StringTable.DecodedString199() + fi.Symbol?.Name).Trim(),
                TipoElemento = tipoElemento,
                Sistema = ClasificarSistemaDucto(fi),
                Material = MaterialVolumes.FirstMaterialOfClass(fi, null)?.Item1 ?? StringTable.DecodedString195(),
                Diametro = tipoElemento == StringTable.MechanicalEquipmentTypeText() ? StringTable.DecodedString195() : ObtenerDiametroConectorMm(fi),
                Longitud = 0.0,
                Cantidad = 1,
                Marca = ObtenerParametroTexto(fi, BuiltInParameter.ALL_MODEL_MANUFACTURER),
                Modelo = ObtenerParametroTexto(fi, BuiltInParameter.ALL_MODEL_MODEL),
                Nivel = _revitService.GetLevelName(fi),
                PartidaS10 = StringTable.DecodedString195(),
                FuenteCantidad = StringTable.CachedText8043(),
            };
            return to;
        }

        // ===== SISTEMA ELÉCTRICO =====

        private ElementoElectrico CrearElectricoConduit(Element element)
        {
            // For conduits, diameter in millimeters is snapped to the conduit size table and
            // length is in meters. Material is classified from the type name only. When no rule
            // matches it falls back to the type name itself, or to CachedText8161 when the type
            // name is blank.
            if (!(element is Conduit conduit)) return null;
            double diametroMm = ObtenerDiametroMm(conduit, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
            double longitudM = ObtenerLongitudM(conduit, BuiltInParameter.CURVE_ELEM_LENGTH);
            string typeName = conduit.Document.GetElement(conduit.GetTypeId())?.Name ?? StringTable.DecodedString195();
            string material = ClasificarMaterialConduit(typeName) ?? (typeName.Length > 0 ? typeName : StringTable.CachedText8161());
            string diametro = diametroMm > 0 ? NormalizarDNConduit(diametroMm) : StringTable.DecodedString195();

            // The diameter is written to both Diametro and DiametroTuberia; the electrical summary
            // groups conduit length by DiametroTuberia.
            var to = new ElementoElectrico
            {
                ElementId = ModelExtensions.ElementIdToLong(conduit.Id),
                Nombre = diametro.Length > 0 ? StringTable.CurvePrefixText() + material + StringTable.PooledString5576() + diametro : StringTable.CurvePrefixText() + material,
                TipoElemento = StringTable.GetString1367(),
                Sistema = StringTable.ConduitSystemText(),
                Diametro = diametro,
                DiametroTuberia = diametro,
                Longitud = longitudM,
                Cantidad = 1,
                Material = material,
                Nivel = _revitService.GetLevelName(conduit),
                PartidaS10 = StringTable.ConduitPartidaText(),
                FuenteCantidad = StringTable.CachedText8043(),
            };
            // Same zero-length rule as pipes, with the same curve assumption text.
            if (longitudM <= 0) to.Suponer(StringTable.GetString1402(), StringTable.CurveLengthAssumption());
            return to;
        }

        /// <summary>
        /// Conduit fittings reuse the pipe-fitting classifiers: the family part type first, then
        /// name keywords, then LazyText8276. Material comes from the conduit keyword rules on the
        /// family and type name.
        /// </summary>
        private ElementoElectrico CrearElectricoConexion(Element element)
        {
            var fi = element as FamilyInstance;
            if (fi == null) return null;
            string nombreCompleto = fi.Symbol?.FamilyName + StringTable.DecodedString199() + fi.Symbol?.Name;
            string clase = ClasificarTipoPieza(fi) ?? ClasificarPieza(nombreCompleto) ?? StringTable.LazyText8276();
            var to = new ElementoElectrico
            {
                ElementId = ModelExtensions.ElementIdToLong(fi.Id),
                Nombre = clase + StringTable.GetString1370() + (fi.Symbol?.Name ?? fi.Name),
                TipoElemento = StringTable.LazyText8276(),
                Sistema = StringTable.ConduitSystemText(),
                Diametro = ObtenerDiametroConectorMm(fi),
                Longitud = 0.0,
                Cantidad = 1,
                Material = ClasificarMaterialConduit(nombreCompleto) ?? StringTable.DecodedString195(),
                Nivel = _revitService.GetLevelName(fi),
                PartidaS10 = StringTable.DecodedString195(),
                FuenteCantidad = StringTable.CachedText8043(),
            };
            return to;
        }

        /// <summary>
        /// Wire length is not read from a parameter but summed along the wire's vertices. Size,
        /// material and circuit data are each read in their own try, so a failure in one leaves the
        /// others untouched and the wire still gets a record. FuenteCantidad is GetString2382
        /// rather than the CachedText8043 used for the other records, and NotaCalidad is always
        /// set.
        /// </summary>
        private ElementoElectrico CrearElectricoWire(Element element)
        {
            if (!(element is Wire wire)) return null;
            double longitudM = 0.0;
            try
            {
                // Example: vertices at (0,0,0), (10,0,0) and (10,5,0) in internal feet give 10 + 5
                // = 15 ft, which the next line turns into 4.572 m. A wire with fewer than two
                // vertices stays at 0.
                for (int i = 1; i < wire.NumberOfVertices; i++) longitudM += wire.GetVertex(i - 1).DistanceTo(wire.GetVertex(i));
                longitudM = UnitUtils.ConvertFromInternalUnits(longitudM, UnitTypeId.Meters);
            }
            catch (Exception ex) { longitudM = 0.0; ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.WireErrorText(), ex); }

            var wireType = wire.Document.GetElement(wire.GetTypeId()) as WireType;
            // The size shown in Nombre comes from the wire-size parameter, then the wire type
            // name. The Calibre field below is read separately, from the circuit's wire-type
            // parameter, and the summary groups by that field.
            string calibre = wire.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM)?.AsValueString() ?? wireType?.Name ?? StringTable.DecodedString195();
            string material = StringTable.DecodedString195();
            // WireMaterial is handled both as an Element and as an ElementId; any other value
            // leaves the fallback text.
            try { object m = wireType?.WireMaterial; string me = m is Element el ? (el.Name ?? StringTable.DecodedString195()) : (m is ElementId id ? wire.Document.GetElement(id)?.Name ?? StringTable.DecodedString195() : StringTable.DecodedString195()); material = me; } catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.WireErrorText(), ex); }
            ElectricalSystem es = null;
            // A wire outside any electrical system leaves es null, and the system, size and
            // circuit fields then use their fallbacks.
            try { es = wire.MEPSystem as ElectricalSystem; } catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.WireErrorText(), ex); }

            var to = new ElementoElectrico
            {
                ElementId = ModelExtensions.ElementIdToLong(wire.Id),
                Nombre = calibre.Length > 0 ? StringTable.CablePrefixText() + calibre : StringTable.GetString1368(),
                TipoElemento = StringTable.GetString1368(),
                Sistema = es != null ? ObtenerParametroTexto(es, BuiltInParameter.RBS_ELEC_CIRCUIT_NAME) ?? StringTable.DecodedString195() : StringTable.DecodedString195(),
                Calibre = es != null ? ObtenerParametroTexto(es, BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_TYPE_PARAM) ?? StringTable.DecodedString195() : StringTable.DecodedString195(),
                Circuito = es != null ? ObtenerParametroTexto(es, BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER) : null,
                Diametro = StringTable.DecodedString195(),
                Longitud = longitudM,
                Cantidad = 1,
                Material = material,
                Nivel = _revitService.GetLevelName(wire),
                PartidaS10 = StringTable.CablePartidaText(),
                FuenteCantidad = StringTable.GetString2382(),
                NotaCalidad = StringTable.CableQualityNote(),
            };
            // Zero length, including a vertex read that threw and reset the sum, goes through
            // Suponer with the cable assumption text.
            if (longitudM <= 0) to.Suponer(StringTable.GetString1402(), StringTable.CableLengthAssumption());
            return to;
        }

        /// <summary>
        /// For panels and other electrical equipment, the root type comes from ClasificarTablero,
        /// which defaults to LazyText8272, the same text used as TipoElemento. Circuito holds the
        /// panel name rather than a circuit number, which is why TotalCircuitos leaves panels out.
        /// </summary>
        private ElementoElectrico CrearElectricoEquipment(Element element)
        {
            var fi = element as FamilyInstance;
            if (fi == null) return null;
            string tipo = fi.Symbol?.Name ?? StringTable.DecodedString195();
            string tipoRaiz = ClasificarTablero(fi.Symbol?.FamilyName + StringTable.DecodedString199() + tipo);
            var to = new ElementoElectrico
            {
                ElementId = ModelExtensions.ElementIdToLong(fi.Id),
                Nombre = tipoRaiz + StringTable.GetString1370() + tipo,
                TipoElemento = StringTable.LazyText8272(),
                Sistema = ObtenerParametroTexto(fi, BuiltInParameter.RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM) ?? StringTable.DecodedString195(),
                Diametro = StringTable.DecodedString195(),
                Longitud = 0.0,
                Cantidad = 1,
                Material = StringTable.DecodedString195(),
                Circuito = ObtenerParametroTexto(fi, BuiltInParameter.RBS_ELEC_PANEL_NAME),
                Nivel = _revitService.GetLevelName(fi),
                PartidaS10 = StringTable.PanelPartidaText(),
                FuenteCantidad = StringTable.CachedText8043(),
            };
            return to;
        }

        /// <summary>
        /// For luminaires, the type comes from ClasificarLuminaria. Its default, GetStringSlot2795,
        /// equals the luminaire TipoElemento and maps to ElectricalPartidaFallback below. Potencia
        /// is the apparent load in volt-amperes and Circuito is the circuit number.
        /// </summary>
        private ElementoElectrico CrearElectricoLuminaria(Element element)
        {
            var fi = element as FamilyInstance;
            if (fi == null) return null;
            string nombre = fi.Symbol?.Name ?? StringTable.DecodedString195();
            string tipo = ClasificarLuminaria(fi.Symbol?.FamilyName + StringTable.DecodedString199() + nombre);
            var to = new ElementoElectrico
            {
                ElementId = ModelExtensions.ElementIdToLong(fi.Id),
                Nombre = tipo + StringTable.GetString1370() + nombre,
                TipoElemento = StringTable.GetStringSlot2795(),
                Sistema = StringTable.LightingSystemText(),
                Diametro = StringTable.DecodedString195(),
                Longitud = 0.0,
                Cantidad = 1,
                Material = StringTable.DecodedString195(),
                Potencia = ObtenerPotencia(fi),
                Circuito = ObtenerParametroTexto(fi, BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER),
                Nivel = _revitService.GetLevelName(fi),
            };
            if (tipo == StringTable.LuminaireLabel1()) to.PartidaS10 = StringTable.LuminairePartidaLabel1();
            else if (tipo == StringTable.LuminaireLabel2()) to.PartidaS10 = StringTable.LuminairePartidaLabel2();
            else if (tipo == StringTable.LuminaireLabel3()) to.PartidaS10 = StringTable.LuminairePartidaLabel3();
            else if (tipo == StringTable.GetCachedString6257()) to.PartidaS10 = StringTable.LuminairePartidaLabel4();
            else if (tipo == StringTable.LuminaireLabel5()) to.PartidaS10 = StringTable.LuminairePartidaLabel5();
            else if (tipo == StringTable.LuminaireLabel6()) to.PartidaS10 = StringTable.LuminairePartidaLabel6();
            else if (tipo == StringTable.LuminaireLabel7()) to.PartidaS10 = StringTable.LuminairePartidaLabel7();
            else to.PartidaS10 = StringTable.ElectricalPartidaFallback();
            to.FuenteCantidad = StringTable.CachedText8043();
            return to;
        }

        /// <summary>
        /// For devices, a matching name rule in ClasificarDispositivo sets both type and system;
        /// otherwise the category defaults from CategoriasDispositivos apply. Example: a fire-alarm
        /// element whose name matches no rule keeps GetString9016 as type and DeviceSystemLabel3 as
        /// system. It then gets ElectricalPartidaFallback unless that type text equals one of the
        /// keys below.
        /// </summary>
        private ElementoElectrico CrearElectricoDispositivo(FamilyInstance fi, string tipoEle, string sistemaPorDefecto)
        {
            string tipo = fi.Symbol?.Name ?? StringTable.DecodedString195();
            var rec = ClasificarDispositivo(fi.Symbol?.FamilyName + StringTable.DecodedString199() + tipo);
            string tipoNormalizado = rec?.Item1 ?? tipoEle;
            string sistema = rec?.Item2 ?? sistemaPorDefecto;
            var to = new ElementoElectrico
            {
                ElementId = ModelExtensions.ElementIdToLong(fi.Id),
                Nombre = tipoNormalizado + StringTable.GetString1370() + tipo,
                TipoElemento = tipoNormalizado,
                Sistema = sistema,
                Diametro = StringTable.DecodedString195(),
                Longitud = 0.0,
                Cantidad = 1,
                Material = StringTable.DecodedString195(),
                Potencia = ObtenerPotencia(fi),
                Circuito = ObtenerParametroTexto(fi, BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER),
                Nivel = _revitService.GetLevelName(fi),
            };
            // LazyText8277 is the one type that takes the fallback text as its item instead of
            // ElectricalPartidaFallback.
            if (tipoNormalizado == StringTable.GetStringSlot2797()) to.PartidaS10 = StringTable.DevicePartidaLabel1();
            else if (tipoNormalizado == StringTable.DeviceLabel2()) to.PartidaS10 = StringTable.DevicePartidaLabel2();
            else if (tipoNormalizado == StringTable.DeviceLabel3()) to.PartidaS10 = StringTable.DevicePartidaLabel3();
            else if (tipoNormalizado == StringTable.DeviceLabel4()) to.PartidaS10 = StringTable.DevicePartidaLabel4();
            else if (tipoNormalizado == StringTable.DeviceLabel5()) to.PartidaS10 = StringTable.DevicePartidaLabel5();
            else if (tipoNormalizado == StringTable.DeviceLabel6()) to.PartidaS10 = StringTable.DevicePartidaLabel6();
            else if (tipoNormalizado == StringTable.DeviceLabel7()) to.PartidaS10 = StringTable.DevicePartidaLabel7();
            else if (tipoNormalizado == StringTable.DeviceLabel8()) to.PartidaS10 = StringTable.DevicePartidaLabel8();
            else if (tipoNormalizado == StringTable.LazyText8277()) to.PartidaS10 = StringTable.DecodedString195();
            else to.PartidaS10 = StringTable.ElectricalPartidaFallback();
            to.FuenteCantidad = StringTable.CachedText8043();
            return to;
        }

        #endregion Helpers de Extracción Generalizados

        #region Helpers de Mapeos y Diámetros

        /// <summary>
        /// Both readers return 0 when the parameter is missing, has no value or is not a double,
        /// and otherwise convert from internal units to meters or millimeters. Callers treat 0 as
        /// no value.
        /// </summary>
        private static double ObtenerLongitudM(Element elemento, BuiltInParameter parametro) { var p = elemento.get_Parameter(parametro); return p != null && p.HasValue && p.StorageType == StorageType.Double ? UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Meters) : 0.0; }
        private static double ObtenerDiametroMm(Element elemento, BuiltInParameter parametro) { var p = elemento.get_Parameter(parametro); return p != null && p.HasValue && p.StorageType == StorageType.Double ? UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters) : 0.0; }

        /// <summary>
        /// Reads a parameter as trimmed text, first from the element and then from its family type,
        /// so an instance value wins over a type value. String parameters use AsString and all
        /// others use their display text. Blank values count as missing and move on to the next
        /// source, and read errors are logged before the next source is tried. Returns null when
        /// neither source has a non-blank value.
        /// </summary>
        private static string ObtenerParametroTexto(Element elemento, BuiltInParameter parametro)
        {
            var fuentes = new Element[] { elemento, (elemento as FamilyInstance)?.Symbol };
            foreach (var fuente in fuentes)
            {
                if (fuente == null) continue;
                try
                {
                    var p = fuente.get_Parameter(parametro);
                    if (p == null || !p.HasValue) continue;
                    string valor = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(valor)) return valor.Trim();
                }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.ParameterReadErrorText(), ex); }
            }
            return null;
        }

        /// <summary>
        /// Returns the apparent load converted to volt-amperes, or 0 when the parameter is missing,
        /// not a double or throws.
        /// </summary>
        private static double ObtenerPotencia(FamilyInstance instancia)
        {
            try { var p = instancia.get_Parameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD); if (p != null && p.HasValue && p.StorageType == StorageType.Double) return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.VoltAmperes); }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.PowerReadErrorText(), ex); }
            return 0.0;
        }

        /// <summary>
        /// Lazy iterator over an element's connectors. Family instances use MEPModel, MEP curves
        /// use their own ConnectorManager, and any other element yields nothing. The set is fetched
        /// inside a try and enumerated outside it, because C# does not allow yield return inside a
        /// try block that has a catch clause. The lookup runs on first enumeration, not at the
        /// call.
        /// </summary>
        private static IEnumerable<Connector> ExtraerConectores(Element elemento)
        {
            ConnectorSet cs = null;
            try
            {
                var fi = elemento as FamilyInstance;
                MEPCurve mc = elemento as MEPCurve;
                cs = fi != null ? fi.MEPModel?.ConnectorManager?.Connectors : mc != null ? mc.ConnectorManager?.Connectors : null;
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.GetCachedText9407(), ex); }
            if (cs == null)
            {
                yield break;
            }
            foreach (Connector c in cs)
            {
                yield return c;
            }
        }

        /// <summary>
        /// Collects the distinct system labels of piping connectors only. Connectors whose system
        /// type maps to no label are ignored, and an error on one connector is logged without
        /// stopping the rest. The result is sorted by OrdenSistema.
        /// </summary>
        private static List<string> ExtraerSistemasConectores(Element elemento)
        {
            var s = new List<string>();
            foreach (var c in ExtraerConectores(elemento))
            {
                try
                {
                    if (c.Domain != Domain.DomainPiping) continue;
                    // The connector's PipeSystemType enum name goes through the same exact-name
                    // mapping used for pipe system types.
                    string tk = ClasificarPipeSystemType(c.PipeSystemType.ToString());
                    if (tk != null && !s.Contains(tk)) s.Add(tk);
                }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.ConnectorSystemErrorText(), ex); }
            }
            return s.OrderBy(OrdenSistema).ToList();
        }

        private static int OrdenSistema(string sistema)
        {
            // Example: the third entry, GetString4574, sorts as 2. A text not in the array sorts
            // as 7, after every known system, and OrderBy keeps ties in their original order.
            int i = Array.IndexOf(SistemasEnOrden, sistema);
            return i >= 0 ? i : SistemasEnOrden.Length;
        }

        /// <summary>
        /// Resolves a pipe's system from its system-type parameter, which must point to an
        /// MEPSystemType. The type's classification enum name is mapped first, then its name by
        /// keyword, then the raw type name is used, so a resolved type never yields null. With no
        /// valid type, or on error, this falls back to DetectarSistemaGeneral.
        /// </summary>
        private static string DetectarSistema(Element element)
        {
            try
            {
                ElementId id = element.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId();
                // InvalidElementId, or an id whose element is not an MEPSystemType, skips straight
                // to the fallback.
                if (id != null && id != ElementId.InvalidElementId && element.Document.GetElement(id) is MEPSystemType tipoSistema)
                    return ClasificarPipeSystemType(tipoSistema.SystemClassification.ToString()) ?? ClasificarNombreSistema(tipoSistema.Name) ?? tipoSistema.Name;
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.SystemTypeErrorText(), ex); }
            return DetectarSistemaGeneral(element);
        }

        /// <summary>
        /// Generic system for any MEP element. It tries the classification parameter text by
        /// keyword, then the joined connector systems, then the raw parameter text, then
        /// SystemFallbackText.
        /// </summary>
        private static string DetectarSistemaGeneral(Element element)
        {
            string raw = ObtenerParametroTexto(element, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
            string tk = ClasificarNombreSistema(raw);
            if (tk != null) return tk;

            var conn = ExtraerSistemasConectores(element);
            return conn.Count > 0 ? string.Join(StringTable.CachedText3187(), conn) : raw ?? StringTable.SystemFallbackText();
        }

        /// <summary>
        /// Maps a system classification enum name to a label by exact ordinal comparison, with one
        /// prefix rule checked last. Callers pass the result of ToString on an enum, so v is not
        /// null. Returns null for anything unmapped.
        /// </summary>
        private static string ClasificarPipeSystemType(string v)
        {
            if (v == StringTable.PipeSystemKey1()) return StringTable.SystemLabel1();
            if (v == StringTable.PipeSystemKey2()) return StringTable.SystemLabel2();
            if (v == StringTable.GetCachedString4240()) return StringTable.GetString4574();
            if (v == StringTable.GetCachedString4241()) return StringTable.SystemLabel4();
            if (v == StringTable.PipeSystemKey5()) return StringTable.SystemLabel5();
            if (v == StringTable.PipeSystemKey6() || v == StringTable.PipeSystemKey7()) return StringTable.SystemLabel7();
            if (v.StartsWith(StringTable.GetCachedString4242(), StringComparison.Ordinal)) return StringTable.SystemLabel6();
            return null;
        }

        /// <summary>
        /// Applies keyword and pattern rules to the normalized name, and the first rule that
        /// matches decides. The order of the lines therefore sets the priority when a name contains
        /// keywords of two systems. Input that is empty after normalization returns null.
        /// </summary>
        private static string ClasificarNombreSistema(string s)
        {
            string b = ClasificadorMaterial.Normalizar(s);
            if (b.Length == 0) return null;
            if (b.Contains(StringTable.SystemKeyword1()) || b.Contains(StringTable.SystemKeyword2())) return StringTable.SystemLabel1();
            if (b.Contains(StringTable.SystemKeyword3()) || b.Contains(StringTable.SystemKeyword4())) return StringTable.SystemLabel2();
            if (b.Contains(StringTable.SystemKeyword5()) || b.Contains(StringTable.SystemKeyword6()) || b.Contains(StringTable.SystemKeyword7())) return StringTable.SystemLabel5();
            if (b.Contains(StringTable.SystemKeyword8()) || b.Contains(StringTable.SystemKeyword9()) || b.Contains(StringTable.SystemKeyword10()) || b.Contains(StringTable.SystemKeyword11())) return StringTable.GetString4574();
            if (b.Contains(StringTable.SystemKeyword12()) || Regex.IsMatch(b, StringTable.SystemPattern1())) return StringTable.SystemLabel4();
            if (b.Contains(StringTable.SystemKeyword13()) || b.Contains(StringTable.SystemKeyword14()) || Regex.IsMatch(b, StringTable.SystemPattern2())) return StringTable.SystemLabel6();
            if (b.Contains(StringTable.SystemKeyword15()) || b.Contains(StringTable.SystemKeyword16())) return StringTable.SystemLabel7();
            return null;
        }

        /// <summary>
        /// Duct system by keyword on the normalized classification text. It never returns null;
        /// DuctSystemLabel4 is the default.
        /// </summary>
        private static string ClasificarSistemaDucto(Element element)
        {
            string b = ClasificadorMaterial.Normalizar(ObtenerParametroTexto(element, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM));
            if (b.Contains(StringTable.DuctSystemKeyword1()) || b.Contains(StringTable.DuctSystemKeyword2()) || b.Contains(StringTable.DuctSystemKeyword3())) return StringTable.DuctSystemLabel1();
            if (b.Contains(StringTable.DuctSystemKeyword4()) || b.Contains(StringTable.DuctSystemKeyword5())) return StringTable.DuctSystemLabel2();
            if (b.Contains(StringTable.DuctSystemKeyword6()) || b.Contains(StringTable.DuctSystemKeyword7())) return StringTable.DuctSystemLabel3();
            return StringTable.DuctSystemLabel4();
        }

        /// <summary>
        /// Reads the family's part-type integer, casts it to PartType and compares the enum name
        /// against the keys. Any other part type, a missing or non-integer parameter, or any
        /// exception gives null, so callers fall back to the name rules.
        /// </summary>
        private static string ClasificarTipoPieza(FamilyInstance fi)
        {
            try
            {
                var p = fi.Symbol?.Family?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
                if (p == null || !p.HasValue || p.StorageType != StorageType.Integer) return null;
                string parte = ((PartType)p.AsInteger()).ToString();
                if (parte == StringTable.PartTypeKey1()) return StringTable.PieceLabel1();
                if (parte == StringTable.PieceLabel2() || parte == StringTable.PartTypeKey2()) return StringTable.PieceLabel2();
                if (parte == StringTable.PartTypeKey3()) return StringTable.PieceLabel3();
                if (parte == StringTable.PartTypeKey4() || parte == StringTable.PartTypeKey5()) return StringTable.PieceLabel4();
                if (parte == StringTable.PartTypeKey6()) return StringTable.PieceLabel5();
                if (parte == StringTable.PartTypeKey7()) return StringTable.PieceLabel6();
                if (parte == StringTable.PartTypeKey8()) return StringTable.PieceLabel7();
                if (parte == StringTable.PartTypeKey9()) return StringTable.PieceLabel8();
                if (parte == StringTable.PartTypeKey10() || parte == StringTable.PartTypeKey11() || parte == StringTable.PartTypeKey12() || parte == StringTable.PartTypeKey13()) return StringTable.PieceLabel9();
                if (parte == StringTable.PartTypeKey14() || parte == StringTable.PartTypeKey15()) return StringTable.PieceLabel10();
                if (parte == StringTable.PartTypeKey16()) return StringTable.LazyText8277();
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Piece class from keywords and patterns in the normalized family and type name. The first
        /// match wins, and the result is null when nothing matches.
        /// </summary>
        private static string ClasificarPieza(string s)
        {
            string b = ClasificadorMaterial.Normalizar(s);
            if (b.Contains(StringTable.PieceKeyword1()) || b.Contains(StringTable.PieceKeyword2()) || b.Contains(StringTable.PieceKeyword3())) return StringTable.PieceLabel1();
            if (Regex.IsMatch(b, StringTable.PiecePattern1())) return StringTable.PieceLabel2();
            if (Regex.IsMatch(b, StringTable.PiecePattern2())) return StringTable.PieceLabel3();
            if (b.Contains(StringTable.PieceKeyword4()) || b.Contains(StringTable.PieceKeyword5()) || b.Contains(StringTable.PieceKeyword6())) return StringTable.PieceLabel5();
            if (b.Contains(StringTable.PieceKeyword7()) || b.Contains(StringTable.PieceKeyword8()) || b.Contains(StringTable.PieceKeyword9())) return StringTable.PieceLabel6();
            if (b.Contains(StringTable.PieceKeyword10()) || b.Contains(StringTable.PieceKeyword11())) return StringTable.PieceLabel10();
            if (b.Contains(StringTable.PieceKeyword12()) || b.Contains(StringTable.PieceKeyword13()) || b.Contains(StringTable.PieceKeyword14())) return StringTable.PieceLabel11();
            if (b.Contains(StringTable.PieceKeyword15()) || b.Contains(StringTable.PieceKeyword16()) || Regex.IsMatch(b, StringTable.PiecePattern3())) return StringTable.PieceLabel12();
            if (b.Contains(StringTable.PieceKeyword17()) || b.Contains(StringTable.PieceKeyword18()) || b.Contains(StringTable.PieceKeyword19())) return StringTable.PieceLabel13();
            if (b.Contains(StringTable.PieceKeyword20()) || b.Contains(StringTable.PieceKeyword21())) return StringTable.PieceLabel14();
            if (b.Contains(StringTable.PieceKeyword22()) || Regex.IsMatch(b, StringTable.PiecePattern4())) return StringTable.PieceLabel7();
            if (b.Contains(StringTable.PieceKeyword23()) || b.Contains(StringTable.PieceKeyword24()) || b.Contains(StringTable.PieceKeyword25())) return StringTable.LazyText8277();
            return null;
        }

        /// <summary>
        /// Never null: unmatched names get GetStringSlot2803. Keyword groups are checked top to
        /// bottom, so PieceKeyword12 to PieceKeyword14 only count when none of the earlier groups
        /// matched.
        /// </summary>
        private static string ClasificarAparato(string s)
        {
            string b = ClasificadorMaterial.Normalizar(s);
            if (b.Contains(StringTable.LookupString6662()) || b.Contains(StringTable.LookupString6663()) || b.Contains(StringTable.FixtureKeyword1()) || Regex.IsMatch(b, StringTable.FixturePattern1())) return StringTable.GetString6783();
            if (b.Contains(StringTable.FixtureKeyword2()) || b.Contains(StringTable.FixtureKeyword3())) return StringTable.FixtureLabel6();
            if (b.Contains(StringTable.GetString6870()) || b.Contains(StringTable.GetString6869())) return StringTable.FixtureLabel7();
            if (b.Contains(StringTable.LookupString6665()) || b.Contains(StringTable.LookupString6667()) || b.Contains(StringTable.LookupString6666()) || b.Contains(StringTable.FixtureKeyword4()) || b.Contains(StringTable.FixtureKeyword5())) return StringTable.GetString6784();
            if (b.Contains(StringTable.LookupString6670()) || b.Contains(StringTable.LookupString6671())) return StringTable.GetString6794();
            if (b.Contains(StringTable.LookupString6672()) || b.Contains(StringTable.LookupString6674()) || b.Contains(StringTable.FixtureKeyword6())) return StringTable.GetString6798();
            if (b.Contains(StringTable.FixtureKeyword7())) return StringTable.FixtureLabel5();
            if (b.Contains(StringTable.PieceKeyword13()) || b.Contains(StringTable.PieceKeyword12()) || b.Contains(StringTable.PieceKeyword14())) return StringTable.FixtureLabel8();
            return StringTable.GetStringSlot2803();
        }

        /// <summary>
        /// Brand fallback, used only when the manufacturer parameter is empty. Returns the fallback
        /// text when no brand keyword is present.
        /// </summary>
        private static string ClasificarMarca(string s)
        {
            string b = ClasificadorMaterial.Normalizar(s);
            if (b.Contains(StringTable.BrandKeyword1())) return StringTable.BrandLabel1();
            if (b.Contains(StringTable.BrandKeyword2())) return StringTable.BrandLabel2();
            if (b.Contains(StringTable.BrandKeyword3())) return StringTable.BrandLabel3();
            if (b.Contains(StringTable.BrandKeyword4())) return StringTable.BrandLabel4();
            return StringTable.DecodedString195();
        }

        /// <summary>
        /// Panel root type by keyword or pattern, first match wins. The default, LazyText8272, is
        /// the same text as the panel TipoElemento.
        /// </summary>
        private static string ClasificarTablero(string s)
        {
            string b = ClasificadorMaterial.Normalizar(s);
            if (b.Contains(StringTable.PanelKeyword1()) || Regex.IsMatch(b, StringTable.PanelPattern1())) return StringTable.PanelLabel1();
            if (b.Contains(StringTable.PanelKeyword2()) || Regex.IsMatch(b, StringTable.PanelPattern2())) return StringTable.PanelLabel2();
            if (b.Contains(StringTable.PanelKeyword3()) || b.Contains(StringTable.PanelKeyword4())) return StringTable.PanelLabel3();
            if (b.Contains(StringTable.PanelKeyword5()) || b.Contains(StringTable.PanelKeyword6())) return StringTable.PanelLabel4();
            if (b.Contains(StringTable.PanelKeyword7())) return StringTable.PanelLabel5();
            if (b.Contains(StringTable.PanelKeyword8()) || b.Contains(StringTable.PanelKeyword9())) return StringTable.PanelLabel6();
            return StringTable.LazyText8272();
        }

        /// <summary>
        /// Luminaire type by keyword. The pattern rule for LuminaireLabel2 runs last, after all
        /// keyword groups, so any keyword match takes priority over it.
        /// </summary>
        private static string ClasificarLuminaria(string s)
        {
            string b = ClasificadorMaterial.Normalizar(s);
            if (b.Contains(StringTable.LuminaireKeyword1()) || b.Contains(StringTable.LuminaireKeyword2())) return StringTable.LuminaireLabel7();
            if (b.Contains(StringTable.LuminaireKeyword3()) || b.Contains(StringTable.LuminaireKeyword4()) || b.Contains(StringTable.LuminaireKeyword5())) return StringTable.LuminaireLabel1();
            if (b.Contains(StringTable.LuminaireKeyword6()) || b.Contains(StringTable.LuminaireKeyword7())) return StringTable.LuminaireLabel3();
            if (b.Contains(StringTable.LuminaireKeyword8()) || b.Contains(StringTable.LuminaireKeyword9())) return StringTable.GetCachedString6257();
            if (b.Contains(StringTable.LuminaireKeyword10()) || b.Contains(StringTable.LuminaireKeyword11())) return StringTable.LuminaireLabel5();
            if (b.Contains(StringTable.LuminaireKeyword12()) || b.Contains(StringTable.LuminaireKeyword13()) || b.Contains(StringTable.LuminaireKeyword14())) return StringTable.LuminaireLabel6();
            if (Regex.IsMatch(b, StringTable.LuminairePattern1())) return StringTable.LuminaireLabel2();
            return StringTable.GetStringSlot2795();
        }

        /// <summary>
        /// Returns a (type, system) pair for the first matching rule. It returns null when nothing
        /// matches, so the caller keeps the category defaults.
        /// </summary>
        private static (string, string)? ClasificarDispositivo(string s)
        {
            string b = ClasificadorMaterial.Normalizar(s);
            if (b.Contains(StringTable.DeviceKeyword1()) || b.Contains(StringTable.DeviceKeyword2()) || b.Contains(StringTable.DeviceKeyword3()) || b.Contains(StringTable.DeviceKeyword4()) || Regex.IsMatch(b, StringTable.DevicePattern1())) return (StringTable.GetStringSlot2797(), StringTable.DeviceSystemLabel1());
            if (b.Contains(StringTable.DeviceKeyword5()) || b.Contains(StringTable.DeviceKeyword6()) || b.Contains(StringTable.DeviceKeyword7())) return (StringTable.DeviceLabel2(), StringTable.LightingSystemText());
            if (b.Contains(StringTable.DeviceKeyword8()) || Regex.IsMatch(b, StringTable.DevicePattern2()) || b.Contains(StringTable.DeviceKeyword9())) return (StringTable.DeviceLabel3(), StringTable.DeviceSystemLabel2());
            if (b.Contains(StringTable.DeviceKeyword10()) || b.Contains(StringTable.DeviceKeyword11()) || b.Contains(StringTable.DeviceKeyword12())) return (StringTable.DeviceLabel8(), StringTable.DeviceSystemLabel3());
            if (b.Contains(StringTable.DeviceKeyword13())) return (StringTable.DeviceLabel7(), StringTable.DeviceSystemLabel4());
            if (b.Contains(StringTable.DeviceKeyword14()) || b.Contains(StringTable.DeviceKeyword15())) return (StringTable.DeviceLabel5(), StringTable.DeviceSystemLabel2());
            if (Regex.IsMatch(b, StringTable.DevicePattern3()) || b.Contains(StringTable.DeviceKeyword16())) return (StringTable.DeviceLabel6(), StringTable.DeviceSystemLabel2());
            if (Regex.IsMatch(b, StringTable.DevicePattern4()) || b.Contains(StringTable.DeviceKeyword17())) return (StringTable.DeviceLabel4(), StringTable.GetCachedString1152());
            if (b.Contains(StringTable.DeviceKeyword18()) || b.Contains(StringTable.PieceKeyword24()) || b.Contains(StringTable.DeviceKeyword19())) return (StringTable.LazyText8277(), StringTable.ConduitSystemText());
            return null;
        }

        /// <summary>
        /// Pipe material label by keyword, first match wins. Returns null for empty input or no
        /// match, so callers can chain other sources with ??.
        /// </summary>
        private static string ClasificarMaterialTuberia(string s)
        {
            string b = ClasificadorMaterial.Normalizar(s);
            if (b.Length == 0) return null;
            if (b.Contains(StringTable.PipeMaterialKeyword1())) return StringTable.PipeMaterialLabel1();
            if (b.Contains(StringTable.CachedText8164())) return StringTable.CachedText8134();
            if (b.Contains(StringTable.PipeMaterialKeyword2()) || b.Contains(StringTable.PipeMaterialKeyword3())) return StringTable.PipeMaterialLabel3();
            if (b.Contains(StringTable.PipeMaterialKeyword4()) || b.Contains(StringTable.PipeMaterialKeyword5()) || b.Contains(StringTable.PipeMaterialKeyword6()) || Regex.IsMatch(b, StringTable.PipeMaterialPattern1())) return StringTable.PipeMaterialLabel4();
            if (b.Contains(StringTable.PipeMaterialKeyword7()) || b.Contains(StringTable.PipeMaterialKeyword8()) || b.Contains(StringTable.PipeMaterialKeyword9())) return StringTable.PipeMaterialLabel5();
            if (b.Contains(StringTable.PipeMaterialKeyword10())) return StringTable.PipeMaterialLabel2();
            if (b.Contains(StringTable.PipeMaterialKeyword11()) || b.Contains(StringTable.PipeMaterialKeyword12()) || b.Contains(StringTable.PipeMaterialKeyword13())) return StringTable.PipeMaterialLabel6();
            if (b.Contains(StringTable.PipeMaterialKeyword14()) || b.Contains(StringTable.PipeMaterialKeyword15())) return StringTable.PipeMaterialLabel7();
            if (b.Contains(StringTable.PipeMaterialKeyword16()) || b.Contains(StringTable.PipeMaterialKeyword17())) return StringTable.GetCachedString843();
            if (b.Contains(StringTable.PipeMaterialKeyword18()) || b.Contains(StringTable.PipeMaterialKeyword19()) || b.Contains(StringTable.PipeMaterialKeyword20())) return StringTable.PipeMaterialLabel8();
            return null;
        }

        /// <summary>
        /// Conduit material by keyword and pattern; null for empty input or no match.
        /// </summary>
        private static string ClasificarMaterialConduit(string s)
        {
            string b = ClasificadorMaterial.Normalizar(s);
            if (b.Length == 0) return null;
            if (b.Contains(StringTable.CachedText8164()) || b.Contains(StringTable.ConduitMaterialKeyword1()) || b.Contains(StringTable.ConduitMaterialKeyword2()) || b.Contains(StringTable.ConduitMaterialKeyword3()) || b.Contains(StringTable.ConduitMaterialKeyword4())) return StringTable.ConduitMaterialLabel1();
            if (Regex.IsMatch(b, StringTable.ConduitMaterialPattern1())) return StringTable.ConduitMaterialLabel2();
            if (Regex.IsMatch(b, StringTable.ConduitMaterialPattern2())) return StringTable.ConduitMaterialLabel3();
            if (b.Contains(StringTable.ConduitMaterialKeyword5()) || Regex.IsMatch(b, StringTable.ConduitMaterialPattern3())) return StringTable.ConduitMaterialLabel4();
            if (b.Contains(StringTable.ConduitMaterialKeyword6())) return StringTable.ConduitMaterialLabel5();
            return null;
        }

        /// <summary>
        /// Size of a fitting or piece. The calculated size text is used when present and returned
        /// as is, without snapping. Otherwise the largest diameter among round connectors is
        /// snapped to the PVC table, and connectors of other shapes are skipped. Example: a round
        /// connector of radius 1/12 ft has a diameter of 1/6 ft = 50.8 mm, an exact table entry.
        /// </summary>
        private static string ObtenerDiametroConectorMm(Element e)
        {
            string tamano = ObtenerParametroTexto(e, BuiltInParameter.RBS_CALCULATED_SIZE);
            if (!string.IsNullOrWhiteSpace(tamano)) return tamano;
            double maxR = 0.0;
            foreach (var c in ExtraerConectores(e)) { try { if (c.Shape == ConnectorProfileType.Round) maxR = Math.Max(maxR, c.Radius * 2); } catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.ConnectorRadiusErrorText(), ex); } }
            return maxR > 0 ? NormalizarDNPVC(UnitUtils.ConvertFromInternalUnits(maxR, UnitTypeId.Millimeters)) : StringTable.DecodedString195();
        }

        /// <summary>
        /// The section is rectangular when both width and height are positive, formatted as width
        /// then height in millimeters. Otherwise a positive diameter gives a round section. Failing
        /// both, the calculated size text or the fallback is used.
        /// </summary>
        private static string ObtenerSeccionDucto(Element e)
        {
            double ancho = ObtenerDiametroMm(e, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            double alto = ObtenerDiametroMm(e, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            if (ancho > 0 && alto > 0) return string.Format(StringTable.DuctRectSizeFormat(), ancho, alto);
            double diametro = ObtenerDiametroMm(e, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            return diametro > 0
                ? string.Format(StringTable.DuctRoundSizeFormat(), diametro)
                : ObtenerParametroTexto(e, BuiltInParameter.RBS_CALCULATED_SIZE) ?? StringTable.DecodedString195();
        }

        /// <summary>
        /// Snaps a diameter in millimeters to the nearest table entry and returns that entry's
        /// label when it is within 1.5 mm; otherwise it formats the raw value with DiameterFormat.
        /// Example: 50.0 is 0.8 from 50.8, so it gives PvcSizeLabel6. 45.0 is 5.8 from its nearest
        /// entry 50.8, so it is formatted as is. On ties OrderBy is stable, so the earlier, smaller
        /// entry wins.
        /// </summary>
        private static string NormalizarDNPVC(double d) { var D = new[] { 12.7, 19.05, 25.4, 31.75, 38.1, 50.8, 63.5, 76.2, 101.6, 152.4, 203.2 }; var l = new[] { StringTable.PvcSizeLabel1(), StringTable.PvcSizeLabel2(), StringTable.PvcSizeLabel3(), StringTable.PvcSizeLabel4(), StringTable.PvcSizeLabel5(), StringTable.PvcSizeLabel6(), StringTable.PvcSizeLabel7(), StringTable.PvcSizeLabel8(), StringTable.PvcSizeLabel9(), StringTable.PvcSizeLabel10(), StringTable.PvcSizeLabel11() }; var bi = D.Select((x, i) => new { v = x, i }).OrderBy(x => Math.Abs(x.v - d)).First(); return Math.Abs(bi.v - d) < 1.5 ? l[bi.i] : string.Format(StringTable.DiameterFormat(), d); }
        /// <summary>
        /// Same snapping against the conduit table with a 2.5 mm tolerance. Example: 21.0 is 1.0
        /// from 20.0, so it gives ConduitSizeLabel2. 30.0 is 5 from both 25 and 35; the stable sort
        /// keeps 25, and since 5 is not below 2.5 the raw value is formatted.
        /// </summary>
        private static string NormalizarDNConduit(double d) { var D = new[] { 15.0, 20.0, 25.0, 35.0, 40.0, 50.0, 65.0, 80.0, 100.0 }; var l = new[] { StringTable.ConduitSizeLabel1(), StringTable.ConduitSizeLabel2(), StringTable.ConduitSizeLabel3(), StringTable.ConduitSizeLabel4(), StringTable.ConduitSizeLabel5(), StringTable.ConduitSizeLabel6(), StringTable.ConduitSizeLabel7(), StringTable.ConduitSizeLabel8(), StringTable.ConduitSizeLabel9() }; var bi = D.Select((x, i) => new { v = x, i }).OrderBy(x => Math.Abs(x.v - d)).First(); return Math.Abs(bi.v - d) < 2.5 ? l[bi.i] : string.Format(StringTable.DiameterFormat(), d); }
        /// <summary>
        /// A null filter, or a null or empty Niveles list, lets everything through. Otherwise Nivel
        /// must be in the list, with a null Nivel compared as an empty string.
        /// </summary>
        private static bool CoincideConFiltro(ElementoBase elemento, FiltroMetradoDto filtro) { return (filtro == null || !(filtro.Niveles?.Any() == true)) || filtro.Niveles.Contains(elemento.Nivel ?? string.Empty); }

        /// <summary>
        /// Builds the summary for both disciplines. A null argument triggers a full unfiltered
        /// extraction, while an empty list gives zero totals, so a caller wanting a filtered
        /// summary must pass its own records. Both lists are materialized once and shared by the
        /// discipline summaries and the top-level totals.
        /// </summary>
        public ResumenInstalacionesDto ObtenerResumen(IEnumerable<ElementoSanitario> sanitarios = null, IEnumerable<ElementoElectrico> electricos = null)
        {
            var sa = sanitarios?.ToList() ?? ExtraerSanitarios().ToList();
            // Records whose FuenteCantidad equals GetString1402 are left out of every length and
            // count. GetString1402 is the same value that every Suponer call above passes as its
            // first argument.
            var sanitariosMetrables = sa.Where(e => e.FuenteCantidad != StringTable.GetString1402()).ToList();
            var el = electricos?.ToList() ?? ExtraerElectricos().ToList();
            var electricosMetrables = el.Where(e => e.FuenteCantidad != StringTable.GetString1402()).ToList();

            // The top-level totals repeat figures from the nested summaries, computed from the
            // same filtered lists. Pipe and conduit length both select TipoElemento GetString1367,
            // and cable length selects GetString1368.
            return new ResumenInstalacionesDto
            {
                Sanitarios = ConstruirResumenSanitarios(sanitariosMetrables),
                Electricos = ConstruirResumenElectricos(electricosMetrables),

                LongitudTotalTuberias = sanitariosMetrables.Where(e => e.TipoElemento == StringTable.GetString1367()).Sum(e => e.Longitud),
                LongitudTotalConduits = electricosMetrables.Where(e => e.TipoElemento == StringTable.GetString1367()).Sum(e => e.Longitud),
                LongitudTotalCables = electricosMetrables.Where(e => e.TipoElemento == StringTable.GetString1368()).Sum(e => e.Longitud),
                TotalAparatosSanitarios = sanitariosMetrables.Where(ResumenDashboard.EsPuntoSanitario).Sum(e => e.Cantidad),
                TotalLuminarias = electricosMetrables.Where(e => e.TipoElemento == StringTable.GetStringSlot2795()).Sum(e => e.Cantidad),
                TotalDispositivos = electricosMetrables.Where(EsDispositivoElectrico).Sum(e => e.Cantidad)
            };
        }

        /// <summary>
        /// A device is anything ResumenDashboard counts as an electrical point except luminaires,
        /// so luminaires are not counted twice.
        /// </summary>
        private static bool EsDispositivoElectrico(ElementoElectrico elemento)
        {
            return ResumenDashboard.EsPuntoElectrico(elemento) && elemento.TipoElemento != StringTable.GetStringSlot2795();
        }

        /// <summary>
        /// Builds the plumbing figures from the filtered records: pipe length raw and with the
        /// regional waste fraction, lengths by material and by diameter, fittings and accessories
        /// by name, and fixtures by name and by level. Example: 120 m of pipe with a waste value of
        /// 0.05 gives 120 × 1.05 = 126 m. Records with a null or empty key are left out of each
        /// breakdown, since a null key would make ToDictionary throw, so the breakdowns can sum to
        /// less than the totals.
        /// </summary>
        private ResumenSanitariosDto ConstruirResumenSanitarios(List<ElementoSanitario> elementos)
        {
            // El desperdicio vive en el perfil regional, nunca inline.
            var tuberias = elementos.Where(e => e.TipoElemento == StringTable.GetString1367()).ToList();
            var accesorios = elementos.Where(e => e.TipoElemento == StringTable.LazyText8276()).ToList();
            // Fixture points are chosen by ResumenDashboard.EsPuntoSanitario, not by TipoElemento.
            var puntos = elementos.Where(ResumenDashboard.EsPuntoSanitario).ToList();

            // The value is used as a fraction added to 1, not as a percentage.
            double desperdicio = _profile.Waste.For(StringTable.SanitaryWasteKey());
            double total = tuberias.Sum(e => e.Longitud);

            return new ResumenSanitariosDto
            {
                LongitudTotalTuberias = total,
                LongitudConDesperdicio = total * (1 + desperdicio),
                LongitudPorMaterial = tuberias.Where(e => !string.IsNullOrEmpty(e.Material))
                    .GroupBy(e => e.Material)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.Longitud)),
                LongitudPorDiametro = tuberias.Where(e => !string.IsNullOrEmpty(e.Diametro))
                    .GroupBy(e => e.Diametro)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.Longitud)),
                TotalAccesorios = accesorios.Sum(e => e.Cantidad),
                AccesoriosPorTipo = accesorios.Where(e => !string.IsNullOrEmpty(e.Nombre))
                    .GroupBy(e => e.Nombre)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.Cantidad)),
                TotalAparatos = puntos.Sum(e => e.Cantidad),
                AparatosPorTipo = puntos.Where(e => !string.IsNullOrEmpty(e.Nombre))
                    .GroupBy(e => e.Nombre)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.Cantidad)),
                AparatosPorNivel = puntos.Where(e => !string.IsNullOrEmpty(e.Nivel))
                    .GroupBy(e => e.Nivel)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.Cantidad))
            };
        }

        /// <summary>
        /// Builds the electrical figures: conduit length by material and by DiametroTuberia, cable
        /// length raw, with waste and by Calibre, panel count, distinct circuits, installed power,
        /// luminaires by name and devices by type.
        /// </summary>
        private ResumenElectricosDto ConstruirResumenElectricos(List<ElementoElectrico> elementos)
        {
            // El porcentaje de desperdicio de cables vive en el perfil regional, nunca en el cálculo.
            var conduits = elementos.Where(e => e.TipoElemento == StringTable.GetString1367()).ToList();
            var cables = elementos.Where(e => e.TipoElemento == StringTable.GetString1368()).ToList();
            var luminarias = elementos.Where(e => e.TipoElemento == StringTable.GetStringSlot2795()).ToList();
            var tableros = elementos.Where(e => e.TipoElemento == StringTable.LazyText8272()).ToList();
            var dispositivos = elementos.Where(EsDispositivoElectrico).ToList();

            // Only cable length gets a waste factor; conduit length is reported without one.
            double desperdicioCables = _profile.Waste.For(StringTable.ElectricalWasteKey());
            double totalCables = cables.Sum(e => e.Longitud);

            // TotalCircuitos counts distinct non-blank Circuito texts over all records except
            // panels, whose Circuito holds a panel name. A circuit shared by wires, luminaires and
            // devices counts once, and the comparison is exact and case-sensitive. Installed power
            // sums Potencia × Cantidad over every record, and only luminaires and devices read a
            // load here.
            return new ResumenElectricosDto
            {
                LongitudTotalConduits = conduits.Sum(e => e.Longitud),
                LongitudPorTipoConduit = conduits.Where(e => !string.IsNullOrEmpty(e.Material))
                    .GroupBy(e => e.Material)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.Longitud)),
                LongitudPorDiametro = conduits.Where(e => !string.IsNullOrEmpty(e.DiametroTuberia))
                    .GroupBy(e => e.DiametroTuberia)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.Longitud)),
                LongitudTotalCables = totalCables,
                LongitudCablesConDesperdicio = totalCables * (1 + desperdicioCables),
                LongitudPorCalibre = cables.Where(e => !string.IsNullOrEmpty(e.Calibre))
                    .GroupBy(e => e.Calibre)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.Longitud)),
                TotalTableros = tableros.Sum(e => e.Cantidad),
                TotalCircuitos = elementos.Where(e => e.TipoElemento != StringTable.LazyText8272()).Select(e => e.Circuito).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Count(),
                PotenciaTotalInstalada = elementos.Sum(e => e.Potencia * e.Cantidad),
                TotalLuminarias = luminarias.Sum(e => e.Cantidad),
                PotenciaTotalLuminarias = luminarias.Sum(e => e.Potencia * e.Cantidad),
                LuminariasPorTipo = luminarias.Where(e => !string.IsNullOrEmpty(e.Nombre))
                    .GroupBy(e => e.Nombre)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.Cantidad)),
                TotalDispositivos = dispositivos.Sum(e => e.Cantidad),
                DispositivosPorTipo = dispositivos.Where(e => !string.IsNullOrEmpty(e.TipoElemento))
                    .GroupBy(e => e.TipoElemento)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.Cantidad))
            };
        }

        // Categorías de dispositivos eléctricos con su tipo y sistema por defecto.
        private static readonly (BuiltInCategory cat, string tipo, string sistema)[] CategoriasDispositivos =
        {
            (BuiltInCategory.OST_ElectricalFixtures, StringTable.FixtureDeviceLabel(), StringTable.DeviceSystemLabel1()),
            (BuiltInCategory.OST_LightingDevices, StringTable.DeviceLabel2(), StringTable.LightingSystemText()),
            (BuiltInCategory.OST_DataDevices, StringTable.DeviceLabel4(), StringTable.GetCachedString1152()),
            (BuiltInCategory.OST_TelephoneDevices, StringTable.DeviceLabel5(), StringTable.DeviceSystemLabel2()),
            (BuiltInCategory.OST_CommunicationDevices, StringTable.DeviceSystemLabel2(), StringTable.DeviceSystemLabel2()),
            (BuiltInCategory.OST_FireAlarmDevices, StringTable.GetString9016(), StringTable.DeviceSystemLabel3()),
            (BuiltInCategory.OST_SecurityDevices, StringTable.DeviceSystemLabel3(), StringTable.DeviceSystemLabel3()),
            (BuiltInCategory.OST_NurseCallDevices, StringTable.GetString9017(), StringTable.DeviceSystemLabel2())
        };

        /// <summary>
        /// Public order used to sort connector systems. It lists every label
        /// ClasificarPipeSystemType can return, so systems read from connectors always sort by
        /// their position here.
        /// </summary>
        public static readonly string[] SistemasEnOrden = { StringTable.SystemLabel1(), StringTable.SystemLabel2(), StringTable.GetString4574(), StringTable.SystemLabel4(), StringTable.SystemLabel5(), StringTable.SystemLabel6(), StringTable.SystemLabel7() };

        #endregion Helpers de Mapeos y Diámetros
    }
}
