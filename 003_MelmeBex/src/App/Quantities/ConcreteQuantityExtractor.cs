/*
 * Gathers cast concrete elements from the document's scope one category at a time and turns each
 * into an ElementoConcreto with volume, level, strength, dimensions, waste and cost code. It then
 * sums them. Every public Extraer method goes through ExtraerPorCategoria, which skips finished
 * floors and walls, isolates failures per element and applies the user filter after each element
 * is built. Volume comes from concrete material volumes first; structural elements fall back to
 * the computed host volume or the geometry. The quantity source label set here later decides
 * whether ObtenerResumen counts the element. The region profile supplies waste defaults, cost
 * codes and the strength format that all elements share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Addin.BrickPlacement;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using Excavation;

namespace App.Quantities
{
    public class ConcreteQuantityExtractor : IConcretoService
    {
        public const string SinResistencia = "f'c sin dato";
        public const string TipoOtros = "Otros";
        public const string TipoPisoConcreto = "Piso de concreto";

        /// <summary>
        /// Services captured once in the constructor. Each Extraer call asks _scope for elements
        /// again, so results reflect the model at call time.
        /// </summary>
        private readonly RevitDocumentService _revitService;
        private readonly Document _doc;
        private readonly ScopeCollector _scope;
        private readonly IRegionProfile _profile;

        /// <summary>
        /// When no profile is passed, RegionProfileContext.Current is used. Strength-by-material
        /// lookups use _doc, while type and name lookups use each element's own Document, which can
        /// be a linked model.
        /// </summary>
        public ConcreteQuantityExtractor(RevitDocumentService revitService, IRegionProfile? profile = null)
        {
            _revitService = revitService;
            _doc = revitService.Document;
            _scope = revitService.Scope;
            _profile = profile ?? RegionProfileContext.Current;
        }

        /// <summary>
        /// Runs the seven category extractors in a fixed order with the same filter, so the output
        /// is grouped by category. If anything escapes their own handling, the exception is logged
        /// and the elements collected so far are returned.
        /// </summary>
        public IEnumerable<ElementoConcreto> ExtraerElementos(FiltroMetradoDto? filtro = null)
        {
            var elementos = new List<ElementoConcreto>();

            try
            {
                elementos.AddRange(ExtraerColumnas(filtro));
                elementos.AddRange(ExtraerVigas(filtro));
                elementos.AddRange(ExtraerLosas(filtro));
                elementos.AddRange(ExtraerPlacas(filtro));
                elementos.AddRange(ExtraerZapatas(filtro));
                elementos.AddRange(ExtraerEscaleras(filtro));
                elementos.AddRange(ExtraerOtros(filtro));
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.CachedText8198());
            }

            return elementos;
        }

        /// <summary>
        /// Only family instances whose structural material is not steel, precast or aluminum are
        /// kept. They are resolved as structural, so a masonry, wood or metal material class still
        /// drops them later.
        /// </summary>
        public IEnumerable<ElementoConcreto> ExtraerColumnas(FiltroMetradoDto? filtro = null)
            => ExtraerPorCategoria(BuiltInCategory.OST_StructuralColumns, filtro,
                element => element is FamilyInstance fi && !EsAceroOPrefabricado(fi)
                    ? CrearElementoConcreto(element, ElementKind.Columna, esStructural: true, filtro)
                    : null);

        public IEnumerable<ElementoConcreto> ExtraerVigas(FiltroMetradoDto? filtro = null)
            => ExtraerPorCategoria(BuiltInCategory.OST_StructuralFraming, filtro,
                element => element is FamilyInstance fi && !EsAceroOPrefabricado(fi)
                    ? CrearElementoConcreto(element, ElementKind.Viga, esStructural: true, filtro)
                    : null);

        /// <summary>
        /// Structural floors are always candidates. A non-structural floor qualifies only through
        /// its layer materials and gets the GetStringSlot2770 type label instead of the slab name.
        /// </summary>
        public IEnumerable<ElementoConcreto> ExtraerLosas(FiltroMetradoDto? filtro = null)
            => ExtraerPorCategoria(BuiltInCategory.OST_Floors, filtro, element =>
            {
                var losa = element as Floor;
                if (losa == null) return null;
                if (IsStructuralFloor(losa)) return CrearElementoConcreto(losa, ElementKind.Losa, esStructural: true, filtro);

                var materials = MaterialVolumes.MaterialLayers(_doc, losa.FloorType);
                // Zero-thickness layers are ignored. If every layer has zero thickness, All over
                // the empty sequence is true and the floor still qualifies.
                if (materials.Count > 0 && materials.Where(m => m.EspesorM > 0).All(m => m.Clase == ClaseMaterial.Concreto))
                    return CrearElementoConcreto(losa, ElementKind.Losa, esStructural: false, filtro, tipoEstructuraOverride: StringTable.GetStringSlot2770());
                return null;
            });

        public IEnumerable<ElementoConcreto> ExtraerPlacas(FiltroMetradoDto? filtro = null)
            => ExtraerPorCategoria(BuiltInCategory.OST_Walls, filtro, element =>
            {
                var muro = element as Wall;
                // Only basic walls are considered; other wall kinds return null and are skipped.
                if (muro?.WallType == null || muro.WallType.Kind != WallKind.Basic) return null;
                if (EsEstructural(muro)) return CrearElementoConcreto(muro, ElementKind.Placa, esStructural: true, filtro);

                var materials = MaterialVolumes.MaterialLayers(_doc, muro.WallType);
                // A non-bearing, non-shear wall counts only when concrete is its dominant layer
                // class. It is non-structural, so it also needs a positive concrete volume to
                // survive.
                return MaterialVolumes.DominantMaterialClass(materials) == ClaseMaterial.Concreto
                    ? CrearElementoConcreto(muro, ElementKind.Placa, esStructural: false, filtro)
                    : null;
            });

        /// <summary>
        /// Wall foundations and foundation floors become Cimentacion; every other element in the
        /// category becomes Zapata. Both kinds add into VolumenZapatas in the summary.
        /// </summary>
        public IEnumerable<ElementoConcreto> ExtraerZapatas(FiltroMetradoDto? filtro = null)
            => ExtraerPorCategoria(BuiltInCategory.OST_StructuralFoundation, filtro,
                element => element is WallFoundation or Floor
                    ? CrearElementoConcreto(element, ElementKind.Cimentacion, esStructural: true, filtro)
                    : CrearElementoConcreto(element, ElementKind.Zapata, esStructural: true, filtro));

        /// <summary>
        /// Stairs use the dedicated overload, which reads concrete from the stair or its components
        /// and sets no dimensions.
        /// </summary>
        public IEnumerable<ElementoConcreto> ExtraerEscaleras(FiltroMetradoDto? filtro = null)
            => ExtraerPorCategoria(BuiltInCategory.OST_Stairs, filtro,
                element => CrearElementoConcreto(element, filtro));

        /// <summary>
        /// Generic models need a category and must not be a DirectShape carrying either of the two
        /// ApplicationId values checked in EsCopiaDeUnion. Their ResourceString2229 type label also
        /// changes how their name is built.
        /// </summary>
        public IEnumerable<ElementoConcreto> ExtraerOtros(FiltroMetradoDto? filtro = null)
            => ExtraerPorCategoria(BuiltInCategory.OST_GenericModel, filtro,
                element => element.Category != null && !EsCopiaDeUnion(element)
                    ? CrearElementoConcreto(element, ElementKind.Desconocido, esStructural: false, filtro, tipoEstructuraOverride: StringTable.ResourceString2229())
                    : null);

        /// <summary>
        /// Shared loop for all categories. crear returns null to reject an element, and only
        /// non-null results that pass CumpleFiltros are kept.
        /// </summary>
        private IEnumerable<ElementoConcreto> ExtraerPorCategoria(
            BuiltInCategory category,
            FiltroMetradoDto? filtro,
            Func<Element, ElementoConcreto?> crear)
        {
            var elementos = new List<ElementoConcreto>();

            try
            {
                // Only floors and walls can be finish layers, so the HasFinish check runs only for
                // those two categories.
                var filtrarAcabados = category is BuiltInCategory.OST_Floors or BuiltInCategory.OST_Walls;
                foreach (Element element in _scope.GetElementsByCategory(category))
                {
                    if (filtrarAcabados && ElementFinishes.HasFinish(element)) continue;

                    ElementoConcreto? elemento;
                    try { elemento = crear(element); }
                    catch (Exception extractError)
                    {
                        // A single failing element shouldn't kill the whole category.
                        // Skip the offender and keep going.
                        AppLogger.LogWarning(string.Format(StringTable.CachedText8199(), element.Id, category, extractError.Message));
                        continue;
                    }
                    // Filtering happens after the element is fully built, because level, type
                    // label and strength are only known then.
                    if (elemento != null && CumpleFiltros(elemento, filtro))
                    {
                        elementos.Add(elemento);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while enumerating the category is logged with the category name, and
                // the elements gathered before it are still returned.
                AppLogger.LogException(ex, string.Format(StringTable.CachedText8200(), category));
            }

            return elementos;
        }

        /// <summary>
        /// Sums plain Volumen, not VolumenConDesperdicio. A null input is treated as an empty list,
        /// giving zero totals and empty dictionaries.
        /// </summary>
        public ResumenConcretoDto ObtenerResumen(IEnumerable<ElementoConcreto> elementos)
        {
            // Drops elements whose quantity source is the GetString1402 label, so elements with no
            // resolvable volume are listed but never summed.
            var elementosConteo = (elementos ?? Enumerable.Empty<ElementoConcreto>())
                .Where(IncluirEnTotales)
                .ToList();

            // Each category sum matches TipoEstructura text. Slabs also take the non-structural
            // floor label, and footings also take the Cimentacion name. Generic models appear only
            // in VolumenTotal, so the category sums can add up to less than the total.
            var resumen = new ResumenConcretoDto
            {
                VolumenTotal = elementosConteo.Sum(e => e.Volumen),
                VolumenColumnas = elementosConteo.Where(e => e.TipoEstructura == StringTable.GetString1249()).Sum(e => e.Volumen),
                VolumenVigas = elementosConteo.Where(e => e.TipoEstructura == StringTable.GetString1250()).Sum(e => e.Volumen),
                VolumenLosas = elementosConteo.Where(e => e.TipoEstructura == StringTable.DecodedString260() || e.TipoEstructura == StringTable.GetStringSlot2770()).Sum(e => e.Volumen),
                VolumenPlacas = elementosConteo.Where(e => e.TipoEstructura == StringTable.GetString1387()).Sum(e => e.Volumen),
                VolumenZapatas = elementosConteo.Where(e => e.TipoEstructura == StringTable.GetCachedString847() || e.TipoEstructura == ElementKindNames.ToNombre(ElementKind.Cimentacion)).Sum(e => e.Volumen),
                VolumenEscaleras = elementosConteo.Where(e => e.TipoEstructura == StringTable.GetString1388()).Sum(e => e.Volumen)
            };

            // A missing strength is grouped under CachedText8214, the same text ObtenerResistencia
            // returns when nothing is found, so both cases merge into one bucket.
            resumen.VolumenPorResistencia = elementosConteo
                .GroupBy(e => string.IsNullOrEmpty(e.ResistenciaConcreto) ? StringTable.CachedText8214() : e.ResistenciaConcreto)
                .ToDictionary(g => g.Key, g => g.Sum(e => e.Volumen));

            // Elements without a level are left out of this dictionary but stay in VolumenTotal.
            // For example, 1.0 m³ on "L1" plus 2.0 m³ with no level gives a total of 3.0 but a
            // per-level entry of only {L1: 1.0}.
            resumen.VolumenPorNivel = elementosConteo
                .Where(e => !string.IsNullOrEmpty(e.Nivel))
                .GroupBy(e => e.Nivel!)
                .ToDictionary(g => g.Key, g => g.Sum(e => e.Volumen));
            return resumen;
        }

        /// <summary>
        /// Builds the element for every category except stairs. The null returns reject it before
        /// any strength or dimension lookup is done.
        /// </summary>
        private ElementoConcreto? CrearElementoConcreto(
            Element element,
            ElementKind kind,
            bool esStructural,
            FiltroMetradoDto? filtro,
            string? tipoEstructuraOverride = null)
        {
            var (volumen, fuenteCantidad, notaCalidad) = ResolverCantidadConcreto(element, esStructural);
            // Non-structural candidates need actual concrete volume. ResolverCantidadConcreto
            // returns zero for them whenever no concrete material is found.
            if (!esStructural && volumen <= 0)
            {
                return null;
            }
            // A null source means ResolverCantidadConcreto found masonry, wood or metal. A
            // structural element with zero volume still has a source and is kept, marked for
            // exclusion from totals.
            if (esStructural && fuenteCantidad == null)
            {
                return null;
            }

            var tipoEstructura = tipoEstructuraOverride ?? ElementKindNames.ToNombre(kind);
            var tipoElemento = element.Document.GetElement(element.GetTypeId()) as ElementType;
            // The family name comes from the instance's symbol, then the element type, then the
            // DecodedString195 fallback, so familia is never null.
            var familia = (element as FamilyInstance)?.Symbol?.FamilyName ?? tipoElemento?.FamilyName ?? StringTable.DecodedString195();
            // Generic models with a non-empty family are named family, separator, element name.
            // Every other element uses its own name, or the type label when the name is null.
            var elemento = new ElementoConcreto
            {
                ElementId = ModelExtensions.ElementIdToLong(element.Id),
                Nombre = tipoEstructura == StringTable.ResourceString2229() && familia.Length > 0
                    ? familia + StringTable.GetString1370() + element.Name
                    : element.Name ?? tipoEstructura,
                TipoEstructura = tipoEstructura,
                TipoFamilia = familia,
                Nivel = _revitService.GetLevelName(element),
                Volumen = volumen,
                Vinculo = ObtenerNombreVinculoSiCorresponde(element),
                ResistenciaConcreto = ObtenerResistencia(element, out string fuenteResistencia),
                FuenteResistencia = fuenteResistencia,
                FuenteCantidad = fuenteCantidad ?? StringTable.GetString1402(),
                NotaCalidad = notaCalidad
            };

            // Dimensions are set before waste. AplicarDesperdicio reads only Volumen and
            // FuenteCantidad, so this order does not change the waste result.
            AsignarDimensiones(element, elemento);
            AplicarDesperdicio(elemento, kind, filtro);
            return elemento;
        }

        /// <summary>
        /// The source is always the GetString2382 label, matching the material-volume path in
        /// ResolverCantidadConcreto.
        /// </summary>
        private ElementoConcreto? CrearElementoConcreto(Element escalera, FiltroMetradoDto? filtro)
        {
            // A stair can be one family or several runs, landings and supports,
            // so the host itself may have no concrete at all.
            double volumen = MaterialVolumes.VolumeOfClass(escalera, ClaseMaterial.Concreto);
            // Component volumes are added only when the host has none, so concrete is never
            // counted twice.
            if (volumen <= 0 && escalera is Stairs stairs)
            {
                // Ids that no longer resolve give null, and OfType drops them before summing.
                volumen += stairs.GetStairsRuns()
                    .Concat(stairs.GetStairsLandings())
                    .Concat(stairs.GetStairsSupports())
                    .Select(id => escalera.Document.GetElement(id))
                    .OfType<Element>()
                    .Sum(part => MaterialVolumes.VolumeOfClass(part, ClaseMaterial.Concreto));
            }
            // A stair with no concrete anywhere is rejected outright rather than kept with zero
            // volume.
            if (volumen <= 0) return null;

            var elemento = new ElementoConcreto
            {
                ElementId = ModelExtensions.ElementIdToLong(escalera.Id),
                Nombre = escalera.Name ?? StringTable.GetString1388(),
                TipoEstructura = ElementKindNames.ToNombre(ElementKind.Escalera),
                TipoFamilia = (escalera.Document.GetElement(escalera.GetTypeId()) as ElementType)?.FamilyName
                    ?? StringTable.DecodedString195(),
                Nivel = _revitService.GetLevelName(escalera),
                Volumen = volumen,
                Vinculo = ObtenerNombreVinculoSiCorresponde(escalera),
                ResistenciaConcreto = ObtenerResistencia(escalera, out string fuenteResistencia),
                FuenteResistencia = fuenteResistencia,
                FuenteCantidad = StringTable.GetString2382()
            };
            AplicarDesperdicio(elemento, ElementKind.Escalera, filtro);
            return elemento;
        }

        /// <summary>
        /// Returns the volume, a source label and an optional quality note. A null source tells
        /// CrearElementoConcreto to reject the element.
        /// </summary>
        private (double Volumen, string? Source, string? Note) ResolverCantidadConcreto(Element element, bool esStructural)
        {
            var volumenesPorMaterial = MaterialVolumes.VolumeByClass(element);
            // A positive concrete material volume wins for every element, structural or not, and
            // carries no note.
            if (volumenesPorMaterial.TryGetValue(ClaseMaterial.Concreto, out double concreto) && concreto > 0)
            {
                return (concreto, StringTable.GetString2382(), null);
            }

            if (!esStructural)
            {
                return (0, null, null);
            }

            // A structural element whose materials include masonry, wood or metal and no positive
            // concrete is treated as not concrete.
            if (volumenesPorMaterial.Keys.Any(clase => clase is ClaseMaterial.Mamposteria or ClaseMaterial.Madera or ClaseMaterial.Metal))
            {
                return (0, null, null);
            }

            // Second try is the computed host volume in cubic metres; the third is the geometric
            // volume from ElementVolumeM3. The source label records which one produced the number.
            double volumenTotal = _revitService.GetParameterDouble(element, BuiltInParameter.HOST_VOLUME_COMPUTED, UnitTypeId.CubicMeters);
            string source = StringTable.CachedText8043();
            if (volumenTotal <= 0)
            {
                volumenTotal = MaterialVolumes.ElementVolumeM3(element);
                source = StringTable.GetString2382();
            }

            // The element is kept with zero volume, the GetString1402 source and the
            // CachedText8201 note, so it shows in lists but IncluirEnTotales skips it.
            if (volumenTotal <= 0)
            {
                return (0, StringTable.GetString1402(), StringTable.CachedText8201());
            }

            // The note is added only when material volumes existed but had no positive concrete.
            // For example, a beam with materials {Concreto: 0} and a host volume of 0.36 m³
            // returns 0.36 with this note.
            string? note = volumenesPorMaterial.Count == 0
                ? null
                : StringTable.CachedText8202();
            return (volumenTotal, source, note);
        }

        /// <summary>Resolves a (possibly null) metrados filter to the waste factor,
        /// falling back to the region's concrete default.</summary>
        private double ObtenerFactorDesperdicio(FiltroMetradoDto? filtro)
            => WasteResolver.EffectiveWaste(
                filtro?.CalcularDesperdicio ?? true, filtro?.PorcentajeDesperdicio,
                _profile.Waste.Concreto);

        /// <summary>
        /// The factor is a fraction. With a factor of 0.05 and a volume of 2.0 m³, the percentage
        /// becomes 5 and the volume with waste becomes 2.1 m³.
        /// </summary>
        private void AplicarDesperdicio(ElementoConcreto elemento, ElementKind kind, FiltroMetradoDto? filtro)
        {
            double factor = ObtenerFactorDesperdicio(filtro);
            elemento.PorcentajeDesperdicio = factor * 100;
            elemento.VolumenConDesperdicio = elemento.Volumen * (1 + factor);
            // The cost code depends only on the kind, so a generic model always gets the
            // Desconocido code whatever its type label.
            elemento.PartidaS10 = _profile.CostCodes.Concreto(kind);

            // Marks any zero-volume element that does not already carry the GetString1402 source,
            // so it too is excluded from totals.
            if (elemento.Volumen <= 0 && elemento.FuenteCantidad != StringTable.GetString1402())
            {
                elemento.Suponer(StringTable.GetString1402(), StringTable.CachedText8201());
            }
        }

        /// <summary>
        /// Returns the linked document's title for elements from a linked model and null for host
        /// elements.
        /// </summary>
        private static string? ObtenerNombreVinculoSiCorresponde(Element element)
            => element.Document.IsLinked ? element.Document.Title : null;

        /// <summary>
        /// Steel, precast and aluminum instances are excluded. If the material type cannot be read,
        /// the element is kept as a concrete candidate.
        /// </summary>
        private static bool EsAceroOPrefabricado(FamilyInstance instance)
        {
            try
            {
                return instance.StructuralMaterialType switch
                {
                    StructuralMaterialType.Steel or StructuralMaterialType.PrecastConcrete or StructuralMaterialType.Aluminum => true,
                    _ => false
                };
            }
            catch { return false; }
        }

        /// <summary>
        /// Only a DirectShape whose ApplicationId equals one of the two CachedText values is
        /// matched; every other element returns false.
        /// </summary>
        private static bool EsCopiaDeUnion(Element element)
            => element is DirectShape ds && (ds.ApplicationId == StringTable.CachedText8204() || ds.ApplicationId == StringTable.CachedText8205());

        public static bool IsStructuralFloor(Floor floor)
        {
            try
            {
                var structuralParam = floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                // A missing parameter yields null, which is not equal to 1, so the floor is
                // treated as non-structural.
                return structuralParam?.AsInteger() == 1;
            }
            catch
            {
                // If the structural flag isn't readable treat the floor as structural so
                // legacy/odd floors still get counted instead of silently disappearing.
                return true;
            }
        }

        /// <summary>
        /// Only bearing and shear walls are structural. An unreadable usage returns false, which
        /// sends the wall to the layer-material test.
        /// </summary>
        private static bool EsEstructural(Wall wall)
        {
            try
            {
                return wall.StructuralUsage == StructuralWallUsage.Bearing
                    || wall.StructuralUsage == StructuralWallUsage.Shear;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries, in order: six named parameters on the instance and then on its type, the
        /// element's material, and a number parsed from the type or element name. The out source
        /// label records which step succeeded.
        /// </summary>
        private string ObtenerResistencia(Element element, out string fuente)
        {
            fuente = StringTable.GetString1402();
            string[] parametros =
            {
                StringTable.CachedText8206(), StringTable.CachedText8207(), StringTable.CachedText8208(),
                StringTable.CachedText8209(), StringTable.CachedText8210(), StringTable.CachedText8211()
            };
            try
            {
                // The type lookup may return null for elements without a type; the null check
                // skips it.
                foreach (var owner in new[] { element, element.Document.GetElement(element.GetTypeId()) })
                {
                    if (owner == null) continue;
                    foreach (var nombre in parametros)
                    {
                        Parameter? p = owner.LookupParameter(nombre);
                        if (p == null || !p.HasValue) continue;
                        // String parameters are read as stored text; others use their display
                        // value. The first non-blank value ends the search even when it cannot be
                        // parsed.
                        string raw = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                        if (string.IsNullOrWhiteSpace(raw)) continue;

                        fuente = StringTable.GetString2767();
                        // Parsed values go through the profile format. Unparsed text is returned
                        // trimmed, so the strength filter and grouping must match that exact text.
                        double? valor = ResistenciaConcreto.InterpretarValor(raw);
                        return valor.HasValue ? FormatearResistencia(valor.Value) : raw.Trim();
                    }
                }

                if (ConcreteStrengthResolver.ResolveFromMaterial(_doc, element) is int mpaCarga)
                {
                    fuente = StringTable.CachedText8043();
                    return FormatearResistencia(mpaCarga);
                }

                // The type name is preferred over the element name for parsing, with
                // DecodedString195 as the last fallback.
                string typeName = element.Document.GetElement(element.GetTypeId())?.Name ?? element.Name ?? StringTable.DecodedString195();
                if (ConcreteStrengthResolver.ParseFcFromName(typeName) is int fcCarga)
                {
                    fuente = StringTable.CachedText8212();
                    return FormatearResistencia(fcCarga);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.CachedText8213(), ex);
            }

            // Reached when all three steps fail or an exception is logged. The source then keeps
            // the GetString1402 label set at the start.
            return StringTable.CachedText8214();
        }

        /// <summary>
        /// All strength sources pass through the profile's SnapKgfCm2 and Format, so equal values
        /// produce equal text and group together in ObtenerResumen.
        /// </summary>
        private string FormatearResistencia(double mpaCarga)
            => _profile.Concrete.Format(_profile.Concrete.SnapKgfCm2(mpaCarga));

        /// <summary>
        /// Area comes from the computed host area in square metres. Walls also get length and
        /// thickness in metres; other curve-based elements get only length.
        /// </summary>
        private void AsignarDimensiones(Element element, ElementoConcreto elemento)
        {
            try
            {
                elemento.AreaSuperficial = _revitService.GetParameterDouble(element, BuiltInParameter.HOST_AREA_COMPUTED, UnitTypeId.SquareMeters);
                if (element is Wall wall)
                {
                    elemento.Largo = _revitService.GetParameterDouble(wall, BuiltInParameter.CURVE_ELEM_LENGTH, UnitTypeId.Meters);
                    elemento.Espesor = UnitUtils.ConvertFromInternalUnits(wall.Width, UnitTypeId.Meters);
                }
                else if (element.Location is LocationCurve curve && curve.Curve is not null)
                {
                    elemento.Largo = UnitUtils.ConvertFromInternalUnits(curve.Curve.Length, UnitTypeId.Meters);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.CachedText8203(), ex);
            }
        }

        /// <summary>
        /// A null filter accepts everything, and an empty list in any field means no restriction on
        /// it.
        /// </summary>
        private static bool CumpleFiltros(ElementoConcreto elemento, FiltroMetradoDto? filtro)
        {
            if (filtro == null) return true;

            // A missing level is compared as an empty string, so it passes only if the level list
            // contains "".
            if (filtro.Niveles is { Count: > 0 } && !filtro.Niveles.Contains(elemento.Nivel ?? string.Empty))
            {
                return false;
            }

            if (filtro.TiposElemento is { Count: > 0 } && !filtro.TiposElemento.Contains(elemento.TipoEstructura))
            {
                return false;
            }

            // Strength is an exact string comparison against the formatted text produced by
            // ObtenerResistencia.
            if (!string.IsNullOrEmpty(filtro.ResistenciaConcreto) && elemento.ResistenciaConcreto != filtro.ResistenciaConcreto)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shares the GetString1402 label with ResolverCantidadConcreto and AplicarDesperdicio, so
        /// changing that label in one place changes which elements are summed.
        /// </summary>
        private static bool IncluirEnTotales(ElementoConcreto e)
            => e.FuenteCantidad != StringTable.GetString1402();
    }
}
