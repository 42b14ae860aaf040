/*
 * Walks a Revit document category by category, measures each kept element in metric units and sums
 * the results per item key and level name, also counting how many elements fed each sum.
 * CollectAll filters every category through EsElementoModelo, ObtenerNivelElemento resolves the
 * level name, and the Get helpers convert Revit's feet-based parameter or geometry values to m3,
 * m2, m or kg, returning 0 on any failure. The local Add function drops zero or negative
 * measurements, so they never raise an element count. At the end the sums become PartidaMedida
 * rows rounded to two decimals, and the levels that appear in them are ordered by elevation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Models.Contratos;
using Diagnostics2;

namespace ContractDocuments
{
    /// <summary>
    /// Extrae las partidas medidas de un modelo de Revit, acumuladas por partida y nivel.
    ///   Cimentación estructural, columnas estructurales y vigas -> volumen (m3)
    ///   Losa      -> volumen si es estructural, si no área (m2)
    ///   Muro      -> volumen si es estructural, si no área y doble área en una segunda partida
    ///   Armadura  -> kg desde longitud total y diámetro nominal de la barra
    ///   Plafones  -> área (m2)
    ///   Puertas, ventanas, muebles sanitarios, salidas eléctricas y luminarias -> piezas
    ///   Tubería, conduits y ductos -> longitud (m)
    /// Descarta elementos demolidos y de opciones de diseño secundarias.
    /// </summary>
    public sealed class ContractModelBuilder
    {
        /// <summary>
        /// Revit stores lengths in feet, and these are the factors for 1 ft = 0.3048 m, its square
        /// and its cube.
        /// </summary>
        private const double Ft3ToM3 = 0.028316846592;
        private const double Ft2ToM2 = 0.09290304;
        private const double FtToM = 0.3048;

        public ContratoModelData BuildContractModel(Document doc)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            // FechaExtraccion is local time, and the title falls back to the StringTable fallback
            // string when it is blank or cannot be read.
            var data = new ContratoModelData
            {
                FechaExtraccion = DateTime.Now,
                ArchivoModelo = ObtenerTituloDocumento(doc)
            };

            // Each entry holds the running quantity and the number of contributing elements for
            // one (item key, level name) pair.
            var totals = new Dictionary<(string Key, string Nivel), (double Cantidad, int Elementos)>();
            // Maps level name to elevation and is used only to sort the final level list.
            var elevacion = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .ToDictionary(l => l.Name, l => l.Elevation);
            // Values of zero or less are ignored, so an element whose measurement failed adds
            // neither quantity nor count. A null level name is replaced by the fallback string so
            // it still forms a key. For example, two doors on the same level end as (2.0, 2).
            void Add(string key, string nivel, double v)
            {
                if (v <= 0.0) return;
                var t = (key, nivel ?? StringTable.DecodedString195());
                if (totals.TryGetValue(t, out var e))
                    totals[t] = (e.Cantidad + v, e.Elementos + 1);
                else
                    totals[t] = (v, 1);
            }
            // These three wrappers adapt Add to the (level, value) sink that MedirCategoria
            // expects, each fixing a different item key for foundations, columns and framing.
            void AddCategoryItem(string nivel, double v) => Add(StringTable.GetCachedString3629(), nivel, v);
            void AddFramingItem(string nivel, double v) => Add(StringTable.GetCachedString3630(), nivel, v);
            void AddOtherItem(string nivel, double v) => Add(StringTable.GetCachedString3631(), nivel, v);

            // ===================== CIMENTACION / COLUMNAS / VIGAS =====================
            MedirCategoria(doc, BuiltInCategory.OST_StructuralFoundation, AddCategoryItem);
            MedirCategoria(doc, BuiltInCategory.OST_StructuralColumns, AddFramingItem);
            MedirCategoria(doc, BuiltInCategory.OST_StructuralFraming, AddOtherItem);

            // ===================== LOSAS =====================
            foreach (var f in CollectAll(doc, BuiltInCategory.OST_Floors))
            {
                // Each floor goes to exactly one of two keys: structural floors by volume, the
                // rest by area.
                var nivel = ObtenerNivelElemento(doc, f);
                if (EsFamiliaEstructural(f)) Add(StringTable.GetCachedString3611(), nivel, GetVolumenM3(f));
                else Add(StringTable.GetCachedString3612(), nivel, GetAreaM2(f));
            }

            // ===================== MUROS =====================
            foreach (var f in CollectAll(doc, BuiltInCategory.OST_Walls))
            {
                var nivel = ObtenerNivelElemento(doc, f);
                // A non-structural wall feeds two keys from the same area, the plain area and
                // twice that area, so 10 m2 gives 10 and 20. Each of the two Add calls counts the
                // wall once under its own key.
                if (EsFamiliaEstructural(f)) Add(StringTable.GetCachedString3613(), nivel, GetVolumenM3(f));
                else
                {
                    double v = GetAreaM2(f);
                    Add(StringTable.GetCachedString3614(), nivel, v);
                    Add(StringTable.GetString1291(), nivel, v * 2.0);
                }
            }

            // ===================== ARMADURA =====================
            foreach (var f in CollectAll(doc, BuiltInCategory.OST_Rebar))
            {
                // Only Rebar instances can report a bar type, so other elements in the category
                // are skipped.
                if (!(f is Rebar r)) continue;
                Add(StringTable.GetCachedString3615(), ObtenerNivelElemento(doc, f), GetKg(r));
            }

            // ===================== PLAFONES =====================
            foreach (var f in CollectAll(doc, BuiltInCategory.OST_Ceilings))
                Add(StringTable.GetCachedString3616(), ObtenerNivelElemento(doc, f), GetAreaM2(f));

            // ===================== PUERTAS / VENTANAS / MUEBLES SANITARIOS =====================
            foreach (var f in CollectAll(doc, BuiltInCategory.OST_Doors))
                Add(StringTable.GetCachedString3617(), ObtenerNivelElemento(doc, f), 1.0);
            // Windows and plumbing fixtures are counted the same way as doors, each piece adding
            // 1.0 under its own key.
            foreach (var f in CollectAll(doc, BuiltInCategory.OST_Windows))
                Add(StringTable.GetCachedString3618(), ObtenerNivelElemento(doc, f), 1.0);
            foreach (var f in CollectAll(doc, BuiltInCategory.OST_PlumbingFixtures))
                Add(StringTable.GetCachedString3619(), ObtenerNivelElemento(doc, f), 1.0);

            // ===================== TUBERIA =====================
            foreach (var f in CollectAll(doc, BuiltInCategory.OST_PipeCurves))
                Add(StringTable.GetCachedString3620(), ObtenerNivelElemento(doc, f), GetLong3D(f));

            // ===================== PUNTOS ELECTRICOS =====================
            foreach (var f in CollectAll(doc, BuiltInCategory.OST_ElectricalFixtures))
                Add(StringTable.GetCachedString3621(), ObtenerNivelElemento(doc, f), 1.0);
            // Lighting fixtures use the same key as electrical fixtures, so both categories add up
            // to one count per level.
            foreach (var f in CollectAll(doc, BuiltInCategory.OST_LightingFixtures))
                Add(StringTable.GetCachedString3621(), ObtenerNivelElemento(doc, f), 1.0);

            // ===================== CONDUITS / DUCTOS =====================
            foreach (var f in CollectAll(doc, BuiltInCategory.OST_Conduit))
                Add(StringTable.GetCachedString3622(), ObtenerNivelElemento(doc, f), GetLong3D(f));
            foreach (var f in CollectAll(doc, BuiltInCategory.OST_DuctCurves))
                Add(StringTable.GetCachedString3623(), ObtenerNivelElemento(doc, f), GetLong3D(f));

            // Rounding happens only here, after summing, so per-element rounding never builds up
            // in the totals.
            foreach (var kvp in totals)
                data.Partidas.Add(new PartidaMedida
                {
                    Key = kvp.Key.Key,
                    Nivel = kvp.Key.Nivel,
                    Cantidad = Math.Round(kvp.Value.Cantidad, 2),
                    Elementos = kvp.Value.Elementos
                });
            // Levels come from the measured rows, not from every level in the model. Blank names
            // are dropped, and names with no matching Level sort last through double.MaxValue.
            data.Niveles = data.Partidas
                .Select(p => p.Nivel)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .OrderBy(n => elevacion.TryGetValue(n, out double z) ? z : double.MaxValue)
                .ToList();

            return data;
        }

        // ---------- helpers de recolección ----------

        private static IList<Element> CollectAll(Document doc, BuiltInCategory cat)
        {
            // Any collector failure yields an empty list, so one failing category does not stop
            // the whole extraction.
            try
            {
                return new FilteredElementCollector(doc)
                    .OfCategory(cat)
                    .WhereElementIsNotElementType()
                    .Where(EsElementoModelo)
                    .ToList();
            }
            catch { return Array.Empty<Element>(); }
        }

        /// <summary>Un elemento es real si es válido, no fue demolido y pertenece a la opción
        /// primaria (descarta medición fantasma de opciones de diseño secundarias).</summary>
        private static bool EsElementoModelo(Element e)
        {
            if (e == null || !e.IsValidObject) return false;
            DesignOption opt = e.DesignOption; // null si el modelo no usa opciones
            if (opt != null && !opt.IsPrimary) return false;
            var demolido = e.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
            // An element counts as demolished when PHASE_DEMOLISHED holds a valid ElementId. An
            // unset parameter or InvalidElementId keeps the element.
            if (demolido != null && demolido.HasValue && demolido.AsElementId() != ElementId.InvalidElementId) return false;
            return true;
        }

        // ---------- helpers de medición ----------

        private void MedirCategoria(Document doc, BuiltInCategory cat, Action<string, double> sink)
        {
            // The level is resolved before the volume, and elements with zero volume are later
            // dropped by Add.
            foreach (var f in CollectAll(doc, cat)) sink(ObtenerNivelElemento(doc, f), GetVolumenM3(f));
        }

        private static bool EsFamiliaEstructural(Element e)
        {
            try
            {
                // The wall flag is tried first and the floor flag second, and a value of 1 means
                // structural. A missing parameter or an exception counts as non-structural.
                var p = e.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)
                        ?? e.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                return p != null && p.AsInteger() == 1;
            }
            catch { return false; }
        }

        private static double GetVolumenM3(Element e)
        {
            // Volume comes from the computed host parameter. When that is missing or zero, the
            // volumes of the element's solids are summed instead, and the result is 0 when both
            // give nothing.
            double ft3 = GetParamDouble(e, BuiltInParameter.HOST_VOLUME_COMPUTED);
            if (ft3 <= 0.0) ft3 = GetEnvelopeVolumeFt3(e);
            return ft3 > 0.0 ? ft3 * Ft3ToM3 : 0.0;
        }

        /// <summary>
        /// Area uses only the computed host parameter and has no geometry fallback, so elements
        /// without it contribute nothing.
        /// </summary>
        private static double GetAreaM2(Element e)
        {
            double ft2 = GetParamDouble(e, BuiltInParameter.HOST_AREA_COMPUTED);
            return ft2 > 0.0 ? ft2 * Ft2ToM2 : 0.0;
        }

        private static double GetLong3D(Element e)
        {
            try
            {
                // Uses the full 3D curve length, so sloped runs count their true length.
                // Point-based or unlocated elements return 0 and are dropped by Add.
                var lc = e.Location as LocationCurve;
                if (lc != null && lc.Curve != null) return lc.Curve.Length * FtToM;
            }
            catch (System.Exception ex) { ErrorLogger.LogException(StringTable.DecodedString265(), StringTable.GetCachedString3624(), ex); }
            return 0.0;
        }

        private static double GetKg(Rebar r)
        {
            try
            {
                // Total bar length, in feet, is read from the element itself. Without it the bar
                // weighs nothing.
                double lenFt = GetParamDouble(r, BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH);
                if (lenFt <= 0.0) return 0.0;
                // Diámetro nominal real de la barra en mm
                double dmm = 0.0;
                try
                {
                    var rt = r.Document.GetElement(r.GetTypeId()) as RebarBarType;
                    if (rt != null)
                    {
                        // BarNominalDiameter is in feet, so 0.03937 ft × 0.3048 × 1000 gives about
                        // 12 mm.
                        dmm = rt.BarNominalDiameter * FtToM * 1000.0;
                    }
                }
                catch (System.Exception ex) { ErrorLogger.LogException(StringTable.DecodedString265(), StringTable.GetCachedString3625(), ex); }
                // Without a known diameter the bar gives no weight and Add drops it.
                if (dmm <= 0.0) return 0.0;

                // For a 12 mm bar, 144 / 162.2 ≈ 0.888 kg/m, so 10 m of that bar weighs about 8.88
                // kg.
                double pesoMlKgM = (dmm * dmm) / 162.2; // kg/m teórico por barra
                return lenFt * FtToM * pesoMlKgM; // masa teórica en kg
            }
            catch { return 0.0; }
        }

        private static double GetParamDouble(Element e, BuiltInParameter bip)
        {
            try
            {
                var p = e.get_Parameter(bip);
                // Only Double-storage parameters are read. Other storage types, a missing
                // parameter and errors all read as 0, which callers treat as no value.
                return (p != null && p.StorageType == StorageType.Double) ? p.AsDouble() : 0.0;
            }
            catch { return 0.0; }
        }

        private static double GetEnvelopeVolumeFt3(Element e)
        {
            try
            {
                // Medium detail is requested, and references are turned off because only solid
                // volumes are read.
                var geomOpts = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Medium };
                var geom = e.get_Geometry(geomOpts);
                if (geom == null) return 0.0;
                double vol = 0.0;
                foreach (GeometryObject go in geom)
                {
                    // Top-level solids are added directly. Solids inside a geometry instance are
                    // read one level down through GetInstanceGeometry. Solids with no positive
                    // volume are skipped.
                    if (go is Solid sol && sol.Volume > 0) vol += sol.Volume;
                    else if (go is GeometryInstance gi)
                    {
                        foreach (GeometryObject go2 in gi.GetInstanceGeometry())
                            if (go2 is Solid sol2 && sol2.Volume > 0) vol += sol2.Volume;
                    }
                }
                return vol;
            }
            catch { return 0.0; }
        }

        private static string ObtenerNivelElemento(Document doc, Element e)
        {
            // These level parameters are tried in this order, and the first one that resolves to a
            // Level wins. Element.LevelId is tried next, and the fallback string is returned last.
            var niveles = new[]
            {
                BuiltInParameter.SCHEDULE_LEVEL_PARAM,
                BuiltInParameter.FAMILY_LEVEL_PARAM,
                BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
                BuiltInParameter.RBS_START_LEVEL_PARAM,
                BuiltInParameter.WALL_BASE_CONSTRAINT,
                BuiltInParameter.ROOF_BASE_LEVEL_PARAM,
                BuiltInParameter.LEVEL_PARAM
            };

            try
            {
                foreach (BuiltInParameter bip in niveles)
                {
                    var p = e.get_Parameter(bip);
                    // Parameters that exist but do not store an ElementId are skipped, so
                    // AsElementId is only called on id-valued parameters.
                    if (p == null || p.StorageType != StorageType.ElementId) continue;
                    var lvlId = p.AsElementId();
                    Level lvl;
                    if (lvlId != ElementId.InvalidElementId && (lvl = doc.GetElement(lvlId) as Level) != null)
                        return lvl.Name;
                }

                if (e.LevelId != ElementId.InvalidElementId && doc.GetElement(e.LevelId) is Level lv)
                    return lv.Name;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString265(), StringTable.GetCachedString3626(), ex);
            }

            return StringTable.DecodedString195();
        }

        private static string ObtenerTituloDocumento(Document doc)
        {
            try { return string.IsNullOrWhiteSpace(doc.Title) ? StringTable.DecodedString195() : doc.Title; }
            catch { return StringTable.DecodedString195(); }
        }
    }
}
