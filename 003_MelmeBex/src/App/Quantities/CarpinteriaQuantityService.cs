/*
 * Reads doors, windows and casework or furniture from the elements the scope collector reports as
 * visible, and turns each family instance into an ElementoCarpinteria with sizes in meters,
 * finish, level, linked-document title, material, wood or glass type, budget item and a
 * data-quality note. Each public extractor sends one category through ExtraerCategoria with its
 * own mapper; the mappers share the dimension, text and material helpers. Mappers write
 * NotaCalidad in a fixed order, and ResolverMaterial only fills it when it is still empty.
 * ObtenerResumen then counts and sums the lists, extracting them itself when none are passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Addin.BrickPlacement;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.Metrados;
using Diagnostics2;
using Excavation;

namespace App.Quantities
{
    public class CarpinteriaQuantityService : MelmeBex.Models.Metrados.ICarpinteriaService
    {
        public const string SinMaterial = "Material sin dato";
        private readonly RevitDocumentService _revitService;
        private readonly ScopeCollector _scope;

        /// <summary>
        /// The service must not be null, or this throws ArgumentNullException; the scope collector
        /// is taken from it once and reused for every extraction.
        /// </summary>
        public CarpinteriaQuantityService(RevitDocumentService revitService)
        {
            _revitService = revitService ?? throw new ArgumentNullException(StringTable.CachedText8009());
            _scope = revitService.Scope;
        }

        /// <summary>
        /// Doors and windows are resolved with glass preferred when the instance's materials are
        /// searched, and each carries its own budget-item table.
        /// </summary>
        public IEnumerable<ElementoCarpinteria> ExtraerPuertas(FiltroMetradoDto? filtro = null) =>
            ExtraerCategoria(BuiltInCategory.OST_Doors, StringTable.GetCachedString3617(), filtro, MapearPuerta);

        public IEnumerable<ElementoCarpinteria> ExtraerVentanas(FiltroMetradoDto? filtro = null) =>
            ExtraerCategoria(BuiltInCategory.OST_Windows, StringTable.GetCachedString3618(), filtro, MapearVentana);

        /// <summary>
        /// Casework is read first and furniture appended after it, so the result keeps that order;
        /// loose furniture whose family name matches none of the carpentry keywords is mapped to
        /// null and dropped.
        /// </summary>
        public IEnumerable<ElementoCarpinteria> ExtraerMuebles(FiltroMetradoDto? filtro = null)
        {
            var resultado = ExtraerCategoria(BuiltInCategory.OST_Casework, StringTable.CachedText8126(), filtro, MapearMuebleEmpotrado).ToList();
            resultado.AddRange(ExtraerCategoria(BuiltInCategory.OST_Furniture, StringTable.CachedText8127(), filtro, MapearMuebleSuelto));
            return resultado;
        }

        /// <summary>
        /// Collects one category: non-FamilyInstance elements are skipped, each mapper call is
        /// guarded, and the filter runs on the mapped element, so mapper warnings are logged even
        /// for elements the filter would reject.
        /// </summary>
        private List<ElementoCarpinteria> ExtraerCategoria(
            BuiltInCategory categoria,
            string rotulo,
            FiltroMetradoDto? filtro,
            Func<FamilyInstance, ElementoCarpinteria?> crear)
        {
            var resultado = new List<ElementoCarpinteria>();
            try
            {
                foreach (var e in _scope.GetVisibleElementsByCategory(categoria))
                {
                    if (e is not FamilyInstance instancia)
                    {
                        continue;
                    }

                    ElementoCarpinteria? elemento;
                    try
                    {
                        // A mapper may return null to reject an element without any log entry;
                        // only a thrown exception is logged.
                        elemento = crear(instancia);
                    }
                    catch (Exception ex)
                    {
                        // A failing element is logged with the category label and its id and
                        // skipped, so one bad instance does not stop the rest.
                        AppLogger.LogWarning(string.Format(StringTable.CachedText8128(), rotulo, instancia.Id, ex.Message));
                        continue;
                    }

                    if (elemento != null && CoincideFiltro(elemento, filtro))
                    {
                        resultado.Add(elemento);
                    }
                }

                AppLogger.LogInfo(string.Format(StringTable.CachedText8129(), rotulo, resultado.Count));
            }
            catch (Exception ex)
            {
                // Failures outside a single element, such as during enumeration, are logged and
                // whatever was gathered so far is still returned, never null.
                AppLogger.LogException(ex, StringTable.CachedText8130() + rotulo);
            }

            return resultado;
        }

        /// <summary>
        /// Builds a door from the shared fields, then sets material and wood type and picks a
        /// budget item from the material.
        /// </summary>
        private ElementoCarpinteria MapearPuerta(FamilyInstance a)
        {
            var puerta = MapearBase(a, StringTable.GetStringSlot3009());
            // Doors pass true here, so a glass-class material is sought first and any material
            // only after that.
            var (material, tipoMadera) = ResolverMaterial(a, true, puerta);
            puerta.Material = material;
            puerta.TipoMadera = tipoMadera;
            // The first equal material wins; an unmatched material gets the same budget item as
            // the first branch.
            puerta.PartidaS10 =
                material == StringTable.GetStringSlot2929() ? StringTable.GetString2626() :
                material == StringTable.CachedText8131() ? StringTable.GetString2628() :
                material == StringTable.CachedText8132() ? StringTable.GetStringSlot3097() :
                material == StringTable.PooledString5587() ? StringTable.CachedText8135() :
                material == StringTable.CachedText8133() ? StringTable.CachedText8136() :
                material == StringTable.CachedText8134() ? StringTable.CachedText8137() :
                StringTable.GetString2626();
            return puerta;
        }

        /// <summary>
        /// Builds a window like a door, but TipoMadera holds the glass type instead of the wood
        /// type returned by ResolverMaterial.
        /// </summary>
        private ElementoCarpinteria MapearVentana(FamilyInstance a)
        {
            var ventana = MapearBase(a, StringTable.GetStringSlot3016());
            var (material, _) = ResolverMaterial(a, true, ventana);
            ventana.Material = material;
            ventana.TipoMadera = DeterminarTipoVidrio(a);
            // With no thickness parameter above zero, the thickness is read from millimeters in
            // the type name, for example 6 giving 0.006.
            if (ventana.Espesor <= 0)
            {
                ventana.Espesor = ExtraerEspesorDelTipo(a.Symbol?.Name);
            }
            // Unmatched materials fall back to the same item as the first branch.
            ventana.PartidaS10 =
                material == StringTable.CachedText8132() ? StringTable.GetString2630() :
                material == StringTable.CachedText8134() ? StringTable.GetString2632() :
                material == StringTable.GetStringSlot2929() ? StringTable.GetString2658() :
                material == StringTable.PooledString5587() ? StringTable.CachedText8138() :
                StringTable.GetString2630();
            return ventana;
        }

        /// <summary>
        /// Fills the fields doors and windows share; dimensions come from ExtraerDimension, so a
        /// missing one is 0 and the area becomes 0 too.
        /// </summary>
        private ElementoCarpinteria MapearBase(FamilyInstance a, string tipoCarpinteria)
        {
            var ancho = ExtraerDimension(a, ParamsAncho);
            var alto = ExtraerDimension(a, ParamsAlto);
            // Type name is preferred, then the instance name, then a fixed table string.
            var nombreTipo = a.Symbol?.Name ?? a.Name ?? StringTable.DecodedString195();

            // Area is width times height in square meters, for example 0.9 × 2.1 = 1.89; Vinculo
            // is the document title only when the instance comes from a linked model.
            var elemento = new ElementoCarpinteria
            {
                ElementId = ModelExtensions.ElementIdToLong(a.Id),
                Nombre = tipoCarpinteria + StringTable.GetString1370() + nombreTipo,
                TipoCarpinteria = tipoCarpinteria,
                Ancho = ancho,
                Alto = alto,
                Area = ancho * alto,
                Espesor = ExtraerDimension(a, ParamsEspesor),
                Cantidad = 1,
                Acabado = ExtraerTexto(a, StringTable.LookupString6509(), StringTable.GetCachedString929(), StringTable.CachedText8139()),
                Nivel = _revitService.GetLevelName(a),
                Vinculo = a.Document.IsLinked ? a.Document.Title : null,
                FuenteCantidad = StringTable.CachedText8043(),
            };

            // Set before ResolverMaterial runs, so this missing-size note takes priority over any
            // material note for doors and windows.
            if (ancho <= 0 || alto <= 0)
            {
                elemento.NotaCalidad = StringTable.CachedText8140();
            }

            return elemento;
        }

        /// <summary>
        /// Maps casework or furniture, taking sizes from parameters and falling back to the
        /// geometry box for each value that is missing.
        /// </summary>
        private ElementoCarpinteria? MapearMobiliario(FamilyInstance a, bool esEmpotrado)
        {
            // Computed up front even when every parameter is present.
            var (boxAncho, boxProfundidad, boxAlto) = CajaGeometrica(a);
            var ancho = ExtraerDimension(a, ParamsAncho);
            var alto = ExtraerDimension(a, ParamsAlto);
            var fondo = ExtraerDimension(a, ParamsFondo);

            var usoCaja = false;
            // Only a width or height taken from the box marks the element as box-sized; a depth
            // from the box does not.
            if (ancho <= 0 && boxAncho > 0) { ancho = boxAncho; usoCaja = true; }
            if (alto <= 0 && boxAlto > 0) { alto = boxAlto; usoCaja = true; }
            if (fondo <= 0 && boxProfundidad > 0) fondo = boxProfundidad;

            var nombreFamilia = a.Symbol?.FamilyName ?? StringTable.DecodedString195();
            var nombreTipo = a.Symbol?.Name ?? StringTable.DecodedString195();
            // The label is chosen from the family and type names joined together, and it drives
            // both TipoCarpinteria and the budget item.
            var etiqueta = DeterminarEtiquetaTipo(nombreFamilia + StringTable.DecodedString199() + nombreTipo, esEmpotrado);

            // Espesor holds the depth here, not a panel thickness; an unmatched label gets the
            // same budget item as the first branch.
            var resultado = new ElementoCarpinteria
            {
                ElementId = ModelExtensions.ElementIdToLong(a.Id),
                Nombre = etiqueta + StringTable.GetString1370() + nombreTipo,
                TipoCarpinteria = etiqueta,
                Ancho = ancho,
                Alto = alto,
                Area = ancho * alto,
                Espesor = fondo,
                Cantidad = 1,
                Acabado = ExtraerTexto(a, StringTable.LookupString6509(), StringTable.GetCachedString929()),
                Nivel = _revitService.GetLevelName(a),
                Vinculo = a.Document.IsLinked ? a.Document.Title : null,
                PartidaS10 =
                    etiqueta == StringTable.CachedText8141() ? StringTable.GetString2601() :
                    etiqueta == StringTable.CachedText8142() ? StringTable.CachedText8148() :
                    etiqueta == StringTable.CachedText8143() ? StringTable.CachedText8149() :
                    etiqueta == StringTable.CachedText8144() ? StringTable.CachedText8150() :
                    etiqueta == StringTable.CachedText8145() ? StringTable.CachedText8151() :
                    etiqueta == StringTable.CachedText8146() ? StringTable.CachedText8152() :
                    etiqueta == StringTable.CachedText8147() ? StringTable.CachedText8153() :
                    StringTable.GetString2601(),
                FuenteCantidad = usoCaja ? StringTable.GetString2382() : StringTable.CachedText8043(),
            };

            // Furniture passes false, so no glass preference; this may already set a note when the
            // material came from the name or was not found.
            var (material, tipoMadera) = ResolverMaterial(a, false, resultado);
            resultado.Material = material;
            resultado.TipoMadera = tipoMadera;

            // A missing size overwrites any material note; the box note is written only when no
            // other note exists.
            if (ancho <= 0 || alto <= 0)
            {
                resultado.NotaCalidad = StringTable.CachedText8154();
            }
            else if (usoCaja && resultado.NotaCalidad == null)
            {
                resultado.NotaCalidad = StringTable.CachedText8155();
            }

            return resultado;
        }

        /// <summary>
        /// Searches the instance before its type, and within each the parameters in array order;
        /// the first double value above 1e-6 internal units wins and is returned in meters.
        /// </summary>
        private static double ExtraerDimension(FamilyInstance a, BuiltInParameter[] parametros)
        {
            foreach (var origen in new Element?[] { a, a.Symbol })
            {
                if (origen == null)
                {
                    continue;
                }

                foreach (var bip in parametros)
                {
                    try
                    {
                        // A parameter that throws is logged and the next one is tried, so one
                        // failing parameter does not end the search.
                        var p = origen.get_Parameter(bip);
                        if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                        {
                            var raw = p.AsDouble();
                            if (raw > 1e-6)
                            {
                                return UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.Meters);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.CachedText8156(), e);
                    }
                }
            }
            // 0 means no usable value; callers treat any value of 0 or less as missing.
            return 0;
        }

        /// <summary>
        /// Measures the bounding box of the instance's original geometry at fine detail, taking X
        /// as width, Y as depth and Z as height, in meters.
        /// </summary>
        private static (double Ancho, double Profundidad, double Alto) CajaGeometrica(FamilyInstance instancia)
        {
            try
            {
                var opciones = new Options { DetailLevel = ViewDetailLevel.Fine };
                var bb = instancia.GetOriginalGeometry(opciones)?.GetBoundingBox();
                if (bb == null)
                {
                    // No geometry or no box gives zeros, which callers read as missing.
                    return (0, 0, 0);
                }

                var min = bb.Min;
                var max = bb.Max;
                return (
                    UnitUtils.ConvertFromInternalUnits(max.X - min.X, UnitTypeId.Meters),
                    UnitUtils.ConvertFromInternalUnits(max.Y - min.Y, UnitTypeId.Meters),
                    UnitUtils.ConvertFromInternalUnits(max.Z - min.Z, UnitTypeId.Meters));
            }
            catch (Exception e)
            {
                // Any failure also yields zeros, so a bad geometry only loses the fallback.
                ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.CachedText8157(), e);
                return (0, 0, 0);
            }
        }

        /// <summary>
        /// Looks up parameters by name, instance before type, and returns the first non-blank value
        /// trimmed; a parameter holding an element id is read as that material's name.
        /// </summary>
        private static string? ExtraerTexto(FamilyInstance a, params string[] nombres)
        {
            foreach (var origen in new Element?[] { a, a.Symbol })
            {
                if (origen == null)
                {
                    continue;
                }

                foreach (var nombre in nombres)
                {
                    try
                    {
                        var p = origen.LookupParameter(nombre);
                        if (p == null || !p.HasValue)
                        {
                            continue;
                        }

                        string? texto = p.StorageType switch
                        {
                            StorageType.String => p.AsString(),
                            StorageType.ElementId => MaterialVolumes.MaterialNameById(origen.Document, p.AsElementId()),
                            _ => null,
                        };

                        if (!string.IsNullOrWhiteSpace(texto))
                        {
                            return texto.Trim();
                        }
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.CachedText8158(), e);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves material and wood type in three steps: classify a material found on the
        /// instance, else classify the family and type names, else return the raw material name or
        /// a fallback text.
        /// </summary>
        private static (string Material, string TipoMadera) ResolverMaterial(FamilyInstance a, bool preferirVidrio, ElementoBase elemento)
        {
            ClaseMaterial? preferida = preferirVidrio ? ClaseMaterial.Vidrio : (ClaseMaterial?)null;
            // When no glass-class material exists, any material is tried, so doors and windows
            // still get a material.
            var encontrado = MaterialVolumes.FirstMaterialOfClass(a, preferida) ?? MaterialVolumes.FirstMaterialOfClass(a, null);
            var porMaterial = encontrado.HasValue ? ClasificarTexto(encontrado.Value.Item1, encontrado.Value.Item2) : null;
            if (porMaterial.HasValue)
            {
                return porMaterial.Value;
            }

            // Passing ClaseMaterial.Otro means only the keyword checks can match from the names.
            var porNombre = ClasificarTexto(a.Symbol?.FamilyName + StringTable.DecodedString199() + a.Symbol?.Name, ClaseMaterial.Otro);
            if (porNombre.HasValue)
            {
                // The note is only written when empty, so an earlier note from the mapper is kept.
                if (elemento.NotaCalidad == null)
                {
                    elemento.NotaCalidad = StringTable.CachedText8159();
                }
                return porNombre.Value;
            }

            if (elemento.NotaCalidad == null)
            {
                elemento.NotaCalidad = StringTable.CachedText8160();
            }

            var nombre = encontrado?.Item1;
            // The unclassified material's own name is kept if present; the second value is always
            // the same table string on this path.
            return (!string.IsNullOrEmpty(nombre) ? nombre! : StringTable.CachedText8161(), StringTable.DecodedString195());
        }

        /// <summary>
        /// Keyword checks run in fixed order on the normalized text and the first hit wins, so a
        /// text with several keywords takes the earliest one; only then is the material class used.
        /// </summary>
        private static (string Material, string TipoMadera)? ClasificarTexto(string? texto, ClaseMaterial clase)
        {
            var normalizado = MelmeBex.Models.Metrados.ClasificadorMaterial.Normalizar(texto);
            if (normalizado.Contains(StringTable.CachedText8162())) return (StringTable.CachedText8132(), StringTable.DecodedString195());
            if (normalizado.Contains(StringTable.CachedText8163()) || normalizado.Contains(StringTable.CachedText8164())) return (StringTable.CachedText8134(), StringTable.DecodedString195());
            if (normalizado.Contains(StringTable.CachedText8165()) || normalizado.Contains(StringTable.CachedText8166())) return (StringTable.CachedText8131(), StringTable.DecodedString195());
            if (normalizado.Contains(StringTable.CachedText8167())) return (StringTable.CachedText8168(), StringTable.DecodedString195());
            // These four branches share one material and differ only in the wood type.
            if (normalizado.Contains(StringTable.LookupString6528())) return (StringTable.GetStringSlot2929(), StringTable.CachedText8169());
            if (normalizado.Contains(StringTable.LookupString6527())) return (StringTable.GetStringSlot2929(), StringTable.CachedText8170());
            if (normalizado.Contains(StringTable.CachedText8171())) return (StringTable.GetStringSlot2929(), StringTable.CachedText8172());
            if (normalizado.Contains(StringTable.CachedText8173()) || normalizado.Contains(StringTable.CachedText8174()) || normalizado.Contains(StringTable.CachedText8175())) return (StringTable.GetStringSlot2929(), StringTable.CachedText8176());

            // A non-zero class passed in is used as given; only a zero class makes the text itself
            // be classified.
            switch (clase != 0 ? clase : MelmeBex.Models.Metrados.ClasificadorMaterial.Clasificar(null, texto))
            {
                case ClaseMaterial.Madera:
                    return (StringTable.GetStringSlot2929(), StringTable.DecodedString195());
                case ClaseMaterial.Metal:
                    return (StringTable.PooledString5587(), StringTable.DecodedString195());
                case ClaseMaterial.Vidrio:
                    return (StringTable.CachedText8133(), StringTable.DecodedString195());
                case ClaseMaterial.Vinilico:
                    return (StringTable.CachedText8134(), StringTable.DecodedString195());
                // Classes other than the four cases give null, which tells the caller to try the
                // next step.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Picks a glass type by keywords in the first glass-class layer's name joined with the
        /// type name, checked in order.
        /// </summary>
        private static string DeterminarTipoVidrio(FamilyInstance a)
        {
            // With no glass layer FirstOrDefault gives a default tuple, so the name is null and
            // only the type name is searched.
            var vidrio = MaterialVolumes.MaterialLayerVolumes(a).FirstOrDefault(m => m.Item2 == ClaseMaterial.Vidrio).Item1;
            var normalizado = MelmeBex.Models.Metrados.ClasificadorMaterial.Normalizar(vidrio + StringTable.DecodedString199() + a.Symbol?.Name);
            if (normalizado.Contains(StringTable.CachedText8177()) || normalizado.Contains(StringTable.CachedText8178())) return StringTable.CachedText8179();
            if (normalizado.Contains(StringTable.LookupString6548()) || normalizado.Contains(StringTable.CachedText8180())) return StringTable.CachedText8181();
            if (normalizado.Contains(StringTable.CachedText8182()) || normalizado.Contains(StringTable.CachedText8183())) return StringTable.CachedText8184();
            if (normalizado.Contains(StringTable.CachedText8185()) || normalizado.Contains(StringTable.CachedText8186()) || normalizado.Contains(StringTable.CachedText8187())) return StringTable.CachedText8188();
            // With no keyword hit the glass layer's own name is returned, or a fixed table string
            // when there is none.
            return string.IsNullOrWhiteSpace(vidrio) ? StringTable.DecodedString195() : vidrio;
        }

        /// <summary>
        /// Reads an integer from the lowercased type name through a table regex; only values from 3
        /// to 25 are accepted as millimeters and turned into meters, anything else gives 0.
        /// </summary>
        private static double ExtraerEspesorDelTipo(string? nombreTipo)
        {
            var coincidencia = Regex.Match((nombreTipo ?? StringTable.DecodedString195()).ToLowerInvariant(), StringTable.CachedText8189());
            return coincidencia.Success && int.TryParse(coincidencia.Groups[1].Value, out var milimetros) && milimetros >= 3 && milimetros <= 25
                ? milimetros / 1000d
                : 0d;
        }

        /// <summary>
        /// Order matters: the category-specific parameter is tried before the generic and family
        /// width or height parameters.
        /// </summary>
        private static readonly BuiltInParameter[] ParamsAncho = { BuiltInParameter.DOOR_WIDTH, BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.CASEWORK_WIDTH, BuiltInParameter.FURNITURE_WIDTH, BuiltInParameter.GENERIC_WIDTH, BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM };
        private static readonly BuiltInParameter[] ParamsAlto = { BuiltInParameter.DOOR_HEIGHT, BuiltInParameter.WINDOW_HEIGHT, BuiltInParameter.CASEWORK_HEIGHT, BuiltInParameter.FURNITURE_HEIGHT, BuiltInParameter.GENERIC_HEIGHT, BuiltInParameter.FAMILY_HEIGHT_PARAM, BuiltInParameter.FAMILY_ROUGH_HEIGHT_PARAM };
        private static readonly BuiltInParameter[] ParamsEspesor = { BuiltInParameter.FAMILY_THICKNESS_PARAM, BuiltInParameter.GENERIC_THICKNESS, BuiltInParameter.FAMILY_THICKNESS_PARAM };
        private static readonly BuiltInParameter[] ParamsFondo = { BuiltInParameter.CASEWORK_DEPTH, BuiltInParameter.CASEWORK_DEPTH };

        private ElementoCarpinteria? MapearMuebleEmpotrado(FamilyInstance a) => this.MapearMobiliario(a, true);

        /// <summary>
        /// Loose furniture is kept only when its family name matches a carpentry keyword.
        /// </summary>
        private ElementoCarpinteria? MapearMuebleSuelto(FamilyInstance a) => EsMuebleCarpinteria(a) ? this.MapearMobiliario(a, false) : null;

        /// <summary>
        /// True when the normalized family name contains any of the listed keywords; a missing
        /// symbol leaves only the normalized null to test.
        /// </summary>
        private static bool EsMuebleCarpinteria(FamilyInstance a)
        {
            var normalizado = MelmeBex.Models.Metrados.ClasificadorMaterial.Normalizar(a.Symbol?.FamilyName);
            return normalizado.Contains(StringTable.LookupString6611()) || normalizado.Contains(StringTable.LookupString6612()) ||
                   normalizado.Contains(StringTable.LookupString6610()) || normalizado.Contains(StringTable.CachedText8190()) ||
                   normalizado.Contains(StringTable.CachedText8191()) || normalizado.Contains(StringTable.CachedText8192()) ||
                   normalizado.Contains(StringTable.CachedText8193()) || normalizado.Contains(StringTable.GetString6762()) ||
                   normalizado.Contains(StringTable.CachedText8194()) || normalizado.Contains(StringTable.CachedText8195());
        }

        /// <summary>
        /// Keyword groups are checked in order and the first match picks the label; with no match,
        /// casework and loose furniture get different default labels.
        /// </summary>
        private static string DeterminarEtiquetaTipo(string? texto, bool esEmpotrado)
        {
            var normalizado = MelmeBex.Models.Metrados.ClasificadorMaterial.Normalizar(texto);
            if (normalizado.Contains(StringTable.LookupString6611()) || normalizado.Contains(StringTable.LookupString6610()) || normalizado.Contains(StringTable.LookupString6612())) return StringTable.CachedText8141();
            if (normalizado.Contains(StringTable.CachedText8190()) || normalizado.Contains(StringTable.GetString6879()) || normalizado.Contains(StringTable.GetString6878())) return StringTable.CachedText8142();
            if (normalizado.Contains(StringTable.CachedText8193())) return StringTable.CachedText8143();
            if (normalizado.Contains(StringTable.GetString6762()) || normalizado.Contains(StringTable.CachedText8196())) return StringTable.CachedText8147();
            if (normalizado.Contains(StringTable.CachedText8191())) return StringTable.CachedText8144();
            if (normalizado.Contains(StringTable.CachedText8192())) return StringTable.CachedText8145();
            if (normalizado.Contains(StringTable.CachedText8194()) || normalizado.Contains(StringTable.CachedText8195())) return StringTable.CachedText8146();
            return esEmpotrado ? StringTable.CachedText8197() : StringTable.GetString6688();
        }

        /// <summary>
        /// Each null argument is replaced by a fresh unfiltered extraction from the model; passed
        /// sequences are copied into lists so they are enumerated only once.
        /// </summary>
        public ResumenCarpinteriaDto ObtenerResumen(
            IEnumerable<ElementoCarpinteria>? puertas = null,
            IEnumerable<ElementoCarpinteria>? ventanas = null,
            IEnumerable<ElementoCarpinteria>? muebles = null)
        {
            var listaPuertas = puertas != null ? new List<ElementoCarpinteria>(puertas) : new List<ElementoCarpinteria>(ExtraerPuertas());
            var listaVentanas = ventanas != null ? new List<ElementoCarpinteria>(ventanas) : new List<ElementoCarpinteria>(ExtraerVentanas());
            var listaMuebles = muebles != null ? new List<ElementoCarpinteria>(muebles) : new List<ElementoCarpinteria>(ExtraerMuebles());

            // Level counts skip elements with no level name; AreaTotalVidrio sums the full
            // width-times-height area of each window.
            return new ResumenCarpinteriaDto
            {
                TotalPuertas = listaPuertas.Count,
                AreaTotalPuertas = listaPuertas.Sum(a => a.Area),
                PuertasPorMaterial = listaPuertas.GroupBy(a => a.Material).ToDictionary(a => a.Key, a => a.Count()),
                PuertasPorNivel = listaPuertas.Where(a => !string.IsNullOrEmpty(a.Nivel)).GroupBy(a => a.Nivel).ToDictionary(a => a.Key, a => a.Count()),
                TotalVentanas = listaVentanas.Count,
                AreaTotalVidrio = listaVentanas.Sum(a => a.Area),
                VentanasPorMaterial = listaVentanas.GroupBy(a => a.Material).ToDictionary(a => a.Key, a => a.Count()),
                VentanasPorNivel = listaVentanas.Where(a => !string.IsNullOrEmpty(a.Nivel)).GroupBy(a => a.Nivel).ToDictionary(a => a.Key, a => a.Count()),
                TotalMuebles = listaMuebles.Count,
                MueblesPorTipo = listaMuebles.GroupBy(a => a.TipoCarpinteria).ToDictionary(a => a.Key, a => a.Count()),
                MueblesPorMaterial = listaMuebles.GroupBy(a => a.Material).ToDictionary(a => a.Key, a => a.Count()),
            };
        }

        /// <summary>
        /// Only the level list is checked: a null filter or an empty or null list lets every
        /// element through.
        /// </summary>
        private static bool CoincideFiltro(ElementoCarpinteria a, FiltroMetradoDto? filtro)
        {
            if (filtro == null) return true;
            // An element with no level is compared as an empty string, so it passes only if the
            // list holds an empty entry.
            if (filtro.Niveles?.Any() == true && !filtro.Niveles.Contains(a.Nivel ?? string.Empty)) return false;
            return true;
        }

        /// <summary>
        /// Converts Revit internal length units to meters, the same conversion the dimension and
        /// box helpers apply.
        /// </summary>
        internal static double ToMeters(double a) => UnitUtils.ConvertFromInternalUnits(a, UnitTypeId.Meters);
    }
}
