/*
 * Measures formwork in a Revit document in two independent ways. ExtraerElementos walks the
 * structural categories returned by the scope collector and turns each qualifying column, beam,
 * floor, structural wall, foundation and stair into an ElementoEncofrado by summing the faces its
 * kind calls for, keeping those that pass an optional filter. ObtenerResumen then totals such a
 * list by element type, level and formwork type, spreading the area over the number of uses and
 * adding waste. ExtraerTakeoffDesdeModelo instead reads DirectShape pieces already placed in the
 * model, converts their volume and length to metric units and hands them to EncofradoTakeoff for
 * grouping. Each step catches and logs its own exceptions, so a failure drops only the affected
 * element, piece or category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using App.Resources;
using Annotations;
using Excavation;
using Budgeting;
using Addin.BrickPlacement;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;

namespace App.Quantities
{
    /// <summary>
    /// Servicio para extraer elementos de encofrado desde el modelo de Revit
    /// y calcular los resúmenes/metrados correspondientes
    /// </summary>
    public class FormworkTakeoffService : IEncofradoService
    {
        /// <summary>
        /// Supplies the level name for each extracted element; the document and scope fields below
        /// are also taken from it.
        /// </summary>
        private readonly RevitDocumentService _revitService;
        /// <summary>
        /// Document scanned directly for DirectShape pieces in the takeoff path, bypassing the
        /// scope collector.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Decides which elements each category extraction sees; the ExtraerX methods query it
        /// rather than the whole document.
        /// </summary>
        private readonly ScopeCollector _scope;
        /// <summary>
        /// Supplies the default formwork waste used in ObtenerResumen and the cost code used when
        /// no partidaS10 is passed.
        /// </summary>
        private readonly IRegionProfile _profile;

        // Constantes de conversión
        private const double FT3_A_M3 = 0.028316846592;
        /// <summary>
        /// Feet to metres; FT3_A_M3 above is this value cubed (0.3048³ ≈ 0.0283168), because Revit
        /// reports lengths in feet and volumes in cubic feet.
        /// </summary>
        private const double FT_A_M = 0.3048;

        /// <summary>
        /// Separator for the fallback "Elemento|Tipo" value in ApplicationDataId; only the first
        /// two parts are read.
        /// </summary>
        private static readonly char[] _sepMarca = new char[] { '|' };

        /// <summary>
        /// revitService is required and a null argument throws ArgumentNullException; when profile
        /// is omitted, the region profile current at construction is captured once and kept for the
        /// life of the instance.
        /// </summary>
        public FormworkTakeoffService(RevitDocumentService revitService, IRegionProfile profile = null)
        {
            _revitService = revitService ?? throw new ArgumentNullException(StringTable.CachedText8009());
            _doc = revitService.Document;
            _scope = revitService.Scope;
            _profile = profile ?? RegionProfileContext.Current;
        }

        /// <summary>
        /// Extrae todos los elementos de encofrado del documento aplicando filtros opcionales
        /// </summary>
        public IEnumerable<ElementoEncofrado> ExtraerElementos(FiltroMetradoDto filtro = null)
        {
            var elementos = new List<ElementoEncofrado>();

            try
            {
                AppLogger.LogInfo(StringTable.CachedText8215());

                // Extraer por tipo de estructura
                elementos.AddRange(ExtraerColumnas(filtro));
                // The order of these calls fixes the order of the returned list: columns, beams,
                // slabs, walls, foundations, then stairs.
                elementos.AddRange(ExtraerVigas(filtro));
                elementos.AddRange(ExtraerLosas(filtro));
                elementos.AddRange(ExtraerPlacas(filtro));
                elementos.AddRange(ExtraerZapatas(filtro));
                elementos.AddRange(ExtraerEscaleras(filtro));

                // Each category method catches its own errors, so an exception reaching the outer
                // catch is rare; whatever was added before it is still returned, and the result is
                // never null.
                AppLogger.LogInfo(string.Format(StringTable.CachedText8216(), elementos.Count, elementos.Sum(x => x.AreaEncofrado)));
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.CachedText8217());
            }

            return elementos;
        }

        #region Takeoff desde DirectShape (encofrado pre-generado)

        /// <summary>
        /// Lee los DirectShape de Encofrado y agrupa el takeoff de sus piezas.
        /// </summary>
        public List<EncofradoTakeoffRowDto> ExtraerTakeoffDesdeModelo()
        {
            // Any failure is logged and yields an empty list, so an empty result can mean either
            // no pieces or a failed read.
            try
            {
                var piezas = LeerPiezasEncofrado();
                // Totals logged below are computed from the grouped rows, not from the raw pieces.
                var takeoff = EncofradoTakeoff.Agrupar(piezas);

                AppLogger.LogInfo(string.Format(StringTable.CachedText8218(), EncofradoTakeoff.CantidadTotal(takeoff))
                    + string.Format(StringTable.CachedText8219(), EncofradoTakeoff.VolumenTotalM3(takeoff), takeoff.Count));
                return takeoff;
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.CachedText8220());
                return new List<EncofradoTakeoffRowDto>();
            }
        }

        /// <summary>
        /// Recorre los DirectShape de Encofrado y, por cada pieza, lee volumen, largo de
        /// la bounding box y parámetros.
        /// </summary>
        private List<EncofradoPiezaLeida> LeerPiezasEncofrado()
        {
            var piezas = new List<EncofradoPiezaLeida>();

            // DirectShape de encofrado según su ApplicationId
            var shapes = new FilteredElementCollector(_doc)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Where(ds => ds.ApplicationId == StringTable.CachedText8204()
                          || ds.ApplicationId == StringTable.CachedText8205());

            // Coarse detail without references keeps geometry extraction light; only solid volumes
            // and edge points are used below.
            var opts = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Coarse };

            // The shape query is lazy and runs when this loop starts; each shape has its own try
            // so one bad piece is logged and skipped while the rest are still read.
            foreach (var ds in shapes)
            {
                try
                {
                    // Labels come first from text parameters, which read as null when missing,
                    // empty-valued or not text.
                    var elem  = LeerParametroTexto(ds, StringTable.CachedText8221());
                    var tipo  = LeerParametroTexto(ds, StringTable.CachedText8222());

                    // Respaldo: ApplicationDataId con formato "Elemento|Tipo"
                    if (string.IsNullOrEmpty(elem) || string.IsNullOrEmpty(tipo))
                    {
                        // Fallback only fills labels that are still empty, e.g. "A|B" gives elem
                        // "A" and tipo "B"; a value without the separator yields one part and
                        // leaves both unchanged.
                        var partes = ds.ApplicationDataId?.Split(_sepMarca);
                        if (partes != null && partes.Length >= 2)
                        {
                            if (string.IsNullOrEmpty(elem)) elem = partes[0];
                            if (string.IsNullOrEmpty(tipo)) tipo = partes[1];
                        }
                    }

                    // Volume is summed over all solids, while length is the largest single
                    // bounding-box side found among them, not a sum.
                    var volumen = 0.0; // ft³
                    var largo = 0.0;   // ft (lado mayor de la bounding box de los sólidos)
                    foreach (var s in EnumerarSolidos(ds, opts))
                    {
                        volumen += s.Volume;
                        // Example: a solid whose box is 0.5 × 0.8 × 10 ft gives lado 10, which
                        // becomes largo if no other solid has a longer side.
                        var (ancho, prof, alto) = BoundingBoxSolido(s);
                        var lado = Math.Max(ancho, Math.Max(prof, alto));
                        if (lado > largo) largo = lado;
                    }

                    // An explicit length above 1e-6 ft wins over the geometric largo; either way
                    // feet are converted to metres, e.g. 10 ft gives 3.048 m.
                    var longitud = LeerParametroNumerico(ds, StringTable.CachedText8226()); // ft
                    var peso     = LeerParametroNumerico(ds, StringTable.CachedText8227());  // kg
                    // A missing count or one below 1 becomes 1; otherwise it is rounded
                    // half-to-even, so 2.6 gives 3 and 2.5 gives 2.
                    var cantidad = LeerParametroNumerico(ds, StringTable.CachedText8228());  // mínimo 1

                    // Empty element or type labels both fall back to the same default text;
                    // Subtipo and Seccion fall back to empty strings instead of null.
                    piezas.Add(new EncofradoPiezaLeida
                    {
                        Elemento = string.IsNullOrEmpty(elem) ? StringTable.CachedText8223() : elem,
                        Tipo     = string.IsNullOrEmpty(tipo) ? StringTable.CachedText8223() : tipo,
                        Subtipo  = LeerParametroTexto(ds, StringTable.CachedText8224()) ?? string.Empty,
                        Seccion  = LeerParametroTexto(ds, StringTable.CachedText8225()) ?? string.Empty,
                        VolumenM3 = volumen * FT3_A_M3,
                        LongitudM = (longitud.HasValue && longitud.GetValueOrDefault() > 1e-6 ? longitud.GetValueOrDefault() : largo) * FT_A_M,
                        PesoKg   = peso.GetValueOrDefault(),
                        Cantidad = cantidad.HasValue && cantidad.GetValueOrDefault() >= 1 ? (int)Math.Round(cantidad.GetValueOrDefault()) : 1
                    });
                }
                catch (Exception exPz)
                {
                    // The failing piece is left out of the result; its element id is logged.
                    AppLogger.LogWarning(string.Format(StringTable.CachedText8229(), ds?.Id, exPz.Message));
                }
            }

            return piezas;
        }

        /// <summary>Número del parámetro (Double) o null si falta/vacío.</summary>
        private static double? LeerParametroNumerico(Element e, string nombre)
        {
            // Only Double storage counts, so an integer parameter of the same name yields null;
            // the value is in Revit internal units, which is why callers treat lengths as feet.
            var p = e.LookupParameter(nombre);
            return (p != null && p.HasValue && p.StorageType == StorageType.Double) ? (double?)p.AsDouble() : null;
        }

        /// <summary>Texto del parámetro o null si falta/vacío.</summary>
        private static string LeerParametroTexto(Element e, string nombre)
        {
            // Only String storage counts; a stored empty string is returned as is, and callers
            // treat it like null through IsNullOrEmpty.
            var p = e.LookupParameter(nombre);
            return (p != null && p.HasValue && p.StorageType == StorageType.String) ? p.AsString() : null;
        }

        /// <summary>
        /// Enumera los sólidos con volumen de un elemento.
        /// </summary>
        private static IEnumerable<Solid> EnumerarSolidos(DirectShape ds, Options opts)
        {
            // Only top-level Solid objects are yielded; nested geometry instances are not
            // expanded, and solids of 1e-6 ft³ or less are skipped as empty.
            var geom = ds.get_Geometry(opts);
            if (geom == null) yield break;
            foreach (var obj in geom)
            {
                if (obj is Solid s && s.Volume > 1e-6) yield return s;
            }
        }

        /// <summary>
        /// Bounding box de un sólido: ancho/profundidad/alto en ft.
        /// </summary>
        private static (double ancho, double prof, double alto) BoundingBoxSolido(Solid s)
        {
            // Min starts at MaxValue and max at MinValue so the first point replaces both; XYZ is
            // immutable, so a new point is built for each axis that moves.
            var min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
            bool any = false;
            foreach (Edge e in s.Edges)
            {
                // The box comes from tessellated edge points in model axes, so curved edges are
                // sampled and a rotated piece gives the sides of its axis-aligned box.
                foreach (var pt in e.Tessellate())
                {
                    if (pt.X < min.X) min = new XYZ(pt.X, min.Y, min.Z);
                    if (pt.Y < min.Y) min = new XYZ(min.X, pt.Y, min.Z);
                    if (pt.Z < min.Z) min = new XYZ(min.X, min.Y, pt.Z);
                    if (pt.X > max.X) max = new XYZ(pt.X, max.Y, max.Z);
                    if (pt.Y > max.Y) max = new XYZ(max.X, pt.Y, max.Z);
                    if (pt.Z > max.Z) max = new XYZ(max.X, max.Y, pt.Z);
                    any = true;
                }
            }
            // A solid with no edge points yields zeros, which never raises largo in the caller.
            if (!any || min.X > max.X) return (0, 0, 0);
            return (max.X - min.X, max.Y - min.Y, max.Z - min.Z);
        }
        #endregion

        /// <summary>
        /// Calcula el resumen de metrados para una lista de elementos
        /// </summary>
        public ResumenEncofradoDto ObtenerResumen(
            IEnumerable<ElementoEncofrado> elementos,
            int numeroUsos = 1,
            FiltroMetradoDto filtro = null)
        {
            // A null sequence is treated as empty; ToList enumerates the input once before the
            // many passes below.
            var lista = elementos?.ToList() ?? new List<ElementoEncofrado>();

            // Uses below 1 are clamped to 1, which also keeps the division for AreaEfectiva from
            // dividing by zero.
            if (numeroUsos < 1) numeroUsos = 1;

            // Per-type areas match TipoEstructura against the same labels the extraction methods
            // assign, so an element with any other label counts only in AreaTotal; the level and
            // formwork-type dictionaries below skip null or empty keys, so their sums can be less
            // than AreaTotal.
            var resumen = new ResumenEncofradoDto
            {
                AreaTotal = lista.Sum(x => x.AreaEncofrado),
                AreaColumnas = lista.Where(x => x.TipoEstructura == StringTable.GetString1249()).Sum(x => x.AreaEncofrado),
                AreaVigas = lista.Where(x => x.TipoEstructura == StringTable.GetString1250()).Sum(x => x.AreaEncofrado),
                AreaLosas = lista.Where(x => x.TipoEstructura == StringTable.DecodedString260()).Sum(x => x.AreaEncofrado),
                AreaPlacas = lista.Where(x => x.TipoEstructura == StringTable.GetString1387()).Sum(x => x.AreaEncofrado),
                AreaZapatas = lista.Where(x => x.TipoEstructura == StringTable.GetCachedString847()).Sum(x => x.AreaEncofrado),
                AreaEscaleras = lista.Where(x => x.TipoEstructura == StringTable.GetString1388()).Sum(x => x.AreaEncofrado),
                NumeroUsos = numeroUsos,
                CantidadElementos = lista.Count
            };

            // Calcular área efectiva (distribuida por usos)
            resumen.AreaEfectiva = resumen.AreaTotal / numeroUsos;

            // Por nivel
            resumen.AreaPorNivel = lista
                .Where(x => !string.IsNullOrEmpty(x.Nivel))
                .GroupBy(x => x.Nivel)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.AreaEncofrado));

            // Por tipo de encofrado
            resumen.AreaPorTipo = lista
                .Where(x => !string.IsNullOrEmpty(x.TipoEncofrado))
                .GroupBy(x => x.TipoEncofrado)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.AreaEncofrado));

            // Calcular desperdicio. El valor manual de la UI siempre gana; si no existe, la regla regional
            // aporta el porcentaje/factor aplicable.
            var desperdicioEfectivo = WasteResolver.EffectiveWaste(
                filtro?.CalcularDesperdicio ?? true,
                filtro?.PorcentajeDesperdicio,
                _profile.Waste.Encofrado);
            // The resolver returns a fraction, stored here as a percentage, e.g. 0.05 becomes 5.
            resumen.PorcentajeDesperdicio = desperdicioEfectivo * 100;
            // Waste is applied after reuse: AreaTotal 120 m² with 3 uses and 0.05 waste gives 40 ×
            // 1.05 = 42 m².
            resumen.AreaConDesperdicio = resumen.AreaEfectiva * (1 + desperdicioEfectivo);

            // Counts elements whose FuenteArea, copied from the geometry measurement during
            // extraction, equals one particular source label.
            resumen.ElementosMedidos = lista.Count(x => x.FuenteArea == StringTable.GetString2382());

            return resumen;
        }

        #region Métodos privados de extracción

        /// <summary>
        /// Extrae encofrados de columnas
        /// </summary>
        private IEnumerable<ElementoEncofrado> ExtraerColumnas(FiltroMetradoDto filtro)
        {
            var lista = new List<ElementoEncofrado>();

            try
            {
                // The scope, not the whole document, decides which columns are considered.
                var columnas = _scope.GetElementsByCategory(BuiltInCategory.OST_StructuralColumns);

                foreach (var elem in columnas)
                {
                    // Only family instances are measured; anything else in the category is
                    // skipped.
                    if (!(elem is FamilyInstance fi)) continue;

                    var elemento = ExtraerDeElementoEstructural(fi);
                    if (elemento != null && AplicaFiltro(elemento, filtro))
                    {
                        lista.Add(elemento);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here ends the loop, returning the columns collected before it.
                AppLogger.LogException(ex, StringTable.CachedText8230());
            }

            return lista;
        }

        /// <summary>
        /// Extrae encofrados de vigas
        /// </summary>
        private IEnumerable<ElementoEncofrado> ExtraerVigas(FiltroMetradoDto filtro)
        {
            var lista = new List<ElementoEncofrado>();

            try
            {
                var vigas = _scope.GetElementsByCategory(BuiltInCategory.OST_StructuralFraming);

                foreach (var elem in vigas)
                {
                    if (!(elem is FamilyInstance fi)) continue;
                    // Only framing placed as a beam is kept; braces and other framing uses are
                    // skipped.
                    if (fi.StructuralType != StructuralType.Beam) continue;
                    if (fi.StructuralMaterialType == StructuralMaterialType.Steel) continue; // las vigas de acero no se encofran

                    var elemento = ExtraerDeVigaEstructural(fi);
                    if (elemento != null && AplicaFiltro(elemento, filtro))
                    {
                        lista.Add(elemento);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.CachedText8231());
            }

            return lista;
        }

        /// <summary>
        /// Extrae encofrados de losas.
        /// Excluye acabados y losas no estructurales.
        /// </summary>
        private IEnumerable<ElementoEncofrado> ExtraerLosas(FiltroMetradoDto filtro)
        {
            var lista = new List<ElementoEncofrado>();

            try
            {
                var losas = _scope.GetElementsByCategory(BuiltInCategory.OST_Floors);

                foreach (var elem in losas)
                {
                    if (!(elem is Floor floor)) continue;
                    // Floors carrying a finish are skipped before the structural check.
                    if (ElementFinishes.HasFinish(floor)) continue;
                    if (!ConcreteQuantityExtractor.IsStructuralFloor(floor)) continue;

                    var elemento = ExtraerDeLosa(floor);
                    if (elemento != null && AplicaFiltro(elemento, filtro))
                    {
                        lista.Add(elemento);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.CachedText8232());
            }

            return lista;
        }

        /// <summary>
        /// Extrae encofrados de muros estructurales
        /// </summary>
        private IEnumerable<ElementoEncofrado> ExtraerPlacas(FiltroMetradoDto filtro)
        {
            var lista = new List<ElementoEncofrado>();

            try
            {
                // Walls pass three gates: the Wall type, no finish, and a bearing or shear
                // structural usage.
                var muros = _scope.GetElementsByCategory(BuiltInCategory.OST_Walls);

                foreach (var elem in muros)
                {
                    if (!(elem is Wall wall)) continue;
                    if (ElementFinishes.HasFinish(wall)) continue;
                    // Solo muros estructurales
                    if (!EsMuroEstructural(wall)) continue;

                    var elemento = ExtraerDeMuro(wall);
                    if (elemento != null && AplicaFiltro(elemento, filtro))
                    {
                        lista.Add(elemento);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.CachedText8233());
            }

            return lista;
        }

        /// <summary>
        /// Extrae encofrados de cimentaciones
        /// </summary>
        private IEnumerable<ElementoEncofrado> ExtraerZapatas(FiltroMetradoDto filtro)
        {
            var lista = new List<ElementoEncofrado>();

            try
            {
                var zapatas = _scope.GetElementsByCategory(BuiltInCategory.OST_StructuralFoundation);

                foreach (var elem in zapatas)
                {
                    // Foundations get no type check here; any element in the category goes to the
                    // shared measurement, which returns null when it cannot measure it.
                    var elemento = ExtraerDeCimentacion(elem);
                    if (elemento != null && AplicaFiltro(elemento, filtro))
                    {
                        lista.Add(elemento);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.CachedText8234());
            }

            return lista;
        }

        /// <summary>
        /// Extrae encofrados de escaleras
        /// </summary>
        private IEnumerable<ElementoEncofrado> ExtraerEscaleras(FiltroMetradoDto filtro)
        {
            var lista = new List<ElementoEncofrado>();

            try
            {
                var escaleras = _scope.GetElementsByCategory(BuiltInCategory.OST_Stairs);

                foreach (var elem in escaleras)
                {
                    // Stairs likewise pass straight to the shared measurement, which decides
                    // whether they produce formwork.
                    var elemento = ExtraerDeEscalera(elem);
                    if (elemento != null && AplicaFiltro(elemento, filtro))
                    {
                        lista.Add(elemento);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, StringTable.CachedText8235());
            }

            return lista;
        }

        #endregion

        #region Métodos de extracción detallada

        /// <summary>
        /// Base común: área de encofrado según las caras que corresponden al tipo de
        /// elemento, más altura y perímetro medidos desde la geometría.
        /// </summary>
        private ElementoEncofrado ExtraerDeElementoEstructural(Element elem, ElementKind tipo, string nombreFallback, string tipoEstructura, string tipoEncofrado, string partidaS10 = null)
        {
            // Shared pipeline for every category: the element kind selects which faces count,
            // their measured areas are summed, and null is returned whenever the kind has no
            // faces, the geometry could not be measured or the area is not positive.
            try
            {
                var caras = KindMapper.FlagsForKind(tipo);
                // A kind that maps to no faces yields null, so the element drops out of the
                // takeoff without a log entry.
                if (caras == FinishSide.Ninguna) return null;

                var medida = GeometryAreas.GetFaceAreas(elem);
                if (!medida.EsMedida) return null;

                // Only the faces selected by the kind's flags are added; the decimal total is
                // converted to double for the model.
                var area = (double)medida.SumFlags(caras);
                if (area <= 0) return null;

                // The bounding height is passed as decimal to GetLateralArea, and that result is
                // what goes into Perimetro; some callers overwrite Altura or Perimetro afterwards.
                var altura = (double)GeometryAreas.GetBoundingHeight(elem);
                var perimetro = (double)GeometryAreas.GetLateralArea(elem, (decimal)altura);

                // ElementId and ElementoConcretoId are the same id because the formwork is
                // measured from the concrete element itself; NumeroUsos starts at 1, and reuse is
                // applied only in ObtenerResumen.
                var elemento = new ElementoEncofrado
                {
                    ElementId = ModelExtensions.ElementIdToLong(elem.Id),
                    Nombre = elem.Name ?? nombreFallback,
                    TipoEstructura = tipoEstructura,
                    TipoEncofrado = tipoEncofrado,
                    Nivel = _revitService.GetLevelName(elem),
                    AreaEncofrado = area,
                    Perimetro = perimetro,
                    Altura = altura,
                    FuenteArea = medida.Fuente,
                    NumeroUsos = 1,
                    ElementoConcretoId = ModelExtensions.ElementIdToLong(elem.Id),
                    PartidaS10 = partidaS10 ?? _profile.CostCodes.Encofrado(tipo)
                };

                return elemento;
            }
            catch (Exception ex)
            {
                // A failure is logged with the element id and returns null, which the category
                // loop skips.
                AppLogger.LogWarning(string.Format(StringTable.CachedText8236(), elem?.Id, ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Columns use one label as both name fallback and structural type; the formwork type comes
        /// from the family name.
        /// </summary>
        private ElementoEncofrado ExtraerDeElementoEstructural(FamilyInstance fi)
            => ExtraerDeElementoEstructural(fi, ElementKind.Columna, StringTable.GetString1249(), StringTable.GetString1249(), ObtenerTipoEncofradoDesdeConcreto(fi));

        private ElementoEncofrado ExtraerDeVigaEstructural(FamilyInstance fi)
        {
            var elemento = ExtraerDeElementoEstructural(fi, ElementKind.Viga, StringTable.GetString1250(), StringTable.GetString1250(), StringTable.LazyText8237());
            if (elemento == null) return null;
            // Beams also record their curve length, which the shared pipeline does not set.
            elemento.Longitud = (double)GeometryAreas.GetCurveLength(fi);
            return elemento;
        }

        private ElementoEncofrado ExtraerDeLosa(Floor floor)
        {
            var elemento = ExtraerDeElementoEstructural(floor, ElementKind.Losa, StringTable.DecodedString260(), StringTable.DecodedString260(), DeterminarTipoEncofradoLosa(floor));
            if (elemento == null) return null;

            // Altura is replaced by the floor thickness in metres whenever the thickness parameter
            // has a value; otherwise the bounding height stays.
            var thickParam = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
            if (thickParam != null && thickParam.HasValue)
                elemento.Altura = UnitUtils.ConvertFromInternalUnits(thickParam.AsDouble(), UnitTypeId.Meters);
            return elemento;
        }

        private ElementoEncofrado ExtraerDeMuro(Wall wall)
        {
            var elemento = ExtraerDeElementoEstructural(wall, ElementKind.Placa, StringTable.GetString1387(), StringTable.GetString1387(), StringTable.LazyText8238());
            if (elemento == null) return null;

            // For walls the curve length replaces the value the shared pipeline put in Perimetro.
            elemento.Longitud = (double)GeometryAreas.GetCurveLength(wall);
            elemento.Perimetro = elemento.Longitud;
            return elemento;
        }

        /// <summary>
        /// Foundations and stairs use the shared pipeline unchanged, differing only in kind, labels
        /// and formwork type.
        /// </summary>
        private ElementoEncofrado ExtraerDeCimentacion(Element foundation)
            => ExtraerDeElementoEstructural(foundation, ElementKind.Zapata, StringTable.GetCachedString847(), StringTable.GetCachedString847(), StringTable.LazyText8237());

        private ElementoEncofrado ExtraerDeEscalera(Element stair)
            => ExtraerDeElementoEstructural(stair, ElementKind.Escalera, StringTable.GetString1388(), StringTable.GetString1388(), StringTable.LazyText8239());

        /// <summary>
        /// Determina el tipo de encofrado de la losa según el nombre de su tipo y su espesor.
        /// </summary>
        private string DeterminarTipoEncofradoLosa(Floor floor)
        {
            try
            {
                // Falls back from the floor type name to the element name, then to a fixed text,
                // so the upper-casing below never sees null.
                var typeName = floor.FloorType?.Name ?? floor.Name ?? StringTable.DecodedString195();
                // Upper-cased with the invariant culture, so the keyword checks match regardless
                // of case in the model.
                var nameUpper = typeName.ToUpperInvariant();

                // Keyword groups are tried in order and the first match wins; a name matching no
                // group falls through to the thickness rule.
                if (nameUpper.Contains(StringTable.LazyText8240()) ||
                    nameUpper.Contains(StringTable.LazyText8241()) ||
                    nameUpper.Contains(StringTable.LazyText8242()))
                {
                    return StringTable.LazyText8243();
                }

                if (nameUpper.Contains(StringTable.LazyText8244()) ||
                    nameUpper.Contains(StringTable.LazyText8245()))
                {
                    return StringTable.LazyText8246();
                }

                if (nameUpper.Contains(StringTable.LazyText8247()) ||
                    nameUpper.Contains(StringTable.LazyText8248()))
                {
                    return StringTable.LazyText8249();
                }

                // Por espesor
                var thickness = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                if (thickness != null && thickness.HasValue)
                {
                    // Thickness converted from feet to metres for the 0.25 m threshold: 0.30 m
                    // returns the same type as the first keyword group, 0.20 m the same as the
                    // second group.
                    var espesor = UnitUtils.ConvertFromInternalUnits(thickness.AsDouble(), UnitTypeId.Meters);
                    // Losas de 25 cm o más
                    return espesor >= 0.25 ? StringTable.LazyText8243() : StringTable.LazyText8246();
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning(string.Format(StringTable.LazyText8250(), floor?.Id, ex.Message));
            }

            // Reached when no keyword matched and the thickness has no value, or after an
            // exception; it matches the second keyword group's type.
            return StringTable.LazyText8246();
        }

        /// <summary>
        /// Determina si un muro debe encofrarse: solo muros de uso estructural
        /// portante (Bearing) o de corte (Shear).
        /// </summary>
        private bool EsMuroEstructural(Wall wall)
        {
            try
            {
                // Only bearing or shear usage qualifies; if reading the usage throws, the catch
                // excludes the wall.
                var usage = wall.StructuralUsage;
                return usage == StructuralWallUsage.Bearing || usage == StructuralWallUsage.Shear;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Tipo de encofrado según el nombre de la familia del elemento.</summary>
        private string ObtenerTipoEncofradoDesdeConcreto(FamilyInstance fi)
        {
            try
            {
                // Family names are lower-cased here, while slab type names are upper-cased; a
                // missing symbol or family name falls back to a fixed text.
                var familyName = fi.Symbol?.FamilyName?.ToLower() ?? StringTable.DecodedString195();

                // The first keyword pair is checked before the second test, so a name matching
                // both gets the first type; anything else gets the default also used by the catch.
                if (familyName.Contains(StringTable.LazyText8251()) || familyName.Contains(StringTable.LazyText8252()))
                {
                    return StringTable.LazyText8253();
                }

                if (familyName.Contains(StringTable.GetString664()))
                {
                    return StringTable.LazyText8238();
                }

                return StringTable.LazyText8237();
            }
            catch
            {
                return StringTable.LazyText8237();
            }
        }

        /// <summary>
        /// Verifica si un elemento cumple con los filtros
        /// </summary>
        private bool AplicaFiltro(ElementoEncofrado elemento, FiltroMetradoDto filtro)
        {
            // With no filter every element passes.
            if (filtro == null) return true;

            // Filtro por nivel
            if (filtro.Niveles != null && filtro.Niveles.Any())
            {
                // An element without a level is compared as an empty string, so it passes only if
                // the level list contains an empty string.
                if (!filtro.Niveles.Contains(elemento.Nivel ?? string.Empty))
                    return false;
            }

            // Filtro por tipo de elemento
            if (filtro.TiposElemento != null && filtro.TiposElemento.Any())
            {
                // Element types match the TipoEstructura labels assigned during extraction,
                // compared exactly.
                if (!filtro.TiposElemento.Contains(elemento.TipoEstructura))
                    return false;
            }

            // Filtro por tipo de encofrado
            if (!string.IsNullOrEmpty(filtro.TipoEncofrado) &&
                elemento.TipoEncofrado != filtro.TipoEncofrado)
                return false;

            // All three checks must pass; a null or empty list, or an empty TipoEncofrado,
            // disables that check.
            return true;
        }

        #endregion
    }
}
