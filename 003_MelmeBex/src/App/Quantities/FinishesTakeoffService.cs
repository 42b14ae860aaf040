/*
 * Gathers one finish record per wall, floor, ceiling or generic model element in the scope and
 * turns those records into plastering, painting and floor takeoff rows plus a summary. LeerCapas
 * walks the four categories and builds each record through RelevarElemento. It keeps the list for
 * 1.5 seconds in _capas and _capasLeidasUtc, so back-to-back extractions share one model read.
 * Each Extraer method filters the shared records by FinishKind, maps them into its row type with
 * profile waste, coverage and budget labels, and then applies the level filter. Extraction
 * failures are logged and return empty lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using App.Resources;
using Annotations;
using Excavation;
using Addin.BrickPlacement;
using Diagnostics2;

namespace App.Quantities {

/// <summary>
/// Extractor de acabados: tarrajeo, pintura y pisos a partir de las capas de material
/// de muros, pisos, cielos rasos y modelos genéricos.
/// </summary>
public class FinishesTakeoffService : IAcabadosService
{
    private readonly RevitDocumentService _revitService;
    private readonly ScopeCollector _scope;
    private readonly IRegionProfile _profile;

    // Capas relevadas (se reutilizan durante un intervalo breve).
    private List<ElementFinishRecord>? _capas;
    /// <summary>
    /// UTC time of the last full read; LeerCapas compares it with the current time to decide
    /// whether _capas is still fresh.
    /// </summary>
    private DateTime _capasLeidasUtc;

    /// <summary>
    /// The profile is resolved once here, so a later change to RegionProfileContext.Current does
    /// not affect an existing instance.
    /// </summary>
    public FinishesTakeoffService(RevitDocumentService revitService, IRegionProfile? profile = null)
    {
        _revitService = revitService ?? throw new ArgumentNullException(StringTable.CachedText8009());
        _scope = revitService.Scope;
        _profile = profile ?? RegionProfileContext.Current;
    }

    /// <summary>
    /// Counts the shared records by origin, one per record. Records whose Origen equals the
    /// string-table value go to DeAcabadosAu and all others go to DeAcabados, including those that
    /// fell back to the default origin.
    /// </summary>
    public OrigenAcabadosDto ObtenerOrigen()
    {
        var origen = new OrigenAcabadosDto();
        foreach (var capa in LeerCapas())
        {
            if (capa.Origen == StringTable.GetString1236())
                origen.DeAcabadosAu++;
            else
                origen.DeAcabados++;
        }
        return origen;
    }

    /// <summary>
    /// Returns the cached list if it was read less than 1.5 seconds ago; otherwise it rescans the
    /// scope and replaces the cache. Callers get the same list instance, so they must not modify
    /// it.
    /// </summary>
    private List<ElementFinishRecord> LeerCapas()
    {
        if (_capas != null && (DateTime.UtcNow - _capasLeidasUtc).TotalSeconds < 1.5)
            return _capas;

        var capas = new List<ElementFinishRecord>();
        var categorias = new[]
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_GenericModel
        };

        foreach (var categoria in categorias)
        {
            foreach (Element elemento in _scope.GetElementsByCategory(categoria))
            {
                // Elements without a finish are skipped before any measuring, so they never appear
                // in any takeoff.
                if (!ElementFinishes.HasFinish(elemento))
                    continue;

                // If one element fails while it is being measured, the error is logged and only
                // that element is dropped; the rest of the read continues.
                try { capas.Add(RelevarElemento(elemento)); }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.CachedText8010(), ex);
                }
            }
        }

        AppLogger.LogInfo(string.Format(StringTable.CachedText8011(), capas.Count, capas.Sum(c => c.AreaM2)));
        // The cache and its timestamp are set only after the full scan finishes, so a partial read
        // is never cached.
        _capas = capas;
        _capasLeidasUtc = DateTime.UtcNow;
        return capas;
    }

    /// <summary>
    /// Builds a single record. It picks the representative layer and material, measures area,
    /// thickness, volume, length, height and perimeter with the fallbacks described below, and
    /// resolves the finish kind and type from the material class.
    /// </summary>
    private ElementFinishRecord RelevarElemento(Element elemento)
    {
        Element tipo = elemento.Document.GetElement(elemento.GetTypeId());
        List<MaterialLayer> capas = MaterialVolumes.MaterialLayers(elemento.Document, tipo as HostObjAttributes);

        // Prefers the thickest layer that has a non-default material class and otherwise takes the
        // thickest layer of any class. With no layers at all, capa stays null and the fallbacks
        // below apply.
        MaterialLayer? capa = capas
            .Where(c => c.Clase != default(ClaseMaterial))
            .OrderByDescending(c => c.EspesorM)
            .FirstOrDefault()
            ?? capas.OrderByDescending(c => c.EspesorM).FirstOrDefault();

        string? materialCapa = capa?.Material;
        // An empty or missing layer material falls back to the element's first material, and then
        // to the default string.
        string material = string.IsNullOrEmpty(materialCapa)
            ? MaterialVolumes.FirstMaterialOfClass(elemento, null)?.Item1 ?? StringTable.DecodedString195()
            : materialCapa!;

        // Without a chosen layer, the class is derived from the material name alone.
        ClaseMaterial clase = capa?.Clase ?? ClasificadorMaterial.Clasificar(null, material);

        double area = _revitService.GetParameterDouble(elemento, BuiltInParameter.HOST_AREA_COMPUTED, UnitTypeId.SquareMeters);

        // Thickness is the sum of all layers, not just the chosen one. A wall whose layers give
        // zero or less falls back to its width, converted to metres.
        double espesor = capas.Sum(c => c.EspesorM);
        if (espesor <= 0 && elemento is Wall muro)
            espesor = UnitUtils.ConvertFromInternalUnits(muro.Width, UnitTypeId.Meters);

        // If the computed volume parameter gives zero or less, volume is derived as area ×
        // thickness, for example 12 m² × 0.02 m = 0.24 m³.
        double volumen = _revitService.GetParameterDouble(elemento, BuiltInParameter.HOST_VOLUME_COMPUTED, UnitTypeId.CubicMeters);
        if (volumen <= 0)
            volumen = area * espesor;

        double largo = 0;
        double alto = 0;
        double perimetro;

        // For DirectShape elements the host parameters are replaced: area is length × bounding-box
        // height, and thickness is volume / area. For example, 4 m × 2.5 m = 10 m², and 0.15 m³ /
        // 10 m² = 0.015 m. A missing length parameter or bounding box gives 0, which makes
        // thickness 0 instead of a division by zero.
        if (elemento is DirectShape)
        {
            Parameter? parametroLargo = elemento.LookupParameter(StringTable.LookupString6296());
            largo = parametroLargo != null && parametroLargo.HasValue
                ? UnitUtils.ConvertFromInternalUnits(parametroLargo.AsDouble(), UnitTypeId.Meters)
                : 0;

            BoundingBoxXYZ? caja = elemento.get_BoundingBox(null);
            alto = caja == null
                ? 0
                : UnitUtils.ConvertFromInternalUnits(caja.Max.Z - caja.Min.Z, UnitTypeId.Meters);

            area = largo * alto;
            volumen = MaterialVolumes.ElementVolumeM3(elemento);
            espesor = area > 1e-9 ? volumen / area : 0;
            perimetro = largo;
        }
        else if (elemento is Wall && elemento.Location is LocationCurve ubicacion && ubicacion.Curve != null)
        {
            // Wall length comes from the location curve in metres, and the perimeter reported for
            // walls is that same length.
            largo = UnitUtils.ConvertFromInternalUnits(ubicacion.Curve.Length, UnitTypeId.Meters);
            alto = _revitService.GetParameterDouble(elemento, BuiltInParameter.WALL_USER_HEIGHT_PARAM, UnitTypeId.Meters);
            // If no user height is set, height is derived from area / length, for example 12 m² /
            // 4 m = 3 m. A zero length leaves height at 0.
            if (alto <= 0 && largo > 0)
                alto = area / largo;
            perimetro = largo;
        }
        else
        {
            // Other hosts, such as floors and ceilings, keep length and height at 0 and use only
            // the computed perimeter parameter.
            perimetro = _revitService.GetParameterDouble(elemento, BuiltInParameter.HOST_PERIMETER_COMPUTED, UnitTypeId.Meters);
        }

        // The finish kind (Rubro) decides which of the three extractions will take this record.
        var (rubro, tipoAcabado) = ElementFinishes.ResolveFinish(elemento, clase);

        return new ElementFinishRecord
        {
            Elemento = elemento,
            Rubro = rubro,
            Tipo = tipoAcabado,
            Superficie = ElementFinishes.GetFinishCategory(elemento),
            Material = material,
            Clase = clase,
            NombreTipo = ElementFinishes.GetTypeName(elemento),
            AreaM2 = area,
            EspesorM = espesor,
            VolumenM3 = volumen,
            LargoM = largo,
            AltoM = alto,
            PerimetroM = perimetro,
            Ambiente = ElementFinishes.GetFinishDetail(elemento),
            Nivel = ElementFinishes.GetFinishLabel(elemento) ?? _revitService.GetLevelName(elemento),
            Origen = ElementFinishes.FindFinishSource(elemento) ?? StringTable.DecodedString195(),
            Vinculo = elemento.Document.IsLinked ? elemento.Document.Title : null
        };
    }

    // ══════════════════════════════════════════════════════════════════════════
    // SECCIÓN A — TARRAJEO
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Extrae el tarrajeo de las capas relevadas, aplicando el filtro de niveles.
    /// </summary>
    public IEnumerable<ElementoTarrajeo> ExtraerTarrajeo(FiltroMetradoDto? filtro = null)
    {
        // Clears the cache so every plastering extraction reads the model fresh. When
        // ObtenerResumen then calls the paint and floor extractions within 1.5 seconds, they reuse
        // this same read.
        _capas = null;

        try
        {
            return LeerCapas()
                .Where(e => e.Rubro == FinishKind.Tarrajeo)
                .Select(e =>
                {
                    // EspesorCm converts metres to centimetres. VolumenMortero adds the regional
                    // plaster waste, so 0.3 m³ with a waste of 0.10 gives 0.33 m³. The budget item
                    // depends first on the finish type, then on whether the element is a ceiling,
                    // and then on the surface.
                    ElementoTarrajeo tarajeo = new()
                    {
                        ElementId = e.ElementId,
                        Nombre = e.Tipo + StringTable.GetStringSlot2784() + e.Superficie.ToLowerInvariant() + StringTable.GetString1370() + e.NombreTipo,
                        TipoTarrajeo = e.Tipo,
                        TipoRevit = e.NombreTipo,
                        Superficie = e.Superficie,
                        Material = e.Material,
                        Ambiente = e.Ambiente,
                        Origen = e.Origen,
                        Area = e.AreaM2,
                        Largo = e.LargoM,
                        Alto = e.AltoM,
                        Perimetro = e.PerimetroM,
                        Volumen = e.VolumenM3,
                        // S03: espesor de la capa clasificada (cm)
                        EspesorCm = e.EspesorM * 100.0,
                        // S03: volumen de mortero con su desperdicio regional
                        VolumenMortero = e.VolumenM3 * (1.0 + _profile.Waste.Tarrajeo),
                        Nivel = e.Nivel,
                        Vinculo = e.Vinculo,
                        ElementoBaseId = e.ElementId,
                        PartidaS10 = e.Tipo == StringTable.GetString1274()
                            ? StringTable.GetCachedText9398()
                            : e.Tipo == StringTable.GetString1254()
                                ? (e.Elemento is Ceiling ? StringTable.GetCachedText9399() : StringTable.GetStringSlot3091())
                                : e.Superficie == StringTable.GetString1248()
                                    ? StringTable.GetStringSlot3091()
                                    : e.Superficie == StringTable.GetString1249()
                                        ? StringTable.GetCachedText9400()
                                        : e.Superficie == StringTable.GetString1250()
                                            ? StringTable.GetCachedText9401()
                                            : StringTable.GetStringSlot3086(),
                        FuenteCantidad = e.Fuente,
                        NotaCalidad = e.Nota
                    };
                    return tarajeo;
                })
                .Where(t => CumpleFiltroNiveles(t, filtro))
                .ToList();
        }
        catch (Exception ex)
        {
            AppLogger.LogException(ex, StringTable.CachedText8012());
            return new List<ElementoTarrajeo>();
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    // SECCIÓN B — PINTURA
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Extrae la pintura de las capas relevadas y calcula los galones según el rendimiento regional.
    /// </summary>
    public IEnumerable<ElementoPintura> ExtraerPintura(FiltroMetradoDto? filtro = null)
    {
        // Uses the filter's number of coats when given and 2 coats otherwise.
        int manos = filtro?.NumeroManos ?? 2;

        try
        {
            return LeerCapas()
                .Where(e => e.Rubro == FinishKind.Pintura)
                .Select(e =>
                {
                    // Coverage is looked up with only the first space-separated word of the
                    // material name, and 40.0 is passed as the second argument.
                    double rendimientoDefault = _profile.Finishes.PaintCoverageM2PerGallon(
                        e.Material.Split(' ')[0], // Tomar la primera palabra del material
                        40.0);

                    // Gallons = area × coats / coverage × (1 + paint waste). For example, 50 m² ×
                    // 2 / 40 = 2.5, and with a waste of 0.05 that gives 2.625 gallons. A coverage
                    // of zero or less gives 0 gallons instead of a division error.
                    ElementoPintura pintura = new()
                    {
                        ElementId = e.ElementId,
                        Nombre = e.Tipo + StringTable.GetStringSlot2784() + e.Superficie.ToLowerInvariant() + StringTable.GetString1370() + e.NombreTipo,
                        TipoPintura = e.Tipo == StringTable.GetString1265()
                            ? StringTable.GetString1265()
                            : ClasificarTipoPintura(e.Material + StringTable.DecodedString199() + e.NombreTipo),
                        TipoRevit = e.NombreTipo,
                        Color = e.Material,
                        Superficie = e.Superficie,
                        Ambiente = e.Ambiente,
                        Origen = e.Origen,
                        Area = e.AreaM2,
                        Largo = e.LargoM,
                        Alto = e.AltoM,
                        Perimetro = e.PerimetroM,
                        Volumen = e.VolumenM3,
                        EspesorCm = e.EspesorM * 100.0,
                        NumeroManos = manos,
                        RendimientoM2Galon = rendimientoDefault,
                        CantidadGalones = rendimientoDefault > 0
                            ? e.AreaM2 * manos / rendimientoDefault * (1.0 + _profile.Waste.Pintura)
                            : 0,
                        Nivel = e.Nivel,
                        Vinculo = e.Vinculo,
                        PartidaS10 = e.Tipo == StringTable.GetString1265()
                            ? StringTable.GetCachedText9404()
                            : e.Superficie == StringTable.GetString1248()
                                ? StringTable.GetCachedText9403()
                                : StringTable.GetCachedText9402(),
                        FuenteCantidad = e.Fuente,
                        NotaCalidad = e.Nota
                    };
                    return pintura;
                })
                .Where(p => CumpleFiltroNiveles(p, filtro))
                .ToList();
        }
        catch (Exception ex)
        {
            AppLogger.LogException(ex, StringTable.CachedText8013());
            return new List<ElementoPintura>();
        }
    }

    /// <summary>
    /// Normalises the combined material and type text, then tests the string-table keywords in a
    /// fixed order. The first match wins, and text that matches none gets the last fallback type.
    /// </summary>
    private static string ClasificarTipoPintura(string descripcion)
    {
        string norm = ClasificadorMaterial.Normalizar(descripcion);

        if (norm.Contains(StringTable.GetString1269()) || norm.Contains(StringTable.CachedText8014()))
            return StringTable.CachedText8015();

        if (norm.Contains(StringTable.CachedText8016()))
            return StringTable.CachedText8017();

        if (norm.Contains(StringTable.CachedText8018()))
            return StringTable.CachedText8019();

        return StringTable.CachedText8020();
    }

    // ══════════════════════════════════════════════════════════════════════════
    // SECCIÓN C — PISOS
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Extrae los pisos de las capas relevadas, con filtro de niveles y de tipo de piso.
    /// </summary>
    public IEnumerable<ElementoPiso> ExtraerPisos(FiltroMetradoDto? filtro = null)
    {
        try
        {
            // The floor-type filter runs after ConvertirPiso, so it compares against the derived
            // floor type rather than the raw record type. An empty or null TipoPiso lets every
            // floor through.
            var elementos = LeerCapas()
                .Where(e => e.Rubro == FinishKind.Piso)
                .Select(ConvertirPiso)
                .Where(p => CumpleFiltroNiveles(p, filtro))
                .Where(pisoMatch =>
                    string.IsNullOrEmpty(filtro?.TipoPiso) ||
                    pisoMatch.TipoPiso == filtro!.TipoPiso)
                .ToList();

            return elementos;
        }
        catch (Exception ex)
        {
            AppLogger.LogException(ex, StringTable.CachedText8021());
            return new List<ElementoPiso>();
        }
    }

    private ElementoPiso ConvertirPiso(ElementFinishRecord e)
    {
        // A record type other than the generic string-table value is kept as it is. Only the
        // generic type is refined from the material class, and classes not listed stay generic.
        string tipoPisoAsignado = e.Tipo != StringTable.GetString1246() ? e.Tipo :
            e.Clase switch
            {
                ClaseMaterial.Madera        => StringTable.CachedText8022(),
                ClaseMaterial.Vinilico      => StringTable.CachedText8023(),
                ClaseMaterial.CementoPulido => StringTable.GetStringSlot2778(),
                ClaseMaterial.Piedra        => StringTable.CachedText8024(),
                _                           => StringTable.GetString1246()
            };

        // Three tile-like types share the ceramic waste, and two other types have their own waste.
        // Every other type gets 0, so its AreaConDesperdicio equals its plain area.
        double wasteFactor;
        if (tipoPisoAsignado == StringTable.GetString1290() ||
            tipoPisoAsignado == StringTable.GetString1260() ||
            tipoPisoAsignado == StringTable.GetString1259())
            wasteFactor = _profile.Waste.Ceramico;
        else if (tipoPisoAsignado == StringTable.GetString1285())
            wasteFactor = _profile.Waste.Porcelanato;
        else if (tipoPisoAsignado == StringTable.CachedText8022())
            wasteFactor = _profile.Waste.MaderaPiso;
        else
            wasteFactor = 0.0;

        // Each floor type maps to its budget item. For the two tile types, the item depends on
        // whether the surface differs from the generic string-table value, and if it does not, on
        // which of the two types it is. Unmatched types get the default string.
        string partida;
        if (tipoPisoAsignado == StringTable.GetString1277())
            partida = StringTable.CachedText8025();
        else if (tipoPisoAsignado == StringTable.GetString1282())
            partida = StringTable.DecodedString195();
        else if (tipoPisoAsignado == StringTable.GetString1260())
            partida = StringTable.CachedText8026();
        else if (tipoPisoAsignado == StringTable.GetString1259())
            partida = StringTable.GetStringSlot3093();
        else if (tipoPisoAsignado == StringTable.GetString1290() || tipoPisoAsignado == StringTable.GetString1285())
            partida = e.Superficie != StringTable.GetString1246()
                ? StringTable.CachedText8027()
                : tipoPisoAsignado == StringTable.GetString1290()
                    ? StringTable.CachedText8028()
                    : StringTable.CachedText8029();
        else if (tipoPisoAsignado == StringTable.CachedText8022())
            partida = StringTable.CachedText8030();
        else if (tipoPisoAsignado == StringTable.CachedText8023())
            partida = StringTable.CachedText8031();
        else if (tipoPisoAsignado == StringTable.GetStringSlot2778())
            partida = StringTable.CachedText8032();
        else
            partida = StringTable.DecodedString195();

        // AreaConDesperdicio and PorcentajeDesperdicio come from the same factor, so 20 m² with a
        // waste of 0.05 gives 21 m² and 5 %.
        ElementoPiso pisoMono = new()
        {
            ElementId = e.ElementId,
            Nombre = tipoPisoAsignado + StringTable.GetStringSlot2784() + e.Superficie.ToLowerInvariant() + StringTable.GetString1370() + e.NombreTipo,
            TipoPiso = tipoPisoAsignado,
            TipoRevit = e.NombreTipo,
            Material = e.Material,
            Formato = ExtraerFormatoDelTexto(e.Material) ?? ExtraerFormatoDelTexto(e.NombreTipo) ?? StringTable.DecodedString195(),
            Superficie = e.Superficie,
            Ambiente = e.Ambiente,
            Origen = e.Origen,
            Area = e.AreaM2,
            Largo = e.LargoM,
            Alto = e.AltoM,
            Volumen = e.VolumenM3,
            // S03: espesor en cm
            EspesorCm = e.EspesorM * 100.0,
            AreaConDesperdicio = e.AreaM2 * (1.0 + wasteFactor),
            PorcentajeDesperdicio = wasteFactor * 100.0,
            Perimetro = e.PerimetroM,
            Nivel = e.Nivel,
            Vinculo = e.Vinculo,
            PartidaS10 = partida,
            FuenteCantidad = e.Fuente,
            NotaCalidad = e.Nota
        };
        return pisoMono;
    }

    /// <summary>
    /// Extrae el formato (medidas) de Material o NombreTipo.
    /// </summary>
    private static string? ExtraerFormatoDelTexto(string? texto)
    {
        // Blank input returns null, which lets the caller try the type name next and then the
        // default string.
        if (string.IsNullOrWhiteSpace(texto)) return null;
        var match = Regex.Match(texto, StringTable.CachedText8033());
        // The string-table pattern must define two capture groups; the format is built by joining
        // them with a string-table separator.
        return match.Success ? match.Groups[1].Value + StringTable.GetString600() + match.Groups[2].Value : null;
    }

    /// <summary>
    /// Shared by all three extractions. The rule applies to every row type derived from
    /// ElementoBase.
    /// </summary>
    private static bool CumpleFiltroNiveles(ElementoBase elemento, FiltroMetradoDto? filtro)
    {
        // A null filter, or a null or empty level list, means no level filtering, so every row
        // passes.
        if (filtro == null || !(filtro.Niveles?.Any() ?? false))
            return true;

        // A row with a null level is compared as an empty string, so it passes only if that empty
        // string is in the list.
        return filtro.Niveles.Contains(elemento.Nivel ?? string.Empty);
    }

    // ══════════════════════════════════════════════════════════════════════════
    // RESUMEN
    // ══════════════════════════════════════════════════════════════════════════

    public ResumenAcabadosDto ObtenerResumen(FiltroMetradoDto? filtro = null) =>
        Resumir(ExtraerTarrajeo(filtro).ToList(), ExtraerPintura(filtro).ToList(), ExtraerPisos(filtro).ToList());

    /// <summary>
    /// Sums the rows that have already been extracted and filtered. Nothing is reread, so callers
    /// can summarise any lists they built themselves.
    /// </summary>
    public ResumenAcabadosDto Resumir(List<ElementoTarrajeo> tarrajeos, List<ElementoPintura> pinturas, List<ElementoPiso> pisos)
    {
        var resumen = new ResumenAcabadosDto();

        // IsCeilingPlaster splits plaster area between the ceiling total and the interior total.
        // Each row is counted in exactly one of the two.
        resumen.AreaTarrajeoInterior = tarrajeos.Where(t => !IsCeilingPlaster(t)).Sum(t => t.Area);
        resumen.AreaTarrajeoExterior = 0;
        resumen.AreaTarrajeoCieloRaso = tarrajeos.Where(IsCeilingPlaster).Sum(t => t.Area);
        resumen.VolumenMorteroTarrajeo = tarrajeos.Sum(t => t.VolumenMortero);

        // Paint rows whose TipoPintura contains the string-table keyword count as exterior, and
        // all others count as interior.
        resumen.AreaPinturaInterior = pinturas.Where(p => !p.TipoPintura.Contains(StringTable.GetCachedText9397())).Sum(p => p.Area);
        resumen.AreaPinturaExterior = pinturas.Where(p => p.TipoPintura.Contains(StringTable.GetCachedText9397())).Sum(p => p.Area);
        resumen.CantidadGalones = pinturas.Sum(p => p.CantidadGalones);

        resumen.AreaPisoCeramico = pisos.Where(p => p.TipoPiso == StringTable.GetString1290()).Sum(p => p.Area);
        resumen.AreaPisoPorcelanato = pisos.Where(p => p.TipoPiso == StringTable.GetString1285()).Sum(p => p.Area);
        resumen.AreaPisoLaminado = pisos.Where(p => p.TipoPiso == StringTable.CachedText8022()).Sum(p => p.Area);
        // Every floor whose type is not one of the three named types is counted as "other", so the
        // four floor areas add up to the total floor area.
        resumen.AreaPisoOtros = pisos
            .Where(p => !(p.TipoPiso == StringTable.GetString1290() ||
                          p.TipoPiso == StringTable.GetString1285() ||
                          p.TipoPiso == StringTable.CachedText8022()))
            .Sum(p => p.Area);

        // Plaster and floor rows keep their own types, while paint collapses into two keys.
        // GroupBy makes the keys unique before ToDictionary, so equal type names from different
        // trades are added together.
        resumen.AreaPorTipoAcabado = tarrajeos
            .Select(t => (Tipo: t.TipoTarrajeo, Area: t.Area))
            .Concat(pinturas.Select(p => (
                Tipo: p.TipoPintura == StringTable.GetString1265() ? StringTable.GetString1265() : StringTable.GetString1270(),
                Area: p.Area)))
            .Concat(pisos.Select(p => (Tipo: p.TipoPiso, Area: p.Area)))
            .GroupBy(x => x.Tipo)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Area));

        return resumen;
    }

    /// <summary>
    /// A plaster row counts as ceiling plaster if either its surface or its plaster type matches
    /// the ceiling string-table values.
    /// </summary>
    internal static bool IsCeilingPlaster(ElementoTarrajeo tarrajeo) =>
        tarrajeo.Superficie == StringTable.GetString1248() || tarrajeo.TipoTarrajeo == StringTable.GetString1254();

    /// <summary>
    /// The internal record shared by the three extractions. String fields start at the default
    /// string, so the mapping code can concatenate them without null checks.
    /// </summary>
    private sealed class ElementFinishRecord
    {
        public Element Elemento { get; set; } = null!;
        public FinishKind Rubro { get; set; }
        public string Tipo { get; set; } = StringTable.DecodedString195();
        public string Superficie { get; set; } = StringTable.DecodedString195();
        public string Material { get; set; } = StringTable.DecodedString195();
        public ClaseMaterial Clase { get; set; }
        public string NombreTipo { get; set; } = StringTable.DecodedString195();
        public double AreaM2 { get; set; }
        public double EspesorM { get; set; }
        public double VolumenM3 { get; set; }
        public double LargoM { get; set; }
        public double AltoM { get; set; }
        public double PerimetroM { get; set; }
        public string? Ambiente { get; set; }
        public string? Nivel { get; set; }
        public string Origen { get; set; } = StringTable.DecodedString195();
        public string? Vinculo { get; set; }

        /// <summary>
        /// Computed on each access from the element's current Id.
        /// </summary>
        public long ElementId => ModelExtensions.ElementIdToLong(Elemento.Id);

        /// <summary>
        /// The quantity source depends only on whether the measured area is positive; a zero area,
        /// such as from a DirectShape with no length, takes the second value.
        /// </summary>
        public string Fuente => AreaM2 > 0 ? StringTable.CachedText8043() : StringTable.GetString1402();

        /// <summary>
        /// A quality note built from origin, type name and, when present, the room detail; a
        /// missing room adds only the default string.
        /// </summary>
        public string Nota =>
            StringTable.GetString9394() + Origen +
            StringTable.GetString9395() + NombreTipo +
            StringTable.GetCachedText9396() +
            (Ambiente != null ? StringTable.GetStringSlot2784() + Ambiente : StringTable.DecodedString195());
    }
}
}
