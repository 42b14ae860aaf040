/*
 * Turns the basic walls in the Revit document's scope into masonry takeoff rows and totals them.
 * ExtraerElementos walks every wall and keeps basic walls without a finish. It hands each one to
 * TransformarMuro, which decides from the material layers, or failing that the type name, whether
 * the wall is masonry. TransformarMuro then reads length, area, height and thickness and looks up
 * units per m² and mortar per m² in the regional profile. Each row must pass CumpleFiltro to be
 * kept, and ObtenerResumen later sums a list of rows by wall kind, brick type and level. The
 * document, scope and profile are fixed in the constructor and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Models;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using Addin.BrickPlacement;
using Annotations;
using App.BrickEdges;
using App.Resources;
using Excavation;

namespace App.Quantities
{
    /// <summary>
    /// Calcula cantidades de ladrillo y mortero a partir de los muros del modelo.
    /// <para>Las unidades, aparejos y dosificaciones salen del <see cref="IRegionProfile.Masonry"/>.</para>
    /// </summary>
    public class MasonryTakeoffService : IAlbanileriaService
    {
        /// <summary>Marcador cuando la unidad de albañilería no se puede determinar.</summary>
        public const string SinUnidad = "Unidad sin dato";

        /// <summary>
        /// All are set once in the constructor; _doc is used for reading material layers, while
        /// parameter values and level names go through _revitService.
        /// </summary>
        private readonly RevitDocumentService _revitService;
        private readonly Document _doc;
        private readonly ScopeCollector _scope;
        private readonly IRegionProfile _profile;

        /// <summary>
        /// Throws if service is null; without a profile argument the current RegionProfileContext
        /// profile is captured here, so a later change of the current profile does not reach this
        /// instance.
        /// </summary>
        public MasonryTakeoffService(RevitDocumentService service, IRegionProfile profile = null)
        {
            _revitService = service ?? throw new ArgumentNullException(nameof(service));
            _doc = service.Document;
            _scope = service.Scope;
            _profile = profile ?? RegionProfileContext.Current;
        }

        /// <summary>
        /// Never throws: an exception while reading walls is logged and the rows gathered so far
        /// are returned, so the list can be partial. A null filter keeps every row.
        /// </summary>
        public IEnumerable<ElementoAlbanileria> ExtraerElementos(FiltroMetradoDto filtro = null)
        {
            var elementos = new List<ElementoAlbanileria>();

            try
            {
                // Extraer de muros (Walls)
                var muros = _scope.GetElementsByCategory(BuiltInCategory.OST_Walls);
                foreach (var elem in muros)
                {
                    // Solo muros básicos sin acabado: los muros cortina y apilados NO son albañilería.
                    if (!(elem is Autodesk.Revit.DB.Wall wall) ||
                        wall.WallType?.Kind != Autodesk.Revit.DB.WallKind.Basic ||
                        ElementFinishes.HasFinish(wall))
                        continue;

                    // TransformarMuro returns null for walls it does not judge to be masonry and
                    // for walls that fail to process; those are dropped before filtering.
                    var datos = TransformarMuro(wall);
                    if (datos != null && CumpleFiltro(datos, filtro))
                    {
                        elementos.Add(datos);
                    }
                }

                AppLogger.LogInfo(string.Format("Extraídos {0} elementos de albañilería en este modelo. Total área: {1:F2}m²",
                    elementos.Count, elementos.Sum(e => e.Area)));
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "Error extrayendo elementos de albañilería");
            }

            return elementos;
        }

        public ResumenAlbanileriaDto ObtenerResumen(IEnumerable<ElementoAlbanileria> datos)
        {
            // A null input gives an all-zero summary. Rows whose FuenteCantidad equals this text
            // are left out of every total and count; it is the same text TransformarMuro passes to
            // Suponer when a wall has no area.
            var lista = (datos ?? Enumerable.Empty<ElementoAlbanileria>())
                .Where(e => e.FuenteCantidad != "área/altura no disponibles en el modelo: se usaron valores de respaldo pordefecto (sin dato del Revit)")
                .ToList();
            // For rows built by TransformarMuro, TipoMuro is always one of the two labels compared
            // below. The grouped dictionaries skip rows with an empty key, so they can add up to
            // less than the totals.
            return new ResumenAlbanileriaDto
            {
                AreaTotal = lista.Sum(e => e.Area),
                AreaMurosPortantes = lista.Where(e => e.TipoMuro == StringTable.CachedText8123()).Sum(e => e.Area),
                AreaTabiques = lista.Where(e => e.TipoMuro == StringTable.CachedText8120()).Sum(e => e.Area),
                CantidadLadrillosTotal = lista.Sum(e => e.CantidadLadrillos),
                VolumenMorteroTotal = lista.Sum(e => e.VolumenMortero),
                CantidadMuros = lista.Count,

                AreaPorTipoLadrillo = lista
                    .Where(e => !string.IsNullOrEmpty(e.TipoLadrillo))
                    .GroupBy(e => e.TipoLadrillo)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.Area)),

                LadrillosPorTipo = lista
                    .Where(e => !string.IsNullOrEmpty(e.TipoLadrillo))
                    .GroupBy(e => e.TipoLadrillo)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.CantidadLadrillos)),

                AreaPorNivel = lista
                    .Where(e => !string.IsNullOrEmpty(e.Nivel))
                    .GroupBy(e => e.Nivel)
                    .ToDictionary(g => g.Key, g => g.Sum(e => e.Area))
            };
        }

        #region Implementación

        /// <summary>
        /// Returns null when the wall is not judged to be masonry, or when any step throws, in
        /// which case the error is logged as a warning.
        /// </summary>
        private ElementoAlbanileria TransformarMuro(Autodesk.Revit.DB.Wall wall)
        {
            try
            {
                var capasAlb = MaterialVolumes.MaterialLayers(_doc, wall.WallType);
                // Only masonry layers with positive thickness count toward thickness and toward
                // the choice of unit.
                var capasLad = capasAlb.Where(c => c.Clase == ClaseMaterial.Mamposteria && c.EspesorM > 0).ToList();
                // A wall counts as masonry if masonry is the dominant class or if it has at least
                // one masonry layer.
                bool yaAlbanileria = MaterialVolumes.DominantMaterialClass(capasAlb) == ClaseMaterial.Mamposteria || capasLad.Count > 0;
                // Capas sin clasificar o solo tarrajeo: decide el nombre del tipo de muro.
                bool porNombre = !yaAlbanileria &&
                                 capasAlb.All(c => c.Clase == ClaseMaterial.Otro || c.Clase == ClaseMaterial.Tarrajeo) &&
                                 ClasificadorMaterial.Clasificar(null, wall.WallType?.Name) == ClaseMaterial.Mamposteria;
                // Otherwise the wall is kept only when every layer is unknown or plaster and the
                // type name classifies as masonry; porNombre later also sets the quality note.
                if (!yaAlbanileria && !porNombre)
                    return null;

                double longitud = 0;
                // Walls without a location curve keep a length of 0, which also blocks the height
                // fallback below.
                if (wall.Location is LocationCurve loc && loc.Curve != null)
                    longitud = UnitUtils.ConvertFromInternalUnits(loc.Curve.Length, UnitTypeId.Meters);

                // Area is the computed host area plus the value from ComputeOpeningArea, converted
                // from internal units.
                double areaM2 = _revitService.GetParameterDouble(wall, BuiltInParameter.HOST_AREA_COMPUTED, UnitTypeId.SquareMeters) +
                              UnitUtils.ConvertFromInternalUnits(WallOpeningStorage.ComputeOpeningArea(wall), UnitTypeId.SquareMeters);
                // When the height is 0 or missing and the length is known, height becomes area
                // over length: 12 m² over 4 m gives 3 m.
                double alturaM = _revitService.GetParameterDouble(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM, UnitTypeId.Meters); // 0 si no hay

                // Sin altura en el modelo: se deduce del área y la longitud.
                if (alturaM <= 0 && longitud > 0) alturaM = areaM2 / longitud;

                // Thickness is the sum of the masonry layers, so a 0.15 m brick layer with plaster
                // gives 0.15 m; only with no masonry layer is the wall's full Width used.
                double espesorM = capasLad.Sum(c => c.EspesorM);
                if (espesorM <= 0)
                    espesorM = UnitUtils.ConvertFromInternalUnits(wall.Width, UnitTypeId.Meters);

                // Material de la capa de albañilería más gruesa.
                string unidad = capasLad.OrderByDescending(c => c.EspesorM).Select(c => c.Material).FirstOrDefault()
                                ?? StringTable.DecodedString195();

                // El parámetro 'Unidad de Albañilería' (instancia o tipo) decide; si no, el material y luego el nombre del tipo.
                string unidadParam = LeerParametroTexto(wall, "Unidad de Albañilería", "Unidad Albañilería",
                    "Albañilería Unidad", "Masonry Unit");
                // The first non-null result wins: the parameter, then the thickest masonry
                // material, then the type name. When all three fail, tipoLadrillo stays null.
                string tipoLadrillo = UnidadAlbanileria.Reconocer(unidadParam, _profile.Masonry)
                                      ?? UnidadAlbanileria.Reconocer(unidad, _profile.Masonry)
                                      ?? UnidadAlbanileria.Reconocer(wall.WallType?.Name, _profile.Masonry);

                // 'Tipo de Aparejo' (instancia o tipo) decide el aparejo; si no, se deduce del espesor.
                string aparejo = LeerParametroTexto(wall, "Tipo de Aparejo", "Aparejo", "Masonry Pattern")
                                 ?? UnidadAlbanileria.AparejoPorEspesor(espesorM);

                // With no recognised unit the yield is 0, so CantidadLadrillos becomes 0 and the
                // row may get the missing-yield note below.
                double rendimiento = tipoLadrillo != null ? _profile.Masonry.UnitsPerM2(tipoLadrillo, aparejo, 0d) : 0d;
                // Mortar does not depend on the yield; an unknown unit falls back to the profile
                // value inside MorteroPorUnidad.
                double mortero = MorteroPorUnidad(tipoLadrillo, aparejo);

                // Bricks are area × yield × (1 + waste), rounded up: 10 m² at 39 per m² with 0.05
                // waste gives 409.5, so 410. Mortar follows the same pattern without rounding: 10
                // × 0.03 × 1.10 = 0.33 m³.
                var elemento = new ElementoAlbanileria
                {
                    ElementId = ModelExtensions.ElementIdToLong(wall.Id),
                    Nombre = wall.Name ?? StringTable.GetString1247(),
                    TipoMuro = Albanileria(wall, espesorM),
                    TipoLadrillo = tipoLadrillo ?? (unidad.Length > 0 ? unidad : StringTable.CachedText8111()),
                    Aparejo = aparejo,
                    Nivel = _revitService.GetLevelName(wall),
                    Longitud = longitud,
                    Altura = alturaM,
                    Espesor = espesorM,
                    Area = areaM2,
                    CantidadLadrillos = (int)System.Math.Ceiling(areaM2 * rendimiento * (1 + _profile.Waste.Ladrillo)),
                    VolumenMortero = areaM2 * mortero * (1 + _profile.Waste.Mortero),
                    RendimientoLadrilloM2 = rendimiento,
                    Vinculo = wall.Document.IsLinked ? wall.Document.Title : null,
                    PartidaS10 = PartidaPorAparejo(aparejo),
                    FuenteCantidad = StringTable.CachedText8043(),
                };
                // Only one note is applied, in this priority: missing area, then name-based
                // detection, then missing yield.
                if (areaM2 <= 0)
                    elemento.Suponer("área/altura no disponibles en el modelo: se usaron valores de respaldo pordefecto (sin dato del Revit)", StringTable.CachedText8112());
                else if (porNombre)
                    elemento.NotaCalidad = StringTable.CachedText8113();
                else if (rendimiento <= 0)
                    elemento.NotaCalidad = $"rendimiento de ladrillo/m² no hallado para [{elemento.TipoLadrillo}] con aparejo [{aparejo}] en la tabla embebida de NPs del MVCS (opus de campo o dosificación atípica): se usó el rendimiento neto por defecto";

                return elemento;
            }
            catch (Exception ex)
            {
                // wall?.Id keeps the message from failing, but the wall is still dropped from the
                // results.
                AppLogger.LogWarning(string.Format("Error procesando muro {0}: {1}", wall?.Id, ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Mortero por m² según la unidad y el aparejo; si la unidad no tiene datos se usa el valor del perfil regional.
        /// </summary>
        private double MorteroPorUnidad(string unidad, string aparejo)
        {
            // Lookup order is the unit's own table entry for this bond, then the first value in
            // that table, then the profile-wide value for the bond.
            Dictionary<string, double> apu = (unidad != null) ? _profile.Masonry.Find(unidad)?.MortarM3PerM2 : null;
            if (apu is { Count: > 0 })
            {
                if (apu.TryGetValue(aparejo, out double m))
                    return m;
                // When the bond is missing from a non-empty unit table, the first value the
                // dictionary enumerates is used, not the profile value.
                return apu.Values.First();
            }

            return _profile.Masonry.MortarM3PerM2(aparejo, 0d);   // unidad desconocida → valor por defecto del perfil
        }

        /// <summary>
        /// Lee un parámetro de texto de la instancia o, si no lo tiene, de su tipo. Null si no existe o está vacío.
        /// </summary>
        private static string LeerParametroTexto(Autodesk.Revit.DB.Element elemento, params string[] candidatos)
        {
            try
            {
                // The instance comes first, then its type; a null type element is skipped.
                Autodesk.Revit.DB.Element[] niveles = { elemento, elemento.Document.GetElement(elemento.GetTypeId()) };
                foreach (Autodesk.Revit.DB.Element el in niveles)
                {
                    if (el == null)
                        continue;
                    // Candidate names are tried in the given order on each element, so any
                    // instance value beats any type value.
                    foreach (string c in candidatos)
                    {
                        Autodesk.Revit.DB.Parameter p = el.LookupParameter(c);
                        // Only string parameters that have a value are read; whitespace-only
                        // values fall through to the next candidate, and the result is trimmed.
                        if (p != null && p.HasValue && p.StorageType == Autodesk.Revit.DB.StorageType.String)
                        {
                            string v = p.AsString();
                            if (!string.IsNullOrWhiteSpace(v))
                                return v.Trim();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A lookup error is logged and treated as not found.
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.CachedText8118(), ex);
            }
            return null;
        }

        /// <summary>Clasifica el tipo de muro por el nombre de su tipo, su uso estructural y, en último caso, su espesor.</summary>
        private static string Albanileria(Autodesk.Revit.DB.Wall wall, double espesorM)
        {
            // The first pair of name tests returns the label that AreaTabiques sums, and the
            // second pair returns the one AreaMurosPortantes sums; the first match wins.
            string t = ClasificadorMaterial.Normalizar(wall.WallType?.Name);
            if (t.Contains(StringTable.GetString668()) || t.Contains(StringTable.CachedText8119())) return StringTable.CachedText8120();
            if (t.Contains(StringTable.CachedText8121()) || t.Contains(StringTable.CachedText8122())) return StringTable.CachedText8123();
            try
            {
                // Bearing, shear or combined usage gives the same label as the second name test; a
                // read error is logged and falls through to the thickness rule.
                Autodesk.Revit.DB.Structure.StructuralWallUsage usage = wall.StructuralUsage;
                if (usage == Autodesk.Revit.DB.Structure.StructuralWallUsage.Bearing || usage == Autodesk.Revit.DB.Structure.StructuralWallUsage.Shear ||
                    usage == Autodesk.Revit.DB.Structure.StructuralWallUsage.Combined)
                    return StringTable.CachedText8123();
            }
            catch (System.Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString266(), "no se pudo leer el uso estructural, invitando alternativa", ex);
            }
            // The threshold is 0.2 m: 0.23 m gives the AreaMurosPortantes label and 0.14 m gives
            // the AreaTabiques label.
            return espesorM >= 0.2 ? StringTable.CachedText8123() : StringTable.CachedText8120();
        }

        /// <summary>Partida S10 según el aparejo.</summary>
        private static string PartidaPorAparejo(string aparejo)
        {
            // Exactly one bond value selects the first code; any other bond, null included, gets
            // the second.
            return aparejo == StringTable.CachedText8125() ? StringTable.GetStringSlot3078() : StringTable.GetString2624();
        }

        /// <summary>
        /// Every criterion that is set must match; a null filter or empty criteria let everything
        /// pass.
        /// </summary>
        private static bool CumpleFiltro(ElementoAlbanileria elemento, FiltroMetradoDto filtro)
        {
            if (filtro == null) return true;
            // A row with no level is compared as an empty string, so it is kept only if the list
            // holds an empty entry.
            if (filtro.Niveles?.Any() == true && !filtro.Niveles.Contains(elemento.Nivel ?? string.Empty)) return false;
            // Brick and bond comparisons are exact, ordinal string equality.
            if (!string.IsNullOrEmpty(filtro.TipoLadrillo) && elemento.TipoLadrillo != filtro.TipoLadrillo) return false;
            if (!string.IsNullOrEmpty(filtro.TipoAparejo) && elemento.Aparejo != filtro.TipoAparejo) return false;
            return true;
        }

        #endregion
    }
}
