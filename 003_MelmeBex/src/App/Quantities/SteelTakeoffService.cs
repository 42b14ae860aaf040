/*
 * Builds per-element steel quantities from the current scope and rolls them into a summary that
 * applies the regional profile. ExtraerElementos runs four extractors in turn: single and system
 * bars, fabric sheets, steel columns and framing, and DirectShapes that carry their quantities as
 * text. Each extractor turns an element into an ElementoAcero through a Procesar method, which
 * falls back step by step through parameters, geometry, density and weight tables. Each item then
 * passes through FiltrarElemento. Items with no usable weight are marked as assumed with the
 * GetString1402 marker, and ObtenerResumen later drops them before summing weight, length, weight
 * per level, steel-to-concrete ratio, waste and splices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Addin.BrickPlacement;
using Annotations;
using App.BrickEdges;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using Diagnostics2;
using Excavation;

namespace App.Quantities
{
    /// <summary>
    /// Implementación del servicio de cálculo de acero de refuerzo.
    /// Incluye barras de refuerzo (Rebar), mallas de refuerzo, perfiles estructurales y DirectShape con datos de cantidad.
    /// </summary>
    public class SteelTakeoffService : IAceroService
    {
        /// <summary>
        /// Used in two fallbacks: a bar system's reinforcement volume and a profile's computed
        /// volume are turned into weight as volume × 7850. For example, 0.02 m³ becomes 157 kg.
        /// </summary>
        private const double DensidadAceroKgM3 = 7850; // kg/m3 (densidad del acero estructural)

        private readonly RevitDocumentService _revitService;
        /// <summary>
        /// The scope is read once here, so every extraction call on this instance collects from the
        /// same scope object.
        /// </summary>
        private readonly ScopeCollector _scope;
        private readonly IRegionProfile _profile;

        /// <param name="profile">
        /// Perfil regional: catálogo de barras, longitud comercial, norma y
        /// merma por defecto. Opcional: si no se inyecta, se usa el perfil activo.
        /// </param>
        public SteelTakeoffService(RevitDocumentService revitService, IRegionProfile profile = null)
        {
            _revitService = revitService;
            _scope = revitService.Scope;
            // The current regional profile is read once, at construction. If
            // RegionProfileContext.Current changes later, this instance keeps the profile it
            // captured, and that profile supplies the bar catalogue, commercial length, standard
            // and default waste used below.
            _profile = profile ?? RegionProfileContext.Current;
        }

        // ================================================================
        // Métodos de extracción por tipo de elemento
        // ================================================================

        /// <summary>
        /// Extrae todo el acero: varillas, mallas, perfiles y DirectShape con datos de cantidad.
        /// </summary>
        public IEnumerable<ElementoAcero> ExtraerElementos(FiltroMetradoDto filtro = null)
        {
            var resultado = new List<ElementoAcero>();

            // Each extractor already catches and logs its own exceptions and returns whatever it
            // gathered. This outer catch therefore only sees errors that escape them, and the list
            // is returned with whatever it holds at that point.
            try
            {
                // The order of these calls sets the order of items in the combined list: bars,
                // then mesh, then profiles, then DirectShapes.
                resultado.AddRange(ExtraerVarillas(filtro));
                resultado.AddRange(ExtraerMallas(filtro));
                resultado.AddRange(ExtraerPerfiles(filtro));
                resultado.AddRange(ExtractDirectShapes(filtro));
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.CachedText8034());
            }

            return resultado;
        }

        /// <summary>
        /// Extrae barras de refuerzo individuales (Rebar + RebarInSystem).
        /// </summary>
        public IEnumerable<ElementoAcero> ExtraerVarillas(FiltroMetradoDto filtro = null)
        {
            var resultado = new List<ElementoAcero>();

            try
            {
                // Barras de refuerzo individuales
                foreach (var el in _scope.GetElementsByCategory(BuiltInCategory.OST_Rebar))
                {
                    // The OST_Rebar category can hold elements that are neither Rebar nor
                    // RebarInSystem. They map to null here and are skipped, so only these two
                    // types are counted.
                    ElementoAcero item = el is Rebar r ? ProcesarBarra(r) :
                                         el is RebarInSystem ris ? ProcesarBarra(ris) : (ElementoAcero)null;
                    if (item != null && FiltrarElemento(item, filtro))
                        resultado.Add(item);
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.CachedText8035());
            }

            return resultado;
        }

        /// <summary>
        /// Extrae mallas de refuerzo estructural como elementos valorizados.
        /// Cada malla representa una cantidad individual con su área y peso calculado.
        /// </summary>
        public IEnumerable<ElementoAcero> ExtraerMallas(FiltroMetradoDto filtro = null)
        {
            var resultado = new List<ElementoAcero>();

            try
            {
                var mallas = _scope.GetElementsByCategory(BuiltInCategory.OST_FabricReinforcement);

                foreach (var el in mallas)
                {
                    // ProcesarMalla always returns an item, even when it finds no weight. Sheets
                    // without weight still reach the filter, marked as assumed.
                    var item = ProcesarMalla(el);

                    if (FiltrarElemento(item, filtro))
                        resultado.Add(item);
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.CachedText8036());
            }

            return resultado;
        }

        /// <summary>
        /// Extrae barras exportadas como DirectShape cuyos datos de cantidad viajan en ApplicationDataId.
        /// </summary>
        public IEnumerable<ElementoAcero> ExtractDirectShapes(FiltroMetradoDto filtro = null)
        {
            var resultado = new List<ElementoAcero>();

            try
            {
                // Exported bars live among the generic models. Only DirectShapes whose
                // ApplicationId matches the StringTable marker are read, and every other generic
                // model is skipped.
                var steelElements = _scope.GetElementsByCategory(BuiltInCategory.OST_GenericModel);

                foreach (var element in steelElements)
                {
                    if (!(element is DirectShape directShape) ||
                        directShape.ApplicationId != StringTable.GetCachedString4187())
                        continue;

                    // ApplicationDataId is a ';'-separated list. The first token must equal the
                    // CachedText8037 marker, and the remaining tokens are key=value pairs.
                    string[] data = (directShape.ApplicationDataId ?? StringTable.DecodedString195()).Split(';');
                    if (data.Length == 0 || data[0] != StringTable.CachedText8037())
                        continue;

                    // A token without exactly one '=' is dropped. A repeated key makes
                    // ToDictionary throw, which lands in the method's catch and ends the scan: the
                    // remaining DirectShapes are skipped and the items already added are returned.
                    var valores = data.Skip(1)
                        .Select(p => p.Split('='))
                        .Where(p => p.Length == 2)
                        .ToDictionary(p => p[0], p => p[1]);

                    // Parses with the invariant culture, so a decimal point is always expected. A
                    // missing key or text that does not parse yields 0, and 0 then acts as "no
                    // data" for length, weight and host id.
                    double LeerNumero(string clave) =>
                        valores.TryGetValue(clave, out var texto) &&
                        double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out var numero)
                            ? numero
                            : 0;

                    // The per-metre weight is derived rather than stored. For example, a length of
                    // 12 and a weight of 9.48 give a PesoUnitario of 0.79, and a length of 0
                    // leaves PesoUnitario at 0.
                    double longitud = LeerNumero(StringTable.GetCachedString6045());
                    double peso = LeerNumero(StringTable.GetCachedString844());
                    string designacion = valores.TryGetValue(StringTable.CachedText8038(), out var desig)
                        ? desig
                        : StringTable.CachedText8039();
                    // The host id is parsed as a double and truncated to long. Only a positive
                    // value triggers a host lookup, which runs in the DirectShape's own document.
                    long hostIdValor = (long)LeerNumero(StringTable.GetString1469());

                    string hostNombre = null;
                    string hostNivel = null;
                    if (hostIdValor > 0)
                    {
                        var elementoHost = ObtenerInformacionHost(ElementIdConverter.ToElementId(hostIdValor), directShape.Document);
                        hostNombre = elementoHost.nombre;
                        hostNivel = elementoHost.nivel;
                    }

                    // The shape's own level wins, and the host's level is used only when
                    // GetLevelName returns null. A shape with a weight gets the same source marker
                    // as a measured bar, and a weightless one gets the GetString1402 marker, which
                    // ObtenerResumen excludes.
                    var item = new ElementoAcero
                    {
                        ElementId = ModelExtensions.ElementIdToLong(directShape.Id),
                        Nombre = directShape.Name ?? StringTable.CachedText8037(),
                        TipoAcero = StringTable.CachedText8040(),
                        Diametro = StringTable.CachedText8041() + designacion,
                        Grado = StringTable.CachedText8042(),
                        Longitud = longitud,
                        LongitudPorBarra = longitud,
                        PesoUnitario = longitud > 0 ? peso / longitud : 0,
                        PesoTotal = peso,
                        Cantidad = 1,
                        ElementoHost = hostNombre,
                        HostElementId = hostIdValor > 0 ? hostIdValor : (long?)null,
                        Nivel = _revitService.GetLevelName(directShape) ?? hostNivel,
                        Vinculo = ObtenerNombreVinculo(directShape),
                        PartidaS10 = PartidasS10.AceroPorHost(hostNombre),
                        FuenteCantidad = peso > 0 ? StringTable.CachedText8043() : StringTable.GetString1402()
                    };

                    if (FiltrarElemento(item, filtro))
                        resultado.Add(item);
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.CachedText8044());
            }

            return resultado;
        }

        /// <summary>
        /// Extrae perfiles estructurales de acero (columnas, vigas, correas) usados como refuerzo.
        /// </summary>
        public IEnumerable<ElementoAcero> ExtraerPerfiles(FiltroMetradoDto filtro = null)
        {
            var resultado = new List<ElementoAcero>();

            try
            {
                // Perfiles de acero estructural: Columnas + Framing estructural
                var perfiles = _scope.GetElementsByCategory(BuiltInCategory.OST_StructuralColumns)
                    .Concat(_scope.GetElementsByCategory(BuiltInCategory.OST_StructuralFraming));

                // Columns and framing are scanned as one sequence. Only family instances whose
                // structural material is steel go on to ProcesarPerfil.
                foreach (var el in perfiles)
                {
                    if (!(el is FamilyInstance fi)) continue;

                    // Solo perfiles de acero (material estructural = steel)
                    if (!EsPerfilAcero(fi)) continue;

                    var item = ProcesarPerfil(fi);

                    if (FiltrarElemento(item, filtro))
                        resultado.Add(item);
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.CachedText8045());
            }

            return resultado;
        }

        /// <summary>
        /// Resumen completo de acero extraido.
        /// </summary>
        public ResumenAceroDto ObtenerResumen(IEnumerable<ElementoAcero> elementos, ResumenConcretoDto resumenConcreto = null, FiltroMetradoDto filtro = null)
        {
            // Assumed items, whose FuenteCantidad is the GetString1402 marker that Suponer and
            // weightless DirectShapes receive, are removed before any total. Their zero weight and
            // any recorded length therefore never reach the summary.
            var items = (elementos ?? Enumerable.Empty<ElementoAcero>())
                .Where(elemento => elemento.FuenteCantidad != StringTable.GetString1402())
                .ToList();

            // PesoModelado and PesoTotal start from the same sum. Items with a null or empty level
            // still count toward the totals but are left out of PesoPorNivel.
            var resumen = new ResumenAceroDto
            {
                PesoModelado = items.Sum(elemento => elemento.PesoTotal),
                PesoTotal = items.Sum(elemento => elemento.PesoTotal),
                LongitudTotal = items.Sum(elemento => elemento.Longitud),
                PesoPorNivel = items
                    .Where(elemento => !string.IsNullOrEmpty(elemento.Nivel))
                    .GroupBy(elemento => elemento.Nivel)
                    .ToDictionary(grupo => grupo.Key, grupo => grupo.Sum(elemento => elemento.PesoTotal))
            };

            double volumenConcreto = resumenConcreto?.VolumenTotal ?? 0;
            // Steel-to-concrete ratio in kg per m³. For example, 5000 kg over 100 m³ of concrete
            // gives 50. With no concrete summary or zero volume, the ratio is 0 rather than a
            // division by zero.
            resumen.RatioKgM3 = volumenConcreto > 0 ? resumen.PesoTotal / volumenConcreto : 0;

            // Desperdicio y longitud comercial salen del perfil regional.
            double factorDesperdicio = WasteResolver.EffectiveWaste(
                filtro?.CalcularDesperdicio ?? true, filtro?.PorcentajeDesperdicio, _profile.Waste.Acero);
            // The waste flag defaults to true when no filter is given. The filter's percentage is
            // passed as an override and the profile's steel waste as the default, and the factor
            // that comes back is stored as a percentage, so 0.05 is shown as 5.
            resumen.PorcentajeDesperdicio = factorDesperdicio * 100;
            resumen.NormaAcero = _profile.Rebar.Norma;
            resumen.LongitudComercialM = _profile.Rebar.LongitudComercialM;
            // Bars are grouped from the filtered items and checked against the profile's bar
            // catalogue and commercial length with the same waste factor. The splice weight of
            // each group is then summed into PesoEmpalmesNoModelados.
            resumen.Barras = ResumenBarras.Calcular(
                ResumenBarras.DeElementos(items), _profile.Rebar, factorDesperdicio);
            resumen.PesoEmpalmesNoModelados = resumen.Barras.Sum(b => b.PesoEmpalmesKg);

            return resumen;
        }

        // ================================================================
        // Procesamiento de elementos individuales
        // ================================================================

        /// <summary>
        /// Procesa una barra de refuerzo (Rebar).
        /// </summary>
        private ElementoAcero ProcesarBarra(Rebar rebar)
        {
            // Diámetro de la barra y peso por metro según el catálogo regional
            double diametroMm = ObtenerDiametroBarraMm(rebar);

            double pesoPorMetro;
            bool catalogado;
            // catalogado reports whether the diameter was found in the regional catalogue. It is
            // passed on to AplicarCantidadYDocumentarEstimacion, which records a different source
            // and a note for a diameter that is not catalogued.
            pesoPorMetro = BarraNominal.PesoPorMetro(diametroMm, _profile.Rebar, out catalogado);

            // Cantidad de barras
            int cantidad = ObtenerValorEntero(rebar,
                BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS);
            // The bar-count parameter is read first. If it is missing or zero, the API's Quantity
            // is used, and the count is never below 1. Reading Quantity is wrapped so that an
            // exception gives 0, which then becomes 1.
            if (cantidad <= 0)
                cantidad = Math.Max(1, SafeInt(() => rebar.Quantity));

            // Longitud
            double longitud = _revitService.GetParameterDouble(rebar,
                BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH, UnitTypeId.Meters);

            // Fallback when total length is absent: the single-bar length times the count. For
            // example, 3.2 m × 10 bars gives 32 m.
            if (longitud <= 0)
                longitud = _revitService.GetParameterDouble(rebar,
                    BuiltInParameter.REBAR_ELEM_LENGTH, UnitTypeId.Meters) * cantidad;

            // Host
            var (hostNombre, hostId, hostNivel) = ObtenerInformacionHost(rebar.GetHostId(), rebar.Document);

            // Nivel del elemento
            string nivelElemento = _revitService.GetLevelName(rebar);

            // PesoTotal is total length times catalogue weight, so 32 m at 0.56 kg/m gives 17.92
            // kg. The bar's own level is used unless it is null or empty, in which case the host's
            // level is used. The host id is stored as returned, so a bar without a host keeps 0
            // rather than null.
            var elemento = new ElementoAcero
            {
                ElementId = ModelExtensions.ElementIdToLong(rebar.Id),
                Nombre = rebar.Name ?? StringTable.GetString1365(),
                TipoAcero = StringTable.GetString1365(),
                Diametro = BarraNominal.Etiqueta(diametroMm, _profile.Rebar),
                DiametroMm = diametroMm,
                Grado = ObtenerGrado(rebar),
                Longitud = longitud,
                LongitudPorBarra = cantidad > 0 ? longitud / cantidad : longitud,
                PesoUnitario = pesoPorMetro,
                PesoTotal = longitud * pesoPorMetro,
                Cantidad = cantidad,
                ElementoHost = hostNombre,
                HostElementId = hostId,
                Nivel = !string.IsNullOrEmpty(nivelElemento) ? nivelElemento : hostNivel,
                Vinculo = ObtenerNombreVinculo(rebar),
                PartidaS10 = PartidasS10.AceroPorHost(hostNombre)
            };

            // Must run after PesoTotal is set, because it may reset the weight to 0 and mark the
            // bar as assumed.
            AplicarCantidadYDocumentarEstimacion(elemento, diametroMm, catalogado);

            return elemento;
        }

        /// <summary>
        /// Procesa una barra de refuerzo en sistema (RebarInSystem).
        /// </summary>
        private ElementoAcero ProcesarBarra(RebarInSystem rebarInSystem)
        {
            double diametroMm = ObtenerDiametroBarraMm(rebarInSystem);
            double pesoPorMetro;
            bool catalogado;
            pesoPorMetro = BarraNominal.PesoPorMetro(diametroMm, _profile.Rebar, out catalogado);

            // Unlike a single bar, there is no Quantity fallback here. A count of 0 gives
            // LongitudPorBarra equal to the whole length and Cantidad 1, and the single-bar length
            // fallback multiplies by at least 1.
            int cantidad = ObtenerValorEntero(rebarInSystem,
                BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS);

            double longitud = _revitService.GetParameterDouble(rebarInSystem,
                BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH, UnitTypeId.Meters);

            if (longitud <= 0)
                longitud = _revitService.GetParameterDouble(rebarInSystem,
                    BuiltInParameter.REBAR_ELEM_LENGTH, UnitTypeId.Meters) * Math.Max(1, cantidad);

            var (hostNombre, hostId, hostNivel) = ObtenerInformacionHost(rebarInSystem.GetHostId(), rebarInSystem.Document);

            // Here the level fallback uses ??, so an empty, non-null level name from the element
            // is kept and the host level is not used.
            var elemento = new ElementoAcero
            {
                ElementId = ModelExtensions.ElementIdToLong(rebarInSystem.Id),
                Nombre = rebarInSystem.Name ?? StringTable.CachedText8046(),
                TipoAcero = StringTable.GetString1365(),
                Diametro = BarraNominal.Etiqueta(diametroMm, _profile.Rebar),
                DiametroMm = diametroMm,
                Grado = ObtenerGrado(rebarInSystem),
                Longitud = longitud,
                LongitudPorBarra = cantidad > 0 ? longitud / cantidad : longitud,
                PesoUnitario = pesoPorMetro,
                PesoTotal = longitud * pesoPorMetro,
                Cantidad = Math.Max(1, cantidad),
                ElementoHost = hostNombre,
                HostElementId = hostId,
                Nivel = _revitService.GetLevelName(rebarInSystem) ?? hostNivel,
                Vinculo = ObtenerNombreVinculo(rebarInSystem),
                PartidaS10 = PartidasS10.AceroPorHost(hostNombre)
            };

            // Runs only when length or catalogue weight gave nothing. The system's reinforcement
            // volume times the steel density supplies the weight instead.
            if (elemento.PesoTotal <= 0)
            {
                double volumenSistema = _revitService.GetParameterDouble(
                    rebarInSystem,
                    BuiltInParameter.REINFORCEMENT_VOLUME,
                    UnitTypeId.CubicMeters);

                if (volumenSistema > 0)
                {
                    elemento.PesoTotal = volumenSistema * DensidadAceroKgM3;
                    elemento.FuenteCantidad = StringTable.GetString2382();
                    elemento.NotaCalidad = StringTable.CachedText8047();
                    // The early return skips AplicarCantidadYDocumentarEstimacion. A volume-based
                    // system is therefore never marked as assumed, even when its length or
                    // diameter is 0.
                    return elemento;
                }
            }

            // Mismo tratamiento que las varillas individuales:
            // sin longitud/diámetro no se declara ninguna cantidad.
            AplicarCantidadYDocumentarEstimacion(elemento, diametroMm, catalogado);

            return elemento;
        }

        /// <summary>
        /// Declara la fuente de la cantidad de una barra; sin longitud o diámetro
        /// el peso queda en cero y la barra se marca como supuesta.
        /// </summary>
        private static void AplicarCantidadYDocumentarEstimacion(ElementoAcero elemento, double diametroMm, bool catalogado)
        {
            // Without a positive length and diameter, no weight is declared. Setting PesoTotal to
            // 0 and handing Suponer the GetString1402 marker keeps the item out of
            // ObtenerResumen's totals.
            if (elemento.Longitud <= 0 || diametroMm <= 0)
            {
                elemento.PesoTotal = 0;
                elemento.Suponer(StringTable.GetString1402(), StringTable.CachedText8048());
                return;
            }

            // The default source is the measured marker. A diameter the catalogue lacks replaces
            // it with the GetString2382 marker and a note formatted with the diameter in
            // millimetres.
            elemento.FuenteCantidad = StringTable.CachedText8043();
            if (!catalogado)
            {
                elemento.FuenteCantidad = StringTable.GetString2382();
                elemento.NotaCalidad = string.Format(StringTable.CachedText8049(), diametroMm);
            }
        }

        /// <summary>
        /// Procesa una malla de refuerzo estructural como elemento valorizado.
        /// Usa la masa de la malla o, en su defecto, área × peso por m²
        /// (parámetro de la malla o tabla de pesos por tipo).
        /// </summary>
        private ElementoAcero ProcesarMalla(Element elemento)
        {
            // Masa de la malla
            double pesoTotal = ObtenerValorConUnidad(elemento,
                BuiltInParameter.FABRIC_SHEET_MASS);

            // Área de la malla
            double area = _revitService.GetParameterDouble(elemento,
                BuiltInParameter.HOST_AREA_COMPUTED, UnitTypeId.SquareMeters);

            // Peso por kg/m² de la malla
            double pesoPorM2 = ObtenerMasaPorArea(elemento);
            // There are three ways to get the weight, and each sets its own source: the sheet-mass
            // parameter (keeps this marker), area × kg/m² from the sheet (GetString2767), or area
            // × the weight-table entry for the type (GetString4724).
            string fuente = StringTable.CachedText8043();
            string nota = null;

            // Used only when the mass parameter gave nothing. For example, 15 m² at 3 kg/m² gives
            // 45 kg.
            if (pesoTotal <= 0 && area > 0 && pesoPorM2 > 0)
            {
                pesoTotal = area * pesoPorM2;
                fuente = StringTable.GetString2767();
            }
            // Si no se encuentra el peso, resolverlo por el tipo de malla
            // contra la tabla de pesos y derivarlo del área
            else if (pesoTotal <= 0 && area > 0)
            {
                // The weight table is searched by the type's name and family name. A type that is
                // missing or not an ElementType falls back to the StringTable default text.
                Element tipo = elemento.Document.GetElement(elemento.GetTypeId());
                string nombreTipo = tipo?.Name ?? StringTable.DecodedString195();
                double? pesoCatalogo = MeshWeightTable.Resolve(nombreTipo, (tipo as ElementType)?.FamilyName ?? StringTable.DecodedString195());

                // A table hit replaces pesoPorM2 and writes a note with the weight per m² and the
                // type name. A miss leaves the weight at 0.
                if (pesoCatalogo.HasValue && pesoCatalogo.Value > 0)
                {
                    pesoPorM2 = pesoCatalogo.Value;
                    pesoTotal = area * pesoPorM2;
                    fuente = StringTable.GetString4724();
                    nota = string.Format(StringTable.CachedText8050(), pesoPorM2, tipo?.Name);
                }
            }

            // The sheet's name also fills Diametro, so a diameter filter compares against mesh
            // names. PesoUnitario is recomputed as weight over area when both are positive, and
            // otherwise falls back to pesoPorM2, which may be 0.
            var elementoAcero = new ElementoAcero
            {
                ElementId = ModelExtensions.ElementIdToLong(elemento.Id),
                Nombre = elemento.Name ?? StringTable.GetString1366(),
                TipoAcero = StringTable.GetString1366(),
                Diametro = elemento.Name ?? StringTable.GetString1366(),
                Grado = ObtenerGrado(elemento),
                Area = area,
                PesoUnitario = (area > 0 && pesoTotal > 0) ? (pesoTotal / area) : pesoPorM2,
                PesoTotal = pesoTotal,
                Cantidad = 1,
                Nivel = _revitService.GetLevelName(elemento),
                Vinculo = ObtenerNombreVinculo(elemento),
                PartidaS10 = StringTable.CachedText8051(),
                FuenteCantidad = fuente,
                NotaCalidad = nota
            };

            // A sheet left without weight after every fallback is marked assumed and later
            // excluded from the summary.
            if (pesoTotal <= 0)
                elementoAcero.Suponer(StringTable.GetString1402(), StringTable.CachedText8052());

            return elementoAcero;
        }

        /// <summary>
        /// Procesa un perfil estructural de acero.
        /// </summary>
        private ElementoAcero ProcesarPerfil(FamilyInstance fi)
        {
            // Longitud del perfil (longitud de la curva)
            double longitud = _revitService.GetParameterDouble(fi,
                BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH, UnitTypeId.Meters);

            // Length is tried in three steps: the cut length, then the location curve converted
            // from internal units, then the instance length parameter. A point-based element
            // without these parameters stays at 0.
            if (longitud <= 0)
            {
                LocationCurve lc = fi.Location as LocationCurve;
                if (lc?.Curve != null)
                    longitud = UnitUtils.ConvertFromInternalUnits(lc.Curve.Length, UnitTypeId.Meters);
            }

            if (longitud <= 0)
                longitud = _revitService.GetParameterDouble(fi,
                    BuiltInParameter.INSTANCE_LENGTH_PARAM, UnitTypeId.Meters);

            // Tipo de símbolo (perfil)
            FamilySymbol symbol = fi.Symbol;

            // Peso del material estructural; cada camino declara su fuente.
            double pesoTotal = 0;
            // The mass-per-length lookup runs before length is checked. When it finds a value but
            // length is 0, the volume path below is still tried.
            double pesoUnitario = GetMassPerLengthAny(symbol);
            string fuente = StringTable.GetString2767();

            // For example, 26.6 kg/m × 6 m gives 159.6 kg, recorded with the GetString2767 source.
            if (pesoUnitario > 0 && longitud > 0)
            {
                pesoTotal = pesoUnitario * longitud;
            }
            else
            {
                double volumen = _revitService.GetParameterDouble(fi,
                    BuiltInParameter.HOST_VOLUME_COMPUTED, UnitTypeId.CubicMeters);

                if (volumen > 0)
                {
                    // Volume times steel density. The unit weight is derived back from it when
                    // length is known, so 0.02 m³ gives 157 kg and, over 6 m, 26.17 kg/m.
                    pesoTotal = volumen * DensidadAceroKgM3;
                    pesoUnitario = longitud > 0 ? (pesoTotal / longitud) : 0;
                    fuente = StringTable.GetString2382();
                }
                else
                {
                    string nombreTipo = symbol?.Name ?? StringTable.DecodedString195();
                    double? pesoCatalogo = ProfileWeightTable.Resolve(nombreTipo, symbol?.FamilyName ?? StringTable.DecodedString195());

                    // The profile weight table is used only when there is a length to multiply by.
                    // Otherwise pesoTotal stays 0, and pesoUnitario keeps whatever the
                    // mass-per-length lookup returned.
                    if (pesoCatalogo.HasValue && longitud > 0)
                    {
                        pesoUnitario = pesoCatalogo.Value;
                        pesoTotal = pesoUnitario * longitud;
                        fuente = StringTable.GetString4724();
                    }
                }
            }

            // The type name fills Diametro, so a diameter filter on profiles compares against
            // section names. TipoAcero comes from ClasificarTipoPerfil, so a type filter compares
            // against its labels.
            var elemento = new ElementoAcero
            {
                ElementId = ModelExtensions.ElementIdToLong(fi.Id),
                Nombre = fi.Name ?? StringTable.CachedText8053(),
                TipoAcero = ClasificarTipoPerfil(symbol),
                Diametro = symbol?.Name ?? StringTable.DecodedString195(),
                Grado = ObtenerGrado(fi),
                Longitud = longitud,
                PesoUnitario = pesoUnitario,
                PesoTotal = pesoTotal,
                Cantidad = 1,
                Nivel = _revitService.GetLevelName(fi),
                Vinculo = ObtenerNombreVinculo(fi),
                PartidaS10 = StringTable.CachedText8054(),
                FuenteCantidad = fuente
            };

            // The note is built from the section name placed between two StringTable texts. A null
            // symbol adds nothing between them.
            if (pesoTotal <= 0)
                elemento.Suponer(StringTable.GetString1402(), StringTable.CachedText8055() + symbol?.Name + StringTable.CachedText8056());

            return elemento;
        }

        // ================================================================
        // Helpers de extracción Revit
        // ================================================================

        /// <summary>
        /// Obtiene el diámetro nominal del tipo de barra y lo devuelve en milímetros.
        /// </summary>
        private static double ObtenerDiametroBarraMm(Element el)
        {
            try
            {
                // Only a RebarBarType gives a diameter, converted from internal units to
                // millimetres. Any other type, or an exception (which is logged), returns 0, and a
                // diameter of 0 makes AplicarCantidadYDocumentarEstimacion zero the bar's weight.
                RebarBarType t = el.Document.GetElement(el.GetTypeId()) as RebarBarType;
                if (t != null)
                    return UnitUtils.ConvertFromInternalUnits(ModelExtensions.GetBarNominalDiameter(t), UnitTypeId.Millimeters);
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.CachedText8057(), ex); }
            return 0;
        }

        /// <summary>
        /// Returns the linked document's title when the element comes from a link, and null for
        /// elements of the open document.
        /// </summary>
        private string ObtenerNombreVinculo(Element el)
        {
            Document doc = el.Document;
            return doc.IsLinked ? doc.Title : null;
        }

        /// <summary>
        /// The host is looked up in the element's own document, so hosts inside links resolve
        /// there. The result is a structural role label, the raw id as a long, and the host's level
        /// name.
        /// </summary>
        private (string nombre, long id, string nivel) ObtenerInformacionHost(ElementId hostId, Document docOrigen)
        {
            try
            {
                // A null or invalid host id gives an empty result with id 0.
                if (hostId == null || hostId == ElementId.InvalidElementId) return (null, 0, null);

                Element host = docOrigen.GetElement(hostId);
                // A host id that does not resolve in the document is still reported, but without a
                // role or level.
                if (host == null) return (null, ModelExtensions.ElementIdToLong(hostId), null);

                // The role label, not the host's name, is what becomes ElementoHost and is passed
                // to PartidasS10.AceroPorHost.
                string rol = CategorizarHost(host);
                string nivel = _revitService.GetLevelName(host);

                return (rol, ModelExtensions.ElementIdToLong(hostId), nivel);
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.CachedText8058(), ex); }
            return (null, 0, null);
        }

        /// <summary>
        /// Categoriza el elemento host en un rol estructural descriptivo.
        /// </summary>
        private static string CategorizarHost(Element host)
        {
            if (host?.Category == null) return null;
            var cat = CategoryExtensions.GetBuiltInCategory(host.Category);
            // Six structural categories map to fixed StringTable labels. Any other category
            // returns its own display name.
            switch (cat)
            {
                case BuiltInCategory.OST_StructuralFraming: return StringTable.GetString1249();
                case BuiltInCategory.OST_StructuralColumns: return StringTable.GetString1250();
                case BuiltInCategory.OST_Floors: return StringTable.DecodedString260();
                case BuiltInCategory.OST_Walls: return StringTable.GetString1387();
                case BuiltInCategory.OST_StructuralFoundation: return StringTable.GetCachedString847();
                case BuiltInCategory.OST_Stairs: return StringTable.GetString1388();
                default: return host.Category.Name;
            }
        }

        /// <summary>
        /// Verifica si un FamilyInstance es un perfil de acero.
        /// </summary>
        private static bool EsPerfilAcero(FamilyInstance fi)
        {
            try
            {
                // Verificar si el material estructural es steel
                var structMat = fi.StructuralMaterialType;
                return structMat == StructuralMaterialType.Steel;
            }
            catch
            {
                // Reading the structural material can throw. The instance is then treated as not
                // steel and left out of the profiles.
                return false;
            }
        }

        /// <summary>
        /// Clasifica el tipo de acero según el tipo de símbolo o familia.
        /// </summary>
        private static string ClasificarTipoPerfil(FamilySymbol symbol)
        {
            // Family name and type name are joined with a separator and upper-cased. A null symbol
            // leaves only the separator, which matches none of the checks below.
            string texto = (symbol?.FamilyName + StringTable.DecodedString199() + symbol?.Name).ToUpperInvariant();

            if (texto.Contains(StringTable.CachedText8059()) || texto.Contains(StringTable.CachedText8060()))
                return StringTable.CachedText8061();
            if (texto.Contains(StringTable.CachedText8062()) || texto.Contains(StringTable.CachedText8063()) || texto.Contains(StringTable.CachedText8064()))
                return StringTable.CachedText8065();
            if (texto.Contains(StringTable.CachedText8066()) || texto.Contains(StringTable.CachedText8067()) || texto.Contains(StringTable.CachedText8068()))
                return StringTable.CachedText8069();
            if (texto.Contains(StringTable.CachedText8070()) || texto.Contains(StringTable.CachedText8071()))
                return StringTable.CachedText8072();
            if (texto.Contains(StringTable.CachedText8073()))
                return StringTable.CachedText8074();

            // Plain substring checks run first, then regular expressions, and the first match
            // wins. Moving a check changes how names that satisfy several patterns are classified.
            if (System.Text.RegularExpressions.Regex.IsMatch(texto, StringTable.CachedText8075()))
                return StringTable.CachedText8072();

            if (System.Text.RegularExpressions.Regex.IsMatch(texto, StringTable.CachedText8076()))
                return StringTable.CachedText8077();

            if (System.Text.RegularExpressions.Regex.IsMatch(texto, StringTable.CachedText8078()))
                return StringTable.CachedText8079();

            if (System.Text.RegularExpressions.Regex.IsMatch(texto, StringTable.CachedText8080()))
                return StringTable.CachedText8061();

            if (System.Text.RegularExpressions.Regex.IsMatch(texto, StringTable.CachedText8081()))
                return StringTable.CachedText8065();

            if (System.Text.RegularExpressions.Regex.IsMatch(texto, StringTable.CachedText8082()))
                return StringTable.CachedText8083();

            if (System.Text.RegularExpressions.Regex.IsMatch(texto, StringTable.CachedText8084()))
                return StringTable.CachedText8085();

            // The default label is the same text used as a profile's fallback name.
            return StringTable.CachedText8053();
        }

        /// <summary>
        /// Verifica si el elemento pasa los filtros del usuario.
        /// </summary>
        private static bool FiltrarElemento(ElementoAcero item, FiltroMetradoDto filtro)
        {
            // A null filter accepts everything. Within a filter, a null or empty list and a null
            // or empty string each disable their own check.
            if (filtro == null) return true;

            // An item with no level is compared as an empty string, so it passes only if the level
            // list contains an empty entry.
            if (filtro.Niveles?.Any() == true &&
                !filtro.Niveles.Contains(item.Nivel ?? string.Empty))
                return false;

            if (filtro.TiposElemento?.Any() == true &&
                !filtro.TiposElemento.Contains(item.TipoAcero))
                return false;

            // Diameter and grade use exact, case-sensitive string equality. A bar's diameter is
            // the BarraNominal label, so the filter must use the same label text.
            if (!string.IsNullOrEmpty(filtro.DiametroAcero) &&
                item.Diametro != filtro.DiametroAcero)
                return false;

            if (!string.IsNullOrEmpty(filtro.GradoAcero) &&
                item.Grado != filtro.GradoAcero)
                return false;

            return true;
        }

        private static double ObtenerValorConUnidad(Element el, BuiltInParameter param)
        {
            try
            {
                Parameter p = el.get_Parameter(param);
                // Only parameters stored as doubles are read, and the value is always converted to
                // kilograms. Any other storage type, a missing value or an exception gives 0.
                if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                    return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Kilograms);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Obtiene el peso por m² de la malla desde la instancia o, en su defecto, desde su tipo.
        /// </summary>
        private static double ObtenerMasaPorArea(Element el)
        {
            try
            {
                Element tipo = el.Document.GetElement(el.GetTypeId());
                // The type is consulted only when the instance has no such parameter at all. An
                // instance parameter that exists but has no value gives 0 without trying the type.
                Parameter p = el.get_Parameter(BuiltInParameter.FABRIC_SHEET_MASSUNIT)
                    ?? tipo?.get_Parameter(BuiltInParameter.FABRIC_SHEET_MASSUNIT);
                if (p == null || !p.HasValue || p.StorageType != StorageType.Double)
                    return 0;
                return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.KilogramsPerSquareMeter);
            }
            catch
            {
                return 0;
            }
        }

        private static double GetMassPerLengthAny(FamilySymbol symbol)
        {
            if (symbol == null) return 0;
            // The names are tried in order on the type, and the first usable value wins.
            string[] paramNames = {
                StringTable.CachedText8086(), StringTable.CachedText8087(),
                StringTable.GetString2402(), StringTable.CachedText8088(),
                StringTable.CachedText8089(), StringTable.CachedText8090(),
                StringTable.CachedText8091(), StringTable.CachedText8092()
            };

            foreach (string pName in paramNames)
            {
                try
                {
                    Parameter px = symbol.LookupParameter(pName);
                    if (px != null && px.HasValue && px.StorageType == StorageType.Double)
                    {
                        double rawValue = px.AsDouble();
                        // If the unit conversion throws, the error is logged and the unconverted
                        // internal value goes on to the range check.
                        try { rawValue = UnitUtils.ConvertFromInternalUnits(rawValue, UnitTypeId.KilogramsPerMeter); }
                        catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.CachedText8093(), ex); }

                        // Only values strictly between 0.5 and 5000 are accepted. Values outside
                        // that range are ignored, and the next name is tried.
                        if (rawValue > 0.5 && rawValue < 5000)
                            return rawValue;
                    }
                }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.CachedText8093(), ex); }
            }

            return 0;
        }

        /// <summary>
        /// Reads integer-stored parameters only. A missing value, another storage type or an
        /// exception gives 0, which callers treat as "no count".
        /// </summary>
        private static int ObtenerValorEntero(Element el, BuiltInParameter param)
        {
            try
            {
                Parameter p = el.get_Parameter(param);
                return (p != null && p.HasValue && p.StorageType == StorageType.Integer)
                    ? p.AsInteger() : 0;
            }
            catch { return 0; }
        }

        private static int SafeInt(Func<int> getter)
        {
            // Turns any exception from the getter into 0, so the caller's Math.Max(1, …) still
            // yields a count.
            try { return getter(); } catch { return 0; }
        }

        /// <summary>
        /// Obtiene el grado/resistencia del acero desde el tipo o la instancia;
        /// como último recurso, desde el tipo de barra y su material.
        /// </summary>
        private string ObtenerGrado(Element el)
        {
            try
            {
                Element symbol = el.Document.GetElement(el.GetTypeId());
                string[] paramNames =
                {
                    StringTable.CachedText8094(), StringTable.CachedText8095(),
                    StringTable.CachedText8096(), StringTable.CachedText8097(),
                    StringTable.CachedText8098()
                };

                foreach (string pName in paramNames)
                {
                    // For each name, a parameter on the type shadows one on the instance, even
                    // when the type's parameter is empty. The instance is read only when the type
                    // has no parameter by that name.
                    Parameter p = symbol?.LookupParameter(pName) ?? el.LookupParameter(pName);
                    // The formatted value is preferred, and the raw string is the fallback. The
                    // first non-blank value, trimmed, is the grade.
                    string val = p?.AsValueString() ?? p?.AsString();
                    if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
                }

                // Último recurso: propiedades del tipo de barra y de su material.
                if (symbol is RebarBarType rebarType)
                {
                    // For bar types only, two more named parameters are tried before the material
                    // name.
                    string bendingStrength = rebarType.LookupParameter(StringTable.CachedText8099())?.AsValueString()
                        ?? rebarType.LookupParameter(StringTable.CachedText8100())?.AsValueString();
                    if (!string.IsNullOrWhiteSpace(bendingStrength)) return bendingStrength.Trim();

                    // The bar type's material is resolved through its material id, and the
                    // material's non-blank name becomes the grade.
                    ElementId materialId = rebarType.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId();
                    if (materialId != null && rebarType.Document.GetElement(materialId) is Material material
                        && !string.IsNullOrWhiteSpace(material.Name))
                        return material.Name;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(
                    StringTable.DecodedString266(),
                    StringTable.CachedText8101(),
                    ex);
            }

            // When nothing is found, or an exception is logged, every element gets this same
            // fallback text. A grade filter therefore groups all ungraded elements together.
            return StringTable.GetString564();
        }
    }
}
